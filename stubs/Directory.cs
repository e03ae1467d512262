// Stand-in for the directory (System.DirectoryServices and its AccountManagement): only the members
// that Form10 and the routing agent call, over the entries of the LDIF file that STUB_DIRECTORY_LDIF names.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    /// <summary>
    /// The LDIF file read anew at each bind or search: "attribute: value" lines, entries parted by a
    /// blank line, "#" comments, a line that starts with a space continuing the line before it.
    /// Attribute names are matched without case, and distinguishedName is served from dn.
    /// </summary>
    internal static class LdifDirectory
    {
        internal const string sSetting = "STUB_DIRECTORY_LDIF";

        internal static List<Dictionary<string, List<string>>> Load()
        {
            string sPath = Environment.GetEnvironmentVariable(sSetting);
            if (string.IsNullOrEmpty(sPath) || !File.Exists(sPath))
            {
                throw new COMException("The domain can't be contacted: " + sSetting + " names no readable file.");
            }
            List<Dictionary<string, List<string>>> entries = new List<Dictionary<string, List<string>>>();
            Dictionary<string, List<string>> entry = null;
            List<string> last = null;
            foreach (string sLine in File.ReadAllLines(sPath))
            {
                int n = sLine.IndexOf(':');
                if (sLine.Trim().Length == 0)
                {
                    entry = null;
                }
                else if (sLine.StartsWith(" ") && (last != null))
                {
                    last[last.Count - 1] += sLine.Substring(1);
                }
                else if (!sLine.StartsWith("#") && (n > 0))
                {
                    if (entry == null)
                    {
                        entry = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                        entries.Add(entry);
                    }
                    string sName = sLine.Substring(0, n).Trim();
                    if (!entry.TryGetValue(sName, out last))
                    {
                        last = entry[sName] = new List<string>();
                    }
                    last.Add(sLine.Substring(n + 1).Trim());
                    if (sName.Equals("dn", StringComparison.OrdinalIgnoreCase)) entry["distinguishedName"] = last;
                }
            }
            return entries;
        }

        internal static Dictionary<string, List<string>> Find(string sDN)
        {
            return Load().Find(e => e.ContainsKey("dn") && e["dn"][0].Equals(sDN, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The last objectClass value: "user" or "group".
        /// </summary>
        internal static string SchemaClass(Dictionary<string, List<string>> entry)
        {
            List<string> classes;
            return ((entry != null) && entry.TryGetValue("objectClass", out classes)) ? classes.LastOrDefault() : null;
        }

        /// <summary>
        /// Evaluates the filter that starts at sFilter[pos] against one entry: (&amp;...), (|...),
        /// (!...) and (attribute=value), where * in the value is a wildcard and \XX an escaped byte.
        /// </summary>
        internal static bool Matches(string sFilter, ref int pos, Dictionary<string, List<string>> entry)
        {
            if (sFilter[pos++] != '(') throw new ArgumentException("The search filter is invalid: " + sFilter);
            bool bRes;
            char op = sFilter[pos];
            if ((op == '&') || (op == '|') || (op == '!'))
            {
                pos++;
                bRes = (op == '&');
                int nCount = 0;
                while ((pos < sFilter.Length) && (sFilter[pos] == '('))
                {
                    bool b = Matches(sFilter, ref pos, entry);
                    bRes = (op == '&') ? (bRes && b) : ((op == '|') ? (bRes || b) : !b);
                    nCount++;
                }
                if ((nCount == 0) || ((op == '!') && (nCount > 1))) throw new ArgumentException("The search filter is invalid: " + sFilter);
            }
            else
            {
                int nEnd = sFilter.IndexOf(')', pos);
                // The operators >=, <= and ~= aren't recognized here: the character before =
                // becomes part of the attribute name, so such a term matches no entry, where LDAP
                // would compare values.
                int nEq = sFilter.IndexOf('=', pos);
                if ((nEq <= pos) || (nEnd < nEq)) throw new ArgumentException("The search filter is invalid: " + sFilter);
                string[] sParts = sFilter.Substring(nEq + 1, nEnd - nEq - 1).Split('*');
                for (int i = 0; i < sParts.Length; i++)
                {
                    sParts[i] = Regex.Escape(Regex.Replace(sParts[i], @"\\([0-9A-Fa-f]{2})", m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString()));
                }
                string sPattern = "^" + string.Join(".*", sParts) + "$";
                List<string> values;
                bRes = entry.TryGetValue(sFilter.Substring(pos, nEq - pos), out values) &&
                    values.Exists(v => Regex.IsMatch(v, sPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline));
                pos = nEnd;
            }
            if ((pos >= sFilter.Length) || (sFilter[pos++] != ')')) throw new ArgumentException("The search filter is invalid: " + sFilter);
            return bRes;
        }
    }

    /// <summary>
    /// An entry by its path, "LDAP://host/dn" or "GC://host/dn"; with "rootdse" as host, the root DSE.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        public DirectoryEntry(string path) { Path = path; }
        public string Path { get; private set; }

        /// <summary>
        /// A DN missing from the file gives a null entry, so SchemaClassName reads null and
        /// Properties an empty collection, whereas a real DirectoryEntry bound to a missing object
        /// throws a COMException.
        /// </summary>
        private Dictionary<string, List<string>> Entry
        {
            get
            {
                int n = Path.IndexOf('/', Path.IndexOf("//") + 2);
                return (n > -1) ? LdifDirectory.Find(Path.Substring(n + 1)) : null;
            }
        }

        public string SchemaClassName
        {
            get { return LdifDirectory.SchemaClass(Entry); }
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(Entry); }
        }

        /// <summary>
        /// Only GET on the root DSE: binding it reads the directory, and its dnshostname is this machine.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            // The arguments are ignored, so any property asked of the root DSE yields this
            // machine's name; the real Invoke passes them on to the ADSI method.
            if (!Path.EndsWith("//rootdse", StringComparison.OrdinalIgnoreCase) || (methodName != "GET"))
            {
                throw new NotSupportedException(methodName + " on " + Path);
            }
            LdifDirectory.Load();
            return Environment.MachineName;
        }

        public void Dispose() { }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, List<string>> entry;
        internal PropertyCollection(Dictionary<string, List<string>> entry) { this.entry = entry; }
        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                List<string> values;
                if ((entry == null) || !entry.TryGetValue(propertyName, out values)) values = new List<string>();
                return new PropertyValueCollection(values);
            }
        }
    }

    public class PropertyValueCollection : ReadOnlyCollection<string>
    {
        internal PropertyValueCollection(IList<string> values) : base(values) { }
        /// <summary>
        /// null without a value, the value itself when there is one, else all of them.
        /// </summary>
        public object Value
        {
            // Several values come back as a string[] in this stub, where the real collection
            // returns an object[].
            get { return (Count == 0) ? null : ((Count == 1) ? (object)this[0] : this.ToArray()); }
        }
    }

    /// <summary>
    /// Searches the whole directory behind the searcher's server.
    /// </summary>
    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry searchRoot;
        public DirectorySearcher(DirectoryEntry searchRoot) { this.searchRoot = searchRoot; }
        /// <summary>
        /// Filter starts out null here, so FindAll throws without one; the real DirectorySearcher
        /// defaults to "(objectClass=*)".
        /// </summary>
        public string Filter { get; set; }
        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        public SearchResult FindOne()
        {
            SearchResultCollection results = FindAll();
            return (results.Count > 0) ? results[0] : null;
        }

        public SearchResultCollection FindAll()
        {
            List<SearchResult> results = new List<SearchResult>();
            foreach (Dictionary<string, List<string>> entry in LdifDirectory.Load())
            {
                int pos = 0;
                bool bRes = LdifDirectory.Matches(Filter, ref pos, entry);
                if (pos != Filter.Length) throw new ArgumentException("The search filter is invalid: " + Filter);
                if (bRes && entry.ContainsKey("dn"))
                {
                    results.Add(new SearchResult(searchRoot.Path + "/" + entry["dn"][0]));
                }
            }
            return new SearchResultCollection(results);
        }

        public void Dispose() { }
    }

    public class SearchResult
    {
        internal SearchResult(string path) { Path = path; }
        public string Path { get; private set; }
        public DirectoryEntry GetDirectoryEntry() { return new DirectoryEntry(Path); }
    }

    public class SearchResultCollection : ReadOnlyCollection<SearchResult>, IDisposable
    {
        internal SearchResultCollection(IList<SearchResult> results) : base(results) { }
        public void Dispose() { }
    }
}

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain
    }

    public enum IdentityType
    {
        DistinguishedName
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) { }
        public void Dispose() { }
    }

    public abstract class Principal : IDisposable
    {
        internal Dictionary<string, List<string>> Entry;

        /// <summary>
        /// Direct membership: this entry's memberOf holds the group's DN.
        /// </summary>
        public bool IsMemberOf(GroupPrincipal group)
        {
            List<string> memberOf;
            return Entry.TryGetValue("memberOf", out memberOf) &&
                memberOf.Exists(s => s.Equals(group.Entry["dn"][0], StringComparison.OrdinalIgnoreCase));
        }

        internal static T Find<T>(string sDN, string sSchemaClass) where T : Principal, new()
        {
            Dictionary<string, List<string>> entry = LdifDirectory.Find(sDN);
            return (LdifDirectory.SchemaClass(entry) == sSchemaClass) ? new T { Entry = entry } : null;
        }

        public void Dispose() { }
    }

    public class UserPrincipal : Principal
    {
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return Find<UserPrincipal>(identityValue, "user");
        }
    }

    public class GroupPrincipal : Principal
    {
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return Find<GroupPrincipal>(identityValue, "group");
        }
    }
}
