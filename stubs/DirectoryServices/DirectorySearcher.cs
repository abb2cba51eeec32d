// Stand-in for System.DirectoryServices' searcher (see DirectoryEntry.cs): only what LdapUtilities calls.
using System.Collections.Specialized;

namespace System.DirectoryServices
{
    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry _searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            _searchRoot = searchRoot;
            Filter = "(objectClass=*)";
            PropertiesToLoad = new StringCollection();
        }

        public string Filter { get; set; }

        public StringCollection PropertiesToLoad { get; }

        /// <summary>
        /// The first entry under the search root that matches the filter, or null.
        /// </summary>
        public SearchResult FindOne()
        {
            var properties = new string[PropertiesToLoad.Count];
            PropertiesToLoad.CopyTo(properties, 0);
            var distinguishedName = _searchRoot.FindOne(Filter, properties.Length == 0 ? null : properties);
            return distinguishedName == null ? null : new SearchResult(_searchRoot, distinguishedName);
        }

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        private readonly DirectoryEntry _searchRoot;
        private readonly string _distinguishedName;

        internal SearchResult(DirectoryEntry searchRoot, string distinguishedName)
        {
            _searchRoot = searchRoot;
            _distinguishedName = distinguishedName;
        }

        /// <summary>
        /// Unlike System.DirectoryServices, whose SearchResult also carries the loaded properties,
        /// this one keeps only the DN; attributes come from GetDirectoryEntry().Properties.
        /// </summary>
        public DirectoryEntry GetDirectoryEntry()
        {
            return _searchRoot.GetEntry(_distinguishedName);
        }
    }
}
