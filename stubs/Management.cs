// Stand-in for WMI's ManagementObjectSearcher (System.Management) off Windows, where Mono throws
// NotImplementedException. It answers only the Win32_BIOS query that BootFunctions.CheckDemo and
// ValLic run ("Select Version, ReleaseDate, Manufacturer From Win32_BIOS"), reading the firmware's
// SMBIOS data from /sys/class/dmi/id. ReleaseDate is given in WMI's CIM datetime form
// (yyyyMMddHHmmss.ffffff+UUU). Without /sys/class/dmi/id (no SMBIOS, e.g. many Arm boards) the
// query finds no instance, as WMI does for a class without instances.
// Compiled in off Windows only; these types win over the referenced System.Management (CS0436).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private const string DmiDir = "/sys/class/dmi/id";
        private static readonly Dictionary<string, string> BiosFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Manufacturer", "bios_vendor" },
            { "Version", "bios_version" },
            { "ReleaseDate", "bios_date" },
        };

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(_query, @"^\s*select\s+(.+?)\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success || !m.Groups[2].Value.Equals("Win32_BIOS", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only Win32_BIOS queries are supported off Windows: " + _query);

            var found = new List<ManagementObject>();
            if (!Directory.Exists(DmiDir))
                return new ManagementObjectCollection(found);

            var props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in m.Groups[1].Value.Split(','))
            {
                string prop = name.Trim();
                if (!BiosFiles.TryGetValue(prop, out string file))
                    throw new NotSupportedException("Win32_BIOS property not supported off Windows: " + prop);
                string value = ReadDmi(file);
                if (value != null && file == "bios_date")
                    value = ToCimDate(value);
                props[prop] = value;
            }
            found.Add(new ManagementObject(props));
            return new ManagementObjectCollection(found);
        }

        private static string ReadDmi(string file)
        {
            string path = Path.Combine(DmiDir, file);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        // SMBIOS gives MM/dd/yyyy; WMI reports the same date as a CIM datetime at midnight UTC.
        private static string ToCimDate(string smbiosDate)
        {
            if (DateTime.TryParseExact(smbiosDate, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                return d.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "000000.000000+000";
            return smbiosDate;
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        Collections.IEnumerator Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>A property selected by the query; null when the firmware does not report it.</summary>
        public object this[string propertyName]
        {
            get { return _properties[propertyName]; }
        }
    }
}
