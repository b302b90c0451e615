/*
 * Reports PIN and card state to HTTP callers with status 200 in every case, so callers must read
 * the body. A failed PIN check is tested before card presence and wins when both apply; when both
 * are fine, the response is an empty Ok.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;

namespace ZenvoZa
{
    public partial class AttentionController : ApiController
    {
        public IHttpActionResult Get()
        {
            // 1500 pin pogresan, 1300 nema kartice
            if (!GLOBALS.PIN_OK)
            {
                HttpResponseMessage error = new HttpResponseMessage();
                error.StatusCode = HttpStatusCode.OK;
                error.Content = new StringContent("1500", Encoding.UTF8, "application/json");
                return ResponseMessage(error);
            }
            else if (!GLOBALS.CARD_HAVE)
            {
                HttpResponseMessage error = new HttpResponseMessage();
                error.StatusCode = HttpStatusCode.OK;
                error.Content = new StringContent("1300", Encoding.UTF8, "application/json");
                return ResponseMessage(error);
            }

            return Ok();
        }
    }
}
