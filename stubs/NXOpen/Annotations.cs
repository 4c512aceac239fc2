// Stand-in for NX's NXOpen.dll: NXOpen.Annotations, the annotations and PMI of a part (notes,
// labels, dimensions, GD&T frames, datums and datum targets, PMI attributes, custom symbols, welds,
// centerlines, tables), the PMI objects that own them, and the part's AnnotationManager and
// PmiManager. The values these objects hand out as data objects and builders are read as
// AnnotationData.cs and AnnotationBuilders.cs say.
//
// In the part file (each annotation's element is named after its class: PmiNote, Note, PmiLabel,
// Fcf, BaseDatum, PointTarget, BaseDiameterDimension, SurfaceFinish, GeneralNote,
// MaterialSpecification, PmiLineWeld, BaseCustomSymbol, PmiCenterMark, Table, ...):
//   <Pmi id="40" name="P1" index="1" displayInstances="41" associatedObjects="11 12"/>
//       a PMI object: its display instances are the annotations listed (ids); its associated
//       objects are the faces, edges, bodies, curves or points listed (ids)
//   <PmiNote id="41" views="30 31" annotationPlane="60" annotationOrigin="0 0 10" index="1">
//       views: the modeling views it is shown in; annotationPlane: the id of an Xform of the part;
//       annotationOrigin: a point
//     <Text>FIRST LINE</Text>                              its text, a line each (GetText)
//     <Associativity firstObject="11" secondObject="12"/>  its associativities, in order (1-based)
//     <BusinessModifier title="Owner" textValue="QA"/>     its business modifiers
//   </PmiNote>
//   Notes: index="" isVertical="true|false" isMirrored="true|false"; PmiLabel: index="".
//   BaseDatum: label="A". Datum targets: datumLabel="A1" targetIndex="1"; a DatumTarget (and so a
//   PointTarget) lists its associatedObjects="" like a Pmi.
//   BaseCustomSymbol: symbolName="" (its text data: AnnotationData.cs).
//   <Table id="70"/>: a tabular note; its cells are read by the UF calls.
// Associated objects and associativity ends of an occurrence resolve to occurrences in its
// component.
namespace NXOpen
{
    using NXOpen.Annotations;

    public partial class BasePart
    {
        AnnotationManager annotationManager;

        public AnnotationManager Annotations => annotationManager ??= new AnnotationManager { Home = this, Data = Data };
    }

    public partial class Part
    {
        PmiManager pmiManager;

        public PmiManager PmiManager => pmiManager ??= new PmiManager { Home = this, Data = Data };
    }
}

namespace NXOpen.Annotations
{
    using System.Collections.Generic;
    using System.Linq;
    using NXOpen.Utilities;

    /// <summary>Reading helpers shared by the annotation classes.</summary>
    internal static class AnnotationText
    {
        /// <summary>The text of every plain child element of that name, in order.</summary>
        internal static string[] Lines(this NXRemotableObject obj, string name) =>
            obj.Data == null ? new string[0] : obj.Data.Elements(name).Select(e => e.Value).ToArray();

        internal static MaterialConditionModifier[] Modifiers(string names) =>
            Model.Words(names).Select(w => (MaterialConditionModifier)System.Enum.Parse(typeof(MaterialConditionModifier), w, true)).ToArray();

        internal static BusinessModifier[] BusinessModifiers(this NXRemotableObject obj) =>
            obj.Transients<BusinessModifier>("BusinessModifier");

        internal static AssociatedObject AssociatedObjectOf(NXObject owner) =>
            new AssociatedObject { Home = owner.Home, Data = owner.Data, Owner = owner };
    }

    public partial class AnnotationManager
    {
        public CustomSymbolCollection CustomSymbols => new CustomSymbolCollection { Home = Home };

        public TableCollection Tables => new TableCollection { Home = Home };

        /// <summary>A builder that reads the frames of an existing feature control frame.</summary>
        public PmiFeatureControlFrameBuilder CreatePmiFeatureControlFrameBuilder(Annotation featureControlFrame) =>
            new PmiFeatureControlFrameBuilder { Home = featureControlFrame.Home, Data = featureControlFrame.Data };
    }

    public partial class PmiManager
    {
        public PmiCollection Pmis => new PmiCollection { Home = Home };

        public PmiAttributeCollection PmiAttributes => new PmiAttributeCollection { Home = Home };
    }

    public partial class PmiCollection
    {
        internal override IEnumerable<TaggedObject> Items() => Home.All<Pmi>();
    }

    public partial class CustomSymbolCollection
    {
        internal override IEnumerable<TaggedObject> Items() => Home.All<BaseCustomSymbol>();
    }

    public partial class TableCollection
    {
        internal override IEnumerable<TaggedObject> Items() => Home.All<Table>();

        public Table[] ToArray() => Home.All<Table>().ToArray();
    }

    public partial class Pmi
    {
        public int Index => GetInt("index");

        public Annotation[] GetDisplayInstances() => Refs<Annotation>("displayInstances").Select(a => InContext(a)).ToArray();

        public AssociatedObject GetAssociatedObject() => AnnotationText.AssociatedObjectOf(this);
    }

