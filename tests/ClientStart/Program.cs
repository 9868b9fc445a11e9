using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BRIRONO.DormeRo.Client.Platform.Client;
using BRIRONO.DormeRo.Client.Platform.Shared;
using Globals = BRIRONO.DormeRo.Client.Platform.Client.Globals;

namespace DormeRo.Tests.ClientStart
{
    /// <summary>
    /// Runs the client's Main with the data folder given as the argument, and prints what it saw:
    /// the start page's title and URL once loaded, "exit dialog" when Alt+F4 opened it, and
    /// "exited" when the default passcode ended the client.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            BRIRONO.DormeRo.Client.Platform.Shared.Globals.DefaultDataDirectory = args[0];
            var main = new Thread(() => typeof(KioApp).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
            main.SetApartmentState(ApartmentState.STA);
            main.Start();

            KioBrowser browser = null;
            Until(() => (browser = KioApp.MainWnd?.ActiveBrowser)?.MainFrame != null && browser.ParentTab.GetTitle() != "LOADING");
            Console.WriteLine("page " + browser.ParentTab.GetTitle() + " " + browser.MainFrame.GetUrl());

            OS_Win.PostMessage(KioApp.MainWndHwnd, 0x104 /*WM_SYSKEYDOWN*/, (IntPtr)Keys.F4, IntPtr.Zero);
            Until(() => Globals.ExitDialogShowing != null);
            var dialog = Globals.ExitDialogShowing;
            Console.WriteLine(dialog == null ? "no exit dialog" : "exit dialog");
            dialog?.Invoke(new Action(() =>
            {
                dialog.Controls.OfType<TextBox>().Single().Text = "3523";
                ((Button)dialog.AcceptButton).PerformClick();
            }));
            if (main.Join(30000) && KioApp.Exiting)
                Console.WriteLine("exited");
            return 0;
        }

        /// <summary>Polls the client's state from this thread; a window still being built is "not yet".</summary>
        static void Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 30000)
            {
                try
                {
                    if (done())
                        return;
                }
                catch (NullReferenceException)
                {
                }
                Thread.Sleep(100);
            }
        }
    }
}
