/*
 * An EventSource with one method per event level, each writing a fixed event ID with the message
 * plus source, module and executable names. Log is the single instance that PMAgentTraceListener
 * writes through. Each method checks IsEnabled first, so nothing is written when no session
 * listens, and replaces null arguments with empty strings before writing.
 */
using System.Diagnostics.Tracing;

namespace Dratanor.Agent.TrayIcon.Utils
{
    [EventSource(Name = "PMAgent", Guid = "CED710FF-65D1-5048-A239-17FA22987434")]
    internal sealed class PMAgentEventSource : EventSource
    {
        /// <summary>
        /// Shared instance; every caller in the tray writes through this one source.
        /// </summary>
        public static readonly PMAgentEventSource Log = new();

        // Every event is written to the Admin channel.
        public static class Channels
        {
            /// <summary>
            /// The Operational name maps to the Admin event channel.
            /// </summary>
            public const EventChannel Operational = EventChannel.Admin;
        }

        /// <summary>
        /// The ID given to WriteEvent must equal the Event attribute's ID, and the arguments follow
        /// the parameter order. The "{0}" message shows only the message text; the other three
        /// values travel as payload fields.
        /// </summary>
        [Event(1, Level = EventLevel.Critical, Channel = Channels.Operational, Message = "{0}")] public void Critical(string message, string source, string module, string exe) { if (IsEnabled()) WriteEvent(1, message ?? "", source ?? "", module ?? "", exe ?? ""); }
        [Event(2, Level = EventLevel.Error, Channel = Channels.Operational, Message = "{0}")] public void Error(string message, string source, string module, string exe) { if (IsEnabled()) WriteEvent(2, message ?? "", source ?? "", module ?? "", exe ?? ""); }
        [Event(3, Level = EventLevel.Warning, Channel = Channels.Operational, Message = "{0}")] public void Warning(string message, string source, string module, string exe) { if (IsEnabled()) WriteEvent(3, message ?? "", source ?? "", module ?? "", exe ?? ""); }
        [Event(4, Level = EventLevel.Informational, Channel = Channels.Operational, Message = "{0}")] public void Informational(string message, string source, string module, string exe) { if (IsEnabled()) WriteEvent(4, message ?? "", source ?? "", module ?? "", exe ?? ""); }
        [Event(5, Level = EventLevel.Verbose, Channel = Channels.Operational, Message = "{0}")] public void Verbose(string message, string source, string module, string exe) { if (IsEnabled()) WriteEvent(5, message ?? "", source ?? "", module ?? "", exe ?? ""); }
    }
}
