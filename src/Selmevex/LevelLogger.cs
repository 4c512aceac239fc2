namespace Selmevex.Core.Framework.Logging.Documents
{
    using System;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// What the program's loggers share: an entry is kept when its level is at or above the
    /// lowest level, its exception is added to its message, and scopes add nothing. Where a kept
    /// entry goes is the deriving logger's.
    /// </summary>
    public abstract class LevelLogger : ILogger
    {
        /// <summary>
        /// The lowest level that is kept.
        /// </summary>
        protected LogLevel MinimumLevel { get; set; }

        public bool IsEnabled(LogLevel logLevel)
        {
            return logLevel != LogLevel.None && logLevel >= MinimumLevel;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            string message = formatter(state, exception);
            if (exception != null)
            {
                message += Environment.NewLine + exception;
            }

            Write(logLevel, message);
        }

        /// <summary>
        /// Scopes add nothing to the entries.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state)
        {
            return NoLoggingScope.Instance;
        }

        /// <summary>
        /// Writes a kept entry.
        /// </summary>
        protected abstract void Write(LogLevel logLevel, string message);
    }
}
