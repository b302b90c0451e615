using System;
using System.Collections.Generic;
using System.Numerics;

namespace ZenvoZa
{
    public class OdgovoMaker
    {
        /// <summary>
        /// Copies card data and GLOBALS values into the answer. verificationUrl, verificationQRCode
        /// and journal are not set here and stay null.
        /// </summary>
        public OdgovorModel Odgovor(RacunModel Rac, CardRecivedModel Card, List<OdgovorModel.TaxItem> Taxes, int TaxRevision)
        {
            var DaVrati = new OdgovorModel();
            DaVrati.taxItems = new List<OdgovorModel.TaxItem>();
            DaVrati.requestedBy = GLOBALS.CARD_SERIAL_NUM;
            DateTime RecDate = Card.RecDate;
            DaVrati.sdcDateTime = RecDate.ToString("O");

            var Journal = new JournalMaker();

            // Example: SaleOrRefundCount 12 and TotalCounter 40 give "12/40" followed by the
            // KracRac text. That text is also stored alone in invoiceCounterExtension.
            DaVrati.invoiceCounter = Card.SaleOrRefundCount.ToString() +"/"+ Card.TotalCounter.ToString() +Journal.KracRac(Rac);
            DaVrati.invoiceCounterExtension = Journal.KracRac(Rac);
            DaVrati.invoiceNumber =GLOBALS.CARD_SERIAL_NUM+"-"+GLOBALS.CARD_SERIAL_NUM+"-" + Card.TotalCounter.ToString();
            foreach(OdgovorModel.TaxItem item in Taxes)
            {
                DaVrati.taxItems.Add(item);
            }
            DaVrati.messages = "Success";
            DaVrati.signedBy = GLOBALS.CARD_SERIAL_NUM;
            // Convert.ToBase64String throws if InternalData or Signatura is null.
            DaVrati.encryptedInternalData = Convert.ToBase64String(Card.InternalData);
            DaVrati.signature = Convert.ToBase64String(Card.Signatura);
            DaVrati.totalCounter = Card.TotalCounter;
            DaVrati.transactionTypeCounter = Card.SaleOrRefundCount;
            DaVrati.totalAmount = Card.InvAmount;            
            DaVrati.taxGroupRevision = TaxRevision; 
            DaVrati.businessName = GLOBALS.PREDUZECE;
            DaVrati.tin = GLOBALS.PIB;            
            DaVrati.locationName = GLOBALS.MESTO_PRODAJA;
            DaVrati.address = GLOBALS.ADRESA;
            DaVrati.district = GLOBALS.OPSTINA;
            DaVrati.mrc = GLOBALS.MRC;
            




            return DaVrati;
        }

    }
}
