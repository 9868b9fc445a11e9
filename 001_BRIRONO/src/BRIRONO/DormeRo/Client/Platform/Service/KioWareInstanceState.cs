/*
 * Enumerates the states an instance can be in, with None as the default zero value.
 */
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceProcess;

namespace BRIRONO.DormeRo.Client.Platform.Service
{
	internal enum KioWareInstanceState
	{
		None,
		Running,
		Hanging,
		Restarting,
		Starting,
		Remove
	}
}
