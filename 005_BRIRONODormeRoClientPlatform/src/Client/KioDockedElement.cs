using System.Windows.Forms;
using BRIRONO.DormeRo.Client.Platform.Shared;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	/// <summary>
	/// A panel docked to an edge of a browser window (browser, toolbar or spacer), shown during
	/// the session or the attract screens as its settings say, unless a page has shown or hidden
	/// it (DynamicallyVisible).
	/// </summary>
	internal abstract class KioDockedElement : Control
	{
		public DockedUIElement Settings { get; private set; }

		public bool IsBrowser { get { return Settings is DockedUIBrowser; } }
		public bool IsToolbar { get { return Settings is DockedUIToolbar; } }

		/// <summary>How far the element reaches over its neighbour.</summary>
		public int Overlap { get; set; }

		/// <summary>Shown or hidden by a page; null follows the settings.</summary>
		public bool? DynamicallyVisible { get; set; }

		protected KioDockedElement(DockedUIElement set)
		{
			Settings = set;
		}

		public static KioDockedElement CreateFromSetting(DockedUIElement set)
		{
			if (!(set is DockedUIBrowser))
				return new KioDockedSpacer(set);
			return new KioDockedBrowser(set);
		}

		/// <summary>True when the element is to be shown now.</summary>
		public bool CanShow()
		{
			return CanShow(UserSession.Active);
		}

		private bool CanShow(bool sessionActive)
		{
			if (DynamicallyVisible.HasValue)
				return DynamicallyVisible.Value;
			var state = sessionActive ? DockedUIElement.ShowState.Session : DockedUIElement.ShowState.Attract;
			return (Settings.showState & state) != 0;
		}

		/// <summary>Shows or hides the element for the session state; true when that changed it.</summary>
		public bool DoShowState(bool sessionActive)
		{
			bool show = CanShow(sessionActive);
			if (show == Visible)
				return false;
			Visible = show;
			return true;
		}
	}

	/// <summary>A docked element that holds a browser.</summary>
	internal class KioDockedBrowser : KioDockedElement
	{
		internal bool _blockNavs;

		public KioBrowserControl BrowserControl { get; private set; }

		public DockedUIBrowser SettingsAsBrowser { get { return (DockedUIBrowser)Settings; } }

		/// <summary>After its first page the browser leaves it only if the settings allow.</summary>
		public bool BlockAllNavs { get { return SettingsAsBrowser.blockAllNavs; } }

		public KioDockedBrowser(DockedUIElement set)
			: base(set)
		{
			BrowserControl = new KioBrowserControl(set.name, SettingsAsBrowser.url, IsToolbar);
			BrowserControl.Dock = DockStyle.Fill;
			Controls.Add(BrowserControl);
		}

		public bool IsValid()
		{
			return BrowserControl != null && BrowserControl.Browser != null && BrowserControl.Browser.IsValid();
		}
	}
}
