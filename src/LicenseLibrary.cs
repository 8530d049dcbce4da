using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Management;
using DMSHelper;
using Newtonsoft.Json;
using System.IO;

namespace FENLALIA
{
    /// <summary>
    /// Libreria per la gestione delle licenze dei prodotti DMS
    /// </summary>
    public partial class LicenseLibrary
    {
        #region Public property e dichiarazioni
        /// <summary>
        /// Classe per contenere le proprietà di 1 licenza
        /// </summary>
        public class LicenseProperties
        {
            /// <summary>
            /// Codice della licenza
            /// </summary>
            [JsonProperty(PropertyName = "license_id")]
            public string LicenseId { get; set; }

            /// <summary>
            /// Nome della licenza
            /// </summary>
            [JsonProperty(PropertyName = "license_name")]
            public string DescriptionEncoded { get; set; }

            /// <summary>
            /// Nome della licenza
            /// </summary>
            public string Description { get { return PrivateDataDecode(DescriptionEncoded); } }

            /// <summary>
            ///  Codice dell'hardware
            /// </summary>
            [JsonProperty(PropertyName = "hardware_code")]
            public string HardwareCode { get; set; }
            /// <summary>
            /// Modulo applicativo al quale fornisce l'accesso
            /// </summary>
            [JsonProperty(PropertyName = "dms_modules")]
            public List<ModuleProperties> Modules { get; set; }

            /// <summary>
            /// Cerca il modulo licenza desiderato
            /// <param name="moduleName">Nome del modulo licenza desiderato</param>
            /// </summary>
            public ModuleProperties GetModuleByName(string moduleName)
            {
                // Returns null when no module has this name, and the first one when several do,
                // which can happen when equal-start duplicates survive parsing.
                return Modules.Find(x => (x.Name == moduleName));
            }
        }

        /// <summary>
        /// Classe per contenere le proprietà del cliente
        /// </summary>
        public class ClientProperties
        {
            /// <summary>
            /// Indirizzo a posta elettronica del cliente
            /// </summary>
            [JsonProperty(PropertyName = "email")]
            public string EmailAddressEncoded { get; set; }

            /// <summary>
            /// Indirizzo a posta elettronica del cliente
            /// </summary>
            public string EmailAddress { get { return PrivateDataDecode(EmailAddressEncoded); } }

            /// <summary>
            /// Nome del cliente
            /// </summary>
            [JsonProperty(PropertyName = "company_name")]
            public string CompanyName { get; set; }

            /// <summary>
            /// Username del cliente
            /// </summary>
            [JsonProperty(PropertyName = "username")]
            public string UsernameEncoded { get; set; }

            /// <summary>
            /// Username del cliente
            /// </summary>
            public string Username { get { return PrivateDataDecode(UsernameEncoded); } }

        };

        /// <summary>
        /// Classe per contenere le proprietà di 1 modulo
        /// </summary>
        public class ModuleProperties
        {
            /// <summary>
            /// Nome del modulo
            /// </summary>
            [JsonProperty(PropertyName = "dms_module")]
            public string Name { get; set; }

            /// <summary>
            /// Data d'inizio della licenza di utilizzo
            /// </summary>
            [JsonProperty(PropertyName = "start_date_time")]
            public DateTime StartDtTmUtc { get; set; }

            /// <summary>
            /// Data entro la quale il documento può essere provvisoriamente utlizzabile
            /// </summary>
            [JsonProperty(PropertyName = "validity_date_time")]
            public DateTime ValidityDtTmUtc { get; set; }

            /// <summary>
            /// Data entro la quale il documento può essere utlizzato
            /// </summary>
            [JsonProperty(PropertyName = "expiration_date_time")]
            public DateTime ExpirationDtTmUtc { get; set; }

            /// <summary>
            /// Data del rilascio del documento
            /// </summary>
            [JsonProperty(PropertyName = "maintenance_date_time")]
            public DateTime MaintenanceDtTmUtc { get; set; }

            /// <summary>
            /// Numero di computer attivabili
            /// </summary>
            [JsonProperty(PropertyName = "number_of_licenses")]
            public int NumberOfLicenses { get; set; }

            /// <summary>
            /// Indica se il modulo va bene per la computer corrente
            /// </summary>
            public bool IsValid { get; set; }

            /// <summary>
            /// Stato del modulo
            /// </summary>
            public Statuses Status { get; set; }
        }

