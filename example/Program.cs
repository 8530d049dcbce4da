// The library's example: the steps a product takes to check its licence.
// dotnet run --project example -- <license-id file> <license file> <module>
using System;
using System.IO;
using FENLALIA;
using FENLALIA.Extensions;

// status is an out argument for each library call, so it holds only the latest call's result.
LicenseLibrary.Statuses status;

string licenseId = LicenseLibrary.ReadLicenseIdFromFile(args[0]);
Console.WriteLine($"License id: {licenseId}");

LicenseLibrary.GenerateHardwareCode(out string hardwareCode, out status);
Console.WriteLine($"GenerateHardwareCode: {status} {hardwareCode}");

// The library keeps the id, hardware code and licence-file path; the file need not exist yet.
LicenseLibrary library = new LicenseLibrary(licenseId, hardwareCode, args[1]);
// Only a missing file is downloaded, so an existing file is validated as it stands.
if (!File.Exists(args[1]))
{
    library.DownloadLicenseFile(out status);
    Console.WriteLine($"DownloadLicenseFile: {status}");
}

// Validation runs against the current UTC time; status says why valid is false.
bool valid = library.ParseAndValidateLicenseFile_CheckModule(DateTime.UtcNow, args[2], out status, out LicenseLibrary.ModuleProperties module);
Console.WriteLine($"ParseAndValidateLicenseFile_CheckModule: {status}");
Console.WriteLine($"Module {args[2]} valid: {valid}");

// ValidatedLicenseFile may be null, so company and ids print only when it was set.
if (library.ValidatedLicenseFile != null)
{
    Console.WriteLine($"Company: {library.ValidatedLicenseFile.GetCompanyName()}");
    Console.WriteLine($"License ids: {string.Join(", ", library.ValidatedLicenseFile.GetLicenseIds())}");
}
