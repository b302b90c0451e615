/*
 * Carries the status reply: PIN and audit flags, device time, last invoice number, version
 * strings, two code lists, device identity, supported languages and the tax configuration. Tax
 * data nests three levels: TaxRates groups, each with a validity start and a group id, hold
 * TaxCategory entries, and each entry has a name, a type, an order id and a list of TaxRate pairs
 * of label and rate.
 */
using System.Collections.Generic;


namespace ZenvoZa
{
    public class StatusModel
    {
        public bool isPinRequired { get; set; }
        public bool auditRequired { get; set; }
        public string sdcDateTime { get; set; }
        public string lastInvoiceNumber { get; set; }
        public string protocolVersion { get; set; }
        public string secureElementVersion { get; set; }
        public string hardwareVersion { get; set; }
        public string softwareVersion { get; set; }
        public List<string> mssc { get; set; }    
        /// <summary>
        /// This list has the same shape as the list StatusController.GscCodes returns.
        /// </summary>
        public List<string> gsc { get; set; } 
        public string deviceSerialNumber { get; set; }
        public string make { get; set; }
        public string model { get; set; }
        public List<string> supportedLanguages { get; set; }
        public string uid { get; set; }
        public string taxCoreApi { get; set; }
        /// <summary>
        /// currentTaxRates holds a single group, while allTaxRates holds a list of groups, each
        /// with its own validFrom.
        /// </summary>
        public TaxRates currentTaxRates { get; set; }
        public List<TaxRates> allTaxRates { get; set; }

        public class TaxRates
        {
            public string validFrom { get; set; }
            public int groupId { get; set; }
            public List<TaxCategory> taxCategories { get; set; }          
            
            public class TaxCategory
            {
                public string name { get; set; }
                public string categoryType { get; set; }
                public List<TaxRate> taxRates { get; set; }
                /// <summary>
                /// orderId gives each category a position in its group, separate from its place in
                /// the list.
                /// </summary>
                public int orderId { get; set; }
                public class TaxRate
                {                    
                    public double rate { get; set; }
                    public string label { get; set; }                    
                }
            }
        }
    }
}
