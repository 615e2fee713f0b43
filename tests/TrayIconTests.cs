/*
 * Tests for the tray icon agent and its helpers, loaded through the TrayIcon extern alias. Some
 * tests change the HKLM InstallFolder value, some start processes and some create named
 * cross-process objects, so parallel runs are switched off for the assembly. WithInstallFolder and
 * CopyStandInInstallFolder build the environment, MenuItem reaches private menu fields, and
 * WaitForFile polls for output that launched programs write later.
 */
extern alias TrayIcon;

using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TrayIcon::Dratanor.Agent.TrayIcon;
using TrayIcon::Elderen.Agent.ApplicationControl.Helpers;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    public class TrayIconTests
    {
        /// <summary>
        /// Full path for Registry.GetValue; it must name the same key that Set opens relative to
        /// LocalMachine.
        /// </summary>
        private const string AgentKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Elderen\Agent";

        /// <summary>Runs the action with HKLM InstallFolder set to the value (or removed for null), then restores it.</summary>
        private static void WithInstallFolder(string folder, Action action)
        {
            // Creates the subkey if it is missing; null deletes the value, and false stops an
            // already absent value from throwing.
            static void Set(object value)
            {
                using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Elderen\Agent");
                if (value == null) key.DeleteValue("InstallFolder", false);
                else key.SetValue("InstallFolder", value);
            }

            // A missing key or value both give null here, so restoring null returns the value to
            // being absent.
            object saved = Registry.GetValue(AgentKey, "InstallFolder", null);
            try
            {
                Set(folder);
                action();
            }
            finally
            {
                // Runs even when an assertion in the action throws, so later tests see the
                // registry as it was.
                Set(saved);
            }
        }

        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null and the
        /// call fail.
        /// </summary>
        private static ToolStripMenuItem MenuItem(AgentTrayIcon icon, string name)
            => (ToolStripMenuItem)typeof(AgentTrayIcon).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(icon);

        /// <summary>A copy of the stand-in install folder that the build lays out, so each run starts with no log.</summary>
        private static string CopyStandInInstallFolder()
        {
            // Walks up from the test output folder to the first ancestor holding
            // stubs/AgentPrograms/bin/install.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            string source;
            while (!Directory.Exists(source = Path.Combine(dir.FullName, "stubs", "AgentPrograms", "bin", "install")))
                dir = dir.Parent;
            // A fresh folder per call, named with a 32-hex-digit GUID.
            string target = Path.Combine(Path.GetTempPath(), "trayicon-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(source, "*.exe", SearchOption.AllDirectories))
            {
                // Strips the source path and its separator, so source/Agents/Agent/x.exe becomes
                // target/Agents/Agent/x.exe.
                string copy = Path.Combine(target, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return target;
        }

        private static bool WaitForFile(string path)
        {
            // Polls up to 100 times at 100 ms, about ten seconds; the last check catches a file
            // that appears after the final sleep.
            for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(100);
            return File.Exists(path);
        }

        [Fact]
        public void UtilityAndJitItemsStartTheProgramsOfTheInstallFolder()
        {
            string install = CopyStandInInstallFolder();
            WithInstallFolder(install, () =>
            {
                using var icon = new AgentTrayIcon(true, new AgentInstallationFolderFinder(new SystemSpecialFolderFinder()));
                // Clicks return before the started programs write their logs, hence the waits
                // below.
                MenuItem(icon, "UtilityMenuItem").PerformClick();
                MenuItem(icon, "StartJitMenuItem").PerformClick();

                Assert.True(WaitForFile(Path.Combine(install, "Agents", "Agent", "started.log")));
                Assert.True(WaitForFile(Path.Combine(install, "Agents", "ApplicationControl", "started.log")));
                // Each log is expected to name the program that wrote it.
                Assert.Contains("Agent Utility.exe", File.ReadAllText(Path.Combine(install, "Agents", "Agent", "started.log")));
                Assert.Contains("JITModeManager.exe", File.ReadAllText(Path.Combine(install, "Agents", "ApplicationControl", "started.log")));
            });
        }

        [Fact]
        public void JitItemIsHiddenWithoutTheFlag()
        {
            using var withFlag = new AgentTrayIcon(true, new AgentInstallationFolderFinder(new SystemSpecialFolderFinder()));
            using var withoutFlag = new AgentTrayIcon(false, new AgentInstallationFolderFinder(new SystemSpecialFolderFinder()));

            // The constructor flag governs only the JIT item; the utility item stays available
            // without it.
            Assert.True(MenuItem(withFlag, "StartJitMenuItem").Available);
            Assert.False(MenuItem(withoutFlag, "StartJitMenuItem").Available);
            Assert.True(MenuItem(withoutFlag, "UtilityMenuItem").Available);
        }

        [Fact]
        public void FoldersFallBackToProgramFilesWhenInstallFolderIsMissing()
        {
            // With the value removed, the finder has to fall back to Program Files.
            WithInstallFolder(null, () =>
            {
                var specialFolders = new SystemSpecialFolderFinder();
                // Built through a MEF container from the two types, so the exported contract and
                // the finder's dependency are resolved by composition.
                var finder = new CompositionContainer(new TypeCatalog(typeof(AgentInstallationFolderFinder), typeof(SystemSpecialFolderFinder)))
                    .GetExportedValue<IAgentInstallationFolderFinder>();
                string root = Path.Combine(specialFolders.ProgramsFilesFolder, "Dratanor", "Privilege Manager");

                // Expected paths use a literal backslash.
                Assert.Equal(Path.Combine(root, "Agents\\Agent"), finder.CoreAgentFolder);
                Assert.Equal(Path.Combine(root, "Agents\\ApplicationControl"), finder.ApplicationControlFolder);
            });
        }

        [Fact]
        public void SecondSingletonEnforcerReportsAnotherInstance()
        {
            using var first = new AppSingletonEnforcer();
            using var second = new AppSingletonEnforcer();

            // The enforcer created first sees no other instance; the second, made while the first
            // is alive, does.
            Assert.False(first.IsAnotherInstanceRunning);
            Assert.True(second.IsAnotherInstanceRunning);
        }

        [Fact]
        public void NamedCancellationSourcesOfOneNameCancelEachOther()
        {
            // A GUID in the name keeps this pair apart from other runs and processes.
            string name = "tests." + Guid.NewGuid();
            using var one = new IpcNamedCancellationTokenSource(name);
            using var other = new IpcNamedCancellationTokenSource(name);

            other.Cancel();

            // Cancelling one source must signal the other's token within five seconds.
            Assert.True(one.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void ExitArgumentCancelsAndReturnsZero()
        {
            // Main cancels the shared source and disposes it at once; the wait callback that runs
            // after that must not take the process down.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dratanor.Agent.TrayIcon.exe");
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", $"\"{exe}\" exit") { UseShellExecute = false });

            Assert.True(process.WaitForExit(30000));
            Assert.Equal(0, process.ExitCode);
        }

        private sealed class CountingFilter : OsTerminationSignalMessageFilter
        {
            /// <summary>
            /// Counts calls to OnTerminationSignalDetected.
            /// </summary>
            public int Signals;
            protected override void OnTerminationSignalDetected() => Signals++;
        }

        [Fact]
        public void TerminationFilterReactsOnceToCloseMessagesAndConsumesNone()
        {
            using var filter = new CountingFilter();
            // Builds a message with zero handle and parameters.
            Message Msg(int id) => Message.Create(IntPtr.Zero, id, IntPtr.Zero, IntPtr.Zero);

            var mouseMove = Msg(0x0200);
            // False means the message is passed on, not consumed.
            Assert.False(filter.PreFilterMessage(ref mouseMove));
            Assert.Equal(0, filter.Signals);

            // Built with wParam 1, unlike the messages from Msg.
            var endSession = Message.Create(IntPtr.Zero, 0x0016, (IntPtr)1, IntPtr.Zero);
            Assert.False(filter.PreFilterMessage(ref endSession));
            var close = Msg(0x0010);
            Assert.False(filter.PreFilterMessage(ref close));

            // Two closing messages still give one signal.
            Assert.Equal(1, filter.Signals);
            Assert.True(filter.IsClosing);
        }
    }
}
