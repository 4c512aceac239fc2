namespace Selmevex.Core.Framework.Logging.Documents
{
    /// <summary>
    /// The part a program plays among the product's processes, named in each log entry.
    /// </summary>
    public enum LoggingApplicationType
    {
        /// <summary>
        /// A program that Core starts and that works for it.
        /// </summary>
        Slave,
    }
}