        /// <summary>
        /// Codici di stato della classe LicenseLibrary
        /// </summary>
        public enum Statuses
        {
            /// <summary>
            /// Null
            /// </summary>
            Null,
            /// <summary>
            /// OK
            /// </summary>
            OK,
            /// <summary>
            /// Validity time expired
            /// </summary>
            ValidityTimeExpired,
            /// <summary>
            /// La cartella DMS non esiste
            /// </summary>
            DmsFolderDoesNotExist,
            /// <summary>
            /// File contenente il license id non esiste
            /// </summary>
            FileWithLicenseIdDoesNotExist,
            /// <summary>
            /// Licence id is null or empty
            /// </summary>
            LicenseIdIsEmpty,
            /// <summary>
            /// License file does not exist
            /// </summary>
            LisenseFileDoesNotExists,
            /// <summary>
            /// License file is empty
            /// </summary>
            LisenseFileEmpty,
            /// <summary>
            /// Codice hardware vuoto
            /// </summary>
            HardwareCodeIsEmpty,
            /// <summary>
            /// Errore nella generazione del codice hardware
            /// </summary>
            GenerateHardwareCodeError,
            /// <summary>
            /// Hardware code invalido
            /// </summary>
            InvalidHardwareCode,
            /// <summary>
            /// Indirizzo mail vuoto
            /// </summary>
            EmailAddressIsEmpty,
            /// <summary>
            /// Errore nel download del file di licenza
            /// </summary>
            DownloadLicenseFileError,
            /// <summary>
            /// Contenuto del file di licenza non valido
            /// </summary>
            InvalidLicenseFile,
            /// <summary>
            /// Versione software non valida
            /// </summary>
            InvalidSoftwareVersion,
            /// <summary>
            /// Errore nell'interpretazione del file di licenza
            /// </summary>
            ParseLicenseFileError,
            /// <summary>
            /// Errore nel matching dell'indirizzo a posta elettronica
            /// </summary>
            EmailAddressMatchingError,
            /// <summary>
            /// Nessuna licenza valida
            /// </summary>
            NoValidLicense,
            /// <summary>
            /// Licenza non valida
            /// </summary>
            InvalidLicense,
            /// <summary>
            /// Expiration time expired
            /// </summary>
            ExpirationTimeExpired,
            /// <summary>
            /// Computer date and time invalid
            /// </summary>
            ComputerDateAndTimeInvalid,
            /// <summary>
            /// Error
            /// </summary>
            Error,
            /// <summary>
            /// LicenseValidator Error
            /// </summary>
            LicenseValidatorError,
        }

        /// <summary>
        /// Classe per contenere il file di licenza validato
        /// </summary>
        public class LicenseFile
        {
            /// <summary>
            /// Oggetto e proprietà di accesso
            /// </summary>
            [JsonProperty(PropertyName = "client")]
            public ClientProperties Client { get; set; }

            /// <summary>
            /// Licenze e proprietà di accesso
            /// </summary>
            [JsonProperty(PropertyName = "license_codes")]
            public List<LicenseProperties> Licenses { get; set; }

            /// <summary>
            /// Generation date and time UTC
            /// </summary>
            [JsonProperty(PropertyName = "generatedDtTm")]
            public DateTime GeneratedTimeUtc { get; set; }

            /// <summary>
            /// Cerca la licenza desiderata
            /// </summary>
            public LicenseProperties GetLicenseById(string licenseID)
            {
                // Returns null when no license has this id. With duplicate ids the first match
                // wins.
                return Licenses.Find(x => (x.LicenseId == licenseID));
            }
        }
        #endregion

        #region Private local objects
        /// <summary>
        /// Assigned only by the parse method. It is null until a parse gets past the empty and
        /// no-license checks, and it is kept even when later checks fail.
        /// </summary>
        private LicenseFile validatedLicenseFile;

        /// <summary>
        /// Percorso del file di licenza
        /// </summary>
        string licenseFilepath = string.Empty;

        /// <summary>
        /// License ID (codice licenza)
        /// </summary>
        string licenseId = string.Empty;

        /// <summary>
        /// Codice generato dall'hardware
        /// </summary>
        string hardwareCode = string.Empty;

        /// <summary>
        /// Indirizzo e-mail del cliente
        /// </summary>
        string emailAddress = string.Empty;

        /// <summary>
        /// Url del file di licenza
        /// </summary>
        string urlLicFiles = "https://licensing.example/api/license-files-v2/";

        /// <summary>
        /// Timeout della richiesta di download del file [ms]
        /// </summary>
        int downloadFileTimeout = 3000;

        /// <summary>
        /// Public key path
        /// </summary>
        string publicLicenseKey = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Keys", "LicPubKey.pem");

        /// <summary>
        /// Public key path
        /// </summary>
        string publicInstanceKey = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Keys", "InstPubKey.pem");
        #endregion

        #region Costants
        /// <summary>
        /// DMS Module tenant
        /// </summary>
        public static string CLOUD_SERVICE_MODULE_NAME = "CloudExport";
        /// <summary>
        /// Module names are compared with exact, case-sensitive equality. These are assignable
        /// public statics, so changing one changes every comparison, including the CloudServer
        /// email check.
        /// </summary>
        public static string CLOUD_SERVER_MODULE_NAME = "CloudServer";
        public static string DMS_MODULE_NAME = "DMS";
        public static string SERVER_USER_MODULE_NAME = "CloudServerUser";
        #endregion

