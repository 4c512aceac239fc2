namespace Selmevex.Core.Framework.Formats
{
    using System;
    using Microsoft.Extensions.Logging;
    using Selmevex.Core.Framework.Logging.Documents;

    /// <summary>
    /// A logger that sends each entry at or above its level to Core, through the channel's
    /// <see cref="INXAdvancedFormatService.Log"/>. An entry that the channel cannot take, e.g.
    /// once it is closed, goes to the standard error stream instead, with the reason, so that
    /// logging never stops the program.
    /// </summary>
    public class NXFormatServiceLogger : ILogger
    {
        private readonly INXAdvancedFormatService channel;
        private readonly LogLevel minimumLevel;

        /// <summary>
        /// A logger that sends to Core.
        /// </summary>
        /// <param name="channel">The channel to Core.</param>
        /// <param name="minimumLevel">The lowest level that is sent.</param>
        public NXFormatServiceLogger(INXAdvancedFormatService channel, LogLevel minimumLevel)
        {
            this.channel = channel;
            this.minimumLevel = minimumLevel;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return logLevel != LogLevel.None && logLevel >= minimumLevel;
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

            try
            {
                channel.Log((int)logLevel, message);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(logLevel + ": " + message + " (not sent to Core: " + ex.Message + ")");
            }
        }

        /// <summary>
        /// Scopes add nothing to the entries.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state)
        {
            return NoLoggingScope.Instance;
        }
    }
}
