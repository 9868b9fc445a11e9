/*
 * Fetches a settings file from a URL and decides whether it differs from the one currently applied
 * by comparing save IDs. DownloadRemoteSettings opens a local file in place or streams a remote
 * one into a temp file, then passes the seekable stream to CheckSaveId. CheckSaveId first looks
 * for a "_saveId" JSON string in the first 512 bytes and otherwise reads package metadata from the
 * stream. A null result means no change, cancellation or failure; otherwise the returned FileInfo
 * points at the file to apply.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

using BRIRONO.DormeRo.Client.Platform.Client;
using Newtonsoft.Json;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings;
using System.Text;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    static class RemoteSettingsDownloadHelper
    {
		/// <summary>
		/// Polled before and during the copy; when set, the method returns null, and any temp file
		/// path already stored in tmpFilePathOut stays there.
		/// </summary>
		private static bool CancelDownload { get { return Client.General.ShouldShutdown; } }

		/// <summary>
		/// tmpFilePathOut is set only for downloaded files. isKwConfigFile is true for a JSON
		/// config, false for a package, and null if the save ID was never checked.
		/// </summary>
		public static FileInfo DownloadRemoteSettings(string remoteFileUrl, string curSaveId, out string tmpFilePathOut, out bool? isKwConfigFile)
		{
			isKwConfigFile = null;
			tmpFilePathOut = null;

			// Normally null. Holds temp file path in cases when we download the file rather than retrieve a locally accessible file
			string tmpFilePath = null;
			try
			{
				KioMessageControl.ShowMessage("Checking remote settings file.");
				remoteFileUrl = Shared.Globals.UrlReplacement.DoUrlSubsitution(remoteFileUrl, Shared.Globals.UrlReplacementMode.UriEscaped);

				// Check if this is a local file
				var uri = new Uri(remoteFileUrl);
				// UNC paths are not opened in place; they go through WebRequest like any other
				// URL.
				if (uri.IsFile && !uri.IsUnc)
				{
					tmpFilePath = uri.LocalPath;
					using (var fs = Utils.OpenLockedFile(tmpFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						if (CheckSaveId(fs, curSaveId, out isKwConfigFile))
						{
							KioMessageControl.ShowMessage("No changes in remote settings file.");
							return null;
						}
					}
				}
				else
				{
					var webReq = WebRequest.Create(uri);

					using (var responseStream = webReq.GetResponse())
					{
						if (CancelDownload) return null;

						var rs = responseStream.GetResponseStream();
						// The path is published before copying, so the caller still learns of the
						// temp file after a cancel or an exception.
						tmpFilePath = tmpFilePathOut = Path.GetTempFileName();

						using (var fs = Utils.OpenLockedFile(tmpFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
						{
							int cnt = 0;
							while (true)
							{
								if (CancelDownload) return null;

								var buffer = new byte[1024];
								var readBytes = rs.Read(buffer, 0, buffer.Length);
								if (readBytes == 0) break;

								fs.Write(buffer, 0, readBytes);

								cnt++;
							}

							// cnt counts reads that returned data. An empty response skips the
							// save-ID check and goes straight to ValidatePackage.
							if (cnt > 0)
							{
								if (CheckSaveId(fs, curSaveId, out isKwConfigFile))
								{
									KioMessageControl.ShowMessage("No changes in remote settings file.");
									return null;
								}
							}
						}
					}
				}

				if (CancelDownload) return null;

				// Validate, if has not been done so
				if (isKwConfigFile == null || isKwConfigFile.Value == false)
				{
					if (!KioSettings.ValidatePackage(tmpFilePath))
					{
						Log.Err($"Downloaded remote settings file is invalid from:\n" +
							remoteFileUrl);
						KioMessageControl.ShowMessage("Remote settings file is invalid.", KioSettings.UserInterface.PublicLogLevel.Normal, BRIRONO.DormeRo.Client.Platform.Shared.Logging.LogType.Err);
						return null;
					}
				}
			}
			catch (Exception ex)
			{
				Log.Err($"Could not download remote settings from:\n" +
					remoteFileUrl + "\n\n" + ex.Message);
					KioMessageControl.ShowMessage("Failed to download remote settings file.", KioSettings.UserInterface.PublicLogLevel.Normal, BRIRONO.DormeRo.Client.Platform.Shared.Logging.LogType.Err);
					return null;
			}

			if (tmpFilePath == null || !File.Exists(tmpFilePath))
			{
				return null;
			}

			return new FileInfo(tmpFilePath);
		}

		private static bool CheckSaveId(FileStream settFileStream, string curSaveId, out bool? isKwConfigFile)
		{
			var jsonSaveId = GetSaveIdFromKwConfigStream(settFileStream);
			bool? isKwConfigFileInner = jsonSaveId != null;
			isKwConfigFile = isKwConfigFileInner;
			// No JSON save ID was found, so the stream is treated as a package and its metadata
			// supplies the ID.
			if (isKwConfigFileInner != true)
			{
				isKwConfigFile = null;
				// Check metadata save ID (kw package zip file)
				KioSettingsPackageMetaData metaData = null;
				try
				{
					metaData = KioSettingsPackageMetaData.FromTarFileStream(settFileStream);
				}
				catch (Exception ex)
				{
					throw new Exception("Invalid package file: METADATA not valid.", ex);
				}
				jsonSaveId = metaData.SaveId;
				isKwConfigFile = false;
			}

			if (string.IsNullOrWhiteSpace(jsonSaveId)) throw new Exception("Invalid config/package file: SaveId is not valid.");
			// An exact, case-sensitive match means nothing changed.
			return jsonSaveId == curSaveId;
		}

		private static string GetSaveIdFromKwConfigStream(FileStream fs)
		{
			if (fs == null) throw new ArgumentNullException(nameof(fs));
			if (!fs.CanSeek) throw new ArgumentException($"File stream must be seekable.", nameof(fs));

            // The position is restored in finally, so the caller's stream is left where it was.
            var restorePos = fs.Position;
			try
            {
				fs.Seek(0, SeekOrigin.Begin);

				byte[] buff = new byte[512];
				int count = fs.Read(buff, 0, buff.Length);
				var content = Encoding.UTF8.GetString(buff, 0, count);
				var saveIdPIdx = content.IndexOf("\"_saveId\":");
				if (saveIdPIdx == -1) throw new Exception("_saveId is not present within the first 512 bytes");
				// Skips the 10 characters of the "_saveId": key. For "_saveId": "abc", the next
				// quote opens the value and the following quote closes it, giving abc.
				saveIdPIdx += 10;
				var eolIdx = content.IndexOf('\n', saveIdPIdx);
				// Cutting at the end of the line keeps a non-string value from borrowing a quote
				// on a later line.
				if (eolIdx != -1) content = content.Substring(0, eolIdx);
				saveIdPIdx = content.IndexOf('"', saveIdPIdx);
				if (saveIdPIdx == -1) throw new Exception("_saveId is not a string");
				++saveIdPIdx;

				var saveIdPEndIdx = content.IndexOf('"', saveIdPIdx);
				if (saveIdPEndIdx == -1) throw new Exception("_saveId is invalid");
				var saveId = content.Substring(saveIdPIdx, saveIdPEndIdx - saveIdPIdx);
				return saveId;
			}
            catch (Exception)
            {
				// Any parse failure simply means this is not a JSON config.
				return null;
            }
            finally
            {
				fs.Position = restorePos;
            }
		}
	}
}
