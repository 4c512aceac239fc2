// Stand-in for NX's NXOpen.dll: the UF calls that turn annotations into lines and text
// (NXOpen.UF.UFCgm, UFPart, UFGroup): CGM export and import, part export and import, groups, and
// the part's history.
//
// A CGM file of the stand-in is a small text file, one record a line:
//   CGM <view name>          the view drawn
//   LINE x0 y0 x1 y1         a straight line (a curve is drawn as the lines between its points)
//   TEXT x y <text>          a text (an annotation's text at its origin); "\n" in the text is a line
//                            break and "\\" a backslash
// An annotation is drawn as its text and as the straight lines it draws besides (a leader, a frame,
// a table's grid), given in the part file as lines="x0 y0 z0 x1 y1 z1 ...": one LINE for each pair
// of points.
// Coordinates (invariant culture, part units) are view coordinates (see UFView.cs) measured from
// the lower-left corner of the view's xy clip (from the view's centre when it has no clip). Other
// objects are not drawn; text is written as text whatever the text mode and fonts. ImportCgm makes
// a Line (start, end) for each LINE and a Note (annotationOrigin, a Text child per line) for each TEXT in
// the work part, at z = 0, on the work layer.
//
// Part export writes the listed objects' elements into a new part file (the format of Model.cs).
// Part import copies the class elements of such a file into the work part with new ids; their
// point attributes (coordinates, start, end, annotationOrigin: x y z; points: x y z ...)
// are placed by the matrix, origin and scale (p -> origin + scale (x X + y Y + z Z), X Y Z the rows
// of the matrix); layer_mode 0 puts them on the work layer; group_mode 1 makes a group of them:
//   <Group layer="5" members="101 102 103"/>    the group's members by id
//
// The part's history, children of the part element, newest first by version in a history list:
//   <History version="7" program="NX 12.0.1.7" machine="host" user="someone" time="1500000000"/>
//   (time: seconds since 1970)
namespace NXOpen.UF
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using NXOpen.Annotations;

    public struct ImportPartModes
    {
        public int layer_mode;
        public int group_mode;
        public int csys_mode;
        public int plist_mode;
        public int view_mode;
        public bool cam_mode;
        public bool use_search_dirs;
    }

    public class UFCgm
    {
        public enum TextMode
        {
            Lines
        }

        public enum Fonts
        {
            NxFonts
        }

        public struct ExportOptions
        {
            public TextMode text_mode;
            public Fonts fonts;
        }

        public struct ImportOptions
        {
        }

        static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);

        static string[] TextOf(Annotation annotation)
        {
            switch (annotation)
            {
                case SimpleDraftingAid aid:
                    return aid.GetText();
                case Dimension dimension:
                    dimension.GetDimensionText(out string[] mainText, out _);
                    return mainText;
                default:
                    return new string[0];
            }
        }

        public void AskDefaultExportOptions(out ExportOptions options) => options = default;

        public void InitImportOptions(out ImportOptions options) => options = default;

        /// <summary>Writes what the view shows (the work view for Tag.Null) as a CGM file of the stand-in.</summary>
        public void ExportCgm(Tag view, ref ExportOptions options, string fileName)
        {
            var v = view == Tag.Null ? UFModel.WorkPart.ModelingViews.WorkView : UFModel.Object<View>(view);
            var clip = v.XyClip;
            double x0 = clip.Length == 4 ? clip[0] : 0, y0 = clip.Length == 4 ? clip[2] : 0;
            string At(Point3d p)
            {
                var xy = UFView.ViewXy(v, p);
                return Number(xy[0] - x0) + " " + Number(xy[1] - y0);
            }
            var records = new List<string> { "CGM " + v.Name };
            foreach (var obj in v.Shown())
            {
                if (obj is Curve curve)
                {
                    var points = UFModel.CurvePoints(curve);
                    records.AddRange(points.Skip(1).Select((p, i) => "LINE " + At(points[i]) + " " + At(p)));
                }
                else if (obj is Annotation annotation)
                {
                    var lines = UFModel.AnnotationLines(annotation);
                    records.AddRange(Enumerable.Range(0, lines.Length / 2).Select(i => "LINE " + At(lines[2 * i]) + " " + At(lines[2 * i + 1])));
                    if (TextOf(annotation).Length == 0)
                    {
                        continue;
                    }
                    string text = string.Join("\n", TextOf(annotation)).Replace("\\", "\\\\").Replace("\n", "\\n");
                    records.Add("TEXT " + At(annotation.AnnotationOrigin) + " " + text);
                }
            }
            File.WriteAllLines(fileName, records);
        }

        /// <summary>Makes the lines and notes of a CGM file of the stand-in in the work part.</summary>
        public void ImportCgm(string fileName, ref ImportOptions options)
        {
            var part = UFModel.WorkPart;
            foreach (var record in File.ReadAllLines(fileName))
            {
                var words = record.Split(new[] { ' ' }, 4);
                if (words[0] == "LINE")
                {
                    part.Create<Line>(new XElement("Line", new XAttribute("layer", part.WorkLayerNumber),
                        new XAttribute("start", words[1] + " " + words[2] + " 0"),
                        new XAttribute("end", words[3] + " 0")));
                }
                else if (words[0] == "TEXT")
                {
                    string text = System.Text.RegularExpressions.Regex.Replace(words.Length > 3 ? words[3] : "", @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);
                    part.Create<Note>(new XElement("Note", new XAttribute("layer", part.WorkLayerNumber),
                        new XAttribute("annotationOrigin", words[1] + " " + words[2] + " 0"), text.Split('\n').Select(line => new XElement("Text", line))));
                }
            }
        }
    }

    public class UFPart
    {
        static readonly string[] PointAttributes = { "coordinates", "start", "end", "annotationOrigin", "points" };

        readonly Dictionary<IntPtr, List<XElement>> historyLists = new Dictionary<IntPtr, List<XElement>>();
        int lastList;

        public void CreateHistoryList(out IntPtr list)
        {
            list = new IntPtr(++lastList);
            historyLists.Add(list, new List<XElement>());
        }

        /// <summary>Fills the list with the part's History elements, newest (highest version) first.</summary>
        public void AskPartHistory(Tag part, IntPtr list)
        {
            var histories = historyLists[list];
            histories.Clear();
            histories.AddRange(UFModel.Object<BasePart>(part).Data.Elements("History").OrderByDescending(h => (int?)h.Attribute("version") ?? 0));
        }

        public void AskNumHistories(IntPtr list, ref int count) => count = historyLists[list].Count;

        public void AskNthHistory(IntPtr list, int nth, out string program, out string user, out string machine, out int time, out int version)
        {
            var history = historyLists[list].ElementAtOrDefault(nth) ?? throw new NXException("The history list has no entry " + nth);
            program = (string)history.Attribute("program") ?? "";
            user = (string)history.Attribute("user") ?? "";
            machine = (string)history.Attribute("machine") ?? "";
            time = (int?)history.Attribute("time") ?? 0;
            version = (int?)history.Attribute("version") ?? 0;
        }

        public void ClearHistoryList(IntPtr list) => historyLists.Remove(list);

        /// <summary>Writes the objects into a new part file, in the work part's units.</summary>
        public void Export(string fileName, int count, Tag[] objects)
        {
            var root = new XElement("Part", new XAttribute("units", UFModel.WorkPart.PartUnits),
                objects.Take(count).Select(t => new XElement(UFModel.Object(t).Data)));
            new XDocument(root).Save(fileName);
        }

        /// <summary>Copies the objects of a part file into the work part, placed (see the file's comment).</summary>
        public void Import(string fileName, ref ImportPartModes modes, double[] matrix, double[] origin, double scale, out Tag group)
        {
            var part = UFModel.WorkPart;
            var imported = new List<TaggedObject>();
            foreach (var source in XDocument.Load(fileName).Root.Elements().Where(e => Model.ClassOf(e) != null))
            {
                var element = new XElement(source);
                element.DescendantsAndSelf().Attributes("id").Remove();
                foreach (var attribute in element.DescendantsAndSelf().Attributes().Where(a => PointAttributes.Contains(a.Name.LocalName)).ToList())
                {
                    var v = Model.Doubles(attribute.Value);
                    attribute.Value = Model.Join(Enumerable.Range(0, v.Length / 3).SelectMany(i => UFModel.Row(UFModel.Place(UFModel.Point(v, 3 * i), matrix, origin, scale))));
                }
                if (modes.layer_mode == 0)
                {
                    element.SetAttributeValue("layer", part.WorkLayerNumber);
                }
                part.Data.Add(element);
                imported.Add(Model.Build(part, element, null));
            }
            group = Tag.Null;
            if (modes.group_mode == 1)
            {
                var members = string.Join(" ", imported.Select(o => o.Id.ToString(CultureInfo.InvariantCulture)));
                group = part.Create<Group>(new XElement("Group", new XAttribute("layer", part.WorkLayerNumber), new XAttribute("members", members))).Tag;
            }
        }
    }

    public class UFGroup
    {
        public void AskGroupData(Tag group, out Tag[] members, out int count)
        {
            members = UFModel.Object<Group>(group).Members.Select(m => m.Tag).ToArray();
            count = members.Length;
        }
    }
}
