// Stand-in for the agent's core library Elderen.Agent: the agent environment (the IPC client
// channel to the agent service and the agent services in a host builder), the resolver that keeps
// the built services, and the agent settings RalleMex reads.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Elderen.Agent.Resolution;
using Elderen.Agent.Security.Cryptography.Algorithms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Zendedex.Security.Cryptography.Algorithms;

namespace Elderen.Agent
{
    public enum AgentVerifyGroupMembershipViaDCOption
    {
        Fail,
        FallbackToProcessToken,
    }

    public static class AgentEnvironment
    {
        private static readonly object ChannelLock = new object();
        private static bool _channelRegistered;

        public static HostApplicationBuilder Initialize()
        {
            var builder = new HostApplicationBuilder();
            Initialize(builder, null, new[] { Assembly.GetCallingAssembly() }, out _);
            return builder;
        }

        /// <summary>
        /// Registers the IPC client channel once per process and the agent services in the
        /// builder. <paramref name="initialized"/> tells whether this call registered the channel.
        /// </summary>
        public static void Initialize(HostApplicationBuilder builder, Action<IServiceCollection> configureServices, IEnumerable<Assembly> callerAssemblies, out bool initialized)
        {
            lock (ChannelLock)
            {
                initialized = !_channelRegistered;
                if (!_channelRegistered)
                {
                    ChannelServices.RegisterChannel(new IpcClientChannel(), false);
                    _channelRegistered = true;
                }
            }

            builder.Services.AddSingleton<IHashAlgorithmFactory, HashAlgorithmFactory>();
            builder.Services.AddSingleton<ISignatureAlgorithmProvider, SignatureAlgorithmProvider>();
            configureServices?.Invoke(builder.Services);
        }
    }

    public static class AgentResolver
    {
        public static bool IsInitialized => Current != null;

        public static object Current { get; private set; }

        public static void Initialize(IServiceProvider services, IServiceCollection serviceCollection)
        {
            Current = new ServiceProviderResolver(services);
        }
    }
}

namespace Elderen.Agent.Resolution
{
    public class ServiceProviderResolver
    {
        private readonly IServiceProvider _services;

        public ServiceProviderResolver(IServiceProvider services)
        {
            _services = services;
        }

        public T Resolve<T>() => _services.GetRequiredService<T>();
    }
}

namespace Elderen.Agent.Security.Cryptography.Algorithms
{
    public interface ISignatureAlgorithmProvider
    {
        IXmlSignatureAlgorithm GetDefaultSigningAlgorithm();
    }

    public class SignatureAlgorithmProvider : ISignatureAlgorithmProvider
    {
        public IXmlSignatureAlgorithm GetDefaultSigningAlgorithm() => new RsaSha256XmlSignatureAlgorithm();
    }
}
