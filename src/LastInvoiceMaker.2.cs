using System.IO;

namespace ZenvoZa
{
    /// <summary>
    /// Keeps the last invoice per id as a file in the current working directory.
    /// </summary>
    public class LastInvoiceMaker
    {
        public void SaveLastInvoice(string UniqId, string Racun)
        {
            // The file is overwritten, so only the latest invoice per id is kept.
            string FilName = UniqId + ".JSON";
            string path = Directory.GetCurrentDirectory();            
            StreamWriter sw = new StreamWriter(path + @"/" + FilName, false);
            sw.WriteLine(Racun);
            sw.Close();
        }
        public string ReadLastInvoice(string UniqId)
        {
            // A missing file returns an empty string, not null.
            string result = "";
            string FilName = UniqId + ".JSON";
            string path = Directory.GetCurrentDirectory();
            string file = Path.Combine(path, FilName);
            if (File.Exists(file))
            {
                StreamReader sr = new StreamReader(file);
                result = sr.ReadToEnd();
                sr.Close();
            }
            return result;
        }
    }
}
