/*
 * Bridges Castle's logging to Serilog. The factory creates level-filtered Castle loggers. Castle's
 * base class checks each entry against the logger's level and passes surviving entries to Log,
 * which writes them to Serilog's static logger with the logger name as SourceContext.
 */
using System;
using Castle.Core.Logging;
using Serilog;
using Serilog.Events;

namespace quadavan.Web.Startup
{
    /// <summary>
    /// Sends the log of ABP and of the classes that take Castle's ILogger (property Logger) to Serilog, so that they
    /// land in the same sinks as the rest of the host.
    /// </summary>
    public class SerilogCastleLoggerFactory : AbstractLoggerFactory
    {
        /// <summary>
        /// Trace lets every entry through here, so Serilog's own minimum level decides what is
        /// kept.
        /// </summary>
        public override Castle.Core.Logging.ILogger Create(string name) => new SerilogCastleLogger(name, LoggerLevel.Trace);

        public override Castle.Core.Logging.ILogger Create(string name, LoggerLevel level) => new SerilogCastleLogger(name, level);

        private class SerilogCastleLogger : LevelFilteredLogger
        {
            public SerilogCastleLogger(string name, LoggerLevel level) : base(name, level)
            {
            }

            public override Castle.Core.Logging.ILogger CreateChildLogger(string loggerName) =>
                new SerilogCastleLogger(Name + "." + loggerName, Level);

            protected override void Log(LoggerLevel loggerLevel, string loggerName, string message, Exception exception)
            {
                // The message is passed as a property of a fixed template, so braces inside it are
                // not read as placeholders, and :l writes it without quotes.
                Serilog.Log.ForContext("SourceContext", loggerName).Write(ToSerilogLevel(loggerLevel), exception, "{Message:l}", message);
            }

            private static LogEventLevel ToSerilogLevel(LoggerLevel level)
            {
                switch (level)
                {
                    case LoggerLevel.Fatal: return LogEventLevel.Fatal;
                    case LoggerLevel.Error: return LogEventLevel.Error;
                    case LoggerLevel.Warn: return LogEventLevel.Warning;
                    case LoggerLevel.Info: return LogEventLevel.Information;
                    case LoggerLevel.Debug: return LogEventLevel.Debug;
                    // Trace, and any other level not listed above, maps to Verbose.
                    default: return LogEventLevel.Verbose;
                }
            }
        }
    }
}
