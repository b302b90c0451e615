using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace ZenvoZa
{
    /// <summary>
    /// Each failed precondition answers 400 with a bare numeric code as the body. Checks run card,
    /// then initialization, then PIN, so only the first one that fails is reported.
    /// </summary>
    [Route("api/v3/environment-parameters")]
    public class Environment_ParametersController : ApiController
    {
        private SQLControl Db = new SQLControl();
        public HttpResponseMessage Get()
        {
        string JsonContent;
        var response1 = new HttpResponseMessage(HttpStatusCode.OK);
           
         if (!GLOBALS.CARD_HAVE)       
          {
            Console.Beep();
      	    JsonContent = "1300";
            response1 = new HttpResponseMessage(HttpStatusCode.BadRequest);
            response1.Content = new StringContent(JsonContent, System.Text.Encoding.UTF8, "application/json");
      	    return response1;
          }
	     if (!GLOBALS.INIT_COMPLETE && GLOBALS.CARD_HAVE )
         {
            Console.Beep();
            JsonContent = "2400";
            response1 = new HttpResponseMessage(HttpStatusCode.BadRequest);
            response1.Content = new StringContent(JsonContent, System.Text.Encoding.UTF8, "application/json");
            return response1;
         }
	    if (!GLOBALS.PIN_OK)
         {
            Console.Beep();
            JsonContent = "1500";
            response1 = new HttpResponseMessage(HttpStatusCode.BadRequest);
            response1.Content = new StringContent(JsonContent, System.Text.Encoding.UTF8, "application/json");
            return response1;
	      }
		
		// Single quotes are doubled so the card serial stays inside the SQL literal; a null serial
		// is matched as an empty string.
		Db.ExecQuery("SELECT Environment FROM Card WHERE CardSerial = '" + (GLOBALS.CARD_SERIAL_NUM ?? "").Replace("'", "''") + "';");
		
		if (Db.RecordCount>0)
		{	
            // The stored environment JSON for this card is returned exactly as stored.
            JsonContent = (string)Db.DBDT.Rows[0]["Environment"];
		}
		else
		{
            // When no row is found the answer is still 200 OK, with code 1999 as the body.
            JsonContent = "1999";
            ConsoleManager.WriteLine("Error 1999, Can't read data from database");
            GLOBALS.ErrLog("Error 1999, Can't read data from database: enviroment parameters controller");
        }
           response1.Content = new StringContent(JsonContent, System.Text.Encoding.UTF8, "application/json");
        return response1;
    }
    }
}
