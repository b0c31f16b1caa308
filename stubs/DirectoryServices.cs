// Stand-in for Active Directory: the members of System.DirectoryServices and
// System.DirectoryServices.ActiveDirectory that CPAADAuth calls, compiled into the service only where the build is
// not on Windows (there is no domain controller here, and Mono's Domain.GetDomain is not implemented). Its directory
// is a small LDIF file named by the environment variable CPAAUTH_DIRECTORY: an entry is a "dn:" line and
// "attribute: value" lines, entries are apart by a blank line, and an entry's domain is the DNS name of its DN's
// DC= parts. Names and values compare without regard to case, as the directory does.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.DirectoryServices {
    internal static class LdifDirectory {
        public const string Setting = "CPAAUTH_DIRECTORY";

        // The entries of the directory file, each its attributes by name; none when no file is set.
        public static List<Dictionary<string, List<string>>> Load() {
            List<Dictionary<string, List<string>>> entries = new List<Dictionary<string, List<string>>>();
            string path = Environment.GetEnvironmentVariable(Setting);
            if (String.IsNullOrEmpty(path)) {
                return entries;
            }
            string[] lines;
            try {
                lines = File.ReadAllLines(path);
            }
            catch (IOException ex) {
                throw new ActiveDirectoryServerDownException(ex.Message);
            }
            Dictionary<string, List<string>> entry = null;
            foreach (string line in lines) {
                if (line.Trim().Length == 0) {
                    entry = null;
                    continue;
                }
                int colon = line.IndexOf(':');
                if (line.StartsWith("#") || colon < 0) {
                    continue;
                }
                string name = line.Substring(0, colon).Trim();
                if (entry == null) {
                    entry = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                    entries.Add(entry);
                }
                if (!entry.ContainsKey(name)) {
                    entry[name] = new List<string>();
                }
                entry[name].Add(line.Substring(colon + 1).Trim());
            }
            return entries.Where(e => e.ContainsKey("dn")).ToList();
        }

        // DC=example,DC=local is example.local.
        public static string DomainOf(Dictionary<string, List<string>> entry) {
            return String.Join(".", entry["dn"][0].Split(',').Select(part => part.Trim())
                .Where(part => part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                .Select(part => part.Substring(3)));
        }
    }

    internal class DirectoryEntry : IDisposable {
        public DirectoryEntry(string path) {
            Path = path;
        }

        public string Path { get; }

        // Holds no connection to the directory file.
        public void Dispose() {
        }
    }

    internal class DirectorySearcher : IDisposable {
        public DirectoryEntry SearchRoot { get; set; }
        public TimeSpan ClientTimeout { get; set; }
        public string Filter { get; set; }
        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        // Evaluates a filter of the form (attribute=value) over the entries of the SearchRoot's domain.
        public SearchResult FindOne() {
            Match filter = Regex.Match(Filter, @"^\(([^=()]+)=(.*)\)$");
            if (!filter.Success) {
                throw new ArgumentException("The search filter " + Filter + " is invalid.");
            }
            string attribute = filter.Groups[1].Value;
            string value = Regex.Replace(filter.Groups[2].Value, @"\\([0-9a-fA-F]{2})",
                escape => ((char)Convert.ToInt32(escape.Groups[1].Value, 16)).ToString());
            string domain = SearchRoot.Path.Substring("LDAP://".Length);

            foreach (Dictionary<string, List<string>> entry in LdifDirectory.Load()) {
                if (String.Equals(LdifDirectory.DomainOf(entry), domain, StringComparison.OrdinalIgnoreCase)
                    && entry.ContainsKey(attribute)
                    && entry[attribute].Any(v => String.Equals(v, value, StringComparison.OrdinalIgnoreCase))) {
                    return new SearchResult(entry.Where(a => PropertiesToLoad.Contains(a.Key))
                        .ToDictionary(a => a.Key, a => a.Value, StringComparer.OrdinalIgnoreCase));
                }
            }
            return null;
        }

        public void Dispose() {
        }
    }

    internal class SearchResult {
        public SearchResult(Dictionary<string, List<string>> properties) {
            Properties = new ResultPropertyCollection(properties);
        }

        public ResultPropertyCollection Properties { get; }
    }

    internal class ResultPropertyCollection {
        private readonly Dictionary<string, List<string>> m_properties;

        public ResultPropertyCollection(Dictionary<string, List<string>> properties) {
            m_properties = properties;
        }

        // Empty when the entry lacks the attribute.
        public ResultPropertyValueCollection this[string name] {
            get {
                List<string> values;
                return new ResultPropertyValueCollection(m_properties.TryGetValue(name, out values)
                    ? values.Cast<object>().ToList() : new List<object>());
            }
        }
    }

    internal class ResultPropertyValueCollection : ReadOnlyCollection<object> {
        public ResultPropertyValueCollection(IList<object> values) : base(values) {
        }
    }
}

namespace System.DirectoryServices.ActiveDirectory {
    internal enum DirectoryContextType {
        Domain
    }

    internal class DirectoryContext {
        public DirectoryContext(DirectoryContextType contextType, string name) {
            Name = name;
        }

        public string Name { get; }
    }

    internal class Domain : IDisposable {
        private readonly string m_name;

        private Domain(string name) {
            m_name = name;
        }

        public static Domain GetDomain(DirectoryContext context) {
            string name = LdifDirectory.Load().Select(LdifDirectory.DomainOf)
                .FirstOrDefault(domain => String.Equals(domain, context.Name, StringComparison.OrdinalIgnoreCase));
            if (name == null) {
                throw new ActiveDirectoryObjectNotFoundException("The domain " + context.Name + " does not exist.");
            }
            return new Domain(name);
        }

        public static Domain GetCurrentDomain() {
            string name = LdifDirectory.Load().Select(LdifDirectory.DomainOf).FirstOrDefault();
            if (name == null) {
                throw new ActiveDirectoryOperationException("This machine is in no domain.");
            }
            return new Domain(name);
        }

        public override string ToString() {
            return m_name;
        }

        // Holds no connection to the directory file.
        public void Dispose() {
        }
    }

    internal class ActiveDirectoryObjectNotFoundException : Exception {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message) {
        }
    }

    internal class ActiveDirectoryOperationException : Exception {
        public ActiveDirectoryOperationException(string message) : base(message) {
        }
    }

    internal class ActiveDirectoryServerDownException : Exception {
        public ActiveDirectoryServerDownException(string message) : base(message) {
        }
    }
}
