using System;

namespace ZenvoZa
{
    /// <summary>
    /// Sends APDU commands to the card over one shared SCardWrapper. Every public call connects,
    /// runs its commands and disconnects, so the card is never held between calls.
    /// </summary>
    public class ApduCommands
    {
        public string RunScript(string Com, int ByteLenght = 300)
        {
            // Spins until the card is released. The flag is set only after this loop, so nothing
            // keeps two threads from both leaving the loop at once. Every exit path below must
            // reset it, or later callers spin forever.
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

                // The applet select is resent on every connect because the selection does not
                // outlast the disconnect. Its reply is discarded, so a failed select shows up only
                // in the command's own response.
                scWrapper.SendAPDU("00A4040010A000000748464A492D546178436F726500", ByteLenght);

                // An empty string means the reader was not configured, not reachable, or the
                // command threw. A disconnect or release failure still returns the command's
                // response.
                Output = scWrapper.SendAPDU(Com, ByteLenght);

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
                Console.WriteLine(unsuccessfulCommand);
                return Output;
            }

            GLOBALS.CARD_IN_USE = false;
            return Output;
        }
        /// <summary>
        /// Selects the applet, verifies the PIN, then sends the signing command and returns the raw
        /// response bytes. Any setup failure or exception returns a one-byte array, not null, so
        /// callers must check the length.
        /// </summary>
        public byte[] Invoice(string Com, int ByteLenght = 900)
        {
            while (GLOBALS.CARD_IN_USE)
            {
            }
            GLOBALS.CARD_IN_USE = true;
            byte[] Output;
            try
            {
                if (GLOBALS.READER == null)
                {
                    GLOBALS.CARD_IN_USE = false;
                    Console.WriteLine(cardReaderUndefined);
                    return new byte[1];
                }

                if (GLOBALS.READER == "" || GLOBALS.READER == " ")
                {
                    GLOBALS.CARD_IN_USE = false;
                    Console.WriteLine(cardReaderUndefined);
                    return new byte[1];
                }

                if (!scWrapper.EstablishContext())
                {
                    GLOBALS.CARD_IN_USE = false;
                    Console.WriteLine(contextIssue);
                    return new byte[1];
                }

                if (!scWrapper.ConnectReader(GLOBALS.READER))
                {
                    GLOBALS.CARD_IN_USE = false;
                    Console.WriteLine(cardReaderIssue);
                    return new byte[1];
                }

                // The order matters: select, then PIN, then sign. The PIN reply is not checked, so
                // a wrong PIN only shows in Output.
                scWrapper.SendAPDU("00A4040010A000000748464A492D546178436F726500", 300);

                scWrapper.SendAPDU(GeneratePinCom(), 300);

                Output = scWrapper.SendAPDUByte(Com, ByteLenght);

                if (!scWrapper.DisconnectReader())
                {
                    GLOBALS.CARD_IN_USE = false;
                    Console.WriteLine(disconnectIssue);
                    // Unlike the other failure paths, this one returns the card's response and not
                    // the one-byte marker.
                    return Output;
                }

                if (!scWrapper.ReleaseContext())
                {
                    GLOBALS.CARD_IN_USE = false;
                    Console.WriteLine(releaseContextIssue);
                    return new byte[1];
                }
            }
            catch (System.Exception)
            {
                GLOBALS.CARD_IN_USE = false;
                Console.WriteLine(unsuccessfulCommand);
                return new byte[1];
            }

            GLOBALS.CARD_IN_USE = false;
            return Output;
        }
        /// <summary>
        /// Prefixes each PIN character with '0', so PIN "1234" becomes "01020304" after the header
        /// "8811040004". The header's last byte gives a length of 4, so the PIN must be exactly
        /// four single characters.
        /// </summary>
        private string GeneratePinCom()
        {
            char[] PinToSplit = GLOBALS.PIN.ToCharArray();
            System.Collections.Generic.List<string> HexPin = new System.Collections.Generic.List<string>();
            for (int i = 0; i < PinToSplit.Length; i++)
            {
                string altPin = "0" + PinToSplit[i].ToString();
                HexPin.Add(altPin);
            }
            string FinalPin = "";
            for (int j = 0; j < HexPin.Count; j++)
            {
                FinalPin += HexPin[j];
            }
            string Apdu = "8811040004";
            Apdu += FinalPin;
            return Apdu;
        }

        /// <summary>
        /// Only selects the applet and returns its response. It logs nothing, so callers see only
        /// an empty string when something fails.
        /// </summary>
        public string CheckCard()
        {
            while (GLOBALS.CARD_IN_USE)
            {
            }
            GLOBALS.CARD_IN_USE = true;
            string Output = "";
            try
            {
                if(GLOBALS.READER == null)
                {
                    GLOBALS.CARD_IN_USE = false;
                    return Output;
                }

                if (GLOBALS.READER == "" || GLOBALS.READER == " ")
                {
                    GLOBALS.CARD_IN_USE = false;
                    return Output;
                }

                if (!scWrapper.EstablishContext())
                {
                    GLOBALS.CARD_IN_USE = false;
                    return Output;
                }

                if (!scWrapper.ConnectReader(GLOBALS.READER))
                {
                    GLOBALS.CARD_IN_USE = false;
                    return Output;
                }

                Output= scWrapper.SendAPDU("00A4040010A000000748464A492D546178436F726500", 300); 

                if (!scWrapper.DisconnectReader())
                {
                    GLOBALS.CARD_IN_USE = false;
                    return Output;
                }

                if (!scWrapper.ReleaseContext())
                {
                    GLOBALS.CARD_IN_USE = false;
                    return Output;
                }
            }
            catch (Exception)
            {
                GLOBALS.CARD_IN_USE = false;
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
        /// One wrapper per instance. It uses shared mode with the T=1 protocol.
        /// </summary>
        SCardWrapper scWrapper =
                new SCardWrapper(SCardScopes.System, SCardShareModes.Shared, SCardProtocol.T1);
    }
}
