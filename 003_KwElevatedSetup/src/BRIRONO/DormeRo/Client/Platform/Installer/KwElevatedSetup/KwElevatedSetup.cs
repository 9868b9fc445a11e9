/*
 * Copies an executable embedded in this assembly into a new, randomly named folder under the temp
 * directory, starts it, and waits for it to exit. The build constants in SVNINFO are declared here
 * but not read by this code.
 */
using System;
using System.IO;
using System.Reflection;
using Diagnostics = System.Diagnostics;

namespace BRIRONO.DormeRo.Client.Platform.Installer.KwElevatedSetup
{
    /// <summary>
    /// Build metadata constants; RevisionNumber and both revision strings hold the same revision.
    /// </summary>
    public class SVNINFO
    {
        public const string BuildTime = "7/18/2015 12:30:49 PM";
        public const string BuildMachine = "BUILD2";
        public const string RevisionString = "730";
        public const int RevisionNumber = 730;
        public const string RevisionNumberString = "730";
    }

    static class KwElevatedSetup
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            string resourceName = "KwBootstrapper.exe";

            // A random folder name gives each run its own directory, so FileMode.CreateNew below
            // does not find an existing file.
            string outputDirectory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());

            Directory.CreateDirectory(outputDirectory);

            string outputFilename = System.IO.Path.Combine(outputDirectory, resourceName);

            // The manifest name is the namespace prefix plus the file name; if no resource
            // matches, the stream is null and the Read below throws.
            using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BRIRONO.DormeRo.Client.Platform.Installer.KwElevatedSetup." + resourceName))
            {
                // copy the stream from embedded resources into new exe file
                using (FileStream ostream = new FileStream(outputFilename, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[1024];

                    int bytesReadFromStream = 0;

                    // Read returns zero only at end of stream, and a short read writes just the
                    // bytes received.
                    while ((bytesReadFromStream = resourceStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        ostream.Write(buffer, 0, bytesReadFromStream);
                    }
                }
            }

            // launch new exe file in %temp%
            {
                Diagnostics::Process p;

                // keep the file open for reading only, so it cannot be changed before it is started
                using (FileStream imageLock = new FileStream(outputFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    p = Diagnostics::Process.Start(outputFilename);
                }

                // This process keeps running until the started program ends.
                p.WaitForExit();
            }
        }
    }
}
