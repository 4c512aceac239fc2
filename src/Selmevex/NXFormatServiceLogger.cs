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
    public class NXFormatServiceLogger : LevelLogger
    {
        private readonly INXAdvancedFormatService channel;

        /// <summary>
        /// A logger that sends to Core.
        /// </summary>
        /// <param name="channel">The channel to Core.</param>
        /// <param name="minimumLevel">The lowest level that is sent.</param>
        public NXFormatServiceLogger(INXAdvancedFormatService channel, LogLevel minimumLevel)
        {
            this.channel = channel;
            MinimumLevel = minimumLevel;
        }

        /// <summary>
        /// Sends the entry to Core.
        /// </summary>
        protected override void Write(LogLevel logLevel, string message)
        {
            try
            {
                channel.Log((int)logLevel, message);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(logLevel + ": " + message + " (not sent to Core: " + ex.Message + ")");
            }
        }
    }
}
