/*
 * Resends audit packages whose first send failed. When the internet check passes and a token is
 * obtained, it loads every Invs row still marked INAUDIT = 0 and copies the columns into
 * InvoiceData. Each row tagged with the current environment is then passed to SendInv. A failed
 * token request switches to offline mode and alerts through the error log, console and tray. With
 * no internet at all, it returns without doing anything.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace ZenvoZa
{
    public partial class InvoiceChecker
    {
        /// <summary>
        /// One Invs row. A NULL column leaves its property at the default, 0 or null.
        /// </summary>
        private class InvoiceData
        {
            public int Id { get; set; }
            public string AuditContent { get; set; }
            public string RacNum { get; set; }
            public string Env { get; set; }
        }
        private TaxCoreApi Api = new TaxCoreApi();
        private SQLControl Db = new SQLControl();

        public void CheckAndSend()
        {
            if (NetworkStateMonitor.CheckInternet())
            {
                if (Api.RequestToken())
                {  
                    // These are the rows PutAuditInDataBase stored with INAUDIT 0 after the first
                    // send failed.
                    string query = "SELECT * FROM Invs WHERE INAUDIT = 0;";
                    Db.ExecQuery(query);

                    if (Db.RecordCount > 0)
                    {
                        List<InvoiceData> Invoices = new List<InvoiceData>();

                        for (int i = 0; i < Db.DBDT.Rows.Count; i++)
                        {
                            DataRow Dr = Db.DBDT.Rows[i];
                            InvoiceData InvData = new InvoiceData();
                            if (Dr["ID"] != DBNull.Value)
                            {
                                InvData.Id = Convert.ToInt32(Dr["ID"]);
                            }
                            if (Dr["AUDIT"] != DBNull.Value)
                            {
                                string Cont = Convert.ToString(Dr["AUDIT"]);
                                InvData.AuditContent = Cont;
                            }

                            if (Dr["INVNUM"] != DBNull.Value)
                            {
                                string RacNum = Convert.ToString(Dr["INVNUM"]);
                                InvData.RacNum = RacNum;
                            }

                            if (Dr["ENV"] != DBNull.Value)
                            {
                                string Env = Convert.ToString(Dr["ENV"]);
                                InvData.Env = Env;
                            }
                            Invoices.Add(InvData);
                        }

                        if (Invoices.Count > 0)
                        {
                            // ENV is stored as ENV_ID.ToString(), so text comparison matches. Rows
                            // with a NULL ENV, or from another environment, are left in the table
                            // untouched.
                            string environment = Convert.ToString(GLOBALS.ENV_ID);
                            foreach (var Invoice in Invoices)
                            {
                                if (Invoice.Env == environment)
                                {
                                    // The first attempt in SaveInvoiceForAudit passes false and no
                                    // row id. This retry passes true and the row id.
                                    SendInv(Invoice.AuditContent, true, Invoice.RacNum, Invoice.Id);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Set only when the token request fails; a failed internet check leaves this
                    // flag as it was.
                    GLOBALS.WORK_OFFLINE = true;
                    string ErrStr = "Detektovana greška internet konekcije. Prelazak u offline režim.";
                    GLOBALS.ErrLog(ErrStr);
                    ConsoleManager.WarningMessage(ErrStr);
                    TrayNotifier.ShowWarning("Greška u konekciji", ErrStr, true, 8000);
                    Program.ShowConsole();
                }

            }
        }
    }
}
