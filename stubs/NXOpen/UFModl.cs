// Stand-in for NX's NXOpen.dll: the UF modeling calls (NXOpen.UF.UFModl): bounding boxes, curve
// points, object lists and the boolean subtract the translator tests cut views with.
//
// Geometry in the part file (see UFModel.Points in UF.cs):
//   <Body box="x0 y0 z0 x1 y1 z1">      a body's extent (its two corners); a body without one spans
//     <Face box="..."/>                 the points of its faces and edges
//   </Body>
//   <Spline points="x y z x y z ..."/>  a curve other than a line: the points it passes through, in
//                                       order (the polyline AskCurvePoints gives, whatever the
//                                       tolerances); a Line's points are its StartPoint and EndPoint
// Coordinates are those of the object's own part.
namespace NXOpen.UF
{
    using System.Linq;
    using System.Xml.Linq;

    public class UFModl
    {
        /// <summary>The box around the object's points: xmin ymin zmin xmax ymax zmax.</summary>
        public void AskBoundingBox(Tag objectTag, double[] box)
        {
            var points = UFModel.Points(UFModel.Object(objectTag)).ToList();
            if (points.Count == 0)
            {
                throw new NXException("Object " + (uint)objectTag + " has no geometry to bound");
            }
            box[0] = points.Min(p => p.X);
            box[1] = points.Min(p => p.Y);
            box[2] = points.Min(p => p.Z);
            box[3] = points.Max(p => p.X);
            box[4] = points.Max(p => p.Y);
            box[5] = points.Max(p => p.Z);
        }

        /// <summary>
        /// The curve's points as x y z triples (see the file's comment); the tolerances are not used.
        /// A degenerate curve, whose points are all one point, can't be faceted: NX's error.
        /// </summary>
        public void AskCurvePoints(Tag curve, double chordTolerance, double angleTolerance, double stepTolerance, out int numPoints, out double[] points)
        {
            var list = UFModel.CurvePoints(UFModel.Object<Curve>(curve));
            if (list.Distinct().Count() < 2)
            {
                throw new NXException("Curve " + (uint)curve + " is degenerate");
            }
            numPoints = list.Length;
            points = list.SelectMany(UFModel.Row).ToArray();
        }

        public void CreateList(out Tag[] list) => list = new Tag[0];

        public void PutListItem(ref Tag[] list, Tag item) => list = list.Concat(new[] { item }).ToArray();

        /// <summary>
        /// Subtracts the tool from the target: when their boxes overlap, the result is one new body
        /// in the target's part (a copy of the target); when they don't, NX's error 670030 (the
        /// target lies outside the tool); when the tool's box holds the target's, an error (nothing
        /// would be left).
        /// </summary>
        public void SubtractBodies(Tag target, Tag tool, out int numResults, out Tag[] results)
        {
            var targetBody = UFModel.Object<Body>(target);
            double[] a = new double[6], b = new double[6];
            AskBoundingBox(target, a);
            AskBoundingBox(tool, b);
            if (Enumerable.Range(0, 3).Any(i => a[i] > b[i + 3] || b[i] > a[i + 3]))
            {
                throw new NXException("Target body is outside of tool body", 670030);
            }
            if (Enumerable.Range(0, 3).All(i => b[i] <= a[i] && a[i + 3] <= b[i + 3]))
            {
                throw new NXException("Tool body holds the whole target body");
            }
            var copy = new XElement(targetBody.Data);
            copy.DescendantsAndSelf().Attributes("id").Remove();
            targetBody.Home.Data.Add(copy);
            var result = Model.Build(targetBody.Home, copy, null);
            results = new[] { result.Tag };
            numResults = results.Length;
        }
    }
}
