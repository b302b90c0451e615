using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace ZenvoZa
{
    /// <summary>
    /// Sends stored audit packages that are not yet delivered, and sends new ones. A row counts as
    /// delivered once INAUDIT is 1.
    /// </summary>
    public class InvoiceChecker
    {
        private class InvoiceData
        {
            public int Id { get; set; }
            public string AuditContent { get; set; }
            public string RacNum { get; set; }
            public string Env { get; set; }
        }
        private TaxCoreApi Api = new TaxCoreApi();
        private SQLControl Db = new SQLControl();

        /// <summary>
        /// Does nothing without internet. A failed token request switches the process to offline
        /// work, and after that every SendInv returns false until WORK_OFFLINE is cleared.
        /// </summary>
        public void CheckAndSend()
        {
            if (NetworkStateMonitor.CheckInternet())
            {
                if (Api.RequestToken())
                {  
                    // Rows from every environment are read; only those whose ENV equals the
                    // current ENV_ID are sent below.
                    string query = "SELECT * FROM Invs WHERE INAUDIT = 0;";
                    Db.ExecQuery(query);

                    if (Db.RecordCount > 0)
                    {
                        List<InvoiceData> Invoices = new List<InvoiceData>();

                        for (int i = 0; i < Db.DBDT.Rows.Count; i++)
                        {
                            DataRow Dr = Db.DBDT.Rows[i];
                            InvoiceData Temp = new InvoiceData();
                            // A NULL column leaves the default: Id 0, strings null.
                            if (Dr["ID"] != DBNull.Value)
                            {
                                Temp.Id = Convert.ToInt32(Dr["ID"]);
                            }
                            if (Dr["AUDIT"] != DBNull.Value)
                            {
                                string Cont = Convert.ToString(Dr["AUDIT"]);
                                Temp.AuditContent = Cont;
                            }

                            if (Dr["INVNUM"] != DBNull.Value)
                            {
                                string RacNum = Convert.ToString(Dr["INVNUM"]);
                                Temp.RacNum = RacNum;
                            }

                            if (Dr["ENV"] != DBNull.Value)
                            {
                                string Env = Convert.ToString(Dr["ENV"]);
                                Temp.Env = Env;
                            }
                            Invoices.Add(Temp);
                        }

                        if (Invoices.Count > 0)
                        {
                            string enviroment = Convert.ToString(GLOBALS.ENV_ID);
                            foreach (var Invoice in Invoices)
                            {
                                // ENV is compared as text with the decimal string of ENV_ID, so 2
                                // matches "2" but not "02".
                                if (Invoice.Env == enviroment)
                                {
                                    // Rows are sent one at a time in table order; a failure on one
                                    // row does not stop the rest.
                                    SendInv(Invoice.AuditContent, true, Invoice.RacNum, Invoice.Id);
                                }
                            }
                        }
                    }
                }
                else
                {
                    GLOBALS.WORK_OFFLINE = true;
                    string ErrStr = "Detektovana greška internet konekcije. Prelazak u offline režim.";
                    GLOBALS.ErrLog(ErrStr);
                    ConsoleManager.WarningMessage(ErrStr);
                    TrayNotifier.ShowWarning("Greška u konekciji", ErrStr, true, 8000);
                    Program.ShowConsole();
                }

            }
        }
        /// <summary>
        /// Returns false when offline, without a token, on a status other than 4, or on any
        /// exception. RacId -1 means the package has no stored row yet.
        /// </summary>
        public bool SendInv(string Cont, bool FromChecker, string RacNum, int RacId = -1)
        {
            if (GLOBALS.WORK_OFFLINE)
            {
                string bsgeri = RacNum + " nije poslat, result code: 0 (OFFLINE WORK)";
                ConsoleManager.WriteLine(bsgeri);
               GLOBALS.ErrLog(bsgeri);
               return false;
            }
            if (Api.RequestToken())
            {
                TaxCoreAuditDataStatus AuditRet = new TaxCoreAuditDataStatus { commands = new List<TaxCoreCommand>() };
                try
                {
                    TaxCoreAuditPack auditPack = Newtonsoft.Json.JsonConvert.DeserializeObject<TaxCoreAuditPack>(Cont);
                    AuditRet = Api.SendAudit(auditPack); if (AuditRet != null)
                    {
                        ConsoleManager.WriteLine(RacNum + " poslat, result code: " + AuditRet.status.ToString());
                        GLOBALS.ErrLog(RacNum + " poslat, result code: " + AuditRet.status.ToString());
                        // Status 4 is the only status treated as accepted.
                        if (AuditRet.status == 4)
                        {
                            // Only resends from the checker update their row. A direct send has no
                            // row yet, so its caller stores the package with INAUDIT set from the
                            // return value.
                            if (FromChecker)
                            {
                                if (RacId != -1)
                                {
                                    string query = $"UPDATE Invs SET INAUDIT = 1 WHERE ID = {RacId};";
                                    Db.ExecQuery(query);
                                }
                               
                            }

                           
                            TrayNotifier.ShowNotification("Uspešno slanje", "Račun " + RacNum + " uspešno poslat.", ToolTipIcon.Info, 3000);
                            // Commands returned with the status are passed on as JSON to
                            // NotifyOnlineControl.
                            if (AuditRet.commands.Count > 0)
                            {
                                string LcomStr = Newtonsoft.Json.JsonConvert.SerializeObject(AuditRet.commands);
                                NotifyOnlineControl Notify = new NotifyOnlineControl();
                                Notify.ExecAnsCom(LcomStr);
                            }

                        }
                        else
                        {
                            TrayNotifier.ShowError("Greška računa", "Greška u vezi računa " + RacNum + ".", 10000);
                            TrayNotifier.SetStatus(TrayStatus.Normal);
                           return false;
                        }
                    }
                    return true;
                }
                catch (Exception)
                {                  
                    TrayNotifier.ShowError("Neuspešno slanje", "Račun " + RacNum + " nije poslat.", 10000);
                    TrayNotifier.SetStatus(TrayStatus.Normal);
                    return false;
                }
            }
            else
                return false;
        }
    }
}
