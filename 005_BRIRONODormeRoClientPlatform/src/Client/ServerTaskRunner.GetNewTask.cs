using System;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer;

namespace BRIRONO.DormeRo.Client.Platform.Client {
	internal partial class ServerTaskRunner<T,U> {
		/// <summary>
		/// The task for the next run, made with the parameters given to the runner (none: the
		/// parameterless constructor).
		/// </summary>
		protected virtual T GetNewTask() {
			if (NewTaskParameters.Length == 0)
				return new T();
			return (T)Activator.CreateInstance(typeof(T), NewTaskParameters);
		}
	}
}
