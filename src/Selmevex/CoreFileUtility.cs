namespace Selmevex.Core.Framework.Utility
{
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Where the product's files are.
    /// </summary>
    public static class CoreFileUtility
    {
        /// <summary>
        /// Gets the folder the program was started from, which holds the files shipped with it.
        /// </summary>
        public static string GetRootPath()
        {
            return Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? typeof(CoreFileUtility).Assembly).Location);
        }
    }
}
