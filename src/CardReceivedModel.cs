/*
 * Holds the values CardDataDecoder.CardData extracts, with TimeStamp keeping the raw big-endian
 * bytes next to RecDate, their conversion to local time.
 */
using System;

namespace ZenvoZa
{
    public class CardReceivedModel
    {
        public byte[] TimeStamp { get; set; }

        public DateTime RecDate { get; set; }

        public string TaxpayerId { get; set; }

        public string BuyerId { get; set; }

        public int InvoiceType { get; set; }

        public int TransType { get; set; }

        public double InvAmount { get; set; }

        public int SaleOrRefundCount { get; set; }

        public int TotalCounter { get; set; }

        /// <summary>
        /// Either 256 or 512 bytes long, depending on which layout CardData detected.
        /// </summary>
        public byte[] InternalData { get; set; }

        public byte[] Signatura { get; set; }
    }
}
