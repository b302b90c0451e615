using System;
using System.Net.Http;
using System.Text;
using System.Web.Http;

namespace ZenvoZa
{
    /// <summary>
    /// Error responses carry numeric codes as the body: 1300 means no card, 2400 means not
    /// initialised, and 1500 means PIN not verified.
    /// Each failed precondition answers 400 with a bare numeric code as the body. Checks run card,
    /// then initialization, then PIN, so only the first one that fails is reported.
    /// </summary>
    [Route("api/v3/environment-parameters")]
    public partial class Environment_ParametersController : ApiController
    {
        private SQLControl Db = new SQLControl();
        public HttpResponseMessage Get()
        {
            string odg;

            var resMesg = new HttpResponseMessage(System.Net.HttpStatusCode.OK);

            if (!GLOBALS.CARD_HAVE)
            {
                Console.Beep();
                odg = "1300";
                resMesg = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                resMesg.Content = new StringContent(odg, Encoding.UTF8, "application/json");
                return resMesg;
            }

            // The checks run in this order, so a missing card is reported before any
            // initialisation or PIN state.
            if (!GLOBALS.INIT_COMPLETE && GLOBALS.CARD_HAVE)
            {
                Console.Beep();
                odg = "2400";
                resMesg = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                resMesg.Content = new StringContent(odg, Encoding.UTF8, "application/json");
                return resMesg;
            }

            if (!GLOBALS.PIN_OK)
            {
                Console.Beep();
                odg = "1500";
                resMesg = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                resMesg.Content = new StringContent(odg, Encoding.UTF8, "application/json");
                return resMesg;
            }

            // Single quotes are doubled because the serial is concatenated straight into the SQL
            // text.
            Db.ExecQuery("SELECT Environment FROM Card WHERE CardSerial = '" + (GLOBALS.CARD_SERIAL_NUM ?? "").Replace("'", "''") + "';");
            if (Db.RecordCount > 0)
            {
                // Returns the stored Environment string as the JSON body as it is, with no
                // re-serialisation.
                odg = (string)Db.DBDT.Rows[0]["Environment"];
            }
            else
            {
                resMesg = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                odg = "1999";
                Console.WriteLine("Error 1999, Cant read data from database");
                GLOBALS.ErrLog("Error 1999, Cant read data from database: enviroment parameters controller");
            }
            resMesg.Content = new StringContent(odg, Encoding.UTF8, "application/json");
            return resMesg;
        }
    }
}
