/*
 * Builds the printable journal text of a receipt as a series of 40-character lines. MakeJournal
 * assembles the whole receipt from top to bottom: a fiscal or non-fiscal banner chosen from the
 * invoice type, the seller block from GLOBALS, the cashier, buyer and ESIR fields, the item table,
 * totals and payments, the tax table, the PFR time, number and counter, and a closing banner.
 * PutInLine and MakeLine print a label on the left and a value on the right, PutInCenter centers
 * text, and Tabla with OneTableLine lays out four-column rows, wrapping long cells over several
 * lines. KracRac builds the two-letter counter suffix, which OdgovorMaker also calls so the
 * response and the printed journal agree.
 */
using System;
using System.Collections.Generic;

namespace ZenvoZa
{
    public class JournalMaker
    {
        public string MakeJournal(List<OdgovorModel.TaxItem> Taxes, RacunModel Rac, CardReceivedModel CardAns)
        {
            // isFInv is set by the header check below and read again three times: for the repeated
            // warning before the tax table, for the customer signature line, and for the closing
            // banner.
            bool isFInv = true;
            string eol = Environment.NewLine;
            string result = "";

            //Fisk prefix
            result += eol;
            // Only "advance"/"4" and "normal"/"0" count as fiscal, compared case-insensitively.
            // Proforma, copy, training or any other string gets the non-fiscal banner. invoiceType
            // must not be null, because ToLower is called on it directly.
            if (Rac.invoiceType.ToLower()=="advance" || Rac.invoiceType.ToLower() == "normal" || Rac.invoiceType.ToLower() == "4" || Rac.invoiceType.ToLower() == "0")
            {
                result += $"============ ФИСКАЛНИ РАЧУН ============" + eol;
                isFInv = true;
            } else
            {
                result += $"======= ОВО НИЈЕ ФИСКАЛНИ РАЧУН ========" + eol;
                isFInv = false;
            }
            result += eol;

            //Izdavac
            result += PutInCenter(GLOBALS.PIB);
            result += PutInCenter(GLOBALS.MESTO_PRODAJA);
            result += PutInCenter(GLOBALS.PREDUZECE);
            result += PutInCenter(GLOBALS.ADRESA);
            result += PutInCenter(GLOBALS.OPSTINA);
            result += eol;
            // The optional header fields are printed only when they are non-null. The buyer id is
            // also skipped when it is empty, a single space, or "0".
            if (Rac.cashier != null)
            {
                result += PutInLine("Касир:", Rac.cashier);
            }
            if (Rac.buyerId != null)
            {
                if (Rac.buyerId != "" && Rac.buyerId != " " && Rac.buyerId != "0")
                {
                    result += PutInLine("Ид купца:", Rac.buyerId);
                }
            }
            if (Rac.buyerCostCenterId != null)
            {
                result += PutInLine("Опционо поље купца:", Rac.buyerCostCenterId);
            }
            if (Rac.invoiceNumber != null)
            {
                result += PutInLine("ЕСИР број:", Rac.invoiceNumber);
            }
            // The issue time is re-printed as dd/MM/yyyy HH:mm:ss. If it is null or cannot be
            // parsed with the current culture, the exception is swallowed and the line is left
            // out, so the receipt still prints.
            try
            {
                DateTime dt = DateTime.Parse(Rac.dateAndTimeOfIssue);
                result += PutInLine("ЕСИР време:", dt.ToString("dd/MM/yyyy HH:mm:ss"));
            }
            catch (Exception)
            {

            }

            // The reference block appears only for a non-blank reference number. Its date is
            // reformatted when it parses and is printed raw when it does not.
            if (Rac.referentDocumentNumber != null)
            {
                if (Rac.referentDocumentNumber != "" && Rac.referentDocumentNumber != " ")
                {
                    result += PutInLine("Реф. број:", Rac.referentDocumentNumber);
                    try
                    {
                        DateTime dt = DateTime.Parse(Rac.referentDocumentDT);
                        result += PutInLine("Реф. ДТ:", dt.ToString("dd/MM/yyyy HH:mm:ss"));
                    }
                    catch (Exception)
                    {
                        result += PutInLine("Реф. ДТ:", Rac.referentDocumentDT);
                    }
                }
            }
            
            string saleType;
            result += eol;
            // Only "0" or "sale" in any case counts as a sale. Every other value, including "1"
            // and "refund", takes the refund wording, and the same test decides the totals and the
            // tax total further down.
            if(Rac.transactionType == "0" || Rac.transactionType.ToLower() == "sale")
            {
                saleType = "ПРОДАЈА";
            } 
            else
            {
                saleType = "РЕФУНДАЦИЈА";
            }

            // The section title joins the invoice type word and the sale or refund word. For
            // example, "normal" with "sale" gives "-------- ПРОМЕТ ПРОДАЈА --------". An
            // unrecognized type gives an empty word, which leaves two spaces in the title.
            result += $"-------- " + InvTypeString(Rac.invoiceType) + " " + saleType + " --------" + eol;
            result += eol;

            //ITEMS
            result += $"АРТИКЛИ" + eol;
            result += $"========================================" + eol;
            // The column header goes through the same Tabla layout as the item rows: name 15
            // characters, price 10, and quantity and total sharing the last 15.
            result += Tabla("НАЗИВ", "ЦЕНА", "КОЛ", "УКУПНО");
            foreach (var itm in Rac.items)
            {
                // The item name is followed by its tax labels, upper-cased and run together in
                // parentheses. For example, "Milk" with labels "a" and "b" becomes "Milk (AB)",
                // which Tabla wraps if it is longer than 15 characters.
                string labels = itm.name + " (";
                foreach (var lb in itm.labels)
                {
                    labels += lb.ToUpper();
                }
                labels += ")";
                // Unit price and quantity are printed exactly as they are stored. Only the line
                // total is formatted with "n", which uses group separators and two decimals in the
                // current culture.
                result += Tabla(labels, itm.unitPrice, itm.quantity, itm.totalAmount.ToString("n"));                
            }
            result += $"----------------------------------------" + eol;
            if (Rac.transactionType == "0" || Rac.transactionType.ToLower() == "sale")
            {
                // The total comes from the card answer's InvAmount, not from a sum of the item
                // lines. The payment rows that follow are printed in the order of Rac.payment.
                result += PutInLine("Укупно износ:", CardAns.InvAmount.ToString("n"));
                foreach (var pm in Rac.payment)
                {
                    string payLabel = "";
                    // The type checks are separate ifs matched by numeric code or case-insensitive
                    // name. An unrecognized type leaves payLabel empty, so its amount prints on a
                    // line with a blank label.
                    if (pm.paymentType == "0"|| pm.paymentType.ToLower()=="other")
                    {
                        payLabel = "Други безготовинског";
                    }
                    if (pm.paymentType == "1" || pm.paymentType.ToLower()=="cash")
                    {
                        payLabel = "Готовина:";
                    }
                    if (pm.paymentType == "2"|| pm.paymentType.ToLower()=="card")
                    {
                        payLabel = "Картица:";
                    }
                    if (pm.paymentType == "3"|| pm.paymentType.ToLower()=="check")
                    {
                        payLabel = "Чек:";
                    }
                    if (pm.paymentType == "4"|| pm.paymentType.ToLower()=="wire transfer")
                    {
                        payLabel = "Пренос на рачун:";
                    }
                    if (pm.paymentType == "5"|| pm.paymentType.ToLower()=="voucher")
                    {
                        payLabel = "Ваучер:";
                    }
                    if (pm.paymentType == "6"|| pm.paymentType.ToLower()=="mobile money")
                    {
                        payLabel = "Инстант плаћане:";
                    }
                    result += PutInLine(payLabel, pm.amount.ToString("n"));
                }
            }
            else
            {
                // The refund branch repeats the sale mapping but puts a literal "-" before each
                // formatted amount, so a refund of 1,234.50 prints as "-1,234.50".
                result += PutInLine("Укупно рефундација:", "-" + CardAns.InvAmount.ToString("n"));
                foreach (var pm in Rac.payment)
                {
                    string payLabel = "";
                    if (pm.paymentType == "0" || pm.paymentType.ToLower() == "other")
                    {
                        payLabel = "Други безготовинског";
                    }
                    if (pm.paymentType == "1" || pm.paymentType.ToLower() == "cash")
                    {
                        payLabel = "Готовина:";
                    }
                    if (pm.paymentType == "2" || pm.paymentType.ToLower() == "card")
                    {
                        payLabel = "Картица:";
                    }
                    if (pm.paymentType == "3" || pm.paymentType.ToLower() == "check")
                    {
                        payLabel = "Чек:";
                    }
                    if (pm.paymentType == "4" || pm.paymentType.ToLower() == "wire transfer")
                    {
                        payLabel = "Пренос на рачун:";
                    }
                    if (pm.paymentType == "5" || pm.paymentType.ToLower() == "voucher")
                    {
                        payLabel = "Ваучер:";
                    }
                    if (pm.paymentType == "6" || pm.paymentType.ToLower() == "mobile money")
                    {
                        payLabel = "Инстант плаћане:";
                    }
                    result += PutInLine(payLabel, "-" + pm.amount.ToString("n"));
                }
            }

            result += $"=======================================" + eol;
            // Non-fiscal receipts repeat the warning between the payments and the tax table, so
            // the text also appears in the middle of the slip.
            if (!isFInv)
            {
                result += eol;
                result += $"      ОВО НИЈЕ ФИСКАЛНИ РАЧУН" + eol;
                result += eol;
                result += $"=======================================" + eol;
            }

            //table for taxes
            result += Tabla("Ознака", "Име", "Стопа", "Порез");
            // sumTax adds the raw tax amounts. The sign is only added when the total is printed,
            // so the sum itself is never negative because of the transaction type. An empty Taxes
            // list prints just the header and a total of 0.00.
            double sumTax = 0;
            foreach (var tx in Taxes)
            {
                string taxSym = "%";
                // Category type 2 shows its rate followed by "RSD". Every other category shows the
                // rate followed by "%".
                if(tx.categoryType == 2)
                {
                    taxSym = "RSD";
                }

                string sign = "";
                // Tax rows get a minus only for "1" or "refund". Any other non-sale value prints
                // refund headings and a negative tax total, but unsigned tax rows.
                if (Rac.transactionType == "1" || Rac.transactionType.ToLower() == "refund")
                {
                    sign = "-";
                }

                // In each tax row, the label goes in the 15-character column and the category name
                // in the 10-character column. The rate with its symbol and the signed amount share
                // the last 15 characters, so Tabla wraps any row that is wider.
                result += Tabla(tx.label, tx.categoryName, tx.rate.ToString("n") + taxSym, sign + tx.amount.ToString("n"));
                sumTax += tx.amount;
            }
            result += $"----------------------------------------" + eol;
            if (Rac.transactionType == "0" || Rac.transactionType.ToLower() == "sale")
            {
                result += PutInLine("Укупно порез:", sumTax.ToString("n"));
            }
            else
            {
                result += PutInLine("Укупно порез:", "-"+ sumTax.ToString("n"));
            }

            
            result += $"=======================================" + eol;
            //reciver ans
            result += PutInLine("ПФР време:", CardAns.RecDate.ToString("dd/MM/yyyy HH:mm:ss"));
            // This must match OdgovorMaker.invoiceNumber, which builds the same string.
            string pfrnum = GLOBALS.CARD_SERIAL_NUM + "-" + GLOBALS.CARD_SERIAL_NUM + "-" + CardAns.TotalCounter.ToString();
            result += PutInLine("ПФР бр рачун:", pfrnum);
            // The counter reads sale-or-refund count, a slash, the total count, then the
            // two-letter suffix. For example, a normal sale with counts 12 and 57 gives "12/57ПП".
            // OdgovorMaker builds invoiceCounter the same way.
            string cnt = CardAns.SaleOrRefundCount.ToString() + "/" + CardAns.TotalCounter.ToString() + KracRac(Rac);
            result += PutInLine("Бројач рачуна:", cnt);
            result += $"=======================================" + eol;
            result += eol;
            if (!isFInv)
            {
                // A customer signature line is printed only for non-fiscal receipts whose
                // transaction type is "1" or "refund".
                if (Rac.transactionType == "1" || Rac.transactionType.ToLower() == "refund")
                {
                    result += eol;
                    result += eol;
                    result += PutInLine("     Потпис купца: ", "___________________");
                    result += eol;
                }
            }
            //Kraj fiskalnog
            if (isFInv)
            {
                // The fiscal closing banner has no trailing newline, while the non-fiscal one
                // below ends with one.
                result += $"======== КРАЈ ФИСКАЛНОГ РАЧУНА ========";
            }
            else
            {
                result += $"======= ОВО НИЈЕ ФИСКАЛНИ РАЧУН ========" + eol;
            }
            
            return result;
        }
        /// <summary>
        /// When label and value together fit in 40 characters, MakeLine prints them on one line.
        /// Otherwise the value is cut into 20-character pieces: the first piece goes with the
        /// label, and each later piece gets a blank label. For example, a 6-character label with a
        /// 45-character value prints three lines, holding characters 0–19, 20–39 and 40–44. This
        /// keeps every value handed to MakeLine at 40 characters or fewer.
        /// </summary>
        private string PutInLine(string Name, string Value)
        {
            int nameL = Name.Length;
            int valueL = Value.Length;
            int allLen = nameL + valueL;
            string result = "";
            if (allLen <= 40)
            {
                return MakeLine(Name, Value);
            }
            else
            {
                bool more = true;
                int startpos = 0;
                string x;
                do
                {
                    // A piece is cut only while characters remain beyond startpos + 20. Otherwise
                    // the rest of the value, 20 characters or fewer, becomes the last line and the
                    // loop stops.
                    if ((valueL > (startpos + 20)))
                    {
                        if (startpos > 0)
                        {
                            x = Value.Substring(startpos, 20);
                            result += MakeLine(" ", x);
                        }
                        else
                        {
                            x = Value.Substring(startpos, 20);
                            result += MakeLine(Name, x);
                        }
                    }
                    else
                    {
                        x = Value.Substring(startpos);
                        result += MakeLine(" ", x);
                        more = false;
                    }
                    startpos += 20;
                } while (more);
                return result;
            }
        }
        /// <summary>
        /// Builds one 40-character line: the label is copied left-aligned into positions 0–38, then
        /// the value is written right-aligned so that it ends at position 39. The value overwrites
        /// any label characters it overlaps. For example, "Касир:" with "Ana" gives "Касир:", 31
        /// spaces, then "Ana". Callers must keep the value at 40 characters or fewer, or the index
        /// goes below zero.
        /// </summary>
        private string MakeLine(string Name, string Value)
        {
            char[] chrs = new char[40];
            char[] labels = Name.ToCharArray();
            char[] vals = Value.ToCharArray();
            // The value is reversed so the loop below can fill the line from position 39 leftwards
            // while reading the value from its start.
            Array.Reverse(vals);
            int NameL = Name.Length;
            int ValueL = Value.Length;
            string result = "";
            int i;
            for (i = 0; i < 39; i++)
            {
                if (i < NameL)
                {
                    chrs[i] = labels[i];
                }
                else
                {
                    chrs[i] = ' ';
                }
            }

            
            int j = 0;
            // Position i walks left from 39 while j counts through the reversed value. The if
            // stops the extra final step from reading past the end of the value.
            for (i = 39; i >= 39 - ValueL; i--, j++)
            {
                if (j < ValueL)
                {
                    chrs[i] = vals[j];
                }
            }

            for (i = 0; i < 40; i++)
            {
                result += chrs[i].ToString();
            }

            result += Environment.NewLine;

            return result;
        }

