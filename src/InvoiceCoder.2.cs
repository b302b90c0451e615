using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;

namespace ZenvoZa
{
    /// <summary>
    /// Builds the encrypted audit package for an invoice, sends it, and stores it with its sent
    /// state.
    /// </summary>
    public class InvoiceCoder
    {
        public void SaveInvoiceForAudit(RacunModel Rac, OdgovorModel Odg)
        {
            // Dates are normalised to round-trip ISO format; unparseable or empty input becomes an
            // empty string.
            Rac.dateAndTimeOfIssue = ConvToUtc(Rac.dateAndTimeOfIssue);
            Rac.referentDocumentDT = ConvToUtc(Rac.referentDocumentDT);
         
            Aes aesAlg = Aes.Create();
            aesAlg.KeySize = 256;
            aesAlg.Padding = PaddingMode.PKCS7;
            aesAlg.Mode = CipherMode.CBC;
            aesAlg.BlockSize = 128;
            
            // These placeholders are replaced by the random IV and key generated next.
            aesAlg.IV = new byte[16];
            aesAlg.Key = new byte[32];
            
            aesAlg.GenerateIV();
            aesAlg.GenerateKey();

            AuditDataModel adm = new AuditDataModel();

            FRacunModel fRac = PutRac(Rac);

            adm.request = fRac;

            adm.result = Odg;

            string auditString = JsonConvert.SerializeObject(adm);

            // The JSON is encrypted with AES-256-CBC and PKCS7 under a fresh random key and IV for
            // each invoice.
            var encodedAudit = EncriptAes(auditString, aesAlg.Key, aesAlg.IV);

            TaxCoreAuditPack tcap = new TaxCoreAuditPack();

            tcap.payload = Convert.ToBase64String(encodedAudit);

            var Apdu = new ApduCommands();

            // Reads the tax authority public key from the card as hex; PubKey needs at least 518
            // hex characters.
            var cert = Apdu.RunScript(" 88070400000000", 300);

            RSA rsa = RSA.Create();

            RSAParameters rSAParameters = PubKey(cert);

            rsa.ImportParameters(rSAParameters);

            #region Key

            // The AES key and IV are wrapped separately with RSA PKCS#1 v1.5, so only the private
            // key holder can recover them.
            var encriptedKey = rsa.Encrypt(aesAlg.Key, RSAEncryptionPadding.Pkcs1);

            tcap.key = Convert.ToBase64String(encriptedKey);

            #endregion

            #region IV

            var encriptedIv = rsa.Encrypt(aesAlg.IV, RSAEncryptionPadding.Pkcs1);

            tcap.iv = Convert.ToBase64String(encriptedIv);

            #endregion

            var fullObj = JsonConvert.SerializeObject(tcap);

            InvoiceChecker ic = new InvoiceChecker();

            // Packages are stored either way: INAUDIT 1 when sent, 0 so that InvoiceChecker
            // retries later.
            if(ic.SendInv(fullObj,false,Odg.invoiceNumber))
            {
                PutAuditInDataBase(fullObj, GLOBALS.CARD_SERIAL_NUM, Odg.invoiceNumber, 1);
            }
            else
            {
                PutAuditInDataBase(fullObj, GLOBALS.CARD_SERIAL_NUM, Odg.invoiceNumber, 0);
            }
        }

        private string ConvToUtc(string DateString)
        {
            if(String.IsNullOrEmpty(DateString))
            {
                return "";
            }
            else
            {
                try
                {
                    // DateTime.Parse uses the current culture, and "O" output carries the parsed
                    // Kind, so local times keep an offset.
                    return DateTime.Parse(DateString).ToString("O");
                }
                catch(Exception)
                {
                    return "";
                }
                
            }
   
        }

        private byte[]EncriptAes(string Text, byte[] Key, byte[] Iv)
        {
            byte[] encrypted;

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = Iv;

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // The StreamWriter writes UTF-8 without a byte order mark, and disposing
                        // it flushes the final padded block before ToArray.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(Text);
                        }

                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            return encrypted;
        }

        private RSAParameters PubKey(string Data)
        {
            // The first 512 hex characters are a 256-byte modulus (2048-bit), followed by a 3-byte
            // exponent; for example 010001 is 65537.
            byte[] modul = Bytes(Data.Substring(0, 512),256);
            byte[] expo = Bytes(Data.Substring(512, 6),3);

            RSAParameters rsaKeyInfo = new RSAParameters()
            {
                Modulus = modul,

                Exponent = expo
            };

            return rsaKeyInfo;
        }

        private byte[] Bytes(string Data, int Leng)
        {
            byte[] lowerByte = new byte[Leng];

            for (int i = 0, j = 0; i < Leng; i++, j += 2)
            {
                var btVal = Data.Substring(j, 2);

                lowerByte[i] = Convert.ToByte(btVal, 16);
            }

            return lowerByte;
        }

        private static string SqlText(string Value)
        {
            // Doubles single quotes so the values can sit inside SQL string literals.
            return Value == null ? "" : Value.Replace("'", "''");
        }

