namespace Selmevex.Core.Framework.Connectors
{
    using System;

    /// <summary>
    /// Writes log entries to the event log, which on this platform is the program's standard
    /// error stream.
    /// </summary>
    public class CoreEventLogConnector
    {
        /// <summary>
        /// Writes an entry to the standard error stream.
        /// </summary>
        /// <param name="entry">The formatted entry.</param>
        internal void Write(string entry)
        {
            Console.Error.WriteLine(entry);
        }
    }
}
