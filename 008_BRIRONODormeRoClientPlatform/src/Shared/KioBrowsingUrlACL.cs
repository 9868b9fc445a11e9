/*
 * Adds two stored browsing switches. It also makes the overall default action read as Allow
 * whenever the domain list is empty, which agrees with GetActions returning EmptyListAction for an
 * empty list.
 */
using Microsoft.Win32;
using Newtonsoft.Json;


namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal class KioBrowsingUrlACL : KioBrowsingACLBase
    {
        private bool _matchXmlHttpRequests;
        private bool _disableJsHistoryState;

        /// <summary>
        /// The stored value stays in the base field while the list is empty and is read again once
        /// an entry is added. The base class raises a defaultActions change on every list change,
        /// so bound views pick up the switch.
        /// </summary>
        public override KioBrowsingACLBase.AclActions defaultActions
        {
            get
            {
                // If there are no domains in the list, then the overall default action is ignored
                // and we return Allow.
                if (this.domainList.Count == 0)
                    return AclActions.Allow;

                return base.defaultActions;
            }

            set
            {
                // The constructor in KioBrowsingACLBase also reaches this setter, so the initial
                // Block is stored in the base field and announced.
                base.defaultActions = value;
                this.OnPropertyChanged("defaultActions");
            }
        }

        public bool matchXmlHttpRequests
        {
            get
            {
                return this._matchXmlHttpRequests;
            }
            set
            {
                this._matchXmlHttpRequests = value;
                this.OnPropertyChanged("matchXmlHttpRequests");
            }
        }

        public bool disableJsHistoryState
        {
            get
            {
                return this._disableJsHistoryState;
            }
            set
            {
                this._disableJsHistoryState = value;
                this.OnPropertyChanged("disableJsHistoryState");
            }
        }
    }
}
