using System.Collections.Generic;
using System.Diagnostics;
using BRIVERIA.Galteno;
using Serilog;
using ILogEventSink = Serilog.Core.ILogEventSink;
using Serilog.Events;
using Xunit;

namespace Galteno.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// Probe exposes GaltenoLog's protected methods, and its class name appears as the
        /// "[Probe]" prefix.
        /// </summary>
        private class Probe : GaltenoLog
        {
            public void Critical(string message) => LogCritical(message);

            public void Debug(string message) => LogDebug(message);
        }

        private class EventSink : ILogEventSink
        {
            public List<LogEvent> Events { get; } = new List<LogEvent>();

            public void Emit(LogEvent logEvent) => Events.Add(logEvent);
        }

        /// <summary>
        /// Only WriteLine is captured; the category overload stores "category: message".
        /// </summary>
        private class LineListener : TraceListener
        {
            public List<string> Lines { get; } = new List<string>();

            public override void Write(string message) { }

            public override void WriteLine(string message) => Lines.Add(message);

            public override void WriteLine(string message, string category) => Lines.Add(category + ": " + message);
        }

        [Fact]
        public void MessagesGoToSerilogWhenConfigured()
        {
            var sink = new EventSink();
            // Verbose keeps Serilog from filtering out the debug event.
            Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(sink).CreateLogger();
            Logger.Instance.UseSerilog = true;
            try
            {
                new Probe().Critical("to serilog");
                new Probe().Debug("debug detail");
            }
            finally
            {
                // Reset in finally so other tests log to Trace.
                Logger.Instance.UseSerilog = false;
            }

            // A critical message reaches Serilog at Information level, as "[Probe] message: "
            // followed by more text.
            Assert.Equal(LogEventLevel.Information, sink.Events[0].Level);
            Assert.StartsWith("[Probe] to serilog: ", sink.Events[0].RenderMessage());
            Assert.Equal(LogEventLevel.Debug, sink.Events[1].Level);
        }

        [Fact]
        public void MessagesGoToTraceOtherwise()
        {
            var listener = new LineListener();
            Trace.Listeners.Add(listener);
            try
            {
                new Probe().Critical("to trace");
                new Probe().Debug("debug detail");
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            // On Trace, critical goes through the category overload with "Critical", and debug
            // goes through plain WriteLine.
            Assert.StartsWith("Critical: [Probe] to trace: ", listener.Lines[0]);
            Assert.StartsWith("[Probe] debug detail: ", listener.Lines[1]);
        }
    }
}
