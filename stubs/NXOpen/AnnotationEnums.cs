// Stand-in for NX's NXOpen.dll: the enumerations of NXOpen.Annotations. The part file names their
// values (case-insensitive); a value that is not given reads as the first one (None where there is
// one).
namespace NXOpen.Annotations
{
    public enum MaterialConditionModifier
    {
        MaximumMaterialCondition,
        LeastMaterialCondition,
        RegardlessOfFeatureSize,
        ProjectedToleranceZone,
        FreeState,
        TangentPlane,
        StatisticalTolerance
    }

    public enum GeometricCharacteristic
    {
        None,
        Straightness,
        Flatness,
        Circularity,
        Cylindricity,
        ProfileOfALine,
        ProfileOfASurface,
        Angularity,
        Perpendicularity,
        Parallelism,
        Position,
        Concentricity,
        Symmetry,
        CircularRunout,
        TotalRunout
    }

    public enum ToleranceZoneShape
    {
        None,
        Diameter,
        SphericalDiameter,
        Square
    }

    public enum ToleranceType
    {
        None,
        LimitOneLine,
        LimitTwoLines,
        BilateralOneLine,
        BilateralTwoLines,
        UnilateralAbove,
        UnilateralBelow,
        Basic,
        Reference,
        LimitsAndFits
    }

    public enum FitAnsiHoleType
    {
        None,
        RunningSliding,
        LocationalClearance,
        LocationalTransition,
        LocationalInterference,
        ForceShrink
    }

    public enum TextType
    {
        String,
        Integer,
        Double
    }

    public enum WeldStandard
    {
        None,
        Ansi,
        Iso
    }

    public enum Tail
    {
        None,
        Open,
        Closed
    }

    public enum Symbol
    {
        None,
        Fillet,
        SquareGroove,
        VGroove,
        BevelGroove,
        UGroove,
        JGroove,
        Plug,
        Spot,
        Seam,
        Stud,
        Surfacing
    }

    public enum SupplementarySymbol
    {
        None,
        Flush,
        Convex,
        Concave
    }

    public enum FinishMethod
    {
        None,
        Chipping,
        Grinding,
        Hammering,
        Machining,
        Rolling
    }

    public enum SizeLetterCode
    {
        None,
        S,
        E
    }

    public partial class FeatureControlFrameBuilder
    {
        public enum FcfFrameStyle
        {
            SingleFrame,
            CompositeFrame
        }
    }

    public partial class SurfaceFinishBuilder
    {
        public enum FinishType
        {
            Basic,
            MaterialRemovalRequired,
            MaterialRemovalProhibited
        }

        public enum StandardType
        {
            None,
            Ansi,
            Iso,
            Jis,
            Din
        }
    }
}
