/*
 * Fixed names shared by the agent code: install folder parts, executable file names, the tray
 * app's name and the command-line flag that turns on the JIT menu option.
 */
namespace Elderen.Agent.ApplicationControl.Helpers
{
    static class AgentInstallationInfo
    {
        public const string BrandName = "Dratanor";
       
        public const string ProductFolderName = "Privilege Manager";

        public const string CoreAgentInstallPath = "Agents\\Agent";

        public const string ACAgentInstallPath = "Agents\\ApplicationControl";

        public const string AgentUtilityExecutableFileName = "Agent Utility.exe";

        public const string JITApplicationExecutableFileName = "JITModeManager.exe";

        public const string AgentTrayIconAppName = "Dratanor.Agent.TrayIcon";

        public const string AgentTrayIconExecutableFileName = "Dratanor.Agent.TrayIcon.exe";

        /// <summary>
        /// Program looks for this exact argument with a case-sensitive Contains.
        /// </summary>
        public const string AgentTrayIconExecutableArgToEnableJitOption = "/j";
    }
}
