using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using static ZenvoZa.Tax;
using static ZenvoZa.TaxCoreEnvironment;


namespace ZenvoZa
{
    /// <summary>
    /// Answers GET with the device status as JSON. The response is always 200, even without a card
    /// or verified PIN; in that case the card-dependent fields come back empty.
    /// </summary>
    public class StatusController : ApiController
    {
        public HttpResponseMessage Get()
        {
            var result = new StatusModel();

            result = Status();

            var serializedResult = JsonConvert.SerializeObject(result);

            HttpResponseMessage response = new HttpResponseMessage();
            response.StatusCode = HttpStatusCode.OK;
            response.Content = new StringContent(serializedResult, Encoding.UTF8, "application/json");

            return response;
        }

        private StatusModel Status()
        {
            var status = new StatusModel();
            // NeedAudit runs first because its percentage feeds both auditRequired and the gsc
            // codes. It may also set GLOBALS.SE_BLOCKED.
            var prec = NeedAudit();

            // Inverted on purpose: a PIN is reported as required whenever it has not been
            // verified.
            status.isPinRequired = !GLOBALS.PIN_OK; //OBAVEZNO JE TUM OBRNUT ZNAK
            status.auditRequired = AuditBool(prec); //Punjenje sacuvane fiskalne memorije
            // The "O" format gives local time with its UTC offset and seven fractional-second
            // digits.
            status.sdcDateTime = DateTime.Now.ToString("O");
            status.lastInvoiceNumber = GLOBALS.LAST_INV_NUM;
            status.protocolVersion = "1.0.0.0";
            status.secureElementVersion = SeVersion();
            status.hardwareVersion = "0";
            status.softwareVersion = "1.0.0";
            status.deviceSerialNumber = GLOBALS.MRC; //Serijski broj LPFR
            status.make = "Example Devices Ltd";//taxpayer naziv, odnosno "proizvodjac"
            status.model = "Example_LPFR";
            status.mssc = MsscCodes();
            status.gsc = GscCodes(prec);///Greske sakupljac
            status.supportedLanguages = Languages();
            status.uid = GLOBALS.CARD_SERIAL_NUM;
            status.taxCoreApi = TaxApi();
            status.currentTaxRates = CurrRates();
            status.allTaxRates = AllTax();

            return status;
        }

        private string TaxApi()
        {
            if (GLOBALS.CARD_HAVE && GLOBALS.PIN_OK)
            {
                return GLOBALS.TAX_CORE_API;
            }
            else
            {
                return "";
            }
        }

        private List<string> MsscCodes()
        {
            List<string> mssc = new List<string>();
            return mssc;
        }

        /// <summary>
        /// Codes are appended in a fixed order. The first is always one of the PIN pair and the
        /// last is always one of the network pair. Example: PIN verified, card present, init
        /// complete, 80% fill, online gives ["0100","1400","0210"].
        /// </summary>
        private List<string> GscCodes(double prec)
        {
            List<string> gsc = new List<string>();

            if (GLOBALS.PIN_OK)
            {
                string tmp1 = "0100";
                gsc.Add(tmp1);
            }
            else
            {
                string tmp1 = "1500";
                gsc.Add(tmp1);
            }

            if (!GLOBALS.CARD_HAVE)
            {
                string tmp1 = "1300";
                gsc.Add(tmp1);
            }

            // Added only when a card is present, so it never appears together with 1300.
            if (!GLOBALS.INIT_COMPLETE && GLOBALS.CARD_HAVE)
            {
                string tmp1 = "2400";
                gsc.Add(tmp1);
            }

            // At 90% or more, both this code and the next are added. The 75 threshold must match
            // AuditBool.
            if (prec >= 75)
            {
                string tmp1 = "1400";
                gsc.Add(tmp1);
            }

            if (prec >= 90)
            {
                string tmp1 = "1100";
                gsc.Add(tmp1);
            }

            if (HasNet())
            {
                string tmp1 = "0210";
                gsc.Add(tmp1);
            }
            else
            {
                string tmp1 = "0220";
                gsc.Add(tmp1);
            }

            return gsc;
        }

