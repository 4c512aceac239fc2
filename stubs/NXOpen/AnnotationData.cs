// Stand-in for NX's NXOpen.dll: the data objects of NXOpen.Annotations (tolerances, appended text,
// dimension preferences, feature control frame data, datum references, weld data, custom symbol
// text, business modifiers, associativities, associated objects). Each reads the element of its
// annotation or a plain child element of it.
//
// In the part file, inside an annotation's element:
//   dimensions: computedSize="25" isDriving="false" isInspectionDimension="false"
//     isReferenceDimension="false", <MainText>25</MainText> and <DualText>..</DualText> lines, and
//     <Tolerance toleranceType="BilateralTwoLines" upperToleranceMm="0.1" lowerToleranceMm="-0.1"
//       primaryDimensionDecimalPlaces="2" limitFitAnsiHoleType="None" limitFitDeviation="H"
//       limitFitGrade="7"/>   (upper/lowerToleranceInches instead of ...Mm: each is converted to
//       the other unit when only one is given; an angular dimension's Tolerance has toleranceType,
//       upperToleranceDegrees, lowerToleranceDegrees, dimensionDecimalPlaces; no Tolerance
//       element reads as toleranceType None and zero values). A surface finish has a Tolerance too.
//   dimensions and Fcf: appended text lines <AboveText>, <AfterText>, <BeforeText>, <BelowText>.
//   Fcf: geometricCharacteristic="Position" frameStyle="SingleFrame|CompositeFrame" and a <Frame>
//     for each frame: tolerance="0.05" toleranceZoneShape="Diameter"
//     materialConditionModifiers="MaximumMaterialCondition ...", with <PrimaryDatumReference>,
//     <SecondaryDatumReference>, <TertiaryDatumReference> children datumLabel="A"
//     materialConditionModifiers="..."; several children of one name are a compound (common)
//     datum reference, whose DatumLabel joins the labels with '-' ("A-B").
//   PmiLineWeld: weldStandard="Iso" tail="Open", <TailSpecificationText> lines, and
//     <ArrowSideData> / <OtherSideData> (absent: no data for that side) with size="" symbol=""
//     sizeLetterCode="" supplementarySymbol="" finishMethod="" grooveAngle="" lengthPitch=""
//     depthRootOpeningNumberOfWelds="".
//   BaseCustomSymbol: <TextData textType="String|Integer|Double" integerValue="" realValue="">
//     with <Text> lines.
//   <BusinessModifier title="" textValue=""/>, <Associativity firstObject="" secondObject=""/>.
namespace NXOpen.Annotations
{
    using System.Linq;
    using System.Xml.Linq;
    using NXOpen.Utilities;

    public partial class LinearTolerance
    {
        const double MmPerInch = 25.4;

        internal static LinearTolerance Of(NXRemotableObject annotation) =>
            new LinearTolerance { Home = annotation.Home, Data = annotation.Child("Tolerance") };

        double Mm(string name) => Has(name + "Mm") ? GetDouble(name + "Mm") : GetDouble(name + "Inches") * MmPerInch;

        double Inches(string name) => Has(name + "Inches") ? GetDouble(name + "Inches") : GetDouble(name + "Mm") / MmPerInch;

        public ToleranceType ToleranceType => GetEnum("toleranceType", ToleranceType.None);

        public double GetUpperToleranceMm() => Mm("upperTolerance");

        public double GetLowerToleranceMm() => Mm("lowerTolerance");

        public double GetUpperToleranceInches() => Inches("upperTolerance");

        public double GetLowerToleranceInches() => Inches("lowerTolerance");

        public FitAnsiHoleType LimitFitAnsiHoleType => GetEnum("limitFitAnsiHoleType", FitAnsiHoleType.None);

        public string LimitFitDeviation => Get("limitFitDeviation", "");

        public int LimitFitGrade => GetInt("limitFitGrade");

        public int PrimaryDimensionDecimalPlaces => GetInt("primaryDimensionDecimalPlaces");
    }

    public partial class AngularTolerance
    {
        public ToleranceType ToleranceType => GetEnum("toleranceType", ToleranceType.None);

        public int DimensionDecimalPlaces => GetInt("dimensionDecimalPlaces");

        public double GetUpperToleranceDegrees() => GetDouble("upperToleranceDegrees");

        public double GetLowerToleranceDegrees() => GetDouble("lowerToleranceDegrees");
    }

    public partial class AppendedText
    {
        public string[] GetAboveText() => this.Lines("AboveText");

        public string[] GetAfterText() => this.Lines("AfterText");

