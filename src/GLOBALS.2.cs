using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace ZenvoZa
{
    /// <summary>
    /// Process-wide mutable state shared by the API controllers and the card code, with no locking.
    /// </summary>
    public static class GLOBALS
    {
        #region PROM

        public static string MRC = "0N-0001-ID100839528RSLPV100";

        public static bool CARD_BLOCKED = false;

        public static bool SE_BLOCKED = false;
        #endregion

        public static X509Certificate2 CERT;
        
        public static bool CARD_HAVE;

        public static bool PIN_OK;

        public static string PIN;

        public static string TOKEN;

        public static DateTime TokenLife;

        public static string READER;

        public static string PKI;

        public static X509Chain CH;

        public static bool ALWAYS_AUTHENTICATE;

        public static bool INIT_COMPLETE = false;

        public static bool IS_AUDIT_STARTED = false;

        public static Tax CURRENT_TAX;

        public static List<Tax> ALL_TAX;

        public static string VERIFY_URL;

        public static string TAX_CORE_API;

        public static string ENV_NAME;
   
        public static string NTP_SERVER;

        public static string CARD_SERIAL_NUM;

        public static string CERT_NAME;

        public static string PREDUZECE;

        public static string MESTO_PRODAJA;

        public static string ADRESA;

        public static string GRAD;

        public static string OPSTINA;

        public static int ENV_ID;

        public static string PORTAL_URI;

        public static string CURRENT_TAX_LABELS="";

        /// <summary>
        /// Offset added to UtcNow so invoice timestamps follow NTP time rather than the local
        /// clock.
        /// </summary>
        public static TimeSpan NTP_DIFERENCE = TimeSpan.Zero;

        public static string PIB;

        public static bool HaveUsb = false;

        public static bool WORK_OFFLINE = false;

        public static string LAST_INV_NUM = "";

        public static bool POWER = true;

        public static bool RESTART = false;

        /// <summary>
        /// Default 200, overwritten elsewhere.
        /// </summary>
        public static int AUDIT_SIZE = 200;

        public static DateTime LAST_INV_TIME = DateTime.Now;

        public static bool CARD_IN_USE = false;

        public static bool BOOTED = false;

        public static int LIMIT = 50000;

        public static bool DEMO = true;

        public static bool NEAR_END_LICENS = false;

        public static bool ININIT = true;

        public static bool INITSTARTED = false;

        public static int RemDays = 0;

        public static void ErrLog(string Er)
        {
            DateTime d = DateTime.Now;
            // Fields are not zero-padded, so 1:05:07 on 3 March is written as "3/3/2025
            // 1:5:7"-style text.
            string date = d.Day.ToString()+"/"+d.Month.ToString()+ "/" + d.Year.ToString() + " "+d.Hour.ToString()+":"+d.Minute.ToString()+ ":" + d.Second.ToString();
            string curDir = Environment.CurrentDirectory;
            // The file opens in append mode and is relative to the current directory, which can
            // vary with how the process was started.
            System.IO.StreamWriter sw = new System.IO.StreamWriter(curDir + "/ErrorLog.txt", true);
            sw.WriteLine(date+" -- "+ Er);
            sw.Close();
        }

        public static void CommandResult(string Result)
        {
            string name = CARD_SERIAL_NUM + ".results";
            string curDir = Environment.CurrentDirectory;
            // Overwrites the file named after the card serial on every call; a null serial gives
            // ".results".
            System.IO.StreamWriter sw = new System.IO.StreamWriter(curDir + "/" + name);
           
            sw.WriteLine(Result);
            sw.Close();
            Console.WriteLine(curDir +"/"+ name + " results file napravljen");
        }
        }
}
