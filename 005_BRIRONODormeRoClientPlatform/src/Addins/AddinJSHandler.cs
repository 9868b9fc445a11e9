using BRIRONO.DormeRo.Client.Platform.Addins.JavaScript;
using BRIRONO.DormeRo.Client.Platform.Client;
using static BRIRONO.DormeRo.Client.Platform.Client.KioBrowserControl;
using static BRIRONO.DormeRo.Client.Platform.Client.KioJavaScript;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using Log = BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioScriptingUrlACL;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
	/// <summary>
	/// Handler of JavaScript functions that Addins expose to web sites.  This would normally live
	/// within the Addin's AppDomain, but because it's an ADO (proxy object) interacting with
	/// things in the KioBrowserControl namespace, it needs to be within the same AppDomain as 
	/// the JavaScriptHandlerCollection.  Hence, it lives in the client AppDomain, where it 
	/// forwards method calls to the *real* hander which sits in the Addin's AppDomain.
	/// </summary>
	class AddinJSHandler : KioMarshalByRefObject, IKioJsHandler
	{
		#region From KioMarshalByRefObject
		protected override LifetimeModes LifetimeMode
		{
			get { return LifetimeModes.Infinite; } //this object should exist as long as the client is running.
		}
		#endregion

		private AddinJSHandlerProxy _proxy; //real handler thats on the other side of the boundary 
		private string _name = null;
		private string[] _callbacks = null;
		/// <summary>
		/// Setting the proxy refreshes the cached name and callbacks from it, so they always match
		/// the current proxy; the getters below only refill them when they are still null.
		/// </summary>
		internal AddinJSHandlerProxy Proxy
		{
			get { return _proxy; }
			set 
			{ 
				_proxy = value;
				if (value == null)
				{
					_name = null;
					_callbacks = null;
				}
				else
				{
					_name = value.Name;
					_callbacks = value.Callbacks;
				}
			}
		}

		/// <summary>
		/// Friendly name users this javascript hander in the browser object model.  'KioWare.MediaRelay'
		/// </summary>
		public string Name
		{
			get
			{
				if (Proxy == null)
				{
					return null;
				}
				else
				{
					if (_name == null)
						_name = Proxy.Name;
					return _name;
				}
			}
		}

		/// <summary>
		///  Array of names of functions this hander provides.  These are all callabel from javascript as: <em><b>this.Name.ReturnedFromThisFunction</b></em> 
		/// </summary>
		public string[] Callbacks
		{
			get 
			{
				if (Proxy == null)
				{
					return null;
				}
				else
				{
					if (_callbacks == null)
						_callbacks = Proxy.Callbacks;
					return _callbacks;
				}
			}
		}


		/// <summary>
		/// This function may get called from the a browser frame.  This function:
		/// 
		/// <ol>
		/// <li>checks that the callback in question exists</li>
		/// <li>has the correct number of parameters</li>
		/// <li>that the parameters are of the correct type and convertable to the managed code parameter type</li>
		/// </ol>
		/// 
		/// ..all before forwarding the method call into the Addin's AppDomain.
		/// </summary>
		/// <param name="fr"> The frame from which the JS call was made.</param>
		/// <param name="url">URL associated with the browser frame</param>
		/// <param name="actions">ACL actions allowed for the url.</param>
		/// <param name="name">Name of method JS is trying to call.</param>
		/// <param name="args">Arguments JS called this method with.</param>
		/// <returns>The return values of the method called.</returns>
		public KioJsVal Handle(KioBrowserFrame fr, string url, BRIRONO.DormeRo.Client.Platform.Shared.KioScriptingUrlACL.AclActions actions, string name, KioJsVal[] args)
		{
			KioJsVal vRet = new KioJsVal();
			try
			{
				if (Proxy == null)
				{
					SetScriptError(ref vRet, "Handler proxy cannot be null.");
					return vRet;
				}

				AddinJSMethod meth = Proxy.GetMethodByName(name);

				if (meth == null)
				{
					SetScriptError(ref vRet, String.Format("Function named '{0}.{1}' is not defined.", Name, name));
					return vRet;
				}
				// Runs before argument checks, so a page without the required ACL actions learns
				// nothing about the expected parameters.
				if (!this.CheckActions(ref vRet, url, name, actions, meth.Security))
					return vRet;

				// Null means CheckArgs has already written the error into vRet; the method must
				// not be invoked in that case.
				object[] parama = CheckArgs(ref vRet, args, meth.Parameters);
				if (parama == null)
					return vRet; //args included an error

				object ret = null;
				// Exceptions thrown by the add-in method are caught here and reported to the page
				// with their message, without the full log entry the outer catch writes.
				try
				{
					ret = Proxy.Invoke(name, parama);
				}
				catch (Exception e)
				{
					SetScriptError(ref vRet, "Invocation failed: " + e.Message);
					return vRet;
				}
				// Void methods give an invalid value, so the script gets undefined rather than a
				// converted null.
				if (meth.ReturnType == typeof(void))
				{
					vRet.SetInvalid();
				}
				else
				{
					GenericJsHandler.ObjectToKioJsVal(ref vRet, ret, meth.ReturnType);
				}
				return vRet;
			}

			catch (Exception e)
			{
				// Name may be null if the proxy is cleared while the call is in progress, hence
				// the placeholder.
				Log.Err(string.Format("Unhandled error in AddinJSHandler.Handle for {0}.{1}:\r\n\r\n{2}", Name ?? "[NULL]", name, e.ToString()));
				SetScriptError(ref vRet, "Invocation failed: " + e.Message);
				return vRet;
			}
		}

		/// <summary>
		/// Return a nested array taht can be embedded into the KioWare JS object model.  For example, returns:
		/// 
		///    ['MediaRelay', 'get', 'getExt', 'set', 'extend']
		///    
		/// These arrays load javascript into the KioWare JS model.
		/// </summary>
		/// <returns>Callback array actuall KioJsVals beloning to the object's arry.</returns>
		public KioJsVal ToKioJsVal()
		{
			// One extra slot, because element 0 holds the handler name and the callback names
			// follow; for example, 4 callbacks give a 5-element array.
			int cArray = this.Callbacks.Length + 1;
			KioJsVal v = new KioJsVal();
			KioJsVal[] list = new KioJsVal[cArray];

			list[0] = new KioJsVal();
			list[0].Set(Name);

			for (int index = 1; index < cArray; index++)
			{
				list[index] = new KioJsVal();
				list[index].Set(this.Callbacks[index - 1]);
			}

			v.Set(ref list);

			return v;
		}

		/// <summary>
		/// Convenience function.  Creates a blank error and reports it back a browser script.
		/// </summary>
		/// <param name="v">KioJsVal to set as invalid</param>
		/// <param name="msg">Message placed in the KioScriptError object</param>
		private void SetScriptError(ref KioJsVal v, string msg)
		{
			// The error is a three-element array: a numeric marker, the "!KioScriptError!" tag,
			// then the message. Script side code is expected to recognise this shape, so keep the
			// order and values.
			KioJsVal[] vErr = new KioJsVal[3];
			vErr[0] = new KioJsVal();
			vErr[1] = new KioJsVal();
			vErr[2] = new KioJsVal();

			vErr[0].Set(36928576239414L);
			vErr[1].Set("!KioScriptError!");
			vErr[2].Set(msg);

			v.Set(ref vErr);
		}

		private bool CheckActions(ref KioJsVal vRet, string url,  string methodName, AclActions actions, AclActions allowedActions)
		{
			// Every action the method requires must be present in the granted actions; granting
			// only some of them fails.
			if ((actions & allowedActions) == allowedActions)
				return true; //everything's 'things are good'

			// If the block options for the scripting ACL allow it, the call goes ahead anyway even
			// though the actions did not match.
			if (!Client.KioBrowser.HandleBlockOptions(Globals.Settings.security.scriptingACL, url, "Call", Name + '.' + methodName))
				return true;

			SetScriptError(ref vRet, "Call denied by scripting ACL: " + Name + '.' + methodName);

			return false; //things are not good
		}

		/// <summary>
		/// Checks that the arguments passed in are the correct number and type in order to call this function.    
		/// </summary>
		/// <param name="args">arguments to check</param>
		/// <returns>Null if invalid args (vRet set with error);  Object to use as arguments to call function</returns>
		private object[] CheckArgs(ref KioJsVal vRet, KioJsVal[] args, AddinJSParameter[] parama)
		{
			// Argument counts must match exactly, even when trailing parameters have defaults; a
			// missing default argument has to be passed as an invalid value.
			if (args.Length != parama.Length)
			{
				SetScriptError(ref vRet, String.Format("'{0}' arguments provided and '{1}' expected.", args.Length, parama.Length));
				return null;
			}

			List<object> argss = new List<object>(parama.Length);

			for (int index = 0; index < args.Length; index++)
			{
				KioJsValType expected = parama[index].JSType.Value;
				KioJsValType got = args[index].type;

				// Reference types and Nullable<T> start as matching, which only matters for the
				// null string case below.
				bool bTypesMatch = parama[index].Nullable;  //if it's nullable, types can be null.  I.E. it doesn't matter what the type of the argument was.

				if (!args[index].IsCastableTo(expected))
				{
					// An invalid (undefined) argument is accepted only when the parameter has a
					// default value; the default is filled in further down.
					if (!(got == KioJsValType.Invalid && parama[index].HasDefaultValue))
					{
						if (bTypesMatch &&
							got == KioJsValType.String &&
							args[index].GetString() == null)
						{
							// pass, fine.  We don't really care what the string is since its a nullable string.
						}
						else
						{
							SetScriptError(ref vRet, "Invalid argument type or required parameter is null/undefined.");
							return null;
						}
					}
				}

				object convertedArg;
				if (!GenericJsHandler.KioJsValToObject(ref vRet,
													   args[index],
													   parama[index].ManagedType,
													   out convertedArg))
				{
					//something went wrong.  there is an error this vRet that we want to send back.
					return null;
				}

				//if convertedArg is an invalid type, then the conversion didn't work, so the argument will be the default value
				if (convertedArg != null &&
					convertedArg is KioJsValType &&
					(KioJsValType)convertedArg == KioJsValType.Invalid)
				{
					// An Invalid result from conversion stands for an omitted argument, so the
					// declared default value is used instead.
					convertedArg = parama[index].DefaultValue;
				}

				argss.Add(convertedArg);
			}
			return argss.ToArray();
		}



	}
}
