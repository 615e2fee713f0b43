/*
 * Resolves the agent's install folders. The root comes from the InstallFolder registry value under
 * HKLM, or else from Program Files joined with the brand and product folder names. CoreAgentFolder
 * and ApplicationControlFolder each add a fixed subpath to that root. The registry is read again
 * on every property access.
 */
using Microsoft.Win32;
using System.ComponentModel.Composition;
using System.IO;

namespace Elderen.Agent.ApplicationControl.Helpers
{
    [Export(typeof(IAgentInstallationFolderFinder))]
    public class AgentInstallationFolderFinder : IAgentInstallationFolderFinder
    {
        private readonly ISystemSpecialFolderFinder _systemSpecialFolderFinder;

        [ImportingConstructor]
        public AgentInstallationFolderFinder(ISystemSpecialFolderFinder systemSpecialFolderFinder)
        {
            _systemSpecialFolderFinder = systemSpecialFolderFinder;
        }

        /// <summary>
        /// Example: with no registry value and Program Files at C:\Program Files, the root is
        /// C:\Program Files\Dratanor\Privilege Manager, and the core folder is that root plus
        /// Agents\Agent.
        /// </summary>
        private string AgentInstallFolder => AgentRegistry.CurrentInstallFolder ??
                                               Path.Combine(_systemSpecialFolderFinder.ProgramsFilesFolder,
                                                   AgentInstallationInfo.BrandName,
                                                   AgentInstallationInfo.ProductFolderName);

        public string CoreAgentFolder => Path.Combine(AgentInstallFolder, AgentInstallationInfo.CoreAgentInstallPath);

        public string ApplicationControlFolder => Path.Combine(AgentInstallFolder, AgentInstallationInfo.ACAgentInstallPath);

        private static class AgentRegistry
        {
            public const string FullAmsSettingsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Elderen\Agent\";

            public const string InstallFolderEntry = "InstallFolder";

            /// <summary>
            /// Registry.GetValue returns the null default when the value is missing and null when
            /// the key is missing, so either case falls back to the Program Files path.
            /// </summary>
            public static string CurrentInstallFolder => Registry.GetValue(FullAmsSettingsKey, InstallFolderEntry, null)?.ToString();
        }
    }
}
