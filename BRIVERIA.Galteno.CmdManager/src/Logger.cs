using System;
using System.Diagnostics;
using Serilog;
using Serilog.Events;

namespace BRIVERIA.Galteno
{
    /// <summary>
    /// The sink of GaltenoLog: Serilog's static logger when the host turns UseSerilog on, else the
    /// trace listeners of System.Diagnostics.Trace.
    /// </summary>
    public class Logger
    {
        private static readonly Lazy<Logger> LazyInstance = new Lazy<Logger>(() => new Logger());

        public static Logger Instance => LazyInstance.Value;

        /// <summary>
        /// Set by the host once it has configured Serilog.Log.Logger.
        /// </summary>
        public bool UseSerilog { get; set; }

        private Logger() { }

        public void LogSerilog(string message, Exception exception, string levelName)
        {
            // An unknown level name is written at Information level.
            if (!Enum.TryParse(levelName, out LogEventLevel level))
            {
                level = LogEventLevel.Information;
            }
            Log.Logger.Write(level, exception, "{Message:l}", message);
        }

        public void LogCritical(string message)
        {
            Trace.WriteLine(message, "Critical");
        }

        public void LogTrace(string message)
        {
            Trace.WriteLine(message);
        }
    }
}
