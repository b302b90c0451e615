using System.Net.Http;
using System.Net;
using System.Web.Http;
using System.Text;

namespace ZenvoZa
{
    /// <summary>
    /// The status codes come back as JSON bodies with HTTP 200. A PIN problem ("1500") is reported
    /// before a missing card ("1300"). With no problem, the response has an empty 200.
    /// </summary>
    public class AttentionController : ApiController
    {
        // GET api/<controller>  
        public IHttpActionResult Get()
        {
            if (!GLOBALS.PIN_OK)
            {
                HttpResponseMessage response = new HttpResponseMessage();
                response.StatusCode = HttpStatusCode.OK;
                response.Content = new StringContent("1500", Encoding.UTF8, "application/json");
                return ResponseMessage(response);
            }
            else if (!GLOBALS.CARD_HAVE)
            {
                HttpResponseMessage response = new HttpResponseMessage();
                response.StatusCode = HttpStatusCode.OK;
                response.Content = new StringContent("1300", Encoding.UTF8, "application/json");
                return ResponseMessage(response);
            }
            else
                return Ok();
        }
    }
}
