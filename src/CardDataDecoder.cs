/*
 * Unpacks a fixed-layout card response buffer into a CardReceivedModel by copying slices at fixed
 * offsets. The slices are an 8-byte millisecond timestamp, two 20-byte ids, two one-byte codes, a
 * 7-byte amount and two 4-byte counters. These are followed by internal data and a 256-byte
 * signature whose layout depends on bytes 800 and 801. The multi-byte numbers are big-endian, so
 * the helpers reverse them before BitConverter, which reads in host order.
 */
using System;

namespace ZenvoZa
{
    public partial class CardDataDecoder
    {
        public CardReceivedModel CardData(byte[] Data)
        {
            var card = new CardReceivedModel();

            #region Datum i vreme punjenja

            byte[] tsBytes = new byte[8];

            Array.Copy(Data, 0, tsBytes, 0, 8);

            card.TimeStamp = new byte[8];
            // The raw copy is taken before DateRec runs, because DateRec reverses tsBytes in
            // place; TimeStamp therefore keeps the original byte order.
            Array.Copy(tsBytes, card.TimeStamp, 8);

            var dateRec = DateRec(tsBytes);

            card.RecDate = dateRec;
            
            #endregion

            #region Id poreskog

            byte[] taxIdBytes = new byte[20];

            Array.Copy(Data, 8, taxIdBytes, 0, 20);

            card.TaxpayerId = PibNumber(taxIdBytes);

            #endregion

            #region ID Kupca

            byte[] buyerID = new byte[20];

            Array.Copy(Data, 28, buyerID, 0, 20);

            card.BuyerId = PibNumber(buyerID);

            #endregion

            #region Tip racuna

            byte invType = Data[48];

            card.InvoiceType = InvType(invType);

            #endregion

            #region Tip transakcije

            byte transType = Data[49];

            card.TransType = InvType(transType);

            #endregion

            #region Iznos

            byte[] amount = new byte[8];
            // The leading zero byte widens the 7-byte big-endian amount at offsets 50–56 to 8
            // bytes before InvoiceAmount converts it.
            amount[0] = 0;

            Array.Copy(Data, 50, amount, 1, 7);

            card.InvAmount = InvoiceAmount(amount);

            #endregion

            #region Broj narednog racuna

            byte[] saleRefundBytes = new byte[4];
            Array.Copy(Data, 57, saleRefundBytes, 0, 4);

            card.SaleOrRefundCount = SaleRefund(saleRefundBytes);
                   
            #endregion

            #region Brojac unetih racuna

            byte[] totalBytes = new byte[4];
            Array.Copy(Data, 61, totalBytes, 0, 4);

            card.TotalCounter = SaleRefund(totalBytes);

            #endregion

            #region Provera da li postoje interni podatci da nisu poslati u pravcu smart kartice

            byte testByte = 0;

            // Data[800] and Data[801] are read on every call, so Data needs at least 802 bytes.
            // When both are nonzero, internal data is 512 bytes and the signature sits at 577–832;
            // otherwise internal data is 256 bytes and the signature sits at 321–576.
            if (Data[800] != testByte && Data[801] != testByte)
            {
                byte[] internData = new byte[512];
                Array.Copy(Data, 65, internData, 0, 512);
                card.InternalData = new byte[512];
                Array.Copy(internData, card.InternalData, 512);

                byte[] signData = new byte[256];
                Array.Copy(Data, 577, signData, 0, 256);
                card.Signatura = new byte[256];
                Array.Copy(signData, card.Signatura, 256);
            }
            else
            {
                byte[] internData = new byte[256];
                Array.Copy(Data, 65, internData, 0, 256);
                card.InternalData = new byte[256];
                Array.Copy(internData, card.InternalData, 256);

                byte[] signData = new byte[256];
                Array.Copy(Data, 321, signData, 0, 256);
                card.Signatura = new byte[256];
                Array.Copy(signData, card.Signatura, 256);
            }

            #endregion

            return card;
        }

        /// <summary>
        /// Reverses its argument in place, then reads milliseconds since 1970-01-01. The epoch
        /// value has Kind Unspecified, which ToLocalTime treats as UTC.
        /// </summary>
        private DateTime DateRec(byte[] DateString)
        {
            Array.Reverse(DateString);

            long ts = BitConverter.ToInt64(DateString, 0);

            DateTime receiveDate = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            receiveDate = receiveDate.AddMilliseconds(ts);

            receiveDate = receiveDate.ToLocalTime();

            return receiveDate;
        }

        /// <summary>
        /// Reads exactly 20 bytes and maps each byte straight to a char. It drops every zero byte,
        /// not only padding, so eleven zeros followed by ASCII 123456789 yields "123456789".
        /// </summary>
        private string PibNumber(byte[] PibBytes)
        {
            string pib = "";
            char nullChar = Convert.ToChar(0x00);

            for (int i = 0; i < 20; i++)
            {
                char cPib = Convert.ToChar(PibBytes[i]);

                if (cPib != nullChar)
                {
                    pib += cPib.ToString();
                }
            }

            return pib;
        }

        /// <summary>
        /// Widens the byte unchanged; it is used for both the invoice type and the transaction
        /// type.
        /// </summary>
        private int InvType(byte InvString)
        {
            return InvString;
        }

        /// <summary>
        /// Reverses the caller's array in place and reads a signed Int32, so bytes 00 00 01 02
        /// yield 258.
        /// </summary>
        private int SaleRefund(byte[] CounterBytes)
        {
            Array.Reverse(CounterBytes);

            return BitConverter.ToInt32(CounterBytes, 0);
        }
    }
}
