using System.IO;
using BRIRONO.DormeRo.Client.Platform.Shared;

namespace DormeRo.Tests
{
    /// <summary>
    /// Points the shared library's data folder at a temporary one, once per test run and before
    /// anything reads it (MachineSettings fixes its file path on first use).
    /// </summary>
    static class SharedDataFolder
    {
        public static readonly string Path = Use();

        static string Use()
        {
            string dir = ProgramRunner.NewTempDir() + System.IO.Path.DirectorySeparatorChar;
            Globals.DefaultDataDirectory = dir;
            return dir;
        }

        public static void Ensure()
        {
            Directory.CreateDirectory(Path);
        }
    }
}
