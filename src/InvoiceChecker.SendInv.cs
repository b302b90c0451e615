/*
 * Sends one stored audit package to the tax service and reports the outcome through the console,
 * error log and tray. SendInv returns false immediately when working offline or when
 * Api.RequestToken fails. Otherwise it deserializes Cont into a TaxCoreAuditPack and hands it to
 * Api.SendAudit. Status 4 counts as success; any other returned status shows an error, resets the
 * tray and returns false.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace ZenvoZa
{
    public partial class InvoiceChecker
    {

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
                        if (tcp.status == 4)
                        {
                            if (FromChecker)
                            {
                                // RacId keeps its default of -1 when no database row should be
                                // flagged; the value is formatted into the SQL as an int.
                                if (RacId != -1)
                                {
                                    var cmd = string.Format("UPDATE Invs SET INAUDIT = 1 WHERE ID = {0};", RacId);
                                    Db.ExecQuery(cmd);
                                }
                            }

                            TrayNotifier.ShowNotification("Uspešno slanje", "Račun " + RacNum + " uspešno poslat.", ToolTipIcon.Info, 3000);

                            // Commands returned with a successful status are passed on as a JSON
                            // array to NotifyOnlainControl.ExecAnsCom.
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
                    // This handler catches exceptions from deserialization, the send, the database
                    // update and command handling. A failure after the success notification
                    // therefore still returns false.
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
