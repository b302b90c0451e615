/*
 * Writes the given receipt text as is to UniqId + ".JSON" in the current working directory,
 * replacing any earlier file with that name.
 */
using System.IO;

namespace ZenvoZa
{
    public partial class LastInvoiceMaker
    {
        public void SaveLastInvoice(string UniqId, string Racun)
        {
            string FileName = UniqId + ".JSON";
            string path = Directory.GetCurrentDirectory();            
            StreamWriter sw = new StreamWriter(path + @"/" + FileName, false);
            sw.WriteLine(Racun);
            sw.Close();
        }
    }
}
