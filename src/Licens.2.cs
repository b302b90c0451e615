using System;

namespace ZenvoZa
{
    [Serializable]

    public class Licens
    {
        public string PcId { get; set; }
        public int LicenceId { get; set; }
        /// <summary>
        /// Defaults to a single space, not null.
        /// </summary>
        public string LicenseDate { get; set; } = " ";
    }
}
