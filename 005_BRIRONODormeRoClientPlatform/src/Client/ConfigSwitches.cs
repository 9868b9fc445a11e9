namespace BRIRONO.DormeRo.Client.Platform.Client
{
	/// <summary>
	/// Values of the client's command-line switches.
	/// </summary>
	internal static class ConfigSwitches
	{
		/// <summary>
		/// The kind of process, from the engine's "type" switch: the client itself, or one of the
		/// engine's sub-processes (an unknown "type" is -1).
		/// </summary>
		internal enum ProcType
		{
			Main = 0,
			Gpu = 1,
			Renderer = 2,
			Plugin = 3
		}
	}
}
