// Stand-in for the tax authority's TaxCore API server (TaxCore.API, the /api/v3/sdc/... REST
// service that the L-PFR reaches at the card certificate's PORTAL_URI) and for its time server,
// so that ZenvoZa runs on a machine without them. HTTP on $TAXCORE_HOST (127.0.0.1):$TAXCORE_PORT (7580), SNTP on
// UDP $TAXCORE_HOST:123 (Sntp.cs).
// It hands out tokens, the initialisation commands and pending commands, takes command
// acknowledgements and status notices, decrypts and checks audit packages with the tax-authority
// private key that the virtual card stand-in creates (<state>/taxauthority.xml), and answers a
// start-of-audit request with a ForwardProofOfAudit command: the auditRequestPayload signed with
// that key (RSA PKCS#1 v1.5, SHA-256), 256 bytes, which the card checks with the public key.
// The card's data encrypted to that key is read as stubs/vcard lays it out (SecureElement.cs).
// <state> is $ZENVOZA_STUB_STATE or stubs/state; this program keeps its own state in
// <state>/taxcore/ (state.json: tokens, commands, audits; audits/: the decrypted packages).
// $TAXCORE_CLOCK_OFFSET_MS sets how far its clock (as SNTP gives it) runs ahead of this machine's.
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using TaxCoreStub;

string Host = Environment.GetEnvironmentVariable("TAXCORE_HOST") is { Length: > 0 } host ? host : "127.0.0.1";
int port = int.TryParse(Environment.GetEnvironmentVariable("TAXCORE_PORT"), out int p) ? p : 7580;
string baseUrl = $"http://{Host}:{port}";
TimeSpan clockOffset = TimeSpan.FromMilliseconds(
    double.TryParse(Environment.GetEnvironmentVariable("TAXCORE_CLOCK_OFFSET_MS"), out double ms) ? ms : 0);
string stateDir = Environment.GetEnvironmentVariable("ZENVOZA_STUB_STATE") is { Length: > 0 } env ? env
    : Path.GetFullPath(typeof(Store).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "StubState").Value!);

var store = new Store(Path.Combine(stateDir, "taxcore"));
var authority = new TaxAuthority(Path.Combine(stateDir, "taxauthority.xml"));
Sntp.Start(Host, 123, clockOffset);

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(baseUrl);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
var app = builder.Build();

// The online probe (appSettings OnlineProbeUrl): GET from TaxCoreApi.CheckOnline, HEAD from
// NetworkStateMonitor.CheckInternet.
app.MapMethods("/", new[] { "GET", "HEAD" }, () => Results.Text("TaxCore stand-in\n"));

// The token is the only credential of the other /sdc calls. The real server first authenticates
// the card's TLS client certificate; over plain HTTP there is none to check.
app.MapGet("/api/v3/sdc/token", () =>
{
    var (token, expiresAt) = store.NewToken(TimeSpan.FromHours(1));
    Log($"token issued, expires {expiresAt:O}");
    return Results.Json(new { token, expiresAt = expiresAt.ToString("O") });
});

// The initialisation commands, built anew on each call for this server.
app.MapGet("/api/v3/sdc/commands", (HttpRequest req) =>
{
    if (Refused(req) is { } refusal) return refusal;
    var commands = store.Issue(new[]
    {
        (CommandType.SetTaxRates, TaxRates.Payload),
        (CommandType.SetTimeServerUrl, Host),
        (CommandType.SetVerificationUrl, $"{baseUrl}/v/?vl="),
        (CommandType.SetTaxCoreConfiguration, JsonSerializer.Serialize(new
        {
            organizationName = "Tax authority (local stand-in)",
            supportedLanguages = new[] { "sr-Latn-RS", "en-US" },
            serverTimeZone = "Central Europe Standard Time",
            street = "Local",
            city = "Localhost",
            country = "RS",
            endpoints = new { taxpayerAdminPortal = $"{baseUrl}/tap/", taxCoreApi = $"{baseUrl}/", vsdc = $"{baseUrl}/vsdc/", root = $"{baseUrl}/" },
            environmentName = "Local stand-in",
            logo = $"{baseUrl}/logo.png",
            ntpServer = Host,
        }, Json.Relaxed)),
    }, queue: false);
    Log($"initialisation commands issued: {string.Join(", ", commands.Select(c => c.commandId))}");
    return Results.Json(commands);
});

