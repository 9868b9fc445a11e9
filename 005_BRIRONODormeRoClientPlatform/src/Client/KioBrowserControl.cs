using System;
using System.Drawing;
using System.Windows.Forms;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	/// <summary>
	/// The control whose window hosts an engine browser: the browser is created when the window
	/// is, and follows its size. With an off-screen (transparent) browser the engine hands over
	/// its pictures, which the control paints.
	/// </summary>
	internal class KioBrowserControl : UserControl
	{
		private readonly string _initialName;
		private readonly string _initialUrl;
		private readonly bool _transparent;

		internal Bitmap _offscreenImageToDraw;
		internal bool _drawOffscreenImage;

		public KioBrowser Browser { get; private set; }

		internal KioBrowserTabPage ParentTab { get { return Parent as KioBrowserTabPage; } }
		internal KioDockedBrowser ParentDockedBrowser { get { return Parent as KioDockedBrowser; } }
		internal KioBrowserWnd ParentWnd { get { return FindForm() as KioBrowserWnd; } }

		public KioBrowserControl(string name, string url, bool transparent)
		{
			_initialName = name;
			_initialUrl = url;
			_transparent = transparent;
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);

			// Private browsing keeps each session's cache in a folder of its own, rotated as
			// sessions end; the first session's folder is named here.
			if (Globals.Settings.userSession.privateBrowsingMode && UserSession._currCacheName == null)
				UserSession._currCacheName = "KioSession" + @"\" + 1;

			// The initial URL gets the substitution LoadUrl gives ($$ tokens).
			var wnd = ParentWnd;
			Browser = Globals.BrowserEngine.CreateBrowser(this,
				Shared.Globals.UrlReplacement.DoUrlSubsitution(_initialUrl, Shared.Globals.UrlReplacementMode.UriEscaped), _transparent,
				wnd != null && wnd.IsPopup, wnd != null && wnd.IsKeyboard, UserSession._currCacheName);
			Browser.Name = _initialName;
		}

		/// <summary>Gives the engine browser this control's size.</summary>
		internal void _SetBrowserSize()
		{
			if (Browser != null && Browser.IsValid())
				Browser._SetSize(ClientSize.Width, ClientSize.Height);
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			_SetBrowserSize();
		}

		/// <summary>
		/// The browser's close path posts WM_CLOSE here once the engine lets the browser go: its
		/// tab goes with it, and a popup window whose last tab this was closes.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			var tab = ParentTab;
			if (m.Msg == Shared.OS_Win.WM_CLOSE && tab != null)
			{
				var wnd = ParentWnd;
				var tabs = tab.ParentTabControl;
				tab.Close(true);
				if (tabs.TabCount == 0 && !(wnd.IsMainWnd || wnd.IsSecondary))
					wnd.Close();
				return;
			}
			base.WndProc(ref m);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (_drawOffscreenImage && _offscreenImageToDraw != null)
				e.Graphics.DrawImageUnscaled(_offscreenImageToDraw, 0, 0);
			else
				base.OnPaint(e);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_offscreenImageToDraw?.Dispose();
				_offscreenImageToDraw = null;
			}
			base.Dispose(disposing);
		}
	}
}
