namespace Selmevex.Core.Framework.Utility.Extensions
{
    using System.Collections.Generic;

    /// <summary>
    /// Extension methods on <see cref="Dictionary{TKey, TValue}"/>.
    /// </summary>
    public static class Extensions_on_Dictionary
    {
        /// <summary>
        /// Gets the value of a key, or the default of the value type when the key is missing.
        /// </summary>
        /// <param name="dictionary">The dictionary.</param>
        /// <param name="key">The key.</param>
        /// <returns>The value, or e.g. null for a missing key of a dictionary of lists.</returns>
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out TValue value) ? value : default(TValue);
        }
    }
}
