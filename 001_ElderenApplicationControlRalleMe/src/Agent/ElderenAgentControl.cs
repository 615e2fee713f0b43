/*
 * Connects to the local agent over .NET Remoting IPC. GetLocalControl registers a secure,
 * impersonating client channel named ElderenAgentIpc once per process, then returns an
 * ILocalControl proxy for the fixed URL. InitializeIpc separately builds the agent's service
 * container if it is not built yet.
 */
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

using Elderen.Agent;
using Elderen.Agent.Services;

namespace Elderen.ApplicationControl.RalleMex.Agent;

public static class ElderenAgentControl
{
	public static string LocalControlUrl => "ipc://Elderen.Agent/LocalControlIpc.rem";

	private static readonly object ChannelLock = new();

	public static ILocalControl GetLocalControl()
	{
		// Secure impersonation lets the agent act with the caller's identity. These settings take
		// effect on the client channel, registered once and ranked above the agent environment's.
		lock (ChannelLock)
		{
			// The name check runs under ChannelLock, so concurrent callers cannot register the
			// channel twice, which RegisterChannel rejects.
			if (ChannelServices.GetChannel("ElderenAgentIpc") == null)
			{
				Hashtable channelProperties = new();
				channelProperties["tokenimpersonationlevel"] = "Impersonation";
				channelProperties["secure"] = true;
				channelProperties["name"] = "ElderenAgentIpc";
				channelProperties["priority"] = 2;
				ChannelServices.RegisterChannel(new IpcClientChannel(channelProperties, null), false);
			}
		}

		// Activator.GetObject only builds the proxy, and nothing reaches the agent until a member
		// is invoked.
		ILocalControl localControl =
			(ILocalControl)Activator.GetObject(typeof(ILocalControl), LocalControlUrl);

		_ = ChannelServices.GetChannelSinkProperties(localControl);

		return localControl;
	}

	public static void InitializeIpc()
	{
		// Later calls leave the existing resolver as it is.
		if (!AgentResolver.IsInitialized)
		{
			var appBuilder = AgentEnvironment.Initialize();
			AgentResolver.Initialize(appBuilder.Build().Services, appBuilder.Services);
		}
	}
}
