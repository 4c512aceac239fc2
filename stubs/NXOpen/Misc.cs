// Stand-in for NX's NXOpen.dll: builders' Commit and Destroy, tracelines, faceted bodies, part
// preferences and the constraint types of NXOpen.Positioning.
//
// In the part file:
//   <Traceline id="45" explosion="40" shape="46" color="186"/>   its explosion and its shape curve
//   <FacetedBody id="90" layer="1"/>
//   <ComponentConstraint id="7" constraintType="Touch"/>       (child of a Component element)
//   <LineVisualization curveTolerance="0.001"/>                a part's line visualization
//                                                             preferences (child of Part)
namespace NXOpen
{
    using System.Collections.Generic;
    using NXOpen.Assemblies;
    using NXOpen.Facet;

    public partial class Builder
    {
        /// <summary>Makes what the builder was set up for; a builder that only reads makes nothing.</summary>
        public virtual NXObject Commit() => null;

        public void Destroy() => Session.GetSession().Unregister(this);
    }

    public partial class Traceline
    {
        public Explosion AskExplosion() => InContext(Ref<Explosion>("explosion"));

        public Curve AskShape() => InContext(Ref<Curve>("shape"));
    }

    public partial class TracelineCollection
    {
        internal override IEnumerable<TaggedObject> Items() => Home.All<Traceline>();
    }

    public partial class Part
    {
        public FacetedBodyCollection FacetedBodies => new FacetedBodyCollection { Home = this };

        public TracelineCollection Tracelines => new TracelineCollection { Home = this };
    }

    public partial class BasePart
    {
        public NXOpen.Preferences.PartPreferences Preferences => new NXOpen.Preferences.PartPreferences { Data = Data, Home = this };
    }
}

namespace NXOpen.Facet
{
    using System.Collections.Generic;
    using System.Linq;
    using NXOpen;

    public partial class FacetedBodyCollection
    {
        internal override IEnumerable<TaggedObject> Items() => Home.All<FacetedBody>();

        public FacetedBody[] ToArray() => Home.All<FacetedBody>().ToArray();
    }
}

namespace NXOpen.Preferences
{
    using System.Xml.Linq;

    public partial class PartPreferences
    {
        public PartVisualizationLine LineVisualization => new PartVisualizationLine { Data = Child("LineVisualization"), Home = Home, Owner = Data };
    }

    public partial class PartVisualizationLine
    {
        /// <summary>The part element, which gets a LineVisualization element when a value is first set.</summary>
        internal XElement Owner;

        public double CurveTolerance
        {
            get => GetDouble("curveTolerance");
            set
            {
                if (Data == null)
                {
                    Data = new XElement("LineVisualization");
                    Owner.Add(Data);
                }
                Set("curveTolerance", value);
            }
        }
    }
}

namespace NXOpen.Positioning
{
    public partial class Constraint
    {
        /// <summary>The kinds of assembly constraint; Undefined when the element names none.</summary>
        public enum Type
        {
            Undefined,
            Touch,
            Align,
            Angle,
            Parallel,
            Perpendicular,
            Concentric,
            Distance,
            Fix
        }

        public Type ConstraintType => GetEnum("constraintType", Type.Undefined);
    }
}
