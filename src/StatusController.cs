/*
 * Serves a device status report as JSON over Web API. Get calls Status, which builds a StatusModel
 * from GLOBALS values and a few fixed strings. Tax rates, the tax API value and the language list
 * are filled only when GLOBALS.CARD_HAVE and GLOBALS.PIN_OK are both true. Otherwise they come
 * back empty or null. One fill percentage from NeedAudit feeds both the audit flag and the gsc
 * codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;

namespace ZenvoZa
{
    public partial class StatusController : ApiController
    {
        /// <summary>
        /// Always answers with status 200 and UTF-8 JSON; this method never sets an error status
        /// itself.
        /// </summary>
        public HttpResponseMessage Get()
        {
            StatusModel model = Status();
            string ModelAsJSON = Newtonsoft.Json.JsonConvert.SerializeObject(model);

            HttpResponseMessage httpResponseMessage = new HttpResponseMessage();
            httpResponseMessage.StatusCode = HttpStatusCode.OK;
            httpResponseMessage.Content = new StringContent(ModelAsJSON, Encoding.UTF8, "application/json");
            return httpResponseMessage;
        }

        StatusModel Status()
        {
            StatusModel model = new StatusModel();
            // Computed once and passed to both AuditBool and GscCodes, so the two fields agree
            // within one response.
            double fillPercent = NeedAudit();
            model.isPinRequired = !GLOBALS.PIN_OK;
            model.auditRequired = AuditBool(fillPercent);
            // The "O" pattern gives ISO 8601 round-trip text with fractional seconds and the local
            // UTC offset.
            model.sdcDateTime = DateTime.Now.ToString("O");
            model.lastInvoiceNumber = GLOBALS.LAST_INV_NUM;
            model.protocolVersion = "1.0.0.0";
            model.secureElementVersion = SeVersion();
            model.hardwareVersion = "0";
            model.softwareVersion = "1.0.0";
            model.deviceSerialNumber = GLOBALS.MRC;
            model.make = "ZalvoLix Doo Subotica";
            model.model = "Qualera_ЛПФР";
            model.mssc = MsscCodes();
            model.gsc = GscCodes(fillPercent);
            model.supportedLanguages = Languages();
            model.uid = GLOBALS.CARD_SERIAL_NUM;
            model.taxCoreApi = TaxApi();
            model.currentTaxRates = CurrRates();
            model.allTaxRates = AllTax();
            return model;
        }

        /// <summary>
        /// Returns an empty string rather than null when the card or PIN check fails.
        /// </summary>
        private string TaxApi()
        {
            if (GLOBALS.CARD_HAVE && GLOBALS.PIN_OK)
            {
                return GLOBALS.TAX_CORE_API;
            }
            return "";
        }

        List<string> MsscCodes()
        {
            List<string> msscCodes = new List<string>();

            return msscCodes;

        }

        /// <summary>
        /// Returns null when the card or PIN check fails or the current group has no categories.
        /// When the check passes but GLOBALS.CURRENT_TAX is null, it returns an object with an
        /// empty category list and groupId and validFrom unassigned.
        /// </summary>
        StatusModel.TaxRates CurrRates()
        {
            StatusModel.TaxRates currRates = new StatusModel.TaxRates();
            currRates.taxCategories = new List<StatusModel.TaxRates.TaxCategory>();

            if (GLOBALS.CARD_HAVE && GLOBALS.PIN_OK)
            {

                if (GLOBALS.CURRENT_TAX != null)
                {
                    currRates.groupId = GLOBALS.CURRENT_TAX.groupId;
                    currRates.validFrom = GLOBALS.CURRENT_TAX.validFrom;

                    if (GLOBALS.CURRENT_TAX.taxCategories.Count > 0)
                    {
                        foreach (var Category in GLOBALS.CURRENT_TAX.taxCategories)
                        {
                            StatusModel.TaxRates.TaxCategory taxCategory = new StatusModel.TaxRates.TaxCategory();
                            taxCategory.taxRates = new List<StatusModel.TaxRates.TaxCategory.TaxRate>();
                            taxCategory.name = Category.name;
                            taxCategory.orderId = Category.orderId;

                            // Maps codes 0, 1 and 2 to TaxOnNet, TaxOnTotal and AmountPerQuantity;
                            // any other code leaves categoryType unassigned.
                            if (Category.categoryType == 0)
                            {
                                taxCategory.categoryType = "TaxOnNet";
                            }
                            if (Category.categoryType == 2)
                            {
                                taxCategory.categoryType = "AmountPerQuantity";
                            }
                            if (Category.categoryType == 1)
                            {
                                taxCategory.categoryType = "TaxOnTotal";
                            }

                            // Copies each rate into a new object, so the response model shares no
                            // lists with GLOBALS.
                            foreach (var rates in Category.taxRates)
                            {
                                StatusModel.TaxRates.TaxCategory.TaxRate taxRates = new StatusModel.TaxRates.TaxCategory.TaxRate();
                                taxRates.label = rates.label;
                                taxRates.rate = rates.rate;
                                taxCategory.taxRates.Add(taxRates);
                            }
                            currRates.taxCategories.Add(taxCategory);
                        }
                    }
                    else
                    {
                        currRates = null;
                    }
                }
            }
            else
            {
                currRates = null;
            }

            return currRates;

        }

        /// <summary>
        /// Unlike CurrRates, this never returns null. A failed card or PIN check, or a null
        /// ALL_TAX, yields an empty list, and groups with no categories are still added.
        /// </summary>
        List<StatusModel.TaxRates> AllTax()
        {
            List<StatusModel.TaxRates> AllTaxList = new List<StatusModel.TaxRates>();

            if (GLOBALS.CARD_HAVE == true && GLOBALS.PIN_OK == true)
            {
                if (GLOBALS.ALL_TAX != null)
                {
                    foreach (var tax in GLOBALS.ALL_TAX)
                    {
                        StatusModel.TaxRates taxRates = new StatusModel.TaxRates();
                        taxRates.taxCategories = new List<StatusModel.TaxRates.TaxCategory>();

                        taxRates.groupId = tax.groupId;
                        taxRates.validFrom = tax.validFrom;
                        foreach (var Category in tax.taxCategories)
                        {
                            StatusModel.TaxRates.TaxCategory taxCategory = new StatusModel.TaxRates.TaxCategory();
                            taxCategory.taxRates = new List<StatusModel.TaxRates.TaxCategory.TaxRate>();
                            taxCategory.name = Category.name;
                            taxCategory.orderId = Category.orderId;

                            if (Category.categoryType == 0)
                            {
                                taxCategory.categoryType = "TaxOnNet";
                            }
                            if (Category.categoryType == 2)
                            {
                                taxCategory.categoryType = "AmountPerQuantity";
                            }
                            if (Category.categoryType == 1)
                            {
                                taxCategory.categoryType = "TaxOnTotal";
                            }

                            foreach (var rates in Category.taxRates)
                            {
                                StatusModel.TaxRates.TaxCategory.TaxRate taxRate = new StatusModel.TaxRates.TaxCategory.TaxRate();
                                taxRate.label = rates.label;
                                taxRate.rate = rates.rate;
                                taxCategory.taxRates.Add(taxRate);
                            }
                            taxRates.taxCategories.Add(taxCategory);

                        }
                        AllTaxList.Add(taxRates);
                    }
                }
            }


            return AllTaxList;
        }

        private List<string> Languages()
        {
            SQLControl SqlCon = new SQLControl();
            // The query runs before the card and PIN check. A null serial becomes an empty string,
            // and single quotes are doubled so the value stays inside the SQL literal.
            SqlCon.ExecQuery(@"SELECT Environment FROM Card WHERE CardSerial = '" + (GLOBALS.CARD_SERIAL_NUM ?? "").Replace("'", "''") + "';");
            List<string> languages = new List<string>();
            if (GLOBALS.CARD_HAVE && GLOBALS.PIN_OK)
            {
                // A failed query leaves RecordCount at 0, which falls through to an empty list.
                if (SqlCon.RecordCount > 0)
                {
                    if (SqlCon.DBDT.Rows[0]["Environment"] != DBNull.Value)
                    {
                        string env = Convert.ToString(SqlCon.DBDT.Rows[0]["Environment"]);
                        if (!String.IsNullOrWhiteSpace(env))
                        {
                            // The Environment column stores JSON; its supportedLanguages entries
                            // are copied in their stored order.
                            TaxCoreEnvironment LanguEnv = Newtonsoft.Json.JsonConvert.DeserializeObject<TaxCoreEnvironment>(env);
                            foreach (string language in LanguEnv.supportedLanguages)
                            {
                                languages.Add(language);
                            }
                        }
                    }
                }
            }
            return languages;
        }

        /// <summary>
        /// The threshold is inclusive: 75.0 returns true, while 74.9 returns false.
        /// </summary>
        bool AuditBool(double prec)
        {
            if (prec >= 75)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns whatever RunScript yields for the given command text, with no checking of the
        /// result.
        /// </summary>
        string ApduResoult(string ApduCommand)
        {
            ApduCommands Apdu = new ApduCommands();
            var Result = Apdu.RunScript(ApduCommand, 300);
            return Result;
        }
    }
}
