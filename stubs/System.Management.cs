// Stand-in for System.Management (WMI), not part of ProctorReady: Mono's own throws
// NotImplementedException. It answers the queries ProctorReady makes, SELECT with an optional
// WHERE of Property = 'value' terms joined by OR, from wmi.txt in the machine folder (see
// stubs/machine.h), read afresh on each query. Only the members ProctorReady calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string scope, query;

        public ManagementObjectSearcher(string query) : this(@"root\cimv2", query)
        {
        }

        public ManagementObjectSearcher(string scope, string query)
        {
            this.scope = scope;
            this.query = query;
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public ManagementObjectCollection Get()
        {
            const RegexOptions I = RegexOptions.IgnoreCase;
            Match q = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", I);
            // Where real WMI throws ManagementException for a bad query, namespace or class, this
            // stub throws ArgumentException, so code that catches only ManagementException will
            // not see these errors here.
            if (!q.Success) throw new ArgumentException("Invalid query: " + query);
            var terms = new List<Match>();
            if (q.Groups[3].Success)
                foreach (string term in Regex.Split(q.Groups[3].Value, @"\s+OR\s+", I))
                {
                    Match t = Regex.Match(term, @"^\s*(\w+)\s*=\s*'([^']*)'\s*$");
                    if (!t.Success) throw new ArgumentException("Invalid query: " + query);
                    terms.Add(t);
                }
            // A missing file throws, as a machine whose WMI service cannot be reached does.
            string file = Path.Combine(Environment.GetEnvironmentVariable("STUBS_MACHINE") ?? ".", "wmi.txt");
            bool knownScope = false, knownClass = false;
            var items = new List<ManagementObject>();
            foreach (string line in File.ReadAllLines(file))
            {
                string[] f = line.Split('|');
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#") || !Same(f[0].Trim(), scope)) continue;
                knownScope = true;
                if (f.Length < 2 || !Same(f[1].Trim(), q.Groups[2].Value)) continue;
                knownClass = true;
                // A line with only namespace and class declares the class and gives no row.
                if (f.Length == 2) continue;
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 2; i < f.Length; i++)
                {
                    int eq = f[i].IndexOf('=');
                    if (eq < 0) throw new FormatException("wmi.txt: no '=' in '" + f[i].Trim() + "'");
                    row[f[i].Substring(0, eq).Trim()] = f[i].Substring(eq + 1).Trim();
                }
                bool match = terms.Count == 0;
                string v;
                foreach (Match t in terms)
                    match |= row.TryGetValue(t.Groups[1].Value, out v) && Same(v, t.Groups[2].Value);
                if (!match) continue;
                var mo = new ManagementObject();
                foreach (string p in q.Groups[1].Value.Split(','))
                    mo.properties[p.Trim()] = row.TryGetValue(p.Trim(), out v) ? v : null;
                items.Add(mo);
            }
            if (!knownScope) throw new ArgumentException("Invalid namespace " + scope);
            if (!knownClass) throw new ArgumentException("Invalid class " + q.Groups[2].Value);
            return new ManagementObjectCollection(items);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(items);
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly List<ManagementObject> items;
            private int at = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> items)
            {
                this.items = items;
            }

            public bool MoveNext()
            {
                return ++at < items.Count;
            }

            public ManagementBaseObject Current
            {
                get { return items[at]; }
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementBaseObject
    {
        // Only the selected properties; their values are the strings of wmi.txt.
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject()
        {
        }

        /// <summary>
        /// Real WMI returns typed values, such as UInt32 for numeric properties, and throws
        /// ManagementException rather than ArgumentException for a property the query did not
        /// select; here each value is a string or null.
        /// </summary>
        public object this[string name]
        {
            get
            {
                object v;
                // WMI answers "Not found" for a property the query did not select.
                if (!properties.TryGetValue(name, out v)) throw new ArgumentException("Not found: " + name);
                return v;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject()
        {
        }
    }
}
