// Stand-in for NX's NXOpen.dll: core geometry (display properties of objects, bodies with their
// faces and edges, points and curves, datums, coordinate transforms, groups).
//
// In the part file (layer and blank status are read by Display.cs):
//   <Body id="10" solid="false">                 a body (solid="true" when not given: a sheet
//     <Face id="11" journal="FACE 1 {...}"/>     body says false); its faces and edges are its
//     <Edge id="12"/>                            children; a face or edge outside any body (as of
//   </Body>                                      a suppressed body) has no body
//   <Point coordinates="x y z"/>
//   <Line start="x y z" end="x y z"/>
//   <Conic center="x y z" radius="r" startAngle="0" endAngle="90" matrix="9 doubles"/>
//                                                an arc: angles in degrees (a full circle when not
//                                                given), in the plane of the matrix's X and Y rows
//                                                (the XY plane when not given)
//   <Spline points="x y z x y z ..."/>           the points the spline passes through, in order
//   <Xform origin="x y z" orientation="9 doubles"/>
//   <DatumAxis feature="60"/> <DatumPlane feature="61"/>   the id of the feature that made it
//   <Group members="20 21"/>                     members by id; child objects are members too
//   color="N" font="Dashed" width="Thick"        any displayable object: colour index (0 when not
//                                                given), ObjectFont (Solid), ObjectWidth (Normal)
//   A matrix is nine doubles, row by row: Xx Xy Xz Yx Yy Yz Zx Zy Zz (identity when not given).
namespace NXOpen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>A 3x3 orientation: its rows are the X, Y and Z axes.</summary>
    public struct Matrix3x3
    {
        public double Xx;
        public double Xy;
        public double Xz;
        public double Yx;
        public double Yy;
        public double Yz;
        public double Zx;
        public double Zy;
        public double Zz;

        /// <summary>The matrix of nine values row by row; the identity when there are not nine.</summary>
        internal static Matrix3x3 Of(double[] v) => v.Length == 9
            ? new Matrix3x3 { Xx = v[0], Xy = v[1], Xz = v[2], Yx = v[3], Yy = v[4], Yz = v[5], Zx = v[6], Zy = v[7], Zz = v[8] }
            : new Matrix3x3 { Xx = 1, Yy = 1, Zz = 1 };

        internal double[] Values => new[] { Xx, Xy, Xz, Yx, Yy, Yz, Zx, Zy, Zz };

        public override string ToString() => "[" + Xx + "," + Xy + "," + Xz + "; " + Yx + "," + Yy + "," + Yz + "; " + Zx + "," + Zy + "," + Zz + "]";
    }

    public partial class DisplayableObject
    {
        public enum ObjectFont
        {
            Solid,
            Dashed,
            Dotted,
            Centerline,
            Phantom
        }

        public enum ObjectWidth
        {
            Normal,
            Thick,
            Thin
        }

        public int Color
        {
            get => GetInt("color");
            set => Set("color", value);
        }

        public ObjectFont LineFont
        {
            get => GetEnum("font", ObjectFont.Solid);
            set => Set("font", value.ToString());
        }

        public ObjectWidth LineWidth
        {
            get => GetEnum("width", ObjectWidth.Normal);
            set => Set("width", value.ToString());
        }

        public int Layer => LayerNumber;

        public bool IsBlanked => Blanked;

        public void Blank() => Blanked = true;

        /// <summary>The body whose element holds this object's (seen from this object's component).</summary>
        internal Body OwnerBody()
        {
            var parent = Parent;
            while (parent != null && !(parent is Body))
            {
                parent = parent.Parent;
            }
            return parent is Body body ? InContext(body) : throw new NXException(GetType().Name + " " + Id + " has no body", 0);
        }
    }

    public partial class Body
    {
        public bool IsSolidBody => GetBool("solid", true);

        public Face[] GetFaces() => Kids<Face>().ToArray();
    }

    public partial class Face
    {
        /// <summary>The face's body; throws NXException when the face is in no body.</summary>
        public Body GetBody() => OwnerBody();
    }

    public partial class Edge
    {
        /// <summary>The edge's body; throws NXException when the edge is in no body.</summary>
        public Body GetBody() => OwnerBody();
    }

    public partial class Point
    {
        public Point3d Coordinates => GetPoint("coordinates");
    }

    public partial class Line
    {
        public Point3d StartPoint => GetPoint("start");

        public Point3d EndPoint => GetPoint("end");
    }

    /// <summary>A circular arc: what the UF calls facet.</summary>
    public partial class Conic
    {
        internal Point3d Center => GetPoint("center");

        internal double Radius => GetDouble("radius");

        /// <summary>The start angle in degrees.</summary>
        internal double StartAngle => GetDouble("startAngle");

        /// <summary>The end angle in degrees.</summary>
        internal double EndAngle => GetDouble("endAngle", 360);

        internal Matrix3x3 Orientation => Matrix3x3.Of(GetDoubles("matrix"));

        /// <summary>The point of the arc at an angle in degrees from the plane's X axis.</summary>
        internal Point3d PointAt(double degrees)
        {
            double a = degrees * Math.PI / 180, c = Radius * Math.Cos(a), s = Radius * Math.Sin(a);
            var m = Orientation;
            var o = Center;
            return new Point3d(o.X + c * m.Xx + s * m.Yx, o.Y + c * m.Xy + s * m.Yy, o.Z + c * m.Xz + s * m.Yz);
        }
    }

    public partial class Xform
    {
        public Point3d Origin => GetPoint("origin");

        public Matrix3x3 Orientation => Matrix3x3.Of(GetDoubles("orientation"));
    }

    public partial class DatumAxis
    {
        public Features.Feature Feature => InContext(Ref<Features.Feature>("feature"));
    }

    public partial class DatumPlane
    {
        public Features.Feature Feature => InContext(Ref<Features.Feature>("feature"));
    }

    public partial class Group
    {
        /// <summary>The group's child objects and the objects its members="" value lists.</summary>
        internal NXObject[] Members => Kids<NXObject>().Concat(Refs<NXObject>("members").Select(InContext)).ToArray();
    }

    public partial class BodyCollection
    {
        internal override IEnumerable<TaggedObject> Items() => Home.All<Body>();

        public Body[] ToArray() => Home.All<Body>().ToArray();
    }

    /// <summary>The part's datum axes and planes and its datum coordinate system features.</summary>
    public partial class DatumCollection
    {
        internal override IEnumerable<TaggedObject> Items() =>
            Home.All<NXObject>().Where(o => o is DatumAxis || o is DatumPlane || o is Features.DatumCsys);
    }

    public partial class BasePart
    {
        DatumCollection datums;

        public DatumCollection Datums => datums ??= new DatumCollection { Home = this };
    }

    public partial class Part
    {
        BodyCollection bodies;

        public BodyCollection Bodies => bodies ??= new BodyCollection { Home = this };
    }
}
