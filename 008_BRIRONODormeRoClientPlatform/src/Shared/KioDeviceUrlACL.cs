using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// Which pages may receive a device's data.
    /// </summary>
    internal class KioDeviceUrlACL : KioUrlACLBase<KioDeviceUrlACL.AclActions>
    {
        public enum AclActions
        {
            Allow = 0,
            Block,
        }

        [JsonIgnore]
        public override string AclTypeName
        {
            get { return "Device"; }
        }

        protected override AclActions EmptyListAction { get { return AclActions.Allow; } }
        protected override AclActions BadUrlAction { get { return AclActions.Block; } }

        public KioDeviceUrlACL()
        {
            this.defaultActions = AclActions.Allow;
        }
    }
}
