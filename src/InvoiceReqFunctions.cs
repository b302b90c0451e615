using System;
using System.Collections.Generic;
using System.Text;

namespace ZenvoZa
{  
    public class InvoiceReqFunctions
    {   
        /// <summary>
        /// Returns hex request data: 3-byte length, 8-byte time, 20-byte PIB, 20-byte buyer id,
        /// invoice type, transaction type, 7-byte total, one-byte tax count, then 8 bytes per tax,
        /// followed by "0000", which the length does not cover. With one tax the body is 66 bytes
        /// and the result starts "000042".
        /// </summary>
        public string InvReq(string BuyerId, int InvoiceType, int TransactioType, double TotalAmount, List<TaxCategoryAmount> Taxes )
        {
            string ret = "";
            ret += DateStamp();
            ret += UserPib();
            ret += BuyerIdenty(BuyerId); //Ovde odlucujes da li je kupac to jos pa ce vratiti samo nule
            // This makes one byte only for values 0 to 9.
            ret += "0" + InvoiceType.ToString();
            ret += "0" + TransactioType.ToString();
            ret += TotalArray(TotalAmount);
            ret += Taxes.Count.ToString("x2");
            ret += TaxAmounts(Taxes);
            string retStr = CountBytes(ret) + ret + "0000";
            return retStr;
        }
        /// <summary>
        /// Unix milliseconds of the NTP-corrected UTC time as 8 big-endian bytes. Reversing the
        /// little-endian bytes from BitConverter gives that order.
        /// </summary>
        private string DateStamp()
        {
            DateTime DNow = DateTime.UtcNow + GLOBALS.NTP_DIFERENCE;

            var unixTimestampMilliseconds = (ulong)new DateTimeOffset(DNow).ToUnixTimeMilliseconds();
            byte[] LongBytes = BitConverter.GetBytes(unixTimestampMilliseconds);
            string ret = "";
            for (int i = LongBytes.Length - 1; i >= 0; i--)
            {
                ret += LongBytes[i].ToString("x2");
            }
            return ret;
        }
        /// <summary>
        /// Each PIB digit becomes its ASCII hex code, "3" plus the digit, left-padded with zero
        /// bytes to 20 bytes. "123" gives 17 "00" pairs, then "313233". This holds for digits only,
        /// and PIB must not be null.
        /// </summary>
        private string UserPib()
        {
            char[] Nums = GLOBALS.PIB.ToCharArray();
            int ToEmpt = 20 - Nums.Length;
            string Empt = "";
            for (int i = 0; i < ToEmpt; i++)
            {
                Empt += "00";
            }
            for (int j = 0; j < Nums.Length; j++)
            {
                Empt += "3" + Nums[j];
            }
            return Empt;
        }
        /// <summary>
        /// ASCII bytes left-padded with zero bytes to 20; an empty id gives 20 zero bytes.
        /// </summary>
        private string BuyerIdenty(string BuyerId)
        {
            string ret = "";
            if (BuyerId != "")
            {
                byte[] Bi = Encoding.ASCII.GetBytes(BuyerId);
                int ToEmpt = 20 - Bi.Length;
                for (int i = 0; i < ToEmpt; i++)
                {
                    ret += "00";
                }
                for (int j = 0; j < Bi.Length; j++)
                {
                    ret += Bi[j].ToString("x2");
                }
            }
            else
            {
                for (int k = 0; k < 20; k++)
                {
                    ret += "00";
                }
            }
            return ret;
        }
        /// <summary>
        /// Rounded to 4 decimals, scaled by 10000 and truncated, then written as 7 big-endian
        /// bytes. 12.5 gives 125000, written as "0000000001e848".
        /// </summary>
        private string TotalArray(double Total)
        {
            Total = Math.Round(Total, 4, MidpointRounding.AwayFromZero);
            double temp = Total * 10000;
            ulong TempInt = (ulong)temp;
            byte[] Long = BitConverter.GetBytes(TempInt);
            return Conv8To7(Long);
        }
        private string TaxAmounts(List<TaxCategoryAmount> Taxes)
        {
            string ret = "";
            foreach (TaxCategoryAmount tca in Taxes)
            {
                ret += tca.CategoryId.ToString("x2");
                double TempInt = Math.Round(tca.CategoryAmount, 4, MidpointRounding.AwayFromZero);
                TempInt *= 10000;
                ulong Temp = (ulong)TempInt;
                byte[] Cabc = BitConverter.GetBytes(Temp);
                ret += Conv8To7(Cabc);
            }
            return ret;
        }
        /// <summary>
        /// Drops the most significant byte of a little-endian 8-byte value and reverses the rest,
        /// so values must stay below 2^56.
        /// </summary>
        private string Conv8To7(byte[] LongBytes)
        {
            string ret = "";
            for (int i = LongBytes.Length - 2; i >= 0; i--)
            {
                ret += LongBytes[i].ToString("x2");
            }
            return ret;
        }
        /// <summary>
        /// "00", then the body length in bytes as 2 big-endian bytes; 66 bytes gives "000042".
        /// </summary>
        private string CountBytes(string Ret)
        {
            int Lenghts = Ret.Length / 2;
            short Shrt = (short)Lenghts;
            byte[] ShBytes = BitConverter.GetBytes(Shrt);
            string ret = "00" + ShBytes[1].ToString("x2") + ShBytes[0].ToString("x2");
            return ret;
        }
    }
}
