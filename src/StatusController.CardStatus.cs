/*
 * Reads state from the secure element card and turns it into status values. GscCodes builds an
 * ordered list of status codes from the shared GLOBALS flags, a fill percentage and a network
 * check that HasNet makes on each call. NeedAudit sends an APDU script, parses two limits from the
 * reply and returns how full the element is as a percentage, and it sets GLOBALS.SE_BLOCKED once
 * the first limit reaches the second. SeVersion sends another command and uses ConvToByte to
 * decode three 4-byte fields from its hex reply. The card is read only when GLOBALS shows a card
 * present and the PIN accepted; otherwise these methods return 0 or an empty string.
 */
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
    public partial class StatusController : ApiController
    {
        /// <summary>
        /// Codes are added in a fixed order: one of two PIN codes, then the card and init codes,
        /// then the fill-level codes, then one of two network codes. The thresholds add up, so prec
        /// 92 adds both "1400" and "1100", while prec 80 adds only "1400".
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

            // This code is added only when a card is present, so a missing card yields "1300"
            // alone rather than both codes.
            if (!GLOBALS.INIT_COMPLETE && GLOBALS.CARD_HAVE)
            {
                string tmp1 = "2400";
                gsc.Add(tmp1);
            }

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

        private double NeedAudit()
        {
            if (GLOBALS.CARD_HAVE && GLOBALS.PIN_OK)
            {
                ApduCommands apdu = new ApduCommands();
                var tmp = apdu.RunScript("8814040000", 300);

                // An empty reply counts as zero fill rather than as an error.
                if (string.IsNullOrEmpty(tmp))
                {
                    return 0;
                }
                else
                {
                    var del = new StartAuditMaker();

                    // The reply must hold at least 28 characters: the first 14 give one limit and
                    // the next 14 give the other.
                    var all = del.Limits(tmp.Substring(0, 14));
                    var sve = del.Limits(tmp.Substring(14, 14));

                    // When the first limit reaches or passes the second, the element is marked
                    // blocked; this method sets the flag but never clears it.
                    if (all >= sve)
                    {
                        GLOBALS.SE_BLOCKED = true;
                    }

                    // A zero first limit returns 0 without dividing.
                    if (all != 0)
                    {
                        // Decimal arithmetic gives the percentage; for example, all 150 and sve
                        // 200 give 75.00.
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

        private string SeVersion()
        {
            if (GLOBALS.CARD_HAVE && GLOBALS.PIN_OK)
            {
                // The reply is read as 24 hex characters, 8 each for major, minor and patch.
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
                    // For example, "00000002" becomes bytes 00 00 00 02, which are reversed to 02
                    // 00 00 00 and read by BitConverter as 2 on a little-endian machine, giving a
                    // result such as "2.1.0".
                    return major.ToString() + "." + minor.ToString() + "." + patch.ToString();
                }
            }
            else
                return "";
        }

        /// <summary>
        /// Parses pairs of hex characters into bytes and stops at whichever runs out first, the
        /// string or the BytLenght slots. A shorter string leaves the remaining bytes zero, and
        /// extra characters are ignored.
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
            // A new TaxCoreApi is created on every call, so each status build makes a fresh online
            // check.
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
