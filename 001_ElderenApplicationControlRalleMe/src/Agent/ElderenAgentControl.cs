using System.Runtime.Remoting.Channels;

using Elderen.Agent;
using Elderen.Agent.Services;

namespace Elderen.ApplicationControl.RalleMex.Agent;

public static class ElderenAgentControl
{
	public static string LocalControlUrl => "ipc://Elderen.Agent/LocalControlIpc.rem";

	public static ILocalControl GetLocalControl()
	{
		// Secure impersonation lets the agent act with the caller's identity.
		ChannelDataStore channelDataStore = new(new[] { LocalControlUrl });
		channelDataStore["tokenimpersonationlevel"] = "Impersonation";
		channelDataStore["secure"] = true;
		channelDataStore["name"] = "ElderenAgentIpc";

		ILocalControl localControl =
			(ILocalControl)Activator.GetObject(typeof(ILocalControl), LocalControlUrl, channelDataStore);

		// Touches the proxy's channel sink properties so the channel is set up here rather than on
		// first use.
		_ = ChannelServices.GetChannelSinkProperties(localControl);

		return localControl;
	}

	public static void InitializeIpc()
	{
		// Initialization runs only once, even when this method is called again.
		if (!AgentResolver.IsInitialized)
		{
			var appBuilder = AgentEnvironment.Initialize();
			AgentResolver.Initialize(appBuilder.Build().Services, appBuilder.Services);
		}
	}
}
