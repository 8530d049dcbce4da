// Stand-in for Windows' WMI (System.Management) on the systems that lack it. It answers the two queries of
// LicenseLibrary.GDN and GPN from this machine's own files: Win32_DiskDrive.SerialNumber from /etc/machine-id,
// Win32_Processor.ProcessorId from the identification fields of the first processor in /proc/cpuinfo.
// Any other query answers an empty collection.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementBaseObject
    {
        readonly string propertyName;
        readonly string value;

        internal ManagementBaseObject(string propertyName, string value)
        {
            this.propertyName = propertyName;
            this.value = value;
        }

        public object this[string propertyName]
        {
            get { return propertyName == this.propertyName ? value : null; }
        }
    }

    public class ManagementObjectCollection : List<ManagementBaseObject>
    {
    }

    public class ManagementObjectSearcher
    {
        static readonly string[] processorFields = { "vendor_id", "cpu family", "model", "stepping", "CPU implementer", "CPU variant", "CPU part", "CPU revision" };

        readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection result = new ManagementObjectCollection();

            if (query == "SELECT SerialNumber FROM Win32_DiskDrive" && File.Exists("/etc/machine-id"))
                result.Add(new ManagementBaseObject("SerialNumber", File.ReadAllText("/etc/machine-id").Trim()));
            else if (query == "SELECT ProcessorId FROM Win32_Processor" && File.Exists("/proc/cpuinfo"))
                result.Add(new ManagementBaseObject("ProcessorId", ReadProcessorId()));

            return result;
        }

        static string ReadProcessorId()
        {
            Dictionary<string, string> firstProcessor = new Dictionary<string, string>();
            foreach (string line in File.ReadLines("/proc/cpuinfo").TakeWhile(l => l.Trim().Length > 0))
            {
                string[] field = line.Split(':', 2);
                if (field.Length == 2)
                    firstProcessor[field[0].Trim()] = field[1].Trim();
            }

            return string.Join("-", processorFields.Where(firstProcessor.ContainsKey).Select(f => firstProcessor[f]));
        }
    }
}
