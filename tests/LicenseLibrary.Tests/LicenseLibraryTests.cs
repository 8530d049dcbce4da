/*
 * Tests LicenseLibrary through licence files written to a temporary folder that Dispose deletes
 * after each test. Parsing comes before signature checking, so the tests assert both the refusal
 * status and what ValidatedLicenseFile still exposes afterwards. The download tests point
 * HttpClient.DefaultProxy at a closed local port so every request fails on this machine, then
 * restore the previous proxy. The hardware-code tests check the length and stability of the
 * generated code and a round trip through PrivateDataDecode.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using FENLALIA;
using FENLALIA.Extensions;
using Xunit;
using Statuses = FENLALIA.LicenseLibrary.Statuses;

namespace LicenseLibraryTests
{
    // No vendor key is here, so every license file is refused by LicenseValidator: the expected result
    public class LicenseLibraryTests : IDisposable
    {
        /// <summary>
        /// L1 lists DMS twice, starting 2025-01-01 with 2 licences and 2025-06-01 with 5; the tests
        /// expect only the later row to be kept. No entry has instance_signature or
        /// license_signature. The generatedDtTm value occurs once, so the clock test can replace
        /// it. The encoded client and license_name values are expected in decoded form in
        /// ValidatedLicenseFile_GivesClientAndLicenses.
        /// </summary>
        const string LicenseJson = """
            {
              "generatedDtTm": "2026-01-01T00:00:00Z",
              "client": { "email": "Y2xpZW50QGV4YW1wbGUuY29t", "company_name": "ACME", "username": "bWFyaW8=" },
              "license_codes": [
                { "license_id": "L1", "license_name": "T2ZmaWNlIGxpY2VuY2U=", "hardware_code": "HW1", "dms_modules": [
                  { "dms_module": "DMS", "start_date_time": "2025-01-01T00:00:00Z", "number_of_licenses": 2 },
                  { "dms_module": "DMS", "start_date_time": "2025-06-01T00:00:00Z", "number_of_licenses": 5 },
                  { "dms_module": "CloudExport", "start_date_time": "2025-01-01T00:00:00Z", "number_of_licenses": 1 } ] },
                { "license_id": "L2", "hardware_code": "HW2", "dms_modules": [
                  { "dms_module": "DMS", "start_date_time": "2025-01-01T00:00:00Z", "number_of_licenses": 3 } ] }
              ]
            }
            """;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder under the
        /// temp path.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "LicenseLibraryTests", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The Exists check covers tests that never wrote a file. The recursive delete also removes
        /// subfolders such as cfg.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        /// <summary>
        /// Every call writes license.json, so a later call in the same test overwrites the earlier
        /// file.
        /// </summary>
        string WriteFile(string content)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "license.json");
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// A refused file is still fully parsed. L1's two DMS rows appear as one module, after
        /// which CloudExport follows, and the start is 2025-06-01 UTC.
        /// </summary>
        static void AssertReadAsWritten(LicenseLibrary.LicenseFile file)
        {
            Assert.NotNull(file.Client);
            Assert.Equal(2, file.Licenses.Count);
            LicenseLibrary.LicenseProperties license = file.GetLicenseById("L1");
            Assert.Equal(new[] { "DMS", "CloudExport" }, license.Modules.Select(m => m.Name));
            Assert.Equal(new DateTime(2025, 6, 1, 0, 0, 0, DateTimeKind.Utc), license.GetModuleByName("DMS").StartDtTmUtc);
        }

        [Fact]
        public void ParseAndValidateLicenseFile_ReadsTheFileThenTheValidatorRefusesIt()
        {
            LicenseLibrary library = new LicenseLibrary("L1", "HW1", WriteFile(LicenseJson));
            Assert.False(library.ParseAndValidateLicenseFile(DateTime.UtcNow, out Statuses status));
            Assert.Equal(Statuses.LicenseValidatorError, status);
            AssertReadAsWritten(library.ValidatedLicenseFile);

            // The path does not exist, yet parsing succeeds, so the content overload never reads
            // the file.
            LicenseLibrary fromContent = new LicenseLibrary("L1", "HW1", Path.Combine(folder, "missing.json"));
            Assert.False(fromContent.ParseAndValidateLicenseFile(DateTime.UtcNow, LicenseJson, out status));
            Assert.Equal(Statuses.LicenseValidatorError, status);
            AssertReadAsWritten(fromContent.ValidatedLicenseFile);
        }

        [Fact]
        public void ParseAndValidateLicenseFile_RefusesFilesBeforeTheValidator()
        {
            Statuses status;
            // The file is checked in this order: it must exist, not be empty, and contain licence
            // codes.
            Assert.False(new LicenseLibrary("L1", "HW1", Path.Combine(folder, "missing.json")).ParseAndValidateLicenseFile(DateTime.UtcNow, out status));
            Assert.Equal(Statuses.LisenseFileDoesNotExists, status);

            Assert.False(new LicenseLibrary("L1", "HW1", WriteFile("")).ParseAndValidateLicenseFile(DateTime.UtcNow, out status));
            Assert.Equal(Statuses.LisenseFileEmpty, status);

            Assert.False(new LicenseLibrary("L1", "HW1", WriteFile("{ \"generatedDtTm\": \"2026-01-01T00:00:00Z\" }")).ParseAndValidateLicenseFile(DateTime.UtcNow, out status));
            Assert.Equal(Statuses.NoValidLicense, status);

            // Because generatedDtTm is set 13 hours after now, the status is
            // ComputerDateAndTimeInvalid rather than LicenseValidatorError, so the clock check
            // runs before the signatures are verified.
            string generatedLater = LicenseJson.Replace("2026-01-01T00:00:00Z", DateTime.UtcNow.AddHours(13).ToString("o"));
            Assert.False(new LicenseLibrary("L1", "HW1", WriteFile(generatedLater)).ParseAndValidateLicenseFile(DateTime.UtcNow, out status));
            Assert.Equal(Statuses.ComputerDateAndTimeInvalid, status);
        }

        [Fact]
        public void CheckModule_FindsNoValidModule()
        {
            string path = WriteFile(LicenseJson);
            LicenseLibrary library = new LicenseLibrary("L1", "HW1", path);
            // After a failed validation the combined call still returns a module object, but its
            // Name is null.
            Assert.False(library.ParseAndValidateLicenseFile_CheckModule(DateTime.UtcNow, "DMS", out Statuses status, out LicenseLibrary.ModuleProperties module));
            Assert.Equal(Statuses.LicenseValidatorError, status);
            Assert.Null(module.Name);

            // CheckModule on a file that was parsed but refused finds DMS yet reports
            // Statuses.Null.
            Assert.False(library.CheckModule("DMS", out status, out module));
            Assert.Equal(Statuses.Null, status);
            Assert.Equal("DMS", module.Name);

            LicenseLibrary otherLicense = new LicenseLibrary("L9", "HW1", path);
            // The status from parsing is discarded. L9 is not in the file, so CheckModule reports
            // InvalidLicense and gives a null module.
            otherLicense.ParseAndValidateLicenseFile(DateTime.UtcNow, out status);
            Assert.False(otherLicense.CheckModule("DMS", out status, out module));
            Assert.Equal(Statuses.InvalidLicense, status);
            Assert.Null(module);
        }

        [Fact]
        public void ValidatedLicenseFile_GivesClientAndLicenses()
        {
            LicenseLibrary library = new LicenseLibrary("L1", "HW1", WriteFile(LicenseJson));
            library.ParseAndValidateLicenseFile(DateTime.UtcNow, out _);
            LicenseLibrary.LicenseFile file = library.ValidatedLicenseFile;

            Assert.Equal("ACME", file.GetCompanyName());
            Assert.Equal(new[] { "L1", "L2" }, file.GetLicenseIds());
            // The result 5 comes from the later DMS row. An unknown licence or module gives 0 and
            // raises no exception.
            Assert.Equal(5, file.GetNumberOfLicensesByModuleName("L1", "DMS"));
            Assert.Equal(0, file.GetNumberOfLicensesByModuleName("L9", "DMS"));
            Assert.Equal(0, file.GetNumberOfLicensesByModuleName("L1", "Unknown"));
            Assert.Equal("client@example.com", file.Client.EmailAddress);
            Assert.Equal("mario", file.Client.Username);
            Assert.Equal("Office licence", file.GetLicenseById("L1").Description);
        }

        [Fact]
        public void DownloadLicenseFile_SaysWhyItGotNoFile()
        {
            // The cfg folder does not exist yet; the library is expected to create it even when
            // the download fails.
            string path = Path.Combine(folder, "cfg", "license.json");
            // An empty id or hardware code is refused before any request is made.
            Assert.False(new LicenseLibrary("", "HW1", path).DownloadLicenseFile(out Statuses status));
            Assert.Equal(Statuses.LicenseIdIsEmpty, status);
            Assert.False(new LicenseLibrary("L1", "", path).DownloadLicenseFile(out status));
            Assert.Equal(Statuses.HardwareCodeIsEmpty, status);

            // The proxy is a port of this machine where nothing listens: no request leaves it
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 makes the system pick a free port; stopping the listener leaves it closed, so
            // any connection to it is refused.
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            // DefaultProxy is process-wide, so the previous value is saved and restored in
            // finally.
            IWebProxy proxy = HttpClient.DefaultProxy;
            HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{port}");
            try
            {
                LicenseLibrary library = new LicenseLibrary("L1", "HW1", path);
                Assert.False(library.DownloadLicenseFile(out status));
                Assert.Equal(Statuses.DownloadLicenseFileError, status);
                Assert.True(Directory.Exists(Path.GetDirectoryName(path)));
                // A failed download must leave no file behind.
                Assert.False(File.Exists(path));

                // On failure the content overload returns an empty string, not null.
                Assert.False(library.DownloadLicenseFile(out status, out string content));
                Assert.Equal(Statuses.DownloadLicenseFileError, status);
                Assert.Equal("", content);
            }
            finally
            {
                HttpClient.DefaultProxy = proxy;
            }
        }

        [Fact]
        public void GenerateHardwareCode_GivesTheSameCodeEachTime()
        {
            Assert.True(LicenseLibrary.GenerateHardwareCode(out string first, out Statuses status));
            Assert.Equal(Statuses.OK, status);
            // 44 is the expected length, and the code must not change between calls on the same
            // machine.
            Assert.Equal(44, first.Length);
            LicenseLibrary.GenerateHardwareCode(out string second, out status);
            Assert.Equal(first, second);
        }

        [Fact]
        public void GenerateHardwareCodePublicServer_EncodesTheEmailAddress()
        {
            Assert.True(LicenseLibrary.GenerateHardwareCodePublicServer("client@example.com", out string code, out Statuses status));
            Assert.Equal(Statuses.OK, status);
            // PrivateDataDecode must reverse the encoding of the email address.
            Assert.Equal("client@example.com", LicenseLibrary.PrivateDataDecode(code));

            Assert.False(LicenseLibrary.GenerateHardwareCodePublicServer("", out code, out status));
            Assert.Equal(Statuses.EmailAddressIsEmpty, status);

            // Text that is not base64 comes back unchanged rather than raising an exception.
            Assert.Equal("not base64!", LicenseLibrary.PrivateDataDecode("not base64!"));
        }

        [Fact]
        public void ReadLicenseIdFromFile_GivesTheFileText()
        {
            Assert.Equal("L1", LicenseLibrary.ReadLicenseIdFromFile(WriteFile("L1")));
            // A missing file gives an empty id and raises no exception.
            Assert.Equal("", LicenseLibrary.ReadLicenseIdFromFile(Path.Combine(folder, "missing.txt")));
        }
    }
}
