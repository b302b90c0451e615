using System;
using System.Linq;

using System.Windows.Forms;

using Newtonsoft.Json;

namespace ZenvoZa
{
    /// <summary>
    /// Fixed card layout: bytes 0-7 timestamp, 8-27 taxpayer id, 28-47 buyer id, 48 invoice type,
    /// 49 transaction type, 50-56 amount, 57-60 sale/refund counter, 61-64 total counter, then
    /// internal data and signature. Data must hold at least 802 bytes.
    /// </summary>
    public class CardDataDecoder
    {
        public CardRecivedModel CardData(byte[] Data)
        {
            CardRecivedModel Cd = new CardRecivedModel();

            byte[] TmStmp = new byte[8];
            // The copy into TimeStamp happens before DateRec, because DateRec reverses its array
            // in place; TimeStamp keeps the card byte order.
            Array.Copy(Data, 0, TmStmp, 0, 8);
            Cd.TimeStamp = new byte[8];
            Array.Copy(TmStmp, Cd.TimeStamp, 8);
            Cd.RecDate = this.DateRec(TmStmp);

            byte[] TaxPayerId = new byte[20];
            Array.Copy(Data, 8, TaxPayerId, 0, 20);
            Cd.TaxpayerId = PibNumber(TaxPayerId);

            byte[] BuyerId = new byte[20];
            Array.Copy(Data, 28, BuyerId, 0, 20);
            Cd.BuyerId = PibNumber(BuyerId);

            byte InvTyp = Data[48];

            Cd.InvoiceType = InvType(InvTyp);

            byte TranTyp = Data[49];
            Cd.TransType = InvType(TranTyp);


            byte[] InvAm = new byte[8];
            InvAm[0] = 0;
            // A 7-byte big-endian amount gets a zero high byte to fill an Int64.
            Array.Copy(Data, 50, InvAm, 1, 7);

            Cd.InvAmount = InvoiceAmount(InvAm);

            byte[] SaleRefCtr = new byte[4];
            Array.Copy(Data, 57, SaleRefCtr, 0, 4);
            Cd.SaleOrRefundCount = SaleRefund(SaleRefCtr);

            byte[] TotalCtr = new byte[4];
            Array.Copy(Data, 61, TotalCtr, 0, 4);
            Cd.TotalCounter = SaleRefund(TotalCtr);

            byte BigB = 0x00;

            // When bytes 800 and 801 are both nonzero, the record carries 512 bytes of internal
            // data with the signature at 577. Otherwise it carries 256 bytes with the signature at
            // 321.
            if (Data[800] != BigB && Data[801] != BigB)
            {
                byte[] IntData = new byte[512];
                Array.Copy(Data, 65, IntData, 0, 512);
                Cd.InternalData = new byte[512];
                Array.Copy(IntData, Cd.InternalData, 512);

                byte[] Sign = new byte[256];
                Array.Copy(Data, 577, Sign, 0, 256);
                Cd.Signatura = new byte[256];
                Array.Copy(Sign, Cd.Signatura, 256);
            }
            else
            {
                byte[] IntData = new byte[256];
                Array.Copy(Data, 65, IntData, 0, 256);
                Cd.InternalData = new byte[256];
                Array.Copy(IntData, Cd.InternalData, 256);

                byte[] Sign = new byte[256];
                Array.Copy(Data, 321, Sign, 0, 256);
                Cd.Signatura = new byte[256];
                Array.Copy(Sign, Cd.Signatura, 256);
            }
            return Cd;
        }

        private DateTime DateRec(byte[] DateString)
        {
            Array.Reverse(DateString);
            // Big-endian milliseconds since 1970 UTC, reversed for BitConverter and then shown in
            // local time.
            Int64 Milisec = BitConverter.ToInt64(DateString, 0);
            DateTime DT = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            DT = DT.AddMilliseconds(Milisec);
            DT = DT.ToLocalTime();
            return DT;
        }

        /// <summary>
        /// Every zero byte is skipped, not only trailing padding, and each other byte maps to one
        /// character.
        /// </summary>
        private string PibNumber(byte[] PibString)
        {
            string RetStr = "";
            char b = Convert.ToChar(0);
            for (int i = 0; i < 20; i++)
            {
                char c = Convert.ToChar(PibString[i]);
                if (c != b)
                    RetStr += c.ToString();
            }
            return RetStr;
        }

        private int InvType(byte InvString)
        {
            return InvString;
        }

        private double InvoiceAmount(byte[] Amount)
        {
            Array.Reverse(Amount);
            Int64 Am = BitConverter.ToInt64(Amount, 0);
            // The amount is in ten-thousandths; a raw value of 1234500 gives 123.45.
            double realAm = (double)Am / 10000;
            double roundAm = Math.Round(realAm, 4, MidpointRounding.AwayFromZero);
            return roundAm;
        }

        /// <summary>
        /// A 4-byte big-endian counter, reversed in place.
        /// </summary>
        private int SaleRefund(byte[] SaRe)
        {
            Array.Reverse(SaRe);
            int Counte = BitConverter.ToInt32(SaRe, 0);
            return Counte;
        }
    }


    public class CardRecivedModel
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
        public byte[] InternalData { get; set; }
        public byte[] Signatura { get; set; }
    }
}
