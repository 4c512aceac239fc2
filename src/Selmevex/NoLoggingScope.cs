namespace Selmevex.Core.Framework.Logging.Documents
{
    using System;

    /// <summary>
    /// The scope that the loggers hand out: it adds nothing to the entries, and ending it does
    /// nothing.
    /// </summary>
    internal sealed class NoLoggingScope : IDisposable
    {
        internal static readonly NoLoggingScope Instance = new NoLoggingScope();

        public void Dispose()
        {
        }
    }
}
