using System;
using System.Collections.Generic;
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
    /// Runs the client's Main with the data folder given as the first argument (its user data
    /// under it too), as a person at the kiosk: it prints "page &lt;title&gt; &lt;url&gt;" once the start page
    /// is loaded, presses Alt+F4 on the main window when the second argument is "altf4", answers
    /// OK to the client's message boxes ("answered &lt;text&gt;") and the default passcode to its exit
    /// dialog ("exit dialog"; with "cancel", the first is cancelled: "exit dialog cancelled"),
    /// prints "nag" for each licence reminder shown, "video hidden|shown|controls" when the video window
    /// changes, "popup bounds &lt;bounds&gt;" when the popup windows are placed anew, and "exited" when
    /// Main has returned through KioApp.Exit. With "escape", Esc closes the first exit dialog
    /// ("exit dialog escaped") and Alt+F4 follows, as keys from the X server (xdotool).
    /// The page's actions come on standard input, to the engine stand-in.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            BRIRONO.DormeRo.Client.Platform.Shared.Globals.DefaultDataDirectory = args[0];
            BRIRONO.DormeRo.Client.Platform.Shared.Globals.DefaultUserDataDirectory = args[0] + "UserData/";
            var main = new Thread(() => typeof(KioApp).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
            main.SetApartmentState(ApartmentState.STA);
            main.Start();

            KioBrowser browser = null;
            Until(() => (browser = KioApp.MainWnd?.ActiveBrowser)?.MainFrame != null && browser.ParentTab.GetTitle() != "LOADING");
            Console.WriteLine("page " + browser.ParentTab.GetTitle() + " " + browser.MainFrame.GetUrl());
            if (args.Length > 1 && (args[1] == "altf4" || args[1] == "escape"))
                OS_Win.PostMessage(KioApp.MainWndHwnd, 0x104 /*WM_SYSKEYDOWN*/, (IntPtr)Keys.F4, IntPtr.Zero);

            bool cancelFirst = args.Length > 1 && args[1] == "cancel", escapeFirst = args.Length > 1 && args[1] == "escape";
            var answered = new HashSet<Form>();
            string video = "video hidden", popups = "";
            while (!main.Join(100))
            {
                // The video window as a person sees it: hidden, shown, or shown with its controls panel.
                KioBrironoCfWnd call = KioBrironoCF.MainWnd;
                string seen = call == null || !call.Visible ? "video hidden"
                    : Descendants(call).OfType<Button>().Any(b => b.Tag is KioSettings.Communication.BrironoCF.ControlType && b.Visible) ? "video controls" : "video shown";
                if (seen != video)
                    Console.WriteLine(video = seen);
                // Where the client has put its popup windows.
                string placed = string.Join(" ", Application.OpenForms.Cast<Form>().ToArray().OfType<KioBrowserWnd>().Where(w => w.IsPopup).Select(w => w.Bounds));
                if (placed != popups)
                    Console.WriteLine("popup bounds " + (popups = placed));
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray().Where(f => f.Visible && answered.Add(f)))
                {
                    if (form is KioExitDialog && cancelFirst)
                    {
                        cancelFirst = false;
                        form.BeginInvoke(new Action(() =>
                        {
                            ((Button)form.CancelButton).PerformClick();
                            Console.WriteLine("exit dialog cancelled");
                        }));
                    }
                    else if (form is KioExitDialog && escapeFirst)
                    {
                        // Keys as the X server gives them: Esc in the dialog's text box, then Alt+F4 on the main window.
                        escapeFirst = false;
                        Process.Start("xdotool", "windowfocus --sync " + form.Controls.OfType<TextBox>().Single().Handle + " key Escape").WaitForExit();
                        Until(() => !form.Visible);
                        Console.WriteLine("exit dialog escaped");
                        Process.Start("xdotool", "windowfocus --sync " + KioApp.MainWndHwnd + " key alt+F4").WaitForExit();
                    }
                    else if (form is KioExitDialog)
                    {
                        Console.WriteLine("exit dialog");
                        form.BeginInvoke(new Action(() =>
                        {
                            form.Controls.OfType<TextBox>().Single().Text = "3523";
                            ((Button)form.AcceptButton).PerformClick();
                        }));
                    }
                    else if (form is MsgBox)
                    {
                        Button ok = Descendants(form).OfType<Button>().First(b => b.Text == "OK");
                        Console.WriteLine("answered " + string.Join(" ", Descendants(form).OfType<Label>().Select(l => l.Text).Where(t => t != "")));
                        form.BeginInvoke(new Action(ok.PerformClick));
                    }
                    else if (form is KioNagScreen)
                        Console.WriteLine("nag");
                    else
                        answered.Remove(form);
                }
            }
            if (KioApp.Exiting)
                Console.WriteLine("exited");
            return 0;
        }

        static IEnumerable<Control> Descendants(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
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