    public partial class Annotation
    {
        public Point3d AnnotationOrigin => GetPoint("annotationOrigin");

        /// <summary>The Xform the annotation lies in, or null when it has none.</summary>
        public Xform AnnotationPlane => InContext(Ref<Xform>("annotationPlane"));

        public ModelingView[] GetViews() => Refs<ModelingView>("views");

        public int NumberOfAssociativities => Data.Elements("Associativity").Count();

        /// <summary>The index-th associativity, counted from 1.</summary>
        public Associativity GetAssociativity(int index) =>
            new Associativity { Home = Home, Data = Data.Elements("Associativity").ElementAt(index - 1), Owner = this };
    }

    public partial class SimpleDraftingAid
    {
        public string[] GetText() => this.Lines("Text");
    }

    public partial class BaseNote
    {
        public int Index => GetInt("index");

        public bool IsVertical => GetBool("isVertical");

        public bool IsMirrored => GetBool("isMirrored");

        public BusinessModifier[] GetBusinessModifiers() => this.BusinessModifiers();
    }

    public partial class PmiLabel
    {
        public int Index => GetInt("index");
    }

    public partial class Gdt
    {
        /// <summary>The frames of a feature control frame, read from the annotation's element.</summary>
        public FcfFrameData GetFcfFrameData() => new FcfFrameData { Home = Home, Data = Data };
    }

    public partial class Fcf
    {
        public AppendedText GetAppendedText() => new AppendedText { Home = Home, Data = Data };
    }

    public partial class BaseDatum
    {
        public string Label => Get("label", "");
    }

    public partial class BaseDatumTarget
    {
        public string DatumLabel => Get("datumLabel", "");

        public int TargetIndex => GetInt("targetIndex");
    }

    public partial class DatumTarget
    {
        public AssociatedObject GetAssociatedObject() => AnnotationText.AssociatedObjectOf(this);
    }

    public partial class BaseCustomSymbol
    {
        public string SymbolName => Get("symbolName", "");

        public CustomSymbolData GetSymbolData() => new CustomSymbolData { Home = Home, Data = Data };

        public BusinessModifier[] GetBusinessModifiers() => this.BusinessModifiers();
    }

    public partial class LineWeld
    {
        public LineWeldData GetWeldData() => new LineWeldData { Home = Home, Data = Data };
    }

    public partial class PmiLineWeld
    {
        public BusinessModifier[] GetBusinessModifiers() => this.BusinessModifiers();
    }

    public partial class Dimension
    {
        public double ComputedSize => GetDouble("computedSize");

        public bool IsDriving() => GetBool("isDriving");

        /// <summary>The main and dual text lines: MainText and DualText child elements.</summary>
        public void GetDimensionText(out string[] mainText, out string[] dualText)
        {
            mainText = this.Lines("MainText");
            dualText = this.Lines("DualText");
        }

        public AppendedText GetAppendedText() => new AppendedText { Home = Home, Data = Data };

        public DimensionPreferences GetDimensionPreferences() => new DimensionPreferences { Home = Home, Data = Data };
    }

    public partial class BaseAngularDimension
    {
        public AngularTolerance GetTolerance() => new AngularTolerance { Home = Home, Data = Child("Tolerance") };
    }

    public partial class BaseArcLengthDimension
    {
        public LinearTolerance GetTolerance() => LinearTolerance.Of(this);
    }

    public partial class BaseChamferDimension
    {
        public LinearTolerance GetTolerance() => LinearTolerance.Of(this);
    }

    public partial class BaseConcentricCircleDimension
    {
        public LinearTolerance GetTolerance() => LinearTolerance.Of(this);
    }

    public partial class BaseCylindricalDimension
    {
        public LinearTolerance GetTolerance() => LinearTolerance.Of(this);
    }

    public partial class BaseDiameterDimension
    {
        public LinearTolerance GetTolerance() => LinearTolerance.Of(this);
    }

    public partial class BaseFoldedRadiusDimension
    {
        public LinearTolerance GetTolerance() => LinearTolerance.Of(this);
    }

    public partial class BaseHoleDimension
    {
        public LinearTolerance GetTolerance() => LinearTolerance.Of(this);
    }

    public partial class BaseHorizontalDimension
    {
        public LinearTolerance GetTolerance() => LinearTolerance.Of(this);
    }

    public partial class BaseParallelDimension
    {
        public LinearTolerance GetTolerance() => LinearTolerance.Of(this);
    }

    public partial class BasePerpendicularDimension
    {
        public LinearTolerance GetTolerance() => LinearTolerance.Of(this);
    }

    public partial class BaseRadiusDimension
    {
        public LinearTolerance GetTolerance() => LinearTolerance.Of(this);
    }

    public partial class BaseVerticalDimension
    {
        public LinearTolerance GetTolerance() => LinearTolerance.Of(this);
    }

    public partial class OrdinateDimension
    {
        public LinearTolerance GetTolerance() => LinearTolerance.Of(this);
    }

    public partial class BaseSurfaceFinish
    {
        public LinearTolerance GetTolerance() => LinearTolerance.Of(this);
    }
}
