using System;

namespace BRIRONO.DormeRo.Client.Platform.Addins.JavaScript{

    /// <summary>
    /// Put on methods that are to be included in the JsHandler and is called from javascript, but not be registered 
    /// to have address restriction in the "WhitelistedAddresses" section of the  config file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple=false, Inherited=true)]
    public sealed class MethodIgnoreAttribute : Attribute{}

    /// <summary>
    /// Sets the security level of a method registered via JsRuntime.RegisterMethod. The default security level is "Medium"
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple=false, Inherited=true)] 
    public sealed class MethodSecurityAttribute : Attribute {
        /// <summary>
        /// Security level of the registered method.
        /// </summary>
        public MethodSecurity SecurityLevel { get; private set; }
        /// <summary>
        /// Casts by underlying value, so each MethodSecurity member must keep the same number as
        /// its matching AclActions member.
        /// </summary>
        internal BRIRONO.DormeRo.Client.Platform.Shared.KioScriptingUrlACL.AclActions ACLAction
        {
            get { return (Platform.Shared.KioScriptingUrlACL.AclActions)this.SecurityLevel; }
        }
        /// <summary>
        /// Sets the security level of a method registered via JsRuntime.RegisterMethod. The default security level is "Medium".
        /// If the provided security level is not part of MethodSecurity enum "Medium" is used.
        /// </summary>
        /// <param name="securityLevel"></param>
        public MethodSecurityAttribute(MethodSecurity securityLevel) {
            // A cast integer outside the enum falls back to Medium instead of reaching the ACL
            // cast as an undefined action.
            if (Enum.IsDefined(typeof(MethodSecurity), securityLevel)) {
                this.SecurityLevel = securityLevel;
            }
            else {
                this.SecurityLevel = MethodSecurity.Medium;
            }
            
        }
    }
}
