/*
 * Starts the program's Web API in-process on a free local port and drives its endpoints over HTTP.
 * Each test checks the status code and the code string a handler answers for each combination of
 * card present, init complete and PIN accepted. State and Booted set GLOBALS directly between
 * requests, since the handlers read them on each call. Send returns status and body together, so
 * one assertion compares both. The later tests use the virtual card for PIN tries, status and
 * signing, and those tests can reach the tax server only through the token kept in GLOBALS.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZenvoZa.Tests
{
    /// <summary>
    /// The local Web API as Program.Main serves it (WebApp.Start of the program's Startup on
    /// 127.0.0.1), with the GLOBALS state the boot sets. Every test class that sets GLOBALS joins
    /// the "GLOBALS" collection, so none runs in parallel with another.
    /// </summary>
    [Collection("GLOBALS")]
    public class WebApiTests : IDisposable
    {
        private readonly IDisposable _host;
        private readonly HttpClient _client = new HttpClient();

        public WebApiTests()
        {
            // The database Program.Main creates at its start, beside the exe.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Extracted only when missing, unlike TaxCoreTests, which replaces it. Rows from
            // earlier tests may therefore remain, which is why the environment test deletes before
            // inserting.
            if (!File.Exists(Path.Combine(dir, "DatabaseProc.accdb")))
                ZipFile.ExtractToDirectory(Path.Combine(dir, "emptyDb.zip"), dir);
            // Port 0 lets the system choose a free port. The listener is stopped again so
            // WebApp.Start can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Disposing the returned handle stops the server in Dispose.
            _host = WebApp.Start<Startup>("http://127.0.0.1:" + port);
            _client.BaseAddress = new Uri("http://127.0.0.1:" + port + "/");
            GLOBALS.WORK_OFFLINE = true; // no probe of the public hosts
        }

        public void Dispose()
        {
            _client.Dispose();
            _host.Dispose();
        }

        /// <summary>
        /// Sets only the three flags the endpoints check in turn; the other GLOBALS keep whatever
        /// an earlier test left.
        /// </summary>
        private static void State(bool card, bool init, bool pin)
        {
            GLOBALS.CARD_HAVE = card;
            GLOBALS.INIT_COMPLETE = init;
            GLOBALS.PIN_OK = pin;
        }

        // What the boot leaves with the virtual card (CardTests) in the reader and its PIN taken.
        private static void Booted()
        {
            State(card: true, init: true, pin: true);
            GLOBALS.READER = CardTests.Reader;
            GLOBALS.PIN = "4321";
            GLOBALS.PIB = "100000009";
            GLOBALS.CARD_SERIAL_NUM = "VCARD001";
            GLOBALS.PREDUZECE = GLOBALS.MESTO_PRODAJA = GLOBALS.ADRESA = GLOBALS.OPSTINA = "Test";
            GLOBALS.VERIFY_URL = "http://127.0.0.1:7580/v/?vl=";
            // Rates A at 20 and B at 10 are the ones the two-item invoice test taxes.
            new BootFunctions().SetTaxToGlobal("[{\"validFrom\":\"2020-01-01T00:00:00\",\"groupId\":1,\"taxCategories\":[{\"name\":\"VAT\",\"categoryType\":0,\"taxRates\":[{\"rate\":20,\"label\":\"A\"},{\"rate\":10,\"label\":\"B\"}],\"orderId\":1}]}]");
        }

        /// <summary>
        /// Blocks on .Result for both the response and the body. A null body sends a request
        /// without content.
        /// </summary>
        private (HttpStatusCode, string) Send(HttpMethod method, string path, string body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            HttpResponseMessage response = _client.SendAsync(request).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Attention_reports_pin_before_card()
        {
            // With neither card nor PIN, the answer is 1500 rather than 1300, so the PIN is
            // reported first. Attention answers a bare code, not a JSON string.
            State(card: false, init: true, pin: false);
            Assert.Equal((HttpStatusCode.OK, "1500"), Send(HttpMethod.Get, "api/v3/attention"));
            State(card: false, init: true, pin: true);
            Assert.Equal((HttpStatusCode.OK, "1300"), Send(HttpMethod.Get, "api/v3/attention"));
            State(card: true, init: true, pin: true);
            Assert.Equal((HttpStatusCode.OK, ""), Send(HttpMethod.Get, "api/v3/attention"));
        }

        [Fact]
        public void Pin_needs_card_then_four_digits_and_clears_the_old_pin()
        {
            State(card: false, init: true, pin: true);
            // The pin endpoint answers JSON-quoted codes: 1300 without a card, and 2806 for a PIN
            // that is not all digits.
            Assert.Equal((HttpStatusCode.OK, "\"1300\""), Send(HttpMethod.Post, "api/v3/pin", "1234"));
            State(card: true, init: true, pin: true);
            Assert.Equal((HttpStatusCode.OK, "\"2806\""), Send(HttpMethod.Post, "api/v3/pin", "12a4"));
            // The malformed PIN also clears the PIN_OK that was true before.
            Assert.False(GLOBALS.PIN_OK);
        }

        [Fact]
        public void Status_without_card_and_pin_lists_their_codes()
        {
            State(card: false, init: false, pin: false);
            var (code, body) = Send(HttpMethod.Get, "api/v3/status");
            Assert.Equal(HttpStatusCode.OK, code);
            JObject status = JObject.Parse(body);
            Assert.True((bool)status["isPinRequired"]);
            // The codes are listed in the order PIN, card, then 0220.
            Assert.Equal(new[] { "1500", "1300", "0220" }, status["gsc"].ToObject<string[]>());
        }

        [Fact]
        public void Environment_parameters_checks_card_then_init_then_pin_and_answers_the_stored_environment()
        {
            State(card: false, init: false, pin: false);
            // Each refusal comes with status 400, and the missing card is reported before the
            // missing init and the missing PIN.
            Assert.Equal((HttpStatusCode.BadRequest, "1300"), Send(HttpMethod.Get, "api/v3/environment-parameters"));
            State(card: true, init: false, pin: false);
            Assert.Equal((HttpStatusCode.BadRequest, "2400"), Send(HttpMethod.Get, "api/v3/environment-parameters"));
            State(card: true, init: true, pin: false);
            Assert.Equal((HttpStatusCode.BadRequest, "1500"), Send(HttpMethod.Get, "api/v3/environment-parameters"));

            // The environment the init stored for this card, as it was stored.
            GLOBALS.CARD_SERIAL_NUM = "WEBAPI-TEST";
            var db = new SQLControl();
            db.AddParam("@s", GLOBALS.CARD_SERIAL_NUM);
            // The delete keeps repeated runs against the kept database from adding a second row
            // for this serial.
            db.ExecQuery("DELETE FROM Card WHERE CardSerial = ?;");
            db.AddParam("@s", GLOBALS.CARD_SERIAL_NUM);
            db.AddParam("@e", "{\"environmentName\":\"Test\"}");
            db.ExecQuery("INSERT INTO Card (CardSerial, Environment) VALUES (?, ?);");
            State(card: true, init: true, pin: true);
            Assert.Equal((HttpStatusCode.OK, "{\"environmentName\":\"Test\"}"), Send(HttpMethod.Get, "api/v3/environment-parameters"));
            // No row for the inserted card: the error code goes out as a failure.
            GLOBALS.CARD_SERIAL_NUM = "WEBAPI-NONE";
            // A card without a row gives 1999 with status 400.
            Assert.Equal((HttpStatusCode.BadRequest, "1999"), Send(HttpMethod.Get, "api/v3/environment-parameters"));
        }

        [Fact]
        public void Invoices_check_card_then_init_then_pin_and_get_answers_the_saved_invoice()
        {
            // A last invoice later than the clock refuses the request before any other check.
            GLOBALS.LAST_INV_TIME = DateTime.Now.AddMinutes(5);
            // A last invoice five minutes ahead refuses the request with 1999 and status 200,
            // whatever flags earlier tests left.
            Assert.Equal((HttpStatusCode.OK, "1999"), Send(HttpMethod.Post, "api/v3/invoices", "{}"));
            GLOBALS.LAST_INV_TIME = DateTime.Now;
            State(card: false, init: false, pin: false);
            // POST answers a missing card or PIN with status 200 and a missing init with 400. GET
            // answers card and init failures with 400 and a missing PIN with 200.
            Assert.Equal((HttpStatusCode.OK, "1300"), Send(HttpMethod.Post, "api/v3/invoices", "{}"));
            Assert.Equal((HttpStatusCode.BadRequest, "1300"), Send(HttpMethod.Get, "api/v3/invoices/r1"));
            State(card: true, init: false, pin: false);
            Assert.Equal((HttpStatusCode.BadRequest, "2400"), Send(HttpMethod.Post, "api/v3/invoices", "{}"));
            Assert.Equal((HttpStatusCode.BadRequest, "2400"), Send(HttpMethod.Get, "api/v3/invoices/r1"));
            State(card: true, init: true, pin: false);
            Assert.Equal((HttpStatusCode.OK, "1500"), Send(HttpMethod.Post, "api/v3/invoices", "{}"));
            Assert.Equal((HttpStatusCode.OK, "1500"), Send(HttpMethod.Get, "api/v3/invoices/r1"));

            // GET answers the invoice that POST last saved under the request id.
            State(card: true, init: true, pin: true);
            // Writes webapi-r1.JSON in the current directory. It is deleted before the assertion
            // so the file goes even when the assertion fails.
            new LastInvoiceMaker().SaveLastInvoice("webapi-r1", "{\"invoiceNumber\":\"T-1\"}");
            var (code, body) = Send(HttpMethod.Get, "api/v3/invoices/webapi-r1");
            File.Delete("webapi-r1.JSON");
            // Trim drops any whitespace around the saved text before the comparison.
            Assert.Equal((HttpStatusCode.OK, "{\"invoiceNumber\":\"T-1\"}"), (code, body.Trim()));
        }

        [Fact]
        public void Pin_with_the_card_refuses_a_wrong_one_blocks_past_the_tries_and_takes_the_right_one()
        {
            Booted();
            CardTests.RestoreTries();
            try
            {
                // The first wrong PIN gives 2100. The second is not checked, and the third gives
                // 2110 and blocks the card.
                Assert.Equal("\"2100\"", Send(HttpMethod.Post, "api/v3/pin", "1111").Item2);
                Send(HttpMethod.Post, "api/v3/pin", "1111");
                Assert.Equal("\"2110\"", Send(HttpMethod.Post, "api/v3/pin", "1111").Item2);
                Assert.True(GLOBALS.CARD_BLOCKED);
            }
            finally
            {
                // Restores the tries and the flag even after a failed assertion, so the later
                // tests can still use the card.
                CardTests.RestoreTries();
                GLOBALS.CARD_BLOCKED = false;
            }
            // A token still valid spares the TaxCore login.
            GLOBALS.ALWAYS_AUTHENTICATE = false;
            GLOBALS.TOKEN = "token";
            GLOBALS.TokenLife = DateTime.Now.AddHours(1);
            Assert.Equal("\"0100\"", Send(HttpMethod.Post, "api/v3/pin", "4321").Item2);
            Assert.True(GLOBALS.PIN_OK);
        }

        [Fact]
        public void Status_with_the_card_answers_its_version_and_the_tax_rates()
        {
            Booted();
            JObject status = JObject.Parse(Send(HttpMethod.Get, "api/v3/status").Item2);
            Assert.Equal("3.1.0", (string)status["secureElementVersion"]); // stubs/vcard/vcard.json
            // With card, init and PIN all in order, the first gsc entry is 0100.
            Assert.Equal("0100", (string)status["gsc"][0]);
            Assert.Equal(new[] { "A", "B" }, status["currentTaxRates"]["taxCategories"][0]["taxRates"].Select(r => (string)r["label"]));
        }

        [Fact]
        public void Invoice_with_two_items_is_signed_by_the_card_and_adds_an_invs_row()
        {
            Booted();
            // Header fields of 80 to 159 characters are printed whole, over three and four lines.
            GLOBALS.PREDUZECE = new string('p', 78) + "#" + new string('p', 21);
            GLOBALS.ADRESA = new string('a', 78) + "#" + new string('a', 39) + "#" + new string('a', 21);
            var db = new SQLControl();
            db.ExecQuery("SELECT * FROM Invs;");
            int rows = db.RecordCount;
            string item = "{{\"name\":\"{0}\",\"quantity\":\"1\",\"unitPrice\":\"{1}\",\"labels\":[\"{2}\"],\"totalAmount\":{1}}}";
            // Two items, 200 at rate A and 150 at rate B, paid with 350 in cash.
            string body = Send(HttpMethod.Post, "api/v3/invoices", "{\"invoiceType\":\"Normal\",\"transactionType\":\"Sale\",\"payment\":[{\"amount\":350,\"paymentType\":\"Cash\"}],\"items\":["
                + string.Format(item, "Hleb", 200, "A") + "," + string.Format(item, "Mleko", 150, "B") + "]}").Item2;
            JObject inv = JObject.Parse(body);
            Assert.Equal(350.0, (double)inv["totalAmount"]);
            // The number is the card serial twice, then the total counter, for example
            // VCARD001-VCARD001-5.
            Assert.Equal("VCARD001-VCARD001-" + inv["totalCounter"], (string)inv["invoiceNumber"]);
            // Tax is taken out of gross amounts: 200 × 20 / 120 = 33.3333 and 150 × 10 / 110 =
            // 13.6364, to four places.
            Assert.Equal(new[] { 33.3333, 13.6364 }, inv["taxItems"].Select(t => (double)t["amount"]));
            Assert.Contains("Mleko (B)", (string)inv["journal"]);
            Assert.Equal(3, ((string)inv["journal"]).Count(c => c == '#'));
            Assert.StartsWith(GLOBALS.VERIFY_URL, (string)inv["verificationUrl"]);
            Assert.NotEmpty((string)inv["verificationQRCode"]);
            db.ExecQuery("SELECT * FROM Invs;");
            // Signing the invoice adds exactly one Invs row.
            Assert.Equal(rows + 1, db.RecordCount);
        }
    }
}
