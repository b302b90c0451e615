using System.Collections.Generic;

namespace ZenvoZa
{
    /// <summary>
    /// Error shape with a message and per-property error lists; both lists start empty, never null.
    /// Lower-case names match the JSON keys. The lists start empty so they serialize as [] rather
    /// than null.
    /// </summary>
    public class ErrorMessageModel
    {
        public string message { get; set; }
       
        public List<ModelError> modelState { get; set; } = new List<ModelError>();

        public class ModelError
        {
            public string property { get; set; }

            public List<string> errors { get; set; } = new List<string>();
        }

    }

}
