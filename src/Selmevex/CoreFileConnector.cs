namespace Selmevex.Core.Framework.Connectors
{
    using System;
    using System.IO;

    /// <summary>
    /// Writes log entries to the program's log file, CoreNXOpenTranslator.log in the temporary
    /// folder, adding to what earlier runs wrote.
    /// </summary>
    public class CoreFileConnector
    {
        private readonly object writeLock = new object();
        private readonly string logFilePath = Path.Combine(Path.GetTempPath(), typeof(CoreFileConnector).Assembly.GetName().Name + ".log");

        /// <summary>
        /// Appends an entry to the log file. An entry that cannot be written is dropped, so logging
        /// never stops the program.
        /// </summary>
        /// <param name="entry">The formatted entry.</param>
        internal void Write(string entry)
        {
            lock (writeLock)
            {
                try
                {
                    File.AppendAllText(logFilePath, entry + Environment.NewLine);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
