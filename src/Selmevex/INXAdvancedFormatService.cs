namespace Selmevex.Core.Framework.Formats
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data;
    using System.ServiceModel;

    /// <summary>
    /// The service that Core offers the translator on
    /// net.pipe://localhost/NXAdvanced/&lt;Core's pid&gt;/CoreNXOpenTranslatorService: the translator
    /// asks it for the import preferences, reports to it, and sends it the data it gathers.
    /// </summary>
    [ServiceContract]
    public interface INXAdvancedFormatService
    {
        /// <summary>
        /// Whether the part being translated is an assembly.
        /// </summary>
        bool IsAssemblyImport
        {
            [OperationContract]
            get;
            [OperationContract]
            set;
        }

        /// <summary>
        /// Gets the import preferences.
        /// </summary>
        [OperationContract]
        NXAdvancedImportOptions GetImportPreferences();

        /// <summary>
        /// Tells Core that the translator is still at work.
        /// </summary>
        [OperationContract]
        void KeepSessionAlive();

        /// <summary>
        /// Sends one entry of the translator's log.
        /// </summary>
        /// <param name="level">The level of the entry, a Microsoft.Extensions.Logging.LogLevel value.</param>
        /// <param name="message">The text of the entry.</param>
        [OperationContract]
        void Log(int level, string message);

        /// <summary>
        /// Reports errors met while the part was loaded.
        /// </summary>
        [OperationContract]
        void ReportImportErrors(string errors);

        /// <summary>
        /// Reports the NX version, e.g. "NX v12.0".
        /// </summary>
        [OperationContract]
        void ReportNXVersion(string nxVersion);

        /// <summary>
        /// Has Core write the JT translator's configuration, tessUG.config, into a folder.
        /// </summary>
        /// <param name="jtFolderPath">The folder.</param>
        /// <param name="nxVersion">The NX version number.</param>
        /// <param name="layers">The layers to translate; all layers when empty.</param>
        [OperationContract]
        void UpdateJtConfigFile(string jtFolderPath, double nxVersion, IEnumerable<int> layers);

        /// <summary>
        /// Sends the attributes of each component, by component id.
        /// </summary>
        [OperationContract]
        void AddComponentAttributes(Dictionary<uint, Dictionary<string, string>> componentIdToAttributes);

        /// <summary>
        /// Sends the part lists of each component, by component id.
        /// </summary>
        [OperationContract]
        void AddPartLists(Dictionary<uint, Collection<DataTable>> componentIdToPartLists);

        /// <summary>
        /// Sends one visible group of a view of a component.
        /// </summary>
        [OperationContract]
        void AddHideShowStatesForViews(uint componentId, string globalViewName, NXViewHideShowInfo viewHideShowInfo);

        /// <summary>
        /// Sends the visible groups of a view of a component.
        /// </summary>
        [OperationContract]
        void AddArrayOfHideShowStatesForViews(uint componentId, string globalViewName, NXViewHideShowInfo[] viewHideShowInfos);

        /// <summary>
        /// Sends, by component id, the global name of each view name.
        /// </summary>
        [OperationContract]
        void AddComponentIdToViewNameToGlobalViewNameMap(Dictionary<uint, Dictionary<string, string>> componentIdToViewNameToGlobalViewName);

        /// <summary>
        /// Sends the links between PMI and the entities they refer to.
        /// </summary>
        [OperationContract]
        void AddPmiAssociations(HashSet<NXAssociatedEntityInfo> associations);

        /// <summary>
        /// Sends the readable names of renamed entities, by entity id.
        /// </summary>
        [OperationContract]
        void AddCustomNames(Dictionary<uint, NXCustomNameInfo> entityIdToCustomName);

        /// <summary>
        /// Sends the wire-frame geometry of each component, by component id.
        /// </summary>
        [OperationContract]
        void AddWireFrameGeometry(Dictionary<uint, List<NXWireFrameGeometryInfo>> componentIdToWireFrameGeometry);

        /// <summary>
        /// Sends the attributes of each PMI, by PMI id.
        /// </summary>
        [OperationContract]
        void AddPmiAttributes(Dictionary<uint, Dictionary<string, string>> pmiIdToAttributes);

        /// <summary>
        /// Sends the cut views, by view id.
        /// </summary>
        [OperationContract]
        void AddCutViewInfo(Dictionary<uint, NXCutViewInfo> viewIdToCutView);

        /// <summary>
        /// Sends the extent of each view, by view id.
        /// </summary>
        [OperationContract]
        void AddViewXYClips(Dictionary<uint, NXViewXYClips> viewIdToXYClips);

        /// <summary>
        /// Sends the PMI without ids of each component, by component id.
        /// </summary>
        [OperationContract]
        void AddMissingPmiIds(Dictionary<uint, List<NXPmiWithMissingIdInfo>> componentIdToMissingPmiIds);

        /// <summary>
        /// Sends the composite PMI of each component, by component id and name.
        /// </summary>
        [OperationContract]
        void AddCompositePMIs(Dictionary<uint, Dictionary<string, CompositePMI>> componentIdToCompositePMIs);

        /// <summary>
        /// Sends the NX names that the translator replaced, by entity id.
        /// </summary>
        [OperationContract]
        void AddEntityIdToOriginalName(Dictionary<uint, string> entityIdToOriginalName);

        /// <summary>
        /// Sends the ids of the components that hold no geometry.
        /// </summary>
        [OperationContract]
        void AddNonGeometricComponentIds(HashSet<uint> componentIds);
    }
}
