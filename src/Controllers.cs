/*
 * Handles a PIN posted by a client and builds a start-audit JSON from smart card data. Post checks
 * GLOBALS.CARD_HAVE and the PIN format first, then has PinCheck verify the PIN and maps the card's
 * status word to a numeric result code. On status 9000 it stores the PIN in GLOBALS and requests a
 * token through TaxCoreApi. Every rejected path clears GLOBALS.PIN and GLOBALS.PIN_OK.
 * StartAuditMaker runs two APDU scripts, decodes two hex amounts and a payload, and serializes
 * them with Json.NET.
 */
using System;
using System.Data.SqlClient;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Newtonsoft.Json;

namespace ZenvoZa
{
    public class PinController : ApiController
    {


        [HttpPost]
        public string Post(HttpRequestMessage req)
        {
            // The whole request body is taken as the PIN; .Result blocks the request thread until
            // the body has been read.
            string pin = req.Content.ReadAsStringAsync().Result;



            // Card presence is tested before format, so with no card a malformed PIN still gets
            // 1300.
            if (!GLOBALS.CARD_HAVE)
            {
                Console.Beep();
                GLOBALS.PIN = "";
                GLOBALS.PIN_OK = false;
                Console.WriteLine(DateTime.Now.ToString() + " -- No Smart Card detected -- Error code: - 1300");
                GLOBALS.ErrLog("No Smart Card detected -- Error code: - 1300");
                return "1300";
            }

            if (WrongPinFormat(pin))
            {
                Console.Beep();
                GLOBALS.PIN = "";
                GLOBALS.PIN_OK = false;
                Console.WriteLine(DateTime.Now.ToString() + " -- PIN is in invalid format -- Error code: - 2806");
                GLOBALS.ErrLog("PIN is in invalid format -- Error code: - 2806");
                return "2806";
            }

            PinCheck Pin = new PinCheck();  // Nov obekt klase PinCheck kao doplna klasa iz library.cs file-a 
            string rezultatproverePin = Pin.IsPinGood(pin);  // Metoda klase PinCheck kao doplne klase iz library.cs file-a 

            // PinCheck's empty string is read as no connection to the applet, distinct from any
            // status word.
            if (rezultatproverePin == "")
            {
                Console.Beep();
                GLOBALS.PIN = "";
                GLOBALS.PIN_OK = false;
                Console.WriteLine(DateTime.Now.ToString() + " -- E-SDC cannot connect to the Secure Element applet -- Error code: - 2220");
                GLOBALS.ErrLog("E-SDC cannot connect to the Secure Element applet -- Error code: - 2220");
                return "2220";
            }

            // Status words 6302 and 6303 both map to client code 2100, with only the logged text
            // differing.
            if (rezultatproverePin == "6302")
            {
                Console.Beep();
                GLOBALS.PIN = "";
                GLOBALS.PIN_OK = false;
                Console.WriteLine(DateTime.Now.ToString() + " -- Wrong Pin code -- Error code: - 2100");
                GLOBALS.ErrLog("Wrong Pin code -- Error code: - 2100");
                return "2100";
            }

            if (rezultatproverePin == "6303")
            {
                Console.Beep();
                GLOBALS.PIN = "";
                GLOBALS.PIN_OK = false;
                Console.WriteLine(DateTime.Now.ToString() + " -- Wrong Pin size -- Error code: - 2100");
                GLOBALS.ErrLog("Wrong Pin size -- Error code: - 2100");
                return "2100";
            }

            // Only this branch sets CARD_BLOCKED; no branch here clears it.
            if (rezultatproverePin == "6310")
            {
                Console.Beep();
                GLOBALS.PIN = "";
                GLOBALS.PIN_OK = false;
                GLOBALS.CARD_BLOCKED = true;
                Console.WriteLine(DateTime.Now.ToString() + " -- The number of allowed PIN entries exceeded  -- Error code: - 2110");
                GLOBALS.ErrLog("The number of allowed PIN entries exceeded -- Error code: - 2110");
                return "2110";
            }

            if (rezultatproverePin == "9000")
            {
                // With ALWAYS_AUTHENTICATE set, the stored token and its lifetime are cleared
                // before RequestToken runs; otherwise the existing token is kept.
                if (GLOBALS.ALWAYS_AUTHENTICATE)
                {
                    GLOBALS.TOKEN = "";                 // Resetuj token samo ako je autentifikacija uključena u configu
                    GLOBALS.TokenLife = DateTime.MinValue;
                }
                else
                {
                    Console.WriteLine("Windows autentifikacija pri pokretanju je ISKLJUČENA (koristi se postojeći token).");
                }

                TaxCoreApi Api = new TaxCoreApi();

                // The PIN is stored before RequestToken and stays stored if the login fails; only
                // PIN_OK is reset then.
                GLOBALS.PIN = pin;
                var login = Api.RequestToken();

                if (login)
                {
                    // Uspeh
                    GLOBALS.PIN_OK = true;//Prvo provera da LOGIN uspeo

                    // During initialisation a good PIN is only logged; afterwards it also calls
                    // Program.FiscalizationPossible(true).
                    if (GLOBALS.ININIT)
                    {
                        Console.WriteLine("Primljen Pin kod od ESIR-a");
                    }
                    else
                    {
                        Program.FiscalizationPossible(true);
                    }

                    return "0100";
                }
                else
                {
                    GLOBALS.PIN_OK = false;
                    Console.WriteLine("Neuspešna Windows autentikacija.");
                    return "2100";
                }
            }

            // neki nepredvidjeni slucaj
            return "1999";
        }


