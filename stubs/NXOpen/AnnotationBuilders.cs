// Stand-in for NX's NXOpen.dll: the builders of NXOpen.Annotations that the translator creates to
// read an existing annotation: the PMI attribute builders and the feature control frame builder.
// A builder reads the element of the annotation it was created for.
//
// In the part file, on a PMI attribute's element (GeneralNote, SpecificNote, MaterialSpecification,
// SurfaceFinish, ...), each value under the camelCase name of the builder's member:
//   identifier="" revision="" category="" and <Text> lines (GetText, GetStringText);
//   BalloonNote: balloonText="" title="" scale="1.5";
//   EnterpriseIdentification: cageCode="" companyName="" division="", <CompanyAddress> lines;
//   LocatorDesignator: hotSpotText="" locatorLetter="" locatorType="" noteText="" subscript="";
//   MaterialSpecification: materialType="", <Nomenclature>, <OpenField>, <MaterialProperties> lines;
//   PartIdentification: descriptiveModifier="" itemName="" itemNameModifier="" partIdentifier="";
//   ProcessSpecification: <Nomenclature>, <OpenField> lines;
//   SurfaceFinish: a1="" a2="" angle="" b="" c="" d="" e="" f1="" f2="" lowerTolerance=""
//     finish="MaterialRemovalRequired" standard="Iso".
// The feature control frame builder reads frameStyle="" and the <Frame> elements of an Fcf (see
// AnnotationData.cs): a frame's PrimaryDatumReference is its first <PrimaryDatumReference>
// (null when there is none; Letter is its datumLabel), its PrimaryCompoundDatumReference lists all
// of them (null when there is none), and likewise for secondary and tertiary.
namespace NXOpen.Annotations
{
    using NXOpen.Utilities;

    public partial class PmiAttributeCollection
    {
        internal override System.Collections.Generic.IEnumerable<TaggedObject> Items() => Home.All<PmiAttribute>();

        /// <summary>
        /// A null attribute throws here when its Home is read. NX instead gives a builder for a new
        /// attribute when it is passed null.
        /// </summary>
        static T Builder<T>(PmiAttribute attribute) where T : PmiAttributeBuilder, new() =>
            new T { Home = attribute.Home, Data = attribute.Data };

        public BalloonNoteBuilder CreateBalloonNoteBuilder(BalloonNote balloonNote) => Builder<BalloonNoteBuilder>(balloonNote);

        public CompanyProprietaryInformationBuilder CreateCompanyProprietaryInformationBuilder(CompanyProprietaryInformation companyProprietaryInformation) =>
            Builder<CompanyProprietaryInformationBuilder>(companyProprietaryInformation);

        public EnterpriseIdentificationBuilder CreateEnterpriseIdentificationBuilder(EnterpriseIdentification enterpriseIdentification) =>
            Builder<EnterpriseIdentificationBuilder>(enterpriseIdentification);

        public ExportControlBuilder CreateExportControlBuilder(ExportControl exportControl) => Builder<ExportControlBuilder>(exportControl);

        public GeneralNoteBuilder CreateGeneralNoteBuilder(GeneralNote generalNote) => Builder<GeneralNoteBuilder>(generalNote);

        public GovernmentSecurityInformationBuilder CreateGovernmentSecurityInformationBuilder(GovernmentSecurityInformation governmentSecurityInformation) =>
            Builder<GovernmentSecurityInformationBuilder>(governmentSecurityInformation);

        public LocatorDesignatorBuilder CreateLocatorDesignatorBuilder(LocatorDesignator locatorDesignator) =>
            Builder<LocatorDesignatorBuilder>(locatorDesignator);

        public MaterialSpecificationBuilder CreateMaterialSpecificationBuilder(MaterialSpecification materialSpecification) =>
            Builder<MaterialSpecificationBuilder>(materialSpecification);

        public PartIdentificationBuilder CreatePartIdentificationBuilder(PartIdentification partIdentification) =>
            Builder<PartIdentificationBuilder>(partIdentification);

        public ProcessSpecificationBuilder CreateProcessSpecificationBuilder(ProcessSpecification processSpecification) =>
            Builder<ProcessSpecificationBuilder>(processSpecification);

        public SpecificNoteBuilder CreateSpecificNoteBuilder(SpecificNote specificNote) => Builder<SpecificNoteBuilder>(specificNote);

        public SurfaceFinishBuilder CreateSurfaceFinishBuilder(SurfaceFinish surfaceFinish) => Builder<SurfaceFinishBuilder>(surfaceFinish);
    }

    public partial class BalloonNoteBuilder
    {
        /// <summary>
        /// In this stub, this property and the other builder properties only read the part file. In
        /// NX, a builder's properties can also be set before the builder is committed.
        /// </summary>
        public string BalloonText => Get("balloonText", "");

        public string Category => Get("category", "");

        public string Identifier => Get("identifier", "");

        public string Revision => Get("revision", "");

        public string Title => Get("title", "");

        public double Scale => GetDouble("scale");

        public string[] GetText() => this.Lines("Text");
    }

    public partial class CompanyProprietaryInformationBuilder
    {
        public string Identifier => Get("identifier", "");

