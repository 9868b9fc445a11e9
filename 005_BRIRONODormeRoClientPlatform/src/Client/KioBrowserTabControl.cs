/*
 * Hosts one browser per tab page, owner-drawing each tab with a close image on the selected one
 * and hiding the tab strip whenever there is only one page. Closing goes through
 * KioBrowserTabPage.Close, either for one matching page or for all pages from last to first. Each
 * selection change focuses the browser, sends its state to the docked toolbars as a script call,
 * sets the session timeout and refreshes the parent window title. A mouse close needs two steps:
 * WndProc records on left button down whether the press landed in the selected tab, and OnMouseUp
 * closes only if that flag was set and the release falls on the close image. OnControlRemoved and
 * OnSelectedIndexChanged share _selIndexToSet so that the selection index can be restored after a
 * removal.
 */
using System;
using System.Windows.Forms;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings;
using System.Drawing;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using System.Drawing.Drawing2D;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserInterface.TabStyle;
using System.Web;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
    class KioBrowserTabControl : TabControl
    {
        /// <summary>
        /// Both window style bits in one mask; they are cleared in CreateParams and again on the
        /// live window once it exists.
        /// </summary>
        private const int WS_CLIPSIBLINGS_CLIPCHILDREN = 0x06000000;
        private const int GWL_STYLE = -16;
        /// <summary>
        /// Tab control message asking for the display area rectangle; WndProc handles it to hide or
        /// size the strip.
        /// </summary>
        private const uint TCM_ADJUSTRECT = 0x1328;

        /// <summary>
        /// Hard cast: throws if the parent is another control type, and yields null when there is
        /// no parent.
        /// </summary>
        internal KioBrowserWnd ParentWnd
        {
            get
            {
                return (KioBrowserWnd)Parent;
            }
        }

        /// <summary>
        /// -1 means nothing is pending; any other value is an index that OnSelectedIndexChanged
        /// reapplies once, then resets.
        /// </summary>
        private int _selIndexToSet = -1;
        /// <summary>
        /// Static, so it is loaded once and shared by every instance; drawing and mouse hit tests
        /// read its size and expect it to be loaded.
        /// </summary>
        private static Image _closeTabIm = null;

        public KioBrowserTabControl()
        {
            DrawMode = TabDrawMode.OwnerDrawFixed;
            SizeMode = TabSizeMode.Fixed;
            // With SizeMode Fixed, every tab gets the same width and height from settings.
            ItemSize = new Size(Globals.Settings.userInterface.maxTabWidth, Globals.Settings.userInterface.tabHeight);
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

        protected override void OnCreateControl()
        {
            base.OnCreateControl();

            // Reads the style back from the created window and clears the bits again, so the live
            // window lacks them even if creation added them.
            int style = (int)OS_Win.GetWindowLong(Handle, GWL_STYLE);
            OS_Win.SetWindowLong(Handle, GWL_STYLE, new IntPtr(style & ~WS_CLIPSIBLINGS_CLIPCHILDREN));

            // Only the first instance to be created loads the image; if the configured asset
            // fails, the default assets directory is tried, and a failure there is not caught.
            if (_closeTabIm == null)
            {
                try
                {
                    _closeTabIm = Image.FromFile(Globals.GetAssetFilePath("CloseTab.png"));
                }
                catch (Exception ex)
                {
                    Log.Err("Could not load CloseTab.png.  " + ex.Message);
                    _closeTabIm = Image.FromFile(Globals.DefaultAssetsDirectory + "CloseTab.png");
                }
            }
        }

        /// <summary>
        /// Casts each page; throws if a page is not a KioBrowserTabPage.
        /// </summary>
        public KioBrowserTabPage this[int i]
        {
            get
            {
                return (KioBrowserTabPage)TabPages[i];
            }
        }

        /// <summary>
        /// Returns the first browser whose Name equals name, or null for a null name or no match;
        /// it reads BrowserControl.Browser directly, so each page must already have its browser.
        /// </summary>
        public KioBrowser FindBrowserByName(string name)
        {
            if (name == null)
                return null;

            foreach (KioBrowserTabPage tab in TabPages)
            {
                if (tab.BrowserControl.Browser.Name == name)
                {
                    return tab.BrowserControl.Browser;
                }
            }
            return null;
        }

        public KioBrowser FindBrowserById(Guid id)
        {
            foreach (KioBrowserTabPage tab in TabPages)
            {
                // Pages that fail IsValid are skipped, so a page whose browser is not created
                // cannot match.
                if (tab.IsValid() && tab.BrowserControl.Browser.UniqueId == id)
                {
                    return tab.BrowserControl.Browser;
                }
            }
            return null;
        }

        //Assumes proper focus; generally bad idea to call more than once at a time.
        public bool CloseTab(KioBrowserControl brc, bool force)
        {
            // Compares by reference and acts only on the first matching page; returns true as soon
            // as Close has been called on it.
            for (int i = 0; i < TabPages.Count; i++)
            {
                KioBrowserTabPage tab = this[i];
                if (tab.BrowserControl == brc)
                {
                    tab.Close(force);
                    return true;
                }
            }
            return false;
        }

        //Assumes proper focus; generally bad idea to call more than once at a time.
        public void CloseAllTabs(bool force, bool closeActiveTab)
        {
            // Walks from the end so pages removed during Close do not shift the indexes still to
            // be visited; with 3 pages, removing index 2 leaves 0 and 1 where they were.
            for (int i = TabPages.Count - 1; i >= 0; i--)
            {
                KioBrowserTabPage tab = this[i];

                // With closeActiveTab false, the page holding the parent's active browser is kept.
                if (closeActiveTab || tab.BrowserControl.Browser != ParentWnd.ActiveBrowser)
                {
                    tab.Close(force);
                }
            }

            if (!closeActiveTab)
            {
                // The kept page is loaded blank instead of closed; ActiveBrowser must be non-null
                // here.
                ParentWnd.ActiveBrowser.MainFrame.LoadBlank();
            }
        }

        public void CloseAllTabs(bool force)
        {
            CloseAllTabs(force, false);
        }

        protected override void OnControlRemoved(ControlEventArgs e)
        {
            // With 4 tabs and index 3 selected, selection moves to 2 at once; with index 1
            // selected, 1 is stored for OnSelectedIndexChanged to restore. Index 0 or no selection
            // stores nothing.
            int i = SelectedIndex;
            if (i > 0)
            {
                if (i == TabPages.Count - 1)
                {
                    SelectedIndex = i - 1;
                }
                else //Selection will change back after the tab is removed
                {
                    _selIndexToSet = i;
                }
            }
            base.OnControlRemoved(e);
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            // Setting SelectedIndex re-enters this method with nothing pending, so the nested call
            // raises the event through the base, and this outer call does not.
            if (_selIndexToSet != -1)
            {
                int temp = _selIndexToSet;
                _selIndexToSet = -1;
                SelectedIndex = temp;
            }
            else
            {
                base.OnSelectedIndexChanged(e);
            }

            KioBrowserTabPage tab = (KioBrowserTabPage)SelectedTab;
            if (tab != null && tab.IsValid())
            {
                // Clears the docked browser, closes the keyboard and gives focus to the newly
                // selected browser.
                ParentWnd.ActiveDockedBrowser = null;
                UserInterface.CloseKeyboard(true);
                KioBrowser browser = tab.BrowserControl.Browser;
                browser.Focus();
                // Calls OnTabChanged(index, url, loading, canGoBack, canGoForward) in the docked
                // toolbars, with flags as 1 or 0, for example OnTabChanged(2,'…',0,1,0); the URL
                // is JavaScript-string encoded so quotes cannot break the literal, and try/catch
                // swallows errors from toolbars without that function.
                browser.CallDockedToolbars("try{OnTabChanged(" + SelectedIndex + ",'" + HttpUtility.JavaScriptStringEncode(browser.MainFrame.GetUrl()) + "'," + (browser.IsLoading ? '1' : '0') + "," + (browser.CanGoBack() ? '1' : '0') + "," + (browser.CanGoForward() ? '1' : '0') + ")}catch(e){}");
                UserSession.SetTimeoutByUrl(ParentWnd);
            }

            // Runs even when no valid tab is selected.
            SetWindowTitle();
        }

        public void SetWindowTitle()
        {
            if (ParentWnd != null && ParentWnd.ActiveBrowser != null)
            {
                // Title comes from the active browser's own tab, which is not necessarily the
                // selected one.
                ParentWnd.Text = ParentWnd.ActiveBrowser.ParentTab.GetTitle();
            }
        }

        /// <summary>
        /// Does not call the base; focus is passed straight to the selected page's browser.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            KioBrowserTabPage tab = (KioBrowserTabPage)SelectedTab;
            if (tab != null && tab.IsValid())
            {
                tab.BrowserControl.Browser.Focus();
            }
        }

        private Brush BrushFromColorStyle(ColorStyle s, Rectangle r)
        {
            // Uses a solid brush when gradients are off or both colors match; each call creates a
            // new brush.
            if (!s.isGradient || s.color1 == s.color2)
                return new SolidBrush(s.color1);
            else
                return new LinearGradientBrush(r, s.color1, s.color2, (float)s.gradientAngle);
        }

        private Font FontFromTabStyle(StyleBase s)
        {
            // A style without a font falls back to the control's Font.
            if (s.font == null)
                return Font;
            else
                return s.font;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // With one page nothing is drawn, which matches how WndProc hides the strip in that
            // case.
            if (TabPages.Count <= 1)
                return;

            bool active = (e.Index == SelectedIndex);
            StyleBase s = (StyleBase)(active ? Globals.Settings.userInterface.tabStyle.activeStyle : Globals.Settings.userInterface.tabStyle.inactiveStyle);
            Font f = FontFromTabStyle(s);
            // Centers the close image vertically; a 30 pixel tab and a 16 pixel image give
            // (30-16)/2 = 7.
            int closePadding = (int)Math.Round(((double)(e.Bounds.Height - _closeTabIm.Height) / 2));
            // Area at the right edge: image width plus padding, reserved from the text width only
            // on the active tab.
            Rectangle closeTabRect = new Rectangle(e.Bounds.Right - _closeTabIm.Width - closePadding, e.Bounds.Top, _closeTabIm.Width + closePadding, e.Bounds.Height);
            // Vertical space left around the font, reused as the text's left inset.
            int padding = (int)Math.Round(((double)(e.Bounds.Height - f.Height) / 2));
            Point center = new Point((int)Math.Round((double)e.Bounds.Width / 2), (int)Math.Round((double)e.Bounds.Height / 2));
            center.X = e.Bounds.X + center.X;
            center.Y = e.Bounds.Y + center.Y;
            StringFormat format = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            // The width limit is the tab width minus the left inset and minus the close area
            // (active) or the same inset (inactive); a 200 pixel tab with padding 8 and close area
            // 23 gives 169 active and 184 inactive.
            SizeF textSize = e.Graphics.MeasureString(TabPages[e.Index].Text, f, e.Bounds.Width - padding - (active ? closeTabRect.Width : padding), format);
            // Active tab text is raised 2 pixels.
            Rectangle textRect = new Rectangle(e.Bounds.Left + padding, e.Bounds.Top + padding - (active ? 2 : 0), (int)Math.Round(textSize.Width), (int)Math.Round(textSize.Height));
            
            e.Graphics.FillRectangle(BrushFromColorStyle(s.backgroundColorStyle, e.Bounds), e.Bounds);

            // A 4 pixel strip across the top of the tab, filled with its own color style.
            Rectangle borderRect = new Rectangle(e.Bounds.X, e.Bounds.Y, e.Bounds.Width, 4);
            e.Graphics.FillRectangle(BrushFromColorStyle(s.topBorderColorStyle, borderRect), borderRect);

            e.Graphics.DrawString(TabPages[e.Index].Text, f, new SolidBrush(s.textColor), textRect, format);

            if (active)
            {
                // Drawn at the right edge, 2 pixels above vertical center, matching the area
                // reserved in closeTabRect.
                e.Graphics.DrawImageUnscaled(_closeTabIm, e.Bounds.Right - _closeTabIm.Width - closePadding, e.Bounds.Top + closePadding - 2);
            }
        }

        //Check for "Close Tab" image mouse button was released over, only safe if _safeMouseCloseTab set to true
        private bool _safeMouseCloseTab = false;
        /// <summary>
        /// The flag is cleared on every release, so a press must start in the selected tab each
        /// time; the hit area is the image width, inset 2 pixels at top and bottom of the tab
        /// rectangle.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!_safeMouseCloseTab)
                return;
            _safeMouseCloseTab = false;
            if (TabPages.Count <= 1)
                return;
            // Only the selected tab shows the close image, so only its rectangle is tested.
            Rectangle rect = GetTabRect(SelectedIndex);
            int closePadding = (int)Math.Round(((double)(rect.Height - _closeTabIm.Height) / 2));
            rect.X += rect.Width - _closeTabIm.Width - closePadding;
            rect.Y += 2;
            rect.Width = _closeTabIm.Width;
            rect.Height -= 4;
            if (rect.Contains(e.X, e.Y))
            {
                ((KioBrowserTabPage)SelectedTab).Close(false);
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (!DesignMode)
            {
                switch ((uint)m.Msg)
                {
                    case OS_Win.WM_PAINT: //Fix for tab paint glitch
                        KioBrowserTabPage activeTab = (KioBrowserTabPage)SelectedTab;
                        OS_Win.RECT ur = new OS_Win.RECT();
                        // GetUpdateRect fills ur and returns false when nothing needs painting;
                        // then the base paints as usual.
                        if (activeTab != null && OS_Win.GetUpdateRect(Handle, ref ur, false))
                        {
                            bool updated = false;
                            // With one page there is no strip, so the whole update region is
                            // validated and handed to the browser.
                            if (TabPages.Count <= 1)
                            {
                                updated = true;
                                OS_Win.ValidateRect(Handle, ref ur);
                            }
                            //This is an additional fix because the update rect for the Tabs may not cover the entire region.  Apparently this part of the client window will repaint fine, but the rect is there to ensure that the content area is updated incrementally.
                            else if (ur.b > ItemSize.Height)
                            {
                                updated = true;
                                OS_Win.ValidateRect(Handle, ref ur);
                                OS_Win.RECT her = new OS_Win.RECT();
                                her.t = ur.t;
                                her.l = ur.l;
                                her.r = ur.r;
                                her.b = ItemSize.Height;
                                OS_Win.InvalidateRect(Handle, ref her, true);
                                OS_Win.UpdateWindow(Handle);
                                ur.t = 0;
                                ur.b = ur.b - ItemSize.Height;
                            }
                            // After the region has been handed to the browser, painting is driven
                            // on the browser window and the base WM_PAINT handling is skipped.
                            if (updated && activeTab.IsValid())
                            {
                                OS_Win.InvalidateRect(activeTab.BrowserControl.Handle, ref ur, false);
                                OS_Win.UpdateWindow(activeTab.BrowserControl.Handle);
                                return;
                            }
                        }
                        break;

                    case TCM_ADJUSTRECT:
                        // Returning 1 without calling the base leaves the rectangle in LParam as
                        // passed, so no strip space is taken away.
                        if (TabPages.Count <= 1)
                        {
                            m.Result = (IntPtr)1;
                            return;
                        }
                        unsafe
                        {
                            // Overwrites the rectangle with the control's bounds in parent
                            // coordinates, widened by Margin, before the base adjusts it.
                            OS_Win.RECT* rect = (OS_Win.RECT*)(void*)m.LParam;
                            rect->l = Left - Margin.Left;
                            rect->t = Top - Margin.Top;
                            rect->r = Right + Margin.Right;
                            rect->b = Bottom + Margin.Bottom;
                        }
                        break;

                    case OS_Win.WM_LBUTTONDOWN:
                        if (TabPages.Count > 1)
                        {
                            Rectangle ctab = GetTabRect(SelectedIndex);
                            // LParam carries the client x and y in its low and high 16 bits;
                            // OnMouseUp reads the result.
                            _safeMouseCloseTab = ctab.Contains(Utils.Low16((int)m.LParam), Utils.High16((int)m.LParam));
                        }
                        break;
                }
            }
            base.WndProc(ref m);
        }
    }
}
