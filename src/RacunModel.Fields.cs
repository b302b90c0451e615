/*
 * Holds the fields of a receipt request: optional cashier and buyer identifiers that default to
 * null, header values for invoice and transaction type, a referenced document number and time, an
 * options object, and the lists of payments and items. The nested types give each payment an
 * amount and a type, and give each item a GTIN, a name, labels and a total.
 */
using System.Collections.Generic;

namespace ZenvoZa
{
    public partial class RacunModel
    {
        public string cashier { get; set; } = null;
        public string buyerId { get; set; } = null;
        public string buyerCostCenterId { get; set; } = null;

        public string invoiceType { get; set; }//1
        public string transactionType { get; set; }//2
        public List<PaymentModel> payment { get; set; }//3
        public string invoiceNumber { get; set; }//4
        public string referentDocumentNumber { get; set; }//5
        public string referentDocumentDT { get; set; }//6
        public InlineModel options { get; set; }//7
        public List<Item> items { get; set; } //9

        public class PaymentModel
        {
            public double amount { get; set; }
            public string paymentType { get; set; }
        }

        public class Item//9
        {
            public string GTIN { get; set; }
            public string name { get; set; }
            /// <summary>
            /// Quantity and unit price are strings that default to null, unlike totalAmount, which
            /// is a double.
            /// </summary>
            public string quantity { get; set; } = null;
            public string unitPrice { get; set; } = null;
            public List<string> labels { get; set; }
            public double totalAmount { get; set; }
        }
    }
}
