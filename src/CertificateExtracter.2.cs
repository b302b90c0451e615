using System;

namespace ZenvoZa
{
    /// <summary>
    /// Reads the certificate from the smart card as raw bytes.
    /// </summary>
    public class CertificateExtracter
    {
        public byte[] Extract()
        {
            try
            {
                var Apdu = new ApduCommands();

                string certString = Apdu.RunScript("88040400000000", 2050);

                byte[] certArray = CertArray(certString);

                return certArray;
            }
            catch (Exception)
            {
                // Any card or parse failure returns null, so callers must check for null.
                return null;
            }
        }

        private byte[] CertArray(string CertString)
        {
            // The hex reply ends in a 2-byte status word, and this drops it: 4100 hex characters
            // give 2048 bytes.
            int certLeng = CertString.Length / 2 - 2 ;

            byte[] crtBytes = new byte[certLeng];

            for (int i = 0, j = 0; i < certLeng; i++, j += 2)
            {
                var altChar = CertString.Substring(j, 2);

                crtBytes[i] = Convert.ToByte(altChar, 16);
            }

            return crtBytes;
        }
    }
}
