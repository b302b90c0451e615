using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace ZenvoZa
{
    /// <summary>
    /// Resends stored audit packages that the tax service has not yet confirmed.
    /// </summary>
    public class InvoiceChecker
    {
        private class InvoiceData
        {
            public int Id { get; set; }

            public string AuditContent { get; set; }

            public string RacNum { get; set; }

            public string Env{get;set;}
        }

        TaxCoreApi Api = new TaxCoreApi();
        SQLControl Db = new SQLControl();
       
        public void CheckAndSend()
        {
            Ping Png = new Ping();
            
            // Checks connectivity with a 2-second ping to a public DNS address; if the reply
            // fails, nothing is sent.
            IPAddress adr = IPAddress.Parse("8.8.8.8");

            PingReply pr = Png.Send(adr, 2000);

            if(pr.Status == IPStatus.Success)
            {
               if(Api.RequestToken())
                {
                    // INAUDIT = 0 marks rows not yet accepted.
                    string cmd = "SELECT * FROM Invs WHERE INAUDIT = 0;";

                    Db.ExecQuery(cmd);

                    if(Db.RecordCount > 0)
                    {
                        List<InvoiceData> prepareAudit = new List<InvoiceData>();
                        
                        for(int i = 0; i < Db.RecordCount; i++)
                        {
                            InvoiceData dt = new InvoiceData();

                            if (Db.DBDT.Rows[i]["ID"] != DBNull.Value)
                            {
                                dt.Id = (int)Db.DBDT.Rows[i]["ID"];
                            }

                            if(Db.DBDT.Rows[i]["AUDIT"] != DBNull.Value)
                            {
                                dt.AuditContent = (string)Db.DBDT.Rows[i]["AUDIT"];
                            }

                            if (Db.DBDT.Rows[i]["INVNUM"] != DBNull.Value)
                            {
                                dt.RacNum = (string)Db.DBDT.Rows[i]["INVNUM"];
                            }

                            if (Db.DBDT.Rows[i]["ENV"] != DBNull.Value)
                            {
                                dt.Env = (string)Db.DBDT.Rows[i]["ENV"];
                            }

                            prepareAudit.Add(dt);
                        }
                        
                        if(prepareAudit.Count>0)
                        {
                            foreach( InvoiceData i in prepareAudit)
                            {
                                var envID = GLOBALS.ENV_ID.ToString();
                                // Only rows saved under the current environment ID are sent, so
                                // packages from another environment stay queued.
                                if(i.Env == envID)
                                {
                                    SendInv(i.AuditContent, true, i.RacNum, i.Id);
                                }
                            }
                        }
                    }

                       
                }

            }



        }

        /// <summary>
        /// Returns true when sending succeeds, and also when SendAudit returns null; it is false
        /// offline, on token failure, on a non-4 status or on an exception.
        /// </summary>
        public bool SendInv(string Cont, bool FromChecker, string RacNum, int RacId = -1)
        {
            if(GLOBALS.WORK_OFFLINE)
            {
                string s = RacNum + " nije poslat, result code: 0 (OFFLINE WORK)";
                Console.WriteLine(s);
                GLOBALS.ErrLog(s);
                return false;
            }


            if (Api.RequestToken())
            {
                TaxCoreAuditDataStatus tcp = new TaxCoreAuditDataStatus();
                tcp.commands = new List<TaxCoreCommand>();

                try
                {
                    TaxCoreAuditPack tcap = JsonConvert.DeserializeObject<TaxCoreAuditPack>(Cont);

                    tcp = Api.SendAudit(tcap);
                    if (tcp != null)
                    {
                        Console.WriteLine(RacNum + " poslat, result code: " + tcp.status.ToString());
                        GLOBALS.ErrLog(RacNum + " poslat, result code: " + tcp.status.ToString());
                        // Status 4 is treated as accepted; only then is the row marked as sent,
                        // and only for retries with a real ID.
                        if (tcp.status == 4)
                        {
                            if (FromChecker)
                            {
                                if (RacId != -1)
                                {
                                    var cmd = string.Format("UPDATE Invs SET INAUDIT = 1 WHERE ID = {0};", RacId);
                                    Db.ExecQuery(cmd);
                                }
                            }

                            TrayNotifier.ShowNotification("Uspešno slanje", "Račun " + RacNum + " uspešno poslat.", ToolTipIcon.Info, 3000);

                            // Commands returned by the server are run only after an accepted send.
                            if (tcp.commands.Count > 0)
                            {
                                string cmdString = JsonConvert.SerializeObject(tcp.commands);
                                NotifyOnlainControl noc = new NotifyOnlainControl();
                                noc.ExecAnsCom(cmdString);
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
            {
                return false;
            }

        }
    }
}
