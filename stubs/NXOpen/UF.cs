// Stand-in for NX's NXOpen.dll: the UF session (NXOpen.UF) and its small UF areas: tags and
// handles, layers, blank status, undo marks, colours, drafting origins, coordinate systems and
// matrices, GD&T tolerance features, assemblies, Parasolid tags and export, file names, the
// environment. The UF calls answer from the same objects as NXOpen. Views are in UFView.cs, CGM and
// part export/import and groups in UFCgm.cs, tabular notes and part lists in UFTabnot.cs, modeling
// queries in UFModl.cs.
//
// What the UF calls read from the part file:
//   <Body id="10" createdVersion="3" modifiedVersion="5"/>   the part versions (see <History>) in
//                                        which the object was made and last changed (0 when not
//                                        given; modified defaults to created)
//   <Color index="186" name="Red" rgb="1 0 0"/>   the colour palette, children of the display part:
//                                        colour index, name and RGB values (0..1)
//   <Component file="wheel.prt" referenceSet="MODEL" name="WHEEL_1" origin="x y z"
//              matrix="xx xy xz yx yy yz zx zy zz"/>   a component's placement in its assembly:
//                                        the rows of matrix are its X, Y, Z axes (no matrix: axes of
//                                        the assembly; no origin: the assembly's origin)
//   <Note matrix="..."/>                 the orientation of an object that has one (drafting objects,
//                                        coordinate systems); an annotation with an annotation plane
//                                        answers the plane's orientation
//   <ModelingView explosion="50"/>       the explosion a view shows
//
// A handle (UF_TAG_ask_handle_of_tag) is "<part file>|<id>|<version>": the file of the object's
// part, its persistent id and the part version it was made in (createdVersion). The WCS, temporary
// coordinate systems and matrices are transient tagged objects of the session; their elements are
// <Csys origin="x y z"><Matrix values="9 doubles"/></Csys> and <Matrix values="9 doubles"/>.
// Customer defaults are read from the environment variable of the same name (empty when unset).
namespace NXOpen.UF
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using NXOpen.Annotations;
    using NXOpen.Assemblies;

    /// <summary>What the UF calls share: objects by tag, transient tagged items, geometry.</summary>
    internal static class UFModel
    {
        static readonly Dictionary<(XElement, int), TaggedObject> items = new Dictionary<(XElement, int), TaggedObject>();
        static readonly Dictionary<Tag, int> indexes = new Dictionary<Tag, int>();

        internal static Part WorkPart => Session.GetSession().Parts.Work;

        internal static TaggedObject Object(Tag tag) =>
            Session.GetSession().Lookup(tag) ?? throw new NXException("Invalid object tag " + (uint)tag);

        internal static T Object<T>(Tag tag) where T : TaggedObject =>
            Object(tag) as T ?? throw new NXException("Object " + (uint)tag + " is not a " + typeof(T).Name);

        internal static Tag TagOf(TaggedObject obj) => obj?.Tag ?? Tag.Null;

        /// <summary>
        /// A transient tagged object that reads from a plain element (a table row or cell, a matrix,
        /// a coordinate system), or from an element and an index (a table column); made once.
        /// </summary>
        internal static TaggedObject Item(XElement element, BasePart home, int index = -1)
        {
            if (!items.TryGetValue((element, index), out var item))
            {
                item = new TaggedObject { Data = element, Home = home };
                items.Add((element, index), item);
                indexes.Add(item.Tag, index);
            }
            return item;
        }

        internal static int IndexOf(Tag tag) => indexes[tag];

        internal static double[] Row(Point3d p) => new[] { p.X, p.Y, p.Z };

        internal static Point3d Point(double[] v, int at = 0) => new Point3d(v[at], v[at + 1], v[at + 2]);

        /// <summary>p mapped by a placement: origin + scale * (x X + y Y + z Z), X Y Z the matrix rows.</summary>
        internal static Point3d Place(Point3d p, double[] matrix, double[] origin, double scale) => new Point3d(
            origin[0] + scale * (p.X * matrix[0] + p.Y * matrix[3] + p.Z * matrix[6]),
            origin[1] + scale * (p.X * matrix[1] + p.Y * matrix[4] + p.Z * matrix[7]),
            origin[2] + scale * (p.X * matrix[2] + p.Y * matrix[5] + p.Z * matrix[8]));

        /// <summary>The points of a curve: a line's ends, else its points="x y z x y z ..." list.</summary>
        internal static Point3d[] CurvePoints(Curve curve)
        {
            if (curve is Line line)
            {
                return new[] { line.StartPoint, line.EndPoint };
            }
            return curve.GetPoints("points");
        }

        /// <summary>The ends of the lines an annotation draws (lines="", see UFCgm.cs), two a line.</summary>
        internal static Point3d[] AnnotationLines(Annotation annotation) => annotation.GetPoints("lines");

        /// <summary>
        /// The points that an object's geometry spans: the corners of its box="x0 y0 z0 x1 y1 z1"
        /// when it has one, else its own points (curve points, a point's coordinates, an
        /// annotation's origin and the ends of its lines) and those of its child objects (a body's
        /// faces and edges).
        /// </summary>
        internal static IEnumerable<Point3d> Points(TaggedObject obj)
        {
            if (obj.Has("box"))
            {
                var box = obj.GetDoubles("box");
                return new[] { Point(box), Point(box, 3) };
            }
            IEnumerable<Point3d> own = obj switch
            {
                Curve curve => CurvePoints(curve),
                NXOpen.Point point => new[] { point.Coordinates },
                Annotation annotation => new[] { annotation.AnnotationOrigin }.Concat(AnnotationLines(annotation)),
                _ => Enumerable.Empty<Point3d>()
            };
            return own.Concat(obj.Kids<TaggedObject>().SelectMany(Points)).ToList();
        }

        internal static XElement MatrixElement(double[] values) => new XElement("Matrix", new XAttribute("values", Model.Join(values)));

        internal static Tag NewMatrix(double[] values, BasePart home) => Item(MatrixElement(values), home).Tag;
    }

    public partial class UFSession
    {
        static UFSession theUFSession;

        public static UFSession GetUFSession() => theUFSession ??= new UFSession();

        public UFAssem Assem { get; } = new UFAssem();

        public UFCfi Cfi { get; } = new UFCfi();

        public UFCgm Cgm { get; } = new UFCgm();

        public UFCsys Csys { get; } = new UFCsys();

        public UFDisp Disp { get; } = new UFDisp();

        public UFDrf Drf { get; } = new UFDrf();

        public UFGdt Gdt { get; } = new UFGdt();

        public UFGroup Group { get; } = new UFGroup();

        public UFLayer Layer { get; } = new UFLayer();

        public UFModl Modl { get; } = new UFModl();

        public UFObj Obj { get; } = new UFObj();

        public UFPart Part { get; } = new UFPart();

        public UFPlist Plist { get; } = new UFPlist();

        public UFPs Ps { get; } = new UFPs();

        public UFTabnot Tabnot { get; } = new UFTabnot();

        public UFTag Tag { get; } = new UFTag();

        public UF UF { get; } = new UF();

        public UFUndo Undo { get; } = new UFUndo();

        public UFView View { get; } = new UFView();
    }

    public partial class UFConstants
    {
        public const int UF_LAYER_WORK_LAYER = BasePart.WorkLayerState;

        public const int UF_LAYER_HIDDEN = BasePart.HiddenState;

        public const UFObj.BlankStatus UF_OBJ_BLANKED = UFObj.BlankStatus.Blanked;
    }

    /// <summary>The environment, customer defaults and the release.</summary>
    public class UF
    {
        /// <summary>The environment variable's value, null when it is not set.</summary>
        public void TranslateVariable(string variable, out string translation) =>
            translation = Environment.GetEnvironmentVariable(variable);

        /// <summary>"NX " and the NX_FULL_VERSION environment variable; empty when it is not set.</summary>
        public void GetRelease(ref string release)
        {
            string version = Environment.GetEnvironmentVariable("NX_FULL_VERSION");
            release = string.IsNullOrEmpty(version) ? "" : "NX " + version;
        }

        /// <summary>A customer default: the environment variable of the same name, else empty.</summary>
        public void GetCustomerDefault(string name, int module, out string value) =>
            value = Environment.GetEnvironmentVariable(name) ?? "";
    }

    public class UFCfi
    {
        /// <summary>A file name (no folder, no extension) that no file has yet.</summary>
        public void GetUniqueFilename(out string name) => name = "uf" + Guid.NewGuid().ToString("N");
    }

    /// <summary>Handles: the part file, the persistent id and the version the object was made in.</summary>
    public class UFTag
    {
        public void AskHandleFromTag(Tag tag, out string handle)
        {
            var obj = UFModel.Object(tag);
            var prototype = (obj as NXObject)?.PrototypeObject ?? obj;
            var part = prototype as BasePart ?? prototype.Home;
            UFObj.Versions(prototype, out int created, out _);
            handle = part?.FilePath + "|" + prototype.Id.ToString(CultureInfo.InvariantCulture) + "|" + created.ToString(CultureInfo.InvariantCulture);
        }

        public void DecomposeHandle(string handle, out string fileData, out uint id, out uint version)
        {
            int last = handle.LastIndexOf('|');
            int middle = handle.LastIndexOf('|', last - 1);
            fileData = handle.Substring(0, middle);
            id = uint.Parse(handle.Substring(middle + 1, last - middle - 1), CultureInfo.InvariantCulture);
            version = uint.Parse(handle.Substring(last + 1), CultureInfo.InvariantCulture);
        }
    }

    public class UFObj
    {
        public enum BlankStatus
        {
            Unblanked,
            Blanked
        }

        internal static void Versions(TaggedObject obj, out int created, out int modified)
        {
            created = obj.GetInt("createdVersion");
            modified = obj.GetInt("modifiedVersion", created);
        }

        public void SetBlankStatus(Tag objectTag, BlankStatus status) =>
            UFModel.Object<DisplayableObject>(objectTag).Blanked = status == BlankStatus.Blanked;

        /// <summary>Removes the object, its children and its element from its part.</summary>
        public void DeleteObject(Tag objectTag)
        {
            var obj = UFModel.Object(objectTag);
            obj.Home.Remove(obj);
        }

        /// <summary>The part versions the object was made and last changed in (createdVersion, modifiedVersion).</summary>
        public void AskCreModVersions(Tag objectTag, out int createdVersion, out int modifiedVersion) =>
            Versions(UFModel.Object(objectTag), out createdVersion, out modifiedVersion);
    }

    /// <summary>Undo marks: an undo removes the objects made after the mark was set.</summary>
    public class UFUndo
    {
        readonly Dictionary<int, Session.UndoState> marks = new Dictionary<int, Session.UndoState>();
        int lastMark;

        public enum UserVisibility
        {
            Visible,
            UserVisible
        }

        public void SetMark(UserVisibility visibility, string name, out int markId)
        {
            markId = ++lastMark;
            marks.Add(markId, Session.GetSession().Mark());
        }

        public void UndoToMark(int markId, string name) => Session.GetSession().UndoTo(marks[markId]);

        public void DeleteMark(int markId, string name) => marks.Remove(markId);
    }

    /// <summary>The layers of the work part, in the numbering of Display.cs.</summary>
    public class UFLayer
    {
        public void AskStatus(int layer, out int status) => status = UFModel.WorkPart.LayerStatus(layer);

        public void SetStatus(int layer, int status) => UFModel.WorkPart.SetLayerStatus(layer, status);

        public void AskWorkLayer(out int layer) => layer = UFModel.WorkPart.WorkLayerNumber;
    }

    public class UFDisp
    {
        /// <summary>A colour of the display part's palette (its Color elements): name and RGB values.</summary>
        public void AskColor(int color, int model, out string name, double[] values)
        {
            var entry = Session.GetSession().Parts.Display.Data.Elements("Color").FirstOrDefault(c => (int?)c.Attribute("index") == color)
                ?? throw new NXException("Colour " + color + " is not in the palette of the display part");
            name = (string)entry.Attribute("name") ?? "";
            Model.Doubles((string)entry.Attribute("rgb")).CopyTo(values, 0);
        }
    }

    public class UFDrf
    {
        /// <summary>A drafting object's origin: the annotation's origin.</summary>
        public void AskOrigin(Tag drafting, double[] origin) =>
            UFModel.Row(UFModel.Object<Annotation>(drafting).AnnotationOrigin).CopyTo(origin, 0);
    }

    /// <summary>The work coordinate system (kept per session), temporary coordinate systems and matrices.</summary>
    public class UFCsys
    {
        Tag wcs;

        static XElement Element(Tag tag) => UFModel.Object(tag).Data;

        /// <summary>The WCS: the absolute coordinate system until another is set.</summary>
        public void AskWcs(out Tag csys)
        {
            if (wcs == Tag.Null)
            {
                CreateTempCsys(new double[3], UFModel.NewMatrix(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }, null), out wcs);
            }
            csys = wcs;
        }

        public void SetWcs(Tag csys) => wcs = csys;

        public void CreateTempCsys(double[] origin, Tag matrix, out Tag csys)
        {
            var element = new XElement("Csys", new XAttribute("origin", Model.Join(origin)), UFModel.MatrixElement(Model.Doubles((string)Element(matrix).Attribute("values"))));
            csys = UFModel.Item(element, UFModel.WorkPart).Tag;
        }

        public void AskCsysInfo(Tag csys, out Tag matrix, double[] origin)
        {
            var element = Element(csys);
            Model.Doubles((string)element.Attribute("origin")).CopyTo(origin, 0);
            matrix = UFModel.Item(element.Element("Matrix"), UFModel.Object(csys).Home).Tag;
        }

        public void SetOrigin(Tag csys, double[] origin) => Element(csys).SetAttributeValue("origin", Model.Join(origin));

        public void AskMatrixValues(Tag matrix, double[] values) =>
            Model.Doubles((string)Element(matrix).Attribute("values")).CopyTo(values, 0);

        /// <summary>
        /// The object's orientation as a matrix: an annotation's plane, else its matrix="" value;
        /// Tag.Null when it has none.
        /// </summary>
        public void AskMatrixOfObject(Tag objectTag, out Tag matrix)
        {
            var obj = UFModel.Object(objectTag);
            double[] values = obj is Annotation annotation && annotation.AnnotationPlane != null
                ? annotation.AnnotationPlane.Orientation.Values
                : obj.Has("matrix") ? obj.GetDoubles("matrix") : null;
            matrix = values == null ? Tag.Null : UFModel.NewMatrix(values, obj.Home);
        }
    }

    /// <summary>Legacy GD&T: the tolerance feature of a display instance is the Pmi that shows it.</summary>
    public class UFGdt
    {
        public struct AnnotationTags
        {
            public Tag[] dimension_tags;
            public int num_dimension_tags;
            public Tag[] feature_control_frame_tags;
            public int num_feature_control_frame_tags;
        }

        /// <summary>The Pmi among whose display instances the annotation is, else Tag.Null.</summary>
        public void AskTolFeatOfInstance(Tag instance, out Tag feature)
        {
            var obj = UFModel.Object(instance) as NXObject;
            var prototype = obj?.PrototypeObject ?? obj;
            var pmi = prototype?.Home.All<Pmi>().FirstOrDefault(p => p.GetDisplayInstances().Any(a => a == prototype));
            feature = UFModel.TagOf(pmi == null ? null : obj.InContext<NXObject>(pmi));
        }

        /// <summary>A tolerance feature is a datum when it shows datum symbols.</summary>
        public void IsDatum(Tag feature, out bool isDatum) =>
            isDatum = UFModel.Object<Pmi>(feature).GetDisplayInstances().Any(a => a is BaseDatum);

        /// <summary>The dimensions and feature control frames a tolerance feature shows.</summary>
        public void AskAnnotationTags(Tag feature, out AnnotationTags tags)
        {
            var pmi = UFModel.Object(feature) as Pmi ?? throw new NXException("Object " + (uint)feature + " is not a tolerance feature");
            var instances = pmi.GetDisplayInstances().Select(a => pmi.InContext(a)).ToArray();
            var dimensions = instances.OfType<Dimension>().Select(a => a.Tag).ToArray();
            var frames = instances.OfType<BaseFcf>().Select(a => a.Tag).ToArray();
            tags = new AnnotationTags
            {
                dimension_tags = dimensions,
                num_dimension_tags = dimensions.Length,
                feature_control_frame_tags = frames,
                num_feature_control_frame_tags = frames.Length
            };
        }
    }

    /// <summary>Components: their placement data, the objects they hold, and views' explosions.</summary>
    public class UFAssem
    {
        /// <summary>
        /// The component's part file (as loaded, else as stored), reference set, instance name,
        /// origin, matrix (rows: its axes) and 4x4 transform (rotation columns are the axes,
        /// translation in column 3).
        /// </summary>
        public void AskComponentData(Tag component, out string partName, out string refsetName, out string instanceName,
            double[] origin, double[] csysMatrix, double[,] transform)
        {
            var c = UFModel.Object<Component>(component);
            partName = c.ComponentPart?.FilePath ?? c.Get("file");
            refsetName = c.ReferenceSet;
            instanceName = c.Name;
            double[] o = c.Has("origin") ? c.GetDoubles("origin") : new double[3];
            double[] m = Matrix3x3.Of(c.GetDoubles("matrix")).Values;
            o.CopyTo(origin, 0);
            m.CopyTo(csysMatrix, 0);
            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    transform[row, column] = m[3 * column + row];
                }
                transform[row, 3] = o[row];
                transform[3, row] = 0;
            }
            transform[3, 3] = 1;
        }

        public void AskViewExplosion(Tag view, out Tag explosion) =>
            explosion = UFModel.TagOf(UFModel.Object<View>(view).Ref<Explosion>("explosion"));

        /// <summary>The next of the component's occurrences of its part's objects; Tag.Null after the last.</summary>
        public void CycleObjsInComp(Tag component, ref Tag objectTag)
        {
            var c = UFModel.Object<Component>(component);
            var members = c.LoadedPart == null ? Enumerable.Empty<TaggedObject>() : c.LoadedPart.Displayables().Select(o => c.OccurrenceOf(o));
            objectTag = UFView.Next(members, objectTag);
        }
    }

    /// <summary>Parasolid: bodies, faces and edges are their own Parasolid entities (see Parasolid.PK).</summary>
    public partial class UFPs
    {
        public partial struct Unexported
        {
            /// <summary>The object that was not exported (not a body).</summary>
            public Tag entity;
        }

        public void AskPsTagOfObject(Tag objectTag, out Tag psTag)
        {
            var obj = UFModel.Object(objectTag);
            psTag = obj is Body || obj is Face || obj is Edge ? objectTag : Tag.Null;
        }

        /// <summary>
        /// Writes fileName + ".x_t": a small text file with one line "BODY id name" for each body
        /// exported. Objects that are not bodies are not exported and are listed in unexported.
        /// </summary>
        public void ExportLinkedData(Tag[] tags, int numTags, string fileName, int numLinks, Tag[] links, ref int errorCode, ref Unexported[] unexported)
        {
            var objects = tags.Take(numTags).Select(UFModel.Object).ToList();
            File.WriteAllLines(fileName + ".x_t", objects.OfType<Body>().Select(b => "BODY " + b.Id.ToString(CultureInfo.InvariantCulture) + " " + b.Name));
            unexported = objects.Where(o => !(o is Body)).Select(o => new Unexported { entity = o.Tag }).ToArray();
            errorCode = 0;
        }
    }
}
