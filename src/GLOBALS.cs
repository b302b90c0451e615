/*
 * Process-wide mutable state and small file helpers shared across the program. The card,
 * initialisation and PIN flags gate the environment-parameters request. ENV_ID and CARD_SERIAL_NUM
 * tag stored audit rows, and WORK_OFFLINE records a failed token request. The helpers build log
 * paths, append timestamped error lines, write a per-card results file and discard the cached
 * token when forced re-authentication is on.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace ZenvoZa
{
    public static partial class GLOBALS
    {
        public static string MRC = "00-0000-YOUR_MRC_HERE";
        public static X509Certificate2 CERT;
        /// <summary>
        /// Checked first by the environment-parameters request. When it is false, that request
        /// answers 1300 before initialisation or PIN are looked at.
        /// </summary>
        public static bool CARD_HAVE;
        public static bool CARD_BLOCKED = false;
        public static bool SE_BLOCKED = false;
        public static bool INIT_COMPLETE = false;
        public static bool PIN_OK;
        public static bool IS_AUDIT_STARTED = false;
        public static string PIN;
        public static string TOKEN;
        public static DateTime TokenLife;
        public static string READER;
        public static string PKI;
        public static System.Security.Cryptography.X509Certificates.X509Chain CH;
        public static bool ALWAYS_AUTHENTICATE;
        public static Tax CURRENT_TAX;
        public static List<Tax> ALL_TAX;
        public static bool HaveUsb = false;
        public static bool WORK_OFFLINE = false;
        public static bool MANUALLY_OFFLINE = false;
        public static string CURRENT_TAX_LABELS = "";
        public static TimeSpan NTP_DIFFERENCE = TimeSpan.Zero;
        public static string NTP_SERVER;
        public static string LAST_INV_NUM = "";
        public static string VERIFY_URL;
        public static string TAX_CORE_API;
        public static bool POWER = true;
        public static bool RESTART = false;
        public static string ENV_NAME;
        /// <summary>
        /// Used as the key of the Card table lookup and stored in the GUID column of each saved
        /// audit. It also names the file written by CommandResult.
        /// </summary>
        public static string CARD_SERIAL_NUM;
        public static string CERT_NAME;
        public static string PREDUZECE;
        public static string MESTO_PRODAJA;
        public static string ADRESA;
        public static string GRAD;
        public static string OPSTINA;
        /// <summary>
        /// Saved as text in each audit row's ENV column. InvoiceChecker resends only rows whose ENV
        /// equals this value as text.
        /// </summary>
        public static int ENV_ID;
        public static string PORTAL_URI;
        public static string PIB;
        public static int AUDIT_SIZE = 200;
        public static DateTime LAST_INV_TIME = DateTime.Now;
        public static bool CARD_IN_USE = false;
        public static bool BOOTED = false;
        public static int LIMIT = 50000;
        public static bool ININIT = true;
        public static bool INITSTARTED = false;

        public static string GetErrorLogFilepath()
        {
            // Relative folder, created under the current directory if absent; CreateDirectory does
            // nothing when it already exists.
            string logpath = @"logs";
            Directory.CreateDirectory(logpath);
            // One file per month, named ErrorLog_yyyy_MM.txt, so entries roll into a new file when
            // the month changes.
            return Path.Combine(Environment.CurrentDirectory, logpath, "ErrorLog" + DateTime.Today.ToString("_yyyy_MM") + ".txt");
        }
        public static string GetLPFRLogFilepath(string Driver)
        {
            // Unlike the error log, this path sits under the given root and is a single file with
            // no date in its name.
            string logpath = Path.Combine(Driver, "LPFR_log");
            Directory.CreateDirectory(logpath);
            return Path.Combine(logpath, "LPFRLog.txt");
        }
        public static void ErrLog(string Er)
        {
            DateTime Dl = DateTime.Now;
            // Parts are not zero-padded, so 9:05:07 is written as 9:5:7.
            string LogTime = Dl.Day.ToString() + "/" + Dl.Month.ToString() + "/" + Dl.Year.ToString() + " " + Dl.Hour.ToString() + ":" + Dl.Minute.ToString() + ":" + Dl.Second.ToString();

            try
            {
                // true opens in append mode. Any failure, including creating the log folder, is
                // caught and shown as a tray error instead of being thrown.
                StreamWriter streamWriter = new StreamWriter(GetErrorLogFilepath(), true);
                streamWriter.WriteLine(LogTime + " -- " + Er);
                streamWriter.Close();
            }
            catch (Exception ex)
            {
                TrayNotifier.ShowError("Neuspešan zapis log fajla", $"Ažuriranje datoteke dnevnika nije uspelo. \r\n\r\nGreška:{ex}\r\n\r\nProverite svoja administratorska prava ili status vašeg diska ili drugog medija.", 10000);
            }
        }
        public static void CommandResult(string Result)
        {
            string res = CARD_SERIAL_NUM + ".results";
            string dir = Environment.CurrentDirectory;
            // No append flag, so each call replaces the file's previous content. A null serial
            // makes the name just ".results".
            StreamWriter streamWriter = new StreamWriter(dir + "/" + res);
            streamWriter.WriteLine(Result);
            streamWriter.Close();
            ConsoleManager.WriteLine(dir + "/" + res + " results fajl kreiran.");
        }
        public static void CheckForcedWinAuthenticate()
        {
            // Clearing TOKEN and setting TokenLife to its minimum discards the cached token
            // together with its lifetime.
            if (ALWAYS_AUTHENTICATE)
            {
                TOKEN = "";
                TokenLife = DateTime.MinValue;
            }
        }
    }
}
