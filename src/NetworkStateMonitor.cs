/*
 * Tracks Internet connectivity in two ways. An instance polls a COM network-list object on a fixed
 * interval. When connectivity changes and manual offline mode is not set, it flips the shared
 * GLOBALS.WORK_OFFLINE flag and reports the change to the error log, the console and the tray. The
 * static CheckInternet works separately, probing HTTP endpoints with HEAD requests.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ZenvoZa
{
    public class NetworkStateMonitor
    {
        /// <summary>
        /// Created once in the constructor and queried by every Watch poll.
        /// </summary>
        private NETWORKLIST.NetworkListManager _nlManager;           
        
        public NetworkStateMonitor()
        {
            {
                // Late-bound COM creation from a CLSID; if the class cannot be created, the
                // constructor throws.
                _nlManager = (NETWORKLIST.NetworkListManager)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")));
            }              
        }
        /// <summary>
        /// Loops forever, so it blocks its caller and needs a thread of its own; the interval is in
        /// milliseconds, so 15000 means a check every 15 seconds.
        /// </summary>
        public void Watch(int checkFrequency = 15000)
        {
            // The start state is the baseline, so only later transitions produce messages.
            bool originalState = _nlManager.IsConnectedToInternet;
            while (true)
            {
                Thread.Sleep(checkFrequency);
                bool detectedState = _nlManager.IsConnectedToInternet;
                // While manual offline is set, originalState is not updated, so a change made in
                // that time is reported once manual mode ends, if it still differs.
                if (detectedState != originalState && !GLOBALS.MANUALLY_OFFLINE)
                {
                    originalState = detectedState;
                     // Offline is simply the inverse of the detected connection.
                     GLOBALS.WORK_OFFLINE=!detectedState;                             
                    if (GLOBALS.WORK_OFFLINE) 
                    {
                        var msg = "Gubitak Internet veze: L-PFR prelazi u OFFLINE režim.";
                        GLOBALS.ErrLog(msg);                        
                        ConsoleManager.WarningMessage(msg);
                        TrayNotifier.ShowWarning("Gubitak Internet veze", msg, true, 8000);
                    }                        
                    else
                    {
                        var msg = "Povratak Internet veze: L-PFR prelazi u ONLINE real-time rad.";
                        GLOBALS.ErrLog(msg);                        
                        ConsoleManager.FreeMessage(msg);
                        TrayNotifier.ShowNotification("Povratak Internet veze", msg, ToolTipIcon.Info, 3000);
                    }                       
                }
            }
        }

        /// <summary>
        /// Returns true if either probe answers with a success code or 403, since a Forbidden reply
        /// still shows the host was reached; any exception, such as a timeout, yields false.
        /// </summary>
        public static bool CheckInternet()
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    // The configured OnlineProbeUrl goes first, with a fixed URL used when the
                    // setting is absent.
                    using (var request = new HttpRequestMessage(HttpMethod.Head, System.Configuration.ConfigurationManager.AppSettings["OnlineProbeUrl"] ?? "https://vendor-site.example"))
                    {
                        // .Result blocks synchronously; with a 5-second timeout per request, the
                        // call can take about 10 seconds.
                        var response = client.SendAsync(request).Result;
                        if (response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                            return true;
                    }
                    // Reached only when the first probe gave another status; this answer is final.
                    using (var request = new HttpRequestMessage(HttpMethod.Head, "https://purs.gov.rs"))
                    {
                        var response = client.SendAsync(request).Result;
                        return response.IsSuccessStatusCode ||
                               response.StatusCode == System.Net.HttpStatusCode.Forbidden;                               
                    }
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
