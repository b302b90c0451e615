/*
 * Formats the PIB and invoice totals as fixed-length hex strings.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZenvoZa
{  
    public partial class InvoiceReqFunctions
    {   
        /// <summary>
        /// Each PIB character becomes "3" followed by itself, which is its ASCII hex for digits.
        /// The result is left-padded with "00" pairs to 20 bytes, so PIB "123" gives 17 "00" pairs
        /// followed by "313233".
        /// </summary>
        private string UserPib()
        {
            char[] Nums = GLOBALS.PIB.ToCharArray();
            int PadCount = 20 - Nums.Length;
            string PibField = "";
            for (int i = 0; i < PadCount; i++)
            {
                PibField += "00";
            }
            for (int j = 0; j < Nums.Length; j++)
            {
                PibField += "3" + Nums[j];
            }
            return PibField;
        }
        /// <summary>
        /// Rounded to 4 decimals, scaled by 10000 and rounded, then written as 7 big-endian
        /// bytes. 12.5 gives 125000, written as "0000000001e848".
        /// </summary>
        private string TotalArray(double Total)
        {
            Total = Math.Round(Total, 4, MidpointRounding.AwayFromZero);
            double temp = Total * 10000;
            ulong TempInt = (ulong)Math.Round(temp);
            byte[] Long = BitConverter.GetBytes(TempInt);
            return Conv8To7(Long);
        }
        /// <summary>
        /// On a little-endian machine, reading indices 6 down to 0 drops the top byte of the ulong
        /// and gives 7 bytes in big-endian order.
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
    }
}
