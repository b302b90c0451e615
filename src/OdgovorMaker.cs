/*
 * Fills the response model for a signed invoice from the request, the card's answer and the
 * computed tax items. The counter text and invoice number are built the same way as in
 * JournalMaker, using the KracRac suffix and serial-serial-total counter, so the response matches
 * the printed journal. The card's internal data and signature are Base64-encoded, and the seller
 * fields are copied from GLOBALS.
 */
using System;
using System.Collections.Generic;

namespace ZenvoZa
{
    public partial class OdgovorMaker
    {
        public OdgovorModel Odgovor(RacunModel Rac,CardReceivedModel Card, List<OdgovorModel.TaxItem> Taxes, int TaxRevision)
        {
            OdgovorModel ansr = new OdgovorModel();
            ansr.taxItems = new List<OdgovorModel.TaxItem>(); //allStacks
            ansr.requestedBy = GLOBALS.CARD_SERIAL_NUM;
            DateTime date = Card.RecDate;
            // The "O" format writes the card time as a round-trip ISO 8601 string, including its
            // DateTimeKind information.
            ansr.sdcDateTime = date.ToString("O");                      
            JournalMaker jm = new JournalMaker();
            // For example, counts 12 and 57 on a normal sale give "12/57ПП", and the suffix alone
            // goes into invoiceCounterExtension.
            ansr.invoiceCounter = Card.SaleOrRefundCount.ToString() + "/" + Card.TotalCounter.ToString() + jm.KracRac(Rac);
            ansr.invoiceCounterExtension = jm.KracRac(Rac);
            ansr.invoiceNumber = GLOBALS.CARD_SERIAL_NUM+ "-" + GLOBALS.CARD_SERIAL_NUM + "-" + Card.TotalCounter.ToString();

            // The response gets its own list object, and the tax items are added to it unchanged
            // and in their original order.
            foreach (var tx in Taxes)
            {
                ansr.taxItems.Add(tx);
            }
            ansr.messages = "Success";
            ansr.signedBy = GLOBALS.CARD_SERIAL_NUM;
            // Convert.ToBase64String throws when given a null array, so the card answer must carry
            // both InternalData and Signatura.
            ansr.encryptedInternalData = Convert.ToBase64String(Card.InternalData);
            ansr.signature = Convert.ToBase64String(Card.Signatura);
            ansr.totalCounter = Card.TotalCounter;
            ansr.transactionTypeCounter = Card.SaleOrRefundCount;
            ansr.totalAmount = Card.InvAmount;
            ansr.taxGroupRevision = TaxRevision;

            ansr.businessName = GLOBALS.PREDUZECE;
            ansr.tin = GLOBALS.PIB;
            ansr.locationName = GLOBALS.MESTO_PRODAJA;
            ansr.address = GLOBALS.ADRESA;
            ansr.district = GLOBALS.OPSTINA;
            ansr.mrc = GLOBALS.MRC;
            
            return ansr;
        }
    }
}
