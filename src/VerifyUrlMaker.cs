using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZenvoZa
{
    /// <summary>
    /// Builds the invoice verification URL: GLOBALS.VERIFY_URL followed by the URL-encoded Base64 of
    /// the signed invoice data, laid out as the TaxCore API documents it (version 3, requested-by and
    /// signed-by UID, counters, amount, card time stamp, types, buyer, internal data, signature and
    /// an MD5 hash of all of it). Integers are big-endian, as the card gives them.
    /// </summary>
    public class VerifyUrlMaker
    {
        public string MakeUrl(CardReceivedModel Data)
        {
            MemoryStream ms = new MemoryStream();
            ms.WriteByte(3);
            byte[] uid = Encoding.ASCII.GetBytes((GLOBALS.CARD_SERIAL_NUM ?? "").PadRight(8).Substring(0, 8));
            ms.Write(uid, 0, 8);
            ms.Write(uid, 0, 8);
            WriteBigEndian(ms, (ulong)Data.TotalCounter, 4);
            WriteBigEndian(ms, (ulong)Data.SaleOrRefundCount, 4);
            WriteBigEndian(ms, (ulong)Math.Round(Data.InvAmount * 10000), 8);
            ms.Write(Data.TimeStamp, 0, 8);
            ms.WriteByte((byte)Data.InvoiceType);
            ms.WriteByte((byte)Data.TransType);
            byte[] buyer = Encoding.ASCII.GetBytes(Data.BuyerId ?? "");
            ms.WriteByte((byte)buyer.Length);
            ms.Write(buyer, 0, buyer.Length);
            ms.Write(Data.InternalData, 0, Data.InternalData.Length);
            ms.Write(Data.Signatura, 0, Data.Signatura.Length);
            byte[] hash = MD5.Create().ComputeHash(ms.ToArray());
            ms.Write(hash, 0, hash.Length);
            return GLOBALS.VERIFY_URL + Uri.EscapeDataString(Convert.ToBase64String(ms.ToArray()));
        }

        private static void WriteBigEndian(Stream s, ulong value, int size)
        {
            for (int i = size - 1; i >= 0; i--)
            {
                s.WriteByte((byte)(value >> (8 * i)));
            }
        }
    }
}
