/*
 * Sends one caller-supplied APDU to the smart card in the reader named by GLOBALS.READER and
 * returns the card's reply as a string. Before starting, it waits while GLOBALS.CARD_IN_USE is
 * set, then sets the flag itself and clears it again before every return. Each call opens a
 * context, connects to the reader, sends a fixed APDU and then the caller's APDU, disconnects, and
 * releases the context, all through the single SCardWrapper field.
 */
using System;

namespace ZenvoZa
{
    public partial class ApduCommands
    {
        /// <summary>
        /// ByteLength goes to both SendAPDU calls. The method returns "" when the reader is unset
        /// or when context setup or connecting fails. Otherwise it returns what SendAPDU gave for
        /// Com, even if disconnecting or releasing the context fails afterwards.
        /// </summary>
        public string RunScript(string Com, int ByteLength = 300)
        {
            while (GLOBALS.CARD_IN_USE)
            {
            }
            GLOBALS.CARD_IN_USE = true;
            string Output = "";
            try
            {
                if (GLOBALS.READER == null)
                {
                    GLOBALS.CARD_IN_USE = false;
                    Console.WriteLine(cardReaderUndefined);
                    return Output;
                }

                // A reader name of "" or a single space is handled the same as null.
                if (GLOBALS.READER == "" || GLOBALS.READER == " ")
                {
                    GLOBALS.CARD_IN_USE = false;
                    Console.WriteLine(cardReaderUndefined);
                    return Output;
                }

                if (!scWrapper.EstablishContext())
                {
                    GLOBALS.CARD_IN_USE = false;
                    Console.WriteLine(contextIssue);
                    return Output;
                }

                if (!scWrapper.ConnectReader(GLOBALS.READER))
                {
                    GLOBALS.CARD_IN_USE = false;
                    Console.WriteLine(cardReaderIssue);
                    return Output;
                }

                // The reply to this fixed APDU is discarded, and it is always sent just before Com
                // on the same connection.
                scWrapper.SendAPDU("00A4040010A000000748464A492D546178436F726500", ByteLength);

                Output = scWrapper.SendAPDU(Com, ByteLength);

                if (!scWrapper.DisconnectReader())
                {
                    GLOBALS.CARD_IN_USE = false;
                    Console.WriteLine(disconnectIssue);
                    return Output;
                }

                if (!scWrapper.ReleaseContext())
                {
                    GLOBALS.CARD_IN_USE = false;
                    Console.WriteLine(releaseContextIssue);
                    return Output;
                }
            }
            catch (System.Exception)
            {
                GLOBALS.CARD_IN_USE = false;
                scWrapper.ReleaseContext();
                Console.WriteLine(unsuccessfulCommand);
                return Output;
            }

            GLOBALS.CARD_IN_USE = false;
            return Output;
        }
        public string cardReaderUndefined = "Čitač kartice nije definisan"; 
        public string contextIssue = "Problem sa context-om";
        public string cardReaderIssue = "Problem sa čitačom kartice";
        public string disconnectIssue = "Problem sa disconnect-om";
        public string releaseContextIssue = "Problem sa relaseContext-om";
        public string unsuccessfulCommand = "Komanda nije bila uspešna";

        /// <summary>
        /// One wrapper per instance, reused by every call, with system scope, shared mode and the
        /// T1 protocol.
        /// </summary>
        SCardWrapper scWrapper =
                new SCardWrapper(SCardScopes.System, SCardShareModes.Shared, SCardProtocol.T1);
    }
}
