namespace Selmevex.Core.Framework.Preferences.Documents
{
    /// <summary>
    /// Holds the product's preferences.
    /// </summary>
    public class PreferencesUtility
    {
        private readonly CorePreferences preferences = new CorePreferences();

        private PreferencesUtility()
        {
        }

        /// <summary>
        /// The one instance.
        /// </summary>
        public static PreferencesUtility Instance { get; } = new PreferencesUtility();

        /// <summary>
        /// Gets the preferences.
        /// </summary>
        public CorePreferences GetPreferences()
        {
            return preferences;
        }
    }
}
