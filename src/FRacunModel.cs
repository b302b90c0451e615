/*
 * Invoice shape that PutRac fills from an incoming RacunModel before it is serialized into the
 * encrypted audit payload. The camel-case property names become the JSON keys, and invoiceType and
 * transactionType hold enum values where the source has text.
 */
using System.Collections.Generic;
using System.Web;


namespace ZenvoZa
{
    public partial class FRacunModel
    {
        public string dateAndTimeOfIssue { get; set; }
        public string cashier { get; set; }
        public string buyerId { get; set; }
        public string buyerCostCenterId { get; set; }
        public IT invoiceType { get; set; }
        public TT transactionType { get; set; }
        public string invoiceNumber { get; set; }
        public string referentDocumentNumber { get; set; }
        public string referentDocumentDT { get; set; }

        public class Item
        {
            public string name { get; set; }
            /// <summary>
            /// PutRac fills these from the source item's text with double.Parse, so they reach the
            /// JSON as numbers.
            /// </summary>
            public double quantity { get; set; }
            public double unitPrice { get; set; }
            public List<string> labels { get; set; }
            public double totalAmount { get; set; }
            public string GTIN { get; set; } = null;
        }
    }
}
