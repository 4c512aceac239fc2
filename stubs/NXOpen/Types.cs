// Stand-in for NX's NXOpen.dll: the classes of the stand-in and what derives from what, worked
// out from how the translator tests and casts them. Their members are in the other files of this
// folder, one file a namespace or area.
namespace NXOpen.Utilities
{
    public partial class BaseSession : NXRemotableObject { }
    public partial class NXObjectManager { }
}

namespace NXOpen
{
    using NXOpen.Utilities;

    public partial class TaggedObject : NXRemotableObject { }
    public partial interface INXObject { }
    public partial class NXObject : TaggedObject, INXObject { }
    public partial class DisplayableObject : NXObject { }
    public partial class SmartObject : DisplayableObject { }
    public partial class TransientObject : NXRemotableObject { }
    public partial class Builder : TaggedObject { }
    public partial class TaggedObjectCollection : NXRemotableObject { }

    public partial class Session : BaseSession { }
    public partial class BasePart : NXObject { }
    public partial class Part : BasePart { }
    public partial class PartCollection : TaggedObjectCollection { }
    public partial class PartLoadStatus : TransientObject { }
    public partial class PartSaveStatus : TransientObject { }
    public partial class LoadOptions : NXRemotableObject { }
    public partial class SaveOptions : NXRemotableObject { }
    public partial class LicenseManager : NXRemotableObject { }
    public partial class Update : NXRemotableObject { }
    public partial class NXException : System.Exception { }
    public partial class NXString { }

    public partial class Body : DisplayableObject { }
    public partial class Face : DisplayableObject { }
    public partial class Edge : DisplayableObject { }
    public partial class EdgeType { }
    public partial class Curve : SmartObject { }
    public partial class Line : Curve { }
    public partial class Conic : Curve { }
    public partial class Spline : Curve { }
    public partial class Point : SmartObject { }
    public partial class Direction : SmartObject { }
    public partial class Xform : SmartObject { }
    public partial class CoordinateSystem : SmartObject { }
    public partial class CartesianCoordinateSystem : CoordinateSystem { }
    public partial class DatumAxis : DisplayableObject { }
    public partial class DatumPlane : DisplayableObject { }
    public partial class Group : DisplayableObject { }
    public partial class Block : NXObject { }
    public partial class Traceline : DisplayableObject { }

    public partial class View : NXObject { }
    public partial class ModelingView : View { }
    public partial class CutView : ModelingView { }
    public partial class Layout : NXObject { }

    public partial class BodyCollection : TaggedObjectCollection { }
    public partial class CutViewCollection : TaggedObjectCollection { }
    public partial class DatumCollection : TaggedObjectCollection { }
    public partial class LayoutCollection : TaggedObjectCollection { }
    public partial class ModelingViewCollection : TaggedObjectCollection { }
    public partial class ViewCollection : TaggedObjectCollection { }
    public partial class TracelineCollection : TaggedObjectCollection { }

    public partial class PvtransManager : NXRemotableObject { }
    public partial class JtCreator : Builder { }
    public partial class ListCreator : TaggedObject { }
    public partial class ListCreatorList : TaggedObject { }
}

namespace NXOpen.Annotations
{
    public partial class AnnotationManager : NXOpen.Utilities.NXRemotableObject { }
    public partial class PmiManager : NXOpen.Utilities.NXRemotableObject { }
    public partial class PmiCollection : TaggedObjectCollection { }
    public partial class PmiAttributeCollection : TaggedObjectCollection { }
    public partial class CustomSymbolCollection : TaggedObjectCollection { }
    public partial class TableCollection : TaggedObjectCollection { }

    public partial class Pmi : NXObject { }
    public partial class Table : DisplayableObject { }
    public partial class Annotation : DisplayableObject { }

