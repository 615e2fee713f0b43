/*
 * Exposes three system folder paths; AgentInstallationFolderFinder uses ProgramsFilesFolder for
 * its fallback root.
 */
namespace Elderen.Agent.ApplicationControl.Helpers
{
    public interface ISystemSpecialFolderFinder
    {
        string AllUserStartMenuProgramsFolder { get; }

        string ProgramsFilesFolder { get; }

        string CommonStartupFolder { get; }
    }
}