// Acknowledgement of one command: the body is the JSON boolean of its success.
app.MapPut("/api/v3/sdc/commands/{id}", async (string id, HttpRequest req) =>
{
    if (Refused(req) is { } refusal) return refusal;
    if (await ReadBool(req) is not bool success) return Results.BadRequest(new { message = "body must be true or false" });
    if (!store.Acknowledge(id, success)) return Results.NotFound(new { message = $"unknown command {id}" });
    Log($"command {id} acknowledged, success {success}");
    return Results.Ok();
});

// Status notice from a working device; the answer is the list of its pending commands.
app.MapPut("/api/v3/sdc/status", async (HttpRequest req) =>
{
    if (Refused(req) is { } refusal) return refusal;
    if (await ReadBool(req) is not bool online) return Results.BadRequest(new { message = "body must be true or false" });
    var pending = store.Status(online);
    Log($"status {(online ? "online" : "offline")}, {pending.Count} pending command(s)");
    return Results.Json(pending);
});

// Audit package of one invoice: AES-256 key and IV encrypted with the tax-authority public key,
// and the AES-CBC encrypted JSON { request, result }.
app.MapPost("/api/v3/sdc/audit", async (HttpRequest req) =>
{
    if (Refused(req) is { } refusal) return refusal;
    AuditPack? pack;
    try { pack = await JsonSerializer.DeserializeAsync<AuditPack>(req.Body, Json.Relaxed); }
    catch (JsonException) { pack = null; }
    if (pack?.key is null || pack.iv is null || pack.payload is null)
        return Results.BadRequest(new { status = AuditStatus.NotVerified, message = "key, iv and payload are required" });
    var rsa = authority.Key();
    if (rsa is null)
        return Results.Json(new { status = AuditStatus.NotVerified, message = "no tax-authority key yet" }, statusCode: 503);
    var (status, reason, number, content) = Audits.Check(pack, rsa);
    store.RecordAudit(number, status, reason, content);
    Log($"audit {number ?? "?"}: status {status}{(reason is null ? "" : " - " + reason)}");
    if (status == AuditStatus.NotVerified)
        return Results.BadRequest(new { status, message = reason });
    return Results.Json(new { status, commands = status == AuditStatus.Verified ? store.Pending() : new List<Command>() });
});

