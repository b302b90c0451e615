// Stand-in for the tax authority's time server (the host of the SetTimeServerUrl command): an
// SNTP server (RFC 4330) on UDP that answers each client request with this machine's clock plus
// the configured offset, so the L-PFR's NTP difference is the one this server's clock gives.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace TaxCoreStub
{
    static class Sntp
    {
        private static readonly DateTime Era = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static void Start(string host, int port, TimeSpan offset)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(host), port));
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        var packet = await udp.ReceiveAsync();
                        DateTime received = DateTime.UtcNow + offset;
                        byte[] query = packet.Buffer;
                        // Only client requests (mode 3) of at least the 48-byte header are answered.
                        if (query.Length < 48 || (query[0] & 7) != 3) continue;
                        byte[] reply = new byte[48];
                        reply[0] = (byte)((query[0] & 0x38) | 4);   // LI 0, the client's version, mode 4 (server)
                        reply[1] = 1;                                // stratum 1: its own reference clock
                        reply[2] = query[2];                         // poll interval as asked
                        reply[3] = 0xEC;                             // precision 2^-20 s
                        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(8), 0x10);   // root dispersion
                        "LOCL"u8.CopyTo(reply.AsSpan(12));           // reference identifier
                        Write(reply, 16, received);                  // reference time
                        Array.Copy(query, 40, reply, 24, 8);         // originate = client's transmit time
                        Write(reply, 32, received);                  // receive time
                        Write(reply, 40, DateTime.UtcNow + offset);  // transmit time
                        await udp.SendAsync(reply, reply.Length, packet.RemoteEndPoint);
                    }
                    catch (SocketException ex)
                    {
                        Console.Error.WriteLine("SNTP: " + ex.Message);
                    }
                }
            });
        }

        // 32-bit seconds since 1900 and a 32-bit binary fraction, big-endian.
        private static void Write(byte[] buffer, int at, DateTime time)
        {
            long ticks = (time - Era).Ticks;
            BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(at), (uint)(ticks / TimeSpan.TicksPerSecond));
            BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(at + 4), (uint)((ticks % TimeSpan.TicksPerSecond << 32) / TimeSpan.TicksPerSecond));
        }
    }
}
