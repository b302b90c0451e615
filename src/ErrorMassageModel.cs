using System.Collections.Generic;

namespace ZenvoZa
{
    /// <summary>
    /// Error shape with a message and per-property error lists; both lists start empty, never null.
    /// </summary>
    public class ErrorMassageModel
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
