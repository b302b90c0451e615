/*
 * Synchronizes with the tax service while online. Notify gets a token and then resends command
 * results saved earlier in a per-card PendingResults folder, deleting each file once it is
 * delivered. It then asks for new commands. ExecAnsCom runs each received command and reports each
 * result at once. Any result it could not report is written into that folder, so a later Notify
 * resends it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ZenvoZa
{
    public class NotifyOnlineControl

    {
        /// <summary>
        /// One client serves both methods; Notify calls NotifyCommand and NotifyOnline only after
        /// RequestToken succeeds.
        /// </summary>
        TaxCoreApi Api = new TaxCoreApi();


        public void Notify()
        {
            // Offline, or before the PIN check has passed, nothing is sent, not even a token
            // request.
            if (GLOBALS.WORK_OFFLINE)
                return;
            if (GLOBALS.PIN_OK)
                if (Api.RequestToken())
                {

                    string currentDir = System.Environment.CurrentDirectory;
                    // Joins the card serial with "PendingResults", giving each card its own
                    // backlog; ExecAnsCom builds the same path.
                    string dirPath = System.IO.Path.Combine(currentDir, GLOBALS.CARD_SERIAL_NUM+"PendingResults");
                    
                    if (System.IO.Directory.Exists(dirPath))
                    {
                        string[] PendingFiles = System.IO.Directory.GetFiles(dirPath);
                        if (PendingFiles.Length > 0)
                        {
                            foreach (var pendingFile in PendingFiles)
                            {

                                System.IO.StreamReader sr = new System.IO.StreamReader(pendingFile);
                                string jresult = sr.ReadToEnd();
                                sr.Close();

                                TaxCoreCommandResult res = JsonConvert.DeserializeObject<TaxCoreCommandResult>(jresult);

                                // Only delivered results are deleted, and failed ones remain for
                                // the next call; Notify has no catch, so an exception here stops
                                // it.
                                if (Api.NotifyCommand(res))
                                {

                                    System.IO.File.Delete(pendingFile);
                                }
                            }

                        }
                    }


                    // Runs after the backlog, so older results go out before new commands are
                    // fetched.
                    string Commands = Api.NotifyOnline();
                    if (!String.IsNullOrEmpty(Commands))
                    {
                        ExecAnsCom(Commands);
                    }

                }

        }

        public void ExecAnsCom(string Coms)
        {

            try
            {
                // A parse error or any other exception in this method is caught by the outer catch
                // and ignored.
                List<TaxCoreCommand> Komande = new List<TaxCoreCommand>(JsonConvert.DeserializeObject<List<TaxCoreCommand>>(Coms));

                int Trenutna = Komande.Count;
                var Res = new List<TaxCoreCommandResult>();
                var notDelivered = new List<TaxCoreCommandResult>();
                var exec = new TaxCoreCommandExecutor();

                if (Komande.Count > 0)
                {
                    for (int i = 0; i < Komande.Count; i++)
                    {
                        // Commands run in list order, and each result is sent right after its
                        // command.
                        TaxCoreCommandResult one = exec.ExecCommand(Komande[i]);
                        Res.Add(one);
                        
                        try
                        {
                            // A false return and a thrown exception both mark the result to be
                            // saved.
                            if (!Api.NotifyCommand(one))
                            {
                                notDelivered.Add(one);
                            }

                        }
                        catch (Exception e)
                        {
                            notDelivered.Add(one);
                        }
                       

                    }



                }


                if (notDelivered.Count>0)
                {

                    string currentDir = System.Environment.CurrentDirectory;
                    string dirPath = System.IO.Path.Combine(currentDir, GLOBALS.CARD_SERIAL_NUM+"PendingResults");

                    if (!System.IO.Directory.Exists(dirPath))
                    {
                        System.IO.Directory.CreateDirectory(dirPath);
                    }



                    foreach (TaxCoreCommandResult pres in notDelivered)
                    {
                        // Named by commandId, so a result with a repeated id overwrites the
                        // earlier file.
                        string fileName = pres.commandId + ".json";
                        string path = System.IO.Path.Combine(dirPath, fileName);

                        string jresult = JsonConvert.SerializeObject(pres);
                        // The false argument truncates any existing file rather than appending.
                        System.IO.StreamWriter sw = new System.IO.StreamWriter(path, false);
                        sw.WriteLine(jresult);
                        sw.Close();
                    }







                }



            }
            catch (Exception e)
            {


            };



        }
    }
}
