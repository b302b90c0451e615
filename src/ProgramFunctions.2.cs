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
    class ProgramFunctions
    {
        #region Commands

        public string Command = "";
        int Traj = 0;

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
            string Driver = DriverList();
            if(Driver == "")
            {
                InitKartica();
            }
            else
            {
                var Dest = Path.Combine(Driver, GLOBALS.CARD_SERIAL_NUM);
                Dest = Path.Combine(Dest, GLOBALS.CARD_SERIAL_NUM + ".commands");
                var Dest1 = Path.Combine(Driver, GLOBALS.CARD_SERIAL_NUM + ".commands");
                if (File.Exists(Dest))
                {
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
                    Console.WriteLine("Na izabranom uredjaju ne postoje komande za inicijalizaciju.");
                    InitKartica();
                }
            }
        }
        public void Pin()
        {
           if(GLOBALS.CARD_HAVE)
            {
                Console.WriteLine(" ");
                Console.WriteLine("  ####################################################################");
                Console.WriteLine("  #                                                                  #");
                Console.WriteLine("  #     Molim vas ukucajte vaš Pin kod -- Pin kod je od 4 broja      #");
                Console.WriteLine("  #                                                                  #");
                Console.WriteLine("  ####################################################################");
                Console.WriteLine(" ");
                string pin = Console.ReadLine();
                CheckPin(pin);
            }
            else
            {
                Console.WriteLine("Nema kartice");
            }
        }
        private void CheckPin(string pin)
        {
            PinCheck pinCheck = new PinCheck();
            string PinRet = pinCheck.IsPinGood(pin);
            if(PinRet == "9000")
            {
                GLOBALS.PIN_OK = true;
                GLOBALS.PIN = pin;
                Traj = 0;
                TaxCoreApi api = new TaxCoreApi();
                api.RequestToken();
            }
            else
            {
                if(PinRet == "6310")
                {
                    Traj = 5;
                    GLOBALS.CARD_BLOCKED = true;
                }
                if(Traj >= 4)
                {
                    Console.WriteLine(" ");
                    Console.WriteLine("  !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    Console.WriteLine("  !                                                                  !");
                    Console.WriteLine("  !                  VAŠA KARTICA JE BLOKIRANA                       !");
                    Console.WriteLine("  !                  Molim vas vratite vašu karticu                  !");
                    Console.WriteLine("  !                  Poreskoj Upravi, da se odblokira                !");
                    Console.WriteLine("  !                                                                  !");
                    Console.WriteLine("  !                  Aplikacija će se zatvoriti                      !");
                    Console.WriteLine("  !                  Pritisnite enter!                               !");
                    Console.WriteLine("  !                                                                  !");
                    Console.WriteLine("  !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    Console.ReadLine();
                    GLOBALS.POWER = false;
                }
                else
                {
                    Traj = Traj + 1;
                    Console.WriteLine(" ");
                    Console.WriteLine("  !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    Console.WriteLine("  !                                                                  !");
                    Console.WriteLine("  !     Izgleda, da ste pogrešno ukucali Pin                         !");
                    Console.WriteLine("  !     Molim vas ukucajte ponovo                                    !");
                    Console.WriteLine("  !     Ako pogrešite 5 puta vaša kartica biće blokirana             !");
                    Console.WriteLine("  !     Pogrešeno: " + Traj + " Puta                                            !");
                    Console.WriteLine("  !                                                                  !");
                    Console.WriteLine("  !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    Console.WriteLine(" ");
                    Pin();
                }
            }
        }
        public void PrgVer()
        {
            Console.WriteLine();
            Console.WriteLine("  ####################################################################");
            Console.WriteLine();
            Console.Write("  " + GLOBALS.MRC + " – ");
            if (GLOBALS.DEMO) Console.Write("DEMO ");
            Console.Write("verzija: " + Assembly.GetExecutingAssembly().GetName().Version.ToString(4));
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("  ####################################################################");
            Console.WriteLine();
        }
        public void ResetApplikacija()
        { 
            Console.WriteLine("Molim vas promenite vašu karticu i pritisnite enter");
            Console.ReadLine();
            GLOBALS.PIN_OK = false;
            GLOBALS.POWER = false;
            GLOBALS.RESTART = true;
        }
        public void AuditCommand()
        {
            Console.WriteLine("------------------------------------------------------------------------");
            Console.WriteLine(" ");
            Console.WriteLine("  0 - Pripremi fiskalne račune za prenos u PU");
            Console.WriteLine("  1 - Zaključi fiskalne račune vraćene iz PU");
            Console.WriteLine("  2 - Ispisati sve račune");
            Console.WriteLine("  3 - Nazad");
            Console.WriteLine(" ");
            Console.WriteLine("------------------------------------------------------------------------");
            Console.WriteLine(" ");
            string ans = Console.ReadLine();
            AuditChoice(ans);
        }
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
                    Console.WriteLine("Molim vas odaberite jednu od navedenih akcija");
                    AuditCommand();
                    break;
            }
        }
        private void StartCopyAllAudit()
        {
            string Driver = DriverList();
            if(Driver == "")
            {
                AuditCommand();
            }
            else
            {
                AllAudit(Driver);
            }
        }
        public void StartAudit()
        {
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
        public string DriverList()
        {
            var Driver_List = DriveInfo.GetDrives();
            for(int i= 0;i < Driver_List.Length; i++)
            {
                    Console.WriteLine(i.ToString() + " - " + Driver_List[i].DriveType.ToString() + "  " + Driver_List[i].Name.ToString() );
            }
            string Choice = Console.ReadLine();
            int Ch;
            try
            {
                Ch = int.Parse(Choice);
            }
            catch (Exception ex)
            {
                Ch = -1;
            }
            
            if (Ch < 0 || Ch > (Driver_List.Length - 1))
            {
                return "";
            }
            else
            return Driver_List[Ch].Name;
        }
        public void AuditDireck()
        {
            bool Flag = true;
            var Driver_List = DriveInfo.GetDrives();
            for (int i = 0; i < Driver_List.Length; i++)
            {
                if(Driver_List[i].DriveType == DriveType.Removable)
                {
                    Flag = false;
                    Console.WriteLine("Lokalni audit počeo");
                    GLOBALS.ErrLog("Lokalni audit počeo");
                    string Audit = AuditDane(Driver_List[i].Name);
                    if (Audit == "")
                    {
                        GLOBALS.ErrLog("Lokalni audit napravljen. Molim vas prenesite podatke u PU");
                        Console.WriteLine("Lokalni audit napravljen. Molim vas prenesite podatke u PU. Kada se vratite iz PU, napravite završetak audita");
                    }
                    else
                    {
                        Console.WriteLine(Audit);
                        GLOBALS.ErrLog(Audit);
                    }
                    break;
                }
            }
            if(Flag)
            {
                Console.WriteLine("Frustrirajući neuspeh zbog nepravilnog korišćenja.");
            }
            GLOBALS.HaveUsb = false;
        }
        public string AuditDane(string Driver)
        {
            string enviroment = "";
            if (GLOBALS.CARD_HAVE)
            {
                ExecComIf(Driver,false);
                enviroment = GLOBALS.ENV_ID.ToString();
            }
            SQLControl sQ = new SQLControl();
            if (enviroment == "")
            {
                sQ.ExecQuery("SELECT EnvName FROM Card");
                if (sQ.RecordCount > 0)
                {
                    if (sQ.DBDT.Rows[0]["EnvName"] != DBNull.Value)
                    {
                        enviroment = (string)sQ.DBDT.Rows[0]["EnvName"];
                    }
                }
            }
            if(enviroment == "")
            {
                return "Enviroment nije definisan";
            }
            string Sl = "SELECT * FROM Invs WHERE INAUDIT = 0 AND ENV = '"+ enviroment.Replace("'", "''") +"';";
            sQ.ExecQuery(Sl);
            if (sQ.RecordCount > 0)
            {
                Console.WriteLine("Sačekajte. Čitam podatke iz baze");
                List<AuditPackData> Audits = new List<AuditPackData>();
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
                if(Audits.Count > 0)
                {
                    Console.WriteLine("Kopiranje fajlova:");
                    foreach (var audit in Audits)
                    {
                        SaveOneAudit(Driver, audit);
                        Console.WriteLine(audit.InvNum);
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

            if (GLOBALS.CARD_HAVE)
            {
                string DriverPath = Path.Combine(Driver, GLOBALS.CARD_SERIAL_NUM);
                if (!Directory.Exists(DriverPath))
                {
                    return "";
                }
                StartAuditMaker createAuditFile = new StartAuditMaker();
                string startAudit = createAuditFile.StartAudit();
                if (startAudit.Length < 10)
                {
                    Console.WriteLine("Za " + GLOBALS.CARD_SERIAL_NUM + " arp file nije kreiran");
                    GLOBALS.ErrLog("Za " + GLOBALS.CARD_SERIAL_NUM + " arp file nije kreiran");
                }
                else
                {
                    var arpfile = Path.Combine(DriverPath, GLOBALS.CARD_SERIAL_NUM + ".arp");
                    StreamWriter sw = new StreamWriter(arpfile, false);
                    sw.WriteLine(startAudit);
                    sw.Close();
                    Console.WriteLine("Za " + GLOBALS.CARD_SERIAL_NUM + " arp file napravljen na " + arpfile);
                    GLOBALS.ErrLog("Za " + GLOBALS.CARD_SERIAL_NUM + " arp file napravljen na " + arpfile);
                    Console.WriteLine("Formiramo pack za ovaj audit...");
                    string serialSql = (GLOBALS.CARD_SERIAL_NUM ?? "").Replace("'", "''");
                    string queryAudits = "SELECT * FROM Invs WHERE [GUID] = '" + serialSql + "';";
                    sQ.ExecQuery(queryAudits);
                    if (sQ.RecordCount > 0)
                    {
                        string packIds = "";
                        for (int i = 0; i < sQ.DBDT.Rows.Count; i++)
                        {
                            if ((byte)sQ.DBDT.Rows[i]["INAUDIT"] == 1)
                            {
                                packIds = packIds + sQ.DBDT.Rows[i]["ID"]?.ToString() + ",";
                            }
                        }
                        string ExistPack = "SELECT * FROM Pack WHERE [GUID] = '" + serialSql + "';";
                        sQ.ExecQuery(ExistPack);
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
        private void AllAudit(string Driver)
        {
            SQLControl sQ = new SQLControl();
            string Sl = "SELECT * FROM Invs;";
            sQ.ExecQuery(Sl);
            if(sQ.RecordCount > 0)
            {
                Console.WriteLine("Isčitavanje svih računa u toku");
                List<AuditPackData> Audits = new List<AuditPackData>();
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
                if (Audits.Count > 0)
                {
                    Console.WriteLine("Kopiranje fajlova:");
                    foreach (var audit in Audits)
                    {
                        SaveOneAudit(Driver, audit);
                        Console.WriteLine(audit.InvNum);
                    }
                }
            }
        }
        private void SaveOneAudit(string Driver, AuditPackData Audit)
        {
            var dir = Path.Combine(Driver, Audit.Guid);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            var ff = Audit.InvNum + ".json";
            var fff = Path.Combine(dir, ff);
            if (!File.Exists(fff))
            {
                StreamWriter sw2 = new StreamWriter(fff);
                sw2.Write(Audit.AuditData);
                sw2.Close();
            }
        }
        private void FinishAudit()
        {
            Console.WriteLine("----------------------------------------------------------");
            Console.WriteLine("");
            Console.WriteLine("Izaberite particiju na kojoj se nalazi komand fajl!");
            Console.WriteLine("");
            string Driver = DriverList();
            if (Driver == "")
            {
                AuditCommand();
            }
            else
            {
                if (GLOBALS.CARD_HAVE)
                {
                    ExecComIf(Driver,true);
                }
                else
                {
                    Console.WriteLine("Bez kartice ne možete zatvoriti audit");
                }
            }
        }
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
            GLOBALS.NTP_DIFERENCE = new TimeSpan();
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
        private void ExecComIf(string Driver, bool Finish)
        {
            string path = Path.Combine(Driver, GLOBALS.CARD_SERIAL_NUM + ".commands");
            if(!File.Exists(path))
            {
                if (Finish)
                {
                    Console.WriteLine("Ne možemo da nađemo commands file na zadatoj particiji, molim vas proverite particiju, i karticu");
                    AuditCommand();
                }
            }
            else
            {
                StreamReader sr = new StreamReader(path);
                string comands = sr.ReadToEnd();
                sr.Close();
                List<TaxCoreCommand> Comands = JsonConvert.DeserializeObject<List<TaxCoreCommand>>(comands);
                List<TaxCoreCommandResult> results = new List<TaxCoreCommandResult>();
                TaxCoreCommandExecutor taxCoreCommandExecutor = new TaxCoreCommandExecutor();
                if(Comands.Count > 0)
                {
                    for(int i = 0;i < Comands.Count; i++)
                    {
                        TaxCoreCommandResult OneResult = taxCoreCommandExecutor.ExecCommand(Comands[i]);
                        results.Add(OneResult);
                    }
                }
                if(results.Count > 0)
                {
                    List<string> failResults = new List<string>();
                    bool succses = true;
                    foreach (var result in results)
                    {
                        if(!result.success)
                        {
                            succses = false;
                            failResults.Add(result.commandId);
                        }
                    }
                    if(succses)
                    {
                        var resultJson = JsonConvert.SerializeObject(results);
                        var resultPath = Path.Combine(Driver, GLOBALS.CARD_SERIAL_NUM + ".results");
                        StreamWriter sw = new StreamWriter(resultPath,false);
                        sw.WriteLine(resultJson);
                        sw.Close();
                        if (Finish)
                        {
                            Console.WriteLine("Lokalni audit završen, molim vas odnesite result file do Poreske Uprave");
                            GLOBALS.ErrLog("Lokalni audit završen");
                            string ShowResult = Path.Combine(Driver, GLOBALS.CARD_SERIAL_NUM);
                            ShowResult = Path.Combine(ShowResult, "Audit");
                            if(Directory.Exists(ShowResult))
                            {
                                var PackFiles = Directory.GetFiles(ShowResult);
                                if(PackFiles.Length > 0)
                                {
                                    foreach (string file in PackFiles)
                                    {
                                        File.Delete(file);
                                    }
                                }
                            }
                        }
                        else
                        {
                            Console.WriteLine("Komande su izvršene, rezultati su ispisani, vratite to ponovo u PU");
                        }
                    }
                    else
                    {
                        string ResultString = "";
                        if (failResults.Count > 0)
                        {
                            foreach (var resultId in failResults)
                            {
                                ResultString += resultId + " ";
                            }
                        }
                        var resultJson = JsonConvert.SerializeObject(results);
                        var resultPath = Path.Combine(Driver, GLOBALS.CARD_SERIAL_NUM + ".results");
                        StreamWriter sw = new StreamWriter(resultPath, false);
                        sw.WriteLine(resultJson);
                        sw.Close();
                        Console.WriteLine("Neke komande nisu uspešno izvršene,Id neuspešnih komandi: " + ResultString);
                        GLOBALS.ErrLog("Neke komande nisu uspešno izvršene,Id neuspešnih komandi: " + ResultString);
                    }
                }
            }
        }
        public void LogInit()
        {
            Console.WriteLine("------------------------------------------------------------------------");
            Console.WriteLine(" ");
            Console.WriteLine("  Kako želite da pročitate log file?");
            Console.WriteLine("  0 - Ispis na ekran");
            Console.WriteLine("  1 - Napraviti tekst fajl na izabranoj particiji");
            Console.WriteLine("  2 - Nazad");
            Console.WriteLine(" ");
            Console.WriteLine("------------------------------------------------------------------------");
            Console.WriteLine(" ");
            string ans = Console.ReadLine();
            LogChoice(ans);
        }
        private void LogChoice(string ans)
        {
            switch (ans)
            {
                case "0":
                    ConsolLog();
                    break;
                case "1":
                    CopyLog();
                    break;
                case "2":
                    Command = "";
                    break;
                default:
                    Console.WriteLine("Molim vas odaberite jednu od navedenih akcija");
                    LogInit();
                    break;
            }
        }
        private void ConsolLog()
        {
            string Dest = Environment.CurrentDirectory;
            Dest = Path.Combine(Dest, "ErrorLog.txt");
            if (File.Exists(Dest))
            {
                StreamReader sr = new StreamReader(Dest);
                string MsgLog = sr.ReadToEnd();
                sr.Close();
                Console.WriteLine(MsgLog);
            }
        }
        private void CopyLog()
        {
            Console.WriteLine("Birajte particiju");
            Console.WriteLine("");
            string Driver = DriverList();
            if(Driver == "")
            {
                LogInit();
            }
            else
            {
                var DestDir = Path.Combine(Driver, "LPFRLog");
                if(!Directory.Exists(DestDir))
                {
                    Directory.CreateDirectory(DestDir);
                }
                DestDir = Path.Combine(DestDir, "LPFRLog.txt");
                string Dest = Environment.CurrentDirectory;
                Dest = Path.Combine(Dest, "ErrorLog.txt");
                if (File.Exists(Dest))
                {
                    StreamReader sr = new StreamReader(Dest);
                    string MsgLog = sr.ReadToEnd();
                    sr.Close();
                    if(File.Exists(DestDir))
                    {
                        File.Delete(DestDir);
                    }
                    StreamWriter stream = new StreamWriter(DestDir);
                    stream.Write(MsgLog);
                    stream.Close();
                    Console.WriteLine("Log file je napravjen na " + Driver + "LPFRLog" + Path.DirectorySeparatorChar + "LPFRLog.txt");
                }
            }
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
        private bool LicensOk(string LicKey)
        {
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
            try
            {
                M = int.Parse(LicM);
            }
            catch (Exception ex)
            {
                return false;
            }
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
