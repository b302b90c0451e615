/*
 * Serializable license record pairing a PC identifier with a license number and date text.
 */
using Newtonsoft.Json;
using System;
using System.Net.NetworkInformation;

namespace ZenvoZa
{
    [Serializable]
    public class Licens
    {
        public string PcId { get; set; }
        public int LicenceId { get; set; }
        public string LicenseDate { get; set; } = " ";
    }
}
