/*
 * Runs the program's card code (reader list, certificate extraction, PIN check, invoice signing)
 * through PC/SC against the running virtual card. The tests share GLOBALS.READER and GLOBALS.PIN
 * with the card's saved state: tries left sit in the stub's pin-tries-left file, and counters and
 * sum keep growing from run to run. That is why the invoice test compares two invoices signed one
 * after the other, not fixed counter values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace ZenvoZa.Tests
{
    /// <summary>
    /// The card code against the virtual card that ./test.sh starts: reader $ZENVOZA_TEST_READER
    /// ("Virtual PCD 00 00"), PIN 4321 with 3 tries (stubs/vcard/vcard.json).
    /// </summary>
    [Collection("GLOBALS")]
    public class CardTests
    {
        internal static readonly string Reader = Environment.GetEnvironmentVariable("ZENVOZA_TEST_READER") ?? "Virtual PCD 00 00";

        /// <summary>Unblocks the card: its tries are back to the full count.</summary>
        internal static void RestoreTries([CallerFilePath] string source = "")
        {
            // Must reach the same directory the stub uses: $ZENVOZA_STUB_STATE, else stubs/state
            // two levels above this source file (tests/ZenvoZa.Tests).
            string state = Environment.GetEnvironmentVariable("ZENVOZA_STUB_STATE") ?? Path.Combine(Path.GetDirectoryName(source), "..", "..", "stubs", "state");
            // With no pin-tries-left file, VerifyPin starts again from the PinTries setting.
            File.Delete(Path.Combine(state, "pin-tries-left"));
        }

        [Fact]
        public void Certificate_comes_from_the_chosen_reader_and_an_absent_reader_gives_nothing()
        {
            // Fails first if vpcd is not serving the reader, before any card command runs.
            Assert.Contains(Reader, new SCardWrapper(SCardScopes.System, SCardShareModes.Shared, SCardProtocol.T1).GetReaderList());
            GLOBALS.READER = Reader;
            var cert = new X509Certificate2(new CertificateExtractor().Extract());
            Assert.Contains("O=Poreska Uprava", cert.Issuer);
            Assert.Contains("SERIALNUMBER=", cert.Subject);

            GLOBALS.READER = "Virtual PCD 09 09";
            // Command 88 09 asks for the version; with a reader that does not exist, the script
            // answers with an empty string and the card is not left marked in use.
            Assert.Equal("", new ApduCommands().RunScript("8809040000"));
            Assert.Null(new CertificateExtractor().Extract());
            Assert.False(GLOBALS.CARD_IN_USE);
        }

        [Fact]
        public void Pin_check_answers_the_card_status_words()
        {
            GLOBALS.READER = Reader;
            RestoreTries();
            var check = new PinCheck();
            // Five digits get 6303 before any try is counted. 1111 then uses one try (3 to 2) for
            // 6302, and the right PIN writes the full count back.
            Assert.Equal("6303", check.IsPinGood("12345"));
            Assert.Equal("6302", check.IsPinGood("1111"));
            Assert.Equal("9000", check.IsPinGood("4321"));
        }

        [Fact]
        public void Signed_invoice_reply_decodes_to_the_request_and_verifies_with_the_card_key()
        {
            GLOBALS.READER = Reader;
            GLOBALS.PIN = "4321";
            GLOBALS.PIB = "100000009";
            var taxes = new List<TaxCategoryAmount> { new TaxCategoryAmount { CategoryId = 1, CategoryAmount = 46.97 } };
            string request = "88130400" + new InvoiceReqFunctions().InvReq("0", 0, 0, 350.25, taxes);

            // Signing twice makes the second TotalCounter exactly one more than the first,
            // whatever the counters held before.
            byte[] first = new ApduCommands().Invoice(request, 900);
            byte[] reply = new ApduCommands().Invoice(request, 900);
            Assert.Equal(900, reply.Length);
            CardReceivedModel card = new CardDataDecoder().CardData(reply);
            Assert.Equal("100000009", card.TaxpayerId);
            Assert.Equal(350.25, card.InvAmount);
            Assert.Equal(new CardDataDecoder().CardData(first).TotalCounter + 1, card.TotalCounter);
            Assert.InRange((DateTime.Now - card.RecDate).TotalMinutes, -1, 1);

            var cert = new X509Certificate2(new CertificateExtractor().Extract());
            var key = (RSACryptoServiceProvider)cert.PublicKey.Key;
            // The card key's signature covers the first 321 bytes: the 57 echoed request bytes, 8
            // bytes of counters and 256 bytes of internal data.
            Assert.True(key.VerifyData(reply.Take(321).ToArray(), "SHA256", card.Signatura));

            // Amounts whose scaled double falls just below the whole number (1.13, 0.57) keep their
            // last unit: total, tax count, then the category and its amount.
            taxes[0].CategoryAmount = 0.57;
            string low = new InvoiceReqFunctions().InvReq("", 0, 0, 1.13, taxes);
            // Amounts are counted in 1/10000 units, so 1.13 must give 11300 (2c24) and 0.57 must
            // give 5700 (1644), not one unit less.
            Assert.Equal("00000000002c24" + "01" + "01" + "00000000001644", low.Substring(106, 32));
        }
    }
}
