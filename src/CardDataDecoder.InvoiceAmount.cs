/*
 * Turns an 8-byte big-endian card amount in ten-thousandths into a decimal value.
 */
using System;
using System.Linq;

using System.Windows.Forms;

using Newtonsoft.Json;

namespace ZenvoZa
{
    public partial class CardDataDecoder
    {
        private double InvoiceAmount(byte[] Amount)
        {
            // Reverses the caller's array in place, so it is changed after the call. For example,
            // a raw value of 15000 becomes 1.5.
            Array.Reverse(Amount);
            Int64 Am = BitConverter.ToInt64(Amount, 0);
            double realAm = (double)Am / 10000;
            return Math.Round(realAm, 4, MidpointRounding.AwayFromZero);
        }
    }
}