        /// <summary>
        /// Returns null when the card or PIN is missing, or when the current group has no
        /// categories. If CURRENT_TAX itself is null, it returns an object with an empty category
        /// list, groupId 0 and a null validFrom.
        /// </summary>
        private StatusModel.TaxRates CurrRates()
        {
            StatusModel.TaxRates currTax = new StatusModel.TaxRates();
            currTax.taxCategories = new List<StatusModel.TaxRates.TaxCategorie>();

            if (GLOBALS.CARD_HAVE && GLOBALS.PIN_OK)
            {
                if (GLOBALS.CURRENT_TAX != null)
                {
                    currTax.groupId = GLOBALS.CURRENT_TAX.groupId;
                    currTax.validFrom = GLOBALS.CURRENT_TAX.validFrom;
                    if ((GLOBALS.CURRENT_TAX.taxCategories.Count > 0))
                    {
                        foreach (Tax.TaxCategorie x in GLOBALS.CURRENT_TAX.taxCategories)
                        {
                            StatusModel.TaxRates.TaxCategorie tmp = new StatusModel.TaxRates.TaxCategorie();
                            tmp.taxRates = new List<StatusModel.TaxRates.TaxCategorie.TaxRate>();

                            tmp.name = x.name;
                            tmp.orderId = x.orderId;

                            // Mapping: 0 is TaxOnNet, 1 is TaxOnTotal, 2 is AmountPerQuantity. Any
                            // other value leaves categoryType null.
                            if (x.categoryType == 0)
                            {
                                tmp.categoryType = "TaxOnNet";
                            }

                            if (x.categoryType == 2)
                            {
                                tmp.categoryType = "AmountPerQuantity";
                            }

                            if (x.categoryType == 1)
                            {
                                tmp.categoryType = "TaxOnTotal";
                            }

                            foreach (Tax.TaxCategorie.TaxRate y in x.taxRates)
                            {
                                StatusModel.TaxRates.TaxCategorie.TaxRate tmp1 = new StatusModel.TaxRates.TaxCategorie.TaxRate();
                                tmp1.label = y.label;
                                tmp1.rate = y.rate;

                                tmp.taxRates.Add(tmp1);
                            }

                            currTax.taxCategories.Add(tmp);
                        }
                    }
                    else
                    {
                        currTax = null;
                    }
                }
            }
            else
            {
                currTax = null;
            }

            return currTax;
        }

        /// <summary>
        /// Unlike CurrRates, this returns an empty list rather than null. Groups with no categories
        /// are still included, each with an empty category list.
        /// </summary>
        private List<StatusModel.TaxRates> AllTax()
        {
            List<StatusModel.TaxRates> all = new List<StatusModel.TaxRates>();

            if (GLOBALS.CARD_HAVE && GLOBALS.PIN_OK)
            {
                if (GLOBALS.ALL_TAX != null)
                {
                    foreach (Tax tax in GLOBALS.ALL_TAX)
                    {
                        StatusModel.TaxRates taxRates = new StatusModel.TaxRates();
                        taxRates.taxCategories = new List<StatusModel.TaxRates.TaxCategorie>();
                        taxRates.groupId = tax.groupId;
                        taxRates.validFrom = tax.validFrom;

                        foreach (Tax.TaxCategorie x in tax.taxCategories)
                        {
                            StatusModel.TaxRates.TaxCategorie tmp = new StatusModel.TaxRates.TaxCategorie();
                            tmp.taxRates = new List<StatusModel.TaxRates.TaxCategorie.TaxRate>();

                            tmp.name = x.name;
                            tmp.orderId = x.orderId;

                            if (x.categoryType == 0)
                            {
                                tmp.categoryType = "TaxOnNet";
                            }

                            if (x.categoryType == 2)
                            {
                                tmp.categoryType = "AmountPerQuantity";
                            }

                            if (x.categoryType == 1)
                            {
                                tmp.categoryType = "TaxOnTotal";
                            }

                            foreach (TaxCategorie.TaxRate y in x.taxRates)
                            {
                                StatusModel.TaxRates.TaxCategorie.TaxRate tmp1 = new StatusModel.TaxRates.TaxCategorie.TaxRate();
                                tmp1.label = y.label;
                                tmp1.rate = y.rate;

                                tmp.taxRates.Add(tmp1);
                            }

                            taxRates.taxCategories.Add(tmp);
                        }

                        all.Add(taxRates);
                    }
                }

            }

            return all;
        }

