/*
 * Reads the card certificate by running an APDU script and turning the hex reply into bytes,
 * returning null if anything throws.
 */
using System;

namespace ZenvoZa
{
    public class CertificateExtractor
    {
        public byte [] Extract()
        {
            try
            {
                ApduCommands Apdu = new ApduCommands();
                string RetCert = Apdu.RunScript("88040400000000", 0x802);
                byte[] Cert = this.CertArray(RetCert);

                return Cert;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads two hex characters per byte and drops the last two bytes of the reply, e.g. 10 hex
        /// characters give 5 bytes and 3 are kept.
        /// </summary>
        private byte[] CertArray(string CertString)
        {
            int CertLength = CertString.Length / 2;
            CertLength = CertLength - 2;

            byte[] CertBytes = new byte[CertLength];

            for (int i = 0, j = 0; i < CertLength; i++, j += 2)
            {
                string hexa = CertString.Substring(j, 2);
                CertBytes[i] = Convert.ToByte(hexa, 16);
            }
            return CertBytes;
        }
    }
}
