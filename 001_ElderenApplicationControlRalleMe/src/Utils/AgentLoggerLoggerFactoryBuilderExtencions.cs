/*
 * Registers an AgentLoggerProvider on the given logger factory, passing the message prefix only
 * when one is supplied.
 */
using Microsoft.Extensions.Logging;

namespace Elderen.ApplicationControl.RalleMex.Utils;

internal static class AgentLoggerLoggerFactoryBuilderExtencions
{
    public static void AddAgentInternalLoggerProvider(this ILoggerFactory factory, string? logMessagePrefix = null)
    {
        // A null prefix selects the parameterless constructor, so the provider is never handed
        // null.
        var providerFactory = logMessagePrefix == null ?
            new AgentLoggerProvider() : new AgentLoggerProvider(logMessagePrefix);

        factory.AddProvider(providerFactory);
    }
}
