/*
 * Supplies the two agent folders that launched executables are resolved from.
 */
namespace Elderen.Agent.ApplicationControl.Helpers
{
    public interface IAgentInstallationFolderFinder
    {
        string CoreAgentFolder { get; }

        string ApplicationControlFolder { get; }
    }
}
