/*
 * Reads system folder paths from Environment.GetFolderPath on every access, with no caching. The
 * Program Files folder is chosen by the bitness of the operating system.
 */
using System;
using System.ComponentModel.Composition;

namespace Elderen.Agent.ApplicationControl.Helpers
{
    [Export(typeof(ISystemSpecialFolderFinder))]
    public class SystemSpecialFolderFinder : ISystemSpecialFolderFinder
    {
        public string AllUserStartMenuProgramsFolder => Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);

        private string ProgramsFiles32Folder => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        private string ProgramsFiles64Folder => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        /// <summary>
        /// The choice follows the OS bitness, not the process's; GetFolderPath still resolves the
        /// chosen folder for the running process.
        /// </summary>
        public string ProgramsFilesFolder => Environment.Is64BitOperatingSystem ? ProgramsFiles64Folder : ProgramsFiles32Folder;

        public string CommonStartupFolder => Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
    }
}
