using System;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// Which pages may use the JavaScript interfaces, by the security level of a method.
    /// </summary>
    internal class KioScriptingUrlACL : KioUrlACLBase<KioScriptingUrlACL.AclActions>
    {
        /// <summary>
        /// Bits of what a page may do; the values match Addins.JavaScript.MethodSecurity, so a
        /// method's level is the set of bits a page needs to call it.
        /// </summary>
        [Flags]
        public enum AclActions
        {
            Deny = 0,
            Read = 1,
            Call = 2,
            Execute = 4,
            Allow = Read | Call | Execute,
        }

        [JsonIgnore]
        public override string AclTypeName
        {
            get { return "Scripting"; }
        }

        protected override AclActions EmptyListAction { get { return AclActions.Deny; } }
        protected override AclActions BadUrlAction { get { return AclActions.Deny; } }

        public KioScriptingUrlACL()
        {
            this.defaultActions = AclActions.Deny;
        }
    }
}
