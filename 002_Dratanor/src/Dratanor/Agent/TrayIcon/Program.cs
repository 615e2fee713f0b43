using Elderen.Agent.ApplicationControl.Helpers;
using Dratanor.Agent.TrayIcon.Utils;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace Dratanor.Agent.TrayIcon
{
    public static class Program
    {
        private static class ExitCode
        {
            /// <summary>
            /// To be used as agent arg to be able to close all instances
            /// </summary>
            public const string ArgFlagToExitInstances = "exit";

            public const int Success = 0;

            public const int AnotherInstaceRunning = 10;
        }

        [STAThread]
        private static int Main(string[] args)
        {            
            //Allow logging to be sent to Windows's EventViewer.
            Trace.Listeners.Add(new PMAgentTraceListener());

            // Created before the exit-flag check, so an "exit" run can signal the others. It also
            // opens the shared event that lets this instance be told to stop.
            using var closeOtherInstancesCts = new IpcNamedCancellationTokenSource(MyAppId.AppExitOtherInstaceNamedCancellationTokenName);
            var token = closeOtherInstancesCts.Token;

            // The callback runs on the thread that cancels. When another instance signals, that is
            // a thread-pool thread.
            token.Register(Application.Exit);

            // Exact, case-sensitive match. It is checked before the singleton test, so it works
            // while another instance holds the mutex.
            if (args.Contains(ExitCode.ArgFlagToExitInstances))
            {
                //'Cancel' signals the other running instances, which then call Application.Exit() through the registration above.
                closeOtherInstancesCts.Cancel();

                return ExitCode.Success;
            }

            //Check if another instance of the app already holds the single-instance mutex.
            using var singleAppEnforcer = new AppSingletonEnforcer();

            if (singleAppEnforcer.IsAnotherInstanceRunning)
            {
                return ExitCode.AnotherInstaceRunning;
            }

            // This and SetCompatibleTextRenderingDefault throw once a window exists. Both must
            // stay before the filter below creates its hidden window.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // UI-thread exceptions are logged and the loop keeps running. Exceptions on other
            // threads are logged, but the process still ends.
            Application.ThreadException += (sender, e) => Trace.TraceError("Unhandled exception in the tray icon: {0}", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => Trace.TraceError("Unhandled exception in the tray icon: {0}", e.ExceptionObject);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            //Check if there is an argument to create a Tray-menu-option to run JIT Elevated Access
            var isJitIsEnabled = args.Contains(AgentInstallationInfo.AgentTrayIconExecutableArgToEnableJitOption);

            //[IMPORTANT] Handle some O.S. message-signals that are sent when the O.S. is being shut down or when it requests apps that are running to be stopped
            using var osTerminationMsgListener = new OsTerminationSignalMessageFilter();
            Application.AddMessageFilter(osTerminationMsgListener);

            //[Initialize MayTray component] Use Exit() or an O.S. message-signal to stop the component and this ApplicationContext (the app)
            using var trayIconContext = new TrayIconApplicationContext(new AgentTrayIcon(isJitIsEnabled, AgentInstallationFolderFinderFactory()));
            Application.Run(trayIconContext);
            // The using declarations then dispose the context (and with it the tray icon), the
            // filter, the enforcer and the token source, in that order. Application.Run does not
            // dispose the context, and on Mono a NotifyIcon left to its finalizer crashes the exit.
            return ExitCode.Success;
        }

        static IAgentInstallationFolderFinder AgentInstallationFolderFinderFactory()
        {           
            return new AgentInstallationFolderFinder(new SystemSpecialFolderFinder());
        }
    }
}
