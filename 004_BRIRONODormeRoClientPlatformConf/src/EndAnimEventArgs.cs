/*
 * Carries the Panel a finished animation acted on to event handlers.
 */
using System;

using System.Windows.Controls;


namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
	internal class EndAnimEventArgs: EventArgs
	{



				public Panel TargetControl { get; set; }




	}
}
