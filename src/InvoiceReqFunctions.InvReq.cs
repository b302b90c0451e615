/*
 * Builds the invoice request as a string of two-digit lowercase hex bytes. In order, it writes a
 * big-endian timestamp, the user PIB, a 20-byte buyer id, two type bytes, the total, a tax-count
 * byte and one entry per tax. The result gets a three-byte length prefix and a trailing "0000".
 */
using ZenvoZa;
using System;
using System.Collections.Generic;

namespace ZenvoZa
{
    public partial class InvoiceReqFunctions
    {
        public string InvReq(string BuyerId, int InvoiceType, int TransactionType, double TotalAmount, List<TaxCategoryAmount> Taxes)
        {
            string Ret = "";

            Ret += DateStamp();

            Ret += UserPib();

            Ret += BuyerIdentity(BuyerId);

            // Forms one hex byte only for values 0 to 9; for example, 1 becomes 01.
            Ret += "0" + InvoiceType.ToString();

            Ret += "0" + TransactionType.ToString();

            Ret += TotalArray(TotalAmount);

            Ret += Taxes.Count.ToString("x2");

            Ret += TaxAmounts(Taxes);

            // The length counts only Ret's bytes, not the prefix itself or the trailing 0000.
            return CountBytes(Ret)+Ret+"0000";
        }

        private string DateStamp()
        {
            DateTime dt = DateTime.UtcNow+GLOBALS.NTP_DIFFERENCE;

            // Adding a TimeSpan to UtcNow keeps Kind Utc, so the offset is zero and the value is
            // true Unix milliseconds.
            ulong ts = (ulong)(new DateTimeOffset(dt).ToUnixTimeMilliseconds());

            byte[] ds = BitConverter.GetBytes(ts);

            string dss = "";

            // Emits bytes last to first, which gives big-endian output on a little-endian host.
            for (int j = (ds.Length-1); j >=0; j--)
            {
                dss += ds[j].ToString("x2");
            }

            return dss;
        }

        private string BuyerIdentity(string BuyerId)
        {
            string ret = "";

            // Left-pads the ASCII id with zero bytes to 20, so "123456789" yields eleven 00 pairs
            // followed by 313233343536373839.
            if (BuyerId != "")
            {
                byte[] bId = System.Text.Encoding.ASCII.GetBytes(BuyerId);
               
                int leng = 20 - bId.Length;
                
                for(int i = 0; i < leng; i++)
                {
                    ret += "00";
                }

                for (int i = 0; i < bId.Length; i++)
                {
                    ret += bId[i].ToString("x2");
                }
            }
            else
            {
                for (int i = 0; i < 20; i++)
                {
                    ret += "00";
                }
            } 

            return ret;
        }

        private string TaxAmounts(List<TaxCategoryAmount> Taxes)
        {
           string ret = "";

            foreach( TaxCategoryAmount tca in Taxes)
            {
                ret += tca.CategoryId.ToString("x2");

                // Rounds to four decimals and scales to an integer count of ten-thousandths, so
                // 3.25 becomes 32500.
                double roundedAmount = Math.Round(tca.CategoryAmount, 4, MidpointRounding.AwayFromZero);

                roundedAmount *= 10000;

                ulong tax = (ulong)Math.Round(roundedAmount);

                var unsignedTax = BitConverter.GetBytes(tax);

                ret += Conv8To7(unsignedTax);
            }

            return ret;
        }

        private string CountBytes(string Ret)
        {
            // Two hex characters make one byte, so 300 bytes gives 0x012C and the prefix 00012c;
            // len[1] is the high byte on a little-endian host.
            int leng = Ret.Length / 2;

            short l = (short)leng;

            byte[] len = BitConverter.GetBytes(l);

            return "00" + len[1].ToString("x2") + len[0].ToString("x2");
        }
    }
}
