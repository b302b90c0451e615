using Newtonsoft.Json;
using System.Collections.Generic;

namespace ZenvoZa
{
    public class TaxCoreAuditDataStatus
    {
        public int status { get; set; }
        /// <summary>
        /// Starts as an empty list so callers can loop over it even when the reply has no commands
        /// field.
        /// </summary>
        public List<TaxCoreCommand> commands { get; set; } = new List<TaxCoreCommand>();
    }

    /// <summary>
    /// All three fields are strings that go to the portal audit endpoint exactly as given.
    /// </summary>
    public class TaxCoreAuditPack
    {
        public string key { get; set; }
        public string iv { get; set; }
        public string payload { get; set; }
    }
}
