// Stand-in for NX's NXOpen.dll: the UF view calls (NXOpen.UF.UFView): the work view, the objects
// a view shows, erases and owns, its xy clip, fitting, and view-dependent objects. They answer by
// the display rules of Display.cs.
//
// View coordinates: a point's coordinates in a view are measured in the view's plane, in part
// units, from the view's centre (View.AbsoluteOrigin) along the view's X and Y axes (the rows of its
// matrix). The xy clip (xmin xmax ymin ymax) is in view coordinates.
namespace NXOpen.UF
{
    using System.Collections.Generic;
    using System.Linq;
    using NXOpen.Annotations;

    public class UFView
    {
        public enum CycleObjectsEnum
        {
            VisibleObjects,
            CycleErased,
            DependentObjects,
            VIEW_RELATED_ANNOTATIONS
        }

        /// <summary>The object after the current one (the first for Tag.Null); Tag.Null after the last.</summary>
        internal static Tag Next(IEnumerable<TaggedObject> objects, Tag current)
        {
            var list = objects.ToList();
            if (current == Tag.Null)
            {
                return list.Count == 0 ? Tag.Null : list[0].Tag;
            }
            int at = list.FindIndex(o => o.Tag == current);
            return at < 0 || at + 1 >= list.Count ? Tag.Null : list[at + 1].Tag;
        }

        /// <summary>A point in the view's coordinates (x, y).</summary>
        internal static double[] ViewXy(View view, Point3d p)
        {
            var m = view.MatrixValue;
            var c = view.AbsoluteOrigin;
            double dx = p.X - c.X, dy = p.Y - c.Y, dz = p.Z - c.Z;
            return new[] { m.Xx * dx + m.Xy * dy + m.Xz * dz, m.Yx * dx + m.Yy * dy + m.Yz * dz };
        }

        /// <summary>An object is clipped when it has points and all of them lie outside the view's xy clip.</summary>
        static bool Clipped(View view, DisplayableObject obj)
        {
            var clip = view.XyClip;
            var points = UFModel.Points(obj).Select(p => ViewXy(view, p)).ToList();
            return clip.Length == 4 && points.Count > 0
                && points.All(p => p[0] < clip[0] || p[0] > clip[1] || p[1] < clip[2] || p[1] > clip[3]);
        }

        /// <summary>The work view of the work part.</summary>
        public void AskWorkView(out Tag view) =>
            view = UFModel.TagOf(UFModel.WorkPart.All<View>().FirstOrDefault(v => v.GetBool("work")) ?? UFModel.WorkPart.ModelingViews.WorkView);

        /// <summary>
        /// The next object of the view: what it shows, what is erased in it, the objects that belong
        /// to it alone, or the annotations among those; Tag.Null after the last.
        /// </summary>
        public void CycleObjects(Tag view, CycleObjectsEnum kind, ref Tag objectTag)
        {
            var v = UFModel.Object<View>(view);
            IEnumerable<TaggedObject> objects = kind switch
            {
                CycleObjectsEnum.VisibleObjects => v.Shown(),
                CycleObjectsEnum.CycleErased => v.Erased(),
                CycleObjectsEnum.DependentObjects => v.Dependents(),
                _ => v.Dependents().OfType<Annotation>()
            };
            objectTag = Next(objects, objectTag);
        }

        /// <summary>What the view shows, and those of them that lie wholly outside its xy clip.</summary>
        public void AskVisibleObjects(Tag view, out int numVisible, out Tag[] visible, out int numClipped, out Tag[] clipped)
        {
            var v = UFModel.Object<View>(view);
            var shown = v.Shown().ToList();
            visible = shown.Select(o => o.Tag).ToArray();
            clipped = shown.Where(o => Clipped(v, o)).Select(o => o.Tag).ToArray();
            numVisible = visible.Length;
            numClipped = clipped.Length;
        }

        public void AskXyClip(Tag view, double[] xyClip) => UFModel.Object<View>(view).XyClip.CopyTo(xyClip, 0);

        /// <summary>The clip the view has now: the same as its xy clip in the stand-in.</summary>
        public void AskCurrentXyClip(Tag view, double[] xyClip) => AskXyClip(view, xyClip);

        /// <summary>1 and the view's name when the object belongs to one view alone, else 0 and "".</summary>
        public void AskViewDependentStatus(Tag objectTag, out int status, out string viewName)
        {
            var view = (UFModel.Object(objectTag) as DisplayableObject)?.DependentView;
            status = view == null ? 0 : 1;
            viewName = view?.Name ?? "";
        }

        /// <summary>
        /// Sets the view's xy clip around what it shows, so that the objects fill the given fraction
        /// of it; a view that shows no geometry keeps its clip.
        /// </summary>
        public void FitView(Tag view, double fraction)
        {
            var v = UFModel.Object<View>(view);
            var points = v.Shown().SelectMany(UFModel.Points).Select(p => ViewXy(v, p)).ToList();
            if (points.Count == 0)
            {
                return;
            }
            double xmin = points.Min(p => p[0]), xmax = points.Max(p => p[0]), ymin = points.Min(p => p[1]), ymax = points.Max(p => p[1]);
            double halfWidth = (xmax - xmin) / 2 / fraction, halfHeight = (ymax - ymin) / 2 / fraction;
            double cx = (xmin + xmax) / 2, cy = (ymin + ymax) / 2;
            v.XyClip = new[] { cx - halfWidth, cx + halfWidth, cy - halfHeight, cy + halfHeight };
        }
    }
}
