using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// The METADATA entry of a settings package, and the data folders that a package carries.
    /// </summary>
    internal class KioSettingsPackageMetaData
    {
        public string SaveId { get; set; }

        /// <summary>True when the package is merged into the settings present instead of replacing them.</summary>
        public bool MergePkg { get; set; }

        /// <summary>The data folders that go into ASSETS.ZIP, each under its own name.</summary>
        [JsonIgnore]
        public static ExportedPath[] ExportedPaths
        {
            get
            {
                return new[]
                {
                    new ExportedPath { FullPath = Globals.DefaultAssetsDirectory, MappedPath = "Assets/" },
                    new ExportedPath { FullPath = Globals.DefaultKeyboardDirectory, MappedPath = "Keyboards/" },
                    new ExportedPath { FullPath = Globals.DefaultAddinDirectory, MappedPath = "Addins/" },
                };
            }
        }

        /// <summary>Reads the metadata from the whole content of the stream, wherever it stands.</summary>
        public static KioSettingsPackageMetaData FromMemoryStream(MemoryStream stream)
        {
            return JsonConvert.DeserializeObject<KioSettingsPackageMetaData>(Encoding.UTF8.GetString(stream.ToArray()), Utils.GetJSONSerializerSettings());
        }

        /// <summary>Reads the metadata from a package's first tar entry, which must be METADATA; the stream keeps its position.</summary>
        public static KioSettingsPackageMetaData FromTarFileStream(Stream stream)
        {
            long position = stream.Position;
            try
            {
                stream.Seek(0, SeekOrigin.Begin);
                var reader = new TarCS.TarReader(stream);
                if (!reader.MoveNext(false) || reader.FileInfo.FileName != "METADATA")
                    throw new InvalidDataException("METADATA is not the first entry.");
                using (var mstr = new MemoryStream((int)reader.FileInfo.SizeInBytes))
                {
                    reader.Read(mstr);
                    return FromMemoryStream(mstr);
                }
            }
            finally
            {
                stream.Position = position;
            }
        }
    }
}
