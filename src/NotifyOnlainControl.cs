/*
 * Sends the device's online notification through TaxCoreApi and handles the command results.
 * Notify does nothing when working offline, when PIN_OK is false, or when no token can be
 * obtained. Otherwise it first resends the results stored in a per-card pending folder, deleting
 * each file whose delivery succeeds, and then asks NotifyOnline for new commands. ExecAnsCom runs
 * those commands in order, reports each result right away, and writes every result that was not
 * delivered into that same folder, so a later Notify call retries it.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace ZenvoZa
{
    public class NotifyOnlainControl
    {
        TaxCoreApi Api = new TaxCoreApi();
        public void Notify()
        {
            //Proveri da li je online
            if (GLOBALS.WORK_OFFLINE)
            {
                return;
            }
            //Proveri da li je pin ok
            if (GLOBALS.PIN_OK)
            {
                //Generisi token
                if (Api.RequestToken())
                {
                    //Prvo ispucaj zaostale
                    string path = Directory.GetCurrentDirectory();
                    // The pending folder is named card serial + "PendingResults" under the current
                    // directory, the same path that ExecAnsCom writes to.
                    string file = Path.Combine(path, GLOBALS.CARD_SERIAL_NUM + "PendingResults");
                    if (Directory.Exists(file))
                    {
                        string[] PendingFiles = Directory.GetFiles(file);
                        if (PendingFiles.Length > 0)
                        {
                            foreach (string f in PendingFiles)
                            {
                                //Load object from json string
                                StreamReader sr = new StreamReader(f);
                                string cmd = sr.ReadToEnd();
                                sr.Close();
                                // A pending file with invalid JSON makes JsonConvert throw, and
                                // Notify does not catch that exception.
                                TaxCoreCommandResult ansRet = JsonConvert.DeserializeObject<TaxCoreCommandResult>(cmd);
                                // A file is deleted only after NotifyCommand returns true.
                                // Undelivered files stay in place for the next call.
                                if (Api.NotifyCommand(ansRet))
                                {
                                    File.Delete(f);
                                }
                            }
                        }
                    }

                    //Na kraju proveri da li ima komandi sa servera za izvrsavanje
                    string Commands = Api.NotifyOnline();
                    // Commands from the server are handled only after the old pending results have
                    // been sent, so an older result is tried before a newer one is produced.
                    if (!string.IsNullOrEmpty(Commands))
                    {
                        ExecAnsCom(Commands);
                    }
                }
            }
        }

        public void ExecAnsCom(string Coms)
        {
            // Everything here runs inside a catch-all. A parse error, a null list or a file error
            // is swallowed silently, and any results not yet written are not kept.
            try
            {
                //Load object from json string
                List<TaxCoreCommand> taxCoreCommands = JsonConvert.DeserializeObject<List<TaxCoreCommand>>(Coms);

                int CountOfComs = taxCoreCommands.Count;
                
                //Execute_Commands
                List<TaxCoreCommandResult> ExecOutPut = new List<TaxCoreCommandResult>();
                List<TaxCoreCommandResult> NotDelivered = new List<TaxCoreCommandResult>();
                TaxCoreCommandExecutor taxCoreCommandExecutor = new TaxCoreCommandExecutor();
                if (taxCoreCommands.Count > 0)
                {
                    // Each command is executed and then reported at once. A false return and an
                    // exception from NotifyCommand both add the result to NotDelivered.
                    for (int i = 0; i < taxCoreCommands.Count; i++)
                    {
                        TaxCoreCommandResult ComRet = taxCoreCommandExecutor.ExecCommand(taxCoreCommands[i]);
                        ExecOutPut.Add(ComRet);
                        try
                        {
                            //NotifyCommand
                            if (!Api.NotifyCommand(ComRet))
                            {
                                NotDelivered.Add(ComRet);
                            }
                        }
                        catch (System.Exception)
                        {                            
                            NotDelivered.Add(ComRet);
                        }
                    }
                }

                //Save results in catalog named by serial numer of card
                //JSON format for acess
                if (NotDelivered.Count > 0)
                {
                    string path = Directory.GetCurrentDirectory();
                    string file = Path.Combine(path, GLOBALS.CARD_SERIAL_NUM + "PendingResults");
                    if (!Directory.Exists(file))
                    {                        
                        Directory.CreateDirectory(file);
                    }
                    //1 json per resault
                    foreach (var taxCoreCommandResult in NotDelivered)
                    {
                        // Each file is named after the command id, so a later undelivered result
                        // for the same id overwrites the earlier file.
                        string FileName = taxCoreCommandResult.commandId + ".json";
                        string filePath = Path.Combine(file, FileName);
                        string ans = JsonConvert.SerializeObject(taxCoreCommandResult);
                        StreamWriter sw = new StreamWriter(filePath, false);
                        sw.WriteLine(ans);
                        sw.Close();
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }
    }
}
