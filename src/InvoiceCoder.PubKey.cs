/*
 * Builds RSA public-key parameters from a string and escapes text for SQL literals. PubKey reads
 * the first 512 characters as a 256-byte modulus and the next 6 as a 3-byte exponent, so Data
 * needs at least 518 characters.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;

namespace ZenvoZa
{
    public partial class InvoiceCoder
    {

        private RSAParameters PubKey(string Data)
        {
            byte[] modul = Bytes(Data.Substring(0, 512),256);
            byte[] expo = Bytes(Data.Substring(512, 6),3);

            RSAParameters rsaKeyInfo = new RSAParameters()
            {
                Modulus = modul,

                Exponent = expo
            };

            return rsaKeyInfo;
        }

        private static string SqlText(string Value)
        {
            // Null becomes an empty string and each single quote is doubled, so O'Neil becomes
            // O''Neil.
            return Value == null ? "" : Value.Replace("'", "''");
        }

    }
}
