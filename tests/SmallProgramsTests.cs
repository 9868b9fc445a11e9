using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace DormeRo.Tests
{
    public class SmallProgramsTests
    {
        [Fact]
        public void AppRunner_StartsTheProgramWithItsArguments_OrExits1WithTooFewArguments()
        {
            string dir = ProgramRunner.NewTempDir();
            string marker = Path.Combine(dir, "ran.txt");

            var run = ProgramRunner.Run("AppRunner.exe", "/bin/sh \"-c 'echo started > " + marker + "'\"");
            Assert.Equal(0, run.ExitCode);
            for (int i = 0; i < 50 && !File.Exists(marker); i++)
                System.Threading.Thread.Sleep(100);
            Assert.Equal("started", File.ReadAllText(marker).Trim());

            Assert.Equal(1, ProgramRunner.Run("AppRunner.exe", "/bin/sh").ExitCode);
        }

        [Fact]
        public void KwElevatedSetup_UnpacksTheBootstrapperToAFreshTempFolderAndRunsIt()
        {
            string temp = ProgramRunner.NewTempDir();

            var run = ProgramRunner.Run("KwElevatedSetup.exe", "", new Dictionary<string, string> { { "TMPDIR", temp } });

            Assert.Equal(0, run.ExitCode);
            Match ran = Regex.Match(run.Output, "KwBootstrapper stand-in running from (.+)");
            Assert.True(ran.Success, run.Output);
            string folder = ran.Groups[1].Value.Trim();
            Assert.Equal(Path.GetFullPath(temp), Path.GetDirectoryName(folder));
            Assert.True(File.Exists(Path.Combine(folder, "KwBootstrapper.exe")));
        }

        [Fact]
        public void TwainApp_SavesTheScannedPageAsPng_OrExits4WithoutAnOutputPath()
        {
            string outFile = Path.Combine(ProgramRunner.NewTempDir(), "scans", "page.png");

            var run = ProgramRunner.Run("TwainApp.exe", "d=Flatbed o=" + outFile);

            Assert.Equal(0, run.ExitCode);
            using (var page = Image.FromFile(outFile))
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, page.RawFormat);

            var noOut = ProgramRunner.Run("TwainApp.exe", "d=Flatbed");
            Assert.Equal(4, noOut.ExitCode);
            Assert.Contains("Could not save image", noOut.Output);
        }
    }
}
