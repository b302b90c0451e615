/*
 * Shape of the environment JSON that SetEnv deserializes with Newtonsoft.Json: organisation,
 * languages, time zone, address, logo, NTP server and nested endpoint URLs. The list and the
 * endpoint object start non-null, so properties missing from the JSON still leave usable defaults.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ZenvoZa
{
    public class TaxCoreEnvironment
    {
        public class Endpoint
        {
            public string taxpayerAdminPortal { get; set; }
            public string taxCoreApi { get; set; }
            public string vsdc { get; set; }
            public string root { get; set; }
        }

        public string organizationName { get; set; }
        public List<string> supportedLanguages { get; set; } = new List<string>();
        public string serverTimeZone { get; set; }
        public string street { get; set; }
        public string city { get; set; }
        public string country { get; set; }
        public Endpoint endpoints { get; set; } = new Endpoint();
        public string environmentName { get; set; }
        public string logo { get; set; }
        public string ntpServer { get; set; }
    }
}