        public string[] GetBeforeText() => this.Lines("BeforeText");

        public string[] GetBelowText() => this.Lines("BelowText");
    }

    public partial class DimensionPreferences
    {
        public bool IsInspectionDimension => GetBool("isInspectionDimension");

        public bool IsReferenceDimension => GetBool("isReferenceDimension");
    }

    public partial class FcfFrameData
    {
        public GeometricCharacteristic GeometricCharacteristic => GetEnum("geometricCharacteristic", GeometricCharacteristic.None);

        public FcfFrame[] GetFrames() => Transients<FcfFrame>("Frame");
    }

    public partial class FcfFrame
    {
        DatumReference Reference(string name) => new DatumReference { Home = Home, Elements = Data.Elements(name).ToArray() };

        public Value GetTolerance() => new Value { ItemValue = Get("tolerance", "") };

        public ToleranceZoneShape ToleranceZoneShape => GetEnum("toleranceZoneShape", ToleranceZoneShape.None);

        public MaterialConditionModifier[] GetMaterialConditionModifiers() => AnnotationText.Modifiers(Get("materialConditionModifiers"));

        /// <summary>The primary datum reference; one with an empty label when the frame has none.</summary>
        public DatumReference GetPrimaryDatumReference() => Reference("PrimaryDatumReference");

        public DatumReference GetSecondaryDatumReference() => Reference("SecondaryDatumReference");

        public DatumReference GetTertiaryDatumReference() => Reference("TertiaryDatumReference");
    }

    /// <summary>A datum reference of a frame: one element, or several for a compound reference.</summary>
    public partial class DatumReference
    {
        internal XElement[] Elements = new XElement[0];

        public string DatumLabel => string.Join("-", Elements.Select(e => (string)e.Attribute("datumLabel")));

        public MaterialConditionModifier[] GetMaterialConditionModifiers() =>
            Elements.SelectMany(e => AnnotationText.Modifiers((string)e.Attribute("materialConditionModifiers"))).ToArray();
    }

    public partial struct Value
    {
        public string ItemValue;
    }

    public partial class LineWeldData
    {
        public WeldStandard WeldStandard => GetEnum("weldStandard", WeldStandard.None);

        public Tail Tail => GetEnum("tail", Tail.None);

        public string[] GetTailSpecificationText() => this.Lines("TailSpecificationText");

        /// <summary>The arrow side's data, or null when the weld has none.</summary>
        public LineWeldSideData GetArrowSideData() => Transient<LineWeldSideData>("ArrowSideData");

        public LineWeldSideData GetOtherSideData() => Transient<LineWeldSideData>("OtherSideData");
    }

    public partial class LineWeldSideData
    {
        public string Size => Get("size", "");

        public Symbol Symbol => GetEnum("symbol", Symbol.None);

        public SizeLetterCode SizeLetterCode => GetEnum("sizeLetterCode", SizeLetterCode.None);

        public SupplementarySymbol SupplementarySymbol => GetEnum("supplementarySymbol", SupplementarySymbol.None);

        public FinishMethod FinishMethod => GetEnum("finishMethod", FinishMethod.None);

        public string GrooveAngle => Get("grooveAngle", "");

        public string LengthPitch => Get("lengthPitch", "");

        public string DepthRootOpeningNumberOfWelds => Get("depthRootOpeningNumberOfWelds", "");
    }

    public partial class CustomSymbolData
    {
        public CustomSymbolTextData[] GetTextData() => Transients<CustomSymbolTextData>("TextData");
    }

    public partial class CustomSymbolTextData
    {
        public TextType TextType => GetEnum("textType", TextType.String);

        public string[] GetText() => this.Lines("Text");

        public int IntegerValue => GetInt("integerValue");

        public double RealValue => GetDouble("realValue");
    }

    public partial class BusinessModifier
    {
        public string Title => Get("title", "");

        public string TextValue => Get("textValue", "");
    }

    /// <summary>An associativity of an annotation: its two ends, seen from the annotation's component.</summary>
    public partial class Associativity
    {
        internal NXObject Owner;

        public NXObject FirstObject => Owner.InContext(Ref<NXObject>("firstObject"));

        public NXObject SecondObject => Owner.InContext(Ref<NXObject>("secondObject"));
    }

    /// <summary>The objects a PMI or datum target is associated with: its associatedObjects="" ids.</summary>
    public partial class AssociatedObject
    {
        internal NXObject Owner;

        public NXObject[] GetObjects() => Owner.Refs<NXObject>("associatedObjects").Select(o => Owner.InContext(o)).ToArray();
    }
}
