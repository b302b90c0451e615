/*
 * Console menu handlers for a card-based program: printing the command banner and version, loading
 * card initialization commands from a chosen drive, exporting unaudited invoice records to a drive
 * as a local audit, and accepting a licence key. Initialization and audit both start from the
 * location DriverList returns, and an empty result sends control back to InitKartica or to
 * AuditCommand. Shared state lives in GLOBALS: DEMO, NEAR_END_LICENS, RemDays, CARD_HAVE,
 * CARD_SERIAL_NUM and ENV_ID decide which lines are printed and which queries run, and an accepted
 * licence clears DEMO. AuditDane flags each exported Invs row with INAUDIT = 1 and then, when a
 * card is present, writes an .arp file and records the audited IDs in the Pack table.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Web.Http.ModelBinding;
using System.Windows.Forms;

namespace ZenvoZa
{
    partial class ProgramFunctions
    {
        #region Commands

        #endregion

        #region Comand Lists

        public void ShowCommands()
        {
            Console.WriteLine("  ###########################################################");
            Console.WriteLine("  #                                                         #");
            if(GLOBALS.DEMO)
            {
                Console.WriteLine("  #                       DEMO                              #");
            }
            if(GLOBALS.NEAR_END_LICENS)
            {
                Console.WriteLine("  #        JOŠ " + GLOBALS.RemDays + " DANA DO ISTEKA VAŠE LICENCE               #");
            }
            Console.WriteLine("  #                                                         #");
            Console.WriteLine("  #                    PRIMER FIRMA                         #");
            Console.WriteLine("  #                      PRIMERAC                           #");
            Console.WriteLine("  #                 Primerna ulica 10                       #");
            Console.WriteLine("  #                  Tel:000/000-000                        #");
            Console.WriteLine("  #                Mobil:060/00-00-000                      #");
            Console.WriteLine("  #             Web: https://www.lpfr.example/              #");
            Console.WriteLine("  #                                                         #");
            Console.WriteLine("  #                      ZenvoZa                         #");
            Console.WriteLine("  #                     ver: " + Assembly.GetExecutingAssembly().GetName().Version.ToString(4) + "                        #");
            Console.WriteLine("  #                                                         #");
            Console.WriteLine("  #     Komande:                                            #");
            Console.WriteLine("  #                                                         #");
            Console.WriteLine("  #     [0] - help -- Lista komandi                         #");
            Console.WriteLine("  #     [1] - ver -- Verzija programa                       #");
            Console.WriteLine("  #     [2] - time -- Korekcija NTP vremenske razlike       #");
            Console.WriteLine("  #     [3] - pin -- Unos PIN koda                          #");
            Console.WriteLine("  #     [4] - audit -- Lokalni audit                        #");
            Console.WriteLine("  #     [5] - log -- Pregled log fajla                      #");
            if(GLOBALS.DEMO || GLOBALS.NEAR_END_LICENS)
            {
                Console.WriteLine("  #     [6] - licens -- Licenciranje programa               #");
            }
            Console.WriteLine("  #     [x] - exit -- Zatvaranje aplikacije                 #");
            Console.WriteLine("  #                                                         #");
            Console.WriteLine("  ###########################################################");
        }
        /// <summary>
        /// Prompts only when GLOBALS.CARD_HAVE is set. InitChoice calls back into this method on
        /// invalid input, so each bad answer adds another nested call instead of looping.
        /// </summary>
        public void InitKartica()
        {
            if (GLOBALS.CARD_HAVE)
            {
                Console.WriteLine("------------------------------------------------------------------------");
                Console.WriteLine(" ");
                Console.WriteLine("  Gde se nalaze komande za inicijalizaciju?");
                Console.WriteLine("  enter - Izaberi lokaciju");
                Console.WriteLine(" ");
                Console.WriteLine("------------------------------------------------------------------------");
                Console.WriteLine(" ");
                string ans = Console.ReadLine();
                InitChoice(ans);
            }
            else
            {
                Console.WriteLine("Nema kartice");
            }
        }
        /// <summary>
        /// Both "0" and an empty line (just Enter) choose loading from disk. Any other text prints
        /// a warning and asks again through InitKartica.
        /// </summary>
        private void InitChoice(string ans)
        {
            switch (ans)
            {
                case "0":
                    InitFromDisk();
                    break;
                case "":
                    InitFromDisk();
                    break;
                default:
                    Console.WriteLine("Molim vas odaberite jednu od navedenih akcija");
                    InitKartica();
                    break;
            }
        }
        private void InitFromDisk()
        {
            // When DriverList returns an empty string the prompt starts over through InitKartica.
            string Driver = DriverList();
            if(Driver == "")
            {
                InitKartica();
            }
            else
            {
                // Two locations are checked in order, the serial-number folder first and then the
                // drive root, so the folder copy wins when both exist. For serial AB12 on E:\ this
                // tries E:\AB12\AB12.commands and then E:\AB12.commands.
                var Dest = Path.Combine(Driver, GLOBALS.CARD_SERIAL_NUM);
                Dest = Path.Combine(Dest, GLOBALS.CARD_SERIAL_NUM + ".commands");
                var Dest1 = Path.Combine(Driver, GLOBALS.CARD_SERIAL_NUM + ".commands");
                if (File.Exists(Dest))
                {
                    // The whole file is read as one string and handed, together with the drive
                    // root rather than the file's folder, to BootFunctions.ExecCommands.
                    StreamReader sr = new StreamReader(Dest);
                    string Command = sr.ReadToEnd();
                    sr.Close();
                    BootFunctions bootFunctions = new BootFunctions();
                    bootFunctions.ExecCommands(Command, Driver);
                }
                else if(File.Exists(Dest1))
                {
                    StreamReader sr1 = new StreamReader(Dest1);
                    string Command = sr1.ReadToEnd();
                    sr1.Close();
                    BootFunctions bootFunctions = new BootFunctions();
                    bootFunctions.ExecCommands(Command, Driver);
                }
                else
                {
                    // Neither location had the file, so the user is told and asked for a location
                    // again.
                    Console.WriteLine("Na izabranom uredjaju ne postoje komande za inicijalizaciju.");
                    InitKartica();
                }
            }
        }
        public void PrgVer()
        {
            Console.WriteLine();
            Console.WriteLine("  ####################################################################");
            Console.WriteLine();
            // Prints MRC, a DEMO marker in demo mode, and the same four-part assembly version
            // shown in the banner.
            Console.Write("  " + GLOBALS.MRC + " – ");
            if (GLOBALS.DEMO) Console.Write("DEMO ");
            Console.Write("verzija: " + Assembly.GetExecutingAssembly().GetName().Version.ToString(4));
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("  ####################################################################");
            Console.WriteLine();
        }
        public void StartAudit()
        {
            // With an empty drive choice control goes to AuditCommand instead. Otherwise
            // AuditDane's empty return means success, and any other text is an error message that
            // is both printed and logged.
            string Driver = DriverList();
            if(Driver == "")
            {
                AuditCommand();
            }
            else
            {
                Console.WriteLine("Lokalni audit počeo");
                GLOBALS.ErrLog("Lokalni audit počeo");
                string Ret = AuditDane(Driver);
                if(Ret == "")
                {
                    GLOBALS.ErrLog("Lokalni audit napravljen. Molim vas prenesite podatke u PU");
                    Console.WriteLine("Lokalni audit napravljen. Molim vas prenesite podatke u PU. Kada se vratite iz PU, napravite završetak audita");
                }
                else
                {
                    Console.WriteLine(Ret);
                    GLOBALS.ErrLog(Ret);
                }
            }            
        }
        /// <summary>
        /// Returns an empty string on success or a message describing why nothing was exported. The
        /// environment comes from the card first and from the Card table second; unaudited Invs
        /// rows of that environment are saved one by one to the drive and flagged, and with a card
        /// present the .arp file and Pack row follow.
        /// </summary>
        public string AuditDane(string Driver)
        {
            string environment = "";
            if (GLOBALS.CARD_HAVE)
            {
                // ENV_ID is read right after ExecComIf(Driver, false), so the card's environment
                // takes precedence over the Card table.
                ExecComIf(Driver,false);
                environment = GLOBALS.ENV_ID.ToString();
            }
            SQLControl sQ = new SQLControl();
            // The Card table is consulted only while environment is still empty, which includes
            // every run without a card.
            if (environment == "")
            {
                // Only the first row's EnvName is used; a NULL value leaves environment empty,
                // which ends the audit with an error message.
                sQ.ExecQuery("SELECT EnvName FROM Card");
                if (sQ.RecordCount > 0)
                {
                    if (sQ.DBDT.Rows[0]["EnvName"] != DBNull.Value)
                    {
                        environment = (string)sQ.DBDT.Rows[0]["EnvName"];
                    }
                }
            }
            if(environment == "")
            {
                return "Enviroment nije definisan";
            }
            // Single quotes are doubled so an environment such as O'Neil becomes 'O''Neil' inside
            // the literal. Only rows not yet audited (INAUDIT = 0) are selected.
            string Sl = "SELECT * FROM Invs WHERE INAUDIT = 0 AND ENV = '"+ environment.Replace("'", "''") +"';";
            sQ.ExecQuery(Sl);
            if (sQ.RecordCount > 0)
            {
                Console.WriteLine("Sačekajte. Čitam podatke iz baze");
                List<AuditPackData> Audits = new List<AuditPackData>();
                // A row with NULL in any of ID, AUDIT, GUID, INVNUM or INAUDIT is skipped without
                // notice. The casts expect int, string, string, string and byte columns; another
                // column type throws InvalidCastException. Each accepted row prints one dot as
                // progress.
                for (int i = 0; i < sQ.DBDT.Rows.Count; i++)
                {
                    AuditPackData auditPack = new AuditPackData();
                    if (sQ.DBDT.Rows[i]["ID"] != DBNull.Value)
                    {
                        auditPack.Id = (int)sQ.DBDT.Rows[i]["ID"];
                    }
                    else
                    {
                        continue;
                    }
                    if (sQ.DBDT.Rows[i]["AUDIT"] != DBNull.Value)
                    {
                        auditPack.AuditData = (string)sQ.DBDT.Rows[i]["AUDIT"];
                    }
                    else
                    {
                        continue;
                    }
                    if (sQ.DBDT.Rows[i]["GUID"] != DBNull.Value)
                    {
                        auditPack.Guid = (string)sQ.DBDT.Rows[i]["GUID"];
                    }
                    else
                    {
                        continue;
                    }
                    if (sQ.DBDT.Rows[i]["INVNUM"] != DBNull.Value)
                    {
                        auditPack.InvNum = (string)sQ.DBDT.Rows[i]["INVNUM"];
                    }
                    else
                    {
                        continue;
                    }
                    if (sQ.DBDT.Rows[i]["INAUDIT"] != DBNull.Value)
                    {
                        auditPack.InAudit = (byte)sQ.DBDT.Rows[i]["INAUDIT"];
                    }
                    else
                    {
                        continue;
                    }
                    Audits.Add(auditPack);
                    Console.Write(".");
                }
                // If every row was skipped, the same message is returned as when the query found
                // nothing.
                if(Audits.Count > 0)
                {
                    Console.WriteLine("Kopiranje fajlova:");
                    foreach (var audit in Audits)
                    {
                        // Each record is saved to the drive before its row is flagged, so a row is
                        // marked only after its save call returns; if a save throws, earlier rows
                        // stay marked and the rest remain 0 for the next run.
                        SaveOneAudit(Driver, audit);
                        Console.WriteLine(audit.InvNum);
                        // Id is an int, so it is formatted straight into the statement without
                        // quoting.
                        string queryUpdateAudit = string.Format("UPDATE Invs SET INAUDIT = 1 WHERE ID = {0};",audit.Id);
                        sQ.ExecQuery(queryUpdateAudit);
                    }
                }
                else
                {
                    return "Nema fajlovi za audit";
                }
            }
            else
            {
                return "Nema fajlovi za audit";
            }

            // The .arp and Pack step runs only with a card. If the drive has no folder named after
            // the serial, the method reports success even though records were already exported.
            if (GLOBALS.CARD_HAVE)
            {
                string DriverPath = Path.Combine(Driver, GLOBALS.CARD_SERIAL_NUM);
                if (!Directory.Exists(DriverPath))
                {
                    return "";
                }
                StartAuditMaker createAuditFile = new StartAuditMaker();
                string startAudit = createAuditFile.StartAudit();
                // A StartAudit result shorter than 10 characters counts as failure: it is logged,
                // no file is written, the Pack step is skipped, and the method still returns an
                // empty string.
                if (startAudit.Length < 10)
                {
                    Console.WriteLine("Za " + GLOBALS.CARD_SERIAL_NUM + " arp file nije kreiran");
                    GLOBALS.ErrLog("Za " + GLOBALS.CARD_SERIAL_NUM + " arp file nije kreiran");
                }
                else
                {
                    var arpfile = Path.Combine(DriverPath, GLOBALS.CARD_SERIAL_NUM + ".arp");
                    // Passing false overwrites any earlier .arp file, and the finally block closes
                    // the writer even if the write throws.
                    StreamWriter sw = new StreamWriter(arpfile, false);
                    try
                    {
                        sw.WriteLine(startAudit);
                    }
                    finally
                    {
                        sw.Close();
                    }
                    Console.WriteLine("Za " + GLOBALS.CARD_SERIAL_NUM + " arp file napravljen na " + arpfile);
                    GLOBALS.ErrLog("Za " + GLOBALS.CARD_SERIAL_NUM + " arp file napravljen na " + arpfile);
                    Console.WriteLine("Formiramo pack za ovaj audit...");
                    // A null serial becomes an empty string, and quotes are doubled as in the
                    // environment query.
                    string serialSql = (GLOBALS.CARD_SERIAL_NUM ?? "").Replace("'", "''");
                    // This selects Invs rows whose GUID equals the card serial, independent of the
                    // environment filter used for the export.
                    string queryAudits = "SELECT * FROM Invs WHERE [GUID] = '" + serialSql + "';";
                    sQ.ExecQuery(queryAudits);
                    if (sQ.RecordCount > 0)
                    {
                        string packIds = "";
                        // IDs of matching rows with INAUDIT = 1 are joined with a trailing comma,
                        // so IDs 5 and 9 give "5,9,". The byte cast expects INAUDIT to be non-null
                        // here.
                        for (int i = 0; i < sQ.DBDT.Rows.Count; i++)
                        {
                            if ((byte)sQ.DBDT.Rows[i]["INAUDIT"] == 1)
                            {
                                packIds = packIds + sQ.DBDT.Rows[i]["ID"]?.ToString() + ",";
                            }
                        }
                        string ExistPack = "SELECT * FROM Pack WHERE [GUID] = '" + serialSql + "';";
                        sQ.ExecQuery(ExistPack);
                        // Pack holds one row per GUID: an existing row has INVIDS replaced by the
                        // full list rather than appended to, otherwise a new row is inserted. A
                        // failure shows up as a non-empty sQ.Exception and is only printed, so the
                        // method still returns an empty string.
                        if (sQ.RecordCount > 0)// ima ga
                        {
                            ExistPack = "UPDATE Pack SET INVIDS = '" + packIds + "' WHERE [GUID] = '" + serialSql + "';";
                            sQ.ExecQuery(ExistPack);
                            if (sQ.Exception != "")
                            {
                                Console.WriteLine("Can't update Pack " + GLOBALS.CARD_SERIAL_NUM);
                            }
                        }
                        else// nema ga
                        {
                            ExistPack = "INSERT INTO Pack ([GUID], INVIDS) VALUES ('" + serialSql + "', '" + packIds + "');";
                            sQ.ExecQuery(ExistPack);
                            if (sQ.Exception != "")
                            {
                                Console.WriteLine("Can't insert Pack " + GLOBALS.CARD_SERIAL_NUM);
                            }
                        }

                    }
                }

            }
            return "";
        }
        public void Licensing()
        {
            Console.WriteLine("");
            Console.WriteLine("**********************************************************************");
            Console.WriteLine("");
            Console.WriteLine("  Molim vas ukucajte licencu dobijenu od proizvođača programa");
            Console.WriteLine("");
            Console.WriteLine("**********************************************************************");
            Console.WriteLine("");
            // The whole typed line is checked. On success only GLOBALS.DEMO is cleared here, after
            // which ShowCommands hides the DEMO line and, unless the licence is near expiry,
            // option [6].
            string Lic = Console.ReadLine();
            if (LicensOk(Lic))
            {
                Console.WriteLine("");
                Console.WriteLine("**********************************************************************");
                Console.WriteLine("");
                Console.WriteLine("  Hvala što ste legalan korisnik!!!");
                Console.WriteLine("");
                Console.WriteLine("**********************************************************************");
                Console.WriteLine("");
                GLOBALS.DEMO = false;
            }
            else
            {
                Console.WriteLine("");
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                Console.WriteLine("");
                Console.WriteLine("  Nevažeća licenca!!!");
                Console.WriteLine("");
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                Console.WriteLine("");
            }
        }
        /// <summary>
        /// A key must be four dash-separated groups of exactly six characters. M is the second
        /// character of the third group, and Y joins the second and fourth characters of the fourth
        /// group. For AAAAAA-BBBBBB-C7CCCC-D2D5DD, M is 7 and Y is "25", that is 25. The verdict is
        /// then left to BootFunctions.ValLic(M, Y).
        /// </summary>
        private bool LicensOk(string LicKey)
        {
            // Characters outside the three read positions are checked only for the group length.
            string[] Lincs = LicKey.Split('-');
            if(Lincs.Length != 4)
            {
                return false;
            }
            foreach (string lin in Lincs)
            {
                if(lin.Length != 6)
                {
                    return false;
                }
            }
            string LicM = Lincs[2].Substring(1,1);
            int M;
            // A non-numeric character makes int.Parse throw, and the catch turns that into
            // rejection instead of an error.
            try
            {
                M = int.Parse(LicM);
            }
            catch (Exception ex)
            {
                return false;
            }
            // Y is built from two separate characters, and both must parse together as one number.
            string LicY = Lincs[3].Substring(1, 1) + Lincs[3].Substring(3, 1);
            int Y;
            try
            {
                Y = int.Parse(LicY);
            }
            catch (Exception ex)
            {
                return false;
            }
            BootFunctions boot = new BootFunctions();
            if(boot.ValLic(M, Y))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion
    }
}
