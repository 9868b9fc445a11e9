/*
 * Keeps the client's settings as nine section objects. It saves them as JSON and reads them back,
 * writing each save to a temporary file before it replaces the real one. It merges two settings
 * objects through Json.NET's JSON merge. It exports and imports a tar package whose entries are
 * METADATA, the settings JSON and, optionally, ASSETS.ZIP holding the files under
 * KioSettingsPackageMetaData.ExportedPaths. An import checks the entry order, writes the incoming
 * settings (merged with the current file when the package asks for it) and then unpacks the
 * assets. One KioSettingsPackageStatus object carries progress counters, the cancel request, the
 * finish flag and any error between these methods and their caller.
 */
using System;
using System.ServiceProcess;
using Newtonsoft.Json;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BRIRONO.DormeRo.Client.Platform.Shared.TarCS;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using System.Printing;
using System.Windows.Forms;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserSession;
using BRIRONO.Shared.UtilityLib;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal partial class KioSettings : PropertyNotifyBase
    {
        /// <summary>
        /// Initial value of __version; it is written to JSON under the name "_version".
        /// </summary>
        internal const int SETTINGSCLASSVERSION = 16;

        /// <summary>
        /// The negative Order values place _saveId, _version and _appRev ahead of the settings
        /// sections in the written JSON.
        /// </summary>
        [JsonProperty(Order = -1000)]
        public string _saveId { get { return __saveId; } set { __saveId = value; OnPropertyChanged("_saveId"); } }

        /// <summary>
        /// Starts empty; ToJSONFile replaces it with a ZBase32-encoded new GUID unless updateSaveId
        /// is false, and ExportPackage sets it to the package's SaveId.
        /// </summary>
        private string __saveId = string.Empty;

        /// <summary>
        /// Read-only to callers; Json.NET reads and writes the private field below instead, so
        /// loading a file restores the version stored in it.
        /// </summary>
        [JsonIgnore]
        public int _version { get { return __version; } }

        [JsonProperty("_version", Order = -900)]
        private int __version = SETTINGSCLASSVERSION;

        /// <summary>
        /// This property has only a getter, so the constant is written on every save but any value
        /// in a loaded file is not stored back.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, Order = -800)]
        public int _appRev { get { return 1595; } }

        /// <summary>
        /// Each section setter below raises OnPropertyChanged with the property's own name, so
        /// replacing a whole section is reported as one change.
        /// </summary>
        private Browser _browserSettings;
        public Browser browser { get { return _browserSettings; } set { _browserSettings = value; OnPropertyChanged("browser"); } }

        private General _generalSettings;
        public General general { get { return _generalSettings; } set { _generalSettings = value; OnPropertyChanged("general"); } }

        private UserSession _userSessionSettings;
        public UserSession userSession { get { return _userSessionSettings; } set { _userSessionSettings = value; OnPropertyChanged("userSession"); } }

        private UserInput _userInput;
        public UserInput userInput { get { return _userInput; } set { _userInput = value; OnPropertyChanged("userInput"); } }

        private Security _security;
        public Security security { get { return _security; } set { _security = value; OnPropertyChanged("security"); } }

        private UserInterface _userInterface;
        public UserInterface userInterface { get { return _userInterface; } set { _userInterface = value; OnPropertyChanged("userInterface"); } }

        private Devices _devices;
        public Devices devices { get { return _devices; } set { _devices = value;OnPropertyChanged("devices"); } }

        private KioWareServer _kwserver;
        public KioWareServer kwServer { get { return _kwserver; } set {_kwserver = value; OnPropertyChanged("kwServer"); } }

        private Communication _communication;
        public Communication communication { get { return _communication; } set { _communication = value;OnPropertyChanged("communication"); } }


        /// <summary>
        /// Builds all nine sections and then runs OnDeserialized by hand, so a new instance passes
        /// through the same hook that deserialization uses.
        /// </summary>
        public KioSettings()
        {
            browser = new Browser();
            general = new General();
            userSession = new UserSession();
            userInput = new UserInput();
            security = new Security();
            userInterface = new UserInterface();
            devices = new Devices();
            kwServer = new KioWareServer();
            communication = new Communication();
            // The static flag is true only for the duration of this OnDeserialized call.
            _callingOnDeserializedFromConstructor = true;
            OnDeserialized(new StreamingContext());
            _callingOnDeserializedFromConstructor = false;
        }

        /// <summary>
        /// Returns the whole settings tree as JSON, built with the same serializer settings as
        /// ToJSON.
        /// </summary>
        public override string ToString()
        {
            return ToJSON();
        }

        public string ToJSON()
        {
            return JsonConvert.SerializeObject(this, Utils.GetJSONSerializerSettings());
        }

        /// <summary>
        /// Writes to filePath + ".kwtemp" and then hands the file to Utils.VerifyMoveJsonFile; if
        /// that returns false or anything throws, the save is retried. The loop tries 11 times in
        /// all (tries 0 through 10), sleeping 10 ms between attempts, and then throws with the last
        /// exception, if there was one.
        /// </summary>
        public void ToJSONFile(string filePath, bool updateSaveId = true)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));

            var tmpFilePath = filePath + ".kwtemp";
            var tries = 0;

            while (true)
            {
                Exception retex = null;
                try
                {
                    using (var fstr = new StreamWriter(tmpFilePath, false, Encoding.UTF8))
                    using (JsonTextWriter writer = new JsonTextWriter(fstr))
                    {
                        writer.Formatting = Formatting.Indented;

                        JsonSerializer serializer = Utils.GetJSONSerializer();

                        // edge case, this will get hit when the settings file changes on disk outside KioWare
                        // this is done bc KioWare adds a saveId to the kios file... basically saying "this settings file has been seen by me on this version"
                        if (updateSaveId)
                            _saveId = ZBase32Encoder.Encode(Guid.NewGuid().ToByteArray());

                        // The saveId above is set inside the loop, so every retry writes a newly
                        // generated id.
                        serializer.Serialize(writer, this, typeof(KioSettings));
                    }

                    // Leaves the loop only when the move is confirmed; a false result with no
                    // exception still counts as a failed attempt.
                    if (Utils.VerifyMoveJsonFile(tmpFilePath, filePath)) break;
                }
                catch(Exception ex)
                {
                    retex = ex;
                }

                if (tries == 10) throw new Exception("Could not update settings file: " + filePath + ", from temp: " + tmpFilePath + (retex != null ? ". " + retex : ""));
                System.Threading.Thread.Sleep(10);
                tries++;
            }
        }

        /// <summary>
        /// Static, so the flag is shared by every instance and every thread.
        /// </summary>
        static bool _callingOnDeserializedFromConstructor = false;

        /// <summary>
        /// When true, FromJSONFile rewrites the file it just loaded, keeping the saveId that was
        /// read from it.
        /// </summary>
        static bool _writeOutAfterLoading = false;
        /// <summary>
        /// Parses the file into a JObject first, so OnLoadComplete receives the raw JSON next to
        /// the typed object. A root that is not a JSON object leaves jspro null, and the ToObject
        /// call then throws.
        /// </summary>
        public static KioSettings FromJSONFile(string filePath)
        {
            KioSettings ks = null;

            using (var fstr = Utils.OpenLockedFile(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader reader = new StreamReader(fstr, Encoding.UTF8))
            using (JsonTextReader jsReader = new JsonTextReader(reader))
            {
                JObject jspro = JToken.ReadFrom(jsReader) as JObject;

                JsonSerializer serializer = Utils.GetJSONSerializer();

                 
                    ks = jspro.ToObject<KioSettings>(serializer);
                    ks.OnLoadComplete(jspro);
                    // Cleared after OnLoadComplete, so changes made during loading do not leave a
                    // freshly loaded instance marked as modified.
                    ks.Dirty = false;
            
              

            }

            // Runs after the using block, so the read handle on filePath is closed before the file
            // is rewritten.
            if (_writeOutAfterLoading)
            {
                try
                {
                    // Passing false keeps the saveId read from the file; a failed rewrite is only
                    // logged, and the loaded settings are still returned.
                    ks.ToJSONFile(filePath, false);
                }
                catch(Exception ex)
                {
                    Log.Err(ex.ToString());
                }
            }

            return ks;
        }


        /// <summary>
        /// Turns both objects into JObjects, lets values from ks override this one, and
        /// deserializes the merged JSON into a new instance; neither input is changed. Arrays are
        /// replaced whole: if this holds [a, b] and ks holds [c], the result holds [c].
        /// </summary>
        public KioSettings Merge(KioSettings ks)
        {
            JObject loRaw = JObject.FromObject(this, Utils.GetJSONSerializer());

            JObject lsRaw = JObject.FromObject(ks, Utils.GetJSONSerializer());
            loRaw.Merge(lsRaw, new JsonMergeSettings() { MergeArrayHandling = MergeArrayHandling.Replace });
            lsRaw = null;

            var ret = loRaw.ToObject<KioSettings>(Utils.GetJSONSerializer());

            return ret;
        }

        /// <summary>
        /// async void means callers cannot await the export or catch its errors; failures show up
        /// only in the status object, when one is passed: it is then Finished with its Exception.
        /// </summary>
        public async void ExportPackageAsync(string filePath, PackageOptions pkgOpts = PackageOptions.Default)
        {
            try
            {
                await Task.Run(() =>
                {
                    ExportPackage(filePath, pkgOpts);
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// When the export fails, the private ExportPackage has already stored the exception on
        /// status before rethrowing; this catch then sets Finished so anyone polling sees the end.
        /// </summary>
        public async void ExportPackageAsync(string filePath, KioSettingsPackageStatus status, PackageOptions pkgOpts = PackageOptions.Default)
        {
            try
            {
                await Task.Run(() =>
                {
                    ExportPackage(filePath, status, pkgOpts);
                });
            }
            catch (Exception) { status.Finished = true; }
        }

        /// <summary>
        /// Uses a private status object, so the caller learns of failures only through the rethrown
        /// exception.
        /// </summary>
        public void ExportPackage(string filePath, PackageOptions pkgOpts = PackageOptions.Default)
        {
            var status = new KioSettingsPackageStatus();

            ExportPackage(filePath, status, pkgOpts);
        }

        /// <summary>
        /// Writes the tar to filePath + ".kwtemp" in the order METADATA,
        /// KioWareClientSettings.kwconfig, then ASSETS.ZIP when assets are included. The finally
        /// block renames the temp file over filePath, or deletes it if the export was cancelled or
        /// failed.
        /// </summary>
        private void ExportPackage(string filePath, KioSettingsPackageStatus status, PackageOptions pkgOpts = PackageOptions.Default)
        {
            FileStream fstr = null; 
            TarWriter tarwriter = null;
            FileStream zipfile = null;
            ZipArchive ziparchive = null;

            var tmpFilePath = filePath + ".kwtemp";

            try
            {
                if (status == null)
                    status = new KioSettingsPackageStatus();

                var dir = Path.GetDirectoryName(filePath);

                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                fstr = new FileStream(tmpFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                tarwriter = new TarWriter(fstr);

                var pkgmeta = new KioSettingsPackageMetaData();
                // A new SaveId is generated for each export and written both to the metadata and
                // to the settings' _saveId, so the two match inside the package.
                pkgmeta.SaveId = ZBase32Encoder.Encode(Guid.NewGuid().ToByteArray());
                // Taken from the MergePackage flag; the import reads it to decide between merging
                // and replacing.
                pkgmeta.MergePkg = (pkgOpts & PackageOptions.MergePackage) != 0;

                var metabytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(pkgmeta, Utils.GetJSONSerializerSettings()));

                // METADATA must be the first entry; ImportPackage and ValidatePackage reject a
                // package whose first entry has any other name.
                tarwriter.Write("METADATA", metabytes.Length, 0, 0, 0,  DateTime.UtcNow, (writer) =>
                {
                    writer.Write(metabytes, metabytes.Length);
                });

                using (var settingsstream = new MemoryStream())
                {
                    using (var settingswriter = new StreamWriter(settingsstream, Encoding.UTF8))
                    {
                        using (JsonTextWriter jsonwriter = new JsonTextWriter(settingswriter))
                        {
                            // Keeps the JsonTextWriter's disposal from closing settingswriter and
                            // the memory stream, which are still needed for the Flush and Seek
                            // below.
                            jsonwriter.CloseOutput = false;
                            jsonwriter.Formatting = Formatting.Indented;

                            JsonSerializer serializer = Utils.GetJSONSerializer();

                            // this is done bc KioWare adds a saveId to the kios file... basically saying "this settings file has been seen by me on this version"

                            _saveId = pkgmeta.SaveId;
                            // The assignment above also changes this instance's own _saveId and
                            // raises its change notification.
                            serializer.Serialize(jsonwriter, this, typeof(KioSettings));
                        }

                        // Pushes the buffered UTF-8 bytes into the memory stream so that its
                        // Length is the full JSON size before the tar entry is sized from it.
                        settingswriter.Flush();

                        settingsstream.Seek(0, SeekOrigin.Begin);

                        // The settings must be the second entry, under this exact name, for the
                        // import to accept the package.
                        tarwriter.Write(settingsstream, settingsstream.Length, "KioWareClientSettings.kwconfig", 0, 0, 0, DateTime.UtcNow);
                    }
                }

                if ((pkgOpts & PackageOptions.IncludeAssets) != 0)
                {
                    // Resets the totals and then counts every file under the exported paths,
                    // including the files in subdirectories.
                    GetExportDetails(status);

                    status.TotalAssetCount += 1; // the zip file itself is a file 
                    status.TotalAssetSize = status.TotalAssetSize * 2; // assume the zip file is 50% of the original asset sizes, I know this is bad and will/could be pretty wrong, but it gets things going

                    // GetTempFileName creates an empty file, so FileMode.Open succeeds; the
                    // finally block deletes this file.
                    zipfile = new FileStream(Path.GetTempFileName(), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    // leaveOpen is true, so disposing the archive below finishes the zip but keeps
                    // zipfile open for copying into the tar.
                    ziparchive = new ZipArchive(zipfile, ZipArchiveMode.Create, true);

                    foreach (var path in KioSettingsPackageMetaData.ExportedPaths)
                        WritePathToZip(ziparchive, path, status);

                    // The archive must be disposed before zipfile.Length is read or the bytes are
                    // copied, because disposal is when ZipArchive writes the end of the zip.
                    ziparchive.Dispose();
                    ziparchive = null;

                    zipfile.Seek(0, SeekOrigin.Begin);

                    // adjust the size estimate by now knowng the zip file size
                    status.TotalAssetSize = (status.TotalAssetSize / 2) + zipfile.Length;

                    // Processed bytes count each asset file once while zipping and then the zip
                    // once while copying. With 100 MB of files and a 60 MB zip, the estimate
                    // starts at 200 MB, becomes 100 + 60 = 160 MB, and the processed bytes end at
                    // 160 MB.
                    tarwriter.Write("ASSETS.ZIP", zipfile.Length, 0, 0, 0, DateTime.UtcNow, (writer) =>
                    {
                        byte[] buffer = new byte[65536];
                        int read = 0;
                        while ((read = zipfile.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            writer.Write(buffer, read);
                            status.ProcessedAssetSize += read;
                        }

                        // After the copy, single zero bytes are written for as long as
                        // writer.CanWrite stays true.
                        buffer = new byte[1];
                        while (writer.CanWrite)
                            writer.Write(buffer, buffer.Length);
                    });

                    // Counts the zip as the extra asset that was added to TotalAssetCount before
                    // zipping.
                    status.ProcessedAssetCount += 1;
                }
            }
            catch(Exception ex)
            {
                // Storing the exception makes the finally block treat the export as failed and
                // delete the temp file; the exception is still rethrown to the caller.
                if (status != null)
                    status.Exception = ex;

                throw;
            }
            finally
            {
                // Disposal order matters: the zip archive and its backing file first (the temp zip
                // is deleted), then the tar writer, then the stream it writes to, and only then is
                // the temp package renamed.
                if (ziparchive != null) ziparchive.Dispose();

                if (zipfile != null)
                {
                    zipfile.Dispose();

                    if (File.Exists(zipfile.Name))
                        try { File.Delete(zipfile.Name); } catch (Exception) { }
                }
                

                if (tarwriter != null) tarwriter.Dispose();

                if (fstr != null) fstr.Dispose();

                // A cancel during zipping makes WritePathToZip return early, but the tar is still
                // finished; this check is what discards the package in that case.
                if (status != null && (status.Cancel || status.Exception != null))
                {
                    // remove the tmp file
                    try { File.Delete(tmpFilePath); } catch (Exception) { }
                }
                else
                {
                    // rename the tmp file as the actual file
                    if (File.Exists(filePath)) File.Delete(filePath);
                    // The old file is deleted and the temp file moved in two separate steps, so
                    // for a moment neither file is at filePath.
                    File.Move(tmpFilePath, filePath);
                    if (status != null) status.Finished = true;
                }
            }
        }

        /// <summary>
        /// Wraps the status-based overload for callers that only want the two totals.
        /// </summary>
        private void GetExportDetails(out int assetCount, out long assetSize)
        {
            KioSettingsPackageStatus status = new KioSettingsPackageStatus();

            GetExportDetails(status);

            assetCount = status.TotalAssetCount;
            assetSize = status.TotalAssetSize;
        }

        /// <summary>
        /// Paths with an empty FullPath and paths that do not exist are skipped. A directory
        /// contributes every file in its whole subtree, and an empty directory contributes nothing.
        /// </summary>
        private void GetExportDetails(KioSettingsPackageStatus status)
        {
            status.TotalAssetCount = 0;
            status.TotalAssetSize = 0;

            foreach (var expPath in KioSettingsPackageMetaData.ExportedPaths)
            {
                IEnumerable<FileInfo> files;

                string path = expPath.FullPath;

                if (String.IsNullOrEmpty(path)) continue;

                if (Directory.Exists(path))
                {
                    DirectoryInfo dir = new DirectoryInfo(path);

                    files = dir.EnumerateFiles("*", SearchOption.AllDirectories);
                }
                else if (File.Exists(path))
                {
                    files = new FileInfo[] { new FileInfo(path) };
                }
                else
                {
                    continue;
                }

                foreach (var fi in files)
                {
                    status.TotalAssetCount += 1;
                    status.TotalAssetSize += fi.Length;
                }
            }
        }

        /// <summary>
        /// Recurses through a directory, files before subdirectories, deriving each child path with
        /// ExportedPath.Make and naming each zip entry by its MappedPath. Cancel is checked before
        /// each child, and once it is set no further entries are added.
        /// </summary>
        private void WritePathToZip(ZipArchive ziparch, ExportedPath expPath, KioSettingsPackageStatus status)
        {
            if (Directory.Exists(expPath.FullPath))
            {
                bool childentries = false;

                foreach (var file in Directory.EnumerateFiles(expPath.FullPath))
                {
                    if (status.Cancel) return;

                    var subpath = ExportedPath.Make(expPath, file);

                    WritePathToZip(ziparch, subpath, status); 

                    childentries = true;
                }

                foreach (var dir in Directory.EnumerateDirectories(expPath.FullPath))
                {
                    if (status.Cancel) return;

                    var subpath = ExportedPath.Make(expPath, dir);

                    WritePathToZip(ziparch, subpath, status);

                    childentries = true;
                }

                // A directory with no files or subdirectories would otherwise leave no trace in
                // the zip; the import recognises this marker name and only recreates the
                // directory.
                if (!childentries)
                {
                    // add a blank file to signal an empty directory in the zip file
                    ziparch.CreateEntry(expPath.MappedPath + ".empty_ZOWXMCPIQ8WR5F44NRGNIQUIGR", CompressionLevel.NoCompression);
                }
            }
            else if (File.Exists(expPath.FullPath))
            {
                var fi = new FileInfo(expPath.FullPath);

                // A file over 26214400 bytes (25 × 1024 × 1024) uses Fastest; the extension check
                // below can still lower this to NoCompression.
                CompressionLevel complevel = fi.Length > 26214400 ? CompressionLevel.Fastest : CompressionLevel.Optimal; // if the file is > 25MB use the fast compression

                // Lowercased without the dot, so "Photo.PNG" matches the "png" case.
                var ext = fi.Extension.TrimStart('.').ToLower();

                // Archives, audio, video and common image formats are stored without compression,
                // whatever their size.
                switch (ext)
                {
                    case "7z":
                    case "zip":
                    case "gz":
                    case "rar":
                    case "jar":
                    case "apk":

                    case "mp3":
                    case "ogg":

                    case "avi":
                    case "mkv":
                    case "mp4":
                    case "mpg":
                    case "m4v":

                    case "png":
                    case "jpg":
                    case "jpeg":
                    case "gif":

                        complevel = CompressionLevel.NoCompression;
                        break;

                    default:
                        break;
                }

                var ent = ziparch.CreateEntry(expPath.MappedPath, complevel);

                using (var zstr = ent.Open())
                using (var fstr = new FileStream(expPath.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096))
                {
                    int bread;
                    byte[] buffer = new byte[4096];

                    // A cancel stops the copy partway through the file and leaves a short entry;
                    // the file is still counted below, and the export's finally block then
                    // discards the whole package.
                    while (!status.Cancel && (bread = fstr.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        zstr.Write(buffer, 0, bread);
                        status.ProcessedAssetSize += bread;
                    }
                }

                status.ProcessedAssetCount += 1;
            }
        }

        public static async void ImportPackageAsync(string filePath)
        {
            try
            {
                await Task.Run(() =>
                {
                    ImportPackage(filePath);
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Mirrors the export overload: the private ImportPackage has already stored any exception
        /// on status, and this catch then sets Finished.
        /// </summary>
        public static async void ImportPackageAsync(string filePath, KioSettingsPackageStatus status)
        {
            try
            {
                await Task.Run(() =>
                {
                    ImportPackage(filePath, status);
                });
            }
            catch (Exception) { status.Finished = true; }
        }

        /// <summary>
        /// Uses a private status object, so errors reach the caller only as exceptions.
        /// </summary>
        public static void ImportPackage(string filePath)
        {
            var status = new KioSettingsPackageStatus();
            ImportPackage(filePath, status);
        }


        /// <summary>
        /// Steps run in a fixed order: read and check METADATA, read the settings, write them to
        /// Globals.DefaultSettingsPath, clear the exported paths when not merging, then unpack
        /// ASSETS.ZIP. The settings file is written before any asset is touched, so a cancel or
        /// failure after that point leaves the new settings in place. Returns caused by a cancel
        /// leave Finished unset.
        /// </summary>
        private static void ImportPackage(string filePath, KioSettingsPackageStatus status)
        {
            try
            {
                if (status == null) status = new KioSettingsPackageStatus();

                GetPackageDetails(filePath, status);

                if (status.Cancel) return;

                using (var fstr = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    TarReader reader = new TarReader(fstr);

                    if (!reader.MoveNext(false)) throw new Exception("Invalid package file: No entries found.");
                    if (reader.FileInfo.FileName != "METADATA") throw new Exception("Invalid package file: METADATA not first entry.");

                    KioSettingsPackageMetaData pkgmeta;

                    try
                    {
                        // The buffer is pre-sized from the tar entry's size, cast to int.
                        using (var mstr = new MemoryStream((int)reader.FileInfo.SizeInBytes))
                        {
                            reader.Read(mstr);

                            pkgmeta = KioSettingsPackageMetaData.FromMemoryStream(mstr);

                            if (pkgmeta == null) throw new NullReferenceException("METADATA produced a null object.");
                        }
                    }
                    catch(Exception ex)
                    {
                        // Any failure while reading METADATA, including a null result, is wrapped
                        // in this one "not valid" error, with the cause kept as the inner
                        // exception.
                        throw new Exception("Invalid package file: METADATA not valid.", ex);
                    }

                    if (status.Cancel) return;

                    if (!reader.MoveNext(false)) throw new Exception("Invalid package file: No settings entry found.");
                    if (reader.FileInfo.FileName != "KioWareClientSettings.kwconfig") throw new Exception("Invalid package file: KioWareClientSettings.kwconfig not second entry.");

                    KioSettings incSettings;
                    try
                    {
                        using (var mstr = new MemoryStream((int)reader.FileInfo.SizeInBytes))
                        {
                            reader.Read(mstr);
                            mstr.Seek(0, SeekOrigin.Begin);

                            using (StreamReader sreader = new StreamReader(mstr, Encoding.UTF8))
                            using (JsonTextReader jsReader = new JsonTextReader(sreader))
                            {
                                JObject jspro = JToken.ReadFrom(jsReader) as JObject;

                                JsonSerializer serializer = Utils.GetJSONSerializer();

                                // Parsed in the same way as FromJSONFile, so OnLoadComplete below
                                // receives the raw JObject.
                                incSettings = jspro.ToObject<KioSettings>(serializer);

                                if (incSettings == null) throw new NullReferenceException("KioWareClientSettings.kwconfig produced a null object.");

                                incSettings.OnLoadComplete(jspro);
                            }
                        }
                    } 
                    catch(Exception ex)
                    {
                        throw new Exception("Invalid package file: KioWareClientSettings.kwconfig not valid.", ex);
                    }

                    if (status.Cancel) return;

                    // In a merge package the current settings file, or defaults when there is
                    // none, is the base, and the incoming values override it.
                    if (pkgmeta.MergePkg)
                    {
                        KioSettings curset = File.Exists(Globals.DefaultSettingsPath) ? KioSettings.FromJSONFile(Globals.DefaultSettingsPath) : new KioSettings();
                        incSettings = curset.Merge(incSettings);
                    }

                    // The package's SaveId is applied, and false stops ToJSONFile from replacing
                    // it with a new one.
                    incSettings._saveId = pkgmeta.SaveId;
                    incSettings.ToJSONFile(Globals.DefaultSettingsPath, false);

                    if (status.Cancel) return;


                    // if not merging with exisiting KioWare settings... remove all exported paths 
                    var expPaths = KioSettingsPackageMetaData.ExportedPaths;

                    // Without merging, every exported directory is emptied and every exported file
                    // deleted, with its attributes reset to Normal first so a read-only file can
                    // be removed.
                    if (!pkgmeta.MergePkg)
                    {
                        foreach (var expPath in expPaths)
                        {
                            if (status.Cancel) return;

                            string fp = expPath.FullPath;

                            if (Directory.Exists(fp))
                            {
                                Utils.EmptyDirectory(fp);
                            }
                            else if (File.Exists(fp))
                            {
                                File.SetAttributes(fp, FileAttributes.Normal);
                                File.Delete(fp);
                            }
                        }
                    }

                    // extract file configured in this method
                    // A package without assets ends after the settings.
                    if (!reader.MoveNext(false)) { status.Finished = true; return; }
                    if (reader.FileInfo.FileName != "ASSETS.ZIP") throw new Exception("Invalid package file: ASSETS.ZIP not third entry.");

                    // After MoveNext the stream stands at the start of the entry's data; the
                    // StreamView limits the ZipArchive to that offset and size within the tar.
                    long zipStartOffset = fstr.Position;
                    // HERE WE GO!!!!
                    long zipSize = reader.FileInfo.SizeInBytes;

                    using (StreamView zipstream = new StreamView(fstr, zipStartOffset, zipSize))
                    using (ZipArchive ziparch = new ZipArchive(zipstream, ZipArchiveMode.Read, true))
                    {

                        foreach (var zipentry in ziparch.Entries)
                        {
                            if (status.Cancel) return;

                            string destinationpath;

                            ExportedPath exppath;

                            // Maps the entry name to a local path; a null result means no exported
                            // path matched or a segment made only of spaces and dots was found,
                            // and the import stops with an exception.
                            var nexppath = cleanupPkgExtractPath(zipentry.FullName, expPaths);

                            if (nexppath == null) throw new Exception();

                            exppath = (ExportedPath)nexppath;

                            destinationpath = exppath.FullPath;

                            string dirname = Path.GetDirectoryName(destinationpath);

                            // Parent directories are created first, because the zip may not list
                            // directories as entries of their own.
                            if (!Directory.Exists(dirname)) Directory.CreateDirectory(dirname);

                            // Marker entries only cause their directory to be created above; no
                            // file is written for them, but they still count as processed.
                            if (Path.GetFileName(destinationpath) != ".empty_ZOWXMCPIQ8WR5F44NRGNIQUIGR")
                                ExtractZipEntryWithStatus(zipentry, destinationpath, status);

                            status.ProcessedAssetCount += 1;
                        }
                    }
                }

                status.Finished = true;
            }
            catch(Exception ex)
            {
                if (status != null)
                    status.Exception = ex;

                throw;
            }
        }


        /// <summary>
        /// The first exported path whose MappedPath prefixes the entry name (ignoring case) wins.
        /// Segments longer than one character made only of spaces and dots, such as "..", make it
        /// return null. For a MappedPath of A/ and a FullPath of D:\X\, the entry A/img/b.png
        /// becomes D:\X\img\b.png, and the returned MappedPath holds the full entry name.
        /// </summary>
        private static ExportedPath? cleanupPkgExtractPath(string entryName, ExportedPath[] exportedPaths)
        {
            // A null or empty list falls back to the static ExportedPaths.
            if (exportedPaths == null || exportedPaths.Length < 1)
                exportedPaths = KioSettingsPackageMetaData.ExportedPaths;
            
            foreach (var path in exportedPaths)
            {
                if (entryName.StartsWith(path.MappedPath, StringComparison.OrdinalIgnoreCase))
                {
                    var p = entryName.Substring(path.MappedPath.Length);

                    foreach (var segment in p.Split('/', '\\'))
                    {
                        if (segment.Length > 1 && segment.Trim(' ', '.').Length == 0)
                            return null;
                    }

                    p = (path.FullPath + p).Replace('/', Path.DirectorySeparatorChar);

                    return new ExportedPath()
                    {
                        MappedPath = entryName,
                        FullPath = p
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// FileMode.Create overwrites any existing file; a cancel stops the copy and leaves a
        /// partly written file.
        /// </summary>
        static void ExtractZipEntryWithStatus(ZipArchiveEntry zipentry, string destination, KioSettingsPackageStatus status)
        {
            using (Stream zstream = zipentry.Open())
            using (FileStream fstr = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 4096))
            {
                int size;
                byte[] buf = new byte[4096];
                while (!status.Cancel && (size = zstream.Read(buf, 0, buf.Length)) > 0)
                {
                    fstr.Write(buf, 0, size);
                    status.ProcessedAssetSize += size;
                }
            }
        }

        /// <summary>
        /// Checks the entry names and their order and opens ASSETS.ZIP if present, without parsing
        /// METADATA or the settings JSON. A package with only the first two entries is valid. Any
        /// exception is logged as a warning and turned into false.
        /// </summary>
        public static bool ValidatePackage(string filePath)
        {
            try
            {
                FileInfo packagefi = new FileInfo(filePath);

                using (var fstr = packagefi.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    TarReader reader = new TarReader(fstr);

                    if (!reader.MoveNext(true)) throw new Exception("Invalid package file: No entries found.");
                    if (reader.FileInfo.FileName != "METADATA") throw new Exception("Invalid package file: METADATA not first entry.");

                    if (!reader.MoveNext(true)) throw new Exception("Invalid package file: No settings entry found.");
                    if (reader.FileInfo.FileName != "KioWareClientSettings.kwconfig") throw new Exception("Invalid package file: KioWareClientSettings.kwconfig not second entry.");

                    if (!reader.MoveNext(true)) return true;
                    if (reader.FileInfo.FileName != "ASSETS.ZIP") throw new Exception("Invalid package file: ASSETS.ZIP not third entry.");

                    long zipStartOffset = fstr.Position;
                    // HERE WE GO!!!!
                    long zipSize = reader.FileInfo.SizeInBytes;

                    using (StreamView zipstream = new StreamView(fstr, zipStartOffset, zipSize))
                    using (ZipArchive ziparch = new ZipArchive(zipstream, ZipArchiveMode.Read, true))
                    {
                        // Reading Entries makes ZipArchive parse the zip directory, so a damaged
                        // archive throws here and validation returns false.
                        if (ziparch.Entries.Count < 0) throw new Exception("Invalid package file: ASSETS.ZIP contains less than zero entries.");
                    }
                }

                return true;
            }
            catch(Exception ex)
            {
                Log.Warn("Failure in KioSettings.ValidatePackage:\r\n\r\n" + ex.ToString());
                return false;
            }
        }
    }
}
