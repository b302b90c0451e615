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
    public partial class AttentionController : ApiController
    {
    }
}
