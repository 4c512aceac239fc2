namespace Selmevex.Core.Framework.Formats
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The import preferences that Core hands the translator through
    /// INXAdvancedFormatService.GetImportPreferences.
    /// </summary>
    [DataContract]
    public class NXAdvancedImportOptions
    {
        /// <summary>
        /// Whether the reference set order applies at every level of an assembly.
        /// </summary>
        [DataMember]
        public bool ApplyReferenceSetsToAllAssemblyLevels { get; set; }

        /// <summary>
        /// Whether component files whose every occurrence uses the "Empty" reference set are left out.
        /// </summary>
        [DataMember]
        public bool DeleteComponentsWithEmptyReferenceSets { get; set; }

        /// <summary>
        /// Whether tabular notes and legacy PMI are left out.
        /// </summary>
        [DataMember]
        public bool DisableTablesAndLegacyPMI { get; set; }

        /// <summary>
        /// Which levels of an assembly give their attributes.
        /// </summary>
        [DataMember]
        public EScope ImportAttributesScope { get; set; }

        /// <summary>
        /// Whether cut views are imported.
        /// </summary>
        [DataMember]
        public bool ImportCutViews { get; set; }

        /// <summary>
        /// Which levels of an assembly give their PMI.
        /// </summary>
        [DataMember]
        public EScope ImportPmiScope { get; set; }

        /// <summary>
        /// Semicolon separated reference set names or base options (As Saved, Entire Part, Empty,
        /// Use Model), in the order they are tried.
        /// </summary>
        [DataMember]
        public string ImportReferenceSetsOrder { get; set; }

        /// <summary>
        /// Which levels of an assembly give their supplemental geometry.
        /// </summary>
        [DataMember]
        public EScope ImportSupplementalGeometryScope { get; set; }

        /// <summary>
        /// Semicolon separated names of the layer categories whose layers are made visible.
        /// </summary>
        [DataMember]
        public string LayerCategoryFilter { get; set; }

        /// <summary>
        /// Whether bodies are merged in the JT file.
        /// </summary>
        [DataMember]
        public bool MergeBodies { get; set; }

        /// <summary>
        /// Angular tolerance of the JT tessellation.
        /// </summary>
        [DataMember]
        public double MeshAngleTolerance { get; set; }

        /// <summary>
        /// Chord height for faceting conics and splines.
        /// </summary>
        [DataMember]
        public double MeshChordHeight { get; set; }

        /// <summary>
        /// Chord height of the JT tessellation, in millimetres.
        /// </summary>
        [DataMember]
        public double MeshChordHeightInMm { get; set; }

        /// <summary>
        /// Facet angle for faceting conics and splines, in degrees.
        /// </summary>
        [DataMember]
        public double MeshFacetAngle { get; set; }
    }
}
