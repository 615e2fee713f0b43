/*
 * Connects Microsoft.Extensions.Logging to the static Logger from Elderen.Diagnostics. The
 * extension method registers a provider on a factory. The provider builds a logger for each
 * category, naming it with its prefix. Each logger maps the level to a TraceEventType, drops None,
 * formats the message and hands it to Logger, using Logger.Exception when an exception is
 * attached.
 */
using System;
using System.Diagnostics;
using Elderen.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Elderen.ApplicationControl.RalleMex.Utils {
    internal static class AgentLoggerLoggerFactoryBuilderExtensions {
        public static void AddAgentInternalLoggerProvider(this ILoggerFactory factory, string logMessagePrefix = null)
        {
            // A null prefix picks the parameterless constructor, which stores an empty string
            // rather than null; prefix "Agent" with category "Sync" later yields the name "Agent -
            // Sync".
            var provider = logMessagePrefix == null
                ? new AgentLoggerProvider()
                : new AgentLoggerProvider(logMessagePrefix);

            factory.AddProvider(provider);
        }
    }

    internal class AgentLoggerProvider : ILoggerProvider {
        public string LogMessagePrefix { get; }

        public AgentLoggerProvider() : this(string.Empty) { }

        public AgentLoggerProvider(string logMessagePrefix) {
            LogMessagePrefix = logMessagePrefix;
        }

        public ILogger CreateLogger(string categoryName) {
            // The separator is always added, so an empty prefix gives names such as " - Sync" with
            // a leading dash.
            return new AgentLogger(LogMessagePrefix + " - " + categoryName);
        }

        public void Dispose() { }
    }

    internal class AgentLogger : ILogger {
        public string CategoryName { get; }

        public AgentLogger(string categoryName) {
            CategoryName = categoryName;
        }

        /// <summary>
        /// Scopes are not tracked; the state is ignored and disposing the result does nothing.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) {
            return new NoOpDisposable();
        }

        public bool IsEnabled(LogLevel logLevel) {
            // Every level except None reports enabled; Log does not consult this, but None still
            // stops there because ToTraceEventType returns null for it.
            return logLevel != LogLevel.None;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) {
            TraceEventType? eventType = LogUtils.ToTraceEventType(logLevel);
            if(eventType == null) {
                return;
            }
            // Without a formatter the state's own string form is used, and a null state
            // interpolates to an empty message.
            var message = formatter != null
                ? formatter(state, exception)
                : $"{state}";
            if(exception == null) {
                Logger.Log(eventType.Value, $"{CategoryName} - {message}");
            } else {
                Logger.Exception(exception, eventType.Value, $"{CategoryName} - {message}");
            }
        }

        private class NoOpDisposable : IDisposable {
            public void Dispose() { }
        }

        private static class LogUtils {
            public static TraceEventType? ToTraceEventType(LogLevel level) {
                // Trace and Debug both become Verbose, and any other enum value outside the named
                // levels falls back to Information.
                return level switch {
                    LogLevel.Trace => TraceEventType.Verbose,
                    LogLevel.Debug => TraceEventType.Verbose,
                    LogLevel.Information => TraceEventType.Information,
                    LogLevel.Warning => TraceEventType.Warning,
                    LogLevel.Error => TraceEventType.Error,
                    LogLevel.Critical => TraceEventType.Critical,
                    LogLevel.None => null,
                    _ => TraceEventType.Information,
                };
            }
        }
    }
}
