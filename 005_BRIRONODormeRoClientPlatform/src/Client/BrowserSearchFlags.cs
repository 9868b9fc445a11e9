using System;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	/// <summary>Which browsers a search by id looks at.</summary>
	[Flags]
	internal enum BrowserSearchFlags
	{
		IncludeMain = 1 << 0,
		IncludePopups = 1 << 1,
		IncludeSecondary = 1 << 2,
		IncludeToolbars = 1 << 3,
		IncludeDocked = 1 << 4,
		/// <summary>Windows are not skipped for the kind of window that opened them.</summary>
		NoCheckOpenerType = 1 << 5,
		/// <summary>Only the active tab of each window is matched.</summary>
		ExcludeInactiveTabs = 1 << 6,
		Default = IncludeMain | IncludePopups | IncludeSecondary | IncludeToolbars | IncludeDocked
	}
}
