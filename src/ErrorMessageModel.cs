using System.Collections.Generic;
using System.Web;

namespace ZenvoZa
{
    /// <summary>
    /// Lower-case names match the JSON keys. The lists start empty so they serialize as [] rather
    /// than null.
    /// </summary>
    public class ErrorMessageModel
    {
        public string message { get; set; }
        public List<ErrorMessageModel.ModelError> modelState { get; set; } = new List<ErrorMessageModel.ModelError>();

        public class ModelError
        {
            public string property { get; set; } = null;
            public List<string> errors { get; set; } = new List<string>();
        }
    }
}
