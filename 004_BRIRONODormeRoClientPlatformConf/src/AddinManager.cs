/*
 * Finds configuration UI addins on disk, keeps them in an observable list and passes load, save
 * and reset calls on to each one. Load looks in each immediate subdirectory of the default addin
 * directory for files ending in .addin.dll or .addin.exe. It loads each such assembly and creates
 * an instance of every concrete, non-generic class that implements IConfigUIAddin and has a
 * parameterless constructor, wrapping it with the host callbacks. Failures are logged per
 * directory, per file and per type, so one broken addin does not stop the rest. The Raise methods
 * only reach addins that Load has already added.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

using BRIRONO.DormeRo.Client.Platform.Addins.ConfigUI;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

using Microsoft.Win32;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    class AddinManager : PropertyNotifyBase
    {
        IHostUICallbacks hostCallbacks;

        KWObservableCollection<IConfigUIAddin> _loadedAddins;

        internal AddinManager(IHostUICallbacks _hostCallbacks)
        {
            hostCallbacks = _hostCallbacks;

            LoadedAddins = new KWObservableCollection<IConfigUIAddin>();
        }

        /// <summary>
        /// Replacing the whole collection raises a change notification for LoadedAddins so bindings
        /// switch to the new instance.
        /// </summary>
        public KWObservableCollection<IConfigUIAddin> LoadedAddins
        {
            get
            {
                return _loadedAddins;
            }

            set
            {
                _loadedAddins = value;
                OnPropertyChanged("LoadedAddins");
            }
        }

        void LoadCTAddinsFromFile(string addinPath)
        {
            Assembly asm = Assembly.LoadFrom(addinPath);

            // While the assembly's types are enumerated and instantiated, a request to resolve
            // this assembly's full name is answered with the instance already loaded, so
            // references back to it resolve. Any other name returns null so other handlers can
            // answer.
            var resolver = new ResolveEventHandler((s, a) =>
                {
                    if (a.Name == asm.FullName)
                        return asm;

                    return null;
                });

            AppDomain.CurrentDomain.AssemblyResolve += resolver;


            // Keeps only types that Activator.CreateInstance can build without arguments, so
            // abstract classes, open generics and classes without a public parameterless
            // constructor are skipped rather than failing.
            var validTypes =
                from t in asm.GetTypes()
                where t.IsClass &&
                      !t.IsAbstract &&
                      !t.IsGenericTypeDefinition &&
                      typeof(IConfigUIAddin).IsAssignableFrom(t) &&
                      t.GetConstructor(Type.EmptyTypes) != null
                select t;


            foreach (Type t in validTypes)
            {
                try
                {
                    IConfigUIAddin instance = Activator.CreateInstance(t) as IConfigUIAddin;
                    // The wrapper, not the raw instance, goes into LoadedAddins, and it carries
                    // the host callbacks and the source assembly.
                    ConfigUIAddin addin = new ConfigUIAddin(instance, hostCallbacks, asm);

                    // The throw is caught just below and logged like any other failure for this
                    // type, so an addin with an empty id is simply left out.
                    if (addin.UniqueId == Guid.Empty)
                        throw new ArgumentException("UniqueId must be a valid guid, not Guid.Empty.");

                    LoadedAddins.Add(addin);
                }
                catch (Exception e)
                {
                    Log.Err("Error loading addin type '" + t.FullName + "' from '" + addinPath + "':\r\n\r\n" + e.ToString());
                }
            }

            // The handler is removed once every candidate type has been tried.
            AppDomain.CurrentDomain.AssemblyResolve -= resolver;
        }

        public void Load()
        {
            try
            {
                // A missing addin directory means no addins, with nothing logged.
                if (!Directory.Exists(Globals.DefaultAddinDirectory))
                    return;

                // Only subdirectories are scanned, so addin files placed directly in the addin
                // directory are never loaded.
                IEnumerable<string> list = Directory.EnumerateDirectories(Globals.DefaultAddinDirectory);

                foreach (string d in list)
                {
                    var files = new List<string>();
                    try
                    {
                        // Collected into a list first so that an enumeration failure for one
                        // directory is logged and leaves an empty list, and the scan moves on to
                        // the next directory.
                        files.AddRange(Directory.EnumerateFiles(d));
                    }
                    catch (Exception e)
                    {
                        Log.Err("Error 167275144 while loading addins from '" + d + "':\r\n\r\n" + e.ToString());
                    }

                    foreach (string f in files)
                    {
                        try
                        {
                            // we are only interested in files named .addin.dll or .addin.exe
                            if (!f.EndsWith(".addin.dll", StringComparison.CurrentCultureIgnoreCase) &&
                                 !f.EndsWith(".addin.exe", StringComparison.CurrentCultureIgnoreCase))
                                continue;

                            LoadCTAddinsFromFile(f); 
                        }
                        catch (Exception e)
                        {
                            Log.Err("Error 204059745 while loading addins from '" + f + "':\r\n\r\n" + e.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Err("Error 3582645 while loading addins:\r\n\r\n" + e.ToString());
            }
        }

        /// <summary>
        /// Each addin's LoadSettings is isolated, so one throwing addin is logged and the others
        /// still load.
        /// </summary>
        public void RaiseLoadSettings()
        {
            foreach (IConfigUIAddin addin in LoadedAddins)
            {
                try
                {
                    addin.LoadSettings();
                }
                catch (Exception e)
                {
                    Log.Err("Error calling LoadSettings on addin named '" + addin.Name + "':\r\n\r\n" + e.ToString());
                }
            }
        }

        public void RaiseSaveSettings()
        {
            foreach (IConfigUIAddin addin in LoadedAddins)
            {
                try
                {
                    addin.SaveSettings();
                }
                catch (Exception e)
                {
                    Log.Err("Error calling SaveSettings on addin named '" + addin.Name + "':\r\n\r\n" + e.ToString());
                }
            }
        }

        /// <summary>
        /// Unlike load and save, exceptions are not caught here, so a throwing addin stops the loop
        /// and the exception reaches the caller.
        /// </summary>
        public void RaiseResetSettings()
        {
            foreach (IConfigUIAddin addin in LoadedAddins)
                addin.ResetSettings();
        }
    }
}
