using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    class DormeRoAddinLoader
        : KioMarshalByRefObject
    {
        protected override LifetimeModes LifetimeMode
        { get { return LifetimeModes.DisposeRequired; } }

        /// <summary>
        /// Runs inside the add-in's domain. Types load only if they are concrete, non-generic
        /// classes implementing IDormeRoAddin with a public parameterless constructor.
        /// </summary>
        public DormeRoAddin[] LoadAddinsFromFile(string addinPath)
        {
            var asm = Assembly.LoadFrom(addinPath);
            // Resolves by-name requests for the add-in's own assembly back to the instance loaded
            // from its path, since LoadFrom context loads are not found through a plain name
            // lookup.
            ResolveEventHandler appDomChk = (s, a) =>
                {
                    if (a.Name == asm.FullName) return asm;
                    return null;
                };
            AppDomain.CurrentDomain.AssemblyResolve += appDomChk;
            // The query is lazy; GetTypes runs during the foreach, while the resolve handler is
            // attached.
            var addinTypes =
                from t in asm.GetTypes()
                where
                t.IsClass &&
                !t.IsAbstract &&
                !t.IsGenericTypeDefinition &&
                typeof(IDormeRoAddin).IsAssignableFrom(t) &&
                t.GetConstructor(Type.EmptyTypes) != null
                select t;
            var addins = new List<DormeRoAddin>();
            foreach (var addinType in addinTypes)
            {
                try
                {
                    var addin = Activator.CreateInstance(addinType) as IDormeRoAddin;
                    // Each add-in is wrapped in a DormeRoAddin created in this same domain, which
                    // the host then calls across the boundary.
                    var wrapper = (DormeRoAddin)AppDomain.CurrentDomain.CreateInstanceAndUnwrap(typeof(DormeRoAddin).Assembly.FullName, typeof(DormeRoAddin).FullName);
                    wrapper.Init(addin);
                    addins.Add(wrapper);
                }
                catch (Exception ex)
                { Log.Err($"Error 8152767 while loading addin type '{addinType.FullName}' from '{addinPath}':\r\n\r\n{ex}"); }
            }
            // Not removed if GetTypes throws, because the detach is not inside a finally block.
            AppDomain.CurrentDomain.AssemblyResolve -= appDomChk;
            return addins.ToArray();
        }
    }
}