    public partial class DraftingAid : Annotation { }
    public partial class SimpleDraftingAid : DraftingAid { }
    public partial class NoteBase : SimpleDraftingAid { }
    public partial class BaseNote : NoteBase { }
    public partial class Note : BaseNote { }
    public partial class PmiNote : BaseNote { }
    public partial class Label : NoteBase { }
    public partial class PmiLabel : Label { }
    public partial class Gdt : SimpleDraftingAid { }
    public partial class BaseFcf : Gdt { }
    public partial class Fcf : BaseFcf { }
    public partial class BaseDatum : Gdt { }
    public partial class BaseDatumTarget : Gdt { }
    public partial class DraftingDatumTarget : BaseDatumTarget { }
    public partial class DatumTarget : DraftingDatumTarget { }
    public partial class PointTarget : DatumTarget { }
    public partial class Centerline : DraftingAid { }
    public partial class BaseCenterMark : Centerline { }
    public partial class PmiCenterMark : BaseCenterMark { }
    public partial class BaseCenterline3d : Centerline { }
    public partial class PmiCenterline3d : BaseCenterline3d { }
    public partial class BaseCustomSymbol : DraftingAid { }
    public partial class Weld : DraftingAid { }
    public partial class LineWeld : Weld { }
    public partial class PmiLineWeld : LineWeld { }

    public partial class Dimension : Annotation { }
    public partial class BaseAngularDimension : Dimension { }
    public partial class AngularDimension : BaseAngularDimension { }
    public partial class PmiAngularDimension : BaseAngularDimension { }
    public partial class PmiMajorAngularDimension : PmiAngularDimension { }
    public partial class PmiMinorAngularDimension : PmiAngularDimension { }
    public partial class BaseArcLengthDimension : Dimension { }
    public partial class BaseChamferDimension : Dimension { }
    public partial class BaseConcentricCircleDimension : Dimension { }
    public partial class BaseCylindricalDimension : Dimension { }
    public partial class BaseDiameterDimension : Dimension { }
    public partial class BaseFoldedRadiusDimension : Dimension { }
    public partial class BaseHoleDimension : Dimension { }
    public partial class BaseHorizontalDimension : Dimension { }
    public partial class BaseParallelDimension : Dimension { }
    public partial class BasePerpendicularDimension : Dimension { }
    public partial class BaseRadiusDimension : Dimension { }
    public partial class BaseVerticalDimension : Dimension { }
    public partial class OrdinateDimension : Dimension { }
    public partial class OrdinateOriginDimension : Dimension { }

    public partial class PmiAttribute : Annotation { }
    public partial class BaseSurfaceFinish : PmiAttribute { }
    public partial class SurfaceFinish : BaseSurfaceFinish { }
    public partial class BalloonNote : PmiAttribute { }
    public partial class CompanyProprietaryInformation : PmiAttribute { }
    public partial class CoordinateNote : PmiAttribute { }
    public partial class EnterpriseIdentification : PmiAttribute { }
    public partial class ExportControl : PmiAttribute { }
    public partial class GeneralNote : PmiAttribute { }
    public partial class GovernmentSecurityInformation : PmiAttribute { }
    public partial class LocatorDesignator : PmiAttribute { }
    public partial class MaterialSpecification : PmiAttribute { }
    public partial class PartIdentification : PmiAttribute { }
    public partial class ProcessSpecification : PmiAttribute { }
    public partial class SpecificNote : PmiAttribute { }
    public partial class PmiUrlNote : PmiAttribute { }
    public partial class PmiString : PmiAttribute { }
    public partial class PmiInteger : PmiAttribute { }
    public partial class PmiNumber : PmiAttribute { }

    public partial class PmiAttributeBuilder : Builder { }
    public partial class BalloonNoteBuilder : PmiAttributeBuilder { }
    public partial class BaseSurfaceFinishBuilder : PmiAttributeBuilder { }
    public partial class SurfaceFinishBuilder : BaseSurfaceFinishBuilder { }
    public partial class CompanyProprietaryInformationBuilder : PmiAttributeBuilder { }
    public partial class EnterpriseIdentificationBuilder : PmiAttributeBuilder { }
    public partial class ExportControlBuilder : PmiAttributeBuilder { }
    public partial class GeneralNoteBuilder : PmiAttributeBuilder { }
    public partial class GovernmentSecurityInformationBuilder : PmiAttributeBuilder { }
    public partial class LocatorDesignatorBuilder : PmiAttributeBuilder { }
    public partial class MaterialSpecificationBuilder : PmiAttributeBuilder { }
    public partial class PartIdentificationBuilder : PmiAttributeBuilder { }
    public partial class ProcessSpecificationBuilder : PmiAttributeBuilder { }
    public partial class SpecificNoteBuilder : PmiAttributeBuilder { }
    public partial class FeatureControlFrameBuilder : Builder { }
    public partial class PmiFeatureControlFrameBuilder : FeatureControlFrameBuilder { }
    public partial class FeatureControlFrameDataBuilder : TaggedObject { }
    public partial class FeatureControlFrameDataBuilderList : TaggedObject { }
    public partial class CompoundDatumReferenceBuilder : TaggedObject { }
    public partial class DatumReferenceBuilder : TaggedObject { }
    public partial class DatumReferenceBuilderList : TaggedObject { }

