using System.Collections.Generic;

namespace ZenvoZa
{
    /// <summary>
    /// Invoice request body. Property names are the JSON field names, so renaming one changes what
    /// binds from the payload.
    /// </summary>
    public class RacunModel
    {
        public string invoiceType { get; set; }
        public string transactionType { get; set; }
        public List<PaymentModel> payment { get; set; }
        public string invoiceNumber { get; set; }
        public string referentDocumentNumber { get; set; }
        /// <summary>
        /// Initialising a string to null is the same as the default; absent fields stay null after
        /// deserialization.
        /// </summary>
        public string dateAndTimeOfIssue { get; set; } = null;
        public string referentDocumentDT { get; set; }
        public InlineModel options { get; set; }

        public string cashier { get; set; } = null;
        public string buyerId { get; set; } = null;
        public string buyerCostCenterId { get; set; } = null;
        public List<Item> items { get; set; }

        public class InlineModel
        {
            /// <summary>
            /// The omit flags are strings, not bools, so the JSON value arrives as given.
            /// </summary>
            public string omitQRCodeGen { get; set; } = null;
            public string omitTextualRepresentation { get; set; } = null;
        }
        public class PaymentModel
        {
            public double amount { get; set; }
            public string paymentType { get; set; }
        }
        public class Item
        {
            public string GTIN { get; set; }
            public string name { get; set; }
            /// <summary>
            /// Quantity and unit price stay as text, unlike the double amounts in payments and item
            /// totals.
            /// </summary>
            public string quantity { get; set; } = null;
            public string unitPrice { get; set; } = null;
            public List<string> labels { get; set; }
            public double totalAmount { get; set; }
        }




    }
}
