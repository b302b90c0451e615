using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Configuration;
using System.Management;
using System.Reflection;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace ZenvoZa
{
   public class BootFunctions
    {     
        private SQLControl Db = new SQLControl();
        private DataRow Dr;
        private TaxCoreApi Api = new TaxCoreApi();

        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        private sealed class LicensBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(Licens).FullName)
                {
                    return typeof(Licens);
                }
                throw new SerializationException("Neočekivan tip u licenci: " + typeName);
            }
        }
        
        public static void SetAuthentication()
        {
            GLOBALS.ALWAYS_AUTHENTICATE = true;
            String AA = System.Configuration.ConfigurationManager.AppSettings["AlwaysAuthenticate"];
            if (!String.IsNullOrEmpty(AA))
            {
                bool.TryParse(AA, out GLOBALS.ALWAYS_AUTHENTICATE);
            }
        }

        public static X509Certificate2 GetDefaultCertificateStoredOnTheCard()
        {
            CspParameters csp = new CspParameters();
            csp.ProviderType = 1;
            csp.ProviderName = "Microsoft Base Smart Card Crypto Provider";

            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp);

            string publickey = rsa.ToXmlString(false);

            X509Store Xstor = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            Xstor.Open(OpenFlags.OpenExistingOnly);
            bool StrictCheck = true;
            String Issuer = "O=Poreska Uprava";
            String Country = "C=RS";
            String stcc = System.Configuration.ConfigurationManager.AppSettings["StrictX509Check"];
            if (!String.IsNullOrEmpty(stcc))
            {
                bool.TryParse(stcc, out StrictCheck);                
            }
            String cis = System.Configuration.ConfigurationManager.AppSettings["X509CertIssuer"];
            if (!String.IsNullOrEmpty(cis))
                Issuer = cis;
            String cc = System.Configuration.ConfigurationManager.AppSettings["X509CertCountry"];
            if (!String.IsNullOrEmpty(cc))
                Country = cc;

            foreach (X509Certificate2 mc in Xstor.Certificates)
            {
                bool isPUValid = !StrictCheck || (mc.Issuer.Contains(Issuer) && mc.Issuer.Contains(Country));
                if (mc.PublicKey.Key.ToXmlString(false) == publickey && isPUValid && mc.HasPrivateKey)
                {
                    return mc;
                }
            }
            return null;
        }
        public bool SelectCardReader()
        {
            SCardWrapper sc = new SCardWrapper(SCardScopes.System, SCardShareModes.Shared, SCardProtocol.T1);
            List<string> readers = sc.GetReaderList();
            if (readers == null)
            {
                return false;
            }
            if (readers.Count == 1)
            {
                GLOBALS.READER = readers[0];
            }
            if (readers.Count > 1)
            {
                ListReaders(readers);
            }
            return true;

        }

        public bool BootStart()
        {
            CertificateExtracter certExtract = new CertificateExtracter();
            byte[] DerCertBytes = certExtract.Extract();
            if (DerCertBytes == null)
            {          
                return false;
            }
            // 1. Izvuci sertifikat
            X509Certificate2 cert = new X509Certificate2(DerCertBytes);
            if (!string.IsNullOrEmpty(GLOBALS.PIN))
            {
                try
                {   //set pin here again
                    cert.SetPinForPrivateKey(GLOBALS.PIN);
                    GLOBALS.PIN_OK = true;
                }
                catch (Exception x)
                {
                    Console.WriteLine("Nije uspelo podešavanje PIN-a na privatnom ključu: " + x.Message);
                    GLOBALS.PIN_OK = false;
                }
            }

            // 3. Setuj globalne varijable iz serifikata

            SetCertGlobals(cert);
            // Apply PIN to the cert's private key (if a PIN is already known) before any signing attempts
            PinHelper.ApplyPinIfNeeded(cert);
            GetPubKeyCert();
            // 4. Provera init statusa u bazi
            Db.ExecQuery("SELECT * FROM Card WHERE CardSerial = '" + SqlText(GLOBALS.CARD_SERIAL_NUM) + "';");
            if (Db.RecordCount > 0)
            {
                DataTable Dt = Db.DBDT;
                Dr = Dt.Rows[0];
            }
            if (Db.RecordCount > 0)
            {
                if (Dr["InitCompleted"] != DBNull.Value)
                {
                    if ((byte)Dr["InitCompleted"] == 0)
                    {
                        GLOBALS.INIT_COMPLETE = false;
                    }
                    else
                    {
                        GLOBALS.INIT_COMPLETE = true;
                    }
                }
                if (Dr["NTPServer"] != DBNull.Value)
                {
                    if ((string)Dr["NTPServer"] != "")
                    {
                        GLOBALS.NTP_SERVER = (string)Dr["NTPServer"];
                    }
                }
                if (Dr["VerifyUrl"] != DBNull.Value)
                {
                    if ((string)Dr["VerifyUrl"] != "")
                    {
                        GLOBALS.VERIFY_URL = (string)Dr["VerifyUrl"];
                    }
                }
                if (Dr["EnvName"] != DBNull.Value)
                {
                    if ((string)Dr["EnvName"] != "")
                    {
                        GLOBALS.ENV_NAME = (string)Dr["EnvName"];
                    }
                }
                if (Dr["TaxCoreApi"] != DBNull.Value)
                {
                    if ((string)Dr["TaxCoreApi"] != "")
                    {
                        GLOBALS.TAX_CORE_API = (string)Dr["TaxCoreApi"];
                    }
                }
                if (Dr["Token"] != DBNull.Value)
                {
                    if ((string)Dr["Token"] != "")
                    {
                        GLOBALS.TOKEN = (string)Dr["Token"];
                    }
                }
                if (Dr["TaxRates"] != DBNull.Value)
                {
                    if ((string)Dr["TaxRates"] != "")
                    {
                        SetTaxToGlobal((string)Dr["TaxRates"]);
                    }
                }
                if (Dr["TokenTime"] != DBNull.Value)
                {
                    GLOBALS.TokenLife = (DateTime)Dr["TokenTime"];
                }
            }

            if (!GLOBALS.INIT_COMPLETE)
            {
                GLOBALS.ININIT = true;
                GLOBALS.INITSTARTED = true;
                // 4 A. Provera da li postoji commands fajl u folderu  (Offline init) 
                String path = Environment.CurrentDirectory;
                String fname = GLOBALS.CARD_SERIAL_NUM + ".commands";
                String fpath = System.IO.Path.Combine(path, fname);
                if (System.IO.File.Exists(fpath))
                {
                    StreamReader sr = new StreamReader(fpath);
                    String lines = sr.ReadToEnd();
                    sr.Close();
                    ExecCommands(lines);
                }
                else
                {
                    String msg = "Inicijalizacija kartice je neophodna.";
                    Console.WriteLine(msg);
                    TrayNotifier.ShowWarning("Inicijalizacija potrebna", msg, true, 8000);
                    Console.WriteLine();
                    Console.WriteLine("Ako želite ONLINE inicijalizovati karticu molim vas upišite Pin preko ESIR-a.");
                    Console.WriteLine();
                    Console.WriteLine("Za OFFLINE inicijalizaciju pritisnite enter dva puta unutar L-PFR-a.");
                    Console.WriteLine("Potreban je command file koji mozete preuzeti sa sajta PURS: ");
                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console.Write("https://tap.suf.purs.gov.rs/Taxpayer/DownloadCommandsWizard");
                    Console.ResetColor();
                    Console.WriteLine();
                    bool Once = true;

                    do
                    {
                        if (GLOBALS.PIN_OK)
                        {
                            InitFunc();
                            Once = false;
                        }
                    }

                    while (Once && (!Console.KeyAvailable || Console.ReadKey(true).Key != ConsoleKey.Enter));

                    if (GLOBALS.ININIT)
                    {
                        ProgramFunctions PF = new ProgramFunctions();
                        PF.InitKartica();
                    }
                }
            }
            GLOBALS.ININIT = false;
            GLOBALS.INITSTARTED = false;
            if (!GLOBALS.INIT_COMPLETE)
            {
                String errmsg = "Inicializacija nije završena";
                Console.WriteLine(errmsg);
                TrayNotifier.ShowWarning("Inicijalizacija neuspešna", errmsg, true, 8000);
                return false;
            }
            SetNTp();
            GLOBALS.LAST_INV_TIME = DateTime.Now + GLOBALS.NTP_DIFERENCE;
            Console.WriteLine("                         NTP Vreme razlika: " + GLOBALS.NTP_DIFERENCE.ToString());
            // 9. Provera PIN-a i fiskalizacija       

            if (GLOBALS.PIN_OK)
                Program.FiscalizationPossible(false);
            else
            {
                Console.Beep();
                Program.RequestPinCode();
            }
            return true;
        }

        public void InitFunc()
        {
            ProgramFunctions PF = new ProgramFunctions();
            if (!string.IsNullOrEmpty(GLOBALS.PIN) && GLOBALS.CERT != null)
            {
                try
                {
                    GLOBALS.CERT.SetPinForPrivateKey(GLOBALS.PIN);
                    GLOBALS.PIN_OK = true;
                }
                catch (Exception ex)
                {

                    Console.WriteLine(ex.Message);
                }
            }
            if (GLOBALS.PIN_OK)
            {
                try
                {
                    if (Api.RequestToken())
                    {
                        String nCommand = Api.GetCommands();
                        if (nCommand.Length > 0)
                        {
                            ExecCommands(nCommand);
                        }
                        else
                        {
                            PF.InitKartica();
                        }
                    }
                    else
                    {
                        PF.InitKartica();
                    }
                }
                catch (Exception)
                {
                    PF.InitKartica();
                }
            }
            else
            {
                PF.InitKartica();
            }
            GLOBALS.ININIT = false;
        }
        public void SetNTp()
        {
            try
            {
                using (var ntpClient = new GuerrillaNtp.NtpClient(Dns.GetHostAddresses(GLOBALS.NTP_SERVER)[0], 123))
                {
                    GLOBALS.NTP_DIFERENCE = ntpClient.GetCorrectionOffset();
                }
                Db.ExecQuery("UPDATE Card SET NTPTimeDiference = '" + GLOBALS.NTP_DIFERENCE.ToString() + "' WHERE CardSerial = '" + SqlText(GLOBALS.CARD_SERIAL_NUM) + "';");

            }
            catch (Exception)
            {
                String Razlika = "";
                Db.ExecQuery("SELECT NTPTimeDiference FROM Card WHERE CardSerial = '" + SqlText(GLOBALS.CARD_SERIAL_NUM) + "';");
                if (Db.RecordCount > 0)
                {
                    if (Db.DBDT.Rows[0]["NTPTimeDiference"] != DBNull.Value)
                    {
                        Razlika = (string)Db.DBDT.Rows[0]["NTPTimeDiference"];
                    }
                }
                if (Razlika != "")
                {
                    GLOBALS.NTP_DIFERENCE = TimeSpan.Parse(Razlika);
                }
                else
                {
                    GLOBALS.NTP_DIFERENCE = TimeSpan.Zero;
                }

            }
        
        }
        public void SetTaxToGlobal(String Rates)
        {
            Rates = Regex.Unescape(Rates);
            List<Tax> TaxRates = JsonConvert.DeserializeObject<List<Tax>>(Rates);
            TaxRates.Sort();

            for (int i = 0; i < TaxRates.Count; i++)
            {
                DateTime ValFrom = DateTime.Parse(TaxRates[i].validFrom);
                int Compare = DateTime.Compare(DateTime.Now, ValFrom);
                if (Compare >= 0)
                {
                    GLOBALS.CURRENT_TAX = TaxRates[i];
                    TaxRates.Remove(TaxRates[i]);
                    GLOBALS.ALL_TAX = TaxRates;
                    break;
                }
            }
            // Za potrebe prepoznavanja poreskih stopa za svaku fakturu,, formiram string u kome su sve labele u okviru jedne poreske grupe. 
            if (GLOBALS.CURRENT_TAX != null)
            {
                GLOBALS.CURRENT_TAX_LABELS = "";
                foreach (Tax.TaxCategorie Cat in GLOBALS.CURRENT_TAX.taxCategories)
                {
                    foreach (Tax.TaxCategorie.TaxRate rate in Cat.taxRates)
                    {
                        GLOBALS.CURRENT_TAX_LABELS += rate.label.ToUpper();
                    }
                }
            }
        }
        void SetCertGlobals(X509Certificate2 Cert)
        {
            Console.WriteLine("################################################################");
            Console.WriteLine("");
            string subject = Cert.Subject;
            String[] split = { ", " };

            string[] tokens = subject.Split(split, StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in tokens)
            {
                string[] items = s.Split(new Char[] { '=' });
                if (items.Length > 1)
                {
                    ChooseGlobVar(items[0], items[1]);
                }

            }
            SetEnvId(Cert);

            if (CardValid(Cert))
            {
                GLOBALS.CARD_HAVE = true;
            }
            else
            {
                GLOBALS.CARD_HAVE = false;
                Console.WriteLine("");
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                Console.WriteLine();
                Console.WriteLine("                     ISTEKLA VAM JE KARTICA");
                Console.WriteLine("                     MOLIM VAS OBNOVITE JE!!!");
                Console.WriteLine();
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
            }

            GLOBALS.PIN_OK = false;



        }
        void ChooseGlobVar(string Atr, string Valu)
        {
            switch (Atr)
            {
                case "CN":
                    GLOBALS.CERT_NAME = Valu;
                    Console.WriteLine("     Cert name =" + GLOBALS.CERT_NAME);
                    break;
                case "SERIALNUMBER":
                    GLOBALS.CARD_SERIAL_NUM = Valu;
                    CheckSerialInDatabase(Valu);
                    Console.WriteLine("     Card number =" + GLOBALS.CARD_SERIAL_NUM);
                    break;
                case "OU":
                    GLOBALS.PREDUZECE = Valu;
                    Console.WriteLine("     Preduzece = " + GLOBALS.PREDUZECE);
                    break;
                case "O":
                    GLOBALS.MESTO_PRODAJA = Valu;
                    Console.WriteLine("     Mesto prodaje =" + GLOBALS.MESTO_PRODAJA);
                    break;
                case "STREET":
                    GLOBALS.ADRESA = Valu;
                    Console.WriteLine("     Adresa =" + GLOBALS.ADRESA);
                    break;
                case "L":
                    GLOBALS.GRAD = Valu;
                    Console.WriteLine("     Grad =" + GLOBALS.GRAD);
                    break;
                case "S":
                    GLOBALS.OPSTINA = Valu;
                    Console.WriteLine("     Opština =" + GLOBALS.OPSTINA);
                    break;

            }


        }
        void CheckSerialInDatabase(String SerNum)
        {
            Db.ExecQuery("SELECT * FROM Card WHERE CardSerial = '" + SqlText(SerNum) + "';");
            if (Db.RecordCount < 1)
            {
                Db.ExecQuery("SELECT * FROM Card;");
                if (Db.RecordCount > 0)
                {
                    Db.ExecQuery("DELETE * FROM Card;");
                    Db.ExecQuery("INSERT INTO Card (CardSerial) VALUES ('" + SqlText(SerNum) + "');");
                }
                else
                {
                    Db.ExecQuery("INSERT INTO Card (CardSerial) VALUES ('" + SqlText(SerNum) + "');");
                }
            }
        }
        void SetEnvId(X509Certificate2 Cert)
        {
            X509ExtensionEnumerator customAttribute = Cert.Extensions.GetEnumerator();
            while (customAttribute.MoveNext())
            {
                X509Extension nn = customAttribute.Current;
                if (nn.Oid.FriendlyName != null)
                {
                    if (nn.Oid.FriendlyName.Contains("Access"))
                    {
                        byte[] r1 = nn.RawData;
                        GLOBALS.PKI = Encoding.ASCII.GetString(r1).Substring(16);
                    }
                }
                String[] oids = nn.Oid.Value.Split(new char[] { '.' });
                if (oids.Length > 9)
                {
                    String EnvId = oids[oids.Length - 3] + oids[oids.Length - 2];
                    GLOBALS.ENV_ID = Int32.Parse(EnvId);
                    Db.ExecQuery("UPDATE Card SET EnvName = '" + GLOBALS.ENV_ID.ToString() + "' WHERE CardSerial = '" + SqlText(GLOBALS.CARD_SERIAL_NUM) + "';");

                    if (oids[oids.Length - 1] == "5")
                    {
                        byte[] r2 = nn.RawData;
                        GLOBALS.PORTAL_URI = Encoding.ASCII.GetString(r2);
                    }
                    if (oids[oids.Length - 1] == "6")
                    {                        
                        byte[] r3 = nn.RawData;
                        GLOBALS.PIB = Encoding.ASCII.GetString(r3);
                    }
                }
            }
            Console.WriteLine("     PIB =" + GLOBALS.PIB);
            Console.WriteLine("     Tax Portal Url =" + GLOBALS.PORTAL_URI);
            Console.WriteLine("");
            Console.WriteLine("################################################################");
            Console.WriteLine("");
            if (GLOBALS.PIN_OK)
                Program.FiscalizationPossible(true);

        }
        //Izvršavanje komandi
        public void ExecCommands(String Coms, String Driver = "")
        {
            // Apply PIN right before executing command list to ensure signing works
            PinHelper.ApplyPinIfNeeded(GLOBALS.CERT);

            TaxCoreApi Api = new TaxCoreApi();
            List<TaxCoreCommand> Commands = JsonConvert.DeserializeObject<List<TaxCoreCommand>>(Coms);
            int CommandsCount = Commands.Count;
            List<TaxCoreCommandResult> ExecResults = new List<TaxCoreCommandResult>();
            List<TaxCoreCommandResult> FailedResults = new List<TaxCoreCommandResult>();
            TaxCoreCommandExecutor TCCE = new TaxCoreCommandExecutor();
            if (Commands.Count > 0)
            {
                for (int i = 0; i < Commands.Count; i++)
                {
                    TaxCoreCommandResult CommRes = TCCE.ExecCommand(Commands[i]);
                    ExecResults.Add(CommRes);
                    try
                    {
                        bool APiRes = Api.NotifyCommand(CommRes);
                        if (!APiRes)
                        {
                            FailedResults.Add(CommRes);
                        }
                    }
                    catch (Exception)
                    {
                        FailedResults.Add(CommRes);
                    }
                }
            }
            if (ExecResults.Count > 0)
            {
                if (ExecResults.Count == CommandsCount)
                {
                    bool InitSuccess = true;
                    foreach (TaxCoreCommandResult Result in ExecResults)
                    {
                        if (!Result.success)
                        {
                            InitSuccess = false;
                        }
                    }
                    if (InitSuccess)
                    {
                        Db.ExecQuery("SELECT * FROM Card WHERE CardSerial = '" + SqlText(GLOBALS.CARD_SERIAL_NUM) + "';");
                        if (Db.RecordCount > 0)
                        {
                            Db.ExecQuery("UPDATE Card SET InitCompleted = '1' WHERE CardSerial = '" + SqlText(GLOBALS.CARD_SERIAL_NUM) + "';");
                            GLOBALS.INIT_COMPLETE = true;
                        }
                    }
                    
                }
                if (FailedResults.Count > 0)
                {
                    String CommResults = JsonConvert.SerializeObject(FailedResults);
                    if (Driver == "")
                    {
                        GLOBALS.CommandResult(CommResults);
                    }
                    else
                    {
                        
                        String fname = GLOBALS.CARD_SERIAL_NUM + ".results";
                        String fpath = System.IO.Path.Combine(Driver, fname);
                        StreamWriter sw = new StreamWriter(fpath);
                        sw.WriteLine(CommResults);
                        sw.Close();
                        Console.WriteLine(fpath + " results file napravjen");
                    }
                }
            }
        }
        void ListReaders(List<string> readers)
        {
            Console.WriteLine("  ##################################################");
            Console.WriteLine("  ");

            for (int i = 0; i < readers.Count; i++)
            {
                int j = i + 1;
                Console.WriteLine("  " + j.ToString() + " - " + readers[i]);
            }
            Console.WriteLine("  ");
            Console.WriteLine("  ##################################################");
            Console.WriteLine("  ");
            Console.WriteLine("  Birajte čitač kartice ");
            Console.WriteLine("  ");
            Console.WriteLine("  ##################################################");
            Console.WriteLine("  ");
            string user = Console.ReadLine();
            bool success = false;
            int bind = 0;
            while (!success)
            {
                int key;
                bool comp = Int32.TryParse(user, out key);
                if (comp)
                {
                    if (key > readers.Count || key < 1)
                    {
                        Console.WriteLine("  Molim vas birajte od ponuđenih opcija");
                        user = Console.ReadLine();
                    }
                    else
                    {
                        bind = key;
                        success = true;
                    }
                }
                else
                {
                    Console.WriteLine("  Molim vas ukucajte broj opcije. Nemojte se igrati sa tastaturom");
                    user = Console.ReadLine();
                }


            }
            if (Db.RecordCount > 0)
            {
                Db.ExecQuery("UPDATE Card SET CardReader = '" + SqlText(readers[bind - 1]) + "' WHERE CardSerial = '" + SqlText(GLOBALS.CARD_SERIAL_NUM) + "';");
            }
            GLOBALS.READER = readers[bind - 1];


        }
        bool CardValid(X509Certificate2 Cert)
        {
            DateTime NA = Cert.NotAfter;
            int Compare = DateTime.Compare(DateTime.Now, NA);
            if (Compare <= 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        void GetPubKeyCert()
        {
            String path = Environment.CurrentDirectory;
            String fpath = System.IO.Path.Combine(path, "PubKey.txt");
            if (System.IO.File.Exists(fpath))
            {
                StreamReader sr = new StreamReader(fpath);
                String Cert = sr.ReadToEnd();
                sr.Close();
                CreatCert(Cert);
            }
            else
            {
                String Cert = Api.GetPubCert();
                if (!String.IsNullOrEmpty(Cert))
                {
                    StreamWriter sw = new StreamWriter(fpath);
                    sw.Write(Cert);
                    sw.Close();
                    CreatCert(Cert);
                }
            }
        }
        void CreatCert(String certData)
        {
            certData = certData.Substring(1, certData.Length - 2);
            byte[] DerCertBytes = Convert.FromBase64String(certData);
            X509Certificate2 cert = new X509Certificate2(DerCertBytes);
            GLOBALS.CERT = cert;
        }

       
        public void Limit()
        {
            SQLControl restr = new SQLControl();
            restr.ExecQuery("SELECT * FROM Invs");
            if (restr.RecordCount >= GLOBALS.LIMIT)
            {
                GLOBALS.SE_BLOCKED = true;
                Console.WriteLine("Bezbednosni element je Blokiran!!!!");
            }

            int rc = restr.RecordCount;
            if (rc > 0)
            {
                double proc = ((double)rc / (double)GLOBALS.LIMIT) * 100.0;
                Console.WriteLine("Interna memorija " + proc.ToString("n") + "% napunjena");
                if (proc > 75)
                {
                    Console.WriteLine("Potrebno je izvršiti audit (Predati račune PU)");
                }
                if (proc > 90)
                {
                    Console.WriteLine("Uradite audit, ili će kartica biti blokirana!");
                }
            }
        }
        //Provera da li je u Demo 
        public bool CheckDemo()
        {
            string DirPath = Environment.CurrentDirectory;
            String file = "RegWin33.enc";
            string FilePath = Path.Combine(DirPath, file);
            ManagementObjectSearcher mos = new ManagementObjectSearcher("Select  Version, ReleaseDate, Manufacturer From Win32_BIOS");
            ManagementObjectCollection objos = mos.Get();
            String releasedate = "";
            string version = "";
            string manu = "";
            foreach (ManagementObject mgntObj in objos)
            {
                releasedate = mgntObj["ReleaseDate"].ToString();
                version = mgntObj["Version"].ToString();
                manu = mgntObj["Manufacturer"].ToString();
                break;
            }

            String EnD = manu + " " + releasedate + " " + version;
            EnD = EnD.GetHashCode().ToString();
            BinaryFormatter Bf = new BinaryFormatter();
            Bf.Binder = new LicensBinder();

            if (File.Exists(FilePath))
            {
                FileStream filstr = new FileStream(FilePath, FileMode.Open);
                Licens dlicens = Bf.Deserialize(filstr) as Licens;
                filstr.Close();
                if (dlicens.PcId == EnD)
                {
                    if (dlicens.LicenseDate == " ")
                    {
                        return true;
                    }
                    else if (dlicens.LicenseDate == "0")
                    {
                        return false;
                    }
                    else
                    {
                        try
                        {

                            DateTime FromFile = DateTime.Parse(dlicens.LicenseDate);
                            int comp = DateTime.Compare(DateTime.Now, FromFile);
                            if (comp <= 0)
                            {
                                int Rem = (FromFile.Date - DateTime.Now.Date).Days;
                                if (Rem < 30)
                                {
                                    GLOBALS.NEAR_END_LICENS = true;
                                    GLOBALS.RemDays = Rem;
                                }
                                return false;
                            }
                            else
                            {
                                return true;
                            }
                        }
                        catch (Exception)
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    return true;
                }
            }
            else
            {

                FileStream filstr = new FileStream(FilePath, FileMode.Create);
                Licens newLic = new Licens();
                newLic.PcId = EnD;
                newLic.LicenseDate = " ";
                newLic.LicenceId = 0;
                Bf.Serialize(filstr, newLic);
                filstr.Close();
                File.SetAttributes(FilePath, FileAttributes.Hidden);
                return true;
            }
        }
        // Unos licence
        public bool ValLic(int Evek, int LicId)
        {
            string DirPath = Environment.CurrentDirectory;
            String file = "RegWin33.enc";
            string FilePath = Path.Combine(DirPath, file);
            ManagementObjectSearcher mos = new ManagementObjectSearcher("Select  Version, ReleaseDate, Manufacturer From Win32_BIOS");
            ManagementObjectCollection objos = mos.Get();
            String releasedate = "";
            string version = "";
            string manu = "";
            foreach (ManagementObject mgntObj in objos)
            {
                releasedate = mgntObj["ReleaseDate"].ToString();
                version = mgntObj["Version"].ToString();
                manu = mgntObj["Manufacturer"].ToString();
                break;
            }

            String EnD = manu + " " + releasedate + " " + version;
            EnD = EnD.GetHashCode().ToString();
            BinaryFormatter Bf = new BinaryFormatter();
            Bf.Binder = new LicensBinder();

            if (File.Exists(FilePath))
            {
                File.SetAttributes(FilePath, FileAttributes.Normal);
                FileStream filstr = new FileStream(FilePath, FileMode.Open);
                Licens dlicens = Bf.Deserialize(filstr) as Licens;
                filstr.Close();
                if (dlicens.PcId == EnD)
                {
                    if (LicId < dlicens.LicenceId)
                    {
                        return false;
                    }
                    else if (dlicens.LicenseDate == "0")
                    {
                        return true;
                    }
                    else
                    {
                        filstr = new FileStream(FilePath, FileMode.Create);
                        Licens nfilelic = CalcContent(dlicens, Evek, LicId);
                        Bf.Serialize(filstr, nfilelic);
                        filstr.Close();
                        File.SetAttributes(FilePath, FileAttributes.Hidden);
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        Licens CalcContent(Licens Lic, int Evek, int LicId)
        {
            Licens retLic = new Licens();
            if (Evek == 0)
            {
                retLic.PcId = Lic.PcId;
                retLic.LicenseDate = "0";
                retLic.LicenceId = LicId;
                return retLic;
            }
            else
            {
                DateTime NewDate = DateTime.Now;
                DateTime ExprDate = NewDate.Date.AddYears(Evek);
                retLic.PcId = Lic.PcId;
                retLic.LicenseDate = ExprDate.ToString("d");
                retLic.LicenceId = LicId;
                return retLic;
            }
        }
        bool PinGood(string pin)
        {
            PinCheck pck = new PinCheck();
            string rsp = pck.IsPinGood(pin);
            if (rsp == "9000")
            {
                GLOBALS.PIN_OK = true;
                GLOBALS.PIN = pin;
                return true;
            }
            return false;
        }


    }
}
