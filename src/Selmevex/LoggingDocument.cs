namespace Selmevex.Core.Framework.Logging.Documents
{
    using System;
    using Microsoft.Extensions.Logging;
    using Selmevex.Core.Framework.Connectors;
    using Selmevex.Core.Framework.Logging.Formats;
    using Selmevex.Core.Framework.Preferences.Documents;

    /// <summary>
    /// The program's own logging, set up once: it is itself the logger, and it lays out each
    /// entry at or above the preferences' level with the entry format and writes it to the event
    /// log and to the log file.
    /// </summary>
    public sealed class LoggingDocument : LevelLogger
    {
        private LoggingApplicationType applicationType;
        private CoreEventLogConnector eventLogConnector;
        private CoreFileConnector fileLogConnector;
        private CoreLogEntryFormat logEntryFormat = new CoreLogEntryFormat();

        private LoggingDocument()
        {
            MinimumLevel = LogLevel.Information;
        }

        /// <summary>
        /// The one instance.
        /// </summary>
        public static LoggingDocument Instance { get; } = new LoggingDocument();

        /// <summary>
        /// Takes the lowest level to log from the preferences.
        /// </summary>
        public void SetPreferences(CorePreferences preferences)
        {
            MinimumLevel = preferences.MinimumLogLevel;
        }

        /// <summary>
        /// Sets the part the program plays, which each entry names.
        /// </summary>
        public void SetApplicationType(LoggingApplicationType applicationType)
        {
            this.applicationType = applicationType;
        }

        /// <summary>
        /// Sets where entries go to the event log.
        /// </summary>
        public void SetEventLogConnector(CoreEventLogConnector eventLogConnector)
        {
            this.eventLogConnector = eventLogConnector;
        }

        /// <summary>
        /// Sets where entries go to the log file.
        /// </summary>
        public void SetFileLogConnector(CoreFileConnector fileLogConnector)
        {
            this.fileLogConnector = fileLogConnector;
        }

        /// <summary>
        /// Sets the layout of the entries.
        /// </summary>
        public void SetLogEntryFormat(CoreLogEntryFormat logEntryFormat)
        {
            this.logEntryFormat = logEntryFormat;
        }

        /// <summary>
        /// Lays the entry out with the entry format and writes it to the event log and the log file.
        /// </summary>
        protected override void Write(LogLevel logLevel, string message)
        {
            string entry = logEntryFormat.Format(DateTime.Now, logLevel, applicationType, message);
            eventLogConnector?.Write(entry);
            fileLogConnector?.Write(entry);
        }
    }
}
