// Stand-in for the product's server (Core): the service the translator calls.
namespace Selmevex.Core.Stub
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.Text;
    using System.Xml;
    using Microsoft.Extensions.Logging;
    using Selmevex.Core.Framework.Formats;

    /// <summary>
    /// Does the work of each call of the translator: hands out the import preferences, writes
    /// tessUG.config, prints the log entries and reports, and appends all data it is sent to
    /// core_received.txt in the working folder, one section per call: a "== Operation" line, the
    /// call's plain arguments as "name = value" lines, and the data as the XML it was sent as.
    /// Each call gets a new instance (Mono's service host fails two first calls at once on a
    /// shared one), so what the calls share is static, set by <see cref="Configure"/>. Faults
    /// carry their reason, so that the translator can log why a call failed.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, MaxItemsInObjectGraph = int.MaxValue, IncludeExceptionDetailInFaults = true)]
    public class CoreService : INXAdvancedFormatService
    {
        private static readonly object recordLock = new object();
        private static string receivedFile;
        private static string optionsFile;
        private static bool isAssemblyImport;

        /// <summary>
        /// Sets up the service for one translation.
        /// </summary>
        /// <param name="workingFolder">The working folder, which gets core_received.txt.</param>
        /// <param name="importOptionsFile">The options file with the import preferences; null for the defaults.</param>
        public static void Configure(string workingFolder, string importOptionsFile)
        {
            receivedFile = Path.Combine(workingFolder, "core_received.txt");
            optionsFile = importOptionsFile;
        }

        public bool IsAssemblyImport
        {
            get
            {
                return isAssemblyImport;
            }

            set
            {
                isAssemblyImport = value;
                Record(nameof(IsAssemblyImport), "value = " + value);
            }
        }

        public NXAdvancedImportOptions GetImportPreferences()
        {
            try
            {
                NXAdvancedImportOptions options = ImportOptionsFile.Read(optionsFile);
                Console.WriteLine("Core: GetImportPreferences, from " + (string.IsNullOrEmpty(optionsFile) ? "the defaults" : optionsFile));
                return options;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException)
            {
                Console.WriteLine("Core: GetImportPreferences failed: " + ex.Message);
                throw new FaultException("The import preferences cannot be read: " + ex.Message);
            }
        }

        public void KeepSessionAlive()
        {
            Console.WriteLine("Core: KeepSessionAlive");
        }

        public void Log(int level, string message)
        {
            Console.WriteLine("Translator " + (LogLevel)level + ": " + message);
        }

        public void ReportImportErrors(string errors)
        {
            Console.WriteLine("Core: ReportImportErrors: " + errors);
        }

        public void ReportNXVersion(string nxVersion)
        {
            Console.WriteLine("Core: ReportNXVersion: " + nxVersion);
        }

        /// <summary>
        /// Writes tessUG.config: a comment line, then "nx_version = " and "layers = " with the
        /// layer numbers separated by spaces (none for all layers).
        /// </summary>
        public void UpdateJtConfigFile(string jtFolderPath, double nxVersion, IEnumerable<int> layers)
        {
            string configFile = Path.Combine(jtFolderPath, "tessUG.config");
            var text = new StringBuilder();
            text.AppendLine("# JT translator configuration, written by Core");
            text.AppendLine("nx_version = " + nxVersion.ToString(CultureInfo.InvariantCulture));
            text.AppendLine("layers = " + string.Join(" ", layers ?? new int[0]));
            File.WriteAllText(configFile, text.ToString());
            Console.WriteLine("Core: UpdateJtConfigFile wrote " + configFile);
        }

        public void AddComponentAttributes(Dictionary<uint, Dictionary<string, string>> componentIdToAttributes)
        {
            Record(nameof(AddComponentAttributes), componentIdToAttributes);
        }

        public void AddPartLists(Dictionary<uint, Collection<DataTable>> componentIdToPartLists)
        {
            Record(nameof(AddPartLists), componentIdToPartLists);
        }

        public void AddHideShowStatesForViews(uint componentId, string globalViewName, NXViewHideShowInfo viewHideShowInfo)
        {
            Record(nameof(AddHideShowStatesForViews), viewHideShowInfo, "componentId = " + componentId, "globalViewName = " + globalViewName);
        }

        public void AddArrayOfHideShowStatesForViews(uint componentId, string globalViewName, NXViewHideShowInfo[] viewHideShowInfos)
        {
            Record(nameof(AddArrayOfHideShowStatesForViews), viewHideShowInfos, "componentId = " + componentId, "globalViewName = " + globalViewName);
        }

        public void AddComponentIdToViewNameToGlobalViewNameMap(Dictionary<uint, Dictionary<string, string>> componentIdToViewNameToGlobalViewName)
        {
            Record(nameof(AddComponentIdToViewNameToGlobalViewNameMap), componentIdToViewNameToGlobalViewName);
        }

        public void AddPmiAssociations(HashSet<NXAssociatedEntityInfo> associations)
        {
            Record(nameof(AddPmiAssociations), associations);
        }

        public void AddCustomNames(Dictionary<uint, NXCustomNameInfo> entityIdToCustomName)
        {
            Record(nameof(AddCustomNames), entityIdToCustomName);
        }

        public void AddWireFrameGeometry(Dictionary<uint, List<NXWireFrameGeometryInfo>> componentIdToWireFrameGeometry)
        {
            Record(nameof(AddWireFrameGeometry), componentIdToWireFrameGeometry);
        }

        public void AddPmiAttributes(Dictionary<uint, Dictionary<string, string>> pmiIdToAttributes)
        {
            Record(nameof(AddPmiAttributes), pmiIdToAttributes);
        }

        public void AddCutViewInfo(Dictionary<uint, NXCutViewInfo> viewIdToCutView)
        {
            Record(nameof(AddCutViewInfo), viewIdToCutView);
        }

        public void AddViewXYClips(Dictionary<uint, NXViewXYClips> viewIdToXYClips)
        {
            Record(nameof(AddViewXYClips), viewIdToXYClips);
        }

        public void AddMissingPmiIds(Dictionary<uint, List<NXPmiWithMissingIdInfo>> componentIdToMissingPmiIds)
        {
            Record(nameof(AddMissingPmiIds), componentIdToMissingPmiIds);
        }

        public void AddCompositePMIs(Dictionary<uint, Dictionary<string, CompositePMI>> componentIdToCompositePMIs)
        {
            Record(nameof(AddCompositePMIs), componentIdToCompositePMIs);
        }

        public void AddEntityIdToOriginalName(Dictionary<uint, string> entityIdToOriginalName)
        {
            Record(nameof(AddEntityIdToOriginalName), entityIdToOriginalName);
        }

        public void AddNonGeometricComponentIds(HashSet<uint> componentIds)
        {
            Record(nameof(AddNonGeometricComponentIds), componentIds);
        }

        /// <summary>
        /// Appends a call's data to core_received.txt and prints the call with the number of
        /// entries it was sent.
        /// </summary>
        private void Record<T>(string operation, T data, params string[] arguments)
        {
            var section = new StringBuilder();
            section.AppendLine("== " + operation);
            foreach (string argument in arguments)
            {
                section.AppendLine(argument);
            }

            var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
            using (XmlWriter writer = XmlWriter.Create(section, settings))
            {
                new DataContractSerializer(typeof(T)).WriteObject(writer, data);
            }

            section.AppendLine();
            section.AppendLine();
            lock (recordLock)
            {
                File.AppendAllText(receivedFile, section.ToString());
            }

            string count = data is IEnumerable entries ? ", " + entries.Cast<object>().Count() + " entries" : string.Empty;
            Console.WriteLine("Core: " + operation + count + (arguments.Length > 0 ? ", " + string.Join(", ", arguments) : string.Empty));
        }

        /// <summary>
        /// Appends a call with plain arguments only to core_received.txt and prints it.
        /// </summary>
        private void Record(string operation, string argument)
        {
            lock (recordLock)
            {
                File.AppendAllText(receivedFile, "== " + operation + Environment.NewLine + argument + Environment.NewLine + Environment.NewLine);
            }

            Console.WriteLine("Core: " + operation + ", " + argument);
        }
    }
}