        /// <summary>
        /// Put text to the center of the line, up to 40 charaters
        /// </summary>
        private string PutInCenter(string text)
        {
            // All cells start as spaces, so any position the text does not reach is padding.
            char[] chrs = new char[40];
            char[] labels = text.ToCharArray();
            string result = "";

            for (int i = 0; i < 40; i++)
            {
                chrs[i] = ' ';
            }
            // Under 40 characters, the text starts at (40 − length) / 2. For example, a
            // 10-character text starts at position 15, leaving 15 spaces on each side. An empty
            // text gives a line of 40 spaces.
            if (text.Length < 40)
            {
                int strt = (40 - text.Length) / 2;
                for (int i = strt, j = 0; j < text.Length; i++, j++)
                {
                    chrs[i] = labels[j];
                }
                for (int i = 0; i < 40; i++)
                {
                    result += chrs[i].ToString();
                }
                result += Environment.NewLine;
            }
            //for 40 to 80
            else if (text.Length < 80 && text.Length > 39)
            {
                string txt = text.Substring(0, 39);
                char[] labs = txt.ToCharArray();

                string txt2 = text.Substring(39);

                int strt = (40 - txt.Length) / 2;
                int i = strt;
                int j = 0;
                for (; j < txt.Length; i++, j++)
                {
                    chrs[i] = labs[j];
                }
                for (int z = 0; z < 40; z++)
                {
                    result += chrs[z].ToString();
                }
                result += Environment.NewLine;

                //line 2
                chrs = new char[40];
                for (int z = 0; z < 40; z++)
                {
                    chrs[z] = ' ';
                }

                char[] labs2 = txt2.ToCharArray();
                int strt2 = (40 - txt2.Length) / 2;
                i = strt2;
                j = 0;
                for (; j < txt2.Length; i++, j++)
                {
                    chrs[i] = labs2[j];
                }
                for (int z = 0; z < 40; z++)
                {
                    result += chrs[z].ToString();
                }
                result += Environment.NewLine;
            }
            //From 80 to 120
            else if (text.Length < 120 && text.Length > 79)
            {
                string txt = text.Substring(0, 39);
                char[] labs = txt.ToCharArray();

                string txt2 = text.Substring(39, 40);
                string txt3 = text.Substring(79);

                //line 1
                int strt = (40 - txt.Length) / 2;
                int i = strt;
                int j = 0;
                for (; j < txt.Length; i++, j++)
                {
                    chrs[i] = labs[j];
                }
                for (int z = 0; z < 40; z++)
                {
                    result += chrs[z].ToString();
                }
                result += Environment.NewLine;
                //line 2
                chrs = new char[40];
                for (int z = 0; z < 40; z++)
                {
                    chrs[z] = ' ';
                }
                char[] labs2 = txt2.ToCharArray();
                int strt2 = (40 - txt2.Length) / 2;
                i = strt2;
                j = 0;
                for (; j < txt2.Length; i++, j++)
                {
                    chrs[i] = labs2[j];
                }
                for (int z = 0; z < 40; z++)
                {
                    result += chrs[z].ToString();
                }
                result += Environment.NewLine;
                
                //line 3
                chrs = new char[40];
                for (int z = 0; z < 40; z++)
                {
                    chrs[z] = ' ';
                }
                char[] labs3 = txt3.ToCharArray();
                int strt3 = (40 - txt3.Length) / 2;
                i = strt3;
                j = 0;
                for (; j < txt3.Length; i++, j++)
                {
                    chrs[i] = labs3[j];
                }
                for (int z = 0; z < 40; z++)
                {
                    result += chrs[z].ToString();
                }
                result += Environment.NewLine;
            }
            //120 to 160
            else if (text.Length < 160 && text.Length > 119)
            {
                string txt = text.Substring(0, 39);
                char[] labs = txt.ToCharArray();

                string txt2 = text.Substring(39, 40);
                string txt3 = text.Substring(79, 40);
                string txt4 = text.Substring(119);

                //line 1
                int strt = (40 - txt.Length) / 2;
                int i = strt;
                int j = 0;
                for (; j < txt.Length; i++, j++)
                {
                    chrs[i] = labs[j];
                }
                for (int z = 0; z < 40; z++)
                {
                    result += chrs[z].ToString();
                }
                result += Environment.NewLine;
                //line 2
                chrs = new char[40];
                for (int z = 0; z < 40; z++)
                {
                    chrs[z] = ' ';
                }
                char[] labs2 = txt2.ToCharArray();
                int strt2 = (40 - txt2.Length) / 2;
                i = strt2;
                j = 0;
                for (; j < txt2.Length; i++, j++)
                {
                    chrs[i] = labs2[j];
                }
                for (int z = 0; z < 40; z++)
                {
                    result += chrs[z].ToString();
                }
                result += Environment.NewLine;

                //line 3
                chrs = new char[40];
                for (int z = 0; z < 40; z++)
                {
                    chrs[z] = ' ';
                }
                char[] labs3 = txt3.ToCharArray();
                int strt3 = (40 - txt3.Length) / 2;
                i = strt3;
                j = 0;
                for (; j < txt3.Length; i++, j++)
                {
                    chrs[i] = labs3[j];
                }
                for (int z = 0; z < 40; z++)
                {
                    result += chrs[z].ToString();
                }
                result += Environment.NewLine;

                //line 4
                chrs = new char[40];
                for (int z = 0; z < 40; z++)
                {
                    chrs[z] = ' ';
                }
                char[] labs4 = txt4.ToCharArray();
                int strt4 = (40 - txt4.Length) / 2;
                i = strt4;
                j = 0;
                for (; j < txt4.Length; i++, j++)
                {
                    chrs[i] = labs4[j];
                }
                for (int z = 0; z < 40; z++)
                {
                    result += chrs[z].ToString();
                }
                result += Environment.NewLine;
            }
            //After 160 charaters
            else
            {
                // Text of 160 characters or more is not printed at all. The fixed message "Field
                // too long" is centered instead.
                string info = "Field too long";
                labels = info.ToCharArray();

                for (int i = 0; i < 40; i++)
                {
                    chrs[i] = ' ';
                }
                if (info.Length < 40)
                {
                    int strt = (40 - info.Length) / 2;
                    for (int i = strt, j = 0; j < info.Length; i++, j++)
                    {
                        chrs[i] = labels[j];
                    }
                    for (int i = 0; i < 40; i++)
                    {
                        result += chrs[i].ToString();
                    }
                    result += Environment.NewLine;
                }
            }

            return result;
        }

