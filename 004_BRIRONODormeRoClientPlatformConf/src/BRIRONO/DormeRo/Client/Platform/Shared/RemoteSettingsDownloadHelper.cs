/*
 * Fetches a settings file from a URL and decides whether it needs to be applied by comparing its
 * save id with the current one. A local, non-UNC file is opened in place, while any other URI is
 * streamed into a new temp file. In both cases CheckSaveId reads the save id, first as a config
 * file from the opening bytes and otherwise from package metadata. A matching id, any error or a
 * package that fails validation yields null. Otherwise the caller gets a FileInfo for the file.
 */
using System;
using System.IO;

using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

using System.Net;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;


namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    static class RemoteSettingsDownloadHelper
    {
        /// <summary>
        /// Returns false in all cases, so each cancellation check in the download lets it continue.
        /// </summary>
        private static bool CancelDownload
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when no update is needed or when anything fails. isKwConfigFile ends as
        /// true for a config file, false for a package, or null when no save id check ran.
        /// tmpFilePathOut is set only when a temp file was created.
        /// </summary>
        public static FileInfo DownloadRemoteSettings(string remoteFileUrl, string curSaveId, out string tmpFilePathOut, out bool? isKwConfigFile)
        {
            isKwConfigFile = null;

            string tmpFilePath = null;
            tmpFilePathOut = null; 
            tmpFilePath = null;
            try
            {
                // Placeholders in the URL are substituted in escaped form before it is parsed as a
                // URI.
                remoteFileUrl = Globals.UrlReplacement.DoUrlSubsitution(remoteFileUrl, Globals.UrlReplacementMode.UriEscaped);

                Uri remoteUri = new Uri(remoteFileUrl);

                // Local files are read where they are and no temp copy is made, so tmpFilePathOut
                // stays null on this path.
                if (remoteUri.IsFile && !remoteUri.IsUnc)
                {
                    tmpFilePath = remoteUri.LocalPath;

                    using (FileStream tmpFileStream = Utils.OpenLockedFile(tmpFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        if (CheckSaveId(tmpFileStream, curSaveId, out isKwConfigFile))
                        {
                            // no update is necessary
                            return null;
                        }
                    }
                }
                else
                {

                    WebRequest wr = WebRequest.Create(remoteUri);

                    WebResponse response = wr.GetResponse();
                    using (response)
                    {
                        if (CancelDownload)
                            return null;

                        using (Stream data = response.GetResponseStream())
                        {
                            // The out path is set as soon as the temp file exists, so the caller
                            // learns it even when an early return leaves a partly written file
                            // behind.
                            tmpFilePath = tmpFilePathOut = Path.GetTempFileName();

                            using (FileStream fileStream = Utils.OpenLockedFile(tmpFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                            {
                                int i = 0;
                                while (true)
                                {
                                    if (CancelDownload)
                                        return null;

                                    // The body is copied in 1024-byte chunks until Read returns 0.
                                    byte[] bytes = new byte[1024];

                                    int count = data.Read(bytes, 0, bytes.Length);
                                    if (count == 0)
                                        break;

                                    fileStream.Write(bytes, 0, count);

                                    // check if we need to replace the file yet
                                    if (i == 0)
                                    {
                                        // Runs only after the first chunk is written, so the save
                                        // id must appear within those bytes. For example, if the
                                        // first Read returns 60 bytes, only those 60 are checked.
                                        // The stream position is restored afterwards, so later
                                        // writes still append.
                                        if (CheckSaveId(fileStream, curSaveId, out isKwConfigFile))
                                        {
                                            // no update is necessary
                                            return null;
                                        }
                                    }

                                    i++;
                                }
                            }
                        }
                    }
                }

                if (CancelDownload)
                    return null;

                // Runs for packages and also when isKwConfigFile is still null, for example after
                // an empty response where no chunk was ever checked.
                if (!isKwConfigFile.HasValue || !isKwConfigFile.Value)
                {
                    // perform sanity checks on package
                    if (!KioSettings.ValidatePackage(tmpFilePath))
                    {
                        Log.Err("Downloaded remote settings file is invalid from:\n" + remoteFileUrl);
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged with only the exception message, including the
                // exceptions CheckSaveId throws.
                Log.Err("Could not download remote settings from:\n" + remoteFileUrl + "\n\n" + ex.Message);
                return null;
            }

            return tmpFilePath == null || !File.Exists(tmpFilePath) ? null : new FileInfo(tmpFilePath);
        }

        /// <summary>
        /// Returns true when the file's save id equals curSaveId. It throws when package metadata
        /// cannot be read or when the id is blank, and DownloadRemoteSettings catches those
        /// exceptions.
        /// </summary>
        private static bool CheckSaveId(FileStream settFileStream, string curSaveId, out bool? isKwConfigFile)
        {
            string saveId = GetSaveIdFromKwConfigStream(settFileStream);
            isKwConfigFile = saveId != null;

            if (!isKwConfigFile.Value)
            {
                // must be a package file
                isKwConfigFile = null;

                KioSettingsPackageMetaData newPkgMd;
                try
                {
                    newPkgMd = KioSettingsPackageMetaData.FromTarFileStream(settFileStream);
                }
                catch (Exception e)
                {
                    throw new Exception("Invalid package file: METADATA not valid.", e);
                }

                saveId = newPkgMd.SaveId;

                isKwConfigFile = false;
            }


            if (string.IsNullOrWhiteSpace(saveId))
                throw new Exception("Invalid config/package file: SaveId is not valid.");

            // check the save id to avoid updating every time
            return saveId == curSaveId;
        }

        /// <summary>
        /// Reads at most the first 100 bytes as UTF-8 and takes the quoted value after "_saveId":
        /// on the same line. For example, {"_saveId":"abc", gives abc. Any failure inside the try
        /// returns null, which callers treat as "not a config file". The stream position is put
        /// back in every case.
        /// </summary>
        static string GetSaveIdFromKwConfigStream(FileStream fs)
        {
            if (fs == null)
                throw new ArgumentNullException("fs");

#pragma warning disable 162

            if (!fs.CanSeek)
                throw new ArgumentException("File stream must be seekable.", "fs");
            
            long oldPosition = fs.Position;
            try
            {
                fs.Seek(0, SeekOrigin.Begin);

                // read the first 100 bytes
                byte[] data = new byte[100];

                int cb = fs.Read(data, 0, data.Length);

                // convert to string
                string sData = System.Text.Encoding.UTF8.GetString(data, 0, cb);


                const string START = @"""_saveId"":";
                int search = sData.IndexOf(START);

                if (search == -1)
                    throw new Exception("_saveId is not present within the first 512 bytes");

                search += START.Length;


                // Cutting the text at the first newline after the key means the value must start
                // and end on the key's line.
                int ind = sData.IndexOf('\n', search);
                if (ind != -1)
                    sData = sData.Substring(0, ind);

                // Anything between the colon and the opening quote, such as spaces, is skipped.
                search = sData.IndexOf('"', search);
                if (search == -1)
                    throw new Exception("_saveId is not a string");

                search++;

                int ind2 = sData.IndexOf('"', search);
                if (ind2 == -1)
                    throw new Exception("_saveId is invalid");

                string result = sData.Substring(search, ind2 - search);

                return result;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                fs.Position = oldPosition;
            }

#pragma warning restore 162
        }

    }
}