        public string[] GetStringText() => this.Lines("Text");
    }

    public partial class EnterpriseIdentificationBuilder
    {
        public string CageCode => Get("cageCode", "");

        public string CompanyName => Get("companyName", "");

        public string Division => Get("division", "");

        public string[] GetCompanyAddress() => this.Lines("CompanyAddress");
    }

    public partial class ExportControlBuilder
    {
        public string Identifier => Get("identifier", "");

        public string[] GetStringText() => this.Lines("Text");
    }

    public partial class GeneralNoteBuilder
    {
        public string Category => Get("category", "");

        public string Identifier => Get("identifier", "");

        public string Revision => Get("revision", "");

        public string[] GetText() => this.Lines("Text");
    }

    public partial class GovernmentSecurityInformationBuilder
    {
        public string Identifier => Get("identifier", "");

        public string[] GetStringText() => this.Lines("Text");
    }

    public partial class LocatorDesignatorBuilder
    {
        public string HotSpotText => Get("hotSpotText", "");

        public string LocatorLetter => Get("locatorLetter", "");

        public string LocatorType => Get("locatorType", "");

        public string NoteText => Get("noteText", "");

        public string Subscript => Get("subscript", "");
    }

    public partial class MaterialSpecificationBuilder
    {
        public string MaterialType => Get("materialType", "");

        public string Revision => Get("revision", "");

        public string[] GetNomenclature() => this.Lines("Nomenclature");

        public string[] GetOpenField() => this.Lines("OpenField");

        public string[] GetMaterialProperties() => this.Lines("MaterialProperties");
    }

    public partial class PartIdentificationBuilder
    {
        public string DescriptiveModifier => Get("descriptiveModifier", "");

        public string ItemName => Get("itemName", "");

        public string ItemNameModifier => Get("itemNameModifier", "");

        public string PartIdentifier => Get("partIdentifier", "");

        public string Revision => Get("revision", "");
    }

    public partial class ProcessSpecificationBuilder
    {
        public string Identifier => Get("identifier", "");

        public string Revision => Get("revision", "");

        public string[] GetNomenclature() => this.Lines("Nomenclature");

        public string[] GetOpenField() => this.Lines("OpenField");
    }

    public partial class SpecificNoteBuilder
    {
        public string Category => Get("category", "");

        public string Identifier => Get("identifier", "");

        public string Revision => Get("revision", "");

        public string[] GetText() => this.Lines("Text");
    }

    public partial class SurfaceFinishBuilder
    {
        public string A1 => Get("a1", "");

        public string A2 => Get("a2", "");

        public string Angle => Get("angle", "");

        public string B => Get("b", "");

        public string C => Get("c", "");

        public string D => Get("d", "");

        public string E => Get("e", "");

        public string F1 => Get("f1", "");

        public string F2 => Get("f2", "");

        public string LowerTolerance => Get("lowerTolerance", "");

        public FinishType Finish => GetEnum("finish", FinishType.Basic);

        public StandardType Standard => GetEnum("standard", StandardType.None);
    }

    public partial class FeatureControlFrameBuilder
    {
        public FcfFrameStyle FrameStyle => GetEnum("frameStyle", FcfFrameStyle.SingleFrame);

        public FeatureControlFrameDataBuilderList FeatureControlFrameDataList => new FeatureControlFrameDataBuilderList { Home = Home, Data = Data };
    }

    public partial class FeatureControlFrameDataBuilderList
    {
        public FeatureControlFrameDataBuilder[] GetContents() => Transients<FeatureControlFrameDataBuilder>("Frame");
    }

    public partial class FeatureControlFrameDataBuilder
    {
        CompoundDatumReferenceBuilder Compound(string name) =>
            Child(name) == null ? null : new CompoundDatumReferenceBuilder { Home = Home, Data = Data, ElementName = name };

        public DatumReferenceBuilder PrimaryDatumReference => Transient<DatumReferenceBuilder>("PrimaryDatumReference");

        public DatumReferenceBuilder SecondaryDatumReference => Transient<DatumReferenceBuilder>("SecondaryDatumReference");

        public DatumReferenceBuilder TertiaryDatumReference => Transient<DatumReferenceBuilder>("TertiaryDatumReference");

        public CompoundDatumReferenceBuilder PrimaryCompoundDatumReference => Compound("PrimaryDatumReference");

        public CompoundDatumReferenceBuilder SecondaryCompoundDatumReference => Compound("SecondaryDatumReference");

        public CompoundDatumReferenceBuilder TertiaryCompoundDatumReference => Compound("TertiaryDatumReference");
    }

    /// <summary>A compound datum reference: the frame's datum reference elements of one name.</summary>
    public partial class CompoundDatumReferenceBuilder
    {
        internal string ElementName;

        public DatumReferenceBuilderList DatumReferenceList => new DatumReferenceBuilderList { Home = Home, Data = Data, ElementName = ElementName };
    }

    public partial class DatumReferenceBuilderList
    {
        internal string ElementName;

        public DatumReferenceBuilder[] GetContents() => Transients<DatumReferenceBuilder>(ElementName);
    }

    public partial class DatumReferenceBuilder
    {
        public string Letter => Get("datumLabel", "");
    }
}