        /// <summary>
        /// Accepts exactly four characters that int.Parse accepts; because the default style allows
        /// a sign and surrounding whitespace, "-123" and " 123" also pass.
        /// </summary>
        bool WrongPinFormat(string pin)
        {
            if (pin.Length != 4) return true;
            try { int.Parse(pin); return false; }
            catch (Exception) { return true; }
        }
    }
    public class PinModel
    {
        public string pin { set; get; }
    }

    public class StartAuditMaker
    {
        public string StartAudit()
        {
            TaxCoreProofAudit ProofForSend = new TaxCoreProofAudit();

            ApduCommands Dodatne = new ApduCommands();
            string LimitsData = Dodatne.RunScript("8814040000", 224 + 76);

            // Responses shorter than these thresholds make StartAudit return an empty string
            // instead of JSON.
            if (LimitsData.Length < 8) return "";

            string RequestPayload = Dodatne.RunScript("88210400000000", 512 + 2);
            if (RequestPayload.Length < 10) return "";

            // The payload loses its last two bytes in CardRespond before Base64 encoding; sum and
            // limit are the first and second 14-hex-character fields of the limits response.
            ProofForSend.auditRequestPayload = Convert.ToBase64String(CardRespond(RequestPayload));
            ProofForSend.sum = Limits(LimitsData.Substring(0, 14));
            ProofForSend.limit = Limits(LimitsData.Substring(14, 14));

            string FinalJson = JsonConvert.SerializeObject(ProofForSend);

            return FinalJson;
        }


        /// <summary>
        /// Pads a 14-hex-character (7-byte) big-endian value to 8 bytes, then reverses it for
        /// BitConverter on a little-endian host; for example "0000000000012C" becomes
        /// "000000000000012C" and yields 300.
        /// </summary>
        public ulong Limits(string Data)
        {
            // Pravimo privremeni ispravan string sa dodatnim nulama na početku
            string AdjustedData = "00" + Data;

            // Izračunaj broj heksadecimalnih karaktera (8 bajtova = 16 karaktera)
            int ByteArrayLength = 16 / 2; // Ovo je 8 bajtova
            byte[] byteArray = new byte[ByteArrayLength];

            // Koristi petlju da konvertuje svaki par karaktera u bajt
            for (int i = 0, j = 0; i < ByteArrayLength; i++, j += 2)
            {
                string hexPair = AdjustedData.Substring(j, 2);
                byteArray[i] = Convert.ToByte(hexPair, 16);
            }

            Array.Reverse(byteArray);
            return BitConverter.ToUInt64(byteArray, 0);
        }

        private byte[] CardRespond(string DataString)
        {
            // Drops the final two bytes (four hex characters) of the response; "0102039000" gives
            // {01, 02, 03}. A string shorter than four characters gives a negative size and
            // throws, which the caller's length check of 10 prevents.
            int ByteArrayLength = DataString.Length / 2 - 2;
            byte[] byteArray = new byte[ByteArrayLength];

            // Koristi petlju da konvertuje svaki par karaktera u bajt
            for (int i = 0, j = 0; i < ByteArrayLength; i++, j += 2)
            {
                string hexPair = DataString.Substring(j, 2);
                byteArray[i] = Convert.ToByte(hexPair, 16);
            }
            return byteArray;
        }
    }
}
