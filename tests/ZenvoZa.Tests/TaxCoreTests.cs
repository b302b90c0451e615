/*
 * Drives the program's client of the tax server end to end: token requests, the commands run
 * during init, sending an invoice signed offline, proof of audit, and the clock offset taken over
 * SNTP. The constructor gives each test a clean start. It replaces the database beside the test
 * binaries with the empty one from the zip and adds the card's row. It moves the current directory
 * to a new temporary folder, where relative files such as the results file land. It then sets
 * GLOBALS as a booted, online program would leave them. Dispose undoes the directory change and
 * zeros the clock offset, because GLOBALS outlive each test instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZenvoZa.Tests
{
    /// <summary>
    /// The program's side of the TaxCore API against the stand-in that ./test.sh starts at
    /// $TAXCORE_URL (http://127.0.0.1:7580; its SNTP on that host, its clock ahead by
    /// $TAXCORE_CLOCK_OFFSET_MS), with the virtual card of CardTests. Each test has a fresh database
    /// holding the card's row, and a fresh temporary current directory.
    /// </summary>
    [Collection("GLOBALS")]
    public class TaxCoreTests : IDisposable
    {
        /// <summary>
        /// Falls back to the default address when the variable is unset.
        /// </summary>
        internal static readonly string Url = Environment.GetEnvironmentVariable("TAXCORE_URL") ?? "http://127.0.0.1:7580";
        private readonly string _oldDir = Environment.CurrentDirectory;
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test instance gets its own
        /// folder name.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "zenvoza-" + Guid.NewGuid().ToString("N"));
        private readonly SQLControl _db = new SQLControl();

        public TaxCoreTests()
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            // ExtractToDirectory throws if a file it would write already exists, so the old
            // database must go first; File.Delete does not throw when the file is missing.
            File.Delete(Path.Combine(appDir, "DatabaseProc.accdb"));
            ZipFile.ExtractToDirectory(Path.Combine(appDir, "emptyDb.zip"), appDir);
            // The card row that the token and the init flag are written to and that Cell later
            // reads back.
            _db.ExecQuery("INSERT INTO Card (CardSerial) VALUES ('VCARD001');");
            Directory.CreateDirectory(_dir);
            // From here on, relative paths such as VCARD001.results resolve inside the temporary
            // folder.
            Environment.CurrentDirectory = _dir;
            CardTests.RestoreTries();
            GLOBALS.READER = CardTests.Reader;
            GLOBALS.CARD_HAVE = GLOBALS.PIN_OK = true;
            GLOBALS.WORK_OFFLINE = GLOBALS.SE_BLOCKED = GLOBALS.IS_AUDIT_STARTED = false;
            GLOBALS.CARD_SERIAL_NUM = "VCARD001";
            GLOBALS.PIN = "4321";
            GLOBALS.PORTAL_URI = Url;
            // Starting without a token means any token seen later was obtained within the test.
            GLOBALS.TOKEN = "";
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _oldDir;
            Directory.Delete(_dir, true);
            // SetNtp leaves a measured offset in GLOBALS; zeroing it keeps that offset out of the
            // tests that follow.
            GLOBALS.NTP_DIFFERENCE = TimeSpan.Zero;
        }

        /// <summary>
        /// Runs a query and returns the first column of the first row that ExecQuery leaves in
        /// DBDT.
        /// </summary>
        private object Cell(string sql)
        {
            _db.ExecQuery(sql);
            return _db.DBDT.Rows[0][0];
        }

        [Fact]
        public void RequestToken_gets_a_token_the_server_takes_and_is_refused_without_pin_network_or_server_answer()
        {
            // The refusal causes are checked one at a time: no PIN, then offline, then a path the
            // server does not answer. Each condition is reset before the next, so only one cause
            // applies at a time.
            var api = new TaxCoreApi();
            GLOBALS.PIN = "";
            GLOBALS.PIN_OK = false;
            Assert.False(api.RequestToken());
            GLOBALS.PIN = "4321";
            GLOBALS.WORK_OFFLINE = true;
            Assert.False(api.RequestToken());
            GLOBALS.WORK_OFFLINE = false;
            GLOBALS.PORTAL_URI = Url + "/no-such-server";
            Assert.False(api.RequestToken());

            GLOBALS.PORTAL_URI = Url;
            // On success, the token's lifetime lies in the future and the same token is stored in
            // the card row. GetCommands with that token returns a JSON array.
            Assert.True(api.RequestToken());
            Assert.True(GLOBALS.TokenLife > DateTime.Now);
            Assert.Equal(GLOBALS.TOKEN, Cell("SELECT Token FROM Card;"));
            Assert.StartsWith("[", api.GetCommands());
        }

        [Fact]
        public void ExecCommands_runs_each_command_type_and_completes_the_init_only_when_all_succeed()
        {
            Assert.True(new TaxCoreApi().RequestToken());
            var boot = new BootFunctions();
            GLOBALS.INIT_COMPLETE = false;
            // Runs the commands the server queued for this card. These set the NTP host, the
            // verify URL, the API root and the tax rates checked below.
            boot.ExecCommands(new TaxCoreApi().GetCommands());
            Assert.True(GLOBALS.INIT_COMPLETE);
            Assert.Equal((byte)1, Cell("SELECT InitCompleted FROM Card;"));
            Assert.Equal(new Uri(Url).Host, GLOBALS.NTP_SERVER);
            Assert.Equal(Url + "/v/?vl=", GLOBALS.VERIFY_URL);
            Assert.Equal(Url + "/", GLOBALS.TAX_CORE_API);
            Assert.Equal(new[] { "A", "B" }, GLOBALS.CURRENT_TAX.taxCategories[0].taxRates.Select(r => r.label));
            // When every command succeeds, no results file is written in the temporary folder.
            Assert.False(File.Exists("VCARD001.results"));

            // A proof of audit and a directive that the card refuses fail and leave the init
            // undone; their results, which the server does not take, go to the results file.
            GLOBALS.INIT_COMPLETE = false;
            boot.ExecCommands("[{\"commandId\":\"p1\",\"type\":5,\"payload\":\"" + Convert.ToBase64String(new byte[256])
                + "\"},{\"commandId\":\"d1\",\"type\":8,\"payload\":\"" + Convert.ToBase64String(new byte[512]) + "\"}]");
            Assert.False(GLOBALS.INIT_COMPLETE);
            // The results are in command order, so p1 comes before d1.
            var results = JsonConvert.DeserializeObject<List<TaxCoreCommandResult>>(File.ReadAllText("VCARD001.results"));
            Assert.Equal(new[] { ("p1", false), ("d1", false) }, results.Select(r => (r.commandId, r.success)));
        }

        [Fact]
        public void CheckAndSend_sends_an_invoice_signed_offline_and_marks_it_sent()
        {
            GLOBALS.INIT_COMPLETE = true;
            GLOBALS.PIB = "100000009";
            GLOBALS.PREDUZECE = GLOBALS.MESTO_PRODAJA = GLOBALS.ADRESA = GLOBALS.OPSTINA = "Test";
            GLOBALS.VERIFY_URL = Url + "/v/?vl=";
            new BootFunctions().SetTaxToGlobal("[{\"validFrom\":\"2020-01-01T00:00:00\",\"groupId\":1,\"taxCategories\":[{\"name\":\"VAT\",\"categoryType\":0,\"taxRates\":[{\"rate\":20,\"label\":\"A\"}],\"orderId\":1}]}]");
            // Offline, with init done, the controller has the card sign the invoice without
            // sending it.
            GLOBALS.WORK_OFFLINE = true;
            var invoice = JsonConvert.DeserializeObject<RacunModel>("{\"invoiceType\":\"Normal\",\"transactionType\":\"Sale\",\"payment\":[{\"amount\":120,\"paymentType\":\"Cash\"}],"
                + "\"items\":[{\"name\":\"Hleb\",\"quantity\":\"1\",\"unitPrice\":\"120\",\"labels\":[\"A\"],\"totalAmount\":120}]}");
            // Post is called directly rather than over HTTP; the Request is set so the controller
            // can build its response.
            HttpResponseMessage response = new InvoicesController { Request = new HttpRequestMessage() }.Post(invoice);
            string number = (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["invoiceNumber"];
            string inAudit = "SELECT INAUDIT FROM Invs WHERE INVNUM = '" + number + "';";
            // INAUDIT 0 means not yet sent. CheckAndSend, once online, sends the invoice and sets
            // it to 1.
            Assert.Equal((byte)0, Cell(inAudit));

            GLOBALS.WORK_OFFLINE = false;
            new InvoiceChecker().CheckAndSend();
            Assert.Equal((byte)1, Cell(inAudit));
        }

        [Fact]
        public void Notify_runs_the_proof_of_audit_the_server_queued_and_deletes_the_audited_invoices()
        {
            // T-1 and T-2 are marked sent (INAUDIT 1); T-3 is not.
            foreach (var (num, sent) in new[] { ("T-1", 1), ("T-2", 1), ("T-3", 0) })
                _db.ExecQuery("INSERT INTO Invs (AUDIT, GUID, INVNUM, INAUDIT, ENV) VALUES ('{}', 'VCARD001', '" + num + "', " + sent + ", '0');");
            // Offline work starts no audit, even with a token still valid.
            Assert.True(new TaxCoreApi().RequestToken());
            GLOBALS.WORK_OFFLINE = true;
            new OnlineAuditSender().StartAudit();
            Assert.False(GLOBALS.IS_AUDIT_STARTED);

            GLOBALS.WORK_OFFLINE = false;
            new OnlineAuditSender().StartAudit();
            Assert.True(GLOBALS.IS_AUDIT_STARTED);

            // Notify ends the started audit and deletes only the sent rows, so T-3 is the single
            // row left. RecordCount reflects that last query.
            new NotifyOnlainControl().Notify();
            Assert.False(GLOBALS.IS_AUDIT_STARTED);
            Assert.Equal("T-3", Cell("SELECT INVNUM FROM Invs;"));
            Assert.Equal(1, _db.RecordCount);
        }

        [Fact]
        public void SetNtp_takes_the_offset_of_the_servers_clock_and_without_a_server_the_saved_one()
        {
            // The offset defaults to 0 when the variable is unset or unparsable. The ±200 ms
            // window accepts, for an offset of 3000, anything from 2800 to 3200.
            double offset = double.TryParse(Environment.GetEnvironmentVariable("TAXCORE_CLOCK_OFFSET_MS"), out double ms) ? ms : 0;
            var boot = new BootFunctions();
            GLOBALS.NTP_SERVER = new Uri(Url).Host;
            boot.SetNtp();
            Assert.InRange(GLOBALS.NTP_DIFFERENCE.TotalMilliseconds, offset - 200, offset + 200);

            TimeSpan measured = GLOBALS.NTP_DIFFERENCE;
            GLOBALS.NTP_DIFFERENCE = TimeSpan.Zero;
            // With no server and the difference zeroed, SetNtp must bring back the value measured
            // above. This shows the first call kept it.
            GLOBALS.NTP_SERVER = null;
            boot.SetNtp();
            Assert.Equal(measured, GLOBALS.NTP_DIFFERENCE);
        }
    }
}
