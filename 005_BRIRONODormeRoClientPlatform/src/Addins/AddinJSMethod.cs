/*
 * Captures, from a reflected method, the name, return type, required ACL actions and per-parameter
 * descriptions that AddinJSHandler checks before it forwards a JavaScript call to the addin.
 */
using BRIRONO.DormeRo.Client.Platform.Addins.JavaScript;
using BRIRONO.DormeRo.Client.Platform.Client;
using static BRIRONO.DormeRo.Client.Platform.Client.KioBrowserControl;
using static BRIRONO.DormeRo.Client.Platform.Client.KioJavaScript;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using System;
using System.Linq;
using System.Reflection;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioScriptingUrlACL;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
	[Serializable]
	class AddinJSMethod
	{
		public string Name { get; private set; }
		public AddinJSParameter[] Parameters { get; private set; }
		public Type ReturnType { get; private set; }
		public AclActions Security { get; private set; }

		public AddinJSMethod(MethodInfo meth)
		{
			Name = meth.Name;
			ReturnType = meth.ReturnType;

			var mseca = meth.GetCustomAttributes(typeof(MethodSecurityAttribute), false).FirstOrDefault() as MethodSecurityAttribute;
			// Without a MethodSecurityAttribute the method requires only Read, so CheckActions
			// passes whenever the caller's actions include Read.
			if (mseca == null)
				Security = AclActions.Read;
			else
				Security = mseca.ACLAction;

			var parama = meth.GetParameters();

			// One entry per reflected parameter in declaration order; CheckArgs requires the
			// JavaScript argument count to match exactly and pairs them by index.
			Parameters = new AddinJSParameter[parama.Length];
			for (int index = 0; index < parama.Length; index++)
			{
				Parameters[index] = new AddinJSParameter(parama[index]);
			}
		}

	}
}
