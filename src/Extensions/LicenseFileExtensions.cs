/*
 * Reads values from a parsed license file: the client's company name, all license ids, and the
 * license count of one module under a given license id, which is zero when that license or module
 * is absent.
 */
using System.Collections.Generic;
using System.Linq;


namespace FENLALIA.Extensions
{
    public static class LicenseFileExtensions
    {
        public static string GetCompanyName(this LicenseLibrary.LicenseFile licenseFile)
        {
            return licenseFile.Client.CompanyName;
        }

        public static IEnumerable<string> GetLicenseIds(this LicenseLibrary.LicenseFile licenseFile)
        {
            // Evaluated lazily, so changes to Licenses before enumeration show up in the result.
            return licenseFile.Licenses.Select(i => i.LicenseId);
        }

        public static int GetNumberOfLicensesByModuleName(this LicenseLibrary.LicenseFile licenseFile, string licenseId, string moduleName)
        {
            
            // If license ids repeat, only the first match counts; module names below work the same
            // way.
            var license = licenseFile.Licenses.FirstOrDefault(i => i.LicenseId == licenseId);

            if (license == null)
                return 0;

            var module = license.Modules.FirstOrDefault(i => i.Name == moduleName);

            if (module == null)
                return 0;

            return module.NumberOfLicenses;
        }
    }
}
