/*
 * Tab page that builds its browser control only when its window handle is created, holds its title
 * and closes through that browser. When the browser is not valid, Close removes the page from its
 * parent and disposes the browser control itself; otherwise it logs page statistics and asks the
 * browser to close. Painting and background erasing are suppressed, so the docked browser alone
 * draws the page area.
 */
using System;
using System.Windows.Forms;
using BRIRONO.DormeRo.Client.Platform.Shared;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
    class KioBrowserTabPage : TabPage
    {
        private const int WS_CLIPSIBLINGS_CLIPCHILDREN = 0x06000000;

        internal KioBrowserControl BrowserControl { get; private set; }

        /// <summary>
        /// Null until the page is added to a tab control; the cast throws for other parents.
        /// </summary>
        internal KioBrowserTabControl ParentTabControl
        {
            get
            {
                return (KioBrowserTabControl)Parent;
            }
        }

        /// <summary>
        /// Kept only until the handle exists, then cleared once the browser has been built from
        /// them.
        /// </summary>
        private String _initialName = null;
        private String _initialUrl = null;

        public KioBrowserTabPage(String title, String name, String url)
            : base(title)
        {
            _initialName = name;
            _initialUrl = url;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.Style &= ~WS_CLIPSIBLINGS_CLIPCHILDREN;
                return cp;
            }
        }

        internal void _CreateHandle()
        {
            // For pages that have no handle yet, CreateHandle runs OnHandleCreated, which builds
            // the browser.
            if (Handle == IntPtr.Zero)
            {
                CreateHandle();
                CreateControl();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The browser is created here, so BrowserControl stays null until the handle exists.
            BrowserControl = new KioBrowserControl(_initialName, _initialUrl, false);
            _initialName = _initialUrl = null;
            BrowserControl.Dock = DockStyle.Fill;
            Controls.Add(BrowserControl);
        }

        public bool IsValid()
        {
            // All three must hold; any page without a live browser is invalid.
            return (BrowserControl != null && BrowserControl.Browser != null && BrowserControl.Browser.IsValid());
        }

        private String _fullTitle = String.Empty;

        public void SetTitle(String t)
        {
            // An unchanged title returns early, avoiding OnTextChanged and the window title
            // refresh.
            if (Text == t)
                return;
            Text = _fullTitle = t;
        }

        public String GetTitle()
        {
            return Text;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            if (ParentTabControl != null)
            {
                // Keeps the parent window title in step when the selected browser's tab text
                // changes.
                ParentTabControl.SetWindowTitle();
            }
            base.OnTextChanged(e);
        }

        public String GetFullTitle()
        {
            return _fullTitle;
        }

        public void Close(bool force)
        {
            // tab is this page, found again through the parent, which must be set here.
            if (!IsValid()) //Fixes rare crash when DevTools is present
            {
                KioBrowserTabControl tabControl = ParentTabControl;
                int tabIndex = tabControl.TabPages.IndexOf(this);
                KioBrowserTabPage tab = tabControl[tabIndex];
                tabControl.TabPages.RemoveAt(tabIndex);
                if (tab.BrowserControl != null)
                {
                    tab.BrowserControl.Dispose();
                    tab.BrowserControl = null;
                }
                // Forces a collection and waits for finalizers right after disposing the browser
                // control.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            else
            {
                // Stats are logged before the browser is asked to close, with force passed
                // through.
                BrowserControl.Browser.DoPageStatsLog();
                BrowserControl.Browser._Close(force);
            }
        }

        /// <summary>
        /// Empty bodies draw nothing; the docked browser fills the page.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) //Required to fix painting in Windows 7
        {
        }

        protected override void OnPaintBackground(PaintEventArgs e) //Required to fix painting in Windows 7
        {
        }

        protected override void WndProc(ref Message m) //Required to fix painting in Windows 7
        {
            if (!DesignMode)
            {
                switch ((uint)m.Msg)
                {
                    case OS_Win.WM_ERASEBKGND:
                        // Returning 1 tells Windows the background is erased without erasing it.
                        m.Result = (IntPtr)1;
                        return;
                }
            }

            base.WndProc(ref m);
        }
    }
}
