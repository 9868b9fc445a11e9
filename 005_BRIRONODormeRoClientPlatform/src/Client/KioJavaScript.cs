/*
 * Exposes native kiosk features to page JavaScript by reflecting over a set of nested classes and
 * dispatching each call by handler name and method name. HandleJSCall finds the registered handler
 * whose Name matches. GenericJsHandler.Handle then looks the method up in a table built once by
 * reflection, checks the method's ACL actions, runs an optional OnBeforeCall hook, converts each
 * KioJsVal argument to the parameter's CLR type, invokes the method, converts the result back and
 * finally runs an optional OnAfterCall hook. Most failures reach the page as a three-element
 * script-error array rather than as an exception. Several exposed classes keep the current browser
 * and frame in fields that OnBeforeCall sets, so their methods rely on that hook running first
 * within the same call.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRIRONO.DormeRo.Client.Platform.Addins.JavaScript;
using BRIRONO.DormeRo.Client.Platform.Client.Devices;
using BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using DeviceSupport = BRIRONO.DormeRo.Client.Platform.Shared.DeviceSupport;
using BRIRONO.Shared.UtilityLib;
using Creditcall.ChipDna.ClientLib;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
    /// <summary>
    /// Holds the shared handler registry and the nested classes whose public members become
    /// callable from pages. Static field initializers run in textual order, and the frame handler
    /// must exist before the browser handler is built, so the order of the static fields below
    /// matters.
    /// </summary>
    internal static class KioJavaScript
    {
        /// <summary>
        /// Contract for every registered handler. Name is the key HandleJSCall matches against.
        /// Callbacks describes the callable methods. Handle receives the frame, the calling URL,
        /// the ACL actions granted to that URL, the method name and the raw arguments, and returns
        /// the value handed back to the page.
        /// </summary>
        internal interface IKioJsHandler
        {
            string Name { get; }
            /// <summary>
            /// For GenericJsHandler this is the flat pair list built by MethodsToCEFArray: each
            /// method name followed by its comma-joined parameter names, or null when the method
            /// has no parameters.
            /// </summary>
            string[] Callbacks { get; }
            KioJsVal Handle(KioBrowserFrame fr, string url, KioScriptingUrlACL.AclActions actions, string name, KioJsVal[] args);
            KioJsVal ToKioJsVal();
        }

        /// <summary>
        /// Shared base for handlers. It supplies the callback description, the disposal pattern and
        /// the helpers that write script errors into the return value. Subclasses only need Name,
        /// Callbacks and an override of Handle.
        /// </summary>
        internal abstract class KioJsHandler : IKioJsHandler, IDisposable
        {
            public abstract string Name { get; }
            public abstract string[] Callbacks { get; }
            /// <summary>
            /// Packs the handler into one array whose first slot is the handler name and whose
            /// remaining slots are the callback entries in order.
            /// </summary>
            public KioJsVal ToKioJsVal()
            {
                // One extra slot for the name. With Callbacks = ["GoHome", null, "LoadUrl", "u"]
                // the size is 5 and the array is ["KioFrame", "GoHome", null, "LoadUrl", "u"].
                int cbSize = 1 + Callbacks.Length;

                KioJsVal retVal = new KioJsVal();
                KioJsVal[] arr = new KioJsVal[cbSize];
                arr[0] = new KioJsVal();
                arr[0].Set(Name);
                for (int i = 1; i < cbSize; i++)
                {
                    arr[i] = new KioJsVal();
                    arr[i].Set(Callbacks[i - 1]);
                }
                retVal.Set(ref arr);

                return retVal;
            }
            /// <summary>
            /// The finalizer passes false so that overrides know they run from the finalizer rather
            /// than from an explicit Dispose call.
            /// </summary>
            ~KioJsHandler()
            {
                Dispose(false);
            }
            public void Dispose()
            {
                Dispose(true);
                // After an explicit Dispose the finalizer is suppressed, so Dispose(bool) is not
                // run a second time by the garbage collector.
                GC.SuppressFinalize(this);
            }
            /// <summary>
            /// Empty in the base. GenericJsHandler overrides it to dispose the object it wraps.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
            }
            /// <summary>
            /// Subclasses are expected to override this. If one does not, the
            /// NotImplementedException propagates to HandleJSCall, which logs it and returns an
            /// empty KioJsVal.
            /// </summary>
            public virtual KioJsVal Handle(KioBrowserFrame fr, string url, KioScriptingUrlACL.AclActions actions, string name, KioJsVal[] args)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Replaces v with a three-element array: a fixed 64-bit number, the fixed tag string
            /// "!KioScriptError!" and the message. This is how failures are handed back to the page
            /// instead of exceptions.
            /// </summary>
            protected static void SetScriptError(ref KioJsVal v, string msg)
            {
                KioJsVal[] arr = new KioJsVal[3];
                arr[0] = new KioJsVal();
                arr[1] = new KioJsVal();
                arr[2] = new KioJsVal();
                arr[0].Set(36928576239414L);
                arr[1].Set("!KioScriptError!");
                arr[2].Set(msg);
                v.Set(ref arr);
            }
            /// <summary>
            /// Exact positional type check. The counts must match and every argument's type must
            /// equal the expected KioJsValType with no widening, so an Int argument fails where
            /// Double is expected. On failure it writes "Invalid args" into vRet and returns false.
            /// </summary>
            protected bool CheckArgs(ref KioJsVal vRet, KioJsVal[] args, KioJsValType[] argTypes)
            {
                if (args.Length == argTypes.Length)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (args[i].type != argTypes[i])
                        {
                            goto Invalid;
                        }
                    }
                    return true;
                }
                // Reached both when the argument count differs and when any single type
                // mismatches, so both cases produce the same error text.
                Invalid:
                SetScriptError(ref vRet, "Invalid args");
                return false;
            }

            /// <summary>
            /// Returns true when the call may proceed, otherwise writes a denial error naming
            /// Handler.method into vRet.
            /// </summary>
            protected bool CheckActions(ref KioJsVal vRet, string url, string methodName, KioScriptingUrlACL.AclActions actions, KioScriptingUrlACL.AclActions allowedActions)
            {
                // The first test passes only when every required bit is present. For example,
                // granted Call|Read|Execute against required Call|Read passes, while granted Read
                // alone does not. When a bit is missing, the decision goes to
                // KioBrowser.HandleBlockOptions with the scripting ACL, and a false result from it
                // still lets the call proceed.
                if ((actions & allowedActions) == allowedActions ||
                    !Client.KioBrowser.HandleBlockOptions(Globals.Settings.security.scriptingACL, url, "Call", Name + "." + methodName))
                {
                    return true;
                }
                SetScriptError(ref vRet, "Call denied by scripting ACL: " + Name + "." + methodName);
                return false;
            }
        }

        /// <summary>
        /// Handler that exposes the public methods of one CLR type, or of one object, through
        /// reflection. Methods are collected once in the constructor. Each call is then checked
        /// against the method's ACL actions, has its arguments converted to CLR types, is invoked,
        /// and has its return value converted back to a KioJsVal.
        /// </summary>
        internal sealed class GenericJsHandler : KioJsHandler
        {
#region MethodSkippedException
            /// <summary>
            /// Thrown only inside GetMethodsFromType to reject one method with a reason. It is
            /// caught in the same loop and logged as a warning, so a rejected method simply does
            /// not appear in the table.
            /// </summary>
            private class MethodSkippedException : Exception
            {
                public MethodSkippedException(string reason)
                    : base(reason)
                {
                }
            }
#endregion
            /// <summary>
            /// Callable methods keyed by exact, case-sensitive name. Overloads cannot be
            /// represented, which is why GetMethodsFromType rejects a second method with the same
            /// name.
            /// </summary>
            private Dictionary<string, System.Reflection.MethodInfo> JSMethods;
            /// <summary>
            /// OnBeforeCall and OnAfterCall are found by name during reflection and kept apart from
            /// the callable methods, so pages cannot call them directly.
            /// </summary>
            private System.Reflection.MethodInfo _onBeforeCallMethod;
            private System.Reflection.MethodInfo _onAfterCallMethod;
            private string _name;
            private string[] _callbacks;

            /// <summary>
            /// The instance the methods are invoked on. It stays null for static classes, in which
            /// case MethodInfo.Invoke calls the static methods.
            /// </summary>
            public object Object { get; private set; }
            public Type Type { get; private set; }
            public override string Name { get { return _name; } }
            public override string[] Callbacks { get { return _callbacks; } }

            /// <summary>
            /// Uses the type's simple name as the handler name, for example "KioUtils" for the
            /// nested KioUtils class.
            /// </summary>
            public GenericJsHandler(Type T)
                : this(T, T.Name)
            {
            }
            public GenericJsHandler(Type T, string name)
                : this(T, null, name)
            {
            }
            /// <summary>
            /// When an instance is given, its runtime type replaces T, and only instance methods
            /// are collected. Otherwise only static methods of T are collected. An empty or null
            /// name falls back to the type name.
            /// </summary>
            public GenericJsHandler(Type T, object instance, string name)
            {
                if (instance != null)
                {
                    T = instance.GetType();
                }

                _name = string.IsNullOrEmpty(name) ? T.Name : name;
                Object = instance;
                Type = T;

                // The second argument switches between instance and static binding; the hook
                // references are filled in by the same reflection pass.
                JSMethods = GetMethodsFromType(T, instance != null, ref _onBeforeCallMethod, ref _onAfterCallMethod);
                // Methods are collected with DeclaredOnly, so the browser handler would not see
                // the members KioBrowser inherits from KioFrame. They are copied from the frame
                // handler instead, which is why _kioFrameJsHandler must already be initialized.
                // Dictionary.Add throws if a name appears in both tables.
                if (name == typeof(KioBrowser).Name)
                {
                    foreach (KeyValuePair<string, System.Reflection.MethodInfo> kvp in _kioFrameJsHandler.JSMethods)
                    {
                        JSMethods.Add(kvp.Key, kvp.Value);
                    }
                }

                // Computed once here, so methods added to JSMethods later would not appear in the
                // callback list.
                _callbacks = MethodsToCEFArray(JSMethods.Values);
            }
            ~GenericJsHandler()
            {
                Dispose(false);
            }
            /// <summary>
            /// Disposes the wrapped instance when it implements IDisposable and drops the
            /// reference. The static handlers wrap KioFrame and KioBrowser objects, so this
            /// disposes those as well.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                var inst = Object as IDisposable;
                if (inst != null)
                {
                    inst.Dispose();
                }
                Object = null;
                base.Dispose(disposing);
            }

            /// <summary>
            /// Static-method variant, used for classes exposed without an instance.
            /// </summary>
            internal static Dictionary<string, System.Reflection.MethodInfo> GetMethodsFromType(Type T, ref System.Reflection.MethodInfo onBefCallMeth, ref System.Reflection.MethodInfo onAfterCallMeth)
            {
                return GetMethodsFromType(T, false, ref onBefCallMeth, ref onAfterCallMeth);
            }
            /// <summary>
            /// Instance-method variant. The type is taken from the object, so a derived object
            /// exposes the methods declared on its own runtime type.
            /// </summary>
            internal static Dictionary<string, System.Reflection.MethodInfo> GetMethodsFromObject(object instance, ref System.Reflection.MethodInfo onBefCallMeth, ref System.Reflection.MethodInfo onAfterCallMeth)
            {
                return GetMethodsFromType(instance.GetType(), true, ref onBefCallMeth, ref onAfterCallMeth);
            }
            /// <summary>
            /// Builds the name-to-method table and reports the optional hooks through the ref
            /// parameters. Each candidate method is validated for its return type and every
            /// parameter type. A method that fails validation is logged and left out, so one bad
            /// method never stops the others from loading.
            /// </summary>
            internal static Dictionary<string, System.Reflection.MethodInfo> GetMethodsFromType(Type T, bool nonstatic, ref System.Reflection.MethodInfo onBefCallMeth, ref System.Reflection.MethodInfo onAfterCallMeth)
            {
                // DeclaredOnly excludes inherited members, including those of System.Object such
                // as ToString and GetHashCode, so they are never exposed.
                System.Reflection.BindingFlags bFlags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly;
                if (nonstatic)
                {
                    bFlags |= System.Reflection.BindingFlags.Instance;
                }
                else
                {
                    bFlags |= System.Reflection.BindingFlags.Static;
                }

                Dictionary<string, System.Reflection.MethodInfo> retVal = new Dictionary<string, System.Reflection.MethodInfo>();
                // IsSpecialName filters out compiler-generated members such as property accessors
                // and operator methods, leaving only ordinary methods.
                IEnumerable<System.Reflection.MethodInfo> mList = T.GetMethods(bFlags).Where(m => !m.IsSpecialName);
                foreach (System.Reflection.MethodInfo m in mList)
                {
                    try
                    {
                        // The first method returned under a name wins, and later ones with the
                        // same name are skipped with a warning. The order in which reflection
                        // returns overloads decides which one is exposed.
                        if (retVal.ContainsKey(m.Name))
                        {
                            throw new MethodSkippedException("Method already defined.  Overloading is not supported.");
                        }
                        if (m.GetCustomAttributes(typeof(MethodIgnoreAttribute), false).Length > 0)
                        {
                            // if tagged with MethodIgnoreAttribute go to the next MethodInfo
                            continue;
                        }
                        // The return type is checked before the hook names, so OnBeforeCall and
                        // OnAfterCall must also return a supported type (bool and void both
                        // qualify) to be registered as hooks.
                        KioJsValType? retType = TypeToKioJsValType(m.ReturnType);
                        if (retType == null)
                        {
                            throw new MethodSkippedException(String.Format("Type '{0}' is not a supported return type.", m.ReturnType.FullName));
                        }
                        // Hooks are captured and skipped with continue, so they never reach
                        // JSMethods and their parameters are not validated against the supported
                        // types.
                        if (m.Name == "OnBeforeCall")
                        {
                            onBefCallMeth = m;
                            continue;
                        }
                        else if (m.Name == "OnAfterCall")
                        {
                            onAfterCallMeth = m;
                            continue;
                        }
                        // Each parameter must be by-value, non-params and of a type
                        // TypeToKioJsValType can map. The first failing parameter rejects the
                        // whole method.
                        System.Reflection.ParameterInfo[] mParams = m.GetParameters();
                        foreach (System.Reflection.ParameterInfo mParam in mParams)
                        {
                            if (mParam.IsOut)
                            {
                                throw new MethodSkippedException("'Out' parameters are not supported.");
                            }
                            if (mParam.GetCustomAttributes(typeof(ParamArrayAttribute), false).Length > 0)
                            {
                                throw new MethodSkippedException("'Params' parameters are not supported.");
                            }
                            if (mParam.ParameterType == null)
                            {
                                throw new MethodSkippedException(String.Format("Parameter type is null for parameter '{0}'.", mParam.Name));
                            }
                            if (mParam.ParameterType.IsByRef)
                            {
                                throw new MethodSkippedException("'Ref' parameters are not supported.");
                            }
                            KioJsValType? paraType = TypeToKioJsValType(mParam.ParameterType);
                            if (paraType == null)
                            {
                                throw new MethodSkippedException(String.Format("Type '{0}' is not a supported parameter type.", mParam.ParameterType.FullName));
                            }
                        }

                        // Only methods that passed every check reach here. Later code, such as the
                        // .Value read in CheckArgs, relies on every parameter type having a
                        // mapping.
                        retVal.Add(m.Name, m);
                    }
                    catch (MethodSkippedException ex)
                    {
                        // MethodSkippedException means the method is deliberately unsupported, so
                        // it is logged at warning level. Any other exception from reflection is
                        // logged as an error below; in both cases the loop carries on with the
                        // next method.
                        Log.Warn(String.Format("JavaScript interface method {0} skipped: {1}", m.ToString(), ex.Message));
                    }
                    catch (Exception ex)
                    {
                        Log.Err(String.Format("JavaScript interface method {0} failed to load: {1}", m.ToString(), ex.Message));
                    }
                }
                return retVal;
            }
            /// <summary>
            /// Flattens the methods into name and parameter-list pairs. For example, LoadUrl(string
            /// u) and GoHome() become ["LoadUrl", "u", "GoHome", null]. The order follows the
            /// dictionary's enumeration of the collection passed in.
            /// </summary>
            internal static string[] MethodsToCEFArray(ICollection<System.Reflection.MethodInfo> methods)
            {
                // Two entries per method, so the capacity is twice the method count.
                List<string> retVal = new List<string>(methods.Count * 2);
                foreach (System.Reflection.MethodInfo m in methods)
                {
                    System.Reflection.ParameterInfo[] para = m.GetParameters();
                    List<string> paraList = new List<string>(para.Length);
                    foreach (System.Reflection.ParameterInfo p in para)
                    {
                        paraList.Add(p.Name);
                    }
                    retVal.Add(m.Name);
                    // A parameterless method gets null rather than an empty string in its second
                    // slot.
                    retVal.Add(paraList.Count == 0 ? null : String.Join(",", paraList));
                }
                return retVal.ToArray();
            }
            /// <summary>
            /// Maps a CLR type to the KioJsValType used on the wire, or returns null when the type
            /// cannot cross the bridge. Both argument validation and return-type validation depend
            /// on this mapping.
            /// </summary>
            internal static KioJsValType? TypeToKioJsValType(Type t)
            {
                if (t == null)
                {
                    return null;
                }
                // Nullable wrappers and enums are reduced to their underlying type first. For
                // example, int? and an int-backed enum both map to Int, and Guid? maps to String.
                t = Nullable.GetUnderlyingType(t) ?? t;
                if (t.IsEnum)
                {
                    t = t.GetEnumUnderlyingType();
                }
                if (t == typeof(double))
                {
                    return KioJsValType.Double;
                }
                else if (t == typeof(double[]))
                {
                    return KioJsValType.DoubleArray;
                }
                else if (t == typeof(int) || t == typeof(bool))
                {
                    return KioJsValType.Int;
                }
                else if (t == typeof(int[]))
                {
                    return KioJsValType.IntArray;
                }
                else if (t == typeof(long))
                {
                    return KioJsValType.Int64;
                }
                else if (t == typeof(IntPtr))
                {
                    return KioJsValType.Int64;
                }
                else if (t == typeof(long[]))
                {
                    return KioJsValType.Int64Array;
                }
                else if (t == typeof(string) || t == typeof(Guid))
                {
                    return KioJsValType.String;
                }
                else if (t == typeof(string[]))
                {
                    return KioJsValType.StringArray;
                }
                else if (t == typeof(object[]))
                {
                    return KioJsValType.KioJsValArray;
                }
                else if (t == typeof(void))
                {
                    return KioJsValType.Invalid;
                }
                return null;
            }

            /// <summary>
            /// Converts one incoming argument to the CLR parameter type. It returns false with a
            /// script error in vRet when conversion fails. An undefined argument comes back as the
            /// boxed KioJsValType.Invalid sentinel, which CheckArgs swaps for the parameter's
            /// default value.
            /// </summary>
            internal static bool KioJsValToObject(ref KioJsVal vRet, KioJsVal arg, Type valType, out object val)
            {
                try
                {
                    Type retNullableType = Nullable.GetUnderlyingType(valType);
                    // Reference types and Nullable<T> may receive null; plain value types may not.
                    // The enum unwrap below means an enum parameter receives its underlying
                    // integer value.
                    bool isNullable = retNullableType != null || !valType.IsValueType;
                    if (retNullableType == null)
                    {
                        retNullableType = valType;
                    }
                    if (retNullableType.IsEnum)
                    {
                        retNullableType = retNullableType.GetEnumUnderlyingType();
                    }

                    // Undefined is checked first and yields the sentinel. JavaScript null is
                    // recognised next as a String-typed value whose string is null, but only for
                    // nullable targets; for a plain int that case falls through and fails as a
                    // type mismatch.
                    if (arg.type == KioJsValType.Invalid)
                    {
                        // undefined
                        val = KioJsValType.Invalid;
                    }
                    else if (isNullable && arg.type == KioJsValType.String && arg.GetString() == null)
                    {
                        // null
                        val = null;
                    }

                    else if (retNullableType == typeof(double) && (arg.type == KioJsValType.Double || arg.type == KioJsValType.Int64 || arg.type == KioJsValType.Int))
                    {
                        // Double targets also accept Int and Int64 values, so an Int of 3 arrives
                        // as 3.0.
                        val = arg.GetDouble();
                    }
                    else if (retNullableType == typeof(double[]) && (arg.type == KioJsValType.DoubleArray || arg.type == KioJsValType.Int64Array || arg.type == KioJsValType.IntArray))
                    {
                        // Array targets widen in the same way: IntArray or Int64Array data is read
                        // as double[].
                        val = arg.GetDoubleArray();
                    }
                    else if (retNullableType == typeof(int) && arg.type == KioJsValType.Int)
                    {
                        val = arg.GetInt();
                    }
                    else if (retNullableType == typeof(bool) && arg.type == KioJsValType.Int)
                    {
                        // Any nonzero Int becomes true. For example, 2 gives true and 0 gives
                        // false.
                        val = arg.GetInt() == 0 ? false : true;
                    }
                    else if (retNullableType == typeof(int[]) && arg.type == KioJsValType.IntArray)
                    {
                        val = arg.GetIntArray();
                    }
                    else if (retNullableType == typeof(long) && (arg.type == KioJsValType.Int64 || arg.type == KioJsValType.Int))
                    {
                        // long and IntPtr targets accept either integer width, so a small handle
                        // sent as Int still converts.
                        val = arg.GetInt64();
                    }
                    else if (retNullableType == typeof(IntPtr) && (arg.type == KioJsValType.Int64 || arg.type == KioJsValType.Int))
                    {
                        val = new IntPtr(arg.GetInt64());
                    }
                    else if (retNullableType == typeof(long[]) && (arg.type == KioJsValType.Int64Array || arg.type == KioJsValType.IntArray))
                    {
                        val = arg.GetInt64Array();
                    }
                    else if (retNullableType == typeof(string) && arg.type == KioJsValType.String)
                    {
                        val = arg.GetString();
                    }
                    else if (retNullableType == typeof(Guid) && arg.type == KioJsValType.String)
                    {
                        // A malformed GUID string makes Guid.Parse throw. The catch below turns
                        // that into a "Failed type conversion" script error.
                        val = Guid.Parse(arg.GetString());
                    }
                    else if (retNullableType == typeof(string[]) && arg.type == KioJsValType.StringArray)
                    {
                        val = arg.GetStringArray_UnsetSelf();
                    }
                    else if (retNullableType == typeof(object[]) && arg.type == KioJsValType.KioJsValArray)
                    {
                        val = arg.GetKioJsValArray_UnsetSelf();
                    }
                    else
                    {
                        // Every unmatched pair of argument type and target type ends here, for
                        // example an Int passed where a string is expected. The message names both
                        // types.
                        throw new Exception(string.Format("Argument type '{0}' does not match underlying type '{1}'.", arg.type.ToString(), retNullableType.FullName));
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown; callers see false and the error already
                    // placed in vRet.
                    SetScriptError(ref vRet, "Failed type conversion: " + ex.Message);
                    val = null;
                    return false;
                }
            }
            /// <summary>
            /// Converts a CLR return value into vRet using the declared type, not the runtime type,
            /// except for object[] elements, which are converted one by one by their runtime type.
            /// It returns false with an error in vRet when the value cannot be represented.
            /// </summary>
            internal static bool ObjectToKioJsVal(ref KioJsVal vRet, object arg, Type argType)
            {
                try
                {
                    Type retNullableType = Nullable.GetUnderlyingType(argType);
                    bool isNullable = retNullableType != null || !argType.IsValueType;
                    if (retNullableType == null)
                    {
                        retNullableType = argType;
                    }
                    if (retNullableType.IsEnum)
                    {
                        retNullableType = retNullableType.GetEnumUnderlyingType();
                    }

                    // A null value for a nullable declared type becomes JavaScript null. This is
                    // how a Guid? of null from CreateAppLog reaches the page.
                    if (isNullable && arg == null)
                    {
                        vRet.SetNull();
                    }
                    else if (retNullableType == typeof(double))
                    {
                        vRet.Set((double)arg);
                    }
                    else if (retNullableType == typeof(double[]))
                    {
                        vRet.Set((double[])arg);
                    }
                    else if (retNullableType == typeof(int))
                    {
                        vRet.Set((int)arg);
                    }
                    else if (retNullableType == typeof(bool))
                    {
                        // bool is written as 1 or 0, the inverse of the nonzero test used for
                        // incoming arguments.
                        vRet.Set((bool)arg ? 1 : 0);
                    }
                    else if (retNullableType == typeof(int[]))
                    {
                        vRet.Set((int[])arg);
                    }
                    else if (retNullableType == typeof(long))
                    {
                        vRet.Set((long)arg);
                    }
                    else if (retNullableType == typeof(IntPtr))
                    {
                        // The handle is widened to 64 bits so that it fits the Int64 slot chosen
                        // by TypeToKioJsValType.
                        vRet.Set(((IntPtr)arg).ToInt64());
                    }
                    else if (retNullableType == typeof(long[]))
                    {
                        vRet.Set((long[])arg);
                    }
                    else if (retNullableType == typeof(string))
                    {
                        vRet.Set((string)arg);
                    }
                    else if (retNullableType == typeof(Guid))
                    {
                        // Guid.ToString() uses the default hyphenated 36-character form.
                        vRet.Set(((Guid)arg).ToString());
                    }
                    else if (retNullableType == typeof(string[]))
                    {
                        vRet.Set((string[])arg);
                    }
                    else if (retNullableType == typeof(object[]))
                    {
                        // Converts each element recursively into a nested KioJsVal array, so an
                        // object[] may mix strings, numbers and further object[] values.
                        object[] jargs = arg as object[];
                        KioJsVal[] cjargs = new KioJsVal[jargs.Length];
                        for (int i = 0; i < jargs.Length; i++)
                        {
                            cjargs[i] = new KioJsVal();
                            // Null elements become JavaScript null directly, because a null
                            // element has no runtime type to pass to the recursive call.
                            if (jargs[i] == null)
                            {
                                cjargs[i].SetNull();
                            }
                            else if (!ObjectToKioJsVal(ref cjargs[i], jargs[i], jargs[i].GetType()))
                            {
                                // A failing recursive call leaves a script-error array in its
                                // slot. That array's contents replace the whole result, so the
                                // page receives the error instead of a partly converted array. Any
                                // other failure shape is reported as an unknown failure.
                                if (cjargs[i].type != KioJsValType.KioJsValArray)
                                {
                                    throw new Exception("Unknown failure.");
                                }
                                cjargs = cjargs[i].GetKioJsValArray_UnsetSelf(); // kind of weird & inefficient, but will damn work
                                vRet.Set(ref cjargs);
                                return false;
                            }
                        }
                        vRet.Set(ref cjargs);
                    }
                    else
                    {
                        // Types outside the mapping table throw here and are reported through the
                        // catch as a conversion error.
                        throw new Exception("Unsupported type.");
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    SetScriptError(ref vRet, "Failed to convert value for JavaScript: " + ex.Message);
                    return false;
                }
            }

            /// <summary>
            /// Runs one page call in a fixed order: method lookup, ACL check, OnBeforeCall,
            /// argument conversion, invoke, result conversion and OnAfterCall. Every outcome is
            /// written into the returned KioJsVal. Exceptions thrown by the target method are
            /// caught and reported, not propagated.
            /// </summary>
            public override KioJsVal Handle(KioBrowserFrame fr, string url, KioScriptingUrlACL.AclActions actions, string name, KioJsVal[] args)
            {
                KioJsVal vRet = new KioJsVal();
                // An unknown name returns before any hook runs, so OnAfterCall is not invoked for
                // it.
                if (!JSMethods.ContainsKey(name))
                {
                    SetScriptError(ref vRet, String.Format("Function named '{0}.{1}' is not defined.", Name, name));
                    return vRet;
                }
                System.Reflection.MethodInfo mInfo = JSMethods[name];

                // Check ACL
                KioScriptingUrlACL.AclActions reqAclActions;
                // A MethodSecurityAttribute on the method supplies the required actions. Without
                // one, the method needs both Call and Read, which is how the hooks and GetRev are
                // treated.
                MethodSecurityAttribute msa = mInfo.GetCustomAttributes(typeof(MethodSecurityAttribute), false).FirstOrDefault() as MethodSecurityAttribute;
                if (msa == null)
                {
                    reqAclActions = KioScriptingUrlACL.AclActions.Call | KioScriptingUrlACL.AclActions.Read;
                }
                else
                {
                    reqAclActions = msa.ACLAction;
                }
                // A denied call also returns before the hooks, leaving the shared per-call state
                // of KioUtils and KioApp_JS untouched.
                if (!CheckActions(ref vRet, url, name, actions, reqAclActions))
                {
                    return vRet;
                }

                // The hook receives the frame, URL, method name and granted actions in that order,
                // matching the OnBeforeCall signatures below. A false result skips the invoke but
                // still runs OnAfterCall.
                if (_onBeforeCallMethod != null)
                {
                    object[] onBefCallArgs = new object[] { fr, url, name, actions };
                    if (!(bool)(_onBeforeCallMethod.Invoke(this.Object, onBefCallArgs)))
                    {
                        SetScriptError(ref vRet, "Call failed: " + Name + '.' + name + ".  There may not be an active browser");
                        goto PostInvokeProcessing;
                    }
                }

                // Arguments are converted only after OnBeforeCall, so conversion errors are also
                // followed by OnAfterCall.
                System.Reflection.ParameterInfo[] paraInfo = mInfo.GetParameters();
                object[] cargs;
                if ((cargs = CheckArgs(ref vRet, args, paraInfo)) == null)
                {
                    SetScriptError(ref vRet, "Invalid parameters for: " + Name + '.' + name);
                    goto PostInvokeProcessing;
                }

                // ret stays null for void methods and is ignored for them below.
                object ret = null;
                try
                {
                    ret = mInfo.Invoke(this.Object, cargs);
                }
                catch (Exception ex)
                {
                    // Reflection wraps exceptions from the target method in
                    // TargetInvocationException. Unwrapping it gives the page the method's own
                    // message, for example the SecurityException text raised by ensureSecurity.
                    if (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
                    {
                        ex = ex.InnerException;
                    }
                    SetScriptError(ref vRet, "Invocation failed: " + ex.Message);
                    goto PostInvokeProcessing;
                }

                // void methods return undefined to the page.
                if (mInfo.ReturnType == typeof(void))
                {
                    vRet.SetInvalid();
                }
                else
                {
                    // The conversion result is not checked, because on failure ObjectToKioJsVal
                    // has already written its error into vRet.
                    ObjectToKioJsVal(ref vRet, ret, mInfo.ReturnType);
                }

                // Reached on every path after the ACL check: success, hook refusal, bad arguments
                // and invocation failure. That keeps OnAfterCall paired with OnBeforeCall so the
                // static per-call fields are cleared.
                PostInvokeProcessing:
                if (_onAfterCallMethod != null)
                {
                    // not checking the return value...
                    try
                    {
                        // Passing null as the argument array matches the parameterless
                        // OnAfterCall. Its exceptions are swallowed so they cannot replace the
                        // result already in vRet.
                        _onAfterCallMethod.Invoke(this.Object, null);
                    }
                    catch (Exception)
                    {
                    }
                }

                return vRet;
            }
            /// <summary>
            /// Validates and converts the incoming arguments to an object array for
            /// MethodInfo.Invoke, or returns null with an error in vRet. The page must send exactly
            /// as many values as the method has parameters; trailing optional parameters are filled
            /// only from explicit undefined values.
            /// </summary>
            private object[] CheckArgs(ref KioJsVal vRet, KioJsVal[] args, System.Reflection.ParameterInfo[] parama)
            {
                if (args.Length != parama.Length)
                {
                    SetScriptError(ref vRet, string.Format("'{0}' arguments provided and '{1}' expected.", args.Length, parama.Length));
                    return null;
                }
                List<object> cargs = new List<object>(parama.Length);
                for (int i = 0; i < args.Length; i++)
                {
                    KioJsVal arg = args[i];
                    // .Value cannot fail here, because GetMethodsFromType only accepted methods
                    // whose every parameter type maps to a KioJsValType.
                    KioJsValType exType = TypeToKioJsValType(parama[i].ParameterType).Value;
                    KioJsValType argType = arg.type;
                    bool isNullableParam = Nullable.GetUnderlyingType(parama[i].ParameterType) != null || !parama[i].ParameterType.IsValueType;
                    // An argument that is not castable is still accepted in two cases: undefined
                    // sent for a parameter that has a default, or JavaScript null (a String with a
                    // null value) sent for a nullable parameter. Everything else fails at this
                    // point before any conversion is attempted.
                    if (!arg.IsCastableTo(exType))
                    {
                        if (arg.type != KioJsValType.Invalid || !parama[i].HasDefaultValue)
                        {
                            if (!isNullableParam || argType != KioJsValType.String || args[i].GetString() != null)
                            {
                                SetScriptError(ref vRet, "Invalid argument type or required parameter is null/undefined.");
                                return null;
                            }
                        }
                    }

                    object cval;
                    // Errors from the conversion are already in vRet, so the method only needs to
                    // stop and return null.
                    if (!KioJsValToObject(ref vRet, args[i], parama[i].ParameterType, out cval))
                    {
                        return null;
                    }
                    // The undefined sentinel is replaced by the declared default. For example,
                    // InjectJavaScript("x", undefined) passes null for contextUrl.
                    if ((cval != null) && (cval is KioJsValType) && ((KioJsValType)cval == KioJsValType.Invalid))
                    {
                        cval = parama[i].DefaultValue;
                    }

                    cargs.Add(cval);
                }

                return cargs.ToArray();
            }
        }

        /// <summary>
        /// Base for the exposed instance classes. OnBeforeCall stores the calling frame and its
        /// browser in instance fields that the exposed methods read. Nothing clears the fields
        /// after a call, so they keep the last caller until the next call or disposal.
        /// </summary>
        internal class KioJsDefBase : IDisposable
        {
            /// <summary>
            /// Set by OnBeforeCall on each call. KioBrowser.OnBeforeCall may replace it with the
            /// active browser of the parent window.
            /// </summary>
            internal Client.KioBrowser _br;
            internal KioBrowserFrame _fr;

            internal KioJsDefBase()
            {
            }
            ~KioJsDefBase()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            /// <summary>
            /// Disposes and clears the frame and browser captured by the last call. Because the
            /// fields are nulled, a second Dispose finds nothing left to release.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (_fr != null)
                {
                    _fr.Dispose();
                    _fr = null;
                }
                if (_br != null)
                {
                    _br.Dispose();
                    _br = null;
                }
            }

            /// <summary>
            /// Records the caller for the methods that follow and always allows the call.
            /// </summary>
            public virtual bool OnBeforeCall(KioBrowserFrame fr, string url, string name, KioScriptingUrlACL.AclActions aclLevels)
            {
                _fr = fr;
                _br = fr.Browser;
                return true;
            }
        }

        /// <summary>
        /// The single shared instances behind the "KioFrame" and "KioBrowser" handlers. Because
        /// they are static and shared, every page calling these handlers uses the same objects and
        /// the same captured _br and _fr.
        /// </summary>
        private static KioFrame _kioFrameDef = new KioFrame();
        private static KioBrowser _kioBrowserDef = new KioBrowser();

        /// <summary>
        /// Passing null for the type together with an instance makes the handler take the runtime
        /// type and bind instance methods. The frame handler is declared first because the browser
        /// handler's constructor copies its method table.
        /// </summary>
        private static GenericJsHandler _kioFrameJsHandler = new GenericJsHandler(null, _kioFrameDef, typeof(KioFrame).Name);
        private static GenericJsHandler _kioBrowserJsHandler = new GenericJsHandler(null, _kioBrowserDef, typeof(KioBrowser).Name);

        /// <summary>
        /// Initial registry. Names come from the type names except KioApp_JS, which is exposed as
        /// "KioApp". Registration order decides which handler HandleJSCall finds first, and all
        /// names here are distinct.
        /// </summary>
        private static List<IKioJsHandler> _handlers = new List<IKioJsHandler>
        {
            new GenericJsHandler(typeof(KioApp_JS), "KioApp"),
            _kioBrowserJsHandler,
            _kioFrameJsHandler,
            new GenericJsHandler(typeof(KioUtils)),
            new GenericJsHandler(typeof(KioDevice)),
            new GenericJsHandler(typeof(KioChipDNA)),
            new GenericJsHandler(typeof(KioSankyoSHT610)),
            new GenericJsHandler(typeof(KioFileIO)),
            new GenericJsHandler(typeof(KioVidyo)),
            new GenericJsHandler(typeof(KioBrironoCF)),
            new GenericJsHandler(typeof(KioImagingDevice)),
        };

        /// <summary>
        /// The getter is synchronized, so on this static member it takes the same type-wide lock as
        /// RegisterHandler.
        /// </summary>
        internal static IReadOnlyList<IKioJsHandler> Handlers
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _handlers;
            }
        }

        /// <summary>
        /// Releases the static frame and browser objects and their handlers.
        /// GenericJsHandler.Dispose disposes the wrapped object again, but by then KioJsDefBase has
        /// already nulled _fr and _br, so the second pass does nothing.
        /// </summary>
        internal static void OnExited()
        {
            _kioFrameDef.Dispose();
            _kioBrowserDef.Dispose();
            _kioFrameDef = null;
            _kioBrowserDef = null;

            _kioFrameJsHandler.Dispose();
            _kioBrowserJsHandler.Dispose();
            _kioBrowserJsHandler = null;
            _kioFrameJsHandler = null;
        }

        /// <summary>
        /// Adds a handler unless it is null or its Name is already registered. A false result
        /// covers both of those cases as well as any exception, which is logged.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        internal static bool RegisterHandler(IKioJsHandler handler)
        {
            try
            {
                if (handler == null)
                {
                    return false;
                }
                // Names must be unique because HandleJSCall dispatches to the first handler whose
                // name matches.
                if (_handlers.Exists(ikjsh => { return ikjsh.Name == handler.Name; }))
                {
                    return false;
                }
                _handlers.Add(handler);
                return true;
            }
            catch (Exception ex)
            {
                Log.Err("Error while registering JavaScript handler:\r\n\r\n" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Entry point for a page call addressed as handler.method. Whatever the handler returns is
        /// passed straight back. An unknown handler name or an exception escaping a handler is
        /// logged and answered with a default KioJsVal.
        /// </summary>
        internal static KioJsVal HandleJSCall(KioBrowserFrame fr, string url, KioScriptingUrlACL.AclActions actions, string hndName, string name, KioJsVal[] args)
        {
            try
            {
                // we could map this out to a Dictionary for greater performance, but the small number of registered handlers will make this probably faster
                foreach (IKioJsHandler ikjsh in Handlers)
                {
                    // Matching uses case-sensitive string equality on the handler name.
                    if (ikjsh.Name == hndName)
                    {
                        return ikjsh.Handle(fr, url, actions, name, args);
                    }
                }
                // Thrown so that an unknown handler is reported through the same log path as a
                // handler failure.
                throw new Exception("No handler matched");
            }
            catch (Exception ex)
            {
                Log.Err("JavaScript call '" + hndName + '.' + name + "' fatal error.\n\n" + ex.Message);
            }
            return new KioJsVal();
        }

        /// <summary>
        /// Frame-level operations exposed as "KioFrame"; they act on the frame that made the call.
        /// KioBrowser inherits these methods, and they are copied into its handler as well.
        /// </summary>
        internal class KioFrame : KioJsDefBase
        {
            /// <summary>
            /// Adds nothing beyond the base method. It exists so that reflection with DeclaredOnly
            /// finds an OnBeforeCall declared on KioFrame itself and registers it as the hook.
            /// </summary>
            public override bool OnBeforeCall(KioBrowserFrame fr, string url, string name, KioScriptingUrlACL.AclActions aclLevels)
            {
                return base.OnBeforeCall(fr, url, name, aclLevels);
            }

            /// <summary>
            /// The default page comes from the captured browser, while the load happens in the
            /// captured frame.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public void GoHome()
            {
                _fr.LoadUrl(_br.GetDefaultPage());
            }
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public string GetUrl()
            {
                return _fr.GetUrl();
            }
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public void LoadUrl(string u)
            {
                _fr.LoadUrl(u);
            }
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public void InjectJavaScript(string v, string contextUrl = null)
            {
                _fr.InjectJavaScript(v, contextUrl);
            }

            /// <summary>
            /// One pending print token, shared by every KioFrame and KioBrowser instance because it
            /// is static. Zero means that no token is outstanding.
            /// </summary>
            private static int _printAuth = 0;
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public void Print()
            {
                // Four cryptographically random bytes give an unsigned 32-bit value that cannot be
                // predicted from earlier tokens.
                byte[] buf = new byte[4];
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    rng.GetBytes(buf);
                }
                // The modulo keeps the value within 0 to 1879048189, and adding one gives 1 to
                // 1879048190. A token of 0 is therefore never issued, so it can never match the
                // "no token" value tested in _JsPrint.
                _printAuth = (int)(BitConverter.ToUInt32(buf, 0) % 1879048190u) + 1;
                // The token is handed to the page's window.print. A call back into _JsPrint
                // carrying the same number is treated as a print that Print itself started.
                _fr.InjectJavaScript("window.print(" + _printAuth + ')');
            }
            [MethodSecurityAttribute(MethodSecurity.None)]
            public void _JsPrint(int printAuth = 0)
            {
                // A zero or mismatched token takes the page-initiated path, which is subject to
                // the blockPrinting setting. A matching token takes the authorized path with its
                // per-session limit.
                bool isAdminAuthorized = (printAuth != 0 && printAuth == _printAuth);
                if (!isAdminAuthorized)
                {
                    // When printing is blocked, the optional on-screen message is shown, the
                    // warning is logged through the shared throttle, and no print is started.
                    if (Globals.Settings.security.blockPrinting)
                    {
                        string msg = "JavaScript print blocked";
                        if (Globals.Settings.security.showPrintBlockedMsg)
                        {
                            KioMessageControl.ShowMessage(msg, System.Drawing.Color.FromArgb(120, 120, 0));
                        }
                        Log.Warn(msg, _printBlockLogThrottle);
                        return;
                    }

                    // Without autoPrint, an unauthorized print clears
                    // DialogBlocking.lookForPrintDlg, while the authorized path below sets it.
                    if (!Globals.Settings.security.autoPrint)
                    {
                        DialogBlocking.lookForPrintDlg = false;
                    }
                }
                else
                {
                    // The token is cleared before anything else, so it works only once; a replayed
                    // number then fails the check above.
                    _printAuth = 0;
                    // With no limit configured the counter simply grows. With a limit of 3 and a
                    // counter already at 3, the print is refused and the optional custom message
                    // is shown instead.
                    if (!Globals.Settings.userSession.maxPrintCount.Bool ||
                        UserSession.SessionPrintCounter < Globals.Settings.userSession.maxPrintCount.Value)
                    {
                        UserSession.SessionPrintCounter++;
                    }
                    else
                    {
                        if (Globals.Settings.userSession.maxPrintCustomMessageText.Bool)
                        {
                            KioMessageControl.ShowMessage(Globals.Settings.userSession.maxPrintCustomMessageText.Value, LogType.Warn);
                        }
                        return;
                    }

                    DialogBlocking.lookForPrintDlg = true;
                }
                // Both paths that reach this point run the page's _KioWareOrigPrint through the
                // captured frame.
                _fr.InjectJavaScript("_KioWareOrigPrint()");
                // Sets SafeCloseTimeMs to 2000 ms after the current process uptime.
                _br.SafeCloseTimeMs = Globals.GetProcUptimeMs() + 2000;
                if (Globals.Settings.browser.showPrintedMsg)
                {
                    KioMessageControl.ShowMessage(Globals.Settings.browser.printedMsg, System.Drawing.Color.Black);
                }
            }
            /// <summary>
            /// Returns the scripting ACL actions for u, or for the calling frame's URL when u is
            /// omitted, as the integer value of the flags.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.None)]
            public int GetTrustLevels(string u = null)
            {
                string url = u == null ? _fr.GetUrl() : u;
                return (int)Globals.Settings.security.scriptingACL.GetActions(url);
            }
            /// <summary>
            /// Shared by every blocked-print warning, so repeated attempts are rate-limited in the
            /// log.
            /// </summary>
            private static Log.SlidingThrottle _printBlockLogThrottle = new Log.SlidingThrottle(3, 60);
        }
        /// <summary>
        /// Browser-level operations exposed as "KioBrowser". Its handler also contains every
        /// KioFrame method, and its OnBeforeCall retargets most calls from the calling frame to the
        /// main frame of the active browser.
        /// </summary>
        internal class KioBrowser : KioFrame
        {
            /// <summary>
            /// Methods whose names start with an underscore keep the exact calling frame. Any other
            /// method is redirected to the browser's main frame, and when called from a toolbar it
            /// is redirected to the parent window's active browser instead. A false result makes
            /// Handle report that there may be no active browser.
            /// </summary>
            public override bool OnBeforeCall(KioBrowserFrame fr, string url, string name, KioScriptingUrlACL.AclActions aclLevels)
            {
                // if the object is calling a method that begins with an underscore don't sync it's primary frame
                base.OnBeforeCall(fr, url, name, aclLevels);
                // name is never empty here, because Handle only gets this far with a name found in
                // the method table.
                if (name[0] != '_')
                {
                    if (_br.IsToolbar)
                    {
                        _br = _br.ParentWnd.ActiveBrowser;
                        if (_br == null)
                        {
                            return false;
                        }
                    }
                    _fr = _br.MainFrame;
                }
                return true;
            }

            /// <summary>
            /// Forwards the document-ready notification for the exact frame that raised it; the
            /// leading underscore keeps that frame instead of the main frame.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.None)]
            public void _DocReady()
            {
                _br.BE_DocumentReady(_fr);
            }
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public bool CanGoBack()
            {
                return _br.CanGoBack();
            }
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public bool CanGoForward()
            {
                return _br.CanGoForward();
            }
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public void GoBack()
            {
                _br.GoBack();
            }
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public void GoForward()
            {
                _br.GoForward();
            }
            /// <summary>
            /// The zoom value is a percentage, as the comparison with 100 in GetHeight shows.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public double GetZoom()
            {
                return _br.GetOpticZoom();
            }
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public void SetZoom(double v)
            {
                _br.SetOpticZoom(v);
            }
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public void ResetZoom()
            {
                _br.AutoSetOpticZoom(true);
            }
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public void Reload()
            {
                _br.Reload(true);
            }
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public void StopLoad()
            {
                _br.StopLoad();
            }
            /// <summary>
            /// Browsers in a secondary display window take focus only when the setting allowing
            /// interaction with secondary displays is on.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public void Focus()
            {
                if (!_br.ParentWnd.IsSecondary ||
                    Globals.Settings.userInterface.allowSecondaryDisplayInteraction)
                {
                    _br.Focus();
                }
            }

            /// <summary>
            /// Called by pages when an input gains or loses focus. Focus changes always update the
            /// window's active docked browser; the virtual keyboard may open only on gaining focus,
            /// when auto-show is enabled and no exit dialog is showing.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.None)]
            public void _NodeFocusChange(int nodeId, bool focused, string tagName, string id, string name, string type, string kiotype)
            {
                // A non-docked browser clears ActiveDockedBrowser rather than leaving the previous
                // docked browser selected.
                _br.ParentWnd.ActiveDockedBrowser = _br.IsDockedBrowser ? _br : null;
                if (Globals.Settings.userInterface.autoShowVirtualKeyboard && Globals.ExitDialogShowing == null)
                {
                    if (focused)
                    {
                        // A nonblank kiotype value takes precedence over the element's own type
                        // when choosing the keyboard layout.
                        if (!string.IsNullOrWhiteSpace(kiotype))
                        {
                            type = kiotype;
                        }
                        // The node id and frame are stored in static fields on Client.KioBrowser,
                        // so only the most recently focused node is remembered across all
                        // browsers.
                        Client.KioBrowser._lastFocusedNodeId = nodeId;
                        Client.KioBrowser._lastFocusedNodeFrame = _fr;
                        UserInterface.StartKeyboard(_br.ParentWnd, KioSettings.UserInterface.VirtualKeyboardType.Default, null, tagName, id, name, type.ToLower());
                    }
                }
            }

            [MethodSecurityAttribute(MethodSecurity.Low)]
            public int GetScreenNumber()
            {
                return _br.ParentWnd.SystemDisplayNumber;
            }
            /// <summary>
            /// Returns the parent control's height in pixels, optionally reduced for the scrollbar
            /// and scaled by the zoom.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.None)]
            public int GetHeight(bool considerZoomAndScrollbar = false)
            {
                int height = _br.ParentControl.Height;
                if(considerZoomAndScrollbar)
                {
                    height -= 50; // account for scrollbar
                    double zoom = _br.GetOpticZoom();
                    // At 100 percent the height is left unscaled. For example, a height of 850 at
                    // 200 percent gives (850 - 50) / 2 = 400.
                    if(zoom != 100)
                    {
                        height = (int)(height/(zoom/100));
                    }
                }
                return height;
            }
            /// <summary>
            /// Only the main frame may trigger the scroll script; calls from any other frame are
            /// ignored.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.None)]
            public void _SIV(int nodeId, int scrollDown)
            {
                if (_fr.IsMainFrame())
                {
                    _br.MainFrame.InjectJavaScript("_KioWareSIV(" + scrollDown + ')');
                }
            }

            /// <summary>
            /// Moves the window, but only for undocked popups and keyboard windows; any other
            /// window ignores the call. With rel set, x and y are offsets from the current
            /// location. The result is clamped so the whole window stays inside the display's
            /// working area.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.None)]
            public void Move(int x, int y, bool rel = false)
            {
                if ((_br.ParentWnd.IsPopup && !_br.IsDockedBrowser) || _br.ParentWnd.IsKeyboard)
                {
                    System.Drawing.Rectangle wa = UserInterface.GetWorkingArea(_br.ParentWnd);
                    int width = _br.ParentWnd.Width;
                    int height = _br.ParentWnd.Height;

                    if (rel)
                    {
                        System.Drawing.Point loc = _br.ParentWnd.Location;
                        x = loc.X + x;
                        y = _br.ParentWnd.Location.Y + y;
                    }

                    // The left and top edges are clamped first, and the window is then pulled back
                    // from the right and bottom. For example, with a working area from x = 0 to
                    // 1920 and a width of 400, a requested x of 1700 gives off = 180, so x becomes
                    // 1520.
                    if (x < wa.X)
                    {
                        x = wa.X;
                    }
                    if (y < wa.Y)
                    {
                        y = wa.Y;
                    }
                    int off = x + width - wa.Right;
                    if (off > 0)
                    {
                        x -= off;
                    }
                    off = y + height - wa.Bottom;
                    if (off > 0)
                    {
                        y -= off;
                    }

                    _br.ParentWnd.Location = new System.Drawing.Point(x, y);
                }
            }
            /// <summary>
            /// Resizes undocked popup and keyboard windows; any other window ignores the call. With
            /// rel set, w and h are deltas added to the current size. The size is clamped to the
            /// working area and the window is shifted up or left when the new size would overflow.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.None)]
            public void Resize(int w, int h, bool rel = false)
            {
                if ((_br.ParentWnd.IsPopup && !_br.IsDockedBrowser) || _br.ParentWnd.IsKeyboard)
                {
                    System.Drawing.Rectangle wa = UserInterface.GetWorkingArea(_br.ParentWnd);
                    int x = _br.ParentWnd.Location.X;
                    int y = _br.ParentWnd.Location.Y;

                    if (rel)
                    {
                        w = _br.ParentWnd.Width + w;
                        h = _br.ParentWnd.Height + h;
                    }

                    // Width is kept between 10 and the working-area width, height between 0 and
                    // the working-area height. The location is then adjusted so the new right and
                    // bottom edges stay inside.
                    if (w < 10)
                    {
                        w = 10;
                    }
                    else if (w > wa.Width)
                    {
                        w = wa.Width;
                    }
                    if (h < 0)
                    {
                        h = 0;
                    }
                    else if (h > wa.Height)
                    {
                        h = wa.Height;
                    }

                    int off = x + w - wa.Right;
                    if (off > 0)
                    {
                        x -= off;
                    }
                    off = y + h - wa.Bottom;
                    if (off > 0)
                    {
                        y -= off;
                    }

                    _br.ParentWnd.Bounds = new System.Drawing.Rectangle(x, y, w, h);
                }
            }

            /// <summary>
            /// Applies only to the docked elements of the calling browser's own window, unlike the
            /// KioApp variant, which walks every window.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public int SetDockedElementsVisible(bool? v = null, string name = null, KioApp_JS.DockedElementTypeMask elTypeMask = (KioApp_JS.DockedElementTypeMask)(-1))
            {
                return KioApp_JS._SetDockedElementsVisible(_br.ParentWnd, v, name, elTypeMask);
            }
        }

        /// <summary>
        /// System-level utilities exposed as "KioUtils". Being static, the class keeps the calling
        /// browser, frame and granted ACL actions in static fields set by OnBeforeCall and cleared
        /// by OnAfterCall, so ensureSecurity can read the caller's rights during the call.
        /// </summary>
        internal static class KioUtils
        {
            private static Client.KioBrowser _currentBrowser = null;
            private static KioBrowserFrame _currentFrame = null;
            /// <summary>
            /// Null outside a call, which makes ensureSecurity refuse any request made when the
            /// hooks have not run.
            /// </summary>
            private static KioScriptingUrlACL.AclActions? _currentACLLevels = null;
            /// <summary>
            /// Records the caller's frame, browser and granted actions for the methods that follow;
            /// it always allows the call.
            /// </summary>
            public static bool OnBeforeCall(KioBrowserFrame fr, string url, string name, KioScriptingUrlACL.AclActions aclLevels)
            {
                _currentFrame = fr;
                _currentBrowser = fr.Browser;
                _currentACLLevels = aclLevels;
                return true;
            }
            /// <summary>
            /// Handle runs this on every path after a successful ACL check, so the captured state
            /// does not outlive the call.
            /// </summary>
            public static void OnAfterCall()
            {
                _currentFrame = null;
                _currentBrowser = null;
                _currentACLLevels = null;
            }

            /// <summary>
            /// k is the key code and m a modifier value passed on as unsigned. t selects where the
            /// keystroke goes; an unknown t, or a failure to switch focus, returns false without
            /// sending anything.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool SendKey(int k, int m = 0, int t = 0)
            {
                if (!HandleSendAndPasteTarget(t))
                {
                    return false;
                }
                return Utils.SendKey(k, (uint)m);
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool SendKeyString(string v, int t = 0)
            {
                if (!HandleSendAndPasteTarget(t))
                {
                    return false;
                }
                return Utils.SendKeyString(v);

            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool SetClipboard(string v)
            {
                return Utils.SetClipboard(v);
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool Paste(int t = 0)
            {
                if (!HandleSendAndPasteTarget(t))
                {
                    return false;
                }
                return Utils.Paste();
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool SetClipboardPaste(string v, int t = 0)
            {
                // Short-circuit evaluation means no paste is attempted when setting the clipboard
                // fails.
                return Utils.SetClipboard(v) && Paste(t);
            }
            /// <summary>
            /// Prepares the input target named by t. It returns false for any value other than 0, 1
            /// or 2, and for target 1 when the kiosk window cannot be brought to the foreground.
            /// </summary>
            private static bool HandleSendAndPasteTarget(int t)
            {
                switch (t)
                {
                    case 0: // current input field
                        break;
                    case 1: // kiosk
                        if (!OS_Win.SetForegroundWindow(Globals.ActiveDesktopWnd))
                        {
                            return false;
                        }
                        break;
                    case 2: // virt kb
                        Globals.ActiveBrowserWnd.ActiveBrowser.Focus();
                        break;
                    default:
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Returns the started process id, or 0 when ExecuteCommandLine returns no id, so pages
            /// can test the result for zero.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static int Execute(string cmdLine, bool asSys = false)
            {
                int? pid = Globals.ServiceCommHelper.ExecuteCommandLine(cmdLine, asSys);
                if (pid == null)
                {
                    return 0;
                }
                return (int)pid;
            }

            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool IsProcRunning(int pid)
            {
                return NativeCalls.IsProcRunning(pid);
            }
            /// <summary>
            /// Returns IntPtr.Zero, which reaches the page as 0, when no process has that id or the
            /// lookup throws.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static IntPtr GetProcMainWnd(int pid)
            {
                try
                {
                    System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(pid);
                    return process.MainWindowHandle;
                }
                catch (Exception)
                {
                    return IntPtr.Zero;
                }
            }
            /// <summary>
            /// Returns false rather than throwing when the process cannot be found or killed.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool KillProc(int pid)
            {
                try
                {
                    System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(pid);
                    process.Kill();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            /// <summary>
            /// Posting WM_CLOSE only queues a close request. A true result means the message was
            /// posted, not that the window actually closed.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool CloseWnd(IntPtr hWnd)
            {
                const uint WM_CLOSE = 0x0010;
                return OS_Win.PostMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
            /// <summary>
            /// Each window method wraps the raw handle in a new KioNativeWnd and returns that
            /// wrapper's result directly.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool ShowWnd(IntPtr hWnd, bool noActivate = false)
            {
                KioNativeWnd knw = new KioNativeWnd(hWnd);
                return noActivate ? knw.ShowNoActivate() : knw.Show();
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool RestoreWnd(IntPtr hWnd)
            {
                KioNativeWnd knw = new KioNativeWnd(hWnd);
                return knw.Restore();
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool HideWnd(IntPtr hWnd)
            {
                KioNativeWnd knw = new KioNativeWnd(hWnd);
                return knw.Hide();
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool MinimizeWnd(IntPtr hWnd)
            {
                KioNativeWnd knw = new KioNativeWnd(hWnd);
                return knw.Minimize();
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool MaximizeWnd(IntPtr hWnd)
            {
                KioNativeWnd knw = new KioNativeWnd(hWnd);
                return knw.Maximize();
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool IsWndVisible(IntPtr hWnd)
            {
                KioNativeWnd knw = new KioNativeWnd(hWnd);
                return knw.IsVisible();
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool IsWndMinimized(IntPtr hWnd)
            {
                KioNativeWnd knw = new KioNativeWnd(hWnd);
                return knw.IsMinimized();
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool SetActiveWnd(IntPtr hWnd)
            {
                KioNativeWnd knw = new KioNativeWnd(hWnd);
                return knw.BringToFront();
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool SendWndToBack(IntPtr hWnd)
            {
                KioNativeWnd knw = new KioNativeWnd(hWnd);
                return knw.SendToBack();
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool SetWndTopMost(IntPtr hWnd, bool topMost)
            {
                KioNativeWnd knw = new KioNativeWnd(hWnd);
                return knw.SetTopMost(topMost);
            }
            /// <summary>
            /// Returns a hand-built JSON object such as {"x":10,"y":20,"w":300,"h":200}, or null
            /// when GetBounds gives an empty rectangle.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static string GetWndBounds(IntPtr hWnd)
            {
                KioNativeWnd knw = new KioNativeWnd(hWnd);
                System.Drawing.Rectangle bounds = knw.GetBounds();
                if (bounds.IsEmpty)
                {
                    return null;
                }
                return "{\"x\":" + bounds.X + ",\"y\":" + bounds.Y + ",\"w\":" + bounds.Width + ",\"h\":" + bounds.Height + '}';
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool SetWndBounds(IntPtr hWnd, int x, int y, int w, int h)
            {
                KioNativeWnd knw = new KioNativeWnd(hWnd);
                return knw.SetBounds(x, y, w, h);
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool SetWndPosition(IntPtr hWnd, int x, int y)
            {
                KioNativeWnd knw = new KioNativeWnd(hWnd);
                return knw.SetPosition(x, y);
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool SetWndSize(IntPtr hWnd, int w, int h)
            {
                KioNativeWnd knw = new KioNativeWnd(hWnd);
                return knw.SetSize(w, h);
            }
            /// <summary>
            /// The JavaScript parameter order is title first, while the native call takes the class
            /// name first. Either value may be omitted.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static IntPtr FindWnd(string title = null, string className = null)
            {
                IntPtr hWnd = OS_Win.FindWindow(className, title);
                return hWnd;
            }

            /// <summary>
            /// The native master volume is a fraction scaled here to a percentage; 0.35 is returned
            /// as 35.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public static double GetMasterVolume()
            {
                return CoreAudio.GetMasterVolume() * 100;
            }

            /// <summary>
            /// The inverse scaling: 50 is sent as 0.5f.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void SetMasterVolume(double v)
            {
                CoreAudio.SetMasterVolume((float)(v / 100));
            }

            /// <summary>
            /// Returns false only when the underlying call throws; true means the request was
            /// issued without an exception. The same holds for restart and shutdown below.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool LogOffMachine(bool force = false)
            {
                try
                {
                    OS_Win.LogOffWindows(force);
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool RestartMachine(bool force = false)
            {
                try
                {
                    OS_Win.RebootWindows(force);
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool ShutDownMachine(bool force = false)
            {
                try
                {
                    OS_Win.ShutDownWindows(force);
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Reaches the page as the default 36-character hyphenated string.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public static Guid NewGuid()
            {
                return System.Guid.NewGuid();
            }

            /// <summary>
            /// Reading the state needs only Low security. Changing it requires the Execute action,
            /// checked through ensureSecurity.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public static bool CapsLockEnabled(bool? value = null)
            {
                // The key is toggled only when a value is given, it differs from the current state
                // and ensureSecurity passes. ensureSecurity throws rather than returning false, so
                // a caller without Execute gets an "Invocation failed" error instead of the
                // current state.
                if (value != null && value != System.Windows.Forms.Control.IsKeyLocked(System.Windows.Forms.Keys.Capital) && ensureSecurity(KioScriptingUrlACL.AclActions.Execute, "Setting the value of 'caps lock enabled' requires 'High' security."))
                {
                    Utils.SendKey((int)System.Windows.Forms.Keys.CapsLock, 0);
                }
                return System.Windows.Forms.Control.IsKeyLocked(System.Windows.Forms.Keys.Capital);
            }
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public static bool NumLockEnabled(bool? value = null)
            {
                if (value != null && value != System.Windows.Forms.Control.IsKeyLocked(System.Windows.Forms.Keys.NumLock) && ensureSecurity(KioScriptingUrlACL.AclActions.Execute, "Setting the value of 'num lock enabled' requires 'High' security."))
                {
                    Utils.SendKey((int)System.Windows.Forms.Keys.NumLock, 0);
                }
                return System.Windows.Forms.Control.IsKeyLocked(System.Windows.Forms.Keys.NumLock);
            }
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public static bool ScrollLockEnabled(bool? value = null)
            {
                if (value != null && value != System.Windows.Forms.Control.IsKeyLocked(System.Windows.Forms.Keys.Scroll) && ensureSecurity(KioScriptingUrlACL.AclActions.Execute, "Setting the value of 'scroll lock enabled' requires 'High' security."))
                {
                    Utils.SendKey((int)System.Windows.Forms.Keys.Scroll, 0);
                }
                return System.Windows.Forms.Control.IsKeyLocked(System.Windows.Forms.Keys.Scroll);
            }

            /// <summary>
            /// Compares the granted actions captured by OnBeforeCall with the required bits. The
            /// SecurityException it throws is unwrapped by Handle and shown to the page with the
            /// failure message.
            /// </summary>
            private static bool ensureSecurity(KioScriptingUrlACL.AclActions required, string failureMessage = null)
            {
                if (_currentACLLevels == null || (_currentACLLevels & required) != required)
                {
                    throw new System.Security.SecurityException(failureMessage ?? "Required security level not met.");
                }
                return true;
            }
        }

        /// <summary>
        /// Generic device access exposed as "KioDevice". Devices are looked up by name on each
        /// call.
        /// </summary>
        internal static class KioDevice
        {
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static string GetData(string name)
            {
                try
                {
                    // A missing device, or one that is not a KioNavDevice, ends up in the catch
                    // below, which rethrows with one message and the original exception as the
                    // inner exception.
                    KioNavDevice dev = (KioNavDevice)Devices.KioDevice.FindDeviceByName(name);
                    return dev.GetDataStr();
                }
                catch (Exception ex)
                {
                    throw new Exception("Device not found, or not a valid device type.", ex);
                }
            }
            /// <summary>
            /// The status flags enum reaches the page as its underlying integer, because enums map
            /// to their underlying type.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static DeviceSupport.StatusFlags GetStatus(string name = null)
            {
                Devices.KioDevice dev = Devices.KioDevice.FindDeviceByName(name);
                if (dev == null)
                {
                    throw new Exception("Device not found");
                }
                return dev.GetStatus().Status;
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static string GetStatusEx(string name = null)
            {
                Devices.KioDevice dev = Devices.KioDevice.FindDeviceByName(name);
                if (dev == null)
                {
                    throw new Exception("Device not found");
                }
                // Serializes the whole status object, not just its flags.
                return JsonConvert.SerializeObject(dev.GetStatus());
            }
        }

        /// <summary>
        /// Exposed as "KioImagingDevice". It forwards the three KioDevice methods and adds Acquire.
        /// </summary>
        internal static class KioImagingDevice
        {
            // exposes all KioDevice methods as well
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static string GetData(string name)
            {
                return KioJavaScript.KioDevice.GetData(name);
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static DeviceSupport.StatusFlags GetStatus(string name = null)
            {
                return KioJavaScript.KioDevice.GetStatus(name);
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static string GetStatusEx(string name = null)
            {
                return KioJavaScript.KioDevice.GetStatusEx(name);
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool Acquire(string name)
            {
                // The cast throws when the named device is not an imaging device, and Handle
                // reports that as an invocation failure.
                var dev = (Client.Devices.KioImagingDevice)Client.Devices.KioDevice.FindDeviceByName(name);
                return dev.InterfaceAsImaging.Acquire();
            }
        }

        /// <summary>
        /// Card-terminal operations exposed as "KioChipDNA". Each call looks up the device by name.
        /// Transaction commands are queued on the device through SetNextCmd rather than executed
        /// within the call.
        /// </summary>
        internal static class KioChipDNA
        {
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static void SetParameters(string TerminalID, string ServerAddress, int ServerPort, string DeviceName = null)
            {
                ChipDNADevice dev = Devices.KioDevice.FindDevice<ChipDNADevice>(DeviceName, false);
                dev.SetParameters(TerminalID, ServerAddress, ServerPort);
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static DeviceSupport.StatusFlags GetStatus(string DeviceName = null)
            {
                ChipDNADevice dev = Devices.KioDevice.FindDevice<ChipDNADevice>(DeviceName, false);
                return dev.GetStatus().Status;
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static string GetStatusEx(string DeviceName = null)
            {
                ChipDNADevice dev = Devices.KioDevice.FindDevice<ChipDNADevice>(DeviceName, false);
                return JsonConvert.SerializeObject(dev.GetStatus());
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static ChipDNADeviceStates GetState(string DeviceName = null)
            {
                ChipDNADevice dev = Devices.KioDevice.FindDevice<ChipDNADevice>(DeviceName, false);
                return dev.DeviceState;
            }

            [MethodSecurityAttribute(MethodSecurity.High)]
            public static string GetLastResult(string DeviceName = null)
            {
                ChipDNADevice dev = Devices.KioDevice.FindDevice<ChipDNADevice>(DeviceName, false);
                return JsonConvert.SerializeObject(dev.LastTransactionResult);
            }

            /// <summary>
            /// Non-positive amounts are rejected before the amount is cast to uint in
            /// PaymentCommon.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool Payment(int PaymentAmount, string DeviceName = null)
            {
                if (PaymentAmount <= 0)
                {
                    return false;
                }
                return PaymentCommon(DeviceName, ChipDNACmds.Payment, PaymentAmount, String.Empty);
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool Refund(int PaymentAmount, string TransactionRef, string DeviceName = null)
            {
                if (PaymentAmount <= 0)
                {
                    return false;
                }
                if (String.IsNullOrEmpty(TransactionRef))
                {
                    return false;
                }
                return PaymentCommon(DeviceName, ChipDNACmds.Refund, PaymentAmount, TransactionRef);
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool Void(string TransactionRef, string DeviceName = null)
            {
                if (String.IsNullOrEmpty(TransactionRef))
                {
                    return false;
                }
                return PaymentCommon(DeviceName, ChipDNACmds.VoidTrans, 0, TransactionRef);
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool Confirm(string TransactionRef, string DeviceName = null)
            {
                if (String.IsNullOrEmpty(TransactionRef))
                {
                    return false;
                }
                return PaymentCommon(DeviceName, ChipDNACmds.Confirm, 0, TransactionRef);
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool Terminate(string DeviceName = null)
            {
                return PaymentCommon(DeviceName, ChipDNACmds.Terminate, 0, String.Empty);
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool SetMessage(string TransactionRef, string DeviceName = null)
            {
                if (String.IsNullOrEmpty(TransactionRef))
                {
                    return false;
                }
                return PaymentCommon(DeviceName, ChipDNACmds.SetMsg, 0, TransactionRef);
            }

            /// <summary>
            /// Shared path for every transaction command. The amount is cast to uint, and commands
            /// that carry no amount pass 0 with either a reference or an empty string.
            /// </summary>
            private static bool PaymentCommon(string DeviceName, ChipDNACmds cmd, int PaymentAmount, string TransactionRef)
            {
                ChipDNADevice dev = Devices.KioDevice.FindDevice<ChipDNADevice>(DeviceName, false);
                return dev.SetNextCmd(cmd, (uint)PaymentAmount, TransactionRef);
            }
        }

        /// <summary>
        /// Dispenser commands exposed as "KioSankyoSHT610"; the device is looked up by name on each
        /// call.
        /// </summary>
        internal static class KioSankyoSHT610
        {
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool ExecuteCommand(int CommandCode, int ParameterCode, int[] Data, string DeviceName = null)
            {
                SankyoSHT610Dispenser dev = Devices.KioDevice.FindDevice<SankyoSHT610Dispenser>(DeviceName, false);

                byte[] bData = null;
                if (Data != null)
                {
                    // Each int is truncated to a byte by the unchecked cast, so 300 becomes 44. A
                    // null Data array is passed on as null.
                    bData = Data.ToList().ConvertAll(x => (byte)x).ToArray();
                }

                // The command and parameter codes are truncated to bytes in the same way. The
                // result mirrors SetCurrentCommand.
                if (!dev.SetCurrentCommand((byte)CommandCode, (byte)ParameterCode, bData))
                {
                    return false;
                }
                return true;
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static DeviceSupport.StatusFlags GetStatus(string DeviceName = null)
            {
                SankyoSHT610Dispenser dev = Devices.KioDevice.FindDevice<SankyoSHT610Dispenser>(DeviceName, false);
                return dev.GetStatus().Status;
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static string GetStatusEx(string DeviceName = null)
            {
                SankyoSHT610Dispenser dev = Devices.KioDevice.FindDevice<SankyoSHT610Dispenser>(DeviceName, false);
                return JsonConvert.SerializeObject(dev.GetStatus());
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static string GetLastResult(string DeviceName = null)
            {
                SankyoSHT610Dispenser dev = Devices.KioDevice.FindDevice<SankyoSHT610Dispenser>(DeviceName, false);
                SankyoSHT610API.SankyoSHTReply reply = dev.GetLastResult();
                return JsonConvert.SerializeObject(reply);
            }
        }

        /// <summary>
        /// File-system access exposed as "KioFileIO". Paths may be given as file URIs or as
        /// absolute local paths; both are normalised through new Uri(...).LocalPath, and a relative
        /// path makes that constructor throw, which is reported as an invalid argument. Results are
        /// returned as JSON strings.
        /// </summary>
        internal static class KioFileIO
        {
#region FileInfo
            /// <summary>
            /// Entry shape serialized by GetDirectoryList, GetFileDetails and GetDirectoryDetails.
            /// ToString gives indented JSON.
            /// </summary>
            public class FileInfo
            {
                public string Path = "";
                public string URI = "";
                public string Name = "";
                public bool Exists;
                public bool IsFile;
                public bool IsDirectory;
                public bool IsHidden;
                public long Length;
                public override string ToString()
                {
                    return JsonConvert.SerializeObject(this, Formatting.Indented);
                }
            }
            /// <summary>
            /// Drive entry serialized by GetAllDrives.
            /// </summary>
            public class DriveInfo
            {
                public string Name;
                public int DriveType;
                /// <summary>
                /// Maps each drive type to its own bit, so GetAllDrives can filter with a mask.
                /// Unknown types map to 0 and never pass any mask.
                /// </summary>
                public static int DriveTypeFromClrDriveType(System.IO.DriveType t)
                {
                    switch (t)
                    {
                    case System.IO.DriveType.Fixed:
                        return 1;
                    case System.IO.DriveType.Removable:
                        return 2;
                    case System.IO.DriveType.CDRom:
                        return 4;
                    case System.IO.DriveType.Ram:
                        return 8;
                    case System.IO.DriveType.Network:
                        return 16;
                    case System.IO.DriveType.NoRootDirectory:
                        return 32;
                    default:
                        return 0;
                    }
                }
                public string Label = "";
                /// <summary>
                /// Stays -1 when the size could not be read.
                /// </summary>
                public long Size = -1;
                public long SizeAvailable = -1;
                public override string ToString()
                {
                    return JsonConvert.SerializeObject(this, Formatting.Indented);
                }
            }
#endregion

            /// <summary>
            /// Alphabetical enables name ordering, and AlphanumericSort switches it to the
            /// alphanumeric comparer. DirectoriesFirst matters only to GetDirectoryList, because
            /// GetDirectoryList2 keeps directories and files in separate lists.
            /// </summary>
            [Flags]
            public enum SortFlags
            {
                Undefined                       = 0,
                Alphabetical                    = 1 << 0,
                DirectoriesFirst                = 1 << 1,
                AlphanumericSort                = 1 << 2,
            }

            /// <summary>
            /// Lists the immediate children of rootdir as an indented JSON array of FileInfo.
            /// Directories are included only when listDirectories is true, and extensionFilter, a
            /// comma list such as "jpg,.png", filters files only.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static string GetDirectoryList(string rootdir, bool listDirectories = true, string extensionFilter = null, KioFileIO.SortFlags sort = KioFileIO.SortFlags.Undefined)
            {
                if (string.IsNullOrEmpty(rootdir))
                {
                    throw new ArgumentException("Invalid rootdir value.", "rootdir");
                }
                System.IO.DirectoryInfo di = null;
                try
                {
                    di = new System.IO.DirectoryInfo(new Uri(rootdir).LocalPath);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(String.Format("Invalid rootdir value ('{0}').", rootdir), "rootdir", ex);
                }
                if (di == null || !di.Exists)
                {
                    throw new System.IO.DirectoryNotFoundException(String.Format("Directory '{0}' not found.", rootdir));
                }

                System.Text.RegularExpressions.Regex fsEntryFilter = CreateFileSystemEntryFilter(extensionFilter, false);

                // Only the top level is enumerated; subdirectories are not searched.
                IEnumerable<System.IO.FileSystemInfo> list = di.EnumerateFileSystemInfos("*", System.IO.SearchOption.TopDirectoryOnly);
                var retVal = new List<FileInfo>();
                foreach (System.IO.FileSystemInfo fsi in list)
                {
                    bool isDir = fsi is System.IO.DirectoryInfo;
                    bool isFile = fsi is System.IO.FileInfo;
                    if (!(isDir || isFile))
                    {
                        continue;
                    }
                    if (isDir && !listDirectories)
                    {
                        continue;
                    }
                    // A null filter, produced for a blank extensionFilter, lets every file
                    // through.
                    if (isFile && fsEntryFilter != null && !fsEntryFilter.IsMatch(fsi.Name))
                    {
                        continue;
                    }

                    FileInfo kioFI = new FileInfo();
                    kioFI.Path = fsi.FullName;
                    kioFI.URI = new Uri(fsi.FullName).AbsoluteUri;
                    kioFI.Name = fsi.Name;
                    kioFI.Exists = fsi.Exists;
                    kioFI.IsFile = isFile;
                    kioFI.IsDirectory = isDir;
                    kioFI.IsHidden = fsi.Attributes.HasFlag(System.IO.FileAttributes.Hidden);
                    // Directories and missing files report a length of 0.
                    kioFI.Length = (isFile && fsi.Exists) ? ((System.IO.FileInfo)fsi).Length : 0;
                    retVal.Add(kioFI);
                }

                // Without Alphabetical, the comparer returns 0 for entries of the same kind, so
                // only DirectoriesFirst orders them. List.Sort is not stable, so equal entries may
                // end up in any order.
                if (sort != SortFlags.Undefined)
                {
                    retVal.Sort((x, y) => {
                        int cmp = 0;
                        if (sort.HasFlag(SortFlags.DirectoriesFirst))
                        {
                            // true compares greater than false, so negating the result puts
                            // directories before files.
                            cmp = -x.IsDirectory.CompareTo(y.IsDirectory);
                            if (cmp != 0)
                            {
                                return cmp;
                            }
                        }
                        if (sort.HasFlag(SortFlags.Alphabetical))
                        {
                            if (sort.HasFlag(SortFlags.AlphanumericSort))
                            {
                                cmp = AlphanumComparatorFast.Default.Compare(x.Name, y.Name);
                            }
                            else
                            {
                                // string.CompareTo compares using the current culture.
                                cmp = x.Name.CompareTo(y.Name);
                            }
                        }
                        return cmp;
                    });
                }

                return JsonConvert.SerializeObject(retVal, Formatting.Indented);
            }
            /// <summary>
            /// Returns compact JSON with separate, separately sorted lists of directories and
            /// files, each filtered by its own regular expression matched against the entry name.
            /// Unlike GetDirectoryList, the filters are full regular expressions, and entries that
            /// no longer exist are dropped.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static string GetDirectoryList2(string rootdir, string dirRegex = null, string fileRegex = null, SortFlags sort = SortFlags.Alphabetical)
            {
                System.IO.DirectoryInfo di = null;
                try
                {
                    di = new System.IO.DirectoryInfo(new Uri(rootdir).LocalPath);
                    if (!di.Exists)
                    {
                        throw new Exception(); // will cause an ArgumentException to be thrown
                    }
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("Invalid rootdir value: " + rootdir, "rootdir", ex);
                }

                // A blank pattern becomes ".*", so both filters are always non-null and match
                // every name.
                if (dirRegex == null || dirRegex.Length == 0)
                {
                    dirRegex = ".*";
                }
                if (fileRegex == null || fileRegex.Length == 0)
                {
                    fileRegex = ".*";
                }
                System.Text.RegularExpressions.Regex dirFilter = CreateFileSystemEntryFilter(dirRegex, true);
                System.Text.RegularExpressions.Regex fileFilter = CreateFileSystemEntryFilter(fileRegex, true);

                IEnumerable<System.IO.FileSystemInfo> list = di.EnumerateFileSystemInfos("*", System.IO.SearchOption.TopDirectoryOnly);
                var retDirs = new List<System.IO.FileSystemInfo>();
                var retFiles = new List<System.IO.FileSystemInfo>();
                foreach (System.IO.FileSystemInfo fsi in list)
                {
                    bool isDir = fsi is System.IO.DirectoryInfo;
                    bool isFile = fsi is System.IO.FileInfo;
                    if (!(isDir || isFile))
                    {
                        continue;
                    }
                    if (!fsi.Exists)
                    {
                        continue;
                    }

                    if (isDir)
                    {
                        if (dirFilter.IsMatch(fsi.Name))
                        {
                            retDirs.Add(fsi);
                        }
                    }
                    else if (fileFilter.IsMatch(fsi.Name))
                    {
                        retFiles.Add(fsi);
                    }
                }
                // Only Alphabetical and AlphanumericSort affect this ordering; directories always
                // come before files because they are written first.
                if (sort != SortFlags.Undefined)
                {
                    retDirs.Sort((x, y) => {
                        int retVal = 0;
                        if (sort.HasFlag(SortFlags.Alphabetical))
                        {
                            if (sort.HasFlag(SortFlags.AlphanumericSort))
                            {
                                retVal = AlphanumComparatorFast.Default.Compare(x.Name, y.Name);
                            }
                            else
                            {
                                retVal = x.Name.CompareTo(y.Name);
                            }
                        }
                        return retVal;
                    });
                    retFiles.Sort((x, y) => {
                        int retVal = 0;
                        if (sort.HasFlag(SortFlags.Alphabetical))
                        {
                            if (sort.HasFlag(SortFlags.AlphanumericSort))
                            {
                                retVal = AlphanumComparatorFast.Default.Compare(x.Name, y.Name);
                            }
                            else
                            {
                                retVal = x.Name.CompareTo(y.Name);
                            }
                        }
                        return retVal;
                    });
                }

                System.Text.StringBuilder sb = new System.Text.StringBuilder((retDirs.Count + retFiles.Count) * 32);
                // The output shape is {"rootDir":..., "dirs":[{"n","f","d"}],
                // "files":[{"n","f","s","d"}]}: n is the name, f the attribute flags as an
                // unsigned number, s the file length and d the last write time converted by
                // Utils.ToJavaScriptTime. Names are escaped with JavaScriptStringEncode.
                sb.Append("{\"rootDir\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(di.FullName) + "\",\"dirs\":[");
                foreach (System.IO.FileSystemInfo fsi in retDirs)
                {
                    sb.Append("{\"n\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(fsi.Name) + "\",\"f\":");
                    sb.Append((uint)fsi.Attributes + ",\"d\":" + Utils.ToJavaScriptTime(fsi.LastWriteTime) + "},");
                }
                if (retDirs.Count != 0)
                {
                    // Removes the trailing comma left after the last entry; an empty list has no
                    // comma to remove.
                    sb.Remove(sb.Length - 1, 1);
                }
                sb.Append("],\"files\":[");
                foreach (System.IO.FileSystemInfo fsi in retFiles)
                {
                    sb.Append("{\"n\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(fsi.Name) + "\",\"f\":");
                    sb.Append((uint)fsi.Attributes + ",\"s\":" + ((System.IO.FileInfo)fsi).Length + ",\"d\":" + Utils.ToJavaScriptTime(fsi.LastWriteTime) + "},");
                }
                if (retFiles.Count != 0)
                {
                    sb.Remove(sb.Length - 1, 1);
                }
                sb.Append("]}");
                return sb.ToString();
            }

            /// <summary>
            /// Builds, or reuses from a small cache, a case-insensitive compiled regular
            /// expression. In extension-list mode ".jpg,png" becomes (\.jpg$)|(\.png$); blank items
            /// and a lone "." are skipped. A null or blank input returns null.
            /// </summary>
            private static System.Text.RegularExpressions.Regex CreateFileSystemEntryFilter(string extListOrRegex, bool alreadyRegex = false)
            {
                if (string.IsNullOrWhiteSpace(extListOrRegex))
                {
                    return null;
                }
                // The cache is searched linearly by the exact input string, so an identical filter
                // requested again reuses the compiled Regex.
                foreach(KeyValuePair<string, System.Text.RegularExpressions.Regex> kvp in _compiledRegex)
                {
                    if (kvp.Key == extListOrRegex)
                    {
                        return kvp.Value;
                    }
                }
                var sb = new System.Text.StringBuilder();
                if (!alreadyRegex)
                {
                    string[] extList = extListOrRegex.Split(',');
                    foreach (string ext in extList)
                    {
                        string e = ext;
                        System.Boolean isFirst = sb.Length == 0;
                        if (string.IsNullOrWhiteSpace(e))
                        {
                            continue;
                        }
                        if (e.StartsWith("."))
                        {
                            if (e.Length < 2)
                            {
                                continue;
                            }
                            e = e.Substring(1); // trim the '.'
                        }
                        // isFirst is read before any separator is written, so no leading '|'
                        // appears even when earlier items were skipped.
                        if (!isFirst)
                        {
                            sb.Append('|');
                        }
                        sb.Append("(\\.");
                        sb.Append(e);
                        sb.Append("$)");
                    }
                }
                else
                {
                    sb.Append(extListOrRegex);
                }
                var ret = new System.Text.RegularExpressions.Regex(sb.ToString(), System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
                _compiledRegex.Add(new KeyValuePair<string, System.Text.RegularExpressions.Regex>(extListOrRegex, ret));
                return ret;
            }
            /// <summary>
            /// Holds at most five recent compiled filters. The buffer is static and shared by every
            /// caller.
            /// </summary>
            private static readonly CircularBuffer< KeyValuePair<string, System.Text.RegularExpressions.Regex> > _compiledRegex = new CircularBuffer< KeyValuePair<string, System.Text.RegularExpressions.Regex> >(5);

            /// <summary>
            /// Lists logical drives as indented JSON. typeMask selects drive types by the bits from
            /// DriveTypeFromClrDriveType; the default of -1 keeps every known type, and 3 keeps
            /// only fixed and removable drives.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static string GetAllDrives(int typeMask = -1)
            {
                var ret = new List<DriveInfo>();
                foreach (string driveNm in System.IO.Directory.GetLogicalDrives())
                {
                    System.IO.DriveInfo di = new System.IO.DriveInfo(driveNm);
                    var kioDi = new DriveInfo();
                    int driveType = DriveInfo.DriveTypeFromClrDriveType(di.DriveType);
                    // Types that map to 0 never match a mask and are skipped, as are names shorter
                    // than two characters.
                    if ((driveType & typeMask) == 0 || di.Name.Length < 2)
                    {
                        continue;
                    }
                    // "C:\" is reported as "C:".
                    kioDi.Name = di.Name.TrimEnd('\\', '/');
                    kioDi.DriveType = driveType;
                    // Size and label reads that throw, such as on a drive with no media, leave the
                    // defaults (-1 and an empty label) instead of failing the whole list.
                    try
                    {
                        kioDi.Size = di.TotalSize;
                    }
                    catch (Exception)
                    {
                    }
                    // Drive "A:" whose size could not be read is left out of the result; every
                    // other drive is added even when some of its values are unavailable.
                    if (kioDi.Name != "A:" || kioDi.Size != -1)
                    {
                        try
                        {
                            kioDi.SizeAvailable = di.AvailableFreeSpace;
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            kioDi.Label = di.VolumeLabel;
                        }
                        catch (Exception)
                        {
                        }
                        ret.Add(kioDi);
                    }
                }
                return JsonConvert.SerializeObject(ret, Formatting.Indented);
            }

            /// <summary>
            /// Describes the path as a file whether or not it exists. Exists is false and Length is
            /// 0 for a missing file, so callers must check Exists.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static string GetFileDetails(string filepath)
            {
                if (string.IsNullOrEmpty(filepath))
                {
                    throw new ArgumentException("Invalid filepath value.", "filepath");
                }
                System.IO.FileInfo fi = null;
                try
                {
                    fi = new System.IO.FileInfo( new Uri(filepath).LocalPath );
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(String.Format("Invalid filepath value ('{0}').", filepath), "filepath", ex);
                }
                if (fi == null)
                {
                    throw new System.IO.FileNotFoundException(String.Format("File '{0}' not found.", filepath));
                }

                var ret = new FileInfo();
                ret.Path = fi.FullName;
                ret.URI = new Uri(fi.FullName).AbsoluteUri;
                ret.Name = fi.Name;
                ret.Exists = fi.Exists;
                ret.IsFile = true;
                ret.IsDirectory = false;
                ret.IsHidden = fi.Attributes.HasFlag(System.IO.FileAttributes.Hidden);
                ret.Length = fi.Exists ? fi.Length : 0;
                return ret.ToString();
            }
            /// <summary>
            /// Like GetFileDetails but for a directory: the entry is always marked as a directory
            /// with a length of 0, and Exists reports whether it is actually there.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static string GetDirectoryDetails(string path)
            {
                if (string.IsNullOrEmpty(path))
                {
                    throw new ArgumentException("Invalid path value.", "path");
                }
                System.IO.DirectoryInfo di = null;
                try
                {
                    di = new System.IO.DirectoryInfo(new Uri(path).LocalPath);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(String.Format("Invalid path value ('{0}').", path), "path", ex);
                }
                if (di == null)
                {
                    throw new System.IO.FileNotFoundException(String.Format("Directory '{0}' not found.", path));
                }

                var ret = new FileInfo();
                ret.Path = di.FullName;
                ret.URI = new Uri(di.FullName).AbsoluteUri;
                ret.Name = di.Name;
                ret.Exists = di.Exists;
                ret.IsFile = false;
                ret.IsDirectory = true;
                ret.IsHidden = di.Attributes.HasFlag(System.IO.FileAttributes.Hidden);
                ret.Length = 0;
                return ret.ToString();
            }

            /// <summary>
            /// Returns false when the directory already exists and true after creating it,
            /// including any missing parent directories.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool CreateDirectory(string dirPath)
            {
                if (string.IsNullOrEmpty(dirPath))
                {
                    throw new ArgumentException("Invalid dirPath value.", "dirPath");
                }
                try
                {
                    dirPath = new Uri(dirPath).LocalPath;
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(String.Format("Invalid dirPath value ('{0}').", dirPath), "dirPath", ex);
                }

                if (System.IO.Directory.Exists(dirPath))
                {
                    return false;
                }
                System.IO.Directory.CreateDirectory(dirPath);
                return true;
            }
            /// <summary>
            /// Returns false when the directory does not exist. Otherwise the removal is delegated
            /// to Utils.DeleteDirectory, and true is returned once that call completes without
            /// throwing.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool DeleteDirectory(string dirPath)
            {
                if (string.IsNullOrEmpty(dirPath))
                {
                    throw new ArgumentException("Invalid dirPath value.", "dirPath");
                }
                try
                {
                    dirPath = new Uri(dirPath).LocalPath;
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(String.Format("Invalid dirPath value ('{0}').", dirPath), "dirPath", ex);
                }

                if (!System.IO.Directory.Exists(dirPath))
                {
                    return false;
                }
                Utils.DeleteDirectory(dirPath);
                return true;
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            // from and to can be a dir to another dir, or a file to a new file name
            public static void MoveDirectory(string from, string to)
            {
                // Both paths pass through URI normalisation; any exception from Directory.Move,
                // such as a missing source, propagates to the page as an invocation failure.
                System.IO.Directory.Move(new Uri(from).LocalPath, new Uri(to).LocalPath);
            }

            /// <summary>
            /// Creates an empty file. It returns false when the file already exists, and creates
            /// the parent directory first when createDir is true.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool CreateFile(string filePath, bool createDir = false)
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ArgumentException("Invalid filePath value.", "filePath");
                }
                try
                {
                    filePath = new Uri(filePath).LocalPath;
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(String.Format("Invalid filePath value ('{0}').", filePath), "filePath", ex);
                }

                if (System.IO.File.Exists(filePath))
                {
                    return false;
                }
                if (createDir)
                {
                    string dir = System.IO.Path.GetDirectoryName(filePath);
                    if (!System.IO.Directory.Exists(dir))
                    {
                        // The local directory path from GetDirectoryName is passed back through
                        // CreateDirectory, which runs it through the URI conversion again.
                        CreateDirectory(dir);
                    }
                }
                // File.Create returns an open stream, which is disposed at once so the new empty
                // file is not left locked.
                System.IO.File.Create(filePath).Dispose();
                return true;
            }
            /// <summary>
            /// Returns false when the file does not exist, and true after deleting it.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool DeleteFile(string filePath)
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ArgumentException("Invalid filePath value.", "filePath");
                }
                try
                {
                    filePath = new Uri(filePath).LocalPath;
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(String.Format("Invalid filePath value ('{0}').", filePath), "filePath", ex);
                }

                if (!System.IO.File.Exists(filePath))
                {
                    return false;
                }
                // remove File "archive" attribute if it's present
                System.IO.File.SetAttributes(filePath, System.IO.FileAttributes.Normal);
                // The attributes are reset just before deleting, which also clears a read-only
                // flag that could otherwise make the delete fail.
                System.IO.File.Delete(filePath);
                return true;
            }
            /// <summary>
            /// Paths are normalised the same way as for MoveDirectory; File.Move exceptions reach
            /// the page as invocation failures.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static void MoveFile(string from, string to)
            {
                System.IO.File.Move(new Uri(from).LocalPath, new Uri(to).LocalPath);
            }

            /// <summary>
            /// Reads count bytes starting at offset skip. The whole range must lie inside the file:
            /// for a 100-byte file, skip 90 with count 10 is accepted, while count 11 throws.
            /// </summary>
            private static byte[] ReadFileBytes(string filepath, long skip, int count)
            {
                if (string.IsNullOrEmpty(filepath))
                {
                    throw new ArgumentException("Invalid filepath value.", "filepath");
                }
                System.IO.FileInfo fi = null;
                try
                {
                    fi = new System.IO.FileInfo(filepath = new Uri(filepath).LocalPath);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(String.Format("Invalid filepath value ('{0}').", filepath), "filepath", ex);
                }
                if (fi == null || !fi.Exists)
                {
                    throw new System.IO.FileNotFoundException(String.Format("File '{0}' not found.", filepath));
                }
                if (skip < 0 || skip > fi.Length)
                {
                    throw new ArgumentException("Invalid skip value; skip cannot be less than 0 or greater than the size of the file.", "skip");
                }
                if (count < 0 || (skip + count) > fi.Length)
                {
                    throw new ArgumentException("Invalid count value; count cannot be less than 0 or greater than the size of the file minus skip.", "count");
                }

                using (System.IO.FileStream fs = System.IO.File.OpenRead(filepath))
                {
                    // seek
                    fs.Position = skip;

                    // read
                    byte[] d = new byte[count];
                    // A single Read call is made; its return value is not checked.
                    fs.Read(d, 0, d.Length);

                    return d;
                }
            }
            /// <summary>
            /// Each byte is widened to an int from 0 to 255, because int[] is the array type the
            /// bridge can carry.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static int[] ReadFileData(string filepath, long skip, int count)
            {
                byte[] fileData = ReadFileBytes(filepath, skip, count);
                int[] d = new int[fileData.LongLength];
                for (long i = 0; i < fileData.LongLength; i++)
                {
                    d[i] = fileData[i];
                }
                return d;
            }
            /// <summary>
            /// The same range rules apply; the bytes are returned as one base64 string.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static string ReadFileDataBase64(string filepath, long skip, int count)
            {
                byte[] fileData = ReadFileBytes(filepath, skip, count);
                return Convert.ToBase64String(fileData);
            }
            /// <summary>
            /// Reads text from an existing file. maxChars 0 returns an empty string, a negative
            /// value reads the whole file, and a positive value reads up to that many characters.
            /// encoding is matched case-insensitively against the names from Encoding.GetEncodings,
            /// such as "utf-8", and an unknown name throws.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static string ReadFileText(string filepath, int maxChars = -1, string encoding = null, bool useByteOrderMarks = true)
            {
                if (string.IsNullOrEmpty(filepath))
                {
                    throw new ArgumentException("Invalid filepath value.", "filepath");
                }
                System.IO.FileInfo fi = null;
                try
                {
                    fi = new System.IO.FileInfo(filepath = new Uri(filepath).LocalPath);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(String.Format("Invalid filepath value ('{0}').", filepath), "filepath", ex);
                }
                if (fi == null || !fi.Exists)
                {
                    throw new System.IO.FileNotFoundException(String.Format("File '{0}' not found.", filepath));
                }

                // With no encoding given, Encoding.Default is used. useByteOrderMarks lets a
                // byte-order mark at the start of the file override it.
                System.Text.Encoding enc = System.Text.Encoding.Default;
                if (!string.IsNullOrEmpty(encoding))
                {
                    System.Text.EncodingInfo[] allEncodings = System.Text.Encoding.GetEncodings();
                    System.Text.EncodingInfo einf = allEncodings.FirstOrDefault(ei => string.Compare(ei.Name, encoding, true) == 0);
                    if (einf == null || (enc = einf.GetEncoding()) == null)
                    {
                        throw new ArgumentException("Invalid filepath value.", "filepath");
                    }
                }

                using (System.IO.FileStream fs = System.IO.File.OpenRead(filepath))
                using (var sr = new System.IO.StreamReader(fs, enc, useByteOrderMarks, 1024, true))
                {
                    if (maxChars == 0)
                    {
                        return String.Empty;
                    }
                    if (maxChars < 0)
                    {
                        return sr.ReadToEnd();
                    }

                    // ReadBlock keeps reading until maxChars characters or the end of the file, so
                    // a short result means the file had fewer characters left.
                    char[] buf = new char[maxChars];
                    int readAmnt = sr.ReadBlock(buf, 0, maxChars);
                    if (readAmnt < 1)
                    {
                        return String.Empty;
                    }
                    return new string(buf, 0, readAmnt);
                }
            }

            /// <summary>
            /// Writes bytes to a file that must already exist. With append false the file is
            /// recreated and truncated before the data check, so an empty or null data array leaves
            /// it empty. Each int is truncated to a byte.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static void WriteFileData(string filepath, int[] data, bool append)
            {
                if (string.IsNullOrEmpty(filepath))
                {
                    throw new ArgumentException("Invalid filepath value.", "filepath");
                }
                System.IO.FileInfo fi = null;
                try
                {
                    fi = new System.IO.FileInfo(filepath = new Uri(filepath).LocalPath);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(String.Format("Invalid filepath value ('{0}').", filepath), "filepath", ex);
                }
                if (fi == null || !fi.Exists)
                {
                    throw new System.IO.FileNotFoundException(String.Format("File '{0}' not found.", filepath));
                }

                // OpenWrite opens at position 0, so append mode relies on the Seek to the end
                // below.
                using (System.IO.FileStream rs = append ? System.IO.File.OpenWrite(filepath) : System.IO.File.Create(filepath))
                {
                    if (append)
                    {
                        rs.Seek(0, System.IO.SeekOrigin.End);
                    }
                    if (data == null || data.Length < 1)
                    {
                        return;
                    }
                    // Unchecked casts keep only the low byte, so 256 is written as 0.
                    byte[] d = data.ToList().ConvertAll(i => { return (byte)i; }).ToArray();
                    rs.Write(d, 0, d.Length);
                }
            }
            /// <summary>
            /// Text counterpart of WriteFileData, with the same existence requirement and the same
            /// truncation when append is false. Encoding names are resolved as in ReadFileText.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static void WriteFileText(string filepath, string data, bool append, string encoding = null)
            {
                if (string.IsNullOrEmpty(filepath))
                {
                    throw new ArgumentException("Invalid filepath value.", "filepath");
                }
                System.IO.FileInfo fi = null;
                try
                {
                    fi = new System.IO.FileInfo(filepath = new Uri(filepath).LocalPath);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(String.Format("Invalid filepath value ('{0}').", filepath), "filepath", ex);
                }
                if (fi == null || !fi.Exists)
                {
                    throw new System.IO.FileNotFoundException(String.Format("File '{0}' not found.", filepath));
                }

                System.Text.Encoding enc = System.Text.Encoding.Default;
                if (!string.IsNullOrEmpty(encoding))
                {
                    System.Text.EncodingInfo[] allEncodings = System.Text.Encoding.GetEncodings();
                    System.Text.EncodingInfo einf = allEncodings.FirstOrDefault(ei => string.Compare(ei.Name, encoding, true) == 0);
                    if (einf == null || (enc = einf.GetEncoding()) == null)
                    {
                        throw new ArgumentException("Invalid filepath value.", "filepath");
                    }
                }

                // Opened at its end when appending, so the writer sees a stream past its start and writes no second preamble.
                using (System.IO.FileStream rs = append ? System.IO.File.Open(filepath, System.IO.FileMode.Append) : System.IO.File.Create(filepath))
                using (var sw = new System.IO.StreamWriter(rs, enc, 1024, true))
                {
                    // FileMode.Append already places the stream at the end, so this Seek leaves
                    // the position unchanged.
                    if (append)
                    {
                        rs.Seek(0, System.IO.SeekOrigin.End);
                    }
                    if (data == null || data.Length < 1)
                    {
                        return;
                    }
                    sw.Write(data);
                }
            }
            /// <summary>
            /// The base64 is decoded before the file is touched, so malformed input throws
            /// FormatException without altering the file. The existence and truncation rules match
            /// WriteFileData.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static void WriteFileDataBase64(string path, string base64Data, bool append)
            {
                byte[] d = Convert.FromBase64String(base64Data);
                System.IO.FileInfo fi = null;
                try
                {
                    fi = new System.IO.FileInfo(path = new Uri(path).LocalPath);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(String.Format("Invalid filepath value ('{0}').", path), "path", ex);
                }
                if (fi == null || !fi.Exists)
                {
                    throw new System.IO.FileNotFoundException(String.Format("File '{0}' not found.", path));
                }

                using (System.IO.FileStream rs = append ? System.IO.File.OpenWrite(path) : System.IO.File.Create(path))
                {
                    if (append)
                    {
                        rs.Seek(0, System.IO.SeekOrigin.End);
                    }
                    if (d == null || d.Length < 1)
                    {
                        return;
                    }
                    rs.Write(d, 0, d.Length);
                }
            }

            /// <summary>
            /// Returns the session temporary data directory as configured in Globals, without
            /// creating it or checking it.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Medium)] // purposely requireCall rather than requireRead
            public static string GetSessionTempDir()
            {
                return Globals.DefaultSessionTempDataDirectory;
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)] // purposely requireCall rather than requireRead
            public static string GenerateSessionTempFilepath(string ext)
            {
                // Appends a 32-digit hexadecimal GUID without hyphens and the given extension to
                // the directory string. For example, ".pdf" gives the directory followed by 32 hex
                // digits and ".pdf". No separator is inserted between the directory and the name.
                return GetSessionTempDir() + System.Guid.NewGuid().ToString("N") + ext;
            }
        }

        /// <summary>
        /// Application-level features exposed to pages under the name "KioApp". Like KioUtils, it
        /// keeps the calling browser and frame in static fields between OnBeforeCall and
        /// OnAfterCall, and several methods read _currentBrowser, so they work only within a
        /// dispatched call.
        /// </summary>
        internal static class KioApp_JS
        {
            /// <summary>
            /// Valid only while a call is running; OnAfterCall resets both fields to null.
            /// </summary>
            private static Client.KioBrowser _currentBrowser = null;
            private static KioBrowserFrame _currentFrame = null;
            public static bool OnBeforeCall(KioBrowserFrame fr, string url, string name, KioScriptingUrlACL.AclActions aclLevels)
            {
                _currentFrame = fr;
                _currentBrowser = fr.Browser;
                return true;
            }
            public static void OnAfterCall()
            {
                _currentFrame = null;
                _currentBrowser = null;
            }
            /// <summary>
            /// Still collected by reflection, because int is a supported return type; a call that
            /// gets this far receives the exception text as an invocation failure.
            /// </summary>
            public static int GetRev()
            {
                // NOTE: this MUST be handled inside of KioBrowser.cs logic or else KioApp.js will appear to be corrupt to the calling webpage
                throw new NotImplementedException("This should never be called since it is handled directly in the renderer before making it this far.");
            }

            /// <summary>
            /// Returns the named page URL after URL substitution. Only "StartPage" and
            /// "DefaultPage" are known; any other name, including null, throws.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public static string GetProperty(string name)
            {
                switch (name ?? "")
                {
                    case "StartPage":
                        return KioJavaScript.KioApp_JS.DoUrlSubstitution(Globals.Settings.userSession.MainDisplay.startPage, Shared.Globals.UrlReplacementMode.UriUnescaped);
                    case "DefaultPage":
                        return KioJavaScript.KioApp_JS.DoUrlSubstitution(_currentBrowser.GetDefaultPage(), Shared.Globals.UrlReplacementMode.UriUnescaped);
                }
                throw new ArgumentException(String.Format("Unknown property '{0}'", name ?? "[NULL]"), "name");
            }
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public static bool IsSessionActive()
            {
                return UserSession.Active;
            }
            /// <summary>
            /// Returns null when there is no statistics session.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public static string GetSessionId()
            {
                if (UserSession.StatsSession == null)
                {
                    return null;
                }
                return UserSession.StatsSession.SessionId.ToString();
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void BeginSession()
            {
                UserSession.Begin(false);
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void EndSession()
            {
                UserSession.End();
            }
            /// <summary>
            /// Opens the default virtual keyboard on the calling browser's window with empty
            /// element details.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void StartKeyboard()
            {
                UserInterface.StartKeyboard(_currentBrowser.ParentWnd, KioSettings.UserInterface.VirtualKeyboardType.Default, "", "", "", "", "", false);
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void CloseKeyboard()
            {
                UserInterface.CloseKeyboard();
            }
            [MethodSecurityAttribute(MethodSecurity.Low)]
            public static bool IsKeyboardShowing()
            {
                return UserInterface.IsKeyboardShowing();
            }
            /// <summary>
            /// The window type enum reaches the page as its underlying integer.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.None)]
            public static KioBrowserWndType GetKioBrowserWndType()
            {
                return _currentBrowser.ParentWnd.WndType;
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static string GetDataDir()
            {
                return Globals.DefaultDataDirectory;
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static string GetUserDataDir()
            {
                return Globals.DefaultUserDataDirectory;
            }
            /// <summary>
            /// The main window uses the first configured attract display, and other windows use
            /// their own secondary display settings. The literal string "null" is returned unless
            /// that display is in SimpleLooper mode, so the page always receives parseable JSON.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static string GetSimpleLooperSettings()
            {
                KioSettings.UserSession.AttractDisplay attrDispl = null;
                if (_currentBrowser.ParentWnd.IsMainWnd)
                {
                    if (Globals.Settings.userSession.attractDisplays.Count > 0)
                    {
                        attrDispl = Globals.Settings.userSession.attractDisplays[0];
                    }
                }
                else
                {
                    attrDispl = _currentBrowser.ParentWnd.SecondaryDisplaySettings;
                }
                if (attrDispl != null && attrDispl.attractMode == KioSettings.UserSession.AttractDisplay.AttractModes.SimpleLooper)
                {
                    return JsonConvert.SerializeObject(attrDispl.simpleLooper, Formatting.None, Utils.GetJSONSerializerSettings());
                }
                return "null";
            }
            /// <summary>
            /// Only toolbar browsers may call this; for others an InvalidOperationException reaches
            /// the page as an invocation failure. An empty string is returned when the toolbar has
            /// no settings.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static string GetToolbarSettings()
            {
                if (!_currentBrowser.IsToolbar)
                {
                    throw new InvalidOperationException("GetToolbarSettings can only be called from a toolbar window.");
                }

                DockedUIToolbar dui = (DockedUIToolbar)_currentBrowser.ParentDockedBrowser.Settings;
                if (dui == null)
                {
                    return "";
                }
                string retVal = JsonConvert.SerializeObject(dui, Formatting.None, Utils.GetJSONSerializerSettings());

                // Substitution runs over the serialized JSON text, so placeholders anywhere in the
                // settings are replaced.
                retVal = Shared.Globals.UrlReplacement.DoUrlSubsitution(retVal, Shared.Globals.UrlReplacementMode.UriUnescaped);

                return retVal;
            }

            /// <summary>
            /// Walks every browser window whose type matches wndTypeMask, applies the visibility
            /// change to matching docked elements and returns the total number of elements whose
            /// DoShowState returned true.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static int SetDockedElementsVisible(bool? v = null, string name = null, DockedElementTypeMask elTypeMask = (DockedElementTypeMask)(-1), Client.KioBrowserWndType wndTypeMask = KioBrowserWndType.Any)
            {
                int elCount = 0;
                foreach (KioBrowserWnd wnd in Client.Globals.BrowserWndList)
                {
                    // A window is skipped when its type shares no bit with the mask, that is when
                    // the bitwise AND equals Invalid.
                    if ((wnd.WndType & wndTypeMask) == Client.KioBrowserWndType.Invalid)
                    {
                        continue;
                    }
                    elCount += _SetDockedElementsVisible(wnd, v, name, elTypeMask);
                }
                return elCount;
            }
            /// <summary>
            /// Sets DynamicallyVisible on the docked elements of one window that match name,
            /// case-insensitively, and elTypeMask. Elements whose value already equals v are
            /// skipped, and null == null counts as equal. Returns how many changed elements report
            /// true from DoShowState.
            /// </summary>
            internal static int _SetDockedElementsVisible(Client.KioBrowserWnd w, bool? v = null, string name = null, DockedElementTypeMask elTypeMask = (DockedElementTypeMask)(-1))
            {
                int retVal = 0;
                for (int i = 0; i < w.DockedElements.Length; i++)
                {
                    KioDockedElement de = w.DockedElements[i];
                    if (de.DynamicallyVisible == v)
                    {
                        continue;
                    }
                    if (name != null && !name.Equals(de.Settings.name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        continue;
                    }
                    // Only Browser, Toolbar and Spacer elements are filtered by the mask; an
                    // element of any other type is always updated.
                    switch (de.Settings.elementType)
                    {
                        case DockedUIElement.ElementTypes.Browser:
                            if ((elTypeMask & DockedElementTypeMask.Browser) == 0)
                            {
                                continue;
                            }
                            break;
                        case DockedUIElement.ElementTypes.Toolbar:
                            if ((elTypeMask & DockedElementTypeMask.Toolbar) == 0)
                            {
                                continue;
                            }
                            break;
                        case DockedUIElement.ElementTypes.Spacer:
                            if ((elTypeMask & DockedElementTypeMask.Spacer) == 0)
                            {
                                continue;
                            }
                            break;
                    }
                    de.DynamicallyVisible = v;
                    if (de.DoShowState(UserSession.Active))
                    {
                        retVal++;
                    }
                }
                // Layout runs only when at least one element reported true, so a call that changes
                // nothing does not relayout the window.
                if (retVal != 0)
                {
                    w.DoLayout();
                }
                return retVal;
            }
            /// <summary>
            /// Bit values combined into elTypeMask. The default of -1 sets every bit and so selects
            /// all three types.
            /// </summary>
            public enum DockedElementTypeMask
            {
                Browser                                                                         = 1 << 0,
                Toolbar                                                                         = 1 << 1,
                Spacer                                                                          = 1 << 2,
            }

            /// <summary>
            /// Only keyboard windows may read these settings; other callers get an
            /// InvalidOperationException.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static string GetHtmlVkSettings()
            {
                if (!_currentBrowser.ParentWnd.IsKeyboard)
                {
                    throw new InvalidOperationException("GetHtmlVkSettings can only be called from a virtual keyboard window.");
                }
                return JsonConvert.SerializeObject(Globals.Settings.userInterface.HtmlVirtKBSettings, Formatting.None, Utils.GetJSONSerializerSettings());
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static string GetHtmlVkLanguage()
            {
                return UserInterface._vkLang;
            }
            /// <summary>
            /// Stores the new language (null becomes an empty string) and, when the keyboard is
            /// showing, restarts the HTML keyboard on its current URL. The restart removes the
            /// language query parameter and moves the fragment's element details into StartKeyboard
            /// arguments.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void SetHtmlVkLanguage(string v)
            {
                // Setting the current value again returns at once, without restarting the
                // keyboard.
                if (UserInterface._vkLang == v)
                {
                    return;
                }
                if (v == null)
                {
                    v = "";
                }
                UserInterface._vkLang = v;
                if (UserInterface.IsKeyboardShowing())
                {
                    string url = UserInterface._vkBrowserWnd.ActiveBrowser.MainFrame.GetUrl();
                    var ub = new UriBuilder(url);
                    System.Collections.Specialized.NameValueCollection qsNv = System.Web.HttpUtility.ParseQueryString(ub.Query);
                    // Rebuilds the query without "language". For example, "?a=1&language=en"
                    // becomes "a=1". Items without a key are kept as value only, and values are
                    // escaped again with EscapeDataString.
                    if (qsNv.Count > 0)
                    {
                        string query = "";
                        for(int i = 0; i < qsNv.Count; i++)
                        {
                            if (qsNv.Keys[i] == "language")
                            {
                                continue;
                            }
                            query += (qsNv.Keys[i] == null ? "" : qsNv.Keys[i] + '=') + Uri.EscapeDataString(qsNv[i]) + '&';
                        }
                        ub.Query = query.TrimEnd('&');
                    }
                    else
                    {
                        ub.Query = "";
                    }
                    string[] segments = ub.Fragment.Remove(0, 1).Split('/'); // remove initial '#'; "/type/tag/id/name" gives an empty first segment
                    ub.Fragment = "";
                    // With "#/text/input/q/search" the segments are ["", "text", "input", "q",
                    // "search"], so the tag, id and name come from indices 2 to 4 and the type
                    // from index 1. Shorter fragments restart the keyboard without element
                    // details.
                    if (segments.Length >= 5)
                    {
                        UserInterface.StartKeyboard(UserInterface._lastVkOwnerWnd, KioSettings.UserInterface.VirtualKeyboardType.HTML, ub.Uri.AbsoluteUri, segments[2], segments[3], segments[4], segments[1], true);
                    }
                    else
                    {
                        UserInterface.StartKeyboard(UserInterface._lastVkOwnerWnd, KioSettings.UserInterface.VirtualKeyboardType.HTML, ub.Uri.AbsoluteUri, "", "", "", "", true);
                    }
                }
            }
            [MethodSecurityAttribute(MethodSecurity.None)]
            public static string GetPdfViewerSettings()
            {
                return JsonConvert.SerializeObject(Globals.Settings.userInterface.pdfViewerSettings, Formatting.None, Utils.GetJSONSerializerSettings());;
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static string GetMediaCaptureSettings()
            {
                return JsonConvert.SerializeObject(Globals.Settings.userInterface.mediaCaptureSettings, Formatting.None, Utils.GetJSONSerializerSettings());;
            }
            /// <summary>
            /// Serializes and deserializes the settings to make a deep copy, so the path
            /// substitutions below change only the copy and not the global settings.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static string GetDriveBrowserSettings()
            {
                KioSettings.UserInterface.DriveBrowserSettings s = JsonConvert.DeserializeObject<KioSettings.UserInterface.DriveBrowserSettings>(JsonConvert.SerializeObject(Globals.Settings.userInterface.driveBrowserSettings, Formatting.None, Utils.GetJSONSerializerSettings()), Utils.GetJSONSerializerSettings());
                // Paths use Local substitution mode, unlike the URI-unescaped mode used by the
                // other getters.
                s.defaultRoot.path = DoUrlSubstitution(s.defaultRoot.path, Shared.Globals.UrlReplacementMode.Local);
                foreach (KioSettings.UserInterface.DriveBrowserSettings.RootPath rp in s.roots)
                {
                    rp.path = DoUrlSubstitution(rp.path, Shared.Globals.UrlReplacementMode.Local);
                }
                return JsonConvert.SerializeObject(s, Formatting.None, Utils.GetJSONSerializerSettings());
            }

            /// <summary>
            /// Prefixes the message with "[JavaScript] " so that page-originated entries stand out
            /// in the log. The warning, error and diagnostic variants below do the same at their
            /// own levels.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void LogInfo(string m)
            {
                Log.Info("[JavaScript] " + m ?? "");
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void LogWarn(string m)
            {
                Log.Warn("[JavaScript] " + m ?? "");
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void LogErr(string m)
            {
                Log.Err("[JavaScript] " + m ?? "");
            }
            [MethodSecurityAttribute(MethodSecurity.None)] // admin sites can always use this no matter what, others can too for the time being
            public static void _LE(string m)
            {
                // Forwards to LogErr, so the page sees the same result while this entry point
                // needs only None security.
                LogErr(m);
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void LogDiag(string m)
            {
                Log.Diag("[JavaScript] " + m ?? "");
            }

            /// <summary>
            /// Calls KioApp.Exit(false) directly, without going through the exit prompt path.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static void Exit()
            {
                KioApp.Exit(false);
            }

            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool ExitPrompt()
            {
                return ExitActionHandler(null);
            }

            /// <summary>
            /// True only when KioApp.ExitActionHandler reports Valid; ExitPrompt passes null for p.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static bool ExitActionHandler(string p)
            {
                return KioApp.ExitActionHandler(p) == KioApp.ExitActionHandlerResult.Valid;
            }

            /// <summary>
            /// Creates an application log entry linked to the current statistics session when there
            /// is one. Null group and message become empty strings. Returns the new entry's id, or
            /// null when the insert fails, which reaches the page as JavaScript null.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static Guid? CreateAppLog(string groupName, string message)
            {
                AppLogEntry appLogEntry = new AppLogEntry() {
                    SessionId = UserSession.StatsSession == null ? (Guid?)null : UserSession.StatsSession.SessionId,
                    GroupName = groupName ?? "",
                    Message = message ?? "",
                };
                if (!ClientStatsHelper.InsertAppLogEntry(appLogEntry))
                {
                    return null;
                }
                return appLogEntry.Id;
            }
            /// <summary>
            /// Attaches a name/value pair to an existing log entry. Returns the new data id, or
            /// null when the insert fails.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static Guid? AddAppLogData(Guid appLogId, string name, string value)
            {
                AppLogData appLogData = new AppLogData(appLogId) {
                    Name = name ?? "",
                    Value = value ?? ""
                };
                if (!ClientStatsHelper.InsertAppLogData(appLogData))
                {
                    return null;
                }
                return appLogData.Id;
            }

            /// <summary>
            /// The mode enum arrives from the page as its underlying integer; when the argument is
            /// explicitly undefined, the declared default of UriUnescaped is used.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static string DoUrlSubstitution(string url, Shared.Globals.UrlReplacementMode mode = Shared.Globals.UrlReplacementMode.UriUnescaped)
            {
                url = Shared.Globals.UrlReplacement.DoUrlSubsitution(url, mode);
                return url;
            }
            /// <summary>
            /// Passes the chosen path straight to UserInterface.DoFileOpenDialogResult.
            /// </summary>
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static void DoFileOpenDialogResult(string path)
            {
                UserInterface.DoFileOpenDialogResult(path);
            }
        }

        /// <summary>
        /// Video-call controls exposed as "KioVidyo". Every method forwards to Client.KioVidyo; the
        /// call results are serialized to compact JSON with the shared serializer settings.
        /// </summary>
        internal static class KioVidyo
        {
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void AnswerCall()
            {
                Client.KioVidyo.AnswerCall();
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void DeclineCall()
            {
                Client.KioVidyo.DeclineCall();
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void Leave()
            {
                Client.KioVidyo.Leave();
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void SetSpeakerVolume(double perc)
            {
                Client.KioVidyo.SetSpeakerVolume(perc);
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static double GetSpeakerVolume()
            {
                return Client.KioVidyo.GetSpeakerVolume();
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void SetMicVolume(double perc)
            {
                Client.KioVidyo.SetMicVolume(perc);
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static double GetMicVolume()
            {
                return Client.KioVidyo.GetMicVolume();
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void MuteSpeaker(bool mute)
            {
                Client.KioVidyo.MuteSpeaker(mute);
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static bool IsSpeakerMuted()
            {
                return Client.KioVidyo.IsSpeakerMuted();
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void MuteMic(bool mute)
            {
                Client.KioVidyo.MuteMic(mute);
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static bool IsMicMuted()
            {
                return Client.KioVidyo.IsMicMuted();
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void SetPreviewMode(Client.KioVidyo.PreviewMode v)
            {
                Client.KioVidyo.SetPreviewMode(v);
            }

            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static string CallUserByEmail(string v)
            {
                return JsonConvert.SerializeObject(Client.KioVidyo.CallUserByEmail(v), Formatting.None, Utils.GetJSONSerializerSettings());
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static string CallUserByDisplayName(string v)
            {
                return JsonConvert.SerializeObject(Client.KioVidyo.CallUserByDisplayName(v), Formatting.None, Utils.GetJSONSerializerSettings());
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static string CallUserByNumber(string v)
            {
                return JsonConvert.SerializeObject(Client.KioVidyo.CallUserByNumber(v), Formatting.None, Utils.GetJSONSerializerSettings());
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static string CallUserById(string v)
            {
                return JsonConvert.SerializeObject(Client.KioVidyo.CallUserById(v), Formatting.None, Utils.GetJSONSerializerSettings());
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static string CallRoomById(string v)
            {
                return JsonConvert.SerializeObject(Client.KioVidyo.CallRoomById(v), Formatting.None, Utils.GetJSONSerializerSettings());
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static string CallRoomByNumber(string v)
            {
                return JsonConvert.SerializeObject(Client.KioVidyo.CallRoomByNumber(v), Formatting.None, Utils.GetJSONSerializerSettings());
            }

            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static string GetUserIdFromEmail(string v)
            {
                return JsonConvert.SerializeObject(Client.KioVidyo.GetUserIdFromEmail(v), Formatting.None, Utils.GetJSONSerializerSettings());
            }
        }

        /// <summary>
        /// Conference-room controls exposed as "KioBrironoCF". They forward to Client.KioBrironoCF,
        /// and JoinRoom returns its result serialized as compact JSON.
        /// </summary>
        internal static class KioBrironoCF
        {
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static string JoinRoom(string v)
            {
                return JsonConvert.SerializeObject(Client.KioBrironoCF.JoinRoom(v), Formatting.None, Utils.GetJSONSerializerSettings());
            }
            [MethodSecurityAttribute(MethodSecurity.High)]
            public static void Leave()
            {
                Client.KioBrironoCF.Leave();
            }
            [MethodSecurityAttribute(MethodSecurity.Medium)]
            public static void SetPreview(bool v)
            {
                Client.KioBrironoCF.SetPreview(v);
            }
        }
    }
}
