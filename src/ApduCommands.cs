/*
 * Runs commands on a smart card through scWrapper, using the reader named in GLOBALS.READER. Both
 * public methods wait until GLOBALS.CARD_IN_USE is false and then set it, which keeps their card
 * sessions from overlapping. Each one establishes a context, connects, sends, disconnects and
 * releases, and clears the flag on every return path. Invoice sends a fixed command, then the PIN
 * command from GeneratePinCom, then the caller's Com, and returns Com's raw reply. CheckCard sends
 * only the fixed command and returns its reply string. Failures are reported by a one-element
 * array or an empty string, not by exceptions.
 */
using System;
using System.Collections.Generic;

namespace ZenvoZa
{
    public partial class ApduCommands
    {
        public byte[] Invoice(string Com, int ByteLength = 900)
        {
            // Busy-waits for the card to be free; from the next line on, every exit must reset the
            // flag or later calls would spin forever.
            while (GLOBALS.CARD_IN_USE) { }
            GLOBALS.CARD_IN_USE = true;
            byte[] retBytes;
            try
            {
                if (GLOBALS.READER == null)
                {
                    GLOBALS.CARD_IN_USE = false;
                    ConsoleManager.WriteLine(cardReaderUndefined);
                    // A one-element zero array marks failure here and on the other error paths
                    // below.
                    return new byte[1];
                }
                else if (GLOBALS.READER == "" || GLOBALS.READER == " ")
                {
                    GLOBALS.CARD_IN_USE = false;
                    ConsoleManager.WriteLine(cardReaderUndefined);
                    return new byte[1];
                }

                if (!scWrapper.EstablishContext())
                {
                    GLOBALS.CARD_IN_USE = false;
                    ConsoleManager.WriteLine(contextIssue);
                    return new byte[1];
                }

                if (!scWrapper.ConnectReader(GLOBALS.READER))
                {
                    GLOBALS.CARD_IN_USE = false;
                    ConsoleManager.WriteLine(cardReaderIssue);
                    return new byte[1];
                }

                // The replies to the first two sends are ignored and only Com's reply is kept, so
                // the order fixed command, PIN, Com must stay within one connection.
                scWrapper.SendAPDU("00A4040010A000000748464A492D546178436F726500", 300);
                scWrapper.SendAPDU(GeneratePinCom(), 300);
                retBytes = scWrapper.SendAPDUByte(Com, ByteLength);

                // A failed disconnect still returns the bytes already received, while a failed
                // release returns the failure array.
                if (!scWrapper.DisconnectReader())
                {
                    GLOBALS.CARD_IN_USE = false;
                    ConsoleManager.WriteLine(disconnectIssue);
                    return retBytes;
                }

                if (!scWrapper.ReleaseContext())
                {
                    GLOBALS.CARD_IN_USE = false;
                    ConsoleManager.WriteLine(releaseContextIssue);
                    return new byte[1];
                }
            }
            catch (Exception)
            {
                GLOBALS.CARD_IN_USE = false;
                // Releases the context so the next call can establish a new one.
                scWrapper.ReleaseContext();
                ConsoleManager.WriteLine(unsuccessfulCommand);
                return new byte[1];
            }
            GLOBALS.CARD_IN_USE = false;
            return retBytes;
        }

        /// <summary>
        /// Builds the PIN command as a hex string by prefixing each PIN character with "0" and
        /// appending the result to a fixed header; for example, PIN "1234" gives
        /// "881104000401020304", one byte per digit.
        /// </summary>
        private string GeneratePinCom()
        {
            char[] pinChar = GLOBALS.PIN.ToCharArray();
            List<string> buildArray = new List<string>();

            for (int i = 0; i < pinChar.Length; i++)
            {
                string dodaj = "0" + pinChar[i];
                buildArray.Add(dodaj);
            }

            string buildStr = "";

            for (int i = 0; i < buildArray.Count; i++)
            {
                buildStr = buildStr + buildArray[i];
            }

            string buildReturnStr = "";
            buildReturnStr = "8811040004";
            buildReturnStr = buildReturnStr + buildStr;

            return buildReturnStr;
        }

        /// <summary>
        /// Uses the same session sequence as Invoice but sends only the fixed command and returns
        /// its reply; every failure returns an empty string without a console message.
        /// </summary>
        public string CheckCard()
        {
            while (GLOBALS.CARD_IN_USE) { }
            GLOBALS.CARD_IN_USE = true;
            string retStr = "";
            try
            {
                if (GLOBALS.READER == null)
                {
                    GLOBALS.CARD_IN_USE = false;
                    return retStr;
                }
                else if (GLOBALS.READER == "" || GLOBALS.READER == " ")
                {
                    GLOBALS.CARD_IN_USE = false;
                    return retStr;
                }

                if (!scWrapper.EstablishContext())
                {
                    GLOBALS.CARD_IN_USE = false;
                    return retStr;
                }

                if (!scWrapper.ConnectReader(GLOBALS.READER))
                {
                    GLOBALS.CARD_IN_USE = false;
                    return retStr;
                }

                retStr = scWrapper.SendAPDU("00A4040010A000000748464A492D546178436F726500", 300);             

                if (!scWrapper.DisconnectReader())
                {
                    GLOBALS.CARD_IN_USE = false;
                    return retStr;
                }

                if (!scWrapper.ReleaseContext())
                {
                    GLOBALS.CARD_IN_USE = false;
                    return retStr;
                }
            }
            catch (Exception)
            {
                GLOBALS.CARD_IN_USE = false;
                scWrapper.ReleaseContext();
                return retStr;
            }
            GLOBALS.CARD_IN_USE = false;
            return retStr;
        }
    }
}
