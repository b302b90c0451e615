// Replaces the GuerrillaNtp package (not served here) with the members BootFunctions.SetNtp calls:
// NtpClient(IPAddress, int), GetCorrectionOffset() and Dispose(). It does a real SNTP (RFC 4330)
// exchange over UDP with the given server.
using System;
using System.Net;
using System.Net.Sockets;

namespace GuerrillaNtp
{
    public class NtpClient : IDisposable
    {
        private static readonly DateTime Era = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly Socket socket;

        public NtpClient(IPAddress host, int port)
        {
            socket = new Socket(host.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.ReceiveTimeout = 1000;
            socket.Connect(new IPEndPoint(host, port));
        }

        /// <summary>
        /// The time to add to the local clock to get the server's: ((T2 - T1) + (T3 - T4)) / 2 from
        /// the request's send (T1), the server's receive (T2) and transmit (T3) and the reply's
        /// arrival (T4). A timeout throws SocketException; a reply that is not the server's answer to
        /// this request throws InvalidOperationException.
        /// </summary>
        public TimeSpan GetCorrectionOffset()
        {
            byte[] request = new byte[48];
            request[0] = 0x23; // LI 0, version 4, mode 3 (client)
            DateTime t1 = DateTime.UtcNow;
            WriteTimestamp(request, 40, t1);
            socket.Send(request);

            byte[] reply = new byte[512];
            int length = socket.Receive(reply);
            DateTime t4 = DateTime.UtcNow;
            int mode = reply[0] & 7;
            if (length < 48 || (mode != 4 && mode != 5) || reply[1] == 0)
                throw new InvalidOperationException("Not an NTP server reply.");
            for (int i = 0; i < 8; i++)
            {
                if (reply[24 + i] != request[40 + i])
                    throw new InvalidOperationException("NTP reply does not answer this request.");
            }
            DateTime t2 = ReadTimestamp(reply, 32);
            DateTime t3 = ReadTimestamp(reply, 40);
            return TimeSpan.FromTicks(((t2 - t1) + (t3 - t4)).Ticks / 2);
        }

        public void Dispose()
        {
            socket.Close();
        }

        private static void WriteTimestamp(byte[] buffer, int offset, DateTime time)
        {
            long ticks = (time - Era).Ticks;
            ulong seconds = (ulong)(ticks / TimeSpan.TicksPerSecond);
            ulong fraction = ((ulong)(ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond;
            ulong value = (seconds << 32) | fraction;
            for (int i = 0; i < 8; i++)
            {
                buffer[offset + i] = (byte)(value >> (56 - 8 * i));
            }
        }

        private static DateTime ReadTimestamp(byte[] buffer, int offset)
        {
            ulong value = 0;
            for (int i = 0; i < 8; i++)
            {
                value = (value << 8) | buffer[offset + i];
            }
            ulong seconds = value >> 32;
            // Seconds with the top bit clear belong to the era that starts in 2036.
            if ((seconds & 0x80000000) == 0)
                seconds += 0x100000000;
            ulong fraction = value & 0xFFFFFFFF;
            return Era.AddTicks((long)seconds * TimeSpan.TicksPerSecond + (long)((fraction * TimeSpan.TicksPerSecond) >> 32));
        }
    }
}
