using System;
using System.Collections.Generic;
using System.Linq;



namespace ZenvoZa
{
    /// <summary>
    /// Newtonsoft writes these property names unchanged, so renaming one renames its JSON field.
    /// The property names are the JSON field names sent to the cashier software, so renaming them
    /// changes the wire format.
    /// </summary>
    public class OdgovorModel
    {
        public string requestedBy { get; set; }      // same as in request that we received
        public string sdcDateTime { get; set; }	       // current date and time of signing device in RFC-3339 format (i.e. yyyy-MM-ddTHH:mm:ss.ssssK), example: "2019-01-01T17:00:00.000+01:00"
        /// <summary>
        /// OdgovorMaker also appends the counter extension after the total counter.
        /// </summary>
        public string invoiceCounter { get; set; } // stanje poslovnog prostora: invoice counter + “/” + TotalInvoiceCounter
        public string invoiceCounterExtension { get; set; }    // broj dokumenta fixed 6 digits alfa numerical uppercase, + CORRECTIVE symbol (C) if request registered as refund.  This number MUST be present on invoice request if it is an correcting invoice of an existing invoice	
        public string invoiceNumber { get; set; } // Invoice Number. Format: [BusinessUnitCode]-[SDCCode]-[invoiceCounter]/ Example: B1BK20KS892-L80X062332-9553
        public List<TaxItem> taxItems { get; set; }	      // the same number of items as in request with calculated amounts
        public string verificationUrl { get; set; } // verification url. Example: https://virtual.tax.gov.rs/
        public string verificationQRCode { get; set; }	      // QR Code as PNG image with size 400x400px, encoded in Base64 string
        public string journal { get; set; }	         // journal that represents receipt printout
        public string messages { get; set; }        // some error messages if there were any. “Success” if it was successfully processed
        public string signedBy { get; set; }	      // Serial number of the card that signed the result. Example: L92HF27C740
        public string encryptedInternalData { get; set; }        // Encrypted content that will be printed in receipt QR code
        public string signature { get; set; }        // signature result
        public int totalCounter { get; set; }       // TotalCounter - continuous invoice counter
        public int transactionTypeCounter { get; set; }       // SaleOrRefundCount - Sales or Refunds counter
        /// <summary>
        /// Copied from the card's InvAmount; as a double it does not hold exact decimal amounts.
        /// </summary>
        public Double totalAmount { get; set; }
        public int taxGroupRevision { get; set; } // represents revision of tax ratios. if CIS don’t have same version of tax groups, it should updated it.
        public string businessName { get; set; } //Preduzece
        public string tin { get; set; } //Karakter 9   
        public string locationName { get; set; } //Mesto prodaje
        public string address { get; set; } // Adresa
        public string district { get; set; }
        public string mrc { get; set; }
        public OdgovorModel()
        {

        }

        /// <summary>
        /// OdgovorMaker copies these items unchanged into the answer; amounts are not recalculated
        /// there.
        /// </summary>
        public class TaxItem
        {
            public int categoryType { get; set; } // type of tax category. 1 = UAT, 2 = excise, 3 = staples, 4 = special tax, 5 = OTV
            public string label { get; set; } // = categoryName + ratio, “Е” + “20%” : 
            public double amount { get; set; } // amount calculated from tax base and tax rate and rounded to 5 decimal places
            public double rate { get; set; } // tax rate (zero of null if category doesn't have rates like excise, etc)	
            public string categoryName { get; set; } // Human tax category name. Example “Ф” 
            public TaxItem()
            {

            }
        }
    }
}
