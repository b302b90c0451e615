/*
 * Boots the fiscal card session: it picks a smart-card reader, reads the card certificate, loads
 * per-card settings from the Card table and either confirms or runs card initialization before
 * syncing the clock offset over NTP. BootStart is the main path, with SetCertGlobals and SetEnvId
 * filling GLOBALS from the certificate, then GetPubKeyCert loading the public certificate and the
 * Card row supplying stored settings. Initialization runs through InitFunc, ExecCommands or
 * ProgramFunctions.InitKartica, and it counts as done only once INIT_COMPLETE is set. The shared
 * Db instance carries state between calls, because RecordCount and DBDT always describe the most
 * recent query on it. Every SQL string is built by concatenation, with text values passed through
 * SqlText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data;
using System.IO;

using System.Net;
using System.Net.Http;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Newtonsoft.Json;
using System.Text.RegularExpressions;


namespace ZenvoZa
{
    public partial class BootFunctions
    {
        /// <summary>
        /// Shared by every method of this instance; RecordCount and DBDT reflect whichever query
        /// ran last, so code reading them must run its own query first.
        /// </summary>
        SQLControl Db = new SQLControl();
        TaxCoreApi Api = new TaxCoreApi();

        DataRow Dr;



        /// <summary>
        /// Static, so once a card-error message has been shown it is not shown again on later
        /// BootStart calls in the same process.
        /// </summary>
        internal static bool shownBootStatMessage = false;





        /// <summary>
        /// Returns false only when the reader list is null; with zero readers it still returns true
        /// but leaves GLOBALS.READER unchanged.
        /// </summary>
        public bool SelectCardReader()
        {
            SCardWrapper sCardWrapper = new SCardWrapper(SCardScopes.System, SCardShareModes.Shared, SCardProtocol.T1);

            List<string> readerList = sCardWrapper.GetReaderList();
            if (readerList == null)
            {
                return false;
            }
            if (readerList.Count == 1)
            {
                GLOBALS.READER = readerList[0];
            }
            if (readerList.Count > 1)
            {
                // With several readers the user chooses one at the console, and ListReaders sets
                // GLOBALS.READER.
                ListReaders(readerList);
            }
            return true;
        }

        public bool BootStart()
        {
            // The raw certificate bytes come from the card through an APDU script; a null result
            // means the read failed.
            CertificateExtractor CerEx = new CertificateExtractor();
            byte[] CertData = CerEx.Extract();


            if (CertData == null)
            {
                return false;
            }
            X509Certificate2 CardCert;

            try
            {
                CardCert = new X509Certificate2(CertData);
                // A certificate whose issuer lacks AppConfiguration.issuerPart is rejected before
                // any globals are set from it.
                if (!CardCert.Issuer.Contains(AppConfiguration.issuerPart))
                {
                    if (!shownBootStatMessage)
                    {
                        string mssg = "Karticu nije izdala Poreska Uprava.";
                        ConsoleManager.WarningMessage(mssg);
                        TrayNotifier.ShowWarning("Pogrešna kartica", mssg, true, 8000);
                        shownBootStatMessage = true;
                    }
                    return false;
                }
            }
            catch
            {
                if (!shownBootStatMessage)
                {
                    string mssg = "Greška tokom čitanja podataka: pogrešna kartica ili X509 serifikat.";
                    ConsoleManager.ErrorMessage(mssg);
                    TrayNotifier.ShowError("Pogrešni podaci", mssg, 10000);
                    shownBootStatMessage = true;
                }
                return false;
            }


            // Applies the PIN only if one is already known, and records in PIN_OK whether the
            // private key accepted it.
            if (!string.IsNullOrEmpty(GLOBALS.PIN))
            {
                try
                {
                    CardCert.SetPinForPrivateKey(GLOBALS.PIN);
                    GLOBALS.PIN_OK = true;
                }
                catch (Exception ex)
                {
                    ConsoleManager.WriteLine("Nije uspelo podešavanje PIN-a na privatnom ključu: " + ex.Message);
                    GLOBALS.PIN_OK = false;
                }
            }

            // SetCertGlobals must run before the Card query below, because it sets CARD_SERIAL_NUM
            // and makes sure a Card row exists for that serial.
            SetCertGlobals(CardCert);
            PinHelper.ApplyPinIfNeeded(CardCert);


            // Replaces GLOBALS.CERT with the certificate from PubKey.txt or the API. CardCert itself
            // is not stored globally here.
            GetPubKeyCert();
            // Loads the stored per-card settings; each non-null, non-empty column overrides the
            // matching global, and any other column leaves its global as it was.
            Db.ExecQuery("SELECT * FROM Card WHERE CardSerial = '" + SqlText(GLOBALS.CARD_SERIAL_NUM) + "';");
            if (Db.RecordCount > 0)
            {
                DataTable dtG = Db.DBDT;
                Dr = dtG.Rows[0];
            }
            if (Db.RecordCount > 0)
            {
                if (Dr["InitCompleted"] != DBNull.Value)
                {
                    GLOBALS.INIT_COMPLETE = Convert.ToInt32(Dr["InitCompleted"]) != 0;
                }
                if (Dr["NTPServer"] != DBNull.Value)
                {
                    string Ntps = Convert.ToString(Dr["NTPServer"]);
                    if (!string.IsNullOrEmpty(Ntps))
                        GLOBALS.NTP_SERVER = Ntps;
                }
                if (Dr["VerifyUrl"] != DBNull.Value)
                {
                    string Vurl = Convert.ToString(Dr["VerifyUrl"]);
                    if (!string.IsNullOrEmpty(Vurl))
                        GLOBALS.VERIFY_URL = Vurl;
                }
                if (Dr["EnvName"] != DBNull.Value)
                {
                    string EnvNam = Convert.ToString(Dr["EnvName"]);
                    if (!string.IsNullOrEmpty(EnvNam))
                        GLOBALS.ENV_NAME = EnvNam;
                }
                if (Dr["TaxCoreApi"] != DBNull.Value)
                {
                    string TaxCoreApis = Convert.ToString(Dr["TaxCoreApi"]);
                    if (!string.IsNullOrEmpty(TaxCoreApis))
                        GLOBALS.TAX_CORE_API = TaxCoreApis;
                }
                if (Dr["Token"] != DBNull.Value)
                {
                    string Tokens = Convert.ToString(Dr["Token"]);
                    if (!string.IsNullOrEmpty(Tokens))
                        GLOBALS.TOKEN = Tokens;
                }
                if (Dr["TaxRates"] != DBNull.Value)
                {
                    string Trates = Convert.ToString(Dr["TaxRates"]);
                    if (!string.IsNullOrEmpty(Trates))
                        SetTaxToGlobal(Trates);
                }
                // TokenTime is kept only if it parses as a date; otherwise TokenLife keeps its
                // previous value.
                if (Dr["TokenTime"] != DBNull.Value)
                {
                    string Ttime = Convert.ToString(Dr["TokenTime"]);
                    DateTime Tt;
                    if (DateTime.TryParse(Ttime, out Tt))
                    {
                        GLOBALS.TokenLife = Tt;
                    }
                }
            }

            // Init path: a "<serial>.commands" file in the working directory is run offline first,
            // and otherwise the user is prompted.
            if (!GLOBALS.INIT_COMPLETE)
            {
                GLOBALS.ININIT = true;
                GLOBALS.INITSTARTED = true;
                string curDir = Environment.CurrentDirectory;
                string FileName = GLOBALS.CARD_SERIAL_NUM + ".commands";
                string FilePath = Path.Combine(curDir, FileName);

                if (File.Exists(FilePath))
                {
                    StreamReader Sr = new StreamReader(FilePath);
                    string CommandString = Sr.ReadToEnd();
                    Sr.Close();

                    ExecCommands(CommandString);
                }
                else
                {
                    string mssg = "Inicijalizacija kartice je neophodna.";
                    ConsoleManager.WriteLine(mssg);
                    TrayNotifier.ShowWarning("Inicijalizacija potrebna", mssg, true, 8000);

                    ConsoleManager.WriteLine();
                    ConsoleManager.WriteLine("Ako želite ONLINE inicijalizovati karticu molim vas upišite Pin preko ESIR-a.");
                    ConsoleManager.WriteLine();
                    ConsoleManager.WriteLine("Za OFFLINE inicijalizaciju pritisnite enter dva puta unutar L-PFR-a.");
                    ConsoleManager.WriteLine("Potreban je command file koji mozete preuzeti sa sajta PURS: ");
                    ConsoleManager.ForegroundColor(StatusLevel.Link);
                    ConsoleManager.Write("https://tap.suf.purs.gov.rs/Taxpayer/DownloadCommandsWizard");
                    ConsoleManager.ResetColor();

                    ConsoleManager.WriteLine();

                    // Polls until either PIN_OK turns true, which triggers online InitFunc, or the
                    // user presses Enter; any other key is read and ignored.
                    bool isNotEntered = true;
                    bool keepWaiting;
                    do
                    {
                        if (GLOBALS.PIN_OK)
                        {
                            InitFunc();
                            isNotEntered = false;
                        }
                        keepWaiting = isNotEntered && (!Console.KeyAvailable || Console.ReadKey(intercept: true).Key != ConsoleKey.Enter);
                    }
                    while (keepWaiting);
                    // InitFunc clears ININIT when it finishes, so ININIT is still set here only if
                    // the wait loop ended with Enter, and that leads to offline initialization.
                    if (GLOBALS.ININIT)
                    {
                        ProgramFunctions PF = new ProgramFunctions();
                        PF.InitKartica();
                    }
                }
            }
            GLOBALS.ININIT = false;
            GLOBALS.INITSTARTED = false;

            // INIT_COMPLETE is set by ExecCommands only when every command succeeds, or else comes
            // from the Card row; otherwise boot stops here.
            if (!GLOBALS.INIT_COMPLETE)
            {
                string mssg = "Inicializacija nije završena";
                ConsoleManager.WriteLine(mssg);
                TrayNotifier.ShowWarning("Inicijalizacija neuspešna", mssg, true, 8000);
                return false;
            }


            SetNtp();
            // The local clock is corrected by the NTP offset, e.g. a local time of 10:00:00 with
            // an offset of +2 s gives 10:00:02.
            GLOBALS.LAST_INV_TIME = DateTime.Now + GLOBALS.NTP_DIFFERENCE;

            ConsoleManager.WriteLine("                         NTP Vreme razlika: " + GLOBALS.NTP_DIFFERENCE.ToString());

            if (!GLOBALS.PIN_OK)
            {
                Console.Beep();
            }

            return true;
        }



        /// <summary>
        /// Online initialization: it sets the PIN on GLOBALS.CERT if possible, requests a token,
        /// then fetches and runs TaxCore commands. Every failure branch, whether no PIN, token
        /// refused, empty command list or an exception, falls back to ProgramFunctions.InitKartica.
        /// </summary>
        public void InitFunc()
        {
            ProgramFunctions Pf = new ProgramFunctions();
            if (!string.IsNullOrEmpty(GLOBALS.PIN) && GLOBALS.CERT != null)
            {
                try
                {
                    GLOBALS.CERT.SetPinForPrivateKey(GLOBALS.PIN);
                    GLOBALS.PIN_OK = true;
                }
                catch (Exception ex)
                {
                    ConsoleManager.WriteLine(ex.Message);
                }
            }
            if (GLOBALS.PIN_OK)
            {

                try
                {
                    if (Api.RequestToken())
                    {
                        string CommString = Api.GetCommands();
                        if (CommString.Length > 0)
                            ExecCommands(CommString);
                        else
                            Pf.InitKartica();
                    }
                    else
                    {
                        Pf.InitKartica();
                    }
                }
                catch (Exception)
                {
                    Pf.InitKartica();
                }
            }
            else
            {
                Pf.InitKartica();
            }
            // Clearing ININIT tells BootStart's wait loop that initialization was already
            // attempted here.
            GLOBALS.ININIT = false;
        }

        /// <summary>
        /// Measures the clock offset against GLOBALS.NTP_SERVER on UDP port 123, using the first
        /// resolved address, and stores it in the Card row. If DNS or NTP fails, it falls back to
        /// the stored offset, and to zero when none is stored.
        /// </summary>
        public void SetNtp()
        {
            try
            {
                using (GuerrillaNtp.NtpClient ntpClient = new GuerrillaNtp.NtpClient(System.Net.Dns.GetHostAddresses(GLOBALS.NTP_SERVER)[0], 123))
                {
                    GLOBALS.NTP_DIFFERENCE = ntpClient.GetCorrectionOffset();
                }
                // TimeSpan.ToString is stored as text, e.g. "00:00:01.5000000", which
                // TimeSpan.Parse in the fallback reads back.
                Db.ExecQuery("UPDATE Card SET NTPTimeDiference = '" + GLOBALS.NTP_DIFFERENCE.ToString() + "' WHERE CardSerial = '" + SqlText(GLOBALS.CARD_SERIAL_NUM) + "';");
            }
            catch (Exception)
            {
                string TD = "";
                Db.ExecQuery("SELECT NTPTimeDiference FROM Card WHERE CardSerial = '" + SqlText(GLOBALS.CARD_SERIAL_NUM) + "';");
                if (Db.RecordCount > 0)
                {
                    if (Db.DBDT.Rows[0]["NTPTimeDiference"] != DBNull.Value)
                    {
                        TD = Convert.ToString(Db.DBDT.Rows[0]["NTPTimeDiference"]);
                    }
                }
                if (TD != "")
                {
                    GLOBALS.NTP_DIFFERENCE = TimeSpan.Parse(TD);
                }
                else
                {
                    GLOBALS.NTP_DIFFERENCE = TimeSpan.Zero;
                }
            }
        }


        /// <summary>
        /// Rates is an escaped JSON array of Tax; after sorting, the first entry whose validFrom is
        /// not in the future becomes CURRENT_TAX and the rest become ALL_TAX.
        /// </summary>
        public void SetTaxToGlobal(string Rates)
        {
            Rates = System.Text.RegularExpressions.Regex.Unescape(Rates);
            List<Tax> TL = JsonConvert.DeserializeObject<List<Tax>>(Rates);
            // The order comes from Tax's own comparison, so which entry is reached first depends
            // on that implementation.
            TL.Sort();

            for (int i = 0; i < TL.Count; i++)
            {
                DateTime dt = DateTime.Parse(TL[i].validFrom);
                int compare = DateTime.Compare(DateTime.Now, dt);
                if (compare >= 0)
                {
                    GLOBALS.CURRENT_TAX = TL[i];
                    // The entry is removed only after being read, and the loop breaks at once, so
                    // the changed list is never indexed again.
                    TL.Remove(TL[i]);
                    GLOBALS.ALL_TAX = TL;
                    break;
                }
            }
            // If no entry is yet valid, CURRENT_TAX and ALL_TAX keep whatever values they held
            // before.
            if (GLOBALS.CURRENT_TAX != null)
            {
                GLOBALS.CURRENT_TAX_LABELS = "";
                foreach (Tax.TaxCategory Tc in GLOBALS.CURRENT_TAX.taxCategories)
                {
                    foreach (Tax.TaxCategory.TaxRate Tr in Tc.taxRates)
                    {
                        // Labels are joined with no separator, e.g. rates labelled "a" and "b"
                        // give "AB".
                        GLOBALS.CURRENT_TAX_LABELS += Tr.label.ToUpper();
                    }
                }
            }
        }

        /// <summary>
        /// Splits the certificate Subject on ", " and then each part on '=', so "CN=Shop, OU=Firm"
        /// yields the CN and OU attributes. Only the text between the first and second '=' is kept
        /// as the value.
        /// </summary>
        private void SetCertGlobals(X509Certificate2 Cert)
        {
            ConsoleManager.WriteLine("################################################################");
            ConsoleManager.WriteLine("");
            string[] Subj = Cert.Subject.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string a in Subj)
            {
                string[] Attr = a.Split('=');
                if (Attr.Length > 1)
                {
                    this.ChooseGlobVar(Attr[0], Attr[1]);
                }
            }
            // SetEnvId relies on CARD_SERIAL_NUM, which the SERIALNUMBER attribute in the loop
            // above sets, for its Card update.
            SetEnvId(Cert);
            if (CardValid(Cert))
            {
                GLOBALS.CARD_HAVE = true;
            }
            else
            {
                GLOBALS.CARD_HAVE = false;
                ConsoleManager.WriteLine();
                ConsoleManager.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                ConsoleManager.WriteLine();
                ConsoleManager.WriteLine("                     ISTEKLA VAM JE KARTICA");
                ConsoleManager.WriteLine("                     MOLIM VAS OBNOVITE JE!");
                ConsoleManager.WriteLine();
                ConsoleManager.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
            }
            // PIN_OK is cleared only after SetEnvId has run, so SetEnvId's FiscalizationPossible
            // check sees the value BootStart set just before.
            GLOBALS.PIN_OK = false;
        }


        /// <summary>
        /// Attributes not listed here are ignored.
        /// </summary>
        private void ChooseGlobVar(string Atr, string Value)
        {
            switch (Atr)
            {
                case "CN":
                    {
                        GLOBALS.CERT_NAME = Value;
                        ConsoleManager.WriteLine("     Cert name = " + GLOBALS.CERT_NAME);
                        break;
                    }
                case "SERIALNUMBER":
                    {
                        GLOBALS.CARD_SERIAL_NUM = Value;
                        // This makes sure a Card row exists for the new serial before BootStart
                        // queries it.
                        this.CheckSerialInDatabase(Value);
                        ConsoleManager.WriteLine("     Card number = " + GLOBALS.CARD_SERIAL_NUM);
                        break;
                    }
                case "OU":
                    {
                        GLOBALS.PREDUZECE = Value;
                        ConsoleManager.WriteLine("     Preduzece = " + GLOBALS.PREDUZECE);
                        break;
                    }
                case "O":
                    {
                        GLOBALS.MESTO_PRODAJA = Value;
                        ConsoleManager.WriteLine("     Mesto prodaje = " + GLOBALS.MESTO_PRODAJA);
                        break;
                    }
                case "STREET":
                    {
                        GLOBALS.ADRESA = Value;
                        ConsoleManager.WriteLine("     Adresa = " + GLOBALS.ADRESA);
                        break;
                    }
                case "L":
                    {
                        GLOBALS.GRAD = Value;
                        ConsoleManager.WriteLine("     Grad = " + GLOBALS.GRAD);
                        break;
                    }
                case "S":
                    {
                        GLOBALS.OPSTINA = Value;
                        ConsoleManager.WriteLine("     Opština = " + GLOBALS.OPSTINA);
                        break;
                    }
            }
        }

        /// <summary>
        /// Keeps the Card table for the current card only: if the serial is absent, all existing
        /// rows are deleted first and then a row holding just the serial is inserted.
        /// </summary>
        private void CheckSerialInDatabase(string SerNum)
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

        /// <summary>
        /// Reads certificate extensions: one whose OID friendly name contains "Access" gives PKI,
        /// which is its raw data as ASCII minus the first 16 characters. An OID with more than nine
        /// arcs gives ENV_ID from the third-last and second-last arcs joined as text, e.g.
        /// "...3.1.5" gives "31" and so 31. When that last arc is "5" the raw data goes to
        /// PORTAL_URI, and when it is "6" to PIB.
        /// </summary>
        private void SetEnvId(X509Certificate2 Cert)
        {

            X509ExtensionEnumerator certextEnum = Cert.Extensions.GetEnumerator();
            while (certextEnum.MoveNext())
            {
                X509Extension extension = certextEnum.Current;
                if (extension.Oid.FriendlyName != null && extension.Oid.FriendlyName.Contains("Access"))
                {
                    byte[] rawValue = extension.RawData;
                    GLOBALS.PKI = Encoding.ASCII.GetString(rawValue).Substring(16);
                }
                string[] OidValue = extension.Oid.Value.Split('.');
                if (OidValue.Length > 9)
                {
                    string envString = OidValue[OidValue.Length - 3] + OidValue[OidValue.Length - 2];
                    // Int32.Parse throws if the joined arcs are not numeric or are too large for
                    // an int.
                    GLOBALS.ENV_ID = Int32.Parse(envString);

                    Db.ExecQuery("UPDATE Card SET EnvName = '" + GLOBALS.ENV_ID.ToString() + "' WHERE CardSerial = '" + SqlText(GLOBALS.CARD_SERIAL_NUM) + "';");

                    if (OidValue[OidValue.Length - 1] == "5")
                    {
                        byte[] rawValue = extension.RawData;
                        GLOBALS.PORTAL_URI = Encoding.ASCII.GetString(rawValue);
                    }
                    if (OidValue[OidValue.Length - 1] == "6")
                    {
                        byte[] rawValue = extension.RawData;
                        GLOBALS.PIB = Encoding.ASCII.GetString(rawValue);
                    }
                }
            }





            ConsoleManager.WriteLine("     PIB = " + GLOBALS.PIB);
            ConsoleManager.Write("     Tax Portal Url = ");
            ConsoleManager.ForegroundColor(StatusLevel.Link);
            ConsoleManager.WriteLine(GLOBALS.PORTAL_URI);
            ConsoleManager.ResetColor();
            ConsoleManager.WriteLine("");
            ConsoleManager.WriteLine("################################################################");
            ConsoleManager.WriteLine("");
            if (GLOBALS.PIN_OK)
            {
                Program.FiscalizationPossible(true);
            }
        }



        /// <summary>
        /// Deserializes the command list, runs each command, and reports each result to TaxCore; a
        /// result is queued as unreported when notify returns false or throws. The card is marked
        /// InitCompleted only if there was at least one command, all succeeded and a Card row
        /// exists. Unreported results go to GLOBALS.CommandResult when Driver is empty, or else to
        /// "&lt;serial&gt;.results" under Driver.
        /// </summary>
        public void ExecCommands(string Coms, string Driver = "")
        {
            PinHelper.ApplyPinIfNeeded(GLOBALS.CERT);

            TaxCoreApi TcApi = new TaxCoreApi();
            List<TaxCoreCommand> CommList = JsonConvert.DeserializeObject<List<TaxCoreCommand>>(Coms);

            int ComAmount = CommList.Count;

            List<TaxCoreCommandResult> Results = new List<TaxCoreCommandResult>();
            List<TaxCoreCommandResult> UnreportedResults = new List<TaxCoreCommandResult>();

            TaxCoreCommandExecutor TcEx = new TaxCoreCommandExecutor();

            if (CommList.Count > 0)
            {
                for (int i = 0; i < CommList.Count; i++)
                {
                    TaxCoreCommandResult TcResult = TcEx.ExecCommand(CommList[i]);
                    Results.Add(TcResult);
                    try
                    {
                        if (!TcApi.NotifyCommand(TcResult))
                        {
                            UnreportedResults.Add(TcResult);
                        }
                    }
                    catch (Exception)
                    {
                        UnreportedResults.Add(TcResult);
                    }
                }
            }
            if (Results.Count > 0)
            {
                if (Results.Count == ComAmount)
                {
                    bool AllOk = true;
                    foreach (TaxCoreCommandResult TCR in Results)
                    {
                        if (!TCR.success)
                        {
                            AllOk = false;
                        }
                    }
                    if (AllOk)
                    {
                        Db.ExecQuery("SELECT * FROM Card WHERE CardSerial = '" + SqlText(GLOBALS.CARD_SERIAL_NUM) + "';");
                        if (Db.RecordCount > 0)
                        {
                            Db.ExecQuery("UPDATE Card SET InitCompleted = '1' WHERE CardSerial = '" + SqlText(GLOBALS.CARD_SERIAL_NUM) + "';");
                            GLOBALS.INIT_COMPLETE = true;
                        }
                    }
                }
            }
            if (UnreportedResults.Count > 0)
            {
                string Ret = JsonConvert.SerializeObject(UnreportedResults);
                if (Driver == "")
                {
                    GLOBALS.CommandResult(Ret);
                }
                else
                {
                    string FileName = GLOBALS.CARD_SERIAL_NUM + ".results";
                    string FilePath = Path.Combine(Driver, FileName);
                    StreamWriter Sw = new StreamWriter(FilePath);
                    Sw.WriteLine(Ret);
                    Sw.Close();
                    ConsoleManager.WriteLine(FilePath + " results file napravjen");
                }
            }
        }



        /// <summary>
        /// Lists readers numbered from 1 and keeps prompting until the input is an integer in
        /// 1..Count. ConsoleManager.ReadLine strips brackets, so typing "[2]" as shown is accepted
        /// as 2.
        /// </summary>
        private void ListReaders(List<string> readers)
        {
            ConsoleManager.WriteLine("  ##################################################");
            ConsoleManager.WriteLine("  ");
            for (int i = 0; i < readers.Count; i++)
            {
                int n = i + 1;
                ConsoleManager.WriteLine("  [" + n.ToString() + "] - " + readers[i]);
            }
            ConsoleManager.WriteLine();
            ConsoleManager.WriteLine("  ##################################################");
            ConsoleManager.WriteLine();
            ConsoleManager.WriteLine("  Birajte čitač kartice ");
            ConsoleManager.WriteLine();
            ConsoleManager.WriteLine("  ##################################################");
            ConsoleManager.WriteLine();
            string numberS = ConsoleManager.ReadLine();
            bool NumOk = false;
            int OkNum = 0;
            while (!NumOk)
            {
                int retNum;
                bool isNum = Int32.TryParse(numberS, out retNum);
                if (isNum)
                {
                    if (retNum > readers.Count || retNum < 1)
                    {
                        ConsoleManager.WriteLine("  Molim vas birajte od ponuđenih opcija");
                        numberS = ConsoleManager.ReadLine();
                    }
                    else
                    {
                        OkNum = retNum;
                        NumOk = true;
                    }
                }
                else
                {
                    ConsoleManager.WriteLine("  Molim vas ukucajte broj opcije.");
                    numberS = ConsoleManager.ReadLine();
                }
            }

            // RecordCount here comes from whatever query last ran on Db, so the reader is saved to
            // the Card row only if that query returned rows.
            if (Db.RecordCount > 0)
            {
                Db.ExecQuery("UPDATE Card SET CardReader = '" + SqlText(readers[OkNum - 1]) + "' WHERE CardSerial = '" + SqlText(GLOBALS.CARD_SERIAL_NUM) + "';");
            }
            GLOBALS.READER = readers[OkNum - 1];
        }

        /// <summary>
        /// A card counts as valid up to and including its NotAfter instant, compared with local
        /// time.
        /// </summary>
        private bool CardValid(X509Certificate2 Cert)
        {
            DateTime Till = Cert.NotAfter;
            int compare = DateTime.Compare(DateTime.Now, Till);
            if (compare <= 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sets GLOBALS.CERT from PubKey.txt in the working directory when present; otherwise it
        /// fetches the certificate from the API and writes it to that file before use. If the API
        /// returns nothing, GLOBALS.CERT is left unchanged.
        /// </summary>
        private void GetPubKeyCert()
        {
            string curDir = Environment.CurrentDirectory;
            string FileName = "PubKey.txt";
            string FilePath = Path.Combine(curDir, FileName);

            if (File.Exists(FilePath))
            {
                StreamReader Sr = new StreamReader(FilePath);
                string CertData = Sr.ReadToEnd();
                Sr.Close();

                CreateCert(CertData);
            }
            else
            {
                string Cer = Api.GetPubCert();
                if (!string.IsNullOrEmpty(Cer))
                {
                    StreamWriter Swa = new StreamWriter(FilePath);
                    Swa.Write(Cer);
                    Swa.Close();
                    CreateCert(Cer);
                }
            }
        }

        private void CreateCert(string certData)
        {
            // Drops the first and last character, so the stored text must wrap the Base64 in one
            // extra character on each side.
            certData = certData.Substring(1, certData.Length - 2);
            byte[] rawCertData = Convert.FromBase64String(certData);
            X509Certificate2 Cert = new X509Certificate2(rawCertData);
            GLOBALS.CERT = Cert;
        }

        /// <summary>
        /// Compares the row count of Invs with GLOBALS.LIMIT. It blocks the secure element at or
        /// above the limit and warns above 75% and above 90%, e.g. 760 of 1000 gives 76.00% and
        /// only the first warning.
        /// </summary>
        public void Limit()
        {
            SQLControl Sq = new SQLControl();
            Sq.ExecQuery("SELECT * FROM Invs");
            if (Sq.RecordCount >= GLOBALS.LIMIT)
            {
                GLOBALS.SE_BLOCKED = true;
                ConsoleManager.ErrorMessage("Bezbednosni element je Blokiran!");
            }
            int rc = Sq.RecordCount;
            if (rc > 0)
            {
                double proc = ((double)rc / GLOBALS.LIMIT) * 100;
                ConsoleManager.WriteLine("Interna memorija " + proc.ToString("n") + "% napunjena");
                if (proc > 75)
                {
                    ConsoleManager.WriteLine("Potrebno je izvršiti audit (Predati račune PU)");
                }
                if (proc > 90)
                {
                    ConsoleManager.WriteLine("Uradite audit, ili će kartica biti blokirana!");
                }
            }
        }

        /// <summary>
        /// Only the status string "9000" counts as a good PIN, and only then are PIN_OK and PIN
        /// set.
        /// </summary>
        private bool PinGood(string pin)
        {
            PinCheck PN = new PinCheck();

            string Sw = PN.IsPinGood(pin);

            if (Sw == "9000")
            {
                GLOBALS.PIN_OK = true;
                GLOBALS.PIN = pin;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Doubles single quotes and turns null into an empty string, so a value like O'Neil
        /// becomes O''Neil inside a quoted SQL literal.
        /// </summary>
        private static string SqlText(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

    }
}