    public partial class AngularTolerance : TransientObject { }
    public partial class LinearTolerance : TransientObject { }
    public partial class AppendedText : TransientObject { }
    public partial class AssociatedObject : TransientObject { }
    public partial class Associativity : TransientObject { }
    public partial class BusinessModifier : TransientObject { }
    public partial class CustomSymbolData : TransientObject { }
    public partial class CustomSymbolTextData : TransientObject { }
    public partial class DatumReference : TransientObject { }
    public partial class DimensionPreferences : TransientObject { }
    public partial class FcfFrame : TransientObject { }
    public partial class FcfFrameData : TransientObject { }
    public partial class LineWeldData : TransientObject { }
    public partial class LineWeldSideData : TransientObject { }
    public partial struct Value { }
}

namespace NXOpen.Assemblies
{
    public partial class Component : DisplayableObject { }
    public partial class ComponentAssembly : NXOpen.Utilities.NXRemotableObject { }
    public partial class ExplodedComponent : NXObject { }
    public partial class Explosion : NXObject { }
}

namespace NXOpen.Facet
{
    public partial class FacetedBody : DisplayableObject { }
    public partial class FacetedBodyCollection : TaggedObjectCollection { }
}

namespace NXOpen.Features
{
    public partial class Feature : NXObject { }
    public partial class BodyFeature : Feature { }
    public partial class Extrude : BodyFeature { }
    public partial class DatumCsys : Feature { }
    public partial class FlatPattern : Feature
    {
        public partial struct ObjectDataGeneral { }
        public partial struct ObjectDataEdge { }
        public partial struct ObjectDataFace { }
        public partial struct ObjectDataCsys { }
    }
    public partial class MasterCut : Feature { }
    public partial class PointFeature : Feature { }
    public partial class FeatureSign { }
    public partial class FeatureBuilder : Builder { }
    public partial class MasterCutBuilder : FeatureBuilder { }
    public partial class FeatureCollection : TaggedObjectCollection { }
}

namespace NXOpen.Layer
{
    public partial class Category : NXObject { }
    public partial class CategoryCollection : TaggedObjectCollection { }
    public partial class LayerManager : NXOpen.Utilities.NXRemotableObject { }
}

namespace NXOpen.Positioning
{
    public partial class Constraint : NXObject { }
    public partial class ComponentConstraint : Constraint { }
}

namespace NXOpen.Preferences
{
    public partial class PartPreferences : NXOpen.Utilities.NXRemotableObject { }
    public partial class PartVisualizationLine : NXOpen.Utilities.NXRemotableObject { }
}

namespace NXOpen.UF
{
    public partial class UFSession : NXOpen.Utilities.BaseSession { }
    public partial class UFConstants { }
    public partial class UFPs
    {
        public partial struct Unexported { }
    }
}

// Namespaces that the translator only imports: each needs a type to exist in the assembly.
namespace NXOpen.BlockStyler { internal class NamespaceMarker { } }
namespace NXOpen.Drawings { internal class NamespaceMarker { } }
namespace NXOpen.GeometricTolerance { internal class NamespaceMarker { } }
namespace NXOpen.GeometricUtilities { internal class NamespaceMarker { } }
namespace NXOpen.ModelSupport.MidSurface { internal class NamespaceMarker { } }
namespace NXOpen.PMI { internal class NamespaceMarker { } }
namespace NXOpen.Visualization { internal class NamespaceMarker { } }
namespace NXOpen.Xpath { internal class NamespaceMarker { } }
