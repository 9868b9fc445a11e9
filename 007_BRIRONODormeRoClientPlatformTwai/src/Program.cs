/*
 * Runs a single-instance TWAIN scan with no device UI and writes the result as a PNG file. Main
 * claims a named event to detect another running copy, then reads d=, o= and x=1 arguments into
 * the static fields. It configures the scan, starts it, and runs a message loop on a hidden
 * off-screen window that carries the TWAIN messages. Each transferred image is saved to the o=
 * path, and scan completion closes that window, which ends the loop. Results are reported as
 * console text and as an ErrorCode exit code.
 */
using System;
using System.IO;
using System.Threading;
using System.Drawing.Imaging;
using TwainDotNet;
using TwainDotNet.WinFroms;
using log4net;
using log4net.Config;

namespace BRIRONO.DormeRo.Client.Platform.TwainApp
{
    static class Program
    {
        public const UInt32 WS_EX_TOOLWINDOW = 0x80;
        /// <summary>
        /// WS_EX_NOACTIVATE keeps the message window from taking focus or coming to the front when
        /// it is created.
        /// </summary>
        public const UInt32 WS_EX_NOACTIVATE = 0x08000000;

        /// <summary>
        /// Kept in a static field so the named event stays open for the whole run, which lets a
        /// second launch see that it already exists.
        /// </summary>
        static EventWaitHandle _singleInstObj;

        static ScanSettings _scanSettings = new ScanSettings();
        private static MessageWindow _commWnd = new MessageWindow();

        private class MessageWindow : System.Windows.Forms.Form
        {
            public MessageWindow()
            {
                Text    = "MelvoRia";
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
                ShowInTaskbar   = false;
                StartPosition   = System.Windows.Forms.FormStartPosition.Manual;
                // The 1x1 window sits far off-screen, so it stays invisible even though it is the
                // application's main form.
                Location = new System.Drawing.Point(-30000, -30000);
                Size = new System.Drawing.Size(1, 1);
                // We need our handle right away to be able to find our window from other processes
                CreateHandle();
            }

            // This is used to hide it from ALT+TAB
            protected override System.Windows.Forms.CreateParams CreateParams
            {
                get
                {
                    System.Windows.Forms.CreateParams Params = base.CreateParams;

                    Params.ExStyle |= (int)(Program.WS_EX_TOOLWINDOW | Program.WS_EX_NOACTIVATE);

                    return Params;
                }
            }
        }

        [STAThread]
        static void Main()
        {
            bool firstInstanceCreated;

            // firstInstanceCreated comes back false when another process already holds an event
            // named "MelvoRia", and that process then gets exit code 1.
            _singleInstObj = new EventWaitHandle(false, 
                EventResetMode.AutoReset, "MelvoRia", 
                out firstInstanceCreated);

            if (!firstInstanceCreated)
            {
                Console.Out.Write("Scan pending");
                Environment.ExitCode = (int)ErrorCode.AlreadyRunning;
            }
            else
            {
                try
                {

                    string[] args = Environment.GetCommandLineArgs();

                    // Unrecognised arguments are ignored, and a repeated key overrides the earlier
                    // one. For example, "o=C:\scans\a.png" sets outPath to "C:\scans\a.png".
                    for (int i = 1; i < args.Length; i++)  // Skip first (as is exe name)
                    {
                        string arg = args[i];
                        if (arg.StartsWith("d="))
                            deviceName = arg.Substring(2);
                        else if (arg.StartsWith("o="))
                            outPath = arg.Substring(2);
                        else if (arg == "x=1")
                            debug = true;
                    }

                    if (debug)
                    {
                        // With x=1, log4net's basic configuration sends the library's log output
                        // to the console.
                        BasicConfigurator.Configure();
                    }

                    _scanSettings.ShowTwainUI = false;
                    _scanSettings.UseDocumentFeeder = false;
                    _scanSettings.ShowProgressIndicatorUI = false;
                    _scanSettings.UseDuplex = false;
                    _scanSettings.Resolution = ResolutionSettings.ColourPhotocopier;
                    _scanSettings.ShouldTransferAllPages = true;

                    _scanSettings.Rotation = new RotationSettings
                    {
                        AutomaticRotate = false,
                        AutomaticBorderDetection = false
                    };
                    
                    // The hook needs _commWnd's window handle, which its constructor has already
                    // created.
                    _twain = new Twain(new WinFormsWindowMessageHook(_commWnd));
                    _twain.TransferImage += OnTransferImage;
                    _twain.ScanningComplete += OnScanningComplete;

                    if (!String.IsNullOrWhiteSpace(deviceName))
                        _twain.SelectSource(deviceName);
                    
                    _twain.StartScanning(_scanSettings);
                    // This blocks until OnScanningComplete closes the window.
                    System.Windows.Forms.Application.Run(_commWnd);
                }
                catch (Exception e)
                {
                    Console.Out.Write("Could not initialize: " + e.Message);
                    Environment.ExitCode = (int)ErrorCode.TwainInit;
                }
            }

            Console.Out.Flush();

            Thread.Sleep(500);
        }

        static string deviceName = null;
        static string outPath = null;
        static bool debug = false;
        static Twain _twain;

        /// <summary>
        /// The values are used directly as process exit codes, from None = 0 through SaveFile = 4.
        /// </summary>
        enum ErrorCode
        {
            None = 0,
            AlreadyRunning,
            TwainInit,
            Arguments,
            SaveFile
        }

        static void OnTransferImage(object sender, TransferImageEventArgs e)
        {
            try
            {
                // For a bare file name such as "scan.png", this gives an empty directory, so no
                // folder is created and the file is saved relative to the working directory.
                string outDir = Path.GetDirectoryName(outPath);
                if (!String.IsNullOrEmpty(outDir))
                    Directory.CreateDirectory(outDir);
                e.Image.Save(outPath, ImageFormat.Png);
            }
            catch (Exception err)
            {
                Console.Out.Write("Could not save image: " + err.Message);
                // A failed save only sets the exit code; scanning continues and the process still
                // exits normally.
                Environment.ExitCode = (int)ErrorCode.SaveFile;
            }
        }

        static void OnScanningComplete(object sender, ScanningCompleteEventArgs e)
        {
            // Closing the main form makes Application.Run return, so Main can flush its output and
            // finish.
            _commWnd.Close();
        }
    }
}
