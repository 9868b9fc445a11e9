using BRIRONO.DormeRo.Client.Platform.Addins.JavaScript;
using BRIRONO.DormeRo.Client.Platform.Client;
using static BRIRONO.DormeRo.Client.Platform.Client.KioBrowserControl;
using static BRIRONO.DormeRo.Client.Platform.Client.KioJavaScript;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using Log = BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioScriptingUrlACL;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
	/// <summary>
	/// Seats in the client AppDomain.  Provides async client wrapper (from the IO perspective) 
	/// for dealing with JavaScriptObjects in the Addin's AppDomain.  
	/// </summary>
	class AddinJSHandlerProxy : KioMarshalByRefObject, IKioJsHandler
	{
		#region From KioMarshalByRefObject
		protected override LifetimeModes LifetimeMode
		{
			get { return LifetimeModes.Infinite; }
		} 
		#endregion

		//reference to the object on the other end of the MBR boundary that CEF shadow object links too
		internal AddinJSHandler Handler { get; set; }


		//reference to instance of hander in the Addin's AppDomain that we cross the MBR boundary with.
		private object Object { get; set; }
		private Type Type { get; set; }

		private MethodInfo _onBeforeCallMethod, _onAfterCallMethod;


		/// <summary>
		/// Generics.  Exposed methods.  Name -> based on JavaScriptAttribute.Name
		/// </summary>
		private Dictionary<string, MethodInfo> JSMethods { get; set; }

		/// <summary>
		/// Friendly name CEF object model will expose this hander as.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// All exported callabcks (generics)
		/// </summary>
		public string[] Callbacks { get; private set; }

		/// <summary>
		/// Construct with this being an unusable instance until Init is called (presumeably after deserializing this by MBR)
		/// </summary>
		public AddinJSHandlerProxy()
		{ }

		public AddinJSHandlerProxy(Type T, string name = null)
			: this(T, null, name)
		{ }

		public AddinJSHandlerProxy(object instance, string name = null)
			: this(null, instance, name)
		{ }

		private AddinJSHandlerProxy(Type T, object instance, string name = null)
		{
			Init(T, instance, name);
		}

		public void Init(Type T, string name = null)
		{
			Init(T, null, name);
		}

		public void Init(object instance, string name = null)
		{
			Init(null, instance, name);
		}

		private void Init(Type T, object instance, string name = null)
		{
			if (instance != null)
			{
				T = instance.GetType();
			}

			// An empty or null name falls back to the type name, so the handler is exposed under
			// its class name.
			Name = string.IsNullOrEmpty(name) ? T.Name : name;

			Object = instance;
			Type = T;

			// The second argument tells whether instance methods should be collected; without an
			// instance, only static methods can be called, since Object stays null.
			JSMethods = GenericJsHandler.GetMethodsFromType(T, instance != null, ref _onBeforeCallMethod, ref _onAfterCallMethod);
			// Callbacks comes from the same dictionary that GetMethodByName and Invoke read, so
			// the names exposed to script always line up with what can be invoked.
			Callbacks = GenericJsHandler.MethodsToCEFArray(JSMethods.Values);
		}


		#region DONT USE!
		//don't use!
		public KioJsVal Handle(KioBrowserFrame fr, string url, AclActions actions, string name, KioJsVal[] args)
		{
			throw new NotImplementedException("This should never be called.");
		}

		//don't use
		public KioJsVal ToKioJsVal()
		{
			throw new System.NotImplementedException("This should never be called.");
		} 
		#endregion


		#region USE INTERNALLY

		/// <summary>
		/// Returns null both for unknown names and for any error, which the caller reports as "not
		/// defined"; errors are also logged.
		/// </summary>
		internal AddinJSMethod GetMethodByName(string methName)
		{
			try
			{
				if (!JSMethods.ContainsKey(methName))
					return null;
				var meth = JSMethods[methName];
				// A serializable description is built so it can cross the AppDomain boundary by
				// value, without carrying the MethodInfo with it.
				var addinMeth = new AddinJSMethod(meth);
				return addinMeth;
			}
			catch (Exception e)
			{
				Log.Err(string.Format("Error in AddinJSHandlerProxy.GetMethodByName for {0}.{1}:\r\n\r\n{2}", Name, methName ?? "[NULL]", e.ToString()));
				return null;
			}
		}

		/// <summary>
		/// Assumes GetMethodByName has already confirmed the name; an unknown name throws
		/// KeyNotFoundException. Exceptions from the target arrive wrapped in
		/// TargetInvocationException.
		/// </summary>
		internal object Invoke(string methName, object[] parama)
		{
			var meth = JSMethods[methName];
			var ret = meth.Invoke(Object, parama);
			return ret;
		} 
		#endregion


	}
}
