/*
 * Holds application settings in static fields that the static constructor loads once from the
 * configuration file's appSettings and its "registration" section. ReadConfigData parses each
 * setting and falls back to a default when a value is missing or invalid. ReadRegister copies the
 * four registration entries and checks them. UpdateRegister writes them back to the configuration
 * file and stores the encrypted key in a file under the local application data folder. If either
 * write fails, it clears all four fields. The remaining methods check for that file and read it.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Xml;

namespace ZenvoZa
{
    internal class AppConfiguration
    {
        internal static bool ShowSplashScreen;
        internal static bool goMinimized;
        internal static string portSetting;
        internal static bool ShowNotifications;
        internal static int port;
        internal static string url;
        internal static int NetworkCheckIntervalMilliseconds;
        /// <summary>
        /// Stays true unless StrictX509Check is present; see ReadConfigData for how an unparsable
        /// value turns it off.
        /// </summary>
        internal static bool strictCheck = true;  // default is strict check
        /// <summary>
        /// These defaults are replaced in ReadConfigData only by non-empty X509CertIssuer and
        /// X509CertCountry values.
        /// </summary>
        internal static string issuerPart = "O=Poreska Uprava";
        internal static string countryPart = "C=RS";
        private static NameValueCollection registrationInfo;
        public static string RegisteredOwner;
        internal static string RegisteredTin;
        internal static string RegExpDate;
        internal static string RegKey;
        internal static readonly string appDataLocAppFolder;
        private static readonly string appDataLocAppFileName;

        /// <summary>
        /// The folder and file name are assigned before ReadConfigData runs. If the "registration"
        /// section is missing, GetSection yields null, and ReadRegister then fails inside its try
        /// and returns false.
        /// </summary>
        static AppConfiguration()
        {
            registrationInfo = (NameValueCollection)ConfigurationManager.GetSection("registration");
            appDataLocAppFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoLix Jalrozo", "LPFR");
            appDataLocAppFileName = "biz.net";

            ReadConfigData();
        }
            
        internal static void ReadConfigData()
        {
            // A missing or unparsable value falls back to false, and the same holds for
            // ShowSplashScreen and ShowNotifications.
            if (bool.TryParse(ConfigurationManager.AppSettings["GoMinimized"], out bool goMin))
            {
                goMinimized = goMin;
            }
            else
            {
                goMinimized = false;
            }

            if (bool.TryParse(ConfigurationManager.AppSettings["ShowSplashScreen"], out bool showSpl))
            {
                ShowSplashScreen = showSpl;
            }
            else
            {
                ShowSplashScreen = false;
            }

            portSetting = ConfigurationManager.AppSettings["localHostPort"];

            if (!string.IsNullOrEmpty(portSetting) && int.TryParse(portSetting, out int port_No))
            {
                port = port_No;
            }
            else
            {
                port = 7555;
            }
            url = string.Format("http://127.0.0.1:{0}", port);

            if (bool.TryParse(ConfigurationManager.AppSettings["ShowNotifications"], out bool showNot))
            {
                ShowNotifications = showNot;
            }
            else
            {
                ShowNotifications = false;
            }

            string alau = ConfigurationManager.AppSettings["AlwaysAuthenticate"];
            if (!string.IsNullOrEmpty(alau))
            {
                // bool.TryParse sets the out value to false on failure, so a present but
                // unparsable value disables authentication, while a missing one enables it.
                bool.TryParse(alau, out GLOBALS.ALWAYS_AUTHENTICATE);
            }
            else
            {
                GLOBALS.ALWAYS_AUTHENTICATE = true;
            }

            string intCheck = ConfigurationManager.AppSettings["NetworkCheckIntervalDeciseconds"];

            // The value is in deciseconds, clamped to 5..600 and then multiplied by 100: 2 becomes
            // 500 ms, 1000 becomes 60000 ms, and a missing value gives 5000 ms.
            if (!string.IsNullOrEmpty(intCheck) && int.TryParse(intCheck, out int intCheckVal))
            {
                if (intCheckVal > 600) intCheckVal = 600;
                else if (intCheckVal < 5) intCheckVal = 5;
                NetworkCheckIntervalMilliseconds = intCheckVal * 100;
            }
            else
            {
                NetworkCheckIntervalMilliseconds = 5000;
            }

            string checkStrict = ConfigurationManager.AppSettings["StrictX509Check"];

            if (!string.IsNullOrEmpty(checkStrict))
            {
                // A present but unparsable value sets strictCheck to false through TryParse; only
                // a missing value keeps the true default.
                bool.TryParse(checkStrict, out strictCheck);
            }

            string isuPart = ConfigurationManager.AppSettings["X509CertIssuer"];
            if (!string.IsNullOrEmpty(isuPart)) issuerPart = isuPart;

            string couPart = ConfigurationManager.AppSettings["X509CertCountry"];
            if (!string.IsNullOrEmpty(couPart)) countryPart = couPart;
        }

        /// <summary>
        /// An expiration of "-" maps to Register.LastDate, and an invalid date becomes "", which
        /// makes the check below fail. The method returns false when any field is empty or when any
        /// exception occurs.
        /// </summary>
        internal static bool ReadRegister()
        {
            try
            {
                RegisteredOwner = registrationInfo["owner"];
                RegisteredTin = registrationInfo["tin"];
                RegExpDate = registrationInfo["expiration"];
                RegKey = registrationInfo["key"];

                if (RegExpDate == "-") RegExpDate = Register.LastDate;
                else if (!Operations.CheckIfStringyyyyMMddIsCorrectDateTime(RegExpDate))
                {
                    RegExpDate = "";
                }

                if (RegisteredOwner == "" ||
                    RegisteredTin == "" ||
                    RegExpDate == "" ||
                    RegKey == "") return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static bool UpdateRegister(string EncryptedKey)
        {
            try
            {
                XmlDocument config = new XmlDocument();
                config.Load(System.AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                string regExp;
                // This mirrors ReadRegister: Register.LastDate is stored back as "-".
                if (RegExpDate == Register.LastDate)
                {
                    regExp = "-";
                }
                else
                {
                    regExp = RegExpDate;
                }

                // SelectSingleNode yields null when an entry is missing, and the resulting
                // exception leads to the catch below, which clears the fields.
                config.SelectSingleNode("//registration/add[@key='owner']").Attributes["value"].Value = RegisteredOwner;
                config.SelectSingleNode("//registration/add[@key='tin']").Attributes["value"].Value = RegisteredTin;
                config.SelectSingleNode("//registration/add[@key='expiration']").Attributes["value"].Value = regExp;
                config.SelectSingleNode("//registration/add[@key='key']").Attributes["value"].Value = RegKey;
                config.Save(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                ConfigurationManager.RefreshSection("registrationData");
            }
            catch (Exception)
            {
                ConsoleManager.ErrorMessage("Registracija nije uspela zbog neuspešne modifikacije konfiguracione datoteke.");
                RegisteredOwner = "";
                RegisteredTin = "";
                RegExpDate = "";
                RegKey = "";
                return false;
            }

            // The registration counts as successful only if both the config save and this file
            // write succeed; otherwise the in-memory fields are cleared.
            if (!SaveDataToAppDataFolder(appDataLocAppFileName, EncryptedKey))
            {
                ConsoleManager.ErrorMessage("Registracija nije uspela zbog neuspešnog podešavanja.");
                RegisteredOwner = "";
                RegisteredTin = "";
                RegExpDate = "";
                RegKey = "";
                return false;
            }
            else return true;

        }

        /// <summary>
        /// Creates the folder if needed and overwrites any existing file; any exception returns
        /// false.
        /// </summary>
        public static bool SaveDataToAppDataFolder(string fileName, string content)
        {
            try
            {
                if (!Directory.Exists(appDataLocAppFolder))
                {
                    Directory.CreateDirectory(appDataLocAppFolder);
                }

                File.WriteAllText(Path.Combine(appDataLocAppFolder, fileName), content);

                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static bool CheckIfAppDataFileExists()
        {
            if (File.Exists(Path.Combine(appDataLocAppFolder, appDataLocAppFileName))) return true;
            else return false;
        }

        internal static string GetAppDataFileContent()
        {
            string filePath = Path.Combine(appDataLocAppFolder, appDataLocAppFileName);
            if (File.Exists(filePath))
            {
                return File.ReadAllText(filePath);
            }
            else
            {
                // A missing file gives "", not an exception.
                return "";
            }
        }

    }
}
