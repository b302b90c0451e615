using System.Collections.Generic;

/// <summary>
/// moodel opstih pretpostavki za JSON serializaciju u 
/// rest pozivu
/// </summary>

namespace ZenvoZa
{
    /// <summary>
    /// Request part of the audit package; property names are lower camel case so the JSON keys come
    /// out as they are written here.
    /// </summary>
    public class FRacunModel
    {
        public string dateAndTimeOfIssue { get; set; }
        
        public string cashier { get; set; }
        
        public string buyerId { get; set; }
         
        public string buyerCostCenterId { get; set; }
       
        public IT invoiceType { get; set; }
       
        public TT transactionType { get; set; } 
        
        public List<PaymentModel> payment { get; set; }
        
        public string invoiceNumber { get; set; }
        
        public string referentDocumentNumber {get;set;}
      
        public string referentDocumentDT {get;set;}
        
        public InlineModel options { get; set; }       
     
        public List<Item> items { get; set; }

        public class InlineModel
        {
            /// <summary>
            /// These are strings, copied as given from the incoming invoice.
            /// </summary>
            public string omitQRCodeGen { get; set; }
            public string omitTextualRepresentation { get; set; }
        }

        public class PaymentModel
        {
            /// <summary>
            /// Amounts are doubles, so decimal values can pick up floating-point rounding when
            /// serialised.
            /// </summary>
            public double amount { get; set; }

            public int paymentType { get; set; }
        }


        public class Item
        {
            public string name { get; set; }
            
            /// <summary>
            /// Null unless set, and serialised as null under default Json settings.
            /// </summary>
            public string GTIN {get;set;}= null;
      
            public double quantity { get; set; }

            public double unitPrice { get; set; }

            public List<string> labels { get; set; }
   
            public double totalAmount { get; set; }


        }


    }

}