        #region Public methods
        /// <summary>
        /// Costruttore della classe LicenseLibrary
        /// <param name="licenseId">Codice di identificazione della licenza</param>
        /// <param name="hardwareCode">Codice hardware</param>      
        /// <param name="licenseFilepath">Percorso del file di licenza</param>
        /// </summary>
        public LicenseLibrary(string licenseId, string hardwareCode, string licenseFilepath = @"C:\ProgramData\DMS\cfg\license.json")
        {
            // No checks are done here. An empty licenseId or hardwareCode is rejected only by the
            // download methods.
            this.licenseId = licenseId;
            this.hardwareCode = hardwareCode;
            this.licenseFilepath = licenseFilepath;
        }

        /// <summary>
        /// Timeout [ms] della richiesta di download del file di licenza - default [3000]
        /// </summary>
        public int DownloadFileTimeoutMs
        {
            get
            {
                return downloadFileTimeout;
            }
            set
            {
                // Values under 1000 ms are raised to 1000. For example, 500 becomes 1000 while
                // 2500 stays.
                if (value < 1000)
                    downloadFileTimeout = 1000;
                else
                    downloadFileTimeout = value;
            }
        }

        /// <summary>
        /// Percorso del file di licenza
        /// </summary>
        public string LicenseFilepath { get { return licenseFilepath; } }

        /// <summary>
        /// Codice identificativo licenza
        /// </summary>
        public string LicenseId { get { return licenseId; } }

        /// <summary>
        /// Codice hardware generato durante la ativazione
        /// </summary>
        public string HardwareCode { get { return hardwareCode; } }

        /// <summary>
        /// File di licenza validato
        /// </summary>
        public LicenseFile ValidatedLicenseFile { get { return validatedLicenseFile; } }

        /// <summary>
        /// Legge e interpreta il file di licenza locale
        /// <param name="versionDateUtc">Data del rilascio del software</param>
        /// <param name="status">Codice di stato ritornato [enum Status]</param>
        /// <param name="validateAllLicenses">Indica se validare tutte le licenze (true) o solo quelle relative alla licenza e modulo specificati nel costruttore (false)</param>
        /// </summary>
        public bool ParseAndValidateLicenseFile(DateTime versionDateUtc, out Statuses status, bool validateAllLicenses = false)
        {
            // Empty content means the file at licenseFilepath is read, and the module name passed
            // on is empty.
            return ParseAndValidateLicenseFile(versionDateUtc, "", out status, validateAllLicenses, "");
        }

        /// <summary>
        /// Interpreta il contenuto licenza fornito non da file
        /// <param name="versionDateUtc">Data del rilascio del software</param>
        /// <param name="licenseFileContent">Contenuto del file di licenza</param>
        /// <param name="status">Codice di stato ritornato [enum Status]</param>
        /// <param name="validateAllLicenses">Indica se validare tutte le licenze (true) o solo quelle relative alla licenza e modulo specificati nel costruttore (false)</param>
        /// </summary>
        public bool ParseAndValidateLicenseFile(DateTime versionDateUtc, string licenseFileContent, out Statuses status, bool validateAllLicenses = false)
        {
            return ParseAndValidateLicenseFile(versionDateUtc, licenseFileContent, out status, validateAllLicenses, "");
        }

