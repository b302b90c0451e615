/*
 * Builds and stores the encrypted audit package for an invoice. SaveInvoiceForAudit reformats the
 * dates, maps the request to FRacunModel with PutRac, and serializes it together with the result
 * into JSON. That JSON is encrypted with a fresh AES key and IV, and the key and IV are encrypted
 * with an RSA public key read from the card. The package is sent once and then stored through
 * PutAuditInDataBase with INAUDIT 1 on success or 0 on failure. Rows marked 0 are left for
 * InvoiceChecker to resend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using Newtonsoft.Json;

namespace ZenvoZa
{
    public partial class InvoiceCoder
    {
        public void SaveInvoiceForAudit(RacunModel Rac, OdgovorModel Odg)
        {
            // Both dates are rewritten in place on the caller's object before mapping, so PutRac
            // copies the reformatted text.
            Rac.dateAndTimeOfIssue = ConvToUtc(Rac.dateAndTimeOfIssue);
            Rac.referentDocumentDT = ConvToUtc(Rac.referentDocumentDT);

            // Uses a 256-bit key, 128-bit blocks, CBC and PKCS7. GenerateIV and GenerateKey then
            // overwrite the assigned arrays with random values, so every invoice gets its own key
            // and IV.
            Aes aesKeyGen = Aes.Create();
            aesKeyGen.KeySize = 256;
            aesKeyGen.Padding = PaddingMode.PKCS7;
            aesKeyGen.Mode = CipherMode.CBC;
            aesKeyGen.BlockSize = 128;
            aesKeyGen.IV = new byte[16];
            aesKeyGen.Key = new byte[32];

            aesKeyGen.GenerateIV();
            aesKeyGen.GenerateKey();

            AuditDataModel DataModel = new AuditDataModel();

            FRacunModel Inv = PutRac(Rac);
            DataModel.request = Inv;        
            DataModel.result = Odg;
         
            string content = JsonConvert.SerializeObject(DataModel);
            // EncryptAes creates its own Aes instance with the library defaults, CBC and PKCS7,
            // which match the settings above. It takes only the key and IV from here.
            byte[] EncDat = EncryptAes(content, aesKeyGen.Key, aesKeyGen.IV);
            TaxCoreAuditPack auditPackT = new TaxCoreAuditPack();
            auditPackT.payload = Convert.ToBase64String(EncDat);


            ApduCommands ApduCom = new ApduCommands();
            // The card's reply is hex text, which PubKey turns into RSA parameters.
            string pubKeyHex = ApduCom.RunScript(" 88070400000000", 300);


            RSA rsaCipher = RSA.Create();
            RSAParameters rsaParam = PubKey(pubKeyHex);
            rsaCipher.ImportParameters(rsaParam);
            // Key and IV are encrypted separately with PKCS#1 v1.5 padding. Each result is
            // base64-encoded into its own field of the package.
            byte[] EncKey = rsaCipher.Encrypt(aesKeyGen.Key, RSAEncryptionPadding.Pkcs1);

            auditPackT.key = Convert.ToBase64String(EncKey);

            byte[] EncIv = rsaCipher.Encrypt(aesKeyGen.IV, RSAEncryptionPadding.Pkcs1);

            auditPackT.iv = Convert.ToBase64String(EncIv);

            string invPack = JsonConvert.SerializeObject(auditPackT);

            InvoiceChecker InvChk = new InvoiceChecker();
            // Only the send result decides the INAUDIT flag; the package is stored in either case.
            if (InvChk.SendInv(invPack, false, Odg.invoiceNumber))
            {
                PutAuditInDataBase(invPack, GLOBALS.CARD_SERIAL_NUM, Odg.invoiceNumber, 1); //upisi sa INAUDIT = 1;
            }
            else
                PutAuditInDataBase(invPack, GLOBALS.CARD_SERIAL_NUM, Odg.invoiceNumber); //upisi sa INAUDIT = 0;
        }

        private string ConvToUtc(string DateString)
        {
            // Null, empty and unparseable inputs all give an empty string rather than an
            // exception.
            if (String.IsNullOrEmpty(DateString))
            {
                return "";
            }
            try
            {
                // Parse uses the current culture. "O" writes round-trip ISO 8601 text, adding Z or
                // a local offset only when the parsed value's kind is UTC or local.
                return DateTime.Parse(DateString).ToString("O");
            }
            catch (Exception)
            {
                return "";
            }
        }
        private byte[] EncryptAes(string Text, byte[] Key, byte[] Iv)
        {
            byte[] encrypted;
            using (Aes cAes = Aes.Create())
            {
                cAes.Key = Key;
                cAes.IV = Iv;

                ICryptoTransform encryptor = cAes.CreateEncryptor(cAes.Key, cAes.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // StreamWriter defaults to UTF-8, so the JSON is encrypted as UTF-8 bytes.
                        using (StreamWriter scEncrypt = new StreamWriter(csEncrypt))
                        {
                            scEncrypt.Write(Text);
                        }
                        // Read after the StreamWriter is disposed. Disposing it closes the
                        // CryptoStream, which flushes the final padded block; reading earlier
                        // would leave that block out.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }
            return encrypted;
        }
        /// <summary>
        /// Parses Leng bytes from hex text, two characters each; for example, ("0A1F", 2) gives
        /// 0x0A, 0x1F. Text shorter than 2×Leng characters makes Substring throw.
        /// </summary>
        private byte[] Bytes(string Data, int Leng)
        {
            byte[] ret = new byte[Leng];
            for (int i = 0, j = 0; i < Leng; i++, j += 2)
            {
                string h = Data.Substring(j, 2);
                ret[i] = Convert.ToByte(h, 16);
            }
            return ret;
        }
      
        /// <summary>
        /// Values are embedded in the SQL text with single quotes doubled. Guid receives the card
        /// serial from SaveInvoiceForAudit, and InAudit defaults to 0.
        /// </summary>
        private void PutAuditInDataBase(string AuditContent, string Guid, string InvNum, byte InAudit = 0)
        {
            SQLControl Db = new SQLControl();
            string Q = "";
            string Env = GLOBALS.ENV_ID.ToString();
            Q += $"INSERT INTO Invs (AUDIT, [GUID], INVNUM, INAUDIT, ENV) VALUES('{(AuditContent ?? "").Replace("'", "''")}', '{(Guid ?? "").Replace("'", "''")}', '{(InvNum ?? "").Replace("'", "''")}', '{InAudit}', '{Env}');";
            Db.ExecQuery(Q);
            // SQLControl signals failure through a non-empty Exception string rather than by
            // throwing. The failure is then reported three ways: tray, console and error log.
            if (Db.Exception != "")
            {
                string Err = InvNum + " račun nije  uspešno upisan u bazu podataka - " + Db.Exception;

                TrayNotifier.ShowError("Upis u bazu neuspešan", Err, 10000);
                ConsoleManager.ErrorMessage(Err);
                GLOBALS.ErrLog(Err);
            }

        }
        private FRacunModel PutRac(RacunModel Rac)
        {
            FRacunModel inv = new FRacunModel();
            // Null source fields are skipped, so the matching target properties stay null.
            if (Rac.dateAndTimeOfIssue != null)
            {
                inv.dateAndTimeOfIssue = Rac.dateAndTimeOfIssue;
            }
            if (Rac.buyerCostCenterId != null)
            {
                inv.buyerCostCenterId = Rac.buyerCostCenterId;
            }
            if (Rac.buyerId != null)
            {
                inv.buyerId = Rac.buyerId;
            }
            if (Rac.cashier != null)
            {
                inv.cashier = Rac.cashier;
            }
            inv.items = new List<FRacunModel.Item>();
            foreach (RacunModel.Item it in Rac.items)
            {
                FRacunModel.Item tempit = new FRacunModel.Item();
                tempit.GTIN = it.GTIN;
                tempit.name = it.name;
                // Quantity and unit price arrive as text and are parsed with the current culture;
                // text that does not parse throws.
                tempit.quantity = double.Parse(it.quantity);
                tempit.unitPrice = double.Parse(it.unitPrice);
                tempit.totalAmount = it.totalAmount;
                tempit.labels = it.labels;
                inv.items.Add(tempit);
            }
            if (Rac.invoiceNumber != null)
            {
                inv.invoiceNumber = Rac.invoiceNumber;
            }
            if (Rac.referentDocumentDT != null)
            {
                inv.referentDocumentDT = Rac.referentDocumentDT;
            }
            if (Rac.referentDocumentNumber != null)
            {
                inv.referentDocumentNumber = Rac.referentDocumentNumber;
            }
            if (Rac.options != null)
            {
                inv.options = new FRacunModel.InlineModel();
                inv.options.omitQRCodeGen = Rac.options.omitQRCodeGen;
                inv.options.omitTextualRepresentation = Rac.options.omitTextualRepresentation;
            }
            // Anything other than "sale" in any case, or "0", becomes Refund.
            if (Rac.transactionType.ToLower() == "sale" || Rac.transactionType == "0")
            {
                inv.transactionType = TT.Sale;
            }
            else
            {
                inv.transactionType = TT.Refund;
            }
            // Each invoice type check runs independently. A value that matches none of them leaves
            // invoiceType at its default value.
            if (Rac.invoiceType.ToLower() == "normal" || Rac.invoiceType == "0")
            {
                inv.invoiceType = IT.Normal;
            }

            if (Rac.invoiceType.ToLower() == "proforma" || Rac.invoiceType == "1")
            {
                inv.invoiceType = IT.ProForma;
            }

            if (Rac.invoiceType.ToLower() == "copy" || Rac.invoiceType == "2")
            {
                inv.invoiceType = IT.Copy;
            }

            if (Rac.invoiceType.ToLower() == "training" || Rac.invoiceType == "3")
            {
                inv.invoiceType = IT.Training;
            }

            if (Rac.invoiceType.ToLower() == "advance" || Rac.invoiceType == "4")
            {
                inv.invoiceType = IT.Advance;
            }

            inv.payment = new System.Collections.Generic.List<FRacunModel.PaymentModel>();
            foreach (RacunModel.PaymentModel py in Rac.payment)
            {
                FRacunModel.PaymentModel tp = new FRacunModel.PaymentModel();
                tp.amount = py.amount;
                // Payment types map by digit or by name, with names compared case-insensitively.
                // An unmatched value leaves paymentType at its default, and the entry is still
                // added with its amount.
                if (py.paymentType == "0" || py.paymentType.ToLower() == "other")
                {
                    tp.paymentType = 0;
                }
                if (py.paymentType == "1" || py.paymentType.ToLower() == "cash")
                {
                    tp.paymentType = 1;
                }
                if (py.paymentType == "2" || py.paymentType.ToLower() == "card")
                {
                    tp.paymentType = 2;
                }
                if (py.paymentType == "3" || py.paymentType.ToLower() == "check")
                {
                    tp.paymentType = 3;
                }
                if (py.paymentType == "4" || py.paymentType.ToLower() == "wire transfer")
                {
                    tp.paymentType = 4;
                }
                if (py.paymentType == "5" || py.paymentType.ToLower() == "voucher")
                {
                    tp.paymentType = 5;
                }
                if (py.paymentType == "6" || py.paymentType.ToLower() == "mobile money")
                {
                    tp.paymentType = 6;
                }
                inv.payment.Add(tp);
            }
            return inv;
        }

    }
}
