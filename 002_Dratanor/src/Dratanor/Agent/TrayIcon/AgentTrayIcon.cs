/*
 * A tray-icon component whose context menu starts two agent programs or exits the application.
 * Each constructor runs the designer setup, then HookEvents, which shows the JIT item only when
 * the flag is set and attaches the click handlers. Executable paths are rebuilt from the folder
 * finder on every click, so the current install folder is used each time. StartProcess starts the
 * file through the shell. A cancelled start is only traced; any other failure is traced and shown
 * in a warning box titled with the tray icon's text.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using Elderen.Agent.ApplicationControl.Helpers;
using IO = System.IO;

namespace Dratanor.Agent.TrayIcon
{
    public partial class AgentTrayIcon : Component
    {
        /// <summary>
        /// Win32 native error code that StartProcess matches on the Win32Exception to treat a
        /// cancelled start as information rather than as an error.
        /// </summary>
        private const int ErrorCancelled = 1223;

        private readonly bool _isJitIsEnabled;
        private readonly IAgentInstallationFolderFinder _agentFolderFinder;

        public AgentTrayIcon()
        {
            InitializeComponent();
            HookEvents();
            UpdateIbmBranding();
        }

        /// <summary>
        /// Adding to the container lets that container dispose this component along with its other
        /// members.
        /// </summary>
        public AgentTrayIcon(IContainer container)
        {
            container.Add(this);

            InitializeComponent();
            HookEvents();
            UpdateIbmBranding();
        }

        /// <summary>
        /// Program uses this constructor. Only it sets the JIT flag and the folder finder; the
        /// other constructors leave the flag false, so the JIT item stays hidden.
        /// </summary>
        public AgentTrayIcon(bool isJitIsEnabled, IAgentInstallationFolderFinder agentFolderFinder)
        {
            _isJitIsEnabled = isJitIsEnabled;
            _agentFolderFinder = agentFolderFinder;

            InitializeComponent();
            HookEvents();
            UpdateIbmBranding();
        }


        /// <summary>
        /// Built per click: the finder's application control folder joined with the JIT file name,
        /// for example a root R gives R\Agents\ApplicationControl\JITModeManager.exe.
        /// </summary>
        private string JITApplicationExecutableWithPath =>
            IO.Path.Combine(_agentFolderFinder.ApplicationControlFolder,
                    AgentInstallationInfo.JITApplicationExecutableFileName
                );

        private string AgentUtilityExecutableWithPath =>
            IO.Path.Combine(_agentFolderFinder.CoreAgentFolder,
                    AgentInstallationInfo.AgentUtilityExecutableFileName
                );

        private void UpdateIbmBranding()
        {
        }

        private void HookEvents()
        {
            // Must run after InitializeComponent, which creates the menu items.
            StartJitMenuItem.Visible = _isJitIsEnabled;
            StartJitMenuItem.Click += (src, ev) => StartProcess(JITApplicationExecutableWithPath);
            UtilityMenuItem.Click += (src, ev) => StartProcess(AgentUtilityExecutableWithPath);
            ExitMenuItem.Click += (src, ev) => Application.Exit();
        }

        private void StartProcess(string filePath)
        {
            try
            {
                // The returned Process is not kept, so the tray neither waits for nor tracks the
                // started program.
                Process.Start(new ProcessStartInfo(filePath)
                {
                    UseShellExecute = true
                });
            }
            catch (Win32Exception w) when (w.NativeErrorCode == ErrorCancelled)
            {
                Trace.TraceInformation("Start of the application ({0}) was cancelled by the user.", filePath);
            }
            catch (Exception e)
            {
                Trace.TraceError("Error Trying to Run the application ({0}), Error:{1}", filePath, e);
                // Only the file name goes in the box, followed by a blank line and the exception
                // message.
                MessageBox.Show($"Could not start {IO.Path.GetFileName(filePath)}." + Environment.NewLine + Environment.NewLine + e.Message,
                    MainAgentTrayIcon.Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }
}
