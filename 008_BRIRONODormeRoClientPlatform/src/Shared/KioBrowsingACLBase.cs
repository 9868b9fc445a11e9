/*
 * Fixes the browsing list's actions to Allow or Block and sets its fallbacks. An empty list allows
 * everything, an unparsable URL is blocked, and a host that matches no entry is blocked by
 * default.
 */
using Microsoft.Win32;
using Newtonsoft.Json;


namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal abstract class KioBrowsingACLBase : KioUrlACLBase<KioBrowsingACLBase.AclActions>
    {
        public enum AclActions
        {
            /// <summary>
            /// Allow is 0, so a PageEntry or DomainEntry whose action was never set reads as Allow.
            /// </summary>
            Allow = 0,
            Block,
        }

        //////////////////////////////////////////////

        [JsonIgnore]
        public override string AclTypeName
        {
            get
            {
                return "Browsing";
            }
        }

        protected override AclActions EmptyListAction { get { return AclActions.Allow; } }
        protected override AclActions BadUrlAction { get { return AclActions.Block; } }

        //////////////////////////////////////////////

        public KioBrowsingACLBase()
        {
            this.defaultActions = KioBrowsingACLBase.AclActions.Block;
        }
    }
}
