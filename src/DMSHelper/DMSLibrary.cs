using System;
using System.IO;
using System.Net.Http;

namespace DMSHelper
{
    /// <summary>
    /// Scarica il file di licenza dal server delle licenze
    /// </summary>
    public class DMSLibrary
    {
        int timeoutMs;

        /// <summary>
        /// Costruttore
        /// <param name="timeoutMs">Timeout della richiesta [ms]</param>
        /// </summary>
        public DMSLibrary(int timeoutMs)
        {
            this.timeoutMs = timeoutMs;
        }

        /// <summary>
        /// Scarica il file di licenza e lo salva nel percorso indicato
        /// </summary>
        public bool GetLicenseFile(string url, string licenseId, string hardwareCode, string licenseFilepath)
        {
            try
            {
                if (!GetLicenseFile(url, licenseId, hardwareCode, out string licenseFileContent))
                    return false;

                File.WriteAllText(licenseFilepath, licenseFileContent);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Scarica il file di licenza e ne ritorna il contenuto
        /// </summary>
        public bool GetLicenseFile(string url, string licenseId, string hardwareCode, out string licenseFileContent)
        {
            licenseFileContent = string.Empty;

            try
            {
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) })
                using (HttpResponseMessage response = client.GetAsync(url + licenseId + "?hardware_code=" + Uri.EscapeDataString(hardwareCode)).Result)
                {
                    if (!response.IsSuccessStatusCode)
                        return false;

                    licenseFileContent = response.Content.ReadAsStringAsync().Result;
                    return true;
                }
            }
            catch (Exception)
            {
                // Timeout o errore di rete
                return false;
            }
        }
    }
}
