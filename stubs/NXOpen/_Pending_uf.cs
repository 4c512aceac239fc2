// Stand-in for NX's NXOpen.dll: TEMPORARY stand-ins (uf area) for members that the geom and ann
// areas provide; the lead deletes this file at merge.
namespace NXOpen
{
    using System.Linq;

    public struct Matrix3x3
    {
        public double Xx, Xy, Xz, Yx, Yy, Yz, Zx, Zy, Zz;
    }

    public partial class BasePart
    {
        public ModelingViewCollection ModelingViews => new ModelingViewCollection { Home = this };
    }

    public partial class ModelingViewCollection
    {
        public ModelingView WorkView => Home.Ref<ModelingView>("workView") ?? Home.All<ModelingView>().FirstOrDefault();
    }

    public partial class View
    {
        internal double[] XyClip
        {
            get => GetDoubles("xyClip");
            set => Set("xyClip", Model.Join(value));
        }

        internal Matrix3x3 MatrixValue => Pending.Matrix(this, "matrix");

        public Point3d AbsoluteOrigin => GetPoint("absoluteOrigin");
    }

    public partial class Group
    {
        internal NXObject[] Members => Refs<NXObject>("members");
    }

    public partial class Line
    {
        public Point3d StartPoint => GetPoint("startPoint");

        public Point3d EndPoint => GetPoint("endPoint");
    }

    public partial class Point
    {
        public Point3d Coordinates => GetPoint("coordinates");
    }

    public partial class Xform
    {
        public Point3d Origin => GetPoint("origin");

        public Matrix3x3 Orientation => Pending.Matrix(this, "orientation");
    }

    internal static class Pending
    {
        internal static Matrix3x3 Matrix(Utilities.NXRemotableObject o, string name)
        {
            var v = o.Has(name) ? o.GetDoubles(name) : new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
            return new Matrix3x3 { Xx = v[0], Xy = v[1], Xz = v[2], Yx = v[3], Yy = v[4], Yz = v[5], Zx = v[6], Zy = v[7], Zz = v[8] };
        }
    }
}

namespace NXOpen.Annotations
{
    public partial class Annotation
    {
        public Point3d AnnotationOrigin => GetPoint("annotationOrigin");

        public Xform AnnotationPlane => Ref<Xform>("annotationPlane");
    }

    public partial class SimpleDraftingAid
    {
        public string[] GetText() => Get("text", "").Split('\n');
    }

    public partial class Dimension
    {
        public void GetDimensionText(out string[] mainText, out string[] dualText)
        {
            mainText = new[] { Get("mainText", "") };
            dualText = new string[0];
        }
    }

    public partial class Pmi
    {
        public Annotation[] GetDisplayInstances() => Refs<Annotation>("displayInstances");
    }
}
