namespace Selmevex.Core.Framework.Logging.Formats
{
    using System;
    using System.Globalization;
    using Microsoft.Extensions.Logging;
    using Selmevex.Core.Framework.Logging.Documents;

    /// <summary>
    /// The layout of a log entry: time, level, the program's part, and the message, e.g.
    /// "2024-05-02 14:03:07.112 Information Slave: Got NXSession".
    /// </summary>
    public class CoreLogEntryFormat
    {
        /// <summary>
        /// Lays out one entry.
        /// </summary>
        /// <param name="time">When the entry was made.</param>
        /// <param name="level">The level of the entry.</param>
        /// <param name="applicationType">The part the program plays.</param>
        /// <param name="message">The text of the entry.</param>
        /// <returns>The entry as one text.</returns>
        internal string Format(DateTime time, LogLevel level, LoggingApplicationType applicationType, string message)
        {
            return time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + " " + applicationType + ": " + message;
        }
    }
}
