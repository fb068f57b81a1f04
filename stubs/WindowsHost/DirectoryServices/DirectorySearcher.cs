// Stand-in for System.DirectoryServices' DirectorySearcher: LDAP searches the host model's domain answers as a domain controller does.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using WindowsHost;

namespace System.DirectoryServices
{
    public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

    public enum SortDirection { Ascending = 0, Descending = 1 }

    [Flags]
    public enum SecurityMasks { None = 0, Owner = 1, Group = 2, Dacl = 4, Sacl = 8 }

    public class SortOption
    {
        public SortOption() { }

        public SortOption(string propertyName, SortDirection direction)
        {
            PropertyName = propertyName;
            Direction = direction;
        }

        public string PropertyName { get; set; }
        public SortDirection Direction { get; set; }
    }

    public class DirectorySearcher : IDisposable
    {
        private string filter = "(objectClass=*)";

        public DirectorySearcher() : this(null, null, null, SearchScope.Subtree) { }
        public DirectorySearcher(DirectoryEntry searchRoot) : this(searchRoot, null, null, SearchScope.Subtree) { }
        public DirectorySearcher(DirectoryEntry searchRoot, string filter) : this(searchRoot, filter, null, SearchScope.Subtree) { }
        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad) : this(searchRoot, filter, propertiesToLoad, SearchScope.Subtree) { }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad, SearchScope scope)
        {
            SearchRoot = searchRoot;
            Filter = filter;
            if (propertiesToLoad != null) PropertiesToLoad.AddRange(propertiesToLoad);
            SearchScope = scope;
        }

        public DirectoryEntry SearchRoot { get; set; }

        public string Filter
        {
            get => filter;
            set => filter = string.IsNullOrEmpty(value) ? "(objectClass=*)" : value;
        }

        public SearchScope SearchScope { get; set; }
        public int PageSize { get; set; }
        public int SizeLimit { get; set; }
        public bool PropertyNamesOnly { get; set; }
        public StringCollection PropertiesToLoad { get; } = new StringCollection();
        public SortOption Sort { get; set; } = new SortOption();
        public SecurityMasks SecurityMasks { get; set; }

        public SearchResult FindOne() => FindAll().Cast<SearchResult>().FirstOrDefault();

        public SearchResultCollection FindAll()
        {
            var root = SearchRoot ?? (SearchRoot = new DirectoryEntry());
            root.Bind();
            if (root.Kind != "ldap")
                throw new NotSupportedException($"The provider does not support searching and cannot search {root.Path}.");
            var match = LdapFilter.Parse(Filter);
            var baseDn = root.Dn;
            var wanted = PropertiesToLoad.Cast<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return HostModel.Read(m =>
            {
                var found = m.Scope(baseDn, (int)SearchScope).Where(o => match(a => m.Get(o, a)));
                if (!string.IsNullOrEmpty(Sort.PropertyName))
                {
                    Func<DirObject, string> key = o => Convert.ToString(m.Get(o, Sort.PropertyName).FirstOrDefault(), HostModel.Inv) ?? "";
                    found = Sort.Direction == SortDirection.Ascending ? found.OrderBy(key, StringComparer.OrdinalIgnoreCase) : found.OrderByDescending(key, StringComparer.OrdinalIgnoreCase);
                }
                if (SizeLimit > 0) found = found.Take(SizeLimit);
                return new SearchResultCollection(found.Select(o =>
                {
                    var path = root.Parsed.Prefix + AdsPath.Escape(o.Dn);
                    var attrs = wanted.Count == 0 ? m.Attrs(o).Where(a => !HostModel.Eq(a.Key, "nTSecurityDescriptor")).ToDictionary(a => a.Key, a => a.Value)
                        : wanted.Where(w => SecurityMasks != SecurityMasks.None || !HostModel.Eq(w, "nTSecurityDescriptor")).ToDictionary(w => w, w => m.Get(o, w).ToList());
                    var props = attrs.Where(a => a.Value.Count > 0).ToDictionary(a => a.Key.ToLowerInvariant(), a => PropertyNamesOnly ? new List<object>() : a.Value);
                    props["adspath"] = new List<object> { path };
                    return new SearchResult(path, props);
                }).ToList());
            });
        }

        public void Dispose() { }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            this.results = results;
        }

        public int Count => results.Count;
        public SearchResult this[int index] => results[index];
        public IEnumerator GetEnumerator() => results.GetEnumerator();
        public void Dispose() { }
    }

    public class SearchResult
    {
        internal SearchResult(string path, Dictionary<string, List<object>> props)
        {
            Path = path;
            Properties = new ResultPropertyCollection(props);
        }

        public string Path { get; }
        public ResultPropertyCollection Properties { get; }
        public DirectoryEntry GetDirectoryEntry() => new DirectoryEntry(Path);
    }

    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, ResultPropertyValueCollection> values;

        internal ResultPropertyCollection(Dictionary<string, List<object>> props)
        {
            values = props.ToDictionary(p => p.Key, p => new ResultPropertyValueCollection(p.Value), StringComparer.OrdinalIgnoreCase);
        }

        public ResultPropertyValueCollection this[string name] => values.TryGetValue(name, out var v) ? v : new ResultPropertyValueCollection(new List<object>());
        public ICollection PropertyNames => values.Keys;
        public bool Contains(string propertyName) => values.ContainsKey(propertyName);
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(List<object> values)
        {
            InnerList.AddRange(values);
        }

        public object this[int index] => InnerList[index];
        public bool Contains(object value) => InnerList.Contains(value);
    }
}
