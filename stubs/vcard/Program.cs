// Stands in for the tax authority's secure-element smart card and its reader: a virtual card
// that plugs into Debian's vsmartcard-vpcd driver of pcscd (reader "Virtual PCD 00 00"), so
// ZenvoZa reaches it through PC/SC exactly as it reaches a real card.
//
// vpcd protocol (TCP 127.0.0.1:35963, the card connects to the driver): every frame is a 2-byte
// big-endian length and the data. A 1-byte frame is 0 power off, 1 power on, 2 reset, 4 ATR
// request (answered with the ATR); anything longer is a command APDU, answered with the
// response APDU. Closing the connection takes the card out of the reader.
//
// Usage: dotnet run --project stubs/vcard (or stubs/vcard/run.sh start|stop).
// Settings: stubs/vcard/vcard.json. State (keys, certificate, counters): stubs/state/, or
// $ZENVOZA_STUB_STATE when set.
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;

namespace VCard;

public static class Program
{
    // vpcd serves two readers: "Virtual PCD 00 00" on 35963 and "Virtual PCD 00 01" on 35964.
    static readonly int VpcdPort = int.TryParse(Environment.GetEnvironmentVariable("VPCD_PORT"), out int port) ? port : 35963;

    public static void Main()
    {
        string projectDir = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "ProjectDir").Value;
        string stateDir = Environment.GetEnvironmentVariable("ZENVOZA_STUB_STATE");
        if (string.IsNullOrEmpty(stateDir))
        {
            stateDir = Path.Combine(projectDir, "..", "state");
        }
        stateDir = Path.GetFullPath(stateDir);
        Directory.CreateDirectory(stateDir);

        var options = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip };
        Settings settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(projectDir, "vcard.json")), options);

        CardFiles files = CardSetup.Ensure(settings, stateDir);
        var card = new SecureElement(settings, files, stateDir);
        Console.WriteLine($"vcard: card {settings.Serial}, state in {stateDir}");

        while (true)
        {
            try
            {
                using var tcp = new TcpClient();
                tcp.Connect("127.0.0.1", VpcdPort);
                tcp.NoDelay = true;
                NetworkStream stream = tcp.GetStream();
                Console.WriteLine("vcard: inserted into vpcd on port " + VpcdPort);
                byte[] frame;
                bool ready = false;
                while ((frame = ReadFrame(stream)) != null)
                {
                    byte[] answer = card.Process(frame);
                    if (answer != null)
                    {
                        if (!ready && frame.Length == 1)
                        {
                            // pcscd has powered the card and read its ATR: it is in the reader.
                            ready = true;
                            Console.WriteLine("vcard: ATR read, card ready in the reader");
                        }
                        stream.Write([(byte)(answer.Length >> 8), (byte)answer.Length]);
                        stream.Write(answer);
                    }
                }
                Console.WriteLine("vcard: vpcd closed the connection");
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException)
            {
                // pcscd not running yet, or restarted: try again.
            }
            Thread.Sleep(1000);
        }
    }

    static byte[] ReadFrame(NetworkStream stream)
    {
        byte[] head = new byte[2];
        if (!ReadAll(stream, head))
        {
            return null;
        }
        byte[] data = new byte[(head[0] << 8) | head[1]];
        return ReadAll(stream, data) ? data : null;
    }

    static bool ReadAll(NetworkStream stream, byte[] buffer)
    {
        int done = 0;
        while (done < buffer.Length)
        {
            int n = stream.Read(buffer, done, buffer.Length - done);
            if (n == 0)
            {
                return false;
            }
            done += n;
        }
        return true;
    }
}

public class Settings
{
    public string Pin { get; set; }
    public int PinTries { get; set; }
    public decimal AmountLimit { get; set; }
    public string Version { get; set; }
    public string Serial { get; set; }
    public string CommonName { get; set; }
    public string Company { get; set; }
    public string ShopName { get; set; }
    public string Street { get; set; }
    public string City { get; set; }
    public string Municipality { get; set; }
    public string Pib { get; set; }
    public string EnvironmentOid { get; set; }
}
