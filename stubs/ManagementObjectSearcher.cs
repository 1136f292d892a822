// Stand-in for System.Management, Windows' WMI client: serves the one class that FenlaLor queries,
// MSSmBios_RawSMBiosTables, whose SMBiosData is the raw SMBIOS tables that SmBios.Tables() reads.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Wmi;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }
    }

    public class SelectQuery
    {
        internal string ClassName;

        public SelectQuery(string query)
        {
            ClassName = Regex.Match(query, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }
    }

    public class ManagementObject
    {
        internal Dictionary<string, object> Properties = new Dictionary<string, object>();

        public object this[string propertyName] => Properties[propertyName];
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private SelectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// Answers only MSSmBios_RawSMBiosTables and ignores the scope, whereas the real searcher
        /// runs the query against WMI in that scope.
        /// </summary>
        public IEnumerable<ManagementObject> Get()
        {
            if (query.ClassName.Equals("MSSmBios_RawSMBiosTables", StringComparison.OrdinalIgnoreCase))
            {
                var tables = new ManagementObject();
                tables.Properties["SMBiosData"] = SmBios.Tables();
                yield return tables;
            }
        }

        public void Dispose()
        {
        }
    }
}