        private void PutAuditInDataBase(string AuditContent,string Guid,string InvNum,byte InAudit = 0)
        {
            SQLControl Db = new SQLControl();

            string cmd = "";

            var env = GLOBALS.ENV_ID.ToString();

            cmd += string.Format("INSERT INTO "+
                "Invs (AUDIT, [GUID], INVNUM, INAUDIT, ENV) " +
                "VALUES('{0}', '{1}', '{2}', '{3}', '{4}');", SqlText(AuditContent), SqlText(Guid), SqlText(InvNum), InAudit, env);

            Db.ExecQuery(cmd);

            if (Db.Exception != "")
            { 
                Console.WriteLine(InvNum +" račun nije  uspešno upisan u bazu podataka -" + Db.Exception);
                GLOBALS.ErrLog(InvNum + " račun nije  uspešno upisan u bazu podataka - " + Db.Exception);
            }
        }

        private FRacunModel PutRac(RacunModel Rac)
        {
            FRacunModel fRac = new FRacunModel();

            if (Rac.dateAndTimeOfIssue != null)
            {
                fRac.dateAndTimeOfIssue = Rac.dateAndTimeOfIssue;
            }

            if (Rac.buyerCostCenterId != null)
            {
                fRac.buyerCostCenterId = Rac.buyerCostCenterId;
            }

            if (Rac.buyerId != null)
            {
                fRac.buyerId = Rac.buyerId;
            }

            if (Rac.cashier != null)
            {
                fRac.cashier = Rac.cashier;
            }
       
            fRac.items = new System.Collections.Generic.List<FRacunModel.Item>();

            foreach (var itm in Rac.items)
            {
                var iO = new FRacunModel.Item();
                iO.GTIN = itm.GTIN;
                iO.name = itm.name;
                // Quantity and unitPrice arrive as strings and are parsed with the current
                // culture; a bad value throws.
                iO.quantity = Double.Parse(itm.quantity);
                iO.unitPrice = Double.Parse(itm.unitPrice);
                iO.totalAmount = itm.totalAmount;
                iO.labels = itm.labels;

                fRac.items.Add(iO);
            }


            if (Rac.invoiceNumber != null)
            {
                fRac.invoiceNumber = Rac.invoiceNumber;
            }

            if (Rac.referentDocumentDT != null)
            {
                fRac.referentDocumentDT = Rac.referentDocumentDT;
            }

            if (Rac.referentDocumentNumber != null)
            {
                fRac.referentDocumentNumber = Rac.referentDocumentNumber;
            }

            if (Rac.options != null)
            {
                fRac.options = new FRacunModel.InlineModel();
                fRac.options.omitQRCodeGen = Rac.options.omitQRCodeGen;
                fRac.options.omitTextualRepresentation = Rac.options.omitTextualRepresentation;

            }

            // Anything that is not "sale" or "0" counts as a refund; a null transactionType
            // throws.
            if (Rac.transactionType.ToLower()=="sale" || Rac.transactionType == "0")
            {
                fRac.transactionType = TT.Sale;
            }
            else
            {
                fRac.transactionType = TT.Refund;
            }

            // Unmatched invoice types leave the enum default; a null value throws at ToLower.
            if (Rac.invoiceType.ToLower() == "normal" || Rac.invoiceType =="0")
            {
                fRac.invoiceType = IT.Normal;
            }

            if (Rac.invoiceType.ToLower() == "proforma" || Rac.invoiceType == "1")
            {
                fRac.invoiceType = IT.ProForma;
            }

            if (Rac.invoiceType.ToLower() == "copy" || Rac.invoiceType == "2")
            {
                fRac.invoiceType = IT.Copy;
            }

            if (Rac.invoiceType.ToLower() == "training" || Rac.invoiceType == "3")
            {
                fRac.invoiceType = IT.Training;
            }

            if (Rac.invoiceType.ToLower() == "advance" || Rac.invoiceType == "4")
            {
                fRac.invoiceType = IT.Advance;
            }
            
            fRac.payment = new System.Collections.Generic.List<FRacunModel.PaymentModel>();

            foreach (var pay in Rac.payment)
            {
                var payO = new FRacunModel.PaymentModel();
                payO.amount = pay.amount;

                // Unknown payment types keep the default 0; the numeric test comes first, but a
                // null type still throws at ToLower.
                if (pay.paymentType == "0" || pay.paymentType.ToLower() == "other")
                {
                    payO.paymentType = (int)PMT.Other;
                }

                if (pay.paymentType == "1" || pay.paymentType.ToLower() == "cash")
                {
                    payO.paymentType = (int)PMT.Cash;
                }

                if (pay.paymentType == "2" || pay.paymentType.ToLower() == "card")
                {
                    payO.paymentType = (int)PMT.Card;
                }

                if (pay.paymentType == "3" || pay.paymentType.ToLower() == "check")
                {
                    payO.paymentType = (int)PMT.Check;
                }

                if (pay.paymentType == "4" || pay.paymentType.ToLower() == "wire transfer")
                {
                    payO.paymentType = (int)PMT.WireTransfer;

                }

                if (pay.paymentType == "5" || pay.paymentType.ToLower() == "voucher")
                {
                    payO.paymentType = (int)PMT.Voucher;
                }

                if (pay.paymentType == "6" || pay.paymentType.ToLower() == "mobile money")
                {
                    payO.paymentType = (int)PMT.MobileMoney;
                }

                fRac.payment.Add(payO);
            }

            return fRac;
        }
    }
}
