/*
 * Runs a single command received from the server and reports the outcome in a result record
 * stamped with NTP-corrected UTC time. ExecCommand branches on the command type. The configuration
 * commands write their payload into one column of the Card row for the current card serial, and
 * then copy the value into GLOBALS. The two forwarding commands decode the base64 payload to hex
 * and send it to the secure element with RunScript. When the element answers 9000, they delete the
 * invoices listed in the stored pack and clear the SE_BLOCKED and IS_AUDIT_STARTED flags. Start
 * and finish are written both to the console and to the error log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;
using System.Numerics;
using System.Text.RegularExpressions;

using System.Xml.Linq;
using System.Xml.XPath;

 


namespace ZenvoZa
{
    public class TaxCoreCommandExecutor
    {
        /// <summary>
        /// A failed database write or an unknown command type does not throw. It gives success
        /// false, with commandId and dateAndTime still filled in. A payload that is not valid
        /// base64 on the forwarding branches does throw, from Convert.FromBase64String.
        /// </summary>
        public TaxCoreCommandResult ExecCommand(TaxCoreCommand Command)
        {
            TaxCoreCommandResult CommandResult = new TaxCoreCommandResult();
            CommandResult.commandId = Command.commandId;
            // NTP_DIFFERENCE corrects the local clock. UtcNow has Kind Utc, so the "O" round-trip
            // format yields ISO 8601 text ending in Z.
            DateTime CurrentTime = DateTime.UtcNow + GLOBALS.NTP_DIFFERENCE;
            CommandResult.dateAndTime = CurrentTime.ToString("O");
            ApduCommands SE = new ApduCommands();
            // The audit-forwarding command skips this console line and prints it only on success.
            // A 6306 or 6A80 answer therefore leaves nothing on the console.
            if (Command.type != CommandsType.ForwardProofOfAudit)
                ConsoleManager.WriteLine($"Command {Command.commandId} start");
            GLOBALS.ErrLog($"Command {Command.commandId} start");

            switch (Command.type)
            {
                case CommandsType.SetTaxRates:
                    if (SetTax(Command.payload))
                    {
                        ConsoleManager.WriteLine($"Command {Command.commandId} finished. Status: Success");
                        GLOBALS.ErrLog($"Command {Command.commandId} finished. Status: Success");
                        CommandResult.success = true;
                    }
                    else
                    {
                        ConsoleManager.WriteLine($"Command {Command.commandId} finished. Status: Fail");
                        GLOBALS.ErrLog($"Command {Command.commandId} finished. Status: Fail");
                        CommandResult.success = false;
                    }
                    break;
                case CommandsType.SetTimeServerUrl:
                    if (SetNTPServer(Command.payload))
                    {
                        ConsoleManager.WriteLine($"Command {Command.commandId} finished. Status: Success");
                        GLOBALS.ErrLog($"Command {Command.commandId} finished. Status: Success");
                        CommandResult.success = true;
                    }
                    else
                    {
                        ConsoleManager.WriteLine($"Command {Command.commandId} finished. Status: Fail");
                        GLOBALS.ErrLog($"Command {Command.commandId} finished. Status: Fail");
                        CommandResult.success = false;
                    }
                    break;
                case CommandsType.SetVerificationURL:
                    if (SetVerifyUrl(Command.payload))
                    {
                        ConsoleManager.WriteLine($"Command {Command.commandId} finished. Status: Success");
                        GLOBALS.ErrLog($"Command {Command.commandId} finished. Status: Success");
                        CommandResult.success = true;
                    }
                    else
                    {
                        ConsoleManager.WriteLine($"Command {Command.commandId} finished. Status: Fail");
                        GLOBALS.ErrLog($"Command {Command.commandId} finished. Status: Fail");
                        CommandResult.success = false;
                    }
                    break;
                case CommandsType.ForwardProofOfAudit:

                    // The secure element script takes hex text, so the decoded payload is appended
                    // after the fixed command header.
                    string AuditPack = ConvBase64ToHex(Command.payload);
                    string AuditCommand = "88200400000100";
                    string APDU = AuditCommand + AuditPack;
                    // RunScript gets 300 as its second argument. The text it returns is compared
                    // below against exact status strings, so case and spacing must match.
                    string RespApdu = SE.RunScript(APDU, 300);
                    // Only 9000 is success. The invoices named in the stored pack are deleted, and
                    // both GLOBALS flags are cleared.
                    if (RespApdu == "9000")
                    {
                        ConsoleManager.WriteLine($"Command {Command.commandId} start");
                        DeleteAuditPack();
                        ConsoleManager.WriteLine($"Command {Command.commandId} finished. Status: Success");
                        GLOBALS.ErrLog($"Command {Command.commandId} finished. Status: Success");
                        CommandResult.success = true;
                        GLOBALS.SE_BLOCKED = false;
                        GLOBALS.IS_AUDIT_STARTED = false;
                    }
                    else if (RespApdu == "6306")
                    {
                        GLOBALS.ErrLog($"Command {Command.commandId} finished. Audit was never started, ignoring...");
                        CommandResult.success = false;
                    }
                    else if (RespApdu == "6A80")
                    {
                        GLOBALS.ErrLog($"Command {Command.commandId} finished. Audit already started, ignoring...");
                        CommandResult.success = false;
                    }
                    else
                    {
                        ConsoleManager.WriteLine($"Command {Command.commandId} finished. Status: Fail");
                        GLOBALS.ErrLog($"Command {Command.commandId} finished. Status: Fail");
                        CommandResult.success = false;
                    }
                    break;
                case CommandsType.SetTaxCoreConfiguration:
                    if (SetEnv(Command.payload))
                    {
                        ConsoleManager.WriteLine($"Command {Command.commandId} finished. Status: Success");
                        GLOBALS.ErrLog($"Command {Command.commandId} finished. Status: Success");
                        CommandResult.success = true;
                    }
                    else
                    {
                        ConsoleManager.WriteLine($"Command {Command.commandId} finished. Status: Fail");
                        GLOBALS.ErrLog($"Command {Command.commandId} finished. Status: Fail");
                        CommandResult.success = false;
                    }
                    break;
                case CommandsType.ForwardSecureElementDirective:
                    string Directive = ConvBase64ToHex(Command.payload);
                    string directiveCommand = "88400400000200";
                    // The directive is placed between the fixed header and a trailing 0000.
                    string directiveAPDU = directiveCommand + Directive + "0000";
                    string directiveRespApdu = SE.RunScript(directiveAPDU, 300);
                    // An accepted directive has the same side effects as an accepted audit: stored
                    // invoices are deleted and the flags are cleared.
                    if (directiveRespApdu == "9000")
                    {
                        ConsoleManager.WriteLine($"Command {Command.commandId} finished. Status: Success");
                        GLOBALS.ErrLog($"Command {Command.commandId} finished. Status: Success");
                        DeleteAuditPack();
                        CommandResult.success = true;
                        GLOBALS.SE_BLOCKED = false;
                        GLOBALS.IS_AUDIT_STARTED = false;
                    }
                    else
                    {
                        ConsoleManager.WriteLine($"Command {Command.commandId} finished. Status: Fail");
                        GLOBALS.ErrLog($"Command {Command.commandId} finished. Status: Fail");
                        CommandResult.success = false;
                    }
                    break;
                // Unrecognised types report failure and log no finish message.
                default:
                    CommandResult.success = false;
                    break;

            }

            return CommandResult;
        }
        /// <summary>
        /// The database write comes first. If it fails, SetTaxToGlobal is not called and the
        /// in-memory rates stay as they were. state never changes, so the result depends only on
        /// the write.
        /// </summary>
        private bool SetTax(string Tax)
        {
            bool state = true;
            if (!PutInDatabase("TaxRates", Tax))
            {
                return false;
            }


            BootFunctions boot = new BootFunctions();
            boot.SetTaxToGlobal(Tax);

            return state;
        }
        private bool SetNTPServer(string NtpUrl)
        {
            bool state = true;

            // GLOBALS.NTP_SERVER changes only after the Card row has been updated, so a failed
            // write leaves both the old value and the database unchanged.
            if (!PutInDatabase("NTPServer", NtpUrl))
            {
                return false;
            }

            GLOBALS.NTP_SERVER = NtpUrl;
            return state;
        }
        private bool SetVerifyUrl(string VUrl)
        {

            // Same order as the NTP setting: database first, then GLOBALS.VERIFY_URL.
            if (!PutInDatabase("VerifyUrl", VUrl))
            {
                return false;
            }
            GLOBALS.VERIFY_URL = VUrl;
            return true;
        }
        /// <summary>
        /// Regex.Unescape turns escaped text such as \" back into " before the JSON is stored and
        /// parsed. The whole JSON is saved before the taxCoreApi endpoint is written. If the second
        /// write fails, the first one stays and GLOBALS is left unchanged. Text that is not valid
        /// JSON is still stored, and then DeserializeObject throws.
        /// </summary>
        private bool SetEnv(string Env)
        {
            Env = Regex.Unescape(Env);
            bool state = true;

            if (!PutInDatabase("Environment", Env))
            {
                return false;
            }


            TaxCoreEnvironment environment = Newtonsoft.Json.JsonConvert.DeserializeObject<TaxCoreEnvironment>(Env);

            if (!PutInDatabase("TaxCoreApi", environment.endpoints.taxCoreApi))
            {
                return false;
            }

            GLOBALS.TAX_CORE_API = environment.endpoints.taxCoreApi;
            GLOBALS.ENV_NAME = environment.environmentName;


            return state;
        }
        /// <summary>
        /// Updates one column of the Card row whose CardSerial equals GLOBALS.CARD_SERIAL_NUM. When
        /// no such row exists it returns false and writes nothing, so a setting can only be saved
        /// once that card row is present. ColumnName goes into the SQL text unchanged; callers pass
        /// fixed column names.
        /// </summary>
        private bool PutInDatabase(string ColumnName, string Value)
        {
            SQLControl Database = new SQLControl();
            Database.ExecQuery("SELECT * FROM Card WHERE CardSerial = '" + GLOBALS.CARD_SERIAL_NUM + "';");

            if (Database.RecordCount > 0)
            {
                string Query = $"";
                Query += "UPDATE Card SET ";
                Query += ColumnName + " = ";
                // Single quotes are doubled, so a'b is sent as 'a''b' and stored as a'b. A null
                // value yields '', an empty string.
                Query += "'" + Value?.Replace("'", "''") + "' ";
                Query += "WHERE CardSerial = '" + GLOBALS.CARD_SERIAL_NUM + "';";

                Database.ExecQuery(Query);
                // Success is judged only by HasException. The number of updated rows is not
                // checked.
                if (!Database.HasException())
                    return true;
                else
                {
                    ConsoleManager.WriteLine(Database.Exception);
                    return false;
                }

            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Each byte becomes exactly two uppercase hex digits, with a leading zero below 16. For
        /// example, "/w8=" decodes to bytes 255 and 15, which gives "FF0F". Empty input gives an
        /// empty string.
        /// </summary>
        private string ConvBase64ToHex(string Encoded)
        {

            byte[] bytes = Convert.FromBase64String(Encoded);

            string data = "";

            string hexPair;
            foreach (byte b in bytes)
            {
                hexPair = b.ToString("X");
                if (hexPair.Length == 1)
                    hexPair = "0" + hexPair;
                data += hexPair;
            }
            return data;
        }
        /// <summary>
        /// Reads the first Pack row whose GUID equals the card serial. It takes the comma-separated
        /// IDs in its INVIDS column and deletes each matching row from Invs. With no Pack row,
        /// nothing is deleted.
        /// </summary>
        private void DeleteAuditPack()
        {
            SQLControl Database = new SQLControl();
            string sql_auditpack = $"SELECT * FROM Pack WHERE [GUID] = '{GLOBALS.CARD_SERIAL_NUM}';";
            Database.ExecQuery(sql_auditpack);

            if (Database.RecordCount > 0)
            {
                List<int> ListOfIDs = new List<int>();
                string AllIDs = Convert.ToString(Database.DBDT.Rows[0]["INVIDS"]);
                string[] IDs = AllIDs.Split(',');

                if (IDs.Length > 0)
                {
                    // The loop stops before the last piece. A trailing comma makes that piece
                    // empty: "4,7," splits into 4, 7 and "", which gives IDs 4 and 7.
                    for (int i = 0; i < IDs.Length - 1; i++)
                    {
                        // Pieces that are not integers are skipped without logging.
                        try
                        {
                            int a = int.Parse(IDs[i]);
                            ListOfIDs.Add(a);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }

                if (ListOfIDs.Count() > 0)
                {
                    foreach (int id in ListOfIDs)
                    {
                        string sql_deleteInv = string.Format("DELETE FROM Invs WHERE ID = {0};", id);
                        Database.ExecQuery(sql_deleteInv);
                        // A failed delete is logged and the loop moves on to the next ID. The Pack
                        // row itself is not removed here.
                        if (Database.Exception != "")
                        {
                            ConsoleManager.WriteLine("Brisanje računa nije uspešan");
                            GLOBALS.ErrLog("Brisanje računa nije uspešan");
                        }
                    }
                }

            }


        }
    }
    /// <summary>
    /// Returned by ExecCommand: the echoed command id, the outcome, and the ISO 8601 time taken
    /// when the command began.
    /// </summary>
    public class TaxCoreCommandResult
    {
        public string commandId { get; set; }
        public bool success { get; set; }
        public string dateAndTime { get; set; }
    }

    /// <summary>
    /// Pairs an audit request payload with two unsigned 64-bit counts, sum and limit.
    /// </summary>
    public class TaxCoreProofAudit
    {

        public string auditRequestPayload { get; set; }
        public ulong sum { get; set; }
        public ulong limit { get; set; }
    }
}