        /// <summary>
        /// Interpreta il contenuto del file di licenza se non fornito
        /// <param name="versionDateUtc">Data del rilascio del software</param>
        /// <param name="licenseFileContent">Contenuto del file di licenza</param>
        /// <param name="status">Codice di stato ritornato [enum Status]</param>
        /// <param name="validateAllLicenses">Indica se validare tutte le licenze (true) o solo quelle relative alla licenza e modulo specificati nel costruttore (false)</param>
        /// <param name="moduleName">Nome del modulo da cercare se validateAllLicenses = false</param>
        /// </summary>
        private bool ParseAndValidateLicenseFile(DateTime versionDateUtc, string licenseFileContent, out Statuses status, bool validateAllLicenses = false, string moduleName = "")
        {
            // Cleared first so that an early failure leaves ValidatedLicenseFile null instead of
            // holding the previous call's result.
            validatedLicenseFile = null;
            string licenseFileText = string.Empty;

            #region Check if the file is provided or not
            // The license file is not provided (see below for the content)
            if(string.IsNullOrWhiteSpace(licenseFileContent))
            {
                // Il file non esisto
                if (!File.Exists(licenseFilepath))
                {
                    status = Statuses.LisenseFileDoesNotExists;
                    return false;
                }

                // Legge il contenuto del file
                licenseFileText = File.ReadAllText(licenseFilepath);
            }
            else
            {
                // Il file è stato fornito
                licenseFileText = licenseFileContent;
            }
            #endregion

            #region Check if the file is empty
            // Also catches a file on disk that holds only whitespace. Supplied content was already
            // tested the same way above.
            if (string.IsNullOrWhiteSpace(licenseFileText))
            {
                // Il file è vuoto
                status = Statuses.LisenseFileEmpty;
                return false;
            }
            #endregion

            #region Desirialize the file content
            // Desirialize the file content
            LicenseFile validatedFile = JsonConvert.DeserializeObject<LicenseFile>(licenseFileText);

            // A missing license_codes array and an empty one both give NoValidLicense.
            if (validatedFile.Licenses == null)
            {
                // Non ci sono licenze da nessuna parte
                status = Statuses.NoValidLicense;
                return false;
            }
            else
            {
                if( validatedFile.Licenses.Count == 0)
                {
                    // Non ci sono licenze da nessuna prate
                    status = Statuses.NoValidLicense;
                    return false;
                }          
            }


            // Optimize modules - Search between modules and remove the olderes (same name)
            foreach (LicenseProperties adLicense in validatedFile.Licenses)
            {
                // A module is removed when another module of the same license has the same Name
                // and a strictly later StartDtTmUtc, so only the newest survives. Equal start
                // times keep both copies. Walking i downward stops RemoveAt from shifting indices
                // not yet visited, and the break stops comparisons against the removed index. For
                // example, starts t1 < t2 = t2 leave the two t2 modules.
                for(int i = adLicense.Modules.Count - 1; i >= 0; i--)
                {
                    for(int j=0; j < adLicense.Modules.Count; j++)
                    {
                        if(i != j)
                        {
                            if (adLicense.Modules[i].Name == adLicense.Modules[j].Name)
                            {
                                if (adLicense.Modules[i].StartDtTmUtc < adLicense.Modules[j].StartDtTmUtc)
                                {
                                    adLicense.Modules.RemoveAt(i);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // The license file is ok and decoded
            validatedLicenseFile = validatedFile;
            #endregion

            #region Check the local date and time
            // A file generated more than 12 hours after the current UTC time means the local clock
            // is behind. For example, a file generated at 20:00 UTC is rejected while the clock
            // reads before 08:00 that day. validatedLicenseFile is already set at this point, so
            // it stays readable after this failure, with every module left at IsValid false and
            // Status Null.
            if (validatedLicenseFile.GeneratedTimeUtc > DateTime.UtcNow.AddHours(12))
            {
                status = Statuses.ComputerDateAndTimeInvalid;
                return false;
            }
            #endregion

            #region Validate the licenses using the standard

            // Validate all licenses inside the license file
            LicenseValidator.ValidatedLicenseList validatedLicenses = null;

            try
            {
                // When validating all licenses, the validator gets an empty license id and module
                // name instead of the constructor's values.
                if (validateAllLicenses)
                {
                    // Check all licenses present in the license file passed
                    LicenseValidator licenseValidator = new LicenseValidator(publicInstanceKey, publicLicenseKey, "", "");
                    // The validator receives the raw JSON text, not the deduplicated object, so
                    // its result can still hold entries for the older module copies removed above.
                    validatedLicenses = licenseValidator.ValidateLicenseCodesFromContent(licenseFileText);
                }
                else
                {  
                    // Check only the license for the current computer
                    LicenseValidator licenseValidator = new LicenseValidator(publicInstanceKey, publicLicenseKey, licenseId, moduleName);
                    // Filtered by the constructor's licenseId and by moduleName, which is empty
                    // when called from the public ParseAndValidateLicenseFile overloads.
                    validatedLicenses = licenseValidator.ValidateLicenseCodesFromContent(licenseFileText);
                }

                #region Check the license file content and complete with the column not evaluated inside the LicenseValidator   
                // Cancel all nulls into the validatedLicenses!!!!
                if (validatedLicenses != null && (validatedLicenses.Count > 0))
                    for (int i = validatedLicenses.Count - 1; i >= 0; i--)
                        if (validatedLicenses[i] == null)
                            validatedLicenses.RemoveAt(i);

                // Temporary validated licenes
                LicenseValidator.ValidatedLicenseList validatedTemporaryLicenes = new LicenseValidator.ValidatedLicenseList();
                // Ottimizza e formatta il risultato
                foreach (LicenseValidator.ValidatedLicense license in validatedLicenses)
                {
                    // One entry is kept per LicenseId and DmsModule pair: the one with the latest
                    // StartDateTime. When start times are equal, the first one seen stays. A null
                    // result list makes the foreach throw, and the catch below turns that into
                    // LicenseValidatorError.
                    int index = validatedTemporaryLicenes.FindIndex(x => (x.LicenseId == license.LicenseId) && (x.DmsModule == license.DmsModule));
                    if(index == -1)
                    {
                        // Aggiunge a lista
                        validatedTemporaryLicenes.Add(license);
                    }
                    else
                    {
                        // Sostituisce a lista
                        if(    license.StartDateTime > validatedTemporaryLicenes[index].StartDateTime)
                            validatedTemporaryLicenes[index] = license;
                    }
                }

                // Validate the license using all parameters in the file
                foreach (LicenseProperties license in validatedLicenseFile.Licenses)
                {
                    // Runs over the modules left after the deduplication above, so the removed
                    // older copies get no status.
                    for (int i = 0; i < license.Modules.Count; i++)
                    {
                        // If the licenses received are all null(for example the module isn't present), set the license invalid
                        if (validatedTemporaryLicenes == null)
                        {
                            license.Modules[i].IsValid = false;
                            license.Modules[i].Status = Statuses.Null;
                            continue;
                        }
                        else
                        {
                            // Search if the license founded is present into the licenses returned
                            if (validatedTemporaryLicenes.Exists(x => (x.LicenseId == license.LicenseId) && (x.HardwareCode == license.HardwareCode) && (x.DmsModule == license.Modules[i].Name) && (x.StartDateTime == license.Modules[i].StartDtTmUtc)))
                            {
                                // Search if there is a license with the license ID in the file and confront the hardware with the current hardware in the file
                                // if not the same set the license invalid!
                                if (license.LicenseId == licenseId)
                                {
                                    // Only the license whose id equals the constructor's licenseId
                                    // is tied to the local hardware code. Other licenses in the
                                    // file skip this check and go straight to the date checks.
                                    if (string.IsNullOrWhiteSpace(hardwareCode) || (license.HardwareCode != hardwareCode) )
                                    {
                                        // Set not valid
                                        license.Modules[i].IsValid = false;

                                        if (string.IsNullOrWhiteSpace(hardwareCode))
                                            license.Modules[i].Status = Statuses.HardwareCodeIsEmpty;

                                        // This runs after the empty check and overwrites it. An
                                        // empty local code against a non-empty file code therefore
                                        // ends as InvalidHardwareCode. HardwareCodeIsEmpty remains
                                        // only when the file code equals the empty local one.
                                        if (license.HardwareCode != hardwareCode)
                                            license.Modules[i].Status = Statuses.InvalidHardwareCode;

                                        continue;
                                    }
                                }

                                // Check UTC date and time
                                if (DateTime.UtcNow < license.Modules[i].StartDtTmUtc)
                                {
                                    // The checks below run in this order, and the first one that
                                    // fails sets the status: start time in the future, software
                                    // newer than maintenance, CloudServer email, expiration,
                                    // validity.
                                    license.Modules[i].IsValid = false;
                                    license.Modules[i].Status = Statuses.InvalidLicense;
                                }
                                else if (versionDateUtc > license.Modules[i].MaintenanceDtTmUtc)
                                {
                                    // A versionDateUtc later than MaintenanceDtTmUtc means this
                                    // build was released after maintenance ended. The module is
                                    // invalid even if it has not expired yet.
                                    license.Modules[i].IsValid = false;
                                    license.Modules[i].Status = Statuses.InvalidSoftwareVersion;
                                }
                                else if (license.Modules[i].Name == CLOUD_SERVER_MODULE_NAME && PrivateDataDecode(hardwareCode).ToLower() != validatedLicenseFile.Client.EmailAddress.ToLower())
                                {
                                    // For CloudServer the local hardware code is Base64-decoded
                                    // and compared, ignoring case, with the client's email. This
                                    // matches how GenerateHardwareCodePublicServer builds the code
                                    // from the email. A missing Client makes this line throw,
                                    // which ends as LicenseValidatorError.
                                    license.Modules[i].IsValid = false;
                                    license.Modules[i].Status = Statuses.EmailAddressMatchingError;
                                }
                                else if (DateTime.UtcNow > license.Modules[i].ExpirationDtTmUtc)
                                {
                                    // Expiration is tested before validity, so a module past both
                                    // dates reports ExpirationTimeExpired.
                                    license.Modules[i].IsValid = false;
                                    license.Modules[i].Status = Statuses.ExpirationTimeExpired;
                                }
                                else if (DateTime.UtcNow > license.Modules[i].ValidityDtTmUtc)
                                {
                                    license.Modules[i].IsValid = false;
                                    license.Modules[i].Status = Statuses.ValidityTimeExpired;
                                }                               
                                else
                                {
                                    license.Modules[i].IsValid = true;
                                    license.Modules[i].Status = Statuses.OK;
                                }
                            }
                            else
                            {
                                // No match with the license inside the file and the licesnses returned from the standard
                                license.Modules[i].IsValid = false;
                                // Reached when no validator entry matches this license id,
                                // hardware code, module name and exact start time. A start time
                                // that differs by one second is enough to land here.
                                license.Modules[i].Status = Statuses.Null;
                            }   
                        }
                    }
                }
                #endregion
            }
            catch(Exception)
            {
                // Any exception in validation or status assignment lands here.
                // validatedLicenseFile keeps the module states already set, and the remaining
                // modules keep their defaults.
                status = Statuses.LicenseValidatorError;
                return false;
            }
            #endregion

            // Set status OK
            status = Statuses.OK;

            // Ok ed interpretato
            return true;
        }

        /// <summary>
        /// Verifica il modulo desiderato sulla licenza letta dal file
        /// <param name="versionDateUtc">Data del rilascio del software</param>
        /// <param name="moduleName">Nome del modulo al quale fa riferimento la licenza</param>
        /// <param name="status">Codice di stato ritornato [enum Status]</param>
        /// </summary>
        public bool ParseAndValidateLicenseFile_CheckModule(DateTime versionDateUtc, string moduleName, out Statuses status)
        {
            ModuleProperties dummy;
            return ParseAndValidateLicenseFile_CheckModule(versionDateUtc, "", moduleName, out status, out dummy);
        }

        /// <summary>
        /// Verifica il modulo desiderato sulla licenza letta dal file
        /// <param name="versionDateUtc">Data del rilascio del software</param>
        /// <param name="moduleName">Nome del modulo al quale fa riferimento la licenza</param>
        /// <param name="status">Codice di stato ritornato [enum Status]</param>
        /// <param name="module">Modulo con lo stato invalido e dati dell'invalidità</param>
        /// </summary>
        public bool ParseAndValidateLicenseFile_CheckModule(DateTime versionDateUtc, string moduleName, out Statuses status, out ModuleProperties module)
        {
            return ParseAndValidateLicenseFile_CheckModule(versionDateUtc, "", moduleName, out status, out module);
        }

        /// <summary>
        /// Verifica il modulo desiderato sulla licenza letta dal file
        /// <param name="versionDateUtc">Data del rilascio del software</param>
        /// <param name="licenseFileContent">Contenuto del file di licenza fornito - if null or empty the file will be loaded</param>
        /// <param name="moduleName">Nome del modulo al quale fa riferimento la licenza</param>
        /// <param name="status">Codice di stato ritornato [enum Status]</param>
        /// </summary>
        public bool ParseAndValidateLicenseFile_CheckModule(DateTime versionDateUtc, string licenseFileContent, string moduleName, out Statuses status)
        {
            ModuleProperties dummy;
            return ParseAndValidateLicenseFile_CheckModule(versionDateUtc, licenseFileContent, moduleName, out status, out dummy);
        }

        /// <summary>
        /// Verifica il modulo desiderato sulla licenza letta dal file
        /// <param name="versionDateUtc">Data di rilascio del sw da verificare con la manutezione della versione</param>
        /// <param name="licenseFileContent">Contenuto del file di licenza fornito - if null or empty the file will be loaded</param>
        /// <param name="moduleName">Nome del modulo al quale fa riferimento la licenza</param>
        /// <param name="status">Codice di stato ritornato [enum Status]</param>
        /// <param name="module">Modulo con lo stato invalido e dati dell'invalidità</param>
        /// </summary>
        public bool ParseAndValidateLicenseFile_CheckModule(DateTime versionDateUtc, string licenseFileContent, string moduleName, out Statuses status, out ModuleProperties module)
        {
            // The out parameter must be assigned before the call. A failed parse overwrites it
            // with its own status, and that status is returned unchanged.
            status = Statuses.InvalidLicense;

            // Parse and validate all license validating the module for the correct license ID and Hardware code
            if (ParseAndValidateLicenseFile(versionDateUtc, licenseFileContent, out status, false, moduleName))
            {
                // After a successful parse this is the status returned when no module below
                // matches.
                status = Statuses.InvalidLicense;
                if (validatedLicenseFile != null)
                {
                    if (validatedLicenseFile.Licenses != null)
                    {
                        foreach (LicenseProperties license in validatedLicenseFile.Licenses)
                        {
                            if (license.Modules != null)
                            {
                                foreach (ModuleProperties mod in license.Modules)
                                {
                                    // A match needs the exact licenseId and hardwareCode given to
                                    // the constructor. The first module named moduleName wins, and
                                    // its Status and IsValid are returned as they were set during
                                    // parsing.
                                    if (license.LicenseId == licenseId && license.HardwareCode == hardwareCode)
                                    {
                                        if (mod.Name == moduleName)
                                        {
                                            status = mod.Status;
                                            module = mod;

                                            return mod.IsValid;
                                        }                                       
                                    }
                                }
                            }
                        }
                    }
                }
            }
                
            // Nothing has been retrieved and the module isn't present, all operations done before return
            module = new ModuleProperties();
            // On every failure path module is a new empty ModuleProperties, never null, unlike
            // CheckModule which returns null properties.
            return false;
        }

        /// <summary>
        /// Verifica il modulo desiderato sulla licenza letta dal file
        /// <param name="moduleName">Nome del modulo al quale fa riferimento la licenza</param>
        /// <param name="moduleProperties">Proprietà del modulo se presente</param>
        /// </summary>
        public bool CheckModule(string moduleName, out ModuleProperties moduleProperties)
        {
            Statuses dummy = Statuses.Null;
            return CheckModule(moduleName, out dummy, out moduleProperties);
        }

        /// <summary>
        /// Verifica il modulo desiderato sulla licenza letta dal file
        /// <param name="moduleName">Nome del modulo al quale fa riferimento la licenza</param>
        /// <param name="status">Codice di stato della licenza</param>
        /// </summary>
        public bool CheckModule(string moduleName, out Statuses status)
        {
            ModuleProperties dummy = null;
            return CheckModule(moduleName, out status, out dummy);
        }

        /// <summary>
        /// Verifica il modulo desiderato sulla licenza letta dal file
        /// <param name="moduleName">Nome del modulo al quale fa riferimento la licenza</param>
        /// <param name="status">Codice di stato della licenza</param>
        /// <param name="moduleProperties">Proprietà del modulo se presente</param>
        /// </summary>
        public bool CheckModule(string moduleName, out Statuses status, out ModuleProperties moduleProperties)
        {
            // Exist the license file stored in not null    
            if (validatedLicenseFile != null)
            {
                // Reads only the result of the last parse and re-validates nothing, so states
                // reflect the clock at that parse. Before any parse it returns InvalidLicense with
                // null properties.
                if (validatedLicenseFile.Licenses != null)
                {
                    foreach (LicenseProperties license in validatedLicenseFile.Licenses)
                    {
                        if (license.Modules != null)
                        {
                            foreach (ModuleProperties mod in license.Modules)
                            {
                                // Check if the license is with a valid status- Consider also hardware code!!
                                if (license.LicenseId == licenseId && license.HardwareCode == hardwareCode)
                                {
                                    if (mod.Name == moduleName)
                                    {
                                        moduleProperties = mod;
                                        status = mod.Status;

                                        return mod.IsValid;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // No valid license found
            status = Statuses.InvalidLicense;
            moduleProperties = null;
            return false;
        }

        /// <summary>
        /// Scarica il file di licenza dal server e lo salva su disiso se presente il percorso
        /// <param name="status">Stato</param>
        /// </summary>
        public bool DownloadLicenseFile(out Statuses status)
        {
            // Controlla se il license id non vuoto
            if( string.IsNullOrWhiteSpace(licenseId) )
            {
                status = Statuses.LicenseIdIsEmpty;
                return false;
            }

            // Controlla se il codice hardware non vuoto
            if (string.IsNullOrWhiteSpace(hardwareCode))
            {
                status = Statuses.HardwareCodeIsEmpty;
                return false;
            }

            // Crea la cartella del file se non esiste
            string folder = Path.GetDirectoryName(licenseFilepath);
            // GetDirectoryName gives an empty string for a bare file name and null for a root
            // path. In both cases no folder is created.
            if(!string.IsNullOrEmpty(folder))
            {
                if(!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
            }

            // Download OK
            DMSLibrary tool = new DMSLibrary(downloadFileTimeout);
            // The timeout passed is DownloadFileTimeoutMs, which is never below 1000 ms.
            if ( !tool.GetLicenseFile(urlLicFiles, licenseId, hardwareCode, licenseFilepath) )
            {
                status = Statuses.DownloadLicenseFileError;
                return false;
            }

            // Ritorna stato
            status = Statuses.OK;

            // Operazione riuscita
            return true;
        }

        /// <summary>
        /// Scarica il file di licenza dal server e ritorna il contenuto
        /// <param name="status">Stato</param>
        /// <param name="licenseFileContent">Contenuto del file di licenza</param>
        /// </summary>
        public bool DownloadLicenseFile(out Statuses status, out string licenseFileContent)
        {
            // Assigned first so that the early returns hand back an empty string rather than an
            // unassigned value.
            licenseFileContent = string.Empty;

            // Controlla se il license id non vuoto
            if (string.IsNullOrWhiteSpace(licenseId))
            {
                status = Statuses.LicenseIdIsEmpty;
                return false;
            }

            // Controlla se il codice hardware non vuoto
            if (string.IsNullOrWhiteSpace(hardwareCode))
            {
                status = Statuses.HardwareCodeIsEmpty;
                return false;
            }

            // Download OK
            DMSLibrary tool = new DMSLibrary(downloadFileTimeout);
            // The content is only returned to the caller. Unlike the other overload, no file path
            // is passed.
            if (!tool.GetLicenseFile(urlLicFiles, licenseId, hardwareCode, out licenseFileContent))
            {
                status = Statuses.DownloadLicenseFileError;
                return false;
            }

            // Ritorna stato
            status = Statuses.OK;

            // Operazione riuscita
            return true;
        }

        /// <summary>
        /// Legge il license id dal file specificato
        /// <param name="licenseIdFilepath">Percorso file contente il license id</param>
        /// </summary>
        public static string ReadLicenseIdFromFile(string licenseIdFilepath)
        {
            string licenseId = string.Empty;

            // A missing file gives an empty string and a read error gives "-1". Otherwise the raw
            // text is returned untrimmed, including any trailing newline.
            if (File.Exists(licenseIdFilepath))
            {
                try
                {
                    licenseId = File.ReadAllText(licenseIdFilepath);
                }
                catch
                {
                    licenseId = "-1";
                }
            }
            else
            {
                return "";
            }

            return licenseId;
        }

        /// <summary>
        /// Crea il codice hardware usando il server pubblico
        /// <param name="emailAddress">Indirizzo a posta elettronica dell'utente/azienda</param>
        /// <param name="hardwareCode">Variabile di ritorno del codice hardware</param>
        /// <param name="status">Codice di stato</param>
        /// </summary>
        public static bool GenerateHardwareCodePublicServer(string emailAddress, out string hardwareCode, out Statuses status)
        {
            // Default value            
            hardwareCode = string.Empty;

            // Check if the email address is empty
            if ( string.IsNullOrWhiteSpace(emailAddress) )
            {
                // Indirizzo a posta elettronica vuoto
                status = Statuses.EmailAddressIsEmpty;
                return false;
            }

            // Valore di ritorno
            hardwareCode = PrivateDataEncode(emailAddress);
            status = Statuses.OK;
            return true;
        }

        /// <summary>
        /// Crea il codice hardware
        /// <param name="hardwareCode">Variabile di ritorno del codice hardware</param>
        /// <param name="status">Codice di stato</param>
        /// </summary>
        public static bool GenerateHardwareCode(out string hardwareCode, out Statuses status)
        {
            // Default value
            hardwareCode = string.Empty;

            // Get data
            string GDN = LicenseLibrary.GDN();
            // The "---" prefix and the disk-then-processor order feed the hash, so changing either
            // changes every hardware code generated so far.
            string GPN = LicenseLibrary.GPN();

            // Check data empty
            if (string.IsNullOrWhiteSpace(GDN) && string.IsNullOrWhiteSpace(GPN))
            {
                // Errore durante la generazione del codice hardware
                status = Statuses.GenerateHardwareCodeError;
                // Reached only when both values are empty. When just one of them is empty, a code
                // is still produced from the other.
                return false;
            }

            // Crea stringa 
            string HardwareString = $"---{GDN}{GPN}";

            // Crea codice hardware - HASH
            hardwareCode = LicenseLibrary.Encode(HardwareString);

            // Valore di ritorno
            status = Statuses.OK;
            return true;
        }

        /// <summary>
        /// Crea un codice di dimensione fissa a partire da una stringa
        /// <param name="inputString">Stringa d'imput</param>
        /// </summary>
        private static string Encode( string inputString )
        {
            // Encoding.ASCII turns each non-ASCII character into '?', so inputs that differ only
            // in such characters hash the same.
            byte[] data = Encoding.ASCII.GetBytes(inputString);
            data = new SHA256Managed().ComputeHash(data);
            // SHA-256 gives 32 bytes, which Base64 renders as 44 characters ending in one '='.
            String hash = Convert.ToBase64String(data);

            // Clean to 50
            if (hash.Length > 50)
            {
                hash = hash.Remove(50);
            }

            return hash;
        }

        /// <summary>
        /// Numero di serie del disco del computer (WMI) - vuoto se non disponibile
        /// </summary>
        private static string GDN()
        {
            return ReadWmiProperty("SELECT SerialNumber FROM Win32_DiskDrive", "SerialNumber");
        }

        /// <summary>
        /// Codice identificativo del processore (WMI) - vuoto se non disponibile
        /// </summary>
        private static string GPN()
        {
            return ReadWmiProperty("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
        }

        /// <summary>
        /// Legge il primo valore non vuoto della proprietà WMI richiesta
        /// <param name="query">Query WMI</param>
        /// <param name="propertyName">Nome della proprietà</param>
        /// </summary>
        private static string ReadWmiProperty(string query, string propertyName)
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                foreach (ManagementBaseObject item in searcher.Get())
                {
                    // The first non-blank value wins, so with several disks or processors the code
                    // depends on WMI's enumeration order. Any WMI error gives an empty string.
                    string value = item[propertyName]?.ToString().Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }
            catch
            {
                // WMI non disponibile
            }

            return string.Empty;
        }

        /// <summary>
        /// Codifica le informazioni del cliente da inserire nell'hardware code
        /// <param name="dataToEncode">Dati da codificare</param>
        /// </summary>
        public static string PrivateDataEncode(string dataToEncode)
        {
            // UTF-8 bytes are Base64 encoded, so every 3 bytes become 4 characters. A null input
            // throws.
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(dataToEncode);
            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Decodifica le informazioni del cliente inserite nell'hardware code
        /// <param name="dataToDecode">Dati da decodificare</param>
        /// </summary>
        public static string PrivateDataDecode(string dataToDecode)
        {
            try
            {
                // Input that is not valid Base64 comes back unchanged, so plain-text fields still
                // read correctly, and null comes back as null. Plain text that happens to be valid
                // Base64 is decoded instead.
                byte[] base64EncodedBytes = Convert.FromBase64String(dataToDecode);
                return Encoding.UTF8.GetString(base64EncodedBytes);
            }
            catch
            {
                // Last resource for old operations
                return dataToDecode;
            }
        }
        #endregion
    }
}
