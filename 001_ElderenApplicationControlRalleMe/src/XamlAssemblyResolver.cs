using System.Text.RegularExpressions;
using Elderen.Agent.ApplicationControl.Helpers;
using Elderen.Reflection;

namespace Elderen.ApplicationControl.RalleMex
{
    /// <summary>
    /// Resolves the assemblies that action XAML names from the agent's folders, the
    /// application-control folder first. Made once, on first use of Current.
    /// </summary>
    public class XamlAssemblyResolver : AssemblyResolver
    {
        private static readonly Lazy<XamlAssemblyResolver> CurrentInstance =
            new Lazy<XamlAssemblyResolver>(() => new XamlAssemblyResolver(new AgentInstallationFolderFinder(new SystemSpecialFolderFinder())));

        public static XamlAssemblyResolver Current => CurrentInstance.Value;

        private XamlAssemblyResolver(IAgentInstallationFolderFinder agentFolders)
            : base(new[]
            {
                new AssemblyResolverPath { Name = "ApplicationControl", Path = agentFolders.ApplicationControlFolder, Priority = 0, Match = new Regex(".*") },
                new AssemblyResolverPath { Name = "Agent", Path = agentFolders.CoreAgentFolder, Priority = 1, Match = new Regex(".*") },
            })
        {
        }
    }
}
