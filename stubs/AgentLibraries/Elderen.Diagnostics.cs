// Stand-in for the agent's logging library Elderen.Diagnostics: writes through
// System.Diagnostics.Trace at the given level.
using System;
using System.Diagnostics;

namespace Elderen.Diagnostics
{
    public static class Logger
    {
        public static void Info(string message) => Log(TraceEventType.Information, message);

        public static void Warning(string message) => Log(TraceEventType.Warning, message);

        public static void Trace(string message) => Log(TraceEventType.Verbose, message);

        public static void Error(string format, params object[] args) => Log(TraceEventType.Error, string.Format(format, args));

        public static void Exception(Exception exception, string message) => Exception(exception, TraceEventType.Error, message);

        public static void Exception(Exception exception, TraceEventType eventType, string message) => Log(eventType, message + Environment.NewLine + exception);

        public static void Log(TraceEventType eventType, string message)
        {
            switch (eventType)
            {
                case TraceEventType.Critical:
                case TraceEventType.Error:
                    System.Diagnostics.Trace.TraceError(message);
                    break;
                case TraceEventType.Warning:
                    System.Diagnostics.Trace.TraceWarning(message);
                    break;
                case TraceEventType.Information:
                    System.Diagnostics.Trace.TraceInformation(message);
                    break;
                default:
                    System.Diagnostics.Trace.WriteLine(message, eventType.ToString());
                    break;
            }
        }
    }
}
