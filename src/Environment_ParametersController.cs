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
    public partial class Environment_ParametersController : ApiController
    {
    }
}
