namespace Selmevex.Core.Framework.Preferences.Documents
{
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// The product's preferences that the logging reads.
    /// </summary>
    public class CorePreferences
    {
        /// <summary>
        /// The lowest level that is logged.
        /// </summary>
        public LogLevel MinimumLogLevel { get; } = LogLevel.Information;
    }
}
