/*
 * Reads back a stored invoice: the identifier plus ".JSON" names a file in the current working
 * directory, and its whole text is returned, or an empty string when that file does not exist.
 */
using Newtonsoft.Json;
using System;

namespace ZenvoZa
{
    public partial class LastInvoiceMaker
    {

        public string ReadLastInvoice(string UniqId)
        {
            string jresult = "";
            string fileName = UniqId + ".JSON";
            string curDir = System.Environment.CurrentDirectory;
            string path = System.IO.Path.Combine(curDir, fileName);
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
