using System.Collections.Generic;

namespace ZenvoZa
{
    /// <summary>
    /// The property names are the JSON field names sent to the cashier software, so renaming them
    /// changes the wire format.
    /// </summary>
    public class OdgovorModel
    {
        public string requestedBy { get; set; }
        public string sdcDateTime { get; set; }
        public string invoiceCounter { get; set; }
        public string invoiceCounterExtension { get; set; }        
        public string invoiceNumber { get; set; }
        public List<TaxItem> taxItems { get; set; }
        public string verificationUrl { get; set; }
        public string verificationQRCode { get; set; }
        public string journal { get; set; }
        public string messages { get; set; }
        public string signedBy { get; set; }
        public string encryptedInternalData { get; set; }
        public string signature { get; set; }
        public int totalCounter { get; set; }
        public int transactionTypeCounter { get; set; }
        public double totalAmount { get; set; }
        public int taxGroupRevision { get; set; }
        public string businessName { get; set; }
        public string tin { get; set; } //TIN is a PIB
        public string locationName { get; set; }
        public string address { get; set; }
        public string district { get; set; }
        public string mrc { get; set; }

        public class TaxItem
        {
            /// <summary>
            /// The value 2 means a fixed-amount category, which the journal prints in RSD.
            /// </summary>
            public int categoryType { get; set; }
            public string label { get; set; }
            public double amount { get; set; }
            public double rate { get; set; }
            public string categoryName { get; set; }
        }
    }
}
