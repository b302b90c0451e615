using Newtonsoft.Json;
using System;

namespace ZenvoZa
{
    public class LastInvoiceMaker
    {
        /// <summary>
        /// Overwrites any earlier file for the same UniqId, so only the last receipt per id is
        /// kept.
        /// </summary>
        public void SaveLastInvoice(string UniqId, string Racun)
        {
            string fileName = UniqId + ".JSON";
            string agent = System.Environment.CurrentDirectory;
            System.IO.StreamWriter sw = new System.IO.StreamWriter(agent + "/" + fileName, false);
            sw.WriteLine(Racun);
            sw.Close();
        }

        /// <summary>
        /// Returns an empty string when no file exists for UniqId. Text read back ends with the
        /// newline SaveLastInvoice appended.
        /// </summary>
        public string ReadLastInvoice(string UniqId)
        {
            string jresult = "";
            string fileName = UniqId + ".JSON";
            string agent = System.Environment.CurrentDirectory;
            string path = System.IO.Path.Combine(agent, fileName);
            if (System.IO.File.Exists(path))
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(path);
                jresult = sr.ReadToEnd();
                sr.Close();
            }
            return jresult;
        }


    }
}
