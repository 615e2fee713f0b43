/*
 * A TraceListener that forwards Trace output to PMAgentEventSource and tags every event with fixed
 * source and module names and the process name. Program adds it to Trace.Listeners, so calls such
 * as TraceError and TraceInformation arrive here. Formatted events are formatted before
 * forwarding. Critical, Error, Warning and Information map to the matching event method, while
 * every other type and all Write and WriteLine calls go to Verbose. Exceptions from formatting or
 * from logging are caught, so a tracing call never throws into the caller.
 */
using System.Diagnostics;

namespace Dratanor.Agent.TrayIcon.Utils
{
    internal sealed class PMAgentTraceListener : TraceListener
    {
        private const string SourceName = "Dratanor.Agent.TrayIcon";
        private const string ModuleName = "Agent";
        /// <summary>
        /// Read once when the type initializes; it stays empty if the process name can't be read.
        /// </summary>
        private static readonly string ProcessName = GetProcessName();

        private static string GetProcessName()
        {
            try { return Process.GetCurrentProcess().ProcessName; }
            catch { return ""; }
        }

        public override void TraceEvent(TraceEventCache? eventCache, string source,
                                        TraceEventType eventType, int id,
                                        string? format, params object?[]? args)
        {
            // Returns before formatting when no session listens, so the string work is skipped.
            if (!PMAgentEventSource.Log.IsEnabled()) return;
            string? message;
            // With no args the format is used as is, so braces in it are not parsed. If the args
            // don't fit the format, the raw format becomes the message; for example, "x ({0})"
            // with one arg "a" gives "x (a)".
            try { message = (args == null || args.Length == 0) ? format : string.Format(format!, args); }
            catch { message = format; }
            Forward(eventType, message);
        }

        public override void TraceEvent(TraceEventCache? eventCache, string source,
                                        TraceEventType eventType, int id, string? message)
            => Forward(eventType, message);

        /// <summary>
        /// Each call sends one Verbose event; text from Write is not buffered to join a later
        /// WriteLine.
        /// </summary>
        public override void Write(string? message) => Forward(TraceEventType.Verbose, message);
        public override void WriteLine(string? message) => Forward(TraceEventType.Verbose, message);

        private static void Forward(TraceEventType eventType, string? message)
        {
            try
            {
                PMAgentEventSource log = PMAgentEventSource.Log;
                if (!log.IsEnabled()) return;

                switch (eventType)
                {
                    case TraceEventType.Critical:    log.Critical(message!, SourceName, ModuleName, ProcessName); break;
                    case TraceEventType.Error:       log.Error(message!, SourceName, ModuleName, ProcessName); break;
                    case TraceEventType.Warning:     log.Warning(message!, SourceName, ModuleName, ProcessName); break;
                    case TraceEventType.Information: log.Informational(message!, SourceName, ModuleName, ProcessName); break;
                    // Verbose and the activity types such as Start, Stop, Suspend, Resume and
                    // Transfer all arrive here.
                    default:                         log.Verbose(message!, SourceName, ModuleName, ProcessName); break;
                }
            }
            catch { /* observability must never crash the app */ }
        }
    }
}
