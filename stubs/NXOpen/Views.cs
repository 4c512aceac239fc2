// Stand-in for NX's NXOpen.dll: views (modeling views, cut views), layouts and their collections.
//
// In the part file:
//   <ModelingView id="30" name="Top" work="true" layers="1 2" erased="10" matrix="9 doubles"
//                 origin="x y z" scale="1" xyClip="xmin xmax ymin ymax" explosion="70"/>
//       work: the part's work view (else its first modeling view); layers, erased: read by
//       Display.cs; matrix: the orientation, rows X Y Z (identity when not given); origin: the
//       view's centre in absolute coordinates (also its AbsoluteOrigin); scale (1 when not given);
//       xyClip (four zeros when not given); explosion: read by the assemblies area.
//   <View id="35" name="SHEET" work="true"/>
//       a view that is not a modeling view (as a drawing's); as the part's work view,
//       ModelingViews.WorkView refuses it.
//   <CutView id="50" name="SECTION 1" cutBodies="40" uncutBodies="10" toolBodies="41" .../>
//       a modeling view (same attributes) that cuts bodies: the i-th cut body is made from the
//       i-th uncut body; the tool bodies cut them.
//   <Layout id="80" name="L1" open="true" views="30 31" columns="2"/>
//       open: the part's current layout (false when not given); views: its views row by row,
//       columns to a row (1 when not given); the view at row 0, column 0 is the work view.
// The values the code changes (MakeWork, Orient, SetRotationTranslationScale, Layout.Open and
// ReplaceView) are written into these attributes.
namespace NXOpen
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    public partial class View
    {
        /// <summary>How Orient adjusts the scale: the stand-in has no extents to fit, so it keeps the scale.</summary>
        public enum ScaleAdjustment
        {
        }

        /// <summary>The matrix, origin and scale before the code first changed them; Restore puts them back.</summary>
        string[] saved;

        void Remember() => saved ??= new[] { Get("matrix"), Get("origin"), Get("scale") };

        internal Matrix3x3 MatrixValue
        {
            get => Matrix3x3.Of(GetDoubles("matrix"));
            set
            {
                Remember();
                Set("matrix", Model.Join(value.Values));
            }
        }

        /// <summary>The view's clip bounds: xmin xmax ymin ymax.</summary>
        internal double[] XyClip
        {
            get => Has("xyClip") ? GetDoubles("xyClip") : new double[4];
            set => Set("xyClip", Model.Join(value));
        }

        public Matrix3x3 Matrix => MatrixValue;

        public Point3d Origin => GetPoint("origin");

        /// <summary>The view's origin; the stand-in keeps it in absolute coordinates.</summary>
        public Point3d AbsoluteOrigin => Origin;

        public double Scale => GetDouble("scale", 1);

        public DisplayableObject[] AskVisibleObjects() => Shown().ToArray();

        /// <summary>Makes this view the work view of its part.</summary>
        public void MakeWork()
        {
            foreach (var view in Home.All<View>())
            {
                view.Set("work", null);
            }
            Set("work", "true");
        }

        /// <summary>Turns the view to the orientation of the part's view of that name; the scale is kept.</summary>
        public void Orient(string viewName, ScaleAdjustment scaleAdjustment)
        {
            var named = Home.All<View>().FirstOrDefault(v => v.Name == viewName)
                ?? throw new NXException("No view named " + viewName + " in " + Home, 0);
            MatrixValue = named.MatrixValue;
        }

        public void SetRotationTranslationScale(Matrix3x3 rotation, Point3d translation, double scale)
        {
            MatrixValue = rotation;
            Set("origin", Model.Join(new[] { translation.X, translation.Y, translation.Z }));
            Set("scale", scale);
        }

        /// <summary>Puts back the matrix, origin and scale the view had before the code changed them.</summary>
        public void Restore()
        {
            if (saved != null)
            {
                Set("matrix", saved[0]);
                Set("origin", saved[1]);
                Set("scale", saved[2]);
                saved = null;
            }
        }

        /// <summary>The stand-in draws nothing: what a view shows is always answered from its values.</summary>
        public void Regenerate()
        {
        }

        public void UpdateDisplay()
        {
        }

        public void UpdateCustomSymbols()
        {
        }
    }

    public partial class CutView
    {
        public Body[] GetCutBodies() => Refs<Body>("cutBodies");
    }

    public partial class CutViewCollection
    {
        internal override IEnumerable<TaggedObject> Items() => Home.All<CutView>();

        static NXObject Prototype(Body body) => body?.PrototypeObject ?? body;

        /// <summary>
        /// Whether the body is in the view's list of that name; gives the body at the same place of
        /// the other list (seen from the body's component), or null.
        /// </summary>
        static bool Pair(Body body, CutView view, string list, string other, out Body paired)
        {
            int index = System.Array.IndexOf(view.Refs<Body>(list), Prototype(body));
            paired = index < 0 ? null : body.InContext(view.Refs<Body>(other).ElementAtOrDefault(index));
            return index >= 0;
        }

        public bool IsCutBody(Body body) => Home.All<CutView>().Any(v => v.Refs<Body>("cutBodies").Contains(Prototype(body)));

        public bool IsToolBody(Body body) => Home.All<CutView>().Any(v => v.Refs<Body>("toolBodies").Contains(Prototype(body)));

        /// <summary>Whether the body is a cut body of the view; gives the uncut body it was made from.</summary>
        public bool IsCutBodyOfView(Body body, CutView view, out Body uncutBody) => Pair(body, view, "cutBodies", "uncutBodies", out uncutBody);

        /// <summary>Whether the body is an uncut body of the view; gives the cut body made from it.</summary>
        public bool IsUncutBodyOfView(Body body, CutView view, out Body cutBody) => Pair(body, view, "uncutBodies", "cutBodies", out cutBody);
    }

    public partial class Layout
    {
        /// <summary>Whether the layout is open (the part's current layout).</summary>
        public bool DisplayStatus => GetBool("open");

        /// <summary>Opens the layout: it becomes the part's current layout, the others close.</summary>
        public void Open()
        {
            foreach (var layout in Home.All<Layout>())
            {
                layout.Set("open", null);
            }
            Set("open", "true");
        }

        /// <summary>
        /// Puts the view at a row and column of the layout in place of the view there; the view at
        /// row 0, column 0 becomes the work view; a place past the end adds the view at the end. The
        /// last argument is not used by the stand-in.
        /// </summary>
        public void ReplaceView(View view, int row, int column, bool option)
        {
            var ids = Model.Words(Get("views")).ToList();
            string id = view.Id.ToString(CultureInfo.InvariantCulture);
            int index = row * GetInt("columns", 1) + column;
            if (index < ids.Count)
            {
                ids[index] = id;
            }
            else
            {
                ids.Add(id);
            }
            Set("views", string.Join(" ", ids));
            if (index == 0)
            {
                view.MakeWork();
            }
        }
    }

    public partial class LayoutCollection
    {
        internal override IEnumerable<TaggedObject> Items() => Home.All<Layout>();

        /// <summary>The open layout, or null.</summary>
        public Layout Current => Home.All<Layout>().FirstOrDefault(l => l.DisplayStatus);

        public Layout FindObject(string name) =>
            Home.All<Layout>().FirstOrDefault(l => l.Name == name) ?? throw new NXException("No layout named " + name + " in " + Home, 0);

        public Layout[] ToArray() => Home.All<Layout>().ToArray();
    }

    /// <summary>The part's modeling views, cut views included.</summary>
    public partial class ModelingViewCollection
    {
        internal override IEnumerable<TaggedObject> Items() => Home.All<ModelingView>();

        public ModelingView[] ToArray() => Home.All<ModelingView>().ToArray();

        /// <summary>
        /// The view marked work="true", else the first modeling view (null when there is none);
        /// throws when the marked view is not a modeling view.
        /// </summary>
        public ModelingView WorkView => Home.All<View>().FirstOrDefault(v => v.GetBool("work")) switch
        {
            null => Home.All<ModelingView>().FirstOrDefault(),
            ModelingView view => view,
            _ => throw new NXException("The work view is not a modeling view")
        };
    }

    /// <summary>The part's views other than cut views.</summary>
    public partial class ViewCollection
    {
        internal override IEnumerable<TaggedObject> Items() => Home.All<View>().Where(v => !(v is CutView));
    }

    public partial class BasePart
    {
        ViewCollection views;
        ModelingViewCollection modelingViews;
        LayoutCollection layouts;

        public ViewCollection Views => views ??= new ViewCollection { Home = this };

        public ModelingViewCollection ModelingViews => modelingViews ??= new ModelingViewCollection { Home = this };

        public LayoutCollection Layouts => layouts ??= new LayoutCollection { Home = this };
    }

    public partial class Part
    {
        CutViewCollection cutViews;

        public CutViewCollection CutViews => cutViews ??= new CutViewCollection { Home = this };
    }
}