        /// <summary>
        /// Maps an invoice type name or numeric code, case-insensitively, to its printed word. An
        /// unknown value returns an empty string. invTyp must not be null.
        /// </summary>
        private string InvTypeString(string invTyp)
        {
            string result = "";
            switch (invTyp.ToLower())
            {
                case "normal":
                case "0":
                    result = "ПРОМЕТ";
                    break;
                case "proforma":
                case "1":
                    result = "ПРЕДРАЧУН";
                    break;
                case "copy":
                case "2":
                    result = "КОПИЈА";
                    break;
                case "training":
                case "3":
                    result = "ОБУКА";
                    break;
                case "advance":
                case "4":
                    result = "АВАНС";
                    break;
            }
            return result;
        }
        /// <summary>
        /// A row prints on a single line when column 1 is at most 15 characters, column 2 at most
        /// 10, and columns 3 and 4 together fewer than 15. Otherwise each column is cut from its
        /// end into chunks of 15, 10, 5 and 9 characters, and the shorter head piece is emitted
        /// last. The rows are gathered bottom-up and then printed in reverse, so the head comes out
        /// first.
        /// </summary>
        private string Tabla(string Col1, string Col2, string Col3, string Col4)
        {
            string result = "";
            if (Col1.Length <= 15 && Col2.Length <= 10 && (Col3.Length + Col4.Length) < 15)
            {
                return OneTableLine(Col1, Col2, Col3, Col4);
            }
            else
            {
                bool notenough = true;
                int Col1Len = Col1.Length;
                int Col2Len = Col2.Length;
                int Col3Len = Col3.Length;
                int Col4Len = Col4.Length;

                int c1 = 1, c2 = 1, c3 = 1, c4 = 1;
                bool first1 = true, first2 = true, first3 = true, first4 = true;

                bool fc1 = true, fc2 = true, fc3 = true, fc4 = true;
                List<Columns> Cols = new List<Columns>();
                do
                {
                    Columns col = new Columns();
                    // Worked example: a 20-character Col1 takes characters 5–19 on pass 1. On pass
                    // 2, 20 is not greater than 30, so the remainder 20 − 15 = 5 gives characters
                    // 0–4. A short Col2 fills its whole value on pass 1 and a blank on pass 2.
                    // After the reversal, the short columns therefore sit on the last printed
                    // line, next to the tail of the long column.
                    if (Col1Len > 15 * c1)
                    {
                        col.Col1 = Col1.Substring(Col1Len - 15 * c1, 15);
                        c1++;
                    }
                    else
                    {
                        if (first1)
                        {
                            if (Col1Len < 16)
                            {
                                col.Col1 = Col1;
                            }
                            else
                            {
                                int remain = Col1Len - 15 * (c1 - 1);
                                col.Col1 = Col1.Substring(0, remain);
                            }
                            first1 = false;
                        }
                        else
                        {
                            col.Col1 = " ";
                        }

                        // Once a column reaches this branch, its fc flag stays false and its later
                        // rows are blanks.
                        fc1 = false;
                    }
                    if (Col2Len > 10 * c2)
                    {
                        col.Col2 = Col2.Substring(Col2Len - 10 * c2, 10);
                        c2++;
                    }
                    else
                    {
                        if (first2)
                        {
                            if (Col2Len < 11)
                            {
                                col.Col2 = Col2;
                            }
                            else
                            {
                                int remain = Col2Len - 10 * (c2 - 1);
                                col.Col2 = Col2.Substring(0,remain);
                            }
                            first2 = false;
                        }
                        else
                        {
                            col.Col2 = " ";
                        }

                        fc2 = false;
                    }
                    if (Col3Len > 5 * c3)
                    {
                        col.Col3 = Col3.Substring(Col3Len - 5 * c3, 5);
                        c3++;
                    }
                    else
                    {
                        if (first3)
                        {
                            if (Col3Len < 6)
                            {
                                col.Col3 = Col3;
                            } else
                            {
                                int remain = Col3Len - 5 * (c3 - 1);
                                col.Col3 = Col3.Substring(0, remain);
                            }
                            first3 = false;
                        }
                        else
                        {
                            col.Col3 = " ";
                        }
                        
                        fc3 = false;
                    }
                    if (Col4Len > 9 * c4)
                    {
                        col.Col4 = Col4.Substring(Col4Len - 9 * c4, 9);
                        c4++;
                    }
                    else
                    {
                        if (first4)
                        {
                            if (Col4Len < 10)
                            {
                                col.Col4 = Col4;       
                            } else
                            {
                                int remain = Col4Len - 9 * (c4 - 1);
                                col.Col4 = Col4.Substring(0, remain);
                            }
                            first4 = false;
                        }
                        else
                        {
                            col.Col4 = " ";
                        }
                        
                        fc4 = false;
                    }

                    Cols.Add(col);

                    // The loop ends on the first pass in which every column has reached its
                    // remainder branch, so the number of lines equals the number of chunks in the
                    // longest column.
                    if (fc1 == false && fc2 == false && fc3 == false && fc4 == false)
                    {
                        notenough = false;
                    }

                } while (notenough);
                if (Cols.Count > 0)
                {
                    for (int i = Cols.Count - 1; i >= 0; i--)
                    {
                        result += OneTableLine(Cols[i].Col1, Cols[i].Col2, Cols[i].Col3, Cols[i].Col4);
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Lays out one 40-character row: column 1 in positions 0–14 and column 2 in 15–24, each
        /// cut to its width. Column 3 is left-aligned from 25 up to where column 4 begins, and
        /// column 4 is right-aligned ending at 39. Tabla keeps columns 3 and 4 short enough to
        /// share those last 15 positions.
        /// </summary>
        private string OneTableLine(string Col1, string Col2, string Col3, string Col4)
        {
            string result = "";
            char[] chrs = new char[40];
            char[] Culm1 = Col1.ToCharArray();
            char[] Culm2 = Col2.ToCharArray();
            char[] Culm3 = Col3.ToCharArray();
            char[] Culm4 = Col4.ToCharArray();
            // Column 4 is reversed so it can be written leftwards from position 39, which
            // right-aligns it.
            Array.Reverse(Culm4);

            int L1 = Culm1.Length;
            int L2 = Culm2.Length;
            int L3 = Culm3.Length;
            int L4 = Culm4.Length;

            int i = 0;
            for (; i < 15; i++)
            {
                if (i < L1)
                {
                    chrs[i] = Culm1[i];
                } 
                else
                {
                    chrs[i] = ' ';
                }
            }

            
            i = 15;
            int j = 0;
            for (; i < 25; i++, j++)
            {
                if (j < L2)
                {
                    chrs[i] = Culm2[j];
                } else
                {
                    chrs[i] = ' ';
                }
            }
            

            
            i = 25;
            j = 0;
            // Column 3 stops at 40 − L4, so it is cut short rather than written over column 4.
            for (; i < 40 - L4; i++, j++)
            {
                if (j < L3)
                {
                    chrs[i] = Culm3[j];
                }
                else
                {
                    chrs[i] = ' ';
                }
            }

            i = 39;
            j = 0;
            for(; i > 39 - L4; i--, j++)
            {
                if (j < L4)
                {
                    chrs[i] = Culm4[j];
                }
                else
                {
                    chrs[i] = ' ';
                }
            }
            i = 0;
            for (; i < 40; i++)
            {
                result += chrs[i].ToString();
            }

            result += Environment.NewLine;

            return result;
        }
        /// <summary>
        /// Returns a two-letter suffix: the first letter comes from the invoice type and the second
        /// is "П" for a sale ("0" or "sale") and "Р" for anything else. For example, "advance" with
        /// "refund" gives "АР". An unknown invoice type leaves only the second letter.
        /// </summary>
        public string KracRac(RacunModel Rac)
        {
            string result = ""; 
            switch (Rac.invoiceType.ToLower())
            {
                case "normal":
                case "0":
                    result = "П";                    
                    break;
                case "proforma":
                case "1":
                    result = "Р";
                    break;
                case "copy":
                case "2":
                    result = "К";
                    break;
                case "training":
                case "3":
                    result = "О";
                    break;
                case "advance":
                case "4":
                    result = "А";
                    break;
            }
            if(Rac.transactionType == "0" || Rac.transactionType.ToLower() == "sale")
            {
                result += "П";
            } else
            {
                result += "Р";
            }
            return result;
        }
    }
}
