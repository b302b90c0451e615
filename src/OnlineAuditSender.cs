/*
 * Starts an online audit for the current card. It reads which of the card's invoices are flagged
 * INAUDIT = 1, obtains a token, builds the proof-of-audit JSON with StartAuditMaker, and sends it
 * through TaxCoreApi. Only after the server accepts the proof are the collected invoice ids stored
 * in Pack, a tray notice and a log entry written, and IS_AUDIT_STARTED set. SqlText doubles single
 * quotes in every string value placed in the built queries.
 */
using Newtonsoft.Json;
using System;
using System.Windows.Forms;

namespace ZenvoZa
{
    public class OnlineAuditSender
    {
        TaxCoreApi Api = new TaxCoreApi();
        StartAuditMaker SAud = new StartAuditMaker();

        SQLControl Db = new SQLControl();

        public void StartAudit()
        {
            // Offline work sends nothing, also when a cached token spares RequestToken's probe.
            if (GLOBALS.WORK_OFFLINE) return;
            // The card serial number doubles as the GUID key in both the Invs and Pack tables.
            string Guid = GLOBALS.CARD_SERIAL_NUM;
            string q = "SELECT * FROM Invs WHERE [GUID] = '" + SqlText(Guid) + "';";
            Db.ExecQuery(q);
            // Nothing happens when the card has no rows in Invs. If it has rows but none are
            // flagged, the audit still goes ahead with an empty id list.
            if (Db.RecordCount > 0)
            {
                string Ids = "";
                for (int i = 0; i < Db.DBDT.Rows.Count; i++)
                {
                    // This unboxing cast only works if the INAUDIT column comes back as a byte;
                    // any other stored type throws InvalidCastException.
                    Byte aud = (Byte)Db.DBDT.Rows[i]["INAUDIT"];
                    if (aud == 1)
                    {
                        string id = Db.DBDT.Rows[i]["ID"]?.ToString();
                        // The ids are joined with a trailing comma, so ids 3 and 7 give "3,7,".
                        Ids += id + ",";
                    }
                }
                //genereate tokent
                if (Api.RequestToken())
                {
                    //Audit bloka
                    string proofJson = SAud.StartAudit();
                    if (!String.IsNullOrEmpty(proofJson))
                    {
                        // Proof JSON of 100 characters or fewer is ignored, so nothing is sent and
                        // the flags stay unchanged.
                        if (proofJson.Length > 100)
                        {
                            TaxCoreProofAudit taxCoreProofAudit = JsonConvert.DeserializeObject<TaxCoreProofAudit>(proofJson);
                            if (Api.ProofOfAudit(taxCoreProofAudit))
                            {
                                SaveAuditPack(Ids, Guid);
                                string info = "Online audit je započet.";
                                TrayNotifier.ShowNotification("Online audit report", info, ToolTipIcon.Info, 3000);
                                Console.WriteLine(info);
                                GLOBALS.ErrLog(info);
                                GLOBALS.IS_AUDIT_STARTED = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps a single Pack row per GUID: it updates the row when one exists and inserts one
        /// otherwise. A failure is only written to the console, so the caller still reports the
        /// audit as started.
        /// </summary>
        private void SaveAuditPack(string InvIds, string Guid)
        {
            string q = "SELECT * FROM Pack WHERE [GUID] = '" + SqlText(Guid) + "';";
            Db.ExecQuery(q);
            if (Db.RecordCount > 0)
            {
                //Update
                q = "UPDATE Pack SET INVIDS = '" + SqlText(InvIds) + "' WHERE [GUID] = '" + SqlText(Guid) + "';";
                Db.ExecQuery(q);
                if (Db.Exception != "")
                {
                    Console.WriteLine("Cant Update pack " + Guid);
                }
            }
            else
            {
                //Insert
                q = "INSERT INTO Pack ([GUID], INVIDS) VALUES ('" + SqlText(Guid) + "', '" + SqlText(InvIds) + "');";
                Db.ExecQuery(q);
                if (Db.Exception != "")
                {
                    Console.WriteLine("Cant insert pack " + Guid);
                }
            }
        }

        private static string SqlText(string value)
        {
            // A null value gives null. Otherwise each single quote is doubled, so "a'b" becomes
            // "a''b" inside the quoted SQL literal.
            return value?.Replace("'", "''");
        }
    }
}
