/*
 * Picks an action of type T for a URL from an ordered list of domain patterns, each holding its
 * own ordered page patterns and a default action. Entries and options are change-notifying
 * properties, so the list can be edited and bound while the patterns stay plain text. Init
 * compiles those patterns into Regex objects held in JSON-ignored properties, and GetActions
 * matches only against those objects. A derived class supplies the list's type name and the
 * results for an empty list and for an unparsable URL.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Collections.Specialized;


namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal abstract class KioUrlACLBase<T> : PropertyNotifyBase
    {
        /// <summary>
        /// Bit flags stored in one uint. Each option_ property reads or flips exactly one of these
        /// bits.
        /// </summary>
        public enum AclOptions : uint
        {
            [Description("Log Block Matches"),
            ]
            LogBlocked = 1 << 0,
            [Description("Do NOT Block"),
            ]
            NoBlock = 1 << 1,
            [Description("Show Block Message"),
            ]
            ShowBlockMsg = 1 << 2,
            [Description("Show URL in Block Message"),
            ]
            ShowUrlInBlockMsg = 1 << 3,
        };

        public class PageEntry : PropertyNotifyBase
        {
            private string _page;
            private bool _isRegex;
            private T _actions;

            private Regex _regexPageObj;

            ///////////////////////////////////////////

            public string page
            {
                get { return this._page; }
                set
                {
                    this._page = value;
                    this.OnPropertyChanged("page");
                }
            }

            public bool isRegex
            {
                get { return this._isRegex; }
                set
                {
                    this._isRegex = value;
                    this.OnPropertyChanged("isRegex");
                }
            }

            public T actions
            {
                get { return this._actions; }
                set
                {
                    this._actions = value;
                    this.OnPropertyChanged("actions");
                }
            }

            /// <summary>
            /// Left out of JSON and null until InitPage builds it from page and isRegex; GetActions
            /// calls IsMatch on it.
            /// </summary>
            [JsonIgnore]
            public Regex _regexPage
            {
                get { return _regexPageObj; }
                set
                {
                    this._regexPageObj = value;
                    this.OnPropertyChanged("_regexPage");
                }
            }
        }

        public class DomainEntry : PropertyNotifyBase
        {
            private string _domain;
            private bool _isRegex;
            private T _defaultActions;
            private Regex _regexDomainObj;

            private KWObservableCollection<PageEntry> _pageList;

            /////////////////////////////////////////

            public string domain
            {
                get { return _domain; }
                set
                {
                    _domain = value;
                    this.OnPropertyChanged("domain");
                }
            }

            public bool isRegex
            {
                get { return _isRegex; }
                set
                {
                    _isRegex = value;
                    this.OnPropertyChanged("isRegex");
                }
            }

            public T defaultActions
            {
                get { return _defaultActions; }

                set
                {
                    _defaultActions = value;
                    this.OnPropertyChanged("defaultActions");
                }
            }

            /// <summary>
            /// Left out of JSON and null until InitDomain builds it; GetActions matches the host
            /// against it.
            /// </summary>
            [JsonIgnore]
            public Regex _regexDomain
            {
                get { return this._regexDomainObj; }
                set
                {
                    _regexDomainObj = value;
                    this.OnPropertyChanged("_regexDomain");
                }
            }

            public KWObservableCollection<PageEntry> pageList
            {
                get
                {
                    return _pageList;
                }
                set
                {
                    // Stores a new KWObservableCollection built from the assigned value, not the
                    // assigned instance itself.
                    _pageList = new KWObservableCollection<PageEntry>(value);
                    this.OnPropertyChanged("pageList");
                }
            }

            public DomainEntry()
            {
                pageList = new KWObservableCollection<PageEntry>();
            }
        }

        /////////////////////////////////////////

        private T _defaultActions;

        /// <summary>
        /// Only the block message is on by default: value 4, with logging, do-not-block and URL
        /// display off.
        /// </summary>
        private AclOptions _options = AclOptions.ShowBlockMsg;
        private string _blockMsg;

        private KWObservableCollection<DomainEntry> _domainList;

        [JsonIgnore]
        public abstract string AclTypeName { get; }

        protected abstract T EmptyListAction { get; }
        protected abstract T BadUrlAction { get; }

        public virtual T defaultActions
        {
            get
            {
                return this._defaultActions;
            }
            set
            {
                this._defaultActions = value;
                this.OnPropertyChanged("defaultActions");
            }
        }

        public AclOptions options
        {
            get
            {
                return _options;
            }
            set
            {
                _options = value;
                this.OnPropertyChanged("options");

                // Each option_ property derives from _options, so all four are announced here;
                // without this, bound check boxes would show stale values.
                this.OnPropertyChanged("option_LogBlockMatches");
                this.OnPropertyChanged("option_DoNotBlock");
                this.OnPropertyChanged("option_ShowBlockMessage");
                this.OnPropertyChanged("option_ShowURLInBlockMessage");
            }
        }

        [JsonIgnore]
        public bool option_LogBlockMatches
        {
            get
            {
                return ((this.options & AclOptions.LogBlocked) != 0);
            }
            set
            {
                // Example: with options at 4, setting true ORs in 1 to give 5, and setting false
                // ANDs with ~1 to give 4 again. The write goes through options, so the
                // notifications fire.
                this.options = (AclOptions)(value ? ((uint)this.options | (uint)AclOptions.LogBlocked) : ((uint)this.options & ~(uint)AclOptions.LogBlocked));
            }
        }

        [JsonIgnore]
        public bool option_DoNotBlock
        {
            get
            {
                return ((this.options & AclOptions.NoBlock) != 0);
            }
            set
            {
                this.options = (AclOptions)(value ? ((uint)this.options | (uint)AclOptions.NoBlock) : ((uint)this.options & ~(uint)AclOptions.NoBlock));
            }
        }

        [JsonIgnore]
        public bool option_ShowBlockMessage
        {
            get
            {
                return ((this.options & AclOptions.ShowBlockMsg) != 0);
            }
            set
            {
                this.options = (AclOptions)(value ? ((uint)this.options | (uint)AclOptions.ShowBlockMsg) : ((uint)this.options & ~(uint)AclOptions.ShowBlockMsg));
            }
        }

        [JsonIgnore]
        public bool option_ShowURLInBlockMessage
        {
            get
            {
                return ((this.options & AclOptions.ShowUrlInBlockMsg) != 0);
            }
            set
            {
                this.options = (AclOptions)(value ? ((uint)this.options | (uint)AclOptions.ShowUrlInBlockMsg) : ((uint)this.options & ~(uint)AclOptions.ShowUrlInBlockMsg));
            }
        }

        public string blockMsg
        {
            get
            {
                return this._blockMsg;
            }
            set
            {
                this._blockMsg = value;
                this.OnPropertyChanged("blockMsg");
            }
        }

        public KWObservableCollection<DomainEntry> domainList
        {
            get
            {
                return this._domainList;
            }
            set
            {
                // The change handler moves from the old collection to the new one, so only the
                // current list raises defaultActions changes. The field is assigned and both
                // notifications fire even when the same instance is set again.
                if (this._domainList != value)
                {
                    if (this._domainList != null)
                        this._domainList.CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(domainList_CollectionChanged);

                    if (value != null)
                        value.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(domainList_CollectionChanged);
                }

                this._domainList = value;
                this.OnPropertyChanged("domainList");
                // Announced because a derived getter, as in KioBrowsingUrlACL, may answer from the
                // list's count.
                this.OnPropertyChanged("defaultActions");
            }
        }

        /// <summary>
        /// Any add, remove or reset of the list can change what a count-dependent defaultActions
        /// getter returns.
        /// </summary>
        private void domainList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.OnPropertyChanged("defaultActions");
        }

        //////////////////////////////////////////////

        public KioUrlACLBase()
        {
            // AclTypeName is the derived override, called before the derived constructor runs, so
            // it must not depend on derived fields. For browsing lists this gives "Browsing ACL
            // blocked a URL".
            this.blockMsg = this.AclTypeName + " ACL blocked a URL";
            this.domainList = new KWObservableCollection<DomainEntry>();
        }

        /// <summary>
        /// Must run after the list is loaded or replaced and before GetActions. The regex
        /// properties are not serialized, and GetActions calls IsMatch on them without a null
        /// check. Entries added later stay uncompiled until Init runs again.
        /// </summary>
        public void Init()
        {
            if (this.domainList == null)
                this.domainList = new KWObservableCollection<DomainEntry>();

            foreach (DomainEntry d in this.domainList)
                this.InitDomain(d);
        }

        protected virtual void InitDomain(DomainEntry d)
        {
            // A pattern that is not a regex is escaped and matches the whole host or a subdomain
            // of it: "example.com" matches "www.example.com" but not "myexample.com.evil". A null
            // pattern makes this throw.
            d._regexDomain = new Regex((d.isRegex ? d.domain : "(^|\\.)" + Regex.Escape(d.domain) + "$"), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

            // A deserialized entry may carry a null page list; it is replaced so this loop and
            // GetActions can enumerate it.
            if (d.pageList == null)
                d.pageList = new KWObservableCollection<PageEntry>();

            foreach (PageEntry p in d.pageList)
                InitPage(d, p);
        }

        /// <summary>
        /// A plain page is escaped but not anchored, so "login" matches anywhere in the path and
        /// query, such as "/user/login?x=1" or "/loginhelp". A null page makes this throw.
        /// </summary>
        protected virtual void InitPage(DomainEntry d, PageEntry p)
        {
            p._regexPage = new Regex((p.isRegex ? p.page : Regex.Escape(p.page)), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        }

        public T GetActions(string domain, string page)
        {
            if (this.domainList.Count == 0)
                return this.EmptyListAction;

            foreach (DomainEntry de in this.domainList)
            {
                if (de._regexDomain.IsMatch(domain))
                {
                    // Search all page entries
                    foreach (PageEntry pe in de.pageList)
                    {
                        if (pe._regexPage.IsMatch(page))
                            return pe.actions;
                    }

                    return de.defaultActions;
                }
            }

            // If the host matched one of the domain entries, the matched entrie's default action will be returned above.
            // Otherwise we return the overall default action.
            return this.defaultActions;
        }

        /// <summary>
        /// Host carries no port. PathAndQuery includes the query but not the fragment, so page
        /// patterns can match query text but never what follows '#'.
        /// </summary>
        public T GetActions(Uri u)
        {
            return GetActions(u.Host, u.PathAndQuery);
        }

        /// <summary>
        /// A null or empty string is checked as about:blank. A string Uri cannot parse as absolute,
        /// such as a relative path, throws here and yields BadUrlAction, which is Block for
        /// browsing lists.
        /// </summary>
        public T GetActions(string url)
        {
            Uri u;
            try
            {
                if (url == null || url.Length == 0)
                    url = "about:blank";

                u = new Uri(url);
            }
            catch (Exception)
            {
                // Malformed URL rejected 
                return this.BadUrlAction;
            }

            return GetActions(u);
        }
    }
}
