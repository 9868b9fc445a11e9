using System.IO;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// A file or folder on disk and the name it has inside a settings package's ASSETS.ZIP.
    /// </summary>
    internal struct ExportedPath
    {
        public string FullPath;
        public string MappedPath;

        /// <summary>The entry for a file or folder inside the exported folder.</summary>
        public static ExportedPath Make(ExportedPath parent, string childFullPath)
        {
            string relative = childFullPath.Substring(parent.FullPath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string mapped = parent.MappedPath + relative.Replace(Path.DirectorySeparatorChar, '/');
            if (Directory.Exists(childFullPath))
                mapped += "/";
            return new ExportedPath { FullPath = childFullPath, MappedPath = mapped };
        }
    }
}
