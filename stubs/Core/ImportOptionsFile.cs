// Stand-in for the product's server (Core): the import preferences it hands the translator.
namespace Selmevex.Core.Stub
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using Selmevex.Core.Framework.Formats;

    /// <summary>
    /// Reads import preferences from an options file. The file holds one "Name = Value" line per
    /// option, Name being a property of NXAdvancedImportOptions (any case) and Value a bool
    /// (true/false), a number (invariant, e.g. 0.25), an EScope name or text; blank lines and lines
    /// starting with '#' are skipped, and options it does not name keep their defaults.
    /// </summary>
    internal static class ImportOptionsFile
    {
        /// <summary>
        /// The preferences when no options file is given, or for the options a file leaves out:
        /// everything imported at every level, cut views on, nothing merged or left out, no layer
        /// filter, the base reference set order, chord heights of 0.4 and angles of 20 degrees.
        /// </summary>
        public static NXAdvancedImportOptions CreateDefaults()
        {
            return new NXAdvancedImportOptions
            {
                ImportAttributesScope = EScope.All,
                ImportPmiScope = EScope.All,
                ImportSupplementalGeometryScope = EScope.All,
                ImportCutViews = true,
                ImportReferenceSetsOrder = string.Empty,
                LayerCategoryFilter = string.Empty,
                MeshChordHeight = 0.4,
                MeshChordHeightInMm = 0.4,
                MeshAngleTolerance = 20,
                MeshFacetAngle = 20,
            };
        }

        /// <summary>
        /// Reads the preferences from an options file.
        /// </summary>
        /// <param name="path">The options file; null or empty for the defaults.</param>
        /// <returns>The preferences.</returns>
        /// <exception cref="IOException">The file cannot be read.</exception>
        /// <exception cref="FormatException">A line names no option or holds a value of the wrong kind.</exception>
        public static NXAdvancedImportOptions Read(string path)
        {
            NXAdvancedImportOptions options = CreateDefaults();
            if (string.IsNullOrEmpty(path))
            {
                return options;
            }

            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                int equals = line.IndexOf('=');
                string name = equals < 0 ? line : line.Substring(0, equals).Trim();
                PropertyInfo option = typeof(NXAdvancedImportOptions).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (equals < 0 || option == null)
                {
                    throw new FormatException(path + " line " + (i + 1) + ": \"" + line + "\" does not set an import option.");
                }

                string value = line.Substring(equals + 1).Trim();
                try
                {
                    option.SetValue(options, ParseValue(option.PropertyType, value));
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
                {
                    throw new FormatException(path + " line " + (i + 1) + ": \"" + value + "\" is not a value for " + option.Name + ".", ex);
                }
            }

            return options;
        }

        private static object ParseValue(Type type, string value)
        {
            if (type == typeof(bool))
            {
                return bool.Parse(value);
            }

            if (type == typeof(double))
            {
                return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            if (type.IsEnum)
            {
                object parsed = Enum.Parse(type, value, true);
                if (!Enum.IsDefined(type, parsed))
                {
                    throw new FormatException(value + " is no " + type.Name + ".");
                }

                return parsed;
            }

            return value;
        }
    }
}
