using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// Which pages may open pop-up windows.
    /// </summary>
    internal class KioPopupUrlACL : KioUrlACLBase<KioPopupUrlACL.AclActions>
    {
        public enum AclActions
        {
            Allow = 0,
            Deny,
            BlockPopupButNavigate,
        }

        [JsonIgnore]
        public override string AclTypeName
        {
            get { return "Popup"; }
        }

        protected override AclActions EmptyListAction { get { return AclActions.Allow; } }
        protected override AclActions BadUrlAction { get { return AclActions.Deny; } }

        public KioPopupUrlACL()
        {
            this.defaultActions = AclActions.Allow;
        }
    }
}
