// Stand-in for the TwainDotNet library and the TWAIN scanner it drives (neither can be had here).
// Only the members that the scanner helper (007) calls. A scan makes one blank page at the
// resolution of the settings it is given and hands it over from inside the running message loop.
using System;
using System.Drawing;

namespace TwainDotNet
{
    public interface IWindowsMessageHook
    {
        void Post(Action action);
    }

    public class Twain
    {
        readonly IWindowsMessageHook _messageHook;

        public event EventHandler<TransferImageEventArgs> TransferImage;
        public event EventHandler<ScanningCompleteEventArgs> ScanningComplete;

        public Twain(IWindowsMessageHook messageHook)
        {
            _messageHook = messageHook;
        }

        // There is one scanner here, whatever source is named.
        public void SelectSource(string sourceName)
        {
        }

        public void StartScanning(ScanSettings settings)
        {
            // A letter-size page (8.5 x 11 in) at the requested resolution.
            int dpi = settings.Resolution.Dpi;
            _messageHook.Post(() =>
            {
                using (Bitmap page = new Bitmap(dpi * 17 / 2, dpi * 11))
                {
                    page.SetResolution(dpi, dpi);
                    using (Graphics g = Graphics.FromImage(page))
                        g.Clear(Color.White);
                    TransferImage?.Invoke(this, new TransferImageEventArgs(page));
                }
                ScanningComplete?.Invoke(this, new ScanningCompleteEventArgs());
            });
        }
    }

    public class TransferImageEventArgs : EventArgs
    {
        public Bitmap Image { get; private set; }

        public TransferImageEventArgs(Bitmap image)
        {
            Image = image;
        }
    }

    public class ScanningCompleteEventArgs : EventArgs
    {
    }

    public class ScanSettings
    {
        public bool ShowTwainUI { get; set; }
        public bool UseDocumentFeeder { get; set; }
        public bool ShowProgressIndicatorUI { get; set; }
        public bool UseDuplex { get; set; }
        public ResolutionSettings Resolution { get; set; }
        public bool ShouldTransferAllPages { get; set; }
        public RotationSettings Rotation { get; set; }
    }

    public class ResolutionSettings
    {
        public int Dpi { get; set; }

        public static readonly ResolutionSettings ColourPhotocopier = new ResolutionSettings { Dpi = 300 };
    }

    public class RotationSettings
    {
        public bool AutomaticRotate { get; set; }
        public bool AutomaticBorderDetection { get; set; }
    }
}

namespace TwainDotNet.WinFroms
{
    using System.Windows.Forms;

    public class WinFormsWindowMessageHook : IWindowsMessageHook
    {
        readonly Form _window;

        public WinFormsWindowMessageHook(Form window)
        {
            _window = window;
        }

        // Queued on the window's message loop, as the scanner's messages arrive there.
        public void Post(Action action)
        {
            _window.BeginInvoke(action);
        }
    }
}
