/*
 * Runs the console side of a fiscal card program: boxed banners and licence status, PIN entry
 * against the card, audit export and command-file processing on a drive the user picks, error-log
 * viewing and copying, and registration-date prompts. Each menu method prints its options, reads
 * one line and hands it to a switch. Invalid input calls the menu again, so every bad entry adds
 * one level of recursion, and a "back" option clears Command. The methods share the static GLOBALS
 * fields (card presence, serial number, PIN state, remaining licence days) and this instance's
 * Command and WrongPinCount. ExecComIf builds its file names from GLOBALS.CARD_SERIAL_NUM, so the
 * card data must be loaded before an audit is finished.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZenvoZa
{
    internal partial class ProgramFunctions
    {
        /// <summary>
        /// Set to an empty string when the user picks the back option in the audit or log menu.
        /// </summary>
        public string Command = "";

        /// <summary>
        /// Counts PINs of the right length that the card rejected on this instance. CheckPin sets
        /// it to 5 on a "6310" reply, and once it reaches 4 the next rejection closes the program.
        /// </summary>
        private int WrongPinCount = 0;

        /// <summary>
        /// Fixed-width border rows that frame the boxed intro and info text. The boxed rows
        /// elsewhere in this class are padded by hand to match these widths.
        /// </summary>
        public void FullCrossLine()
        {
            ConsoleManager.WriteLine("  ###########################################################");
        }

        public void PartialCrossLine()
        {
            ConsoleManager.WriteLine("  #                                                         #");
        }

        public void FullStarLine()
        {
            ConsoleManager.WriteLine("**********************************************************************");
        }

        public void FullNegLine()
        {
            ConsoleManager.WriteLine("-------------------------------------------------------------------------");
        }

        /// <summary>
        /// Shows the command list between two full cross lines, without the info rows.
        /// </summary>
        public void ShowCommandsOnly()
        {
            FullCrossLine();
            ShowCommands();
            FullCrossLine();
        }

        /// <summary>
        /// Draws only the inner rows of the info box and no top or bottom border, so each caller
        /// adds its own frame. The web row is written in three parts so that only the link gets the
        /// Link colour, and the colour is reset before the closing padding and '#'.
        /// </summary>
        public void ShowInfo()
        {
            PartialCrossLine();
            ConsoleManager.WriteLine("  #                    PRIMER DOO                           #");
            ConsoleManager.WriteLine("  #                      NOVOSELO                           #");
            ConsoleManager.WriteLine("  #                 Primerna ulica 1                        #");
            ConsoleManager.WriteLine("  #                  Tel:011/000-000                        #");
            ConsoleManager.WriteLine("  #                Mobil:060/00-00-000                      #");
            ConsoleManager.Write("  #             Web: ");
            ConsoleManager.ForegroundColor(StatusLevel.Link);
            ConsoleManager.Write("https://www.vendor.example/");
            ConsoleManager.ResetColor();
            ConsoleManager.WriteLine("            #");
            PartialCrossLine();
        }

        public void ShowInfoOnly()
        {
            FullCrossLine();
            ShowInfo();
            FullCrossLine();
        }

        /// <summary>
        /// Prints the local URL from AppConfiguration.url above the box. The box then holds the
        /// info rows, the program name, the version with its status tag, the command list and, when
        /// the licence is near its end, one warning row.
        /// </summary>
        public void ShowIntro()
        {
            ConsoleManager.Write("  Localhost link i port: ");
            ConsoleManager.ForegroundColor(StatusLevel.Link);
            ConsoleManager.WriteLine(AppConfiguration.url);
            ConsoleManager.ResetColor();
            ConsoleManager.WriteLine();

            FullCrossLine();
            PartialCrossLine();
            ShowInfo();
            ConsoleManager.WriteLine("  #                      ZenvoZa                         #");
            ConsoleManager.Write("  #                     ver: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(4) + " ");
            // DEMO wins over VIP. Each branch writes four characters: "DEMO", "VIP" plus a space,
            // or four spaces. That keeps the closing "#" in the same column in every case.
            if(GLOBALS.DEMO)
            {
                ConsoleManager.ForegroundColor(StatusLevel.Warning);
                ConsoleManager.Write("DEMO");
                ConsoleManager.ResetColor();
            }
            else if(Register.VipStatus)
            {
                ConsoleManager.BackgroundColor(StatusLevel.Free);
                ConsoleManager.ForegroundColor(StatusLevel.Void);
                ConsoleManager.Write("VIP");
                ConsoleManager.ResetColor();
                ConsoleManager.Write(" ");
            }
            else
            {
                ConsoleManager.Write("    ");
            }
            ConsoleManager.WriteLine("                   #");
            ShowCommands();
            // Within this branch RemDays is split into ranges. Below 0 means expired and shows a
            // tray error for 10000 ms. From 0 to 6 uses the Error colour plus a tray warning. From
            // 7 to 29 uses the Warning colour.
            if(GLOBALS.NEAR_END_LICENS)
            {
                ConsoleManager.Write("  #        ");
                if (GLOBALS.RemDays < 0)
                {
                    TrayNotifier.ShowError("Registracija istekla", "Vaša registracija je istekla.", 10000);
                    ConsoleManager.ForegroundColor(StatusLevel.Error);
                    ConsoleManager.Write("    VAŠA REGISTRACIJA JE ISTEKLA");
                    ConsoleManager.ResetColor();
                    ConsoleManager.WriteLine("                 #");
                    PartialCrossLine();
                }
                else if (GLOBALS.RemDays < 7)
                {
                    // The colour is set before ShowRemainingRegDays, which writes the text and
                    // then resets the colour.
                    ConsoleManager.ForegroundColor(StatusLevel.Error);
                    TrayNotifier.ShowWarning("Registracija uskoro ističe", "Vaša registracija ističe za " + GLOBALS.RemDays.ToString() + " dana.", true, 8000);
                    ShowRemainingRegDays();
                }
                else if (GLOBALS.RemDays < 30)
                {
                    ConsoleManager.ForegroundColor(StatusLevel.Warning);
                    ShowRemainingRegDays();
                }
            }
            FullCrossLine();
        }
        /// <summary>
        /// Expects the caller to have set the colour, and resets it after the text. A one-digit
        /// count gets an extra space so the row keeps its width: 5 gives "JOŠ 5  DANA" and 15 gives
        /// "JOŠ 15 DANA".
        /// </summary>
        private void ShowRemainingRegDays()
        {
            ConsoleManager.Write("JOŠ " + GLOBALS.RemDays.ToString());
            if(GLOBALS.RemDays < 10) ConsoleManager.Write(" ");
            ConsoleManager.Write(" DANA DO ISTEKA VAŠE LICENCE");
            ConsoleManager.ResetColor();
            ConsoleManager.WriteLine("               #");
            PartialCrossLine();
        }

        #region Komande
        /// <summary>
        /// Works only when GLOBALS.CARD_HAVE is set. CheckPin calls Pin again after each rejected
        /// PIN, so the two recurse until a PIN is accepted, input of the wrong length ends the
        /// loop, or the program exits.
        /// </summary>
        public void Pin()
        {
            if (GLOBALS.CARD_HAVE)
            {
                ConsoleManager.WriteLine(" ");
                ConsoleManager.WriteLine("  ####################################################################");
                ConsoleManager.WriteLine("  #                                                                  #");
                ConsoleManager.WriteLine("  #     Molim vas ukucajte vaš Pin kod -- Pin kod je od 4 broja      #");
                ConsoleManager.WriteLine("  #                                                                  #");
                ConsoleManager.WriteLine("  ####################################################################");
                ConsoleManager.WriteLine(" ");

                string pin = ConsoleManager.ReadLine();

                CheckPin(pin);
            }
            else
            {
                ConsoleManager.ErrorMessage("Nema kartice,");
            }
        }
        private void CheckPin(string pin)
        {
            // Input of the wrong length returns without touching WrongPinCount, so it never counts toward
            // blocking.
            if (pin.Length != 4)
            {
                ConsoleManager.WarningMessage("Uneti PIN kod nije od 4 cifre.");
                return;
            }

            // IsPinGood returns the card's status word as a string, and it is compared with
            // literal values here.
            PinCheck pc = new PinCheck();
            string statusWord = pc.IsPinGood(pin);
            if (statusWord == "9000")
            {
                // On acceptance the PIN state is stored in GLOBALS before the forced Windows check
                // and the token request that follow.
                GLOBALS.PIN_OK = true;
                GLOBALS.PIN = pin;
                // WrongPinCount is reset only here, so wrong attempts add up across calls on this instance
                // until a PIN is accepted.
                WrongPinCount = 0;

                GLOBALS.CheckForcedWinAuthenticate();

                TaxCoreApi tapp = new TaxCoreApi();
                tapp.RequestToken();
            }
            else
            {
                // A "6310" reply marks the card as blocked and jumps the counter to 5.
                if (statusWord == "6310")
                {
                    WrongPinCount = 5;
                    GLOBALS.CARD_BLOCKED = true;
                }
                // The check runs before the increment. After four wrong PINs WrongPinCount is 4, so the
                // fifth wrong PIN closes the application. A "6310" reply sets WrongPinCount to 5, so it
                // closes on the first occurrence.
                if (WrongPinCount >= 4)
                {
                    ConsoleManager.WriteLine();
                    ConsoleManager.ForegroundColor(StatusLevel.Error);
                    ConsoleManager.WriteLine("  !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    ConsoleManager.WriteLine("  !                                                                  !");
                    ConsoleManager.WriteLine("  !                  VAŠA KARTICA JE BLOKIRANA                       !");
                    ConsoleManager.WriteLine("  !                  Molim vas vratite vašu karticu                  !");
                    ConsoleManager.WriteLine("  !                  Poreskoj Upravi, da se odblokira.               !");
                    ConsoleManager.WriteLine("  !                                                                  !");
                    ConsoleManager.WriteLine("  !                  Aplikacija će se zatvoriti.                     !");
                    ConsoleManager.WriteLine("  !                  Pritisnite bilo koje dugme.                     !");
                    ConsoleManager.WriteLine("  !                                                                  !");
                    ConsoleManager.WriteLine("  !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    ConsoleManager.ResetColor();
                    // After a key press POWER is cleared and Environment.Exit(0) ends the process,
                    // so the increment below never runs in this branch.
                    ConsoleManager.ReadKey();
                    GLOBALS.POWER = false;
                    Environment.Exit(0);
                }
                // The value shown to the user is taken after the increment, so the first wrong PIN
                // shows 1 and the fourth shows 4.
                WrongPinCount++;
                ConsoleManager.WriteLine();
                ConsoleManager.ForegroundColor(StatusLevel.Warning);
                ConsoleManager.WriteLine("  !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                ConsoleManager.WriteLine("  !                                                                  !");
                ConsoleManager.WriteLine("  !     Izgleda, da ste pogrešno ukucali Pin.                        !");
                ConsoleManager.WriteLine("  !     Molim vas ukucajte ponovo.                                   !");
                ConsoleManager.WriteLine("  !     Ako pogrešite 5 puta vaša kartica biće blokirana.            !");
                ConsoleManager.WriteLine("  !     Pogrešeno: " + WrongPinCount + " Puta                                            !");
                ConsoleManager.WriteLine("  !                                                                  !");
                ConsoleManager.WriteLine("  !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                ConsoleManager.ResetColor();
                ConsoleManager.WriteLine();
                // Prompts again through recursion instead of a loop.
                Pin();
            }
        }
        /// <summary>
        /// Waits for Enter, then only sets flags: PIN_OK and POWER are cleared and RESTART is set.
        /// It does not exit or reinitialise anything itself.
        /// </summary>
        public void ResetApplikacija()
        {
            ConsoleManager.WriteLine("Molim vas promenite vašu karticu i pritisnite enter");
            ConsoleManager.ReadLine();
            GLOBALS.PIN_OK = false;
            GLOBALS.POWER = false;
            GLOBALS.RESTART = true;
        }
        /// <summary>
        /// Audit menu. AuditChoice's default branch calls this method again, so each invalid answer
        /// nests one more call.
        /// </summary>
        public void AuditCommand()
        {
            ConsoleManager.WriteLine("------------------------------------------------------------------------");
            ConsoleManager.WriteLine(" ");
            ConsoleManager.WriteLine("  [0] - Pripremi fiskalne račune za prenos u PU");
            ConsoleManager.WriteLine("  [1] - Zaključi fiskalne račune vraćene iz PU");
            ConsoleManager.WriteLine("  [2] - Ispisati sve račune");
            ConsoleManager.WriteLine("  [3] - Nazad");
            ConsoleManager.WriteLine(" ");
            ConsoleManager.WriteLine("------------------------------------------------------------------------");
            ConsoleManager.WriteLine(" ");

            string tempAudit = ConsoleManager.ReadLine();

            AuditChoice(tempAudit);
        }
        /// <summary>
        /// Answers are compared as exact strings, so " 1" or "01" falls to the default branch.
        /// </summary>
        private void AuditChoice(string ans)
        {
            switch (ans)
            {
                case "0":
                    StartAudit();
                    break;

                case "1":
                    FinishAudit();
                    break;

                case "2":
                    StartCopyAllAudit();
                    break;

                case "3":
                    Command = "";
                    break;

                default:
                    ConsoleManager.WriteLine("Molim vas odaberite jednu od navedenih akcija");
                    AuditCommand();
                    break;
            }
        }
        /// <summary>
        /// An empty drive name means the drive choice was invalid, so the user goes back to the
        /// audit menu.
        /// </summary>
        private void StartCopyAllAudit()
        {
            var Driver = DriverList();
            if (Driver == "")
            {
                AuditCommand();
                return;
            }
            AllAudit(Driver);
        }

        /// <summary>
        /// Lists every drive with its index and returns the chosen drive's name, or "" for any
        /// invalid answer. With three drives, "2" returns the third drive, while "3", "-1" or "x"
        /// return "".
        /// </summary>
        public string DriverList()
        {
            var myDrives = DriveInfo.GetDrives();
            for (int i = 0; i < myDrives.Length; i++)
            {
                ConsoleManager.WriteLine("[" + i.ToString() + "] - " + myDrives[i].DriveType.ToString() + "  " + myDrives[i].Name);
            }
            var answer = ConsoleManager.ReadLine();
            int choice;
            // int.Parse throws on non-numeric, overflowing or null input, and any such exception
            // becomes -1, which the range check then rejects.
            try
            {
                choice = int.Parse(answer);
            }
            catch (Exception)
            {
                choice = -1;
            }

            if (choice < 0 || choice > myDrives.Length - 1) return "";
            return myDrives[choice].Name;
        }
        /// <summary>
        /// Runs the export on the first removable drive only, without asking. NoRemovableDrive stays true only
        /// when no removable drive was found.
        /// </summary>
        public void AuditDirect()
        {
            bool NoRemovableDrive = true;
            var myDrives = System.IO.DriveInfo.GetDrives();
            for (int i = 0; i < myDrives.Length; i++)
            {
                if (myDrives[i].DriveType == DriveType.Removable)
                {
                    NoRemovableDrive = false;
                    ConsoleManager.WriteLine("Lokalni audit počeo");
                    GLOBALS.ErrLog("Lokalni audit počeo");
                    // AuditDane returns "" on success. Any other string is an error text that is
                    // printed and logged.
                    var au = AuditDane(myDrives[i].Name);
                    if (au == "")
                    {
                        GLOBALS.ErrLog("Lokalni audit napravljen. Molim vas prenesite podatke u PU");
                        ConsoleManager.WriteLine("Lokalni audit napravljen. Molim vas prenesite podatke u PU. Kada se vratite iz PU, napravite završetak audita");
                    }
                    else
                    {
                        ConsoleManager.WriteLine(au);
                        GLOBALS.ErrLog(au);
                    }
                    // Only the first removable drive is used.
                    break;
                }
            }
            if (NoRemovableDrive)
            {
                ConsoleManager.ErrorMessage("Frustrirajući neuspeh zbog nepravilnog korišćenja.");
            }
            // HaveUsb is cleared whatever the outcome.
            GLOBALS.HaveUsb = false;
        }
        /// <summary>
        /// Reads every row of Invs and keeps only rows where ID, AUDIT, GUID, INVNUM and INAUDIT
        /// are all non-null. A row with any null is skipped without a message. One dot is printed
        /// per kept row, and then each kept invoice is written to the drive and its number printed.
        /// </summary>
        private void AllAudit(string Driver)
        {
            SQLControl sQLControl = new SQLControl();
            var tmpQuery = "SELECT * FROM Invs;";
            // ExecQuery fills DBDT and RecordCount, and nothing is printed or copied when there
            // are no rows.
            sQLControl.ExecQuery(tmpQuery);
            if (sQLControl.RecordCount > 0)
            {
                ConsoleManager.WriteLine("Isčitavanje svih računa u toku...");
                List<AuditPackData> Packs = new List<AuditPackData>();
                for (int i = 0; i < sQLControl.DBDT.Rows.Count; i++)
                {
                    AuditPackData AP = new AuditPackData();
                    if (sQLControl.DBDT.Rows[i]["ID"] != DBNull.Value)
                    {
                        AP.Id = Convert.ToInt32(sQLControl.DBDT.Rows[i]["ID"]);
                    }
                    else
                    {
                        continue;
                    }
                    if (sQLControl.DBDT.Rows[i]["AUDIT"] != DBNull.Value)
                    {
                        AP.AuditData = (string)sQLControl.DBDT.Rows[i]["AUDIT"];
                    }
                    else
                    {
                        continue;
                    }
                    if (sQLControl.DBDT.Rows[i]["GUID"] != DBNull.Value)
                    {
                        AP.Guid = (string)sQLControl.DBDT.Rows[i]["GUID"];
                    }
                    else
                    {
                        continue;
                    }
                    if (sQLControl.DBDT.Rows[i]["INVNUM"] != DBNull.Value)
                    {
                        AP.InvNum = (string)sQLControl.DBDT.Rows[i]["INVNUM"];
                    }
                    else
                    {
                        continue;
                    }
                    if (sQLControl.DBDT.Rows[i]["INAUDIT"] != DBNull.Value)
                    {
                        AP.InAudit = Convert.ToByte(sQLControl.DBDT.Rows[i]["INAUDIT"]);
                    }
                    else
                    {
                        continue;
                    }
                    Packs.Add(AP);
                    ConsoleManager.Write(".");
                }
                if (Packs.Count > 0)
                {
                    ConsoleManager.WriteLine("Kopiranje fajlova:");
                    foreach (AuditPackData item in Packs)
                    {
                        SaveOneAudit(Driver, item);
                        ConsoleManager.WriteLine(item.InvNum);
                    }
                }
            }
        }
        /// <summary>
        /// Writes the audit text to &lt;drive&gt;/&lt;Guid&gt;/&lt;InvNum&gt;.json, creating the
        /// folder when needed. With "E:\", GUID "abc" and invoice "X-1" the file is
        /// E:\abc\X-1.json. Existing files are left as they are, so running it again adds only new
        /// invoices.
        /// </summary>
        private void SaveOneAudit(string Driver, AuditPackData Audit)
        {
            var path = Path.Combine(Driver, Audit.Guid);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            var fileName = Audit.InvNum + ".json";
            var AuditPath = Path.Combine(path, fileName);
            if (!File.Exists(AuditPath))
            {
                // The finally block closes the writer even if Write throws.
                StreamWriter res = new StreamWriter(AuditPath);
                try
                {
                    res.Write(Audit.AuditData);
                }
                finally
                {
                    res.Close();
                }
            }
        }
        /// <summary>
        /// Needs a valid drive choice and a card present, and then processes the command file in
        /// finishing mode.
        /// </summary>
        private void FinishAudit()
        {
            ConsoleManager.WriteLine("----------------------------------------------------------");
            ConsoleManager.WriteLine();
            ConsoleManager.WriteLine("Izaberite particiju na kojoj se nalazi komand fajl!");
            ConsoleManager.WriteLine();
            var Driver = DriverList();
            if (Driver == "")
            {
                AuditCommand();
            }
            else
            {
                if (GLOBALS.CARD_HAVE)
                {
                    ExecComIf(Driver, true);
                }
                else
                {
                    ConsoleManager.WarningMessage("Bez kartice ne možete zatvoriti audit.");
                }
            }
        }
        /// <summary>
        /// Returns card, session, tax and environment fields to empty strings, false or zero.
        /// TokenLife is set to the current time, and CURRENT_TAX and ALL_TAX get new empty objects.
        /// </summary>
        public void ResetGlobals()
        {
            GLOBALS.CARD_SERIAL_NUM = "";
            GLOBALS.CARD_HAVE = false;
            GLOBALS.PIB = "";
            GLOBALS.PIN = "";
            GLOBALS.PIN_OK = false;
            GLOBALS.TOKEN = "";
            GLOBALS.TokenLife = DateTime.Now;
            GLOBALS.WORK_OFFLINE = false;
            GLOBALS.CARD_BLOCKED = false;
            GLOBALS.SE_BLOCKED = false;
            GLOBALS.INIT_COMPLETE = false;
            GLOBALS.CURRENT_TAX_LABELS = "";
            GLOBALS.CURRENT_TAX = new Tax();
            GLOBALS.ALL_TAX = new List<Tax>();
            GLOBALS.VERIFY_URL = "";
            GLOBALS.TAX_CORE_API = "";
            GLOBALS.ENV_NAME = "";
            GLOBALS.NTP_SERVER = "";
            GLOBALS.NTP_DIFFERENCE = TimeSpan.Zero;
            GLOBALS.CARD_SERIAL_NUM = "";
            GLOBALS.CERT_NAME = "";
            GLOBALS.PREDUZECE = "";
            GLOBALS.MESTO_PRODAJA = "";
            GLOBALS.ADRESA = "";
            GLOBALS.GRAD = "";
            GLOBALS.OPSTINA = "";
            GLOBALS.ENV_ID = 0;
            GLOBALS.PORTAL_URI = "";
            GLOBALS.LAST_INV_NUM = "";
        }
        /// <summary>
        /// Reads "&lt;serial&gt;.commands" from the drive root as a JSON list of TaxCoreCommand and
        /// runs each command in file order through one executor. The collected results are written
        /// to "&lt;serial&gt;.results" whether or not they succeeded. In finishing mode, when all
        /// succeed, the files in &lt;drive&gt;/&lt;serial&gt;/Audit are deleted.
        /// </summary>
        private void ExecComIf(string Driver, bool Finish)
        {
            var path = Path.Combine(Driver, GLOBALS.CARD_SERIAL_NUM + ".commands");
            // When Finish is false, a missing command file simply ends the method without a
            // message.
            if (!File.Exists(path))
            {
                if (Finish)
                {
                    ConsoleManager.WarningMessage("Ne možemo da nađemo commands file na zadatoj particiji, molim vas proverite particiju, i karticu");
                    AuditCommand();
                    return;
                }
            }
            else
            {
                StreamReader reader = new StreamReader(path);
                string CommandsText;
                try
                {
                    CommandsText = reader.ReadToEnd();
                }
                finally
                {
                    reader.Close();
                }
                // A null or empty list produces no results, so no results file is written and
                // nothing is printed.
                List<TaxCoreCommand> Commands = JsonConvert.DeserializeObject<List<TaxCoreCommand>>(CommandsText);
                List<TaxCoreCommandResult> Results = new List<TaxCoreCommandResult>();
                TaxCoreCommandExecutor jobCmd = new TaxCoreCommandExecutor();
                if (Commands != null && Commands.Count > 0)
                {
                    for (int i = 0; i < Commands.Count; i++)
                    {
                        TaxCoreCommandResult ComResult = jobCmd.ExecCommand(Commands[i]);
                        Results.Add(ComResult);
                    }
                }
                if (Results.Count > 0)
                {
                    List<string> NotOk = new List<string>();
                    // AllOk stays true only if every result reports success, and the id of each
                    // failed command is collected.
                    bool AllOk = true;
                    foreach (TaxCoreCommandResult item in Results)
                    {
                        if (!item.success)
                        {
                            AllOk = false;
                            NotOk.Add(item.commandId);
                        }
                    }
                    if (AllOk)
                    {
                        var json = JsonConvert.SerializeObject(Results);
                        var ResultCmd = Path.Combine(Driver, GLOBALS.CARD_SERIAL_NUM + ".results");
                        // The second argument, false, overwrites any earlier results file instead
                        // of appending to it.
                        StreamWriter res = new StreamWriter(ResultCmd, false);
                        try
                        {
                            res.WriteLine(json);
                        }
                        finally
                        {
                            res.Close();
                        }
                        if (Finish)
                        {
                            ConsoleManager.WriteLine("Lokalni audit završen, molim vas odnesite result file do Poreske Uprave.");
                            GLOBALS.ErrLog("Lokalni audit završen");
                            // With drive "E:\" and serial "123" this is E:\123\Audit. Only files
                            // directly inside it are deleted, and subfolders stay.
                            var AuditDir = Path.Combine(Driver, GLOBALS.CARD_SERIAL_NUM);
                            AuditDir = Path.Combine(AuditDir, "Audit");
                            if (Directory.Exists(AuditDir))
                            {
                                string[] Files;
                                Files = Directory.GetFiles(AuditDir);
                                if (Files.Length != 0)
                                {
                                    foreach (string f in Files)
                                    {
                                        File.Delete(f);
                                    }
                                }
                            }
                        }
                        else
                        {
                            ConsoleManager.WriteLine("Komande su izvršene, rezultati su ispisani, vratite to ponovo u PU");
                        }

                    }
                    else
                    {
                        // Ids are joined with a trailing space, e.g. "a b ".
                        var tempNotOk = "";
                        if (NotOk.Count > 0)
                        {
                            foreach (string item in NotOk)
                            {
                                tempNotOk = tempNotOk + item + " ";
                            }
                        }
                        // The results file is written on failure too, so it holds every result,
                        // including the failed ones.
                        var json = JsonConvert.SerializeObject(Results);
                        var ResultCmd = Path.Combine(Driver, GLOBALS.CARD_SERIAL_NUM + ".results");
                        StreamWriter res = new StreamWriter(ResultCmd, false);
                        try
                        {
                            res.WriteLine(json);
                        }
                        finally
                        {
                            res.Close();
                        }
                        var tmpRes = "Neke komande nisu uspešno izvršene,Id neuspešnih komandi: " + tempNotOk;
                        ConsoleManager.WriteLine(tmpRes);
                        GLOBALS.ErrLog(tmpRes);
                    }
                }
            }
        }
        /// <summary>
        /// Log menu, using the same pattern as the audit menu: an invalid answer calls this method
        /// again.
        /// </summary>
        public void LogInit()
        {
            ConsoleManager.WriteLine("------------------------------------------------------------------------");
            ConsoleManager.WriteLine(" ");
            ConsoleManager.WriteLine("  Kako želite da pročitate log file?");
            ConsoleManager.WriteLine("  [0] - Ispis na ekran");
            ConsoleManager.WriteLine("  [1] - Napraviti tekst fajl na izabranoj particiji");
            ConsoleManager.WriteLine("  [2] - Nazad");
            ConsoleManager.WriteLine();
            ConsoleManager.WriteLine("------------------------------------------------------------------------");
            ConsoleManager.WriteLine();

            string tempInit = ConsoleManager.ReadLine();

            LogChoice(tempInit);
        }
        private void LogChoice(string ans)
        {
            switch (ans)
            {
                case "0":
                    ConsoleLog();
                    break;

                case "1":
                    CopyLog();
                    break;

                case "2":
                    Command = "";
                    break;

                default:
                    ConsoleManager.WriteLine("Molim vas odaberite jednu od navedenih akcija");
                    LogInit();
                    break;
            }
        }
        /// <summary>
        /// Prints the whole error log when the file exists and does nothing when it is missing.
        /// </summary>
        private void ConsoleLog()
        {
            var path = GLOBALS.GetErrorLogFilepath();
            if (File.Exists(path))
            {
                StreamReader log = new StreamReader(path);
                string txt = log.ReadToEnd();
                log.Close();
                ConsoleManager.WriteLine(txt);
            }
        }
        /// <summary>
        /// Copies the error log text to the path that GLOBALS.GetLPFRLogFilepath builds for the
        /// chosen drive. An invalid drive choice goes back to the log menu, and nothing is written
        /// when the source log is missing.
        /// </summary>
        private void CopyLog()
        {
            ConsoleManager.WriteLine("Birajte particiju");
            ConsoleManager.WriteLine();
            string Driver = DriverList();
            if (Driver == "")
            {
                LogInit();
                return;
            }
            var path = GLOBALS.GetLPFRLogFilepath(Driver);
            var pathOld = GLOBALS.GetErrorLogFilepath();
            if (File.Exists(pathOld))
            {
                StreamReader logold = new StreamReader(pathOld);
                string txt = logold.ReadToEnd();
                logold.Close();
                if (File.Exists(path))
                {
                    // An existing copy is deleted before the new text is written.
                    File.Delete(path);
                }
                StreamWriter logNew = new StreamWriter(path);
                logNew.Write(txt);
                logNew.Close();
                // Off Windows a drive's name (its mount point) has no separator at its end.
                if (!Driver.EndsWith(Path.DirectorySeparatorChar.ToString())) Driver += Path.DirectorySeparatorChar;
                ConsoleManager.WriteLine("Log file je napravjen na " + Driver +
                    "LPFR_log" + Path.DirectorySeparatorChar + "LPFRLog.txt");
            }
        }
        #endregion
        ///// <summary>
        ///// Pitanja vezana za registraciju
        ///// </summary>
        ///// <returns>
        /////    Vraća datum registracije (LastDate za trajnu registraciju)
        /////    ili praznu naresku ako registracija nije odobrena
        ///// </returns>
        public string pickRegistrationType()
        {
            // Asks for the licence type. "1" keeps asking until a valid future date or empty
            // input, "2" returns Register.LastDate, and any other answer returns "".
            ConsoleManager.WriteLine();
            FullStarLine();
            ConsoleManager.WriteLine("  Da li imate periodični ili trajni registracioni ključ?");
            ConsoleManager.WriteLine("  [1] Registracija na određeni period");
            ConsoleManager.WriteLine("  [2] Trajna licenca");
            FullStarLine();
            ConsoleManager.WriteLine();
            string licenseType = ConsoleManager.ReadLine();

            if(licenseType == "1")
            {
                string regDateStr = "";
                ConsoleManager.WriteLine("\nUpišite datum važenja registracije kako ste se dogovorili sa proizvođačem.");
                while (true)
                {
                    ConsoleManager.Write("\nDatum važenja registracije (npr.: ");
                    ConsoleManager.ForegroundColor(StatusLevel.Free);
                    // The example date shown is today plus one year.
                    DateTime Default = DateTime.Today;
                    Default= Default.AddYears(1);
                    ConsoleManager.Write(Default.ToString("dd.MM.yyyy."));
                    ConsoleManager.ResetColor();
                    ConsoleManager.WriteLine("): ");
                    // Reads straight from Console and trims the input. Empty input or end of input
                    // leaves the loop and returns "".
                    string tmpDate = Console.ReadLine()?.Trim();
                    if(string.IsNullOrEmpty(tmpDate))
                    {
                        break;
                    }
                    // Adds a missing final dot to short input, so "31.12.2030" (10 characters)
                    // becomes "31.12.2030.". Input of 11 or more characters is left unchanged.
                    if (tmpDate.Length < 11)
                    {
                        if(Operations.RightStr(tmpDate, 1) != ".") tmpDate += ".";
                    }
                    // A date is accepted only if it is strictly after today and its year is below
                    // 2200. It is returned as yyyyMMdd, so 31.12.2030. becomes "20301231".
                    if (DateTime.TryParseExact(tmpDate, "dd.MM.yyyy.",
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
                        out DateTime dtTest) && dtTest > DateTime.Today && dtTest.Year < 2200)
                    {
                        regDateStr = dtTest.ToString("yyyyMMdd");
                        break;
                    }
                    ConsoleManager.WarningMessage("Invalidni format ili vrednost datuma.");
                }
                return regDateStr;
            }
            else if (licenseType == "2")
            {
                return Register.LastDate;
            }
            return "";
        }
        /// <summary>
        /// Prints the licence status, the registered owner and TIN, and the expiry.
        /// Register.RemainingDays() is called before GLOBALS.RemDays is read.
        /// </summary>
        public void ShowLicenseData()
        {
            ConsoleManager.WriteLine();
            ConsoleManager.FreeMessage("Program je licenciran.");
            if(Register.VipStatus)
            {
                ConsoleManager.WriteLine();
                ConsoleManager.BackgroundColor(StatusLevel.Free);
                ConsoleManager.ForegroundColor(StatusLevel.Void);
                ConsoleManager.Write("VIP");
                ConsoleManager.ResetColor();
                ConsoleManager.WriteLine(" licenca");
            }
            ConsoleManager.WriteLine();
            ConsoleManager.Write("Preduzeće: ");
            ConsoleManager.FreeMessage(AppConfiguration.RegisteredOwner);
            ConsoleManager.Write("PIB:       ");
            ConsoleManager.FreeMessage(AppConfiguration.RegisteredTin);
            string sRegExpDate;
            string exSpace = "";
            Register.RemainingDays();
            // An expiry equal to Register.LastDate is shown as "trajna". Otherwise RemDays of 0 or
            // more shows the date with "(N dana)", and a negative value shows "istekla".
            if(AppConfiguration.RegExpDate == Register.LastDate)
            {
                sRegExpDate = "trajna";
            }
            else if(GLOBALS.RemDays > -1)
            {
                sRegExpDate = Operations.ConvertyyyyMMddStringToDateTime(AppConfiguration.RegExpDate).ToString("dd.MM.yyyy.");
                exSpace += " (" + GLOBALS.RemDays.ToString() + " dana)";
            }
            else
            {
                sRegExpDate = "istekla";
            }
            ConsoleManager.Write("Važi do:   ");
            // The colour goes by RemDays: above 30 uses Free, 15 to 30 uses Warning, 8 to 14 uses
            // Note, and 7 or less uses Error. For example, 20 days prints in the Warning colour.
            if (GLOBALS.RemDays > 30) ConsoleManager.ForegroundColor(StatusLevel.Free);
            else if (GLOBALS.RemDays > 14) ConsoleManager.ForegroundColor(StatusLevel.Warning);
            else if (GLOBALS.RemDays > 7) ConsoleManager.ForegroundColor(StatusLevel.Note);
            else ConsoleManager.ForegroundColor(StatusLevel.Error);
            ConsoleManager.WriteLine(sRegExpDate + exSpace);
            ConsoleManager.ResetColor();
            ConsoleManager.WriteLine();
        }
    }
}