// Start of an audit: the card's request payload with its sum and limit. The proof of audit is
// queued for the device as a ForwardProofOfAudit command.
app.MapPost("/api/v3/sdc/audit-proof", async (HttpRequest req) =>
{
    if (Refused(req) is { } refusal) return refusal;
    JsonNode? body;
    try { body = await JsonNode.ParseAsync(req.Body); }
    catch (JsonException) { body = null; }
    byte[] request;
    try { request = Convert.FromBase64String((string?)body?["auditRequestPayload"] ?? ""); }
    catch (Exception ex) when (ex is FormatException or InvalidOperationException) { request = Array.Empty<byte>(); }
    if (request.Length == 0) return Results.BadRequest(new { message = "auditRequestPayload (base64) is required" });
    var rsa = authority.Key();
    if (rsa is null) return Results.Json(new { message = "no tax-authority key yet" }, statusCode: 503);
    // The request starts with 256 bytes encrypted to the tax authority: time 8, serial 20, sum 7,
    // limit 7, ...; the sum and limit sent alongside must be the card's.
    byte[] inner;
    try { inner = rsa.Decrypt(request.AsSpan(0, Math.Min(256, request.Length)).ToArray(), RSAEncryptionPadding.Pkcs1); }
    catch (CryptographicException) { inner = Array.Empty<byte>(); }
    if (inner.Length < 42) return Results.BadRequest(new { message = "auditRequestPayload is not the card's request to this tax authority" });
    long cardSum = BigEndian(inner, 28, 7), cardLimit = BigEndian(inner, 35, 7);
    if ((long?)body?["sum"] != cardSum || (long?)body?["limit"] != cardLimit)
        return Results.BadRequest(new { message = $"sum {body?["sum"]} and limit {body?["limit"]} are not the card's {cardSum} and {cardLimit}" });
    byte[] proof = rsa.SignData(request, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var command = store.Issue(new[] { (CommandType.ForwardProofOfAudit, Convert.ToBase64String(proof)) }, queue: true)[0];
    Log($"audit request of {Encoding.ASCII.GetString(inner, 8, 20).TrimEnd('\0')} (sum {cardSum}, limit {cardLimit}): proof queued as command {command.commandId}");
    return Results.Ok();
});

// The tax authority's encryption certificate (its public key), DER in a JSON string; no token.
app.MapGet("/api/v3/encryption-certificate", () =>
{
    var der = authority.CertificateDer();
    if (der is null) return Results.Json(new { message = "no tax-authority key yet" }, statusCode: 503);
    return Results.Text("\"" + Convert.ToBase64String(der) + "\"", "application/json");
});

Log($"TaxCore stand-in on {baseUrl}, SNTP on udp {Host}:123 (clock offset {clockOffset}), state in {stateDir}");
app.Run();

IResult? Refused(HttpRequest req)
{
    string? token = req.Headers["TaxCoreAuthenticationToken"];
    if (string.IsNullOrEmpty(token)) return Unauthorised(req, "missing TaxCoreAuthenticationToken");
    if (!store.ValidToken(token)) return Unauthorised(req, "unknown or expired token");
    return null;
}

IResult Unauthorised(HttpRequest req, string message)
{
    Log($"{req.Method} {req.Path}: refused, {message}");
    return Results.Json(new { message }, statusCode: 401);
}

static async Task<bool?> ReadBool(HttpRequest req)
{
    using var reader = new StreamReader(req.Body);
    string text = (await reader.ReadToEndAsync()).Trim();
    return bool.TryParse(text, out bool value) ? value : null;
}

static long BigEndian(byte[] data, int at, int length) => data.Skip(at).Take(length).Aggregate(0L, (v, b) => v << 8 | b);

static void Log(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {message}");

namespace TaxCoreStub
{
    // Command types as the TaxCore API numbers them.
    static class CommandType
    {
        public const int SetTaxRates = 0, SetTimeServerUrl = 1, SetVerificationUrl = 2,
            ForwardProofOfAudit = 5, SetTaxCoreConfiguration = 7;
    }

    // Audit package statuses as the TaxCore API numbers them; 4 is the only acceptance.
    static class AuditStatus
    {
        public const int NotVerified = 0, SignatureInvalid = 2, InternalDataInvalid = 3, Verified = 4, TaxGroupUnknown = 5;
    }

    static class Json
    {
        public static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    }

    record Command(string commandId, int type, string payload, string? uid);

    record AuditPack(string? key, string? iv, string? payload);

    // The tax rates this server publishes (SetTaxRates payload, a list of groups).
    static class TaxRates
    {
        public const int GroupId = 1;

        public static readonly string Payload = JsonSerializer.Serialize(new[]
        {
            new
            {
                validFrom = "2020-01-01T00:00:00",
                groupId = GroupId,
                taxCategories = new[]
                {
                    new { name = "VAT", categoryType = 0, taxRates = new[] { new { rate = 20.0, label = "A" }, new { rate = 10.0, label = "B" } }, orderId = 1 },
                    new { name = "VAT-EXCL", categoryType = 0, taxRates = new[] { new { rate = 0.0, label = "C" } }, orderId = 2 },
                    new { name = "N-TAX", categoryType = 0, taxRates = new[] { new { rate = 0.0, label = "N" } }, orderId = 3 },
                },
            },
        }, Json.Relaxed);
    }

    static class Audits
    {
        // Decrypts the package and checks that what the card signed belongs to the invoice: the
        // invoice number is requestedBy-signedBy-totalCounter, the signed total is the sum of the
        // items, a signature is present, the internal data (its first 256 bytes) is encrypted to the
        // tax authority, and the tax group is one published here.
        public static (int status, string? reason, string? number, string? content) Check(AuditPack pack, RSA rsa)
        {
            string content;
            try
            {
                byte[] key = rsa.Decrypt(Convert.FromBase64String(pack.key!), RSAEncryptionPadding.Pkcs1);
                byte[] iv = rsa.Decrypt(Convert.FromBase64String(pack.iv!), RSAEncryptionPadding.Pkcs1);
                if (key.Length != 32 || iv.Length != 16)
                    return (AuditStatus.NotVerified, $"key of {key.Length} and IV of {iv.Length} bytes, expected 32 and 16", null, null);
                using var aes = Aes.Create();
                aes.Key = key;
                content = Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(pack.payload!), iv, PaddingMode.PKCS7)).TrimStart('\uFEFF');
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                return (AuditStatus.NotVerified, "cannot decrypt: " + ex.Message, null, null);
            }

            JsonNode? request, result;
            try
            {
                var doc = JsonNode.Parse(content);
                request = doc?["request"];
                result = doc?["result"];
            }
            catch (JsonException ex)
            {
                return (AuditStatus.NotVerified, "payload is not JSON: " + ex.Message, null, content);
            }
            string? number = (string?)result?["invoiceNumber"];
            if (request?["items"] is not JsonArray items || items.Count == 0 || number is null)
                return (AuditStatus.NotVerified, "request items or result invoiceNumber missing", number, content);

            try
            {
                string expected = $"{(string?)result!["requestedBy"]}-{(string?)result["signedBy"]}-{(int?)result["totalCounter"]}";
                if (number != expected)
                    return (AuditStatus.SignatureInvalid, $"invoice number {number} is not {expected}", number, content);
                if (string.IsNullOrEmpty((string?)result["signature"]))
                    return (AuditStatus.SignatureInvalid, "signature missing", number, content);
                double sum = items.Sum(i => (double?)i?["totalAmount"] ?? 0);
                double total = (double?)result["totalAmount"] ?? double.NaN;
                if (!(Math.Abs(sum - total) < 0.005))
                    return (AuditStatus.SignatureInvalid, $"signed total {total} is not the items' sum {sum}", number, content);
                byte[] internalData = Convert.FromBase64String((string?)result["encryptedInternalData"] ?? "");
                try { rsa.Decrypt(internalData.AsSpan(0, Math.Min(256, internalData.Length)).ToArray(), RSAEncryptionPadding.Pkcs1); }
                catch (CryptographicException) { return (AuditStatus.InternalDataInvalid, "internal data is not encrypted to the tax authority key", number, content); }
                if ((int?)result["taxGroupRevision"] != TaxRates.GroupId)
                    return (AuditStatus.TaxGroupUnknown, $"tax group {result["taxGroupRevision"]} was not published", number, content);
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException)
            {
                return (AuditStatus.NotVerified, "unexpected field type: " + ex.Message, number, content);
            }
            return (AuditStatus.Verified, null, number, content);
        }
    }

    // The tax-authority key pair written by the virtual card stand-in; re-read when the file changes.
    class TaxAuthority(string path)
    {
        private readonly object gate = new();
        private DateTime stamp;
        private RSA? rsa;
        private byte[]? certificate;

        public RSA? Key()
        {
            lock (gate)
            {
                if (!File.Exists(path)) return null;
                var written = File.GetLastWriteTimeUtc(path);
                if (rsa is null || written != stamp)
                {
                    var key = RSA.Create();
                    key.FromXmlString(File.ReadAllText(path));
                    rsa = key;
                    stamp = written;
                    certificate = null;
                }
                return rsa;
            }
        }

        public byte[]? CertificateDer()
        {
            var key = Key();
            if (key is null) return null;
            lock (gate)
            {
                if (certificate is null)
                {
                    var request = new CertificateRequest("CN=TaxCore Encryption (local stand-in), O=Poreska Uprava, C=RS", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true));
                    using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
                    certificate = cert.Export(X509ContentType.Cert);
                }
                return certificate;
            }
        }
    }

    // Tokens, issued and pending commands, and received audits, saved in state.json after each change.
    class Store
    {
        public class Data
        {
            public Dictionary<string, DateTimeOffset> Tokens { get; set; } = new();
            public Dictionary<string, Command> Issued { get; set; } = new();
            public Dictionary<string, bool> Acknowledged { get; set; } = new();
            public List<string> Pending { get; set; } = new();
            public DateTimeOffset? LastStatus { get; set; }
            public List<Received> Audits { get; set; } = new();
        }

        public record Received(string? InvoiceNumber, int Status, string? Reason, DateTimeOffset At);

        private readonly object gate = new();
        private readonly string dir;
        private readonly Data data;

        public Store(string dir)
        {
            this.dir = dir;
            Directory.CreateDirectory(Path.Combine(dir, "audits"));
            string file = Path.Combine(dir, "state.json");
            data = File.Exists(file) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(file)) ?? new Data() : new Data();
        }

        public (string token, DateTimeOffset expiresAt) NewToken(TimeSpan life)
        {
            lock (gate)
            {
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                var expiresAt = DateTimeOffset.Now.Add(life);
                foreach (var old in data.Tokens.Where(t => t.Value < DateTimeOffset.Now).Select(t => t.Key).ToList())
                    data.Tokens.Remove(old);
                data.Tokens[token] = expiresAt;
                Save();
                return (token, expiresAt);
            }
        }

        public bool ValidToken(string token)
        {
            lock (gate) return data.Tokens.TryGetValue(token, out var expiresAt) && expiresAt > DateTimeOffset.Now;
        }

        public List<Command> Issue(IEnumerable<(int type, string payload)> commands, bool queue)
        {
            lock (gate)
            {
                var issued = commands.Select(c => new Command(Guid.NewGuid().ToString(), c.type, c.payload, null)).ToList();
                foreach (var command in issued)
                {
                    data.Issued[command.commandId] = command;
                    if (queue) data.Pending.Add(command.commandId);
                }
                Save();
                return issued;
            }
        }

        // A command is processed once acknowledged, whatever its success; it is no longer pending.
        public bool Acknowledge(string id, bool success)
        {
            lock (gate)
            {
                if (!data.Issued.ContainsKey(id)) return false;
                data.Acknowledged[id] = success;
                data.Pending.Remove(id);
                Save();
                return true;
            }
        }

        public List<Command> Status(bool online)
        {
            lock (gate)
            {
                data.LastStatus = DateTimeOffset.Now;
                Save();
                return Pending();
            }
        }

        public List<Command> Pending()
        {
            lock (gate) return data.Pending.Select(id => data.Issued[id]).ToList();
        }

        public void RecordAudit(string? number, int status, string? reason, string? content)
        {
            lock (gate)
            {
                var at = DateTimeOffset.Now;
                data.Audits.Add(new Received(number, status, reason, at));
                if (content is not null)
                {
                    string name = string.Concat((number ?? "unknown").Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_'));
                    File.WriteAllText(Path.Combine(dir, "audits", $"{name}.{at:yyyyMMddHHmmssfff}.json"), content);
                }
                Save();
            }
        }

        private void Save()
        {
            string file = Path.Combine(dir, "state.json");
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            File.Move(file + ".tmp", file, true);
        }
    }
}
