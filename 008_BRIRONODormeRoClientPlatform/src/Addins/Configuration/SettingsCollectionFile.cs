using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.Shared.UtilityLib;
using BRIRONO.Shared.UtilityLib.Cryptography;
using BRIRONO.Shared.UtilityLib.ExtensionMethods;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Addins.Configuration
{
    /// <summary>
    /// A collection of setting values (strings, integers, booleans, etc) that can be persisted to a shared disk location. Thread-safe and cross-process-safe for read/write operations.
    /// </summary>
    public sealed class SettingsCollectionFile : SettingsCollectionBase, IDisposable
    {
        [NonSerialized, JsonIgnore]
        private CrossProcessLock @lock;

        /// <summary>
        /// The path to the file that stores the setting values.
        /// </summary>
        [JsonIgnore]
        public string FilePath { get; private set; }

        [NonSerialized, JsonIgnore]
        private FileSystemWatcher fileWatcher;

        /// <summary>
        /// Instances are created only through the static LoadFromDisk, which sets the path, lock
        /// and watcher.
        /// </summary>
        private SettingsCollectionFile() : base()
        {
            this.FilePath = null;
            this.@lock = null;
            this.fileWatcher = null;
        }

        /// <summary>
        /// This only releases the watcher and lock if the caller never called Dispose.
        /// </summary>
        ~SettingsCollectionFile()
        {
            this.Dispose();
        }

        /// <summary>
        /// Release all resources consumed by this object.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Dispose()
        {
            if (this.fileWatcher != null)
            {
                try
                {
                    this.fileWatcher.Dispose();
                }
                catch (Exception) { }
                finally
                {
                    this.fileWatcher = null;
                }
            }

            if (this.@lock != null)
            {
                try
                {
                    ((IDisposable)this.@lock).Dispose();
                }
                catch (Exception) { }
                finally
                {
                    this.@lock = null;
                }
            }

            this.FilePath = null;
        }

        /// <summary>
        /// Attempt to load the settings from the disk. This method is thread-safe and cross-process-safe.
        /// </summary>
        /// <returns>false if the file doesn't exist or an error occurred while loading the data from the disk, otherwise true.</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool LoadFromDisk()
        {
            // The collection is cleared first, so it is empty after any failed load, including
            // when the file does not exist.
            this.Clear();

            if (this.FilePath == null ||
                this.@lock == null ||
                !File.Exists(this.FilePath))
            {
                return false;
            }

            this.@lock.Enter();

            try
            {
                Dictionary<string, SettingValue> dict = null;

                using (StreamReader sr = new StreamReader(this.FilePath, Encoding.UTF8))
                {
                    using (JsonTextReader reader = new JsonTextReader(sr))
                    {
                        JsonSerializer ser = Utils.GetJSONSerializer();
                        dict = ser.Deserialize<Dictionary<string, SettingValue>>(reader);
                    }
                }

                // An empty file deserializes to null and counts as a failed load.
                if (dict == null)
                {
                    return false;
                }

                foreach (string key in dict.Keys)
                {
                    this.Add(key, dict[key]);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Err(string.Format("Error while calling SettingsCollectionFile.LoadFromDisk for file '{0}':\r\n\r\n{1}", this.FilePath, ex.ToString()));
                return false;
            }
            finally
            {
                this.@lock.Exit();
            }
        }

        /// <summary>
        /// Attempt to save the current settings to disk. This method is thread-safe and cross-process-safe.
        /// </summary>
        /// <returns>false if an error occurred while saving the data to disk, otherwise true, even if nothing gets saved because the settings are blank.</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool SaveToDisk()
        {
            if (this.FilePath == null ||
                this.@lock == null)
            {
                return false;
            }

            this.@lock.Enter();

            try
            {
                // Events are turned off during this process's own write, so only changes made by
                // others raise SettingsFileChanged.
                this.fileWatcher.EnableRaisingEvents = false;

                using (StreamWriter sw = new StreamWriter(this.FilePath, false, Encoding.UTF8))
                {
                    using (JsonTextWriter writer = new JsonTextWriter(sw) { Formatting = Formatting.Indented })
                    {
                        JsonSerializer ser = Utils.GetJSONSerializer();
                        // This overrides the shared serializer's setting, so no type names are
                        // written to the file.
                        ser.TypeNameHandling = TypeNameHandling.None;
                        // The path, lock and watcher carry JsonIgnore and are not written; only
                        // the setting values are.
                        ser.Serialize(writer, this);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Err(string.Format("Error while calling SettingsCollectionFile.SaveToDisk for file '{0}':\r\n\r\n{1}", this.FilePath, ex.ToString()));
                return false;
            }
            finally
            {
                this.fileWatcher.EnableRaisingEvents = true;

                this.@lock.Exit();
            }
        }

        /// <summary>
        /// Handlers are raised asynchronously. Because this method is Synchronized, overlapping
        /// watcher events are handled one at a time per instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void fileWatcher_Event(object sender, FileSystemEventArgs e)
        {
            try
            {
                settingsFileChanged.RaiseAsync(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.Err(string.Format("Error while raising event SettingsCollectionFile.SettingsFileChanged for file '{0}':\r\n\r\n{1}", this.FilePath, ex.ToString()));
            }
        }

        /// <summary>
        /// The add and remove accessors swap the delegate with CompareExchange and retry until no
        /// other thread has changed it in between. This avoids taking a lock.
        /// </summary>
        private EventHandler settingsFileChanged = null;
        /// <summary>
        /// Raised whenever the settings file changes on disk.
        /// </summary>
        public event EventHandler SettingsFileChanged { add { EventHandler ev = settingsFileChanged, tmp; do { tmp = ev; ev = System.Threading.Interlocked.CompareExchange(ref settingsFileChanged, (EventHandler)System.Delegate.Combine(tmp, value), tmp); } while (ev != tmp); } remove { EventHandler ev = settingsFileChanged, tmp; do { tmp = ev; ev = System.Threading.Interlocked.CompareExchange(ref settingsFileChanged, (EventHandler)System.Delegate.Remove(tmp, value), tmp); } while (ev != tmp); } }

        /// <summary>
        /// Create a new disk-based settings collection given the path of the file used to store the data.
        /// </summary>
        /// <param name="filePath">A valid file path.</param>
        /// <returns>If filePath is valid, a new instance of SettingsCollectionFile, otherwise null.</returns>
        internal static SettingsCollectionFile LoadFromDisk(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return null;
            }

            SettingsCollectionFile file = new SettingsCollectionFile();

            file.FilePath = filePath;

            // The lock name is "<full type name>_<CRC32 of path>", so processes share a lock only
            // when they pass the same path string. Two different spellings of one file get
            // different locks.
            string lockName = string.Format("{0}_{1}", typeof(SettingsCollectionFile).FullName, Crc32.Compute(filePath));

            // The lock is still held when the instance LoadFromDisk below enters and exits it
            // again, and it is released once in the finally block. A lock that cannot be taken
            // within 5000 ms throws instead of returning null.
            if (!CrossProcessLock.TryEnterLock(lockName, 5000, out file.@lock) ||
                file.@lock == null)
            {
                file.Dispose();

                throw new WaitHandleCannotBeOpenedException("Failed to open settings file lock.");
            }

            try
            {
                // A missing file is not a failure: the collection starts empty and the watcher
                // waits for the file to appear. An existing file that fails to load returns null.
                if (File.Exists(filePath) && !file.LoadFromDisk())
                {
                    file.Dispose();

                    return null;
                }
                else
                {
                    // even if the file doesn't exist yet, let the file watcher listen for when it does
                    file.fileWatcher = new FileSystemWatcher(Path.GetDirectoryName(filePath), Path.GetFileName(filePath));
                    // Size, last-write and creation-time changes all count as a change, so one
                    // save may raise the event more than once.
                    file.fileWatcher.NotifyFilter = (NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime);
                    file.fileWatcher.Changed += file.fileWatcher_Event;
                    file.fileWatcher.Created += file.fileWatcher_Event;
                    file.fileWatcher.Deleted += file.fileWatcher_Event;
                    file.fileWatcher.Renamed += file.fileWatcher_Event;
                    file.fileWatcher.EnableRaisingEvents = true;
                }
            }
            catch (Exception ex)
            {
                Log.Err(string.Format("Error while calling static SettingsCollectionFile.LoadFromDisk for file '{0}':\r\n\r\n{1}", filePath, ex.ToString()));
                file.Dispose();
                return null;
            }
            finally
            {
                // Dispose sets the lock to null, so on the failure paths it was already released
                // there and Exit is skipped.
                if (file.@lock != null)
                {
                    file.@lock.Exit();
                }
            }

            return file;
        }
    }
}
