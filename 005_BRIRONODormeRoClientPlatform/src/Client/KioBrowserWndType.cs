using System;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	/// <summary>
	/// The kinds of browser window. Bit 0 is left free: the window property "KioBrowserWnd"
	/// stores the type with that bit set, so that it is never zero.
	/// </summary>
	[Flags]
	internal enum KioBrowserWndType
	{
		Invalid = 0,
		Main = 1 << 1,
		Popup = 1 << 2,
		Secondary = 1 << 3,
		Keyboard = 1 << 4,
		MediaCapture = 1 << 5,
		DriveBrowser = 1 << 6,
		Any = Main | Popup | Secondary | Keyboard | MediaCapture | DriveBrowser
	}
}
