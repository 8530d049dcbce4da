using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace FENLALIA
{
    /// <summary>
    /// Verifica le firme RSA dei codici di licenza con le chiavi pubbliche del produttore
    /// </summary>
    public class LicenseValidator
    {
        /// <summary>
        /// Licenza di un modulo con le firme verificate
        /// </summary>
        public class ValidatedLicense
        {
            public string LicenseId { get; set; }
            public string HardwareCode { get; set; }
            public string DmsModule { get; set; }
            public DateTime StartDateTime { get; set; }
        }

        /// <summary>
        /// Elenco delle licenze verificate (null dove la verifica fallisce)
        /// </summary>
        public class ValidatedLicenseList : List<ValidatedLicense>
        {
        }

        RSA instanceKey;
        RSA licenseKey;
        string licenseId;
        string moduleName;

        /// <summary>
        /// Costruttore: legge le chiavi pubbliche PEM (eccezione se mancanti o non leggibili)
        /// <param name="publicInstanceKey">Percorso della chiave pubblica dell'istanza</param>
        /// <param name="publicLicenseKey">Percorso della chiave pubblica delle licenze</param>
        /// <param name="licenseId">Licenza da verificare - tutte se vuoto</param>
        /// <param name="moduleName">Modulo da verificare - tutti se vuoto</param>
        /// </summary>
        public LicenseValidator(string publicInstanceKey, string publicLicenseKey, string licenseId, string moduleName)
        {
            instanceKey = RSA.Create();
            instanceKey.ImportFromPem(File.ReadAllText(publicInstanceKey));
            licenseKey = RSA.Create();
            licenseKey.ImportFromPem(File.ReadAllText(publicLicenseKey));
            this.licenseId = licenseId;
            this.moduleName = moduleName;
        }

        /// <summary>
        /// Verifica le firme dei codici di licenza contenuti nel file di licenza
        /// <param name="content">Contenuto del file di licenza</param>
        /// </summary>
        public ValidatedLicenseList ValidateLicenseCodesFromContent(string content)
        {
            ValidatedLicenseList validatedLicenses = new ValidatedLicenseList();

            foreach (JToken license in JObject.Parse(content)["license_codes"] ?? new JArray())
            {
                if (!string.IsNullOrEmpty(licenseId) && (string)license["license_id"] != licenseId)
                    continue;

                foreach (JToken module in license["dms_modules"] ?? new JArray())
                {
                    if (!string.IsNullOrEmpty(moduleName) && (string)module["dms_module"] != moduleName)
                        continue;

                    validatedLicenses.Add(Validate(license, module));
                }
            }

            return validatedLicenses;
        }

        /// <summary>
        /// Verifica la firma dell'istanza e quella del modulo - null se mancanti, non valide o errate
        /// </summary>
        private ValidatedLicense Validate(JToken license, JToken module)
        {
            try
            {
                ValidatedLicense validated = new ValidatedLicense
                {
                    LicenseId = (string)license["license_id"],
                    HardwareCode = (string)license["hardware_code"],
                    DmsModule = (string)module["dms_module"],
                    StartDateTime = (DateTime)module["start_date_time"],
                };

                if (Verify(instanceKey, $"{validated.LicenseId}|{validated.HardwareCode}", (string)license["instance_signature"])
                    && Verify(licenseKey, $"{validated.LicenseId}|{validated.DmsModule}|{validated.StartDateTime:o}", (string)module["license_signature"]))
                    return validated;
            }
            catch (Exception)
            {
                // Firma mancante o non valida
            }

            return null;
        }

        /// <summary>
        /// Verifica una firma RSA PKCS#1 v1.5 SHA-256 in base64
        /// </summary>
        private static bool Verify(RSA key, string data, string signature)
        {
            return key.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
    }
}