        /// <summary>
        /// The query runs even without a card or PIN, but its result is used only when both are
        /// present. Only the first matching row is read, and its Environment column must hold
        /// TaxCoreEnvironment JSON. A failed query leaves RecordCount at 0, so the list stays
        /// empty.
        /// </summary>
        private List<string> Languages()
        {
            SQLControl sql = new SQLControl();
            sql.AddParam("@CardSerial", GLOBALS.CARD_SERIAL_NUM ?? "");
            sql.ExecQuery("SELECT Environment FROM Card WHERE CardSerial = ?;");

            var lang = new List<string>();

            if (GLOBALS.CARD_HAVE && GLOBALS.PIN_OK)
            {
                if (sql.RecordCount > 0)
                {
                    if (!(sql.DBDT.Rows[0]["Environment"] == DBNull.Value))
                    {
                        var str = (string)sql.DBDT.Rows[0]["Environment"];
                        var tmp = JsonConvert.DeserializeObject<TaxCoreEnvironment>(str);
                        foreach (string item in tmp.supportedLanguages)
                        {
                            lang.Add(item);
                        }
                    }
                }
            }

            return lang;
        }

        /// <summary>
        /// Returns 0 without a card, PIN or response. Otherwise the response must hold at least 28
        /// characters: two 14-character fields, each passed to Limits. The result is all / sve *
        /// 100; for example, 300 and 400 give 75.
        /// </summary>
        private double NeedAudit()
        {
            if (GLOBALS.CARD_HAVE && GLOBALS.PIN_OK)
            {
                ApduCommands apdu = new ApduCommands();
                var tmp = apdu.RunScript("8814040000", 300);

                if (string.IsNullOrEmpty(tmp))
                {
                    return 0;
                }
                else
                {
                    var del = new StartAuditMaker();

                    var all = del.Limits(tmp.Substring(0, 14));
                    var sve = del.Limits(tmp.Substring(14, 14));

                    // SE_BLOCKED is only ever set to true here and is never cleared in this class.
                    if (all >= sve)
                    {
                        GLOBALS.SE_BLOCKED = true;
                    }

                    if (all != 0)
                    {
                        // Computed in decimal to avoid integer division, then returned as a
                        // double.
                        var prec = (decimal)all / sve * 100;
                        Console.WriteLine("SE-napunjen: " + prec.ToString("n") + "%");

                        return (double)prec;
                    }
                    else
                    {
                        return 0;
                    }
                }

            }
            else
                return 0;
        }

        private bool AuditBool(double prec)
        {
            if (prec >= 75)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The response must hold three 8-hex-digit fields (24 characters) for major, minor and
        /// patch.
        /// </summary>
        private string SeVersion()
        {
            if (GLOBALS.CARD_HAVE && GLOBALS.PIN_OK)
            {
                string result = ApduResoult("8809040000");

                if (string.IsNullOrEmpty(result) || result.Equals(""))
                {
                    return "";
                }
                else
                {
                    //skinu major, minor, patch
                    string majorSTR = result.Substring(0, 8);
                    string minorSTR = result.Substring(8, 8);
                    string patchSTR = result.Substring(16, 8);

                    //konvert u bajtove
                    Byte[] MajorBytes = ConvToByte(majorSTR, (4));
                    Byte[] MinorBytes = ConvToByte(minorSTR, (4));
                    Byte[] PatchBytes = ConvToByte(patchSTR, (4));

                    //promeni lendian u bendian
                    Array.Reverse(MajorBytes);
                    Array.Reverse(MinorBytes);
                    Array.Reverse(PatchBytes);

                    //konvert u stringe na kraju
                    int major = BitConverter.ToInt32(MajorBytes, 0);
                    int minor = BitConverter.ToInt32(MinorBytes, 0);
                    int patch = BitConverter.ToInt32(PatchBytes, 0);
                    return major.ToString() + "." + minor.ToString() + "." + patch.ToString();
                }
            }
            else
                return "";
        }

        private string ApduResoult(string ApduCommand)
        {
            ApduCommands apdu = new ApduCommands();
            return apdu.RunScript(ApduCommand, 300);
        }

        /// <summary>
        /// Takes two hex characters per byte and stops at BytLenght bytes or at the end of the
        /// string. Unfilled bytes stay zero. An odd-length string makes Substring throw, and
        /// non-hex text makes Convert.ToByte throw.
        /// </summary>
        private byte[] ConvToByte(string ToConv, int BytLenght)
        {
            byte[] BytesResoult = new byte[BytLenght];

            for (int index = 0, index1 = 0; index < ToConv.Length && index1 < BytLenght; index += 2, index1++)
            {
                String subStr = ToConv.Substring(index, 2);
                BytesResoult[index1] = Convert.ToByte(subStr, 16);
            }
            return BytesResoult;
        }

        private bool HasNet()
        {
            TaxCoreApi tca = new TaxCoreApi();
            if (tca.CheckOnline())
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
