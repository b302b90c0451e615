/*
 * Serves fiscal invoice requests over HTTP. GET returns the stored JSON response for a given
 * request id, once the card, initialization and PIN checks pass. POST runs these steps in order: a
 * record-count limit check, header checks, a clock check and device-state checks; then validation
 * of the RacunModel and per-label and per-category tax sums. It then sends an invoice request to
 * the card through ApduCommands and decodes the reply. From that reply it builds the journal,
 * verification URL, response object and optional QR code, saves the invoice for audit and stores
 * the serialized response under the RequestId header. Device and session state is shared through
 * static GLOBALS fields (CARD_HAVE, PIN_OK, INIT_COMPLETE, SE_BLOCKED, LAST_INV_TIME and others),
 * which both actions read and POST also writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Text;
using Newtonsoft.Json;//JsonConvert
using System.Globalization;//CultureInfo
using System.Text.RegularExpressions; //Regex

namespace ZenvoZa
{
    
    /// <summary>
    /// Holds no fields of its own; every piece of state that carries over between requests lives in
    /// GLOBALS, so two requests see each other's changes to flags such as SE_BLOCKED and
    /// LAST_INV_TIME.
    /// </summary>
    public class InvoicesController : ApiController
    {
        
        // GET api/<controller>
        public HttpResponseMessage Get([FromUri]string Id)
        { 
            // GET checks three states in a fixed order: card present, then initialization, then
            // PIN. Each failure returns only its numeric code as the JSON body, so callers must
            // read the body and not just the status.
            if(GLOBALS.CARD_HAVE == false)
            {
                Console.Beep();
                Console.WriteLine(DateTime.Now.ToString() + " -- Card not present code: 1300");
                GLOBALS.ErrLog(" Card not present code: 1300");
                HttpResponseMessage ErrorResponse = new HttpResponseMessage(HttpStatusCode.BadRequest);
                ErrorResponse.Content = new StringContent("1300", System.Text.Encoding.UTF8, "application/json");
                return ErrorResponse;
            }
            // The CARD_HAVE == true part always holds here, because a missing card has already
            // returned 1300 above; an uninitialized device answers 400 with 2400 and is not
            // logged.
            if (GLOBALS.INIT_COMPLETE == false && GLOBALS.CARD_HAVE == true)
            {
                Console.Beep();
                HttpResponseMessage ErrorResponse = new HttpResponseMessage(HttpStatusCode.BadRequest);
                ErrorResponse.Content = new StringContent("2400", System.Text.Encoding.UTF8, "application/json");
                return ErrorResponse;
            }
            // Unlike the two checks above, a missing PIN is answered with status 200 and body
            // 1500, so a client that looks only at the status would treat it as success.
            if (GLOBALS.PIN_OK == false)
            {
                Console.Beep();
                Console.WriteLine(DateTime.Now.ToString() + " -- Pin Code Required code: 1500");
                GLOBALS.ErrLog("Pin Code Required code: 1500");
                HttpResponseMessage ErrorResponse = new HttpResponseMessage(HttpStatusCode.OK);
                ErrorResponse.Content = new StringContent("1500", System.Text.Encoding.UTF8, "application/json");
                return ErrorResponse;
            }
            // With a null or empty Id the response is 200 with an empty body; otherwise whatever
            // ReadLastInvoice returns for that id is sent back unchanged as JSON content.
            string Last_Invoice = "";
            if (string.IsNullOrEmpty(Id) == false)
            {
                LastInvoiceMaker makerL = new LastInvoiceMaker();
                Last_Invoice = makerL.ReadLastInvoice(Id);
            }
            HttpResponseMessage Response = new HttpResponseMessage(HttpStatusCode.OK);
            Response.Content = new StringContent(Last_Invoice, System.Text.Encoding.UTF8, "application/json");
            return Response;
        }

        // POST api/<controller>
        [HttpPost()]
        public HttpResponseMessage Post([FromBody]RacunModel Rac)
        {            
            // Counts the rows of Invs; when the count reaches GLOBALS.LIMIT (for example 1000 rows
            // with LIMIT 1000), SE_BLOCKED is set, but the request continues and is only stopped
            // later at the SE_BLOCKED check with code 2210.
            SQLControl BD = new SQLControl();
            BD.ExecQuery("SELECT * FROM Invs");
            if(BD.RecordCount >= GLOBALS.LIMIT)
            {
                GLOBALS.SE_BLOCKED = true;
            }
            var headers = this.Request.Headers; // Lista Headera
            string RequestId = "";
            // When the RequestId header carries several values, the loop keeps only the last one.
            // An absent header leaves RequestId empty, and then the finished response is not
            // stored for GET.
            if (headers.Contains("RequestId"))
            {
                IEnumerable<string> headerValues = headers.GetValues("RequestId");
                foreach (var header in headerValues) // Svaka vrednost jednog Headera
                {
                    RequestId = header;
                }
            }

            //test jezika na serveru
            List<string> Languages = new List<string>();
            // Every Accept-Language value is collected; without the header the list stays empty
            // and the language check below is skipped entirely.
            if (headers.Contains("Accept-Language"))
            {
                IEnumerable<string> langValues = headers.GetValues("Accept-Language");
                foreach (var header in langValues) // Svaka vrednost jednog Headera
                {
                    Languages.Add(header);
                }
            }
            if (Languages.Count > 0) 
            {
                bool LangOk = false;
                foreach (var lang in Languages)
                {
                    // Contains is a plain substring test on each value, so "sr-Latn-RS" and
                    // "en-US" both pass, and one passing value is enough for the whole request.
                    if(lang.Contains("sr") || lang.Contains("en"))
                    {
                        LangOk = true;
                    }
                }
                if(LangOk == false)
                {
                    // An unsupported language is the only check in this action answered with a
                    // non-200 status other than 400, namely 406 NotAcceptable.
                    Console.Beep();
                    Console.WriteLine(DateTime.Now.ToString() + " -- Language not supported code: 406");
                    GLOBALS.ErrLog(" Language not supported code: 406");
                    HttpResponseMessage ErrorResponse = new HttpResponseMessage(HttpStatusCode.NotAcceptable);
                    ErrorResponse.Content = new StringContent("406", System.Text.Encoding.UTF8, "application/json");
                    return ErrorResponse;
                }
                
            }
            //test datuma greske
            int attstLast = DateTime.Compare(GLOBALS.LAST_INV_TIME, (DateTime.Now + GLOBALS.NTP_DIFFERENCE));
            if (attstLast > 0)
            {
                Console.Beep();
                Console.WriteLine(DateTime.Now.ToString() + " -- Request date in past code: 1999");
                GLOBALS.ErrLog(" Request date in past code: 1999");
                HttpResponseMessage ErrorResponse = new HttpResponseMessage(HttpStatusCode.OK);
                ErrorResponse.Content = new StringContent("1999", System.Text.Encoding.UTF8, "application/json");
                return ErrorResponse;
            }
            // The stored time is advanced before the card, PIN and validation checks below, so a
            // request that is refused later still moves LAST_INV_TIME forward for the next
            // comparison.
            GLOBALS.LAST_INV_TIME = DateTime.Now + GLOBALS.NTP_DIFFERENCE;

            //kartica da li je prisutna
            if (GLOBALS.CARD_HAVE == false)
            {
                Console.Beep();
                Console.WriteLine(DateTime.Now.ToString() + " -- Card not present code: 1300");
                GLOBALS.ErrLog(" Card not present code: 1300");
                HttpResponseMessage ErrorResponse = new HttpResponseMessage(HttpStatusCode.OK);
                ErrorResponse.Content = new StringContent("1300", System.Text.Encoding.UTF8, "application/json");
                return ErrorResponse;
            }

            if (GLOBALS.INIT_COMPLETE == false && GLOBALS.CARD_HAVE == true)
            {
                Console.Beep();
                HttpResponseMessage ErrorResponse = new HttpResponseMessage(HttpStatusCode.BadRequest);
                ErrorResponse.Content = new StringContent("2400", System.Text.Encoding.UTF8, "application/json");
                return ErrorResponse;
            }

            if (GLOBALS.PIN_OK == false)
            {
                Console.Beep();
                Console.WriteLine(DateTime.Now.ToString() + " -- Pin Code Required code: 1500");
                GLOBALS.ErrLog("Pin Code Required code: 1500");
                HttpResponseMessage ErrorResponse = new HttpResponseMessage(HttpStatusCode.OK);
                ErrorResponse.Content = new StringContent("1500", System.Text.Encoding.UTF8, "application/json");
                return ErrorResponse;
            }

            // NeedAudit runs only because the card and PIN checks above have passed, and it may
            // set SE_BLOCKED from the card's own counters before the blocked checks below read it.
            NeedAudit();
            if (GLOBALS.CARD_BLOCKED == true)
            {
                Console.Beep();
                Console.WriteLine(DateTime.Now.ToString() + " -- Card Locked code: 2110");
                GLOBALS.ErrLog("Card Locked code: 2110");
                HttpResponseMessage ErrorResponse = new HttpResponseMessage(HttpStatusCode.OK);
                ErrorResponse.Content = new StringContent("2110", System.Text.Encoding.UTF8, "application/json");
                return ErrorResponse;
            }
            // SE_BLOCKED can come from either the Invs record-count limit at the start of this
            // action or from the card counters read by NeedAudit.
            if (GLOBALS.SE_BLOCKED == true)
            {
                Console.Beep();
                Console.WriteLine(DateTime.Now.ToString() + " -- SE Locked code: 2210");
                GLOBALS.ErrLog("SE Locked code: 2210");
                HttpResponseMessage ErrorResponse = new HttpResponseMessage(HttpStatusCode.OK);
                ErrorResponse.Content = new StringContent("2210", System.Text.Encoding.UTF8, "application/json");
                return ErrorResponse;
            }

            //da li je inijalizovana
            if (GLOBALS.INIT_COMPLETE == false)
            {
                Console.Beep();
                Console.WriteLine(DateTime.Now.ToString() + " -- Not configured code: 2400");
                GLOBALS.ErrLog("Not configured code: 2400");
                HttpResponseMessage ErrorResponse = new HttpResponseMessage(HttpStatusCode.OK);
                ErrorResponse.Content = new StringContent("2400", System.Text.Encoding.UTF8, "application/json");
                return ErrorResponse;
            }
            
            //Demo na test ako je invoiceType bilo sta sem trainig!!!!
            if (GLOBALS.DEMO == true) 
            {
                Console.WriteLine("Koristite DEMO verziju softvera!");
                Rac.invoiceType = "3";
            }

            //test tacke i zareze u kolicini i ceni
            //zarez je BAS izabran jer u c# zares predstavlja neki kod, tacka je samo tacka
            string DecimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator; //vraca . ili , u zavisnosti od lokalnih podesavanja
            //ova petlja nece raditi ispravno gde prestava decimalni separator koristi razdvojeno prikazivanje celog i decimalnog dela u redu bude , u dollaru je .             
            if (Rac.items != null && Rac.items.Count > 0)
            {                
                foreach (var item in Rac.items)
                {
                    if (item.quantity != null)
                    {
                        if(item.quantity.Contains("."))
                        {
                            item.quantity = item.quantity.Replace(".", DecimalSeparator);
                        }
                        
                    }
                    if (item.unitPrice != null)
                    {
                        if (item.unitPrice.Contains(".")) 
                        {
                            item.unitPrice = item.unitPrice.Replace(".", DecimalSeparator);
                        }                        
                    }
                }               
            }

            //modelstate check
            ErrorMessageModel ModelErrors = ModelIsValid(Rac);                        
            // Validation failures are returned with status 200 and the serialized
            // ErrorMessageModel, which is also written to the console and the error log.
            if (ModelErrors.message != "") //ovde se hendluju sve greske
            {
                string json = JsonConvert.SerializeObject(ModelErrors, Formatting.None);
                Console.WriteLine(DateTime.Now.ToString() + " -- " + json);
                GLOBALS.ErrLog(json);
                HttpResponseMessage ErrorResponse = new HttpResponseMessage(HttpStatusCode.OK);
                ErrorResponse.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                return ErrorResponse;
            }

            // Taxes are computed in three steps: pick the rate group (current or an older one
            // chosen by the referent document date), compute the tax per label, then sum those
            // amounts per category id for the card request.
            Tax LabelsInUse = SelectTaxGroup(Rac);
            List<OdgovorModel.TaxItem> TaxLabel = CalcTaxOnLabel(Rac, LabelsInUse);            
            List<TaxCategoryAmount> TaxByIDs = AmountsById(TaxLabel, LabelsInUse); //potrebna je EFRName                                                                               
            
            // A buyerId of a single space is turned into "0", and a missing buyerId becomes "0" as
            // well. Rac itself is changed too, so the journal, response and audit makers that
            // receive Rac later see "0" as well.
            string buyerId = "0";  //id
            if (Rac.buyerId != null) 
            {
                if(Rac.buyerId == " ") 
                {
                    Rac.buyerId = "0";
                }
                    buyerId = Rac.buyerId;
            }
            else 
            {
                Rac.buyerId = "0";
            }

            // Validation has already limited invoiceType to these names (any case) or the digits
            // "0" to "4", so exactly one branch matches; names are compared lower-cased, digits
            // exactly.
            int invoiceType = 0;
            if (Rac.invoiceType.ToLower() == "normal" || Rac.invoiceType == "0")
            {
                invoiceType = 0;
            }
            if (Rac.invoiceType.ToLower() == "proforma" || Rac.invoiceType == "1")
            {
                invoiceType = 1;
            }
            if (Rac.invoiceType.ToLower() == "copy" || Rac.invoiceType == "2")
            {
                invoiceType = 2;
            }
            if (Rac.invoiceType.ToLower() == "training" || Rac.invoiceType == "3")
            {
                invoiceType = 3;
            }
            if (Rac.invoiceType.ToLower() == "advance" || Rac.invoiceType == "4")
            {
                invoiceType = 4;
            }

            // Everything except "0" or "sale" becomes 1; since validation allows only "0", "1",
            // "sale" and "refund", type 1 here always means refund.
            int trnType = 0;
            if (Rac.transactionType == "0" || Rac.transactionType.ToLower() == "sale")
            {
                trnType = 0;
            }
            else
            {
                trnType = 1;
            }

            // The sale amount is the plain sum of the client's totalAmount values, not quantity
            // times unitPrice; e.g. items of 100.00 and 50.50 give 150.5.
            double saleAmount = 0;
            foreach (var item in Rac.items) 
            {
                saleAmount += item.totalAmount;
            }

            //invoice requestr hash
            InvoiceReqFunctions GetReq = new InvoiceReqFunctions();            
            // InvReq turns the buyer, invoice type, transaction type, sale amount and per-category
            // tax amounts into the request body, which is then placed after a fixed
            // eight-character prefix before it goes to the card.
            string INVFR = GetReq.InvReq(buyerId, invoiceType, trnType, saleAmount, TaxByIDs );
            
            string invR = "88130400" + INVFR;
                        
            //send to sc                                                                                      
            ApduCommands Apdu = new ApduCommands();
            // A card reply shorter than two bytes is treated as a failed exchange and answered
            // with 1300, the same code used for a missing card.
            byte[] CardData = Apdu.Invoice(invR, 900); //odgovor Invoice() na naredbu iz invR                           
            if (CardData.Length < 2)
            {
                Console.WriteLine(DateTime.Now.ToString() + " -- Card communication fail code: 1300");
                GLOBALS.ErrLog(" Card communication fail code: 1300");
                HttpResponseMessage ErrorResponse = new HttpResponseMessage(HttpStatusCode.OK);
                ErrorResponse.Content = new StringContent("1300", System.Text.Encoding.UTF8, "application/json");
                return ErrorResponse;
            }

            //slog
            CardDataDecoder CardDecoder = new CardDataDecoder();
            // The decoded card reply is needed by the journal, the verification URL and the
            // response maker, so decoding must come before all three.
            CardReceivedModel CardAns = CardDecoder.CardData(CardData);

            //jornal
            JournalMaker Writer = new JournalMaker();
            string Journal = Writer.MakeJournal(TaxLabel, Rac, CardAns);
                        
            //Ekspresni		
            VerifyUrlMaker VeUMaker = new VerifyUrlMaker();
            string VeUrl = VeUMaker.MakeUrl(CardAns);
                        
            OdgovorMaker OdgMaker = new OdgovorMaker();
            // The response object is built from the request, the card data, the merged tax labels
            // and the id of the rate group actually used; the URL and journal are attached to it
            // before it is saved for audit.
            OdgovorModel OdgovorNa = OdgMaker.Odgovor(Rac, CardAns, TaxLabel, LabelsInUse.groupId);
                                    
            OdgovorNa.verificationUrl = VeUrl;                           
            OdgovorNa.journal = Journal;
            InvoiceCoder AuditMe = new InvoiceCoder();
            // The audit save is called before the QR code is added and before
            // omitTextualRepresentation can clear the journal.
            AuditMe.SaveInvoiceForAudit(Rac, OdgovorNa);
            // LAST_INV_NUM is updated only on this successful path, after the card has signed the
            // invoice.
            GLOBALS.LAST_INV_NUM = OdgovorNa.invoiceNumber;
            // A QR code is made when options are absent, or when omitQRCodeGen is "0" or missing;
            // "1" skips it. omitTextualRepresentation "1" nulls the journal, and Json.NET's
            // default settings then still write it as null.
            if (Rac.options != null) 
            {
                if (Rac.options.omitQRCodeGen == "0" || Rac.options.omitQRCodeGen == null)
                {
                    QRCodeMaker QrMaker = new QRCodeMaker();
                    string QRSlika = QrMaker.MakeQrCode(VeUrl);                    
                    OdgovorNa.verificationQRCode = QRSlika;
                }
                if (Rac.options.omitTextualRepresentation == "1") 
                {
                    OdgovorNa.journal = null;
                }
            }
            else 
            {
                QRCodeMaker QrMaker = new QRCodeMaker();
                string QRSlika = QrMaker.MakeQrCode(VeUrl);
                OdgovorNa.verificationQRCode = QRSlika;
            }                        
            
            string Jsl = JsonConvert.SerializeObject(OdgovorNa, Formatting.None);
            
            // The serialized response is stored under the RequestId header value, and GET with the
            // same Id returns exactly this string.
            if(RequestId != "") //pamcenje zadnje fiskalne
            {
                LastInvoiceMaker LastMaker = new LastInvoiceMaker();
                LastMaker.SaveLastInvoice(RequestId, Jsl);
            }
            
            HttpResponseMessage ResponseOk = new HttpResponseMessage(HttpStatusCode.OK);
            ResponseOk.Content = new StringContent(Jsl, System.Text.Encoding.UTF8, "application/json");
            return ResponseOk;

        }

        /// <summary>
        /// Checks run in a fixed order and return at the first failure, so the result holds one
        /// ModelError with one code. Codes used here: 2800 for a missing or empty required value,
        /// 2804 for a value out of range, 2805 for a value in the wrong form. 2803 marks an
        /// overlong cashier, 2801 an overlong buyerCostCenterId, 2806 a badly shaped reference
        /// number, 2807 an empty list and 2310 an unknown tax label.
        /// </summary>
        private ErrorMessageModel ModelIsValid(RacunModel Rac)
        {
            ErrorMessageModel ModelErrors = new ErrorMessageModel();
            ModelErrors.message = "";
            ErrorMessageModel.ModelError PropError = new ErrorMessageModel.ModelError();
            
            // cashier is optional; only a value longer than 50 characters fails, with 2803.
            if(Rac.cashier != null)
            {
                if(Rac.cashier.Length > 50)
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "cashier";
                    PropError.errors.Add("2803");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
            }
            
            if (Rac.invoiceType == null)
            {
                ModelErrors.message = "Bad request";
                PropError.property = "invoiceType";
                PropError.errors.Add("2800");
                ModelErrors.modelState.Add(PropError);
                return ModelErrors;
            }
            if (Rac.invoiceType != null)
            {
                // Names are matched case-insensitively, digits exactly, so "Normal" and "1" pass
                // while " 1" or "5" fail with 2804.
                if (Rac.invoiceType.ToLower() != "normal" && Rac.invoiceType != "0" && Rac.invoiceType.ToLower() != "proforma" && Rac.invoiceType != "1" && Rac.invoiceType.ToLower() != "copy" && Rac.invoiceType != "2" && Rac.invoiceType.ToLower() != "training" && Rac.invoiceType != "3" && Rac.invoiceType.ToLower() != "advance" && Rac.invoiceType != "4")
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "invoiceType";
                    PropError.errors.Add("2804");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
            }
            
            if (Rac.transactionType == null)
            {
                ModelErrors.message = "Bad request";
                PropError.property = "transactionType";
                PropError.errors.Add("2800");
                ModelErrors.modelState.Add(PropError);
                return ModelErrors;
            }
            if (Rac.transactionType != null)
            {
                // Allowed values are "0", "1" and, in any case, "sale" or "refund"; anything else
                // fails with 2805.
                if (Rac.transactionType != "0" && Rac.transactionType != "1" && Rac.transactionType.ToLower() != "sale" && Rac.transactionType.ToLower() != "refund")
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "transactionType";
                    PropError.errors.Add("2805");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }                                    
            }

            // At least one payment is required; both a missing list and an empty one fail with
            // 2800.
            if (Rac.payment == null)
            {
                ModelErrors.message = "Bad request";
                PropError.property = "payment";
                PropError.errors.Add("2800");
                ModelErrors.modelState.Add(PropError);
                return ModelErrors;
            }            
            if (Rac.payment.Count < 1)
            {
                ModelErrors.message = "Bad request";
                PropError.property = "payment";
                PropError.errors.Add("2800");
                ModelErrors.modelState.Add(PropError);
                return ModelErrors;
            }
            // A numeric payment type must be between 0 and 6 inclusive. A non-numeric type must be
            // one of the listed names in any case. A missing paymentType is answered with 2800.
            if (Rac.payment.Count >= 1)
            {
                for (int i = 0; i < Rac.payment.Count; i++)
                {
                    if (Rac.payment[i].paymentType == null)
                    {
                        ModelErrors.message = "Bad request";
                        PropError.property = "payment[" + i + "].paymentType";
                        PropError.errors.Add("2800");
                        ModelErrors.modelState.Add(PropError);
                        return ModelErrors;
                    }
                    int pt;
                    // TryParse decides which rule applies: "7" parses and is over 6, so it gets
                    // 2804, while "Bank" does not parse and is not a listed name, so it gets 2805.
                    bool isNumeric = int.TryParse(Rac.payment[i].paymentType, out pt);
                    if (isNumeric)
                    {
                        if (int.Parse(Rac.payment[i].paymentType) < 0)
                        {
                            ModelErrors.message = "Bad request";
                            PropError.property = "payment["+ i + "].paymentType";
                            PropError.errors.Add("2804");
                            ModelErrors.modelState.Add(PropError);
                            return ModelErrors;
                        }
                        if (int.Parse(Rac.payment[i].paymentType) > 6)
                        {
                            ModelErrors.message = "Bad request";
                            PropError.property = "payment[" + i + "].paymentType";
                            PropError.errors.Add("2804");
                            ModelErrors.modelState.Add(PropError);
                            return ModelErrors;
                        }
                    }
                    else 
                    {                        
                        if (Rac.payment[i].paymentType.ToLower() !="other" && Rac.payment[i].paymentType.ToLower() != "cash" && Rac.payment[i].paymentType.ToLower() != "card" && Rac.payment[i].paymentType.ToLower() !="check" && Rac.payment[i].paymentType.ToLower() !="wiretransfer" && Rac.payment[i].paymentType.ToLower() !="voucher" && Rac.payment[i].paymentType.ToLower() !="mobilemoney")
                        {
                            ModelErrors.message = "Bad request";
                            PropError.property = "payment[" + i + "].paymentType";
                            PropError.errors.Add("2805");
                            ModelErrors.modelState.Add(PropError);
                            return ModelErrors;
                        }
                    }                   
                }
            }

            // When present, each option must be exactly the string "0" or "1"; a missing option
            // passes and is treated later as "show".
            if(Rac.options != null)
            {
                if(Rac.options.omitQRCodeGen != null)
                {
                    if(Rac.options.omitQRCodeGen != "0" && Rac.options.omitQRCodeGen != "1")
                    {
                        ModelErrors.message = "Bad request";
                        PropError.property = "options.omitQRCodeGen";
                        PropError.errors.Add("2805");
                        ModelErrors.modelState.Add(PropError);
                        return ModelErrors;
                    }
                }
                if(Rac.options.omitTextualRepresentation != null)
                {
                    if(Rac.options.omitTextualRepresentation != "0" && Rac.options.omitTextualRepresentation != "1")
                    {
                        ModelErrors.message = "Bad request";
                        PropError.property = "options.omitTextualRepresentation";
                        PropError.errors.Add("2805");
                        ModelErrors.modelState.Add(PropError);
                        return ModelErrors;
                    }
                }
            }

            // An empty buyerId fails, but a single space passes here and is turned into "0" in
            // Post; over 20 characters also fails, with 2805.
            if (Rac.buyerId != null)
            {
                if(Rac.buyerId == "") 
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "buyerId";
                    PropError.errors.Add("2805");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
                if (Rac.buyerId.Length > 20)
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "buyerId";
                    PropError.errors.Add("2805");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
            }

            // A cost center, when given, must be non-empty, at most 50 characters, and comes with
            // a buyerId; the missing buyer is reported against buyerId.
            if (Rac.buyerCostCenterId != null)
            {
                if (Rac.buyerCostCenterId == "")
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "buyerCostCenterId";
                    PropError.errors.Add("2805");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
                if (Rac.buyerCostCenterId.Length > 50)
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "buyerCostCenterId";
                    PropError.errors.Add("2801");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
                if (Rac.buyerId == null)
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "buyerId";
                    PropError.errors.Add("2805");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
            }

            // Only parsability is checked, with DateTime.Parse in the current culture; the parsed
            // value is discarded.
            if (Rac.dateAndTimeOfIssue != null)
            {
                try
                {
                    DateTime Cds = DateTime.Parse(Rac.dateAndTimeOfIssue);
                }
                catch (Exception)
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "dateAndTimeOfIssue";
                    PropError.errors.Add("2805");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
            }

            if (Rac.invoiceNumber != null)
            {
                if (Rac.invoiceNumber.Length > 60)
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "invoiceNumber";
                    PropError.errors.Add("2805");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
                if(Rac.invoiceNumber == "") 
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "invoiceNumber";
                    PropError.errors.Add("2805");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
            }

            // A present reference number must not be empty or a single space, must be at most 50
            // characters, and must split on '-' into exactly three parts. The first two parts must
            // be eight characters each, and referentDocumentDT must then be present and parsable.
            // Example: "ABCD1234-EFGH5678-15" splits into parts of 8, 8 and 2 characters and
            // passes; the third part's length is not checked.
            if (Rac.referentDocumentNumber != null)
            {

                if ((Rac.referentDocumentNumber != "" && Rac.referentDocumentNumber != " "))
                {
                    if (Rac.referentDocumentNumber.Length > 50)
                    {
                        ModelErrors.message = "Bad request";
                        PropError.property = "referentDocumentNumber";
                        PropError.errors.Add("2805");
                        ModelErrors.modelState.Add(PropError);
                        return ModelErrors;
                    }
                    char[] delim = { '-' };
                    string[] num = Rac.referentDocumentNumber.Split(delim);
                    if(num.Length != 3) 
                    {
                        ModelErrors.message = "Bad request"; //2806 greska nije u tekstu ali je definisana
                        PropError.property = "referentDocumentNumber";
                        PropError.errors.Add("2806");
                        ModelErrors.modelState.Add(PropError);
                        return ModelErrors;
                    }
                    if(num[0].Length != 8 || num[1].Length != 8) 
                    {
                        ModelErrors.message = "Bad request"; //2806 greska nije u tekstu ali je definisana
                        PropError.property = "referentDocumentNumber";
                        PropError.errors.Add("2806");
                        ModelErrors.modelState.Add(PropError);
                        return ModelErrors;
                    }
                    if (Rac.referentDocumentDT == null)
                    {
                        ModelErrors.message = "Bad request";
                        PropError.property = "referentDocumentDT";
                        PropError.errors.Add("2800");
                        ModelErrors.modelState.Add(PropError);
                        return ModelErrors;
                    }
                    try 
                    {
                        DateTime Cds = DateTime.Parse(Rac.referentDocumentDT);
                    }
                    catch (Exception)
                    {
                        ModelErrors.message = "Bad request";
                        PropError.property = "referentDocumentDT";
                        PropError.errors.Add("2805");
                        ModelErrors.modelState.Add(PropError);
                        return ModelErrors;
                    }
                }
                else
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "referentDocumentNumber";
                    PropError.errors.Add("2805");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
                
            }

            // Copies and refunds need a reference number; an invalid one has already been rejected
            // above, so only null is left to catch here. invoiceType and transactionType are
            // non-null at this point, so ToLower cannot throw.
            if ((Rac.invoiceType == "2" || Rac.invoiceType.ToLower() == "copy" || Rac.transactionType == "1" || Rac.transactionType.ToLower() == "refund") && Rac.referentDocumentNumber == null)
            {
                ModelErrors.message = "Bad request";
                PropError.property = "referentDocumentNumber";
                PropError.errors.Add("2805");
                ModelErrors.modelState.Add(PropError);
                return ModelErrors;
            }

            // At least one item is required; a missing list gets 2800, an empty list 2807.
            if (Rac.items == null)
            {
                ModelErrors.message = "Bad request";
                PropError.property = "items";
                PropError.errors.Add("2800");
                ModelErrors.modelState.Add(PropError);
                return ModelErrors;
            }
            if (Rac.items.Count < 1)
            {
                ModelErrors.message = "Bad request";
                PropError.property = "items";
                PropError.errors.Add("2807");
                ModelErrors.modelState.Add(PropError);
                return ModelErrors;
            }

            for (int i = 0; i < Rac.items.Count; i++)
            {
                // A GTIN, when present, must be 8 to 14 characters long; its characters themselves
                // are not checked.
                if (Rac.items[i].GTIN != null) 
                {
                    if (Rac.items[i].GTIN.Length < 8)
                    {
                        ModelErrors.message = "Bad request";
                        PropError.property = "items["+ i + "].gtin";
                        PropError.errors.Add("2805");
                        ModelErrors.modelState.Add(PropError);
                        return ModelErrors;
                    }
                    if (Rac.items[i].GTIN.Length > 14)
                    {
                        ModelErrors.message = "Bad request";
                        PropError.property = "items[" + i + "].gtin";
                        PropError.errors.Add("2805");
                        ModelErrors.modelState.Add(PropError);
                        return ModelErrors;
                    }
                }
                if (Rac.items[i].name == null)
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "items[" + i + "].name";
                    PropError.errors.Add("2800");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
                // A name of "" or a single space counts as missing (2800); longer blank names
                // pass, and the limit is 2048 characters.
                if (Rac.items[i].name == "" || Rac.items[i].name == " ")
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "items[" + i + "].name";
                    PropError.errors.Add("2800");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
                if (Rac.items[i].name.Length > 2048)
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "items[" + i + "].name";
                    PropError.errors.Add("2805");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
                if (Rac.items[i].quantity == null)
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "items[" + i + "].quantity";
                    PropError.errors.Add("2800");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
                // quantity is parsed with the current culture, after the separator replacement in
                // Post. It must lie between 0.001 and 99999999999.999; text that does not parse is
                // caught and reported as 2805.
                double iQuantity;
                try
                {
                    iQuantity = double.Parse(Rac.items[i].quantity);
                    if (iQuantity < 0.001)
                    {
                        ModelErrors.message = "Bad request";
                        PropError.property = "items[" + i + "].quantity";
                        PropError.errors.Add("2805");
                        ModelErrors.modelState.Add(PropError);
                        return ModelErrors;
                    }
                    if (iQuantity > 99999999999.999)
                    {
                        ModelErrors.message = "Bad request";
                        PropError.property = "items[" + i + "].quantity";
                        PropError.errors.Add("2805");
                        ModelErrors.modelState.Add(PropError);
                        return ModelErrors;
                    }
                }
                catch (Exception)
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "items[" + i + "].quantity";
                    PropError.errors.Add("2805");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }

                if (Rac.items[i].unitPrice == null)
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "items[" + i + "].unitPrice";
                    PropError.errors.Add("2800");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
                double iUnitPrice;
                try
                {                    
                    // unitPrice must lie between 0.01 and 99999999999999.99; a value below the
                    // minimum gets 2800, one above the maximum or one that does not parse gets
                    // 2805.
                    iUnitPrice = double.Parse(Rac.items[i].unitPrice);
                    if (iUnitPrice < 0.01)
                    {
                        ModelErrors.message = "Bad request";
                        PropError.property = "items[" + i + "].unitPrice";
                        PropError.errors.Add("2800");
                        ModelErrors.modelState.Add(PropError);
                        return ModelErrors;
                    }
                    if (iUnitPrice > 99999999999999.99)
                    {
                        ModelErrors.message = "Bad request";
                        PropError.property = "items[" + i + "].unitPrice";
                        PropError.errors.Add("2805");
                        ModelErrors.modelState.Add(PropError);
                        return ModelErrors;
                    }
                }
                catch (Exception)
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "items[" + i + "].unitPrice";
                    PropError.errors.Add("2805");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
                // At most two decimals are allowed: "1.005" on a '.' culture has three digits
                // after the separator and fails with 2805, while "1.05" passes.
                if(CountDigitsAfterDecimal(Rac.items[i].unitPrice) > 2) 
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "items[" + i + "].unitPrice";
                    PropError.errors.Add("2805");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }

                // totalAmount is a number, not text, so a missing value and an explicit 0 both
                // arrive as 0.0 and are reported as 2800.
                if (Rac.items[i].totalAmount == 0.0)
                {                   
                    ModelErrors.message = "Bad request";
                    PropError.property = "items[" + i + "].totalAmount";
                    PropError.errors.Add("2800");    //2800 je po dokumentaciji ali ovde treba da je 2805 1929 svakako se zavrsava za obradu!
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;                   
                }                                    
                if (Rac.items[i].totalAmount < 0.01)
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "items[" + i + "].totalAmount";
                    PropError.errors.Add("2800");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
                if (Rac.items[i].totalAmount > 99999999999999.99)
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "items[" + i + "].totalAmount";
                    PropError.errors.Add("2805");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }


                
                // Each item needs at least one label; CalcTaxOnLabel later reads labels[0] without
                // checking, relying on this rule.
                if (Rac.items[i].labels == null)
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "items[" + i + "].labels";
                    PropError.errors.Add("2800");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
                if (Rac.items[i].labels.Count < 1)
                {
                    ModelErrors.message = "Bad request";
                    PropError.property = "items[" + i + "].labels";
                    PropError.errors.Add("2807");
                    ModelErrors.modelState.Add(PropError);
                    return ModelErrors;
                }
                // Builds a regex character class from the current tax labels, e.g. "[ABC]". Each
                // label, upper-cased, must be a single character with exactly one match, so "a"
                // passes, "AB" fails on length and "X" fails on the match, both with 2310.
                Regex Lab = new Regex("[" + GLOBALS.CURRENT_TAX_LABELS + "]");
                for (int iL = 0; iL < Rac.items[i].labels.Count; iL++)
                {
                    int CountL = 0;
                    string Label = Rac.items[i].labels[iL].ToUpper();
                    CountL = Lab.Matches(Label).Count;
                    if(CountL != 1 || Label.Length != 1)
                    {
                        // A fresh ModelError is created here, so this entry starts without any
                        // codes from earlier items.
                        PropError = new ErrorMessageModel.ModelError();
                        ModelErrors.message = "Bad request";
                        PropError.property = "items[" + i + "].labels[" + iL + "]";
                        PropError.errors.Add("2310");
                        ModelErrors.modelState.Add(PropError);
                        return ModelErrors;
                    }
                }
            }
            
            return ModelErrors;
        }

        /// <summary>
        /// Counts the characters after the first occurrence of the culture's decimal separator,
        /// using only its first character. Example on a '.' culture: "12.345" gives 3, "12" gives
        /// 0. Later separator characters are skipped, not counted.
        /// </summary>
        private int CountDigitsAfterDecimal(string value)
        {
            string DecimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator; //vraca . ili , u zavisnosti od lokalnih podesavanja
            char[] SeparatorChars = DecimalSeparator.ToCharArray();
            int count = 0;
            bool started = false;

            foreach (char c in value)
            {
                if (c == SeparatorChars[0])
                {
                    started = true;
                    continue;
                }

                if (started) 
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Uses the current rate group unless a reference number and date are given and the
        /// reference date is earlier than the current group's validFrom; then an older group is
        /// looked up. If either date fails to parse, that side stays at DateTime.Now, which usually
        /// makes the comparison pick the current group.
        /// </summary>
        private Tax SelectTaxGroup(RacunModel Rac)
        {
            Tax ByDate = new Tax();
            DateTime PoreD = DateTime.Now;
            DateTime RefD = DateTime.Now;
            int attst = 0;
            if (Rac.referentDocumentNumber != null)
            {
                if (Rac.referentDocumentNumber != "" || Rac.referentDocumentNumber != " ")
                {
                    if (Rac.referentDocumentDT != null)
                    {
                        if (Rac.referentDocumentDT != "" || Rac.referentDocumentDT != " ")
                        {
                            try
                            {
                                RefD = DateTime.Parse(Rac.referentDocumentDT);                                
                            }
                            catch (Exception)
                            {

                            }
                            try
                            {
                                PoreD = DateTime.Parse(GLOBALS.CURRENT_TAX.validFrom);
                            }
                            catch (Exception)
                            {

                            }
                            attst = DateTime.Compare(RefD, PoreD);
                        }                        
                    }
                }
            }
            // attst stays 0 when no reference date was compared, so invoices without a reference
            // always use CURRENT_TAX.
            if (attst < 0)
            {
                ByDate = FindUsedRates(RefD);
            }
            else 
            {
                ByDate = GLOBALS.CURRENT_TAX;
            }
            return ByDate;
        }

        /// <summary>
        /// Walks ALL_TAX in list order and returns the first group whose validFrom is not in the
        /// future and not after the reference date. If none matches, CURRENT_TAX is returned. The
        /// result depends on the list order: with the newest group first it is the latest group
        /// already in force on the reference date. An unparsable validFrom throws here, since it is
        /// not caught.
        /// </summary>
        private Tax FindUsedRates(DateTime RefDate)
        {
            Tax GroupInUse = GLOBALS.CURRENT_TAX;
            for (int i = 0; i < GLOBALS.ALL_TAX.Count; i++)
            {
                DateTime ListD = DateTime.Parse(GLOBALS.ALL_TAX[i].validFrom);
                int attstL = DateTime.Compare(DateTime.Now, ListD);
                {                    
                    if (attstL >= 0)
                    {
                        int attstR = DateTime.Compare(ListD, RefDate);
                        if(attstR <= 0) 
                        {                            
                            return GLOBALS.ALL_TAX[i];
                        }                        
                    }
                }
            }
            return GroupInUse;
        }

        /// <summary>
        /// An item with one label gets its tax from TaxAmountInLabel. An item with several labels
        /// has each label's share computed by TaxAmountInMultipleLabels from the full set of that
        /// item's labels. All per-item entries are then summed per label by MergeByLabel.
        /// </summary>
        private List<OdgovorModel.TaxItem> CalcTaxOnLabel(RacunModel Rac, Tax CalcTaxRates)
        {
            List<OdgovorModel.TaxItem> TaxItem = new List<OdgovorModel.TaxItem>();
            List<OdgovorModel.TaxItem> Sorting;           
            foreach (var Art in Rac.items)
            {
                if(Art.labels.Count > 1) 
                {
                    List<OdgovorModel.TaxItem> MultiLabels = new List<OdgovorModel.TaxItem>();
                    foreach (var Label in Art.labels)
                    {
                        OdgovorModel.TaxItem SpLabel = OneItemTax(Label, CalcTaxRates);
                        MultiLabels.Add(SpLabel);
                    }
                    foreach (var Label in MultiLabels)
                    {
                        Label.amount = TaxAmountInMultipleLabels(Label.label, MultiLabels , Art);
                        TaxItem.Add(Label);
                    }
                }
                else 
                {
                    OdgovorModel.TaxItem Label = OneItemTax(Art.labels[0], CalcTaxRates);
                    Label.amount = TaxAmountInLabel(Label.categoryType, Label.rate, Art);
                    TaxItem.Add(Label);
                } 
                                                               
            }
            Sorting = MergeByLabel(TaxItem);
            return Sorting;
        }
        /// <summary>
        /// Looks the label up among all tax categories of the chosen group. If it is not found, the
        /// entry gets rate 0, an empty category name and category type 1, and its tax then works
        /// out as 0. break leaves only the inner loop, so a later category holding the same label
        /// overwrites the earlier match.
        /// </summary>
        private OdgovorModel.TaxItem OneItemTax(string Label, Tax Rates) 
        {           
            string UpperLabel = Label.ToUpper();
            int Ttype = 1;
            double TaxRate = 0;
            string LabelName = "";
            double TaxAmount = 0;
            OdgovorModel.TaxItem OneItem;
            foreach (var tc in Rates.taxCategories)
            {
                foreach (var tr in tc.taxRates)
                {
                    if (UpperLabel == tr.label)
                    {
                        TaxRate = tr.rate;
                        LabelName = tc.name;
                        Ttype = tc.categoryType;
                        break;
                    }
                }
            }
            // amount starts at 0 here; the callers fill it in afterwards from the item's total or
            // quantity.
            OneItem = new OdgovorModel.TaxItem 
            {
                amount = Math.Round(TaxAmount, 4, MidpointRounding.AwayFromZero),
                categoryName = LabelName,
                categoryType = Ttype,
                label = UpperLabel,
                rate = TaxRate
            };
            return OneItem;
        }
        /// <summary>
        /// Maps category type names to the numbers used in TaxAmountInLabel; any other name falls
        /// back to 1, the same as VAT.
        /// </summary>
        private int TypeOfTax(string TypeName)
        {
            if (TypeName == "TaxOnNet")
            {
                return 0;
            }
            if (TypeName == "VAT")
            {
                return 1;
            }
            if (TypeName == "AmountPerQuantity")
            {
                return 2;
            }
            return 1;
        }
        /// <summary>
        /// Type 0 takes the tax out of a gross total, e.g. 120 at rate 20 gives 120 × 20 / 120 =
        /// 20. The default branch, which covers type 1, gives the same result: 120 / 1.2 × 0.2 =
        /// 20. Type 2 is a fixed amount per unit, e.g. quantity 3 at rate 5 gives 15. The result is
        /// rounded to four decimals, halves away from zero.
        /// </summary>
        private double TaxAmountInLabel(int TaxType, double Rate, RacunModel.Item Art)
        {
            double Taxe = 0;
            switch (TaxType)
            {
                case 0:
                    Taxe = Art.totalAmount * Rate / (100 + Rate);
                    break;
                default:
                    Taxe = Art.totalAmount / (1 + Rate/100) * (Rate/100);
                    break;
                case 2:
                    Taxe = double.Parse(Art.quantity) * Rate;
                    break;
            }           
            return Math.Round(Taxe, 4, MidpointRounding.AwayFromZero);
        }

        private double TaxAmountInMultipleLabels(string Label ,List<OdgovorModel.TaxItem> LabelList, RacunModel.Item Art)
        {
            double Taxe = 0;
            double UzPer = 0;          
            // Splits the item's labels by category type: 0 is tax on net, 1 is VAT, 2 is per
            // quantity. A repeated label makes Dictionary.Add throw, and the catch keeps only its
            // first rate.
            Dictionary<string, double> TAXON = new Dictionary<string, double>();
            Dictionary<string, double> VAT = new Dictionary<string, double>();
            Dictionary<string, double> PEROU = new Dictionary<string, double>();
            foreach (var item in LabelList)
            {
                if(item.categoryType == 0) //net
                {
                    try
                    {
                        TAXON.Add(item.label, item.rate);
                    }
                    catch (Exception)
                    {
                        
                    }
                    continue;
                }
                if (item.categoryType == 1) //pdv
                {
                    try
                    {
                        VAT.Add(item.label, item.rate);
                    }
                    catch (Exception)
                    {
                        
                    }
                    continue;
                }
                if (item.categoryType == 2) //per ou
                {
                    try
                    {
                        PEROU.Add(item.label, item.rate);
                    }
                    catch (Exception)
                    {
                        
                    }
                    continue;
                }
            }
            // Per-quantity taxes are computed first and summed into UzPer, which is then taken off
            // the item total before the percentage taxes. The method returns at once when the
            // requested label is a per-quantity one, so the full sum is only reached when the
            // label is of another type.
            if(PEROU.Count > 0)
            {
                foreach (var item in PEROU)
                {
                    double Taxa = double.Parse(Art.quantity) * item.Value;                    
                    UzPer += Taxa;
                    if (item.Key == Label)
                    {
                        Taxe = Math.Round(Taxa, 4, MidpointRounding.AwayFromZero);
                        return Taxe;
                    }
                }               
            }           
            // Tax on net only: each label takes its rate's share of the reduced total over 100
            // plus the summed rates. Example: base 110, rates 6 and 4 give 110 × 6 / 110 = 6 and
            // 110 × 4 / 110 = 4.
            if(TAXON.Count > 0 && VAT.Count < 1)
            {
                double TakUk = 0;
                foreach (var item in TAXON.Values)
                {
                    TakUk += item;
                }
                foreach (var item in TAXON)
                {                    
                    double Taxa = (Art.totalAmount - UzPer) * item.Value / (100 + TakUk);
                    if(item.Key == Label) 
                    { 
                        return Math.Round(Taxa, 4, MidpointRounding.AwayFromZero);
                    }
                }
            }
            // VAT only: the reduced total is first divided by 1 plus the summed VAT rates, then
            // multiplied by this label's rate. Example: total 130, per-quantity tax 10, VAT 20
            // gives 120 / 1.2 × 0.2 = 20.
            if (TAXON.Count < 1 && VAT.Count > 0)
            {
                double TvaUk = 0;
                foreach (var item in VAT.Values)
                {
                    TvaUk += item;
                }
                foreach (var item in VAT)
                {
                    double Taxa = (Art.totalAmount - UzPer) / (1 + TvaUk / 100) * (item.Value / 100);
                    if (item.Key == Label)
                    {
                        return Math.Round(Taxa, 4, MidpointRounding.AwayFromZero);
                    }
                }
            }
            // With both kinds present, VAT is computed as in the VAT-only case. Each tax-on-net
            // label takes the net after VAT times its rate over 100 plus the summed tax-on-net
            // rates. Example: base 120, VAT 20, tax on net 10 gives VAT 20 and tax on net 100 × 10
            // / 110 ≈ 9.0909.
            if (TAXON.Count > 0 && VAT.Count > 0)
            {
                double TakUk = 0;
                double TvaUk = 0;
                foreach (var item in TAXON.Values)
                {
                    TakUk += item;
                }
                foreach (var item in VAT.Values)
                {
                    TvaUk += item;
                }
                foreach (var item in VAT)
                {
                    double Taxa = (Art.totalAmount - UzPer) / (1 + TvaUk / 100) * (item.Value / 100);
                    if (item.Key == Label)
                    {
                        return Math.Round(Taxa, 4, MidpointRounding.AwayFromZero);
                    }
                }
                foreach (var item in TAXON)
                {
                    double Taxa = (Art.totalAmount - UzPer) / (1 + TvaUk / 100) * (item.Value / (100 + TakUk));   //ne vidim smisao pdv se voza prvo                    
                    if (item.Key == Label)
                    {
                        return Math.Round(Taxa, 4, MidpointRounding.AwayFromZero);
                    }
                }
            }
            // A label that is not found in any of the three groups ends here with 0.
            return Taxe;
        }
       
        /// <summary>
        /// Keeps the first entry for each label in first-seen order and adds later amounts for that
        /// label onto it; e.g. A 1.5, B 2, A 0.5 gives A 2.0, B 2. The kept entries are the same
        /// objects as in the input list, so their amounts change there too.
        /// </summary>
        private List<OdgovorModel.TaxItem> MergeByLabel(List<OdgovorModel.TaxItem> Unsorted) 
        {
            List<OdgovorModel.TaxItem> Sorted = new List<OdgovorModel.TaxItem>();
            foreach (var item in Unsorted)
            {
                if(Sorted.Count > 0) 
                {
                    bool found = false;
                    foreach (var srt in Sorted)
                    {
                        if(item.label == srt.label) 
                        {                            
                            found = true;
                            srt.amount += item.amount;
                            break;
                        }
                    }
                    if(!found) 
                    {
                        Sorted.Add(item);
                    }
                }
                else 
                {
                    Sorted.Add(item);
                }
            }
            return Sorted;
        }
        
        /// <summary>
        /// Finds each label's category in the chosen rate group and records that category's name,
        /// orderId and the label's amount. Entries are then summed per orderId in first-seen order.
        /// A label not present in the group is dropped; break leaves only the inner loop, so a
        /// label listed in two categories adds to both.
        /// </summary>
        private List<TaxCategoryAmount> AmountsById(List<OdgovorModel.TaxItem> TaxLabels, Tax TaxRates)
        {
            List<TaxCategoryAmount> CatIdAm = new List<TaxCategoryAmount>();
            List<TaxCategoryAmount> Unsorted = new List<TaxCategoryAmount>();
            foreach (var item in TaxLabels)
            {
                foreach (var tc in TaxRates.taxCategories)
                {
                    foreach (var tr in tc.taxRates)
                    {
                        if (tr.label == item.label)
                        {
                            TaxCategoryAmount catpush = new TaxCategoryAmount();
                            catpush.CatName = tc.name;
                            catpush.CategoryId = tc.orderId;
                            catpush.CategoryAmount = item.amount;
                            Unsorted.Add(catpush);
                            break;
                        }
                    }
                }
            }

            foreach (var item in Unsorted)
            {
                if (CatIdAm.Count > 0)
                {
                    bool found = false;
                    foreach (var cat in CatIdAm)
                    {
                        if(cat.CategoryId == item.CategoryId) 
                        {                            
                            found = true;
                            cat.CategoryAmount += item.CategoryAmount;
                            break;
                        }
                    }
                    if(!found) 
                    {
                        CatIdAm.Add(item);
                    }
                }
                else
                {
                    CatIdAm.Add(item);
                }
            }

            return CatIdAm;
        }
        /// <summary>
        /// Sends a fixed command string to the card and reads two counters from the reply. An empty
        /// reply returns 0 and changes nothing.
        /// </summary>
        private double NeedAudit()
        {
            if (GLOBALS.CARD_HAVE == true && GLOBALS.PIN_OK == true) 
            {
                ApduCommands GetAudit = new ApduCommands();
                string Auditable = GetAudit.RunScript("8814040000", 300);
                if (String.IsNullOrEmpty(Auditable) == true)
                {
                    return 0;
                }
                else    //SE da je napunjen                
                {
                    // The reply must be at least 28 characters: the first 14 give the amount used
                    // so far, the next 14 the limit, both decoded by Limits. Once the amount
                    // reaches the limit, SE_BLOCKED is set, which stops this and every later
                    // invoice with 2210.
                    StartAuditMaker LimitSplit = new StartAuditMaker();
                    ulong AuditSum = LimitSplit.Limits(Auditable.Substring(0, 14));
                    ulong AuditLimit = LimitSplit.Limits(Auditable.Substring(14, 14));
                    if (AuditSum >= AuditLimit)
                    {
                        GLOBALS.SE_BLOCKED = true;
                    }
                    if (AuditSum != 0)
                    {
                        // Returns how full the counters are as a percentage, e.g. amount 250 and
                        // limit 1000 give 25; a zero amount returns 0 without dividing.
                        decimal AuditDoSad = (decimal)AuditSum / (decimal)AuditLimit * 100;
                        Console.WriteLine("SE-napunjen: " + AuditDoSad.ToString("n") + "%");
                        return (double)AuditDoSad;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
            else
            {
                return 0;
            }
        }
    }
}
