/*
 * Nested option and payment types sit beside the item list. Property names are lowercase, so a
 * serializer that uses property names writes them unchanged.
 */
using System.Collections.Generic;

/// <summary>
/// moodel opstih pretpostavki za JSON serializaciju u 
/// rest pozivu
/// </summary>

namespace ZenvoZa
{
    public partial class FRacunModel
    {
        public List<PaymentModel> payment { get; set; }
        public InlineModel options { get; set; }       
        public List<Item> items { get; set; }

        public class InlineModel
        {
            /// <summary>
            /// These flags are strings rather than booleans, so their serialized form is whatever
            /// text is assigned.
            /// </summary>
            public string omitQRCodeGen { get; set; }
            public string omitTextualRepresentation { get; set; }
        }

        public class PaymentModel
        {
            public double amount { get; set; }

            public int paymentType { get; set; }
        }


    }

}
