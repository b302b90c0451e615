using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenvoZa
{
    public enum SCardScopes
    {
        System = 2
    }

    public enum SCardShareModes
    {
        Shared = 2
    }

    public enum SCardProtocol
    {
        T1 = 2
    }

    /// <summary>
    /// PC/SC through winscard.dll; off Windows the exe config maps it to pcsclite
    /// (libpcsclite.so.1). pcsclite on 64-bit Linux has 8-byte DWORD, LONG and handles, so each of
    /// them is an IntPtr here, and the SCARD_IO_REQUEST header is built with the platform's word.
    /// One wrapper holds at most one context and one card connection.
    /// </summary>
    public class SCardWrapper
    {
        private const int SCARD_S_SUCCESS = 0;
        private const int SCARD_LEAVE_CARD = 0;

        private readonly SCardScopes Scope;
        private readonly SCardShareModes ShareMode;
        private readonly SCardProtocol Protocol;

        private IntPtr hContext = IntPtr.Zero;
        private IntPtr hCard = IntPtr.Zero;
        private IntPtr ActiveProtocol = IntPtr.Zero;

        public SCardWrapper(SCardScopes scope, SCardShareModes shareMode, SCardProtocol protocol)
        {
            Scope = scope;
            ShareMode = shareMode;
            Protocol = protocol;
        }

        /// <summary>
        /// Opens and releases its own context. Returns null when PC/SC is not running, no reader
        /// is attached or the call fails.
        /// </summary>
        public List<string> GetReaderList()
        {
            IntPtr ctx = IntPtr.Zero;
            if (SCardEstablishContext((IntPtr)(int)Scope, IntPtr.Zero, IntPtr.Zero, ref ctx) != SCARD_S_SUCCESS)
            {
                return null;
            }
            try
            {
                IntPtr size = IntPtr.Zero;
                if (SCardListReaders(ctx, null, null, ref size) != SCARD_S_SUCCESS)
                {
                    return null;
                }
                byte[] names = new byte[(int)size];
                if (SCardListReaders(ctx, null, names, ref size) != SCARD_S_SUCCESS)
                {
                    return null;
                }
                // A multi-string: names end in NUL and an empty name ends the list.
                List<string> readers = new List<string>();
                foreach (string name in Encoding.Default.GetString(names, 0, (int)size).Split('\0'))
                {
                    if (name != "")
                    {
                        readers.Add(name);
                    }
                }
                return readers;
            }
            finally
            {
                SCardReleaseContext(ctx);
            }
        }

        /// <summary>
        /// A context still held from an earlier call that did not finish is released first.
        /// </summary>
        public bool EstablishContext()
        {
            if (hContext != IntPtr.Zero)
            {
                ReleaseContext();
            }
            IntPtr ctx = IntPtr.Zero;
            if (SCardEstablishContext((IntPtr)(int)Scope, IntPtr.Zero, IntPtr.Zero, ref ctx) != SCARD_S_SUCCESS)
            {
                return false;
            }
            hContext = ctx;
            return true;
        }

        /// <summary>
        /// A failed connect releases the context, since the callers return without doing it and
        /// pcscd allows a process only 200 of them.
        /// </summary>
        public bool ConnectReader(string reader)
        {
            IntPtr card = IntPtr.Zero;
            IntPtr active = IntPtr.Zero;
            if (SCardConnect(hContext, reader, (IntPtr)(int)ShareMode, (IntPtr)(int)Protocol, ref card, ref active) != SCARD_S_SUCCESS)
            {
                ReleaseContext();
                return false;
            }
            hCard = card;
            ActiveProtocol = active;
            return true;
        }

        /// <summary>
        /// Apdu is hex (spaces are ignored). Returns the reply with SW1SW2 as uppercase hex, or ""
        /// when the command cannot be sent or the reply does not fit in BufferLength bytes.
        /// </summary>
        public string SendAPDU(string Apdu, int BufferLength)
        {
            int received;
            byte[] reply = Transmit(Apdu, BufferLength, out received);
            if (reply == null)
            {
                return "";
            }
            StringBuilder hex = new StringBuilder(received * 2);
            for (int i = 0; i < received; i++)
            {
                hex.Append(reply[i].ToString("X2"));
            }
            return hex.ToString();
        }

        /// <summary>
        /// Returns the whole BufferLength-byte receive buffer, the reply followed by zeros, or an
        /// empty array when the command cannot be sent.
        /// </summary>
        public byte[] SendAPDUByte(string Apdu, int BufferLength)
        {
            int received;
            byte[] reply = Transmit(Apdu, BufferLength, out received);
            return reply ?? new byte[0];
        }

        public bool DisconnectReader()
        {
            int rc = SCardDisconnect(hCard, (IntPtr)SCARD_LEAVE_CARD);
            hCard = IntPtr.Zero;
            return rc == SCARD_S_SUCCESS;
        }

        public bool ReleaseContext()
        {
            if (hCard != IntPtr.Zero)
            {
                DisconnectReader();
            }
            int rc = SCardReleaseContext(hContext);
            hContext = IntPtr.Zero;
            return rc == SCARD_S_SUCCESS;
        }

        private byte[] Transmit(string Apdu, int BufferLength, out int Received)
        {
            Received = 0;
            string hex = Apdu.Replace(" ", "");
            if (hex.Length % 2 != 0)
            {
                return null;
            }
            byte[] command = new byte[hex.Length / 2];
            for (int i = 0; i < command.Length; i++)
            {
                if (!byte.TryParse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out command[i]))
                {
                    return null;
                }
            }

            byte[] reply = new byte[BufferLength];
            IntPtr length = (IntPtr)BufferLength;
            if (SCardTransmit(hCard, SendPci(), command, (IntPtr)command.Length, IntPtr.Zero, reply, ref length) != SCARD_S_SUCCESS)
            {
                return null;
            }
            Received = (int)length;
            return reply;
        }

        /// <summary>
        /// SCARD_IO_REQUEST {protocol, header length}: two DWORDs, 4 bytes each on Windows and
        /// pointer-sized in pcsclite (16 bytes on 64-bit Linux). Little-endian.
        /// </summary>
        private byte[] SendPci()
        {
            int word = Environment.OSVersion.Platform == PlatformID.Win32NT ? 4 : IntPtr.Size;
            byte[] pci = new byte[2 * word];
            Array.Copy(BitConverter.GetBytes((long)ActiveProtocol), 0, pci, 0, word);
            Array.Copy(BitConverter.GetBytes((long)(2 * word)), 0, pci, word, word);
            return pci;
        }

        // Off Windows the names have no A suffix; with CharSet.Ansi the plain name is looked up
        // first and Windows falls back to SCardListReadersA and SCardConnectA.
        [DllImport("winscard.dll")]
        private static extern int SCardEstablishContext(IntPtr dwScope, IntPtr pvReserved1, IntPtr pvReserved2, ref IntPtr phContext);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref IntPtr pcchReaders);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardConnect(IntPtr hContext, string szReader, IntPtr dwShareMode, IntPtr dwPreferredProtocols, ref IntPtr phCard, ref IntPtr pdwActiveProtocol);

        [DllImport("winscard.dll")]
        private static extern int SCardTransmit(IntPtr hCard, byte[] pioSendPci, byte[] pbSendBuffer, IntPtr cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref IntPtr pcbRecvLength);

        [DllImport("winscard.dll")]
        private static extern int SCardDisconnect(IntPtr hCard, IntPtr dwDisposition);

        [DllImport("winscard.dll")]
        private static extern int SCardReleaseContext(IntPtr hContext);
    }
}
