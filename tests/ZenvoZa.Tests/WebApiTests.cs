using System;
using System.IO;
using System.IO.Compression;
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
            if (!File.Exists(Path.Combine(dir, "DatabaseProc.accdb")))
                ZipFile.ExtractToDirectory(Path.Combine(dir, "emptyDb.zip"), dir);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _host = WebApp.Start<Startup>("http://127.0.0.1:" + port);
            _client.BaseAddress = new Uri("http://127.0.0.1:" + port + "/");
            GLOBALS.WORK_OFFLINE = true; // no probe of the public hosts
        }

        public void Dispose()
        {
            _client.Dispose();
            _host.Dispose();
        }

        private static void State(bool card, bool init, bool pin)
        {
            GLOBALS.CARD_HAVE = card;
            GLOBALS.INIT_COMPLETE = init;
            GLOBALS.PIN_OK = pin;
        }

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
            Assert.Equal((HttpStatusCode.OK, "\"1300\""), Send(HttpMethod.Post, "api/v3/pin", "1234"));
            State(card: true, init: true, pin: true);
            Assert.Equal((HttpStatusCode.OK, "\"2806\""), Send(HttpMethod.Post, "api/v3/pin", "12a4"));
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
            Assert.Equal(new[] { "1500", "1300", "0220" }, status["gsc"].ToObject<string[]>());
        }

        [Fact]
        public void Environment_parameters_checks_card_then_init_then_pin_and_answers_the_stored_environment()
        {
            State(card: false, init: false, pin: false);
            Assert.Equal((HttpStatusCode.BadRequest, "1300"), Send(HttpMethod.Get, "api/v3/environment-parameters"));
            State(card: true, init: false, pin: false);
            Assert.Equal((HttpStatusCode.BadRequest, "2400"), Send(HttpMethod.Get, "api/v3/environment-parameters"));
            State(card: true, init: true, pin: false);
            Assert.Equal((HttpStatusCode.BadRequest, "1500"), Send(HttpMethod.Get, "api/v3/environment-parameters"));

            // The environment the init stored for this card, as it was stored.
            GLOBALS.CARD_SERIAL_NUM = "WEBAPI-TEST";
            var db = new SQLControl();
            db.AddParam("@s", GLOBALS.CARD_SERIAL_NUM);
            db.ExecQuery("DELETE FROM Card WHERE CardSerial = ?;");
            db.AddParam("@s", GLOBALS.CARD_SERIAL_NUM);
            db.AddParam("@e", "{\"environmentName\":\"Test\"}");
            db.ExecQuery("INSERT INTO Card (CardSerial, Environment) VALUES (?, ?);");
            State(card: true, init: true, pin: true);
            Assert.Equal((HttpStatusCode.OK, "{\"environmentName\":\"Test\"}"), Send(HttpMethod.Get, "api/v3/environment-parameters"));
        }

        [Fact]
        public void Invoices_check_card_then_init_then_pin_and_get_answers_the_saved_invoice()
        {
            State(card: false, init: false, pin: false);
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
            new LastInvoiceMaker().SaveLastInvoice("webapi-r1", "{\"invoiceNumber\":\"T-1\"}");
            var (code, body) = Send(HttpMethod.Get, "api/v3/invoices/webapi-r1");
            File.Delete("webapi-r1.JSON");
            Assert.Equal((HttpStatusCode.OK, "{\"invoiceNumber\":\"T-1\"}"), (code, body.Trim()));
        }
    }
}
