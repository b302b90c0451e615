using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace ZenvoZa
{
    /// <summary>
    /// Sorting a list of Tax puts the newest validFrom first, because the compare runs in reverse.
    /// </summary>
    public class Tax : IComparable<Tax>
    {
        public class TaxCategory
        {
            public string name { get; set; }
            public int categoryType { get; set; }
            public List<TaxRate> taxRates { get; set; }

            public class TaxRate
            {
                public double rate { get; set; }
                public string label { get; set; }
            }
            public int orderId { get; set; }
        }
        public string validFrom { get; set; }
        public int groupId { get; set; }
        public List<TaxCategory> taxCategories { get; set; }

        public int CompareTo(Tax other)
        {
            DateTime t1, t2;
            // DateTime.Parse uses the current culture and throws on a null or unreadable
            // validFrom, and Sort passes that exception on.
            t1 = DateTime.Parse(validFrom);
            t2 = DateTime.Parse(other.validFrom);
            return DateTime.Compare(t2, t1);
        }
    }


    public class TaxCategoryAmount
    {
        public string CatName { get; set; }
        public int CategoryId { get; set; }
        public double CategoryAmount { get; set; }
    }

    public class TaxCoreApi
    {
        private SQLControl Db = new SQLControl();

        private static string SqlText(string value)
        {
            // Doubles single quotes so a value stays inside its SQL string literal; null becomes
            // an empty string.
            return value == null ? "" : value.Replace("'", "''");
        }

        public bool RequestToken()
        {
            // Gives up only when the PIN is shorter than 4 and not yet accepted; an accepted PIN
            // may be shorter.
            if (GLOBALS.PIN.Length < 4 && !GLOBALS.PIN_OK) return false;
            if (!String.IsNullOrEmpty(GLOBALS.TOKEN))
            {
                try
                {
                    // A cached token is reused until TokenLife; the portal is asked again only
                    // once it has expired or was never set.
                    int comp = DateTime.Compare(DateTime.Now, GLOBALS.TokenLife);
                    if (comp < 0)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }

            if (!CheckOnline()) return false;

            #region Usb
            var certificate = BootFunctions.GetDefaultCertificateStoredOnTheCard();
            // The card PIN is loaded into the key first, so the TLS client-certificate handshake
            // can sign without a PIN prompt.
            X509Certificate2Extension.SetPinForPrivateKey(certificate, GLOBALS.PIN);
            GLOBALS.CH = new System.Security.Cryptography.X509Certificates.X509Chain();
            GLOBALS.CH.ChainPolicy.VerificationFlags = System.Security.Cryptography.X509Certificates.X509VerificationFlags.AllFlags;
            GLOBALS.CH.Build(certificate);
            var handler = new HttpClientHandler();
            handler.CheckCertificateRevocationList = false;
            handler.ClientCertificateOptions = ClientCertificateOption.Manual;
            handler.ClientCertificates.Add(certificate);

            var client = new HttpClient(handler);
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));


            try
            {
                // Blocks on .Result; the card certificate is the only credential for getting a
                // token.
                HttpResponseMessage response = client.GetAsync(GLOBALS.PORTAL_URI + "/api/v3/sdc/token").Result;
                var task = response.Content.ReadAsStringAsync();
                task.Wait();
                string responseValue = task.Result;
                if (String.IsNullOrEmpty(responseValue)) return false;
                TokenModel result = Newtonsoft.Json.JsonConvert.DeserializeObject<TokenModel>(responseValue);

                GLOBALS.TOKEN = result.token;
                // The expiry is parsed with the local culture and then saved as a local string,
                // and the reuse check above compares it with local time.
                GLOBALS.TokenLife = DateTime.Parse(result.expiresAt);
                Db.ExecQuery("UPDATE Card SET Token = '" + SqlText(GLOBALS.TOKEN) + "', TokenTime = '" + SqlText(GLOBALS.TokenLife.ToString()) + "' WHERE CardSerial = '" + SqlText(GLOBALS.CARD_SERIAL_NUM) + "';");
                return true;
            }
            catch (Exception)
            {
                // Nije uspelo pribavljanje tokena pre svega zbog konekcije na internet. 
                return false;
            }

            #endregion //USB
        }

        /// <summary>
        /// Funkcija koja podize HttpClient sa 
        /// Parametri - trenutno vrednost TOKEN-a koja se ocitava iz baze. Ukoliko nema tokena 
        ///             potrebno je pokrenuti samostalno preuzimanje tokena
        /// </summary>
        /// <returns></returns>
        public HttpClient ClientWithToken()
        {
            var handler = new HttpClientHandler();
            handler.CheckCertificateRevocationList = false;
            // Auth uses only the TaxCoreAuthenticationToken header, so RequestToken must have
            // filled GLOBALS.TOKEN before this is called.
            var client = new HttpClient(handler);
            client.DefaultRequestHeaders.Add("TaxCoreAuthenticationToken", GLOBALS.TOKEN);
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        public String GetCommands()
        {
            // Ova funkcija koristi sledeci endpoint

            // GET /api/v3/sdc/commands
            // https://sandbox.suf.purs.gov.rs/v/#/1/readCommands
            // Cita komande
            String resultResponse = "";

            try
            {
                HttpClient client = ClientWithToken();
                HttpResponseMessage response = client.GetAsync(GLOBALS.PORTAL_URI + "/api/v3/sdc/commands").Result;
                var task = response.Content.ReadAsStringAsync();
                task.Wait();
                resultResponse = task.Result;
            }
            catch (Exception)
            {
                
            }

            return resultResponse;
        }

        public bool NotifyCommand(TaxCoreCommandResult result)
        {
            try
            {
                HttpClient client = ClientWithToken();
                // The 1 second limit makes a slow portal count as a failed acknowledgment, which
                // returns false.
                client.Timeout = TimeSpan.FromSeconds(1);
                HttpResponseMessage response = client.PutAsJsonAsync<bool>(GLOBALS.PORTAL_URI + "/api/v3/sdc/commands/" + result.commandId, result.success).Result;
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public String NotifyOnline()
        {
            // Ova funkcija koristi sledeci end point

            // PUT /api/v3/sdc/status
            // https://sandbox.suf.purs.gov.rs/api/v3/sdc/status
            // Slanje statusa o svaka 3 sata aktivnosti "Posaljis Aktivan signal" 

            string resultResponse = "";

            try
            {
                HttpClient client = ClientWithToken();
                HttpResponseMessage response = client.PutAsJsonAsync<bool>(GLOBALS.PORTAL_URI + "/api/v3/sdc/status", true).Result;
                var task = response.Content.ReadAsStringAsync();
                task.Wait();
                resultResponse = task.Result;
            }
            catch (Exception)
            {

            }

            return resultResponse;
        }

        /// <summary>
        /// Slanje audit paketa poreskoj
        /// </summary>
        /// <param name="Audit"></param>
        /// <returns></returns>
        public TaxCoreAuditDataStatus SendAudit(TaxCoreAuditPack Audit)
        {
            // A failed request or parse leaves a default status 0 with an empty command list; a
            // JSON null body returns null.
            TaxCoreAuditDataStatus result = new TaxCoreAuditDataStatus();

            try
            {
                HttpClient client = ClientWithToken();
                HttpResponseMessage response = client.PostAsJsonAsync<TaxCoreAuditPack>(GLOBALS.PORTAL_URI + "/api/v3/sdc/audit", Audit).Result;
                var task = response.Content.ReadAsStringAsync();
                task.Wait();
                String buffer = task.Result;
                result = Newtonsoft.Json.JsonConvert.DeserializeObject<TaxCoreAuditDataStatus>(buffer);
            }
            catch (Exception)
            {
                
            }


            return result;
        }

        public bool ProofOfAudit(TaxCoreProofAudit Proof)
        {
            try
            {
                HttpClient client = ClientWithToken();
                HttpResponseMessage response = client.PostAsJsonAsync<TaxCoreProofAudit>(GLOBALS.PORTAL_URI + "/api/v3/sdc/audit-proof", Proof).Result;
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public String GetPubCert()
        {
            // GET /api/v3/encryption-certificate
            // https://sandbox.suf.purs.gov.rs/v/#/1/encryptionCert
            String resultResponse = "";

            try
            {
                HttpClient client = new HttpClient();
                // The 1 second timeout makes a slow reply return an empty string, the same as no
                // connection.
                client.Timeout = TimeSpan.FromSeconds(1);
                HttpResponseMessage response = client.GetAsync(GLOBALS.PORTAL_URI + "/api/v3/encryption-certificate").Result;
                var task = response.Content.ReadAsStringAsync();
                task.Wait();
                resultResponse = task.Result;
            }
            catch (Exception)
            {

            }

            return resultResponse;
        }

        /// <summary>
        /// Offline mode makes this false without any network call; if the first site answers with a
        /// non-success code, the tax authority site is tried next.
        /// </summary>
        public bool CheckOnline()
        {
            if (GLOBALS.WORK_OFFLINE) return false;
            try
            {
                var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(1);
                var response = client.GetAsync(System.Configuration.ConfigurationManager.AppSettings["OnlineProbeUrl"] ?? "https://www.lpfr-vendor.example/home/").Result;
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                if (client.GetAsync("https://www.purs.gov.rs/").Result.IsSuccessStatusCode) return true;
            }
            catch
            {
                // Only an exception, such as a timeout or DNS failure, shows this warning; two
                // non-success replies return false silently.
                TrayNotifier.ShowWarning("Internet mreža", "Detektovan mogući problem sa internetskom konekcijom.", true, 8000);
                return false;
            }
            return false;
        }
    }
}
