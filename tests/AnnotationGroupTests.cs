namespace CoreNXOpenTranslator.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.Linq;
    using Xunit;

    /// <summary>
    /// Annotations to lines and text, tabular notes, composite PMI, supplemental geometry
    /// groups, flat patterns, datums and datum targets, part lists; on tests/parts/annotations
    /// (the single-part sample extended), tests/parts/annotations_cart (the assembly sample) and the
    /// small parts of tests/parts/tables.
    /// </summary>
    public class AnnotationGroupTests : IClassFixture<AnnotationGroupTests.Bracket>
    {
        const string Separator = "__*--*__";

        /// <summary>One conversion of the extended bracket with the default options, shared by the tests.</summary>
        public class Bracket
        {
            public readonly Conversion Run = Convert("annotations/bracket.prt");

            /// <summary>The elements of the part file, by id.</summary>
            public readonly Dictionary<string, XElement> Part;

            public readonly string Id;

            public Bracket()
            {
                var root = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "parts", "annotations", "bracket.prt")).Root;
                Part = root.Elements().Where(e => e.Attribute("id") != null).ToDictionary(e => (string)e.Attribute("id"));
                Id = (string)root.Attribute("id");
            }
        }

        readonly Bracket bracket;

        public AnnotationGroupTests(Bracket bracket) => this.bracket = bracket;

        static Conversion Convert(string part, string options = null) =>
            Conversion.Run(part, options);

        static string[] Words(XElement e, string attribute) => ((string)e.Attribute(attribute) ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>Custom names Core received: name to (id, type).</summary>
        static Dictionary<string, (string id, string type)> Names(Conversion run) =>
            run.Data("AddCustomNames").SelectMany(Conversion.Entries).ToDictionary(e => e.Value.Element("nxCustomName").Value, e => (e.Key, e.Value.Element("nxEntityType").Value));

        /// <summary>Hide/show entries of a view: visible group id to the visible ids.</summary>
        static Dictionary<string, string[]> ViewGroups(Conversion run, string view) =>
            run.Received().Where(c => c.operation == "AddArrayOfHideShowStatesForViews" && c.arguments.Contains("globalViewName = " + view))
                .SelectMany(c => c.data.Elements()).GroupBy(i => i.Element("visibleGroupId").Value)
                .ToDictionary(g => g.Key, g => g.SelectMany(i => i.Descendants("unsignedInt")).Select(u => u.Value).Distinct().ToArray());

        static IEnumerable<(string pmi, string type, string entity)> Associations(Conversion run) =>
            run.Data("AddPmiAssociations").SelectMany(d => d.Elements())
                .Select(a => (a.Element("pmiId").Value, a.Element("nxEntityType").Value, a.Element("entityId").Value));

        /// <summary>Whether the part saved in the working folder still has an object of that id.</summary>
        static bool Saved(Conversion run, string id) =>
            XDocument.Load(Path.Combine(run.WorkFolder, "bracket.prt")).Root.Elements().Any(e => (string)e.Attribute("id") == id);

        [Fact]
        public void AnnotationComesBackAsNamedCurvesAndNoteAtItsPlaceInItsView()
        {
            // Table 90's one section is note 91, which belongs to view FRONT alone and draws two lines.
            var names = Names(bracket.Run);
            Assert.Equal("kCurve", names["Table 90_0"].type);
            Assert.Equal("kCurve", names["Table 90_1"].type);
            Assert.Equal("kAnnotation", names["Table 90_2"].type);
            string[] curves = { names["Table 90_0"].id, names["Table 90_1"].id };

            // Back in the model at the note's lines, in metres.
            var lines = Words(bracket.Part["91"], "lines").Select(w => Math.Round(double.Parse(w, CultureInfo.InvariantCulture) / 1000, 9)).ToArray();
            var wireframe = bracket.Run.Data("AddWireFrameGeometry").Single().Descendants("NXWireFrameGeometryInfo").ToDictionary(i => i.Element("entityId").Value,
                i => i.Element("coordinates").Elements().Select(d => Math.Round(double.Parse(d.Value, CultureInfo.InvariantCulture), 9)).ToArray());
            Assert.Equal(lines.Take(6), wireframe[curves[0]]);
            Assert.Equal(lines.Skip(6), wireframe[curves[1]]);

            Assert.Equal(curves, ViewGroups(bracket.Run, "FRONT")[curves.OrderBy(uint.Parse).First()]);
            Assert.DoesNotContain(ViewGroups(bracket.Run, "TOP").Values, ids => ids.Intersect(curves).Any());
        }

        [Fact]
        public void EachSectionOfATableOlderThanTwelveIsConvertedAndItsNoteDeleted()
        {
            var names = Names(bracket.Run).Keys;
            foreach (var table in new[] { "93", "96" })
            {
                // History version 1 is NX 11, version 2 NX 12: table 96 stays as it is.
                bool converted = (string)bracket.Part[table].Attribute("modifiedVersion") == "1";
                var notes = bracket.Part[table].Elements("Section").Select(s => (string)s.Attribute("note")).ToList();
                for (int i = 0; i < notes.Count; i++)
                {
                    Assert.Equal(converted, names.Any(n => n.StartsWith("Table " + table + "_" + i + "_", StringComparison.Ordinal)));
                    Assert.Equal(!converted, Saved(bracket.Run, notes[i]));
                }
            }
        }

        [Fact]
        public void CompositePmisOfThePartHoldTheIdsOfEachConversionsNotesAndCurves()
        {
            var names = Names(bracket.Run);
            var component = Conversion.Entries(bracket.Run.Data("AddCompositePMIs").Single()).Single();
            Assert.Equal(bracket.Id, component.Key);
            var composites = Conversion.Entries(component.Value);
            Assert.Equal(new[] { "Table 90", "Table 93_0", "Table 93_1" }, composites.Keys.OrderBy(k => k, StringComparer.Ordinal));
            foreach (var entry in composites)
            {
                string name = entry.Key;
                var composite = entry.Value;
                var members = names.Where(n => n.Key.StartsWith(name + "_", StringComparison.Ordinal) && n.Key.Count(ch => ch == '_') == name.Count(ch => ch == '_') + 1).ToList();
                Assert.Equal(members.Where(m => m.Value.type == "kCurve").Select(m => m.Value.id), composite.Element("curveIds").Elements().Select(e => e.Value));
                Assert.Equal(members.Where(m => m.Value.type == "kAnnotation").Select(m => m.Value.id), composite.Element("noteIds").Elements().Select(e => e.Value));
            }
        }

        [Fact]
        public void SupplementalGeometryIsGroupedByItsPmisAndSortedViews()
        {
            // Points 20 and 21 are linked to the datum targets (display ids 59, then 57 in the
            // file); point 21 is erased in FRONT. The view names come TOP, FRONT, ..., FLAT-PATTERN#1.
            var targets = new[] { "56", "58" }.Select(pmi => (string)bracket.Part[pmi].Attribute("displayInstances")).OrderBy(uint.Parse);
            string pmiGroup = "PMIGroup: " + string.Join(Separator, targets) + Separator;
            Assert.Contains("1 geometries: contained in group: " + pmiGroup + "FLAT-PATTERN#1" + Separator + "FRONT" + Separator + "TOP" + Separator, bracket.Run.Log);
            Assert.Contains("1 geometries: contained in group: " + pmiGroup + "FLAT-PATTERN#1" + Separator + "TOP" + Separator, bracket.Run.Log);
            Assert.Contains("2 geometries: contained in group: ViewGroup: FLAT-PATTERN#1" + Separator + "FRONT" + Separator + "TOP" + Separator, bracket.Run.Log);

            // Line 22 and conic 23 share a group under the lower id in every view that shows them.
            foreach (var view in new[] { "TOP", "FRONT", "FLAT-PATTERN#1" })
            {
                Assert.Equal(new[] { "22", "23" }, ViewGroups(bracket.Run, view)["22"]);
                Assert.Equal(view != "FRONT", ViewGroups(bracket.Run, view).ContainsKey("21"));
            }
        }

        [Theory]
        [InlineData("DisableTablesAndLegacyPMI = true", false, true)]
        [InlineData("DisableTablesAndLegacyPMI = true\nImportSupplementalGeometryScope = None", false, false)]
        [InlineData("ImportSupplementalGeometryScope = None", true, true)]
        public void TablesAndSupplementalGeometryFollowTheirOptions(string options, bool composites, bool groups)
        {
            var run = Convert("annotations/bracket.prt", options);
            Assert.True(run.Succeeded);
            Assert.Equal(composites, run.Data("AddCompositePMIs").SelectMany(Conversion.Entries).Any(c => c.Value.HasElements));
            Assert.Equal(composites, Names(run).Keys.Any(n => n.StartsWith("Table ", StringComparison.Ordinal)));
            // Composite PMI starts the grouping even when supplemental geometry is out of scope.
            Assert.Equal(groups, run.Data("AddWireFrameGeometry").SelectMany(d => d.Descendants("entityId")).Any(e => e.Value == "22"));
        }

        [Fact]
        public void FlatPatternObjectsAreShownOnlyInTheViewsOfItsAnnotations()
        {
            // Flat pattern 110 names note 112 of view 33; flat pattern 118 names no annotation and
            // takes the views of the annotations in the views named FLAT-PATTERN.
            var objects = bracket.Part.Values.Where(e => e.Name == "FlatPattern")
                .SelectMany(f => Words(f, "curves").Concat(f.Elements().Select(e => (string)e.Attribute("flatPatternObject")))).Distinct().ToList();
            Assert.Equal(5, objects.Count);
            string view = (string)bracket.Part[Words(bracket.Part["112"], "view")[0]].Attribute("name");
            Assert.Equal(objects.OrderBy(o => o), ViewGroups(bracket.Run, view).Values.SelectMany(ids => ids).Intersect(objects).OrderBy(o => o));
            Assert.DoesNotContain(ViewGroups(bracket.Run, "FRONT").Values.Concat(ViewGroups(bracket.Run, "TOP").Values), ids => ids.Intersect(objects).Any());
        }

        [Fact]
        public void DatumsAndTargetsAreAssociatedWithTheFramesNamingTheirLetters()
        {
            var associations = Associations(bracket.Run).Where(a => a.type == "kAnnotation").Select(a => (a.pmi, a.entity)).ToList();
            // FCF 45 names A (datum 53, targets 57 and 59) and B (datum 55); FCF 117 names B only.
            Assert.Equal(new[] { "53", "55", "57", "59" }, associations.Where(a => a.pmi == "45").Select(a => a.entity).OrderBy(e => e));
            Assert.Equal(new[] { "55" }, associations.Where(a => a.pmi == "117").Select(a => a.entity));
            // Targets of one letter are linked both ways, each with the other's face and point.
            var all = Associations(bracket.Run).ToList();
            Assert.Contains(("57", "kAnnotation", "59"), all);
            Assert.Contains(("59", "kAnnotation", "57"), all);
            Assert.Contains(("59", "kPoint", (string)bracket.Part["57"].Attribute("associatedObjects")), all);
            Assert.Contains(("57", "kPoint", (string)bracket.Part["59"].Attribute("associatedObjects")), all);
        }

        /// <summary>Each frame's link to a datum or target of one of its letters is added once, though every view holds them.</summary>
        [Fact]
        public void EachDatumOfAFrameIsAssociatedOnce()
        {
            var added = Regex.Matches(bracket.Run.Log, @"between PMI (45|117) and \(\w+ \d+ = (\d+)\) which is another Annotation")
                .Cast<Match>().Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).ToList();
            Assert.Equal(new[] { "117 55", "45 53", "45 55", "45 57", "45 59" }, added.OrderBy(a => a, StringComparer.Ordinal));
        }

        /// <summary>
        /// Each section of a table is converted when the part's work view is not a modeling view
        /// (sheet.prt: a note with a plane and a note of one view) and when its note has a plane but
        /// reports no views (plate.prt).
        /// </summary>
        [Theory]
        [InlineData("tables/sheet.prt", "Table 20_0,Table 20_1")]
        [InlineData("tables/plate.prt", "Table 20")]
        public void TableSectionsAreConvertedWhateverTheViews(string part, string composites)
        {
            var run = Convert(part);
            Assert.True(run.Succeeded);
            var component = Conversion.Entries(run.Data("AddCompositePMIs").Single()).Single();
            Assert.Equal(composites.Split(','), Conversion.Entries(component.Value).Keys.OrderBy(k => k, StringComparer.Ordinal));
        }

        [Fact]
        public void TheWorkViewIsRestoredAfterTheConversions()
        {
            // Table 90 is rendered in FRONT; the part's work view is TOP.
            var saved = XDocument.Load(Path.Combine(bracket.Run.WorkFolder, "bracket.prt")).Root.Elements("ModelingView");
            Assert.Equal(new[] { "TOP" }, saved.Where(v => (string)v.Attribute("work") == "true").Select(v => (string)v.Attribute("name")));
        }

        [Fact]
        public void PartListsOfTheAssemblyReachCoreRowByRow()
        {
            var run = Convert("annotations_cart/cart.prt");
            var table = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "parts", "annotations_cart", "cart.prt")).Root.Element("Table");
            var rows = table.Descendants("Row").Select(r => r.Elements("Cell").Select(c => (string)c.Attribute("text")).ToArray()).ToList();
            var lists = Conversion.Entries(run.Data("AddPartLists").Single()).Single();
            Assert.Equal("1", lists.Key);
            var received = lists.Value.Descendants("DocumentElement").Single().Elements("Table")
                .Select(r => r.Elements().Select(c => (XmlConvert.DecodeName(c.Name.LocalName), c.Value)).ToArray()).ToList();
            Assert.Equal(rows.Skip(1).Select(r => rows[0].Zip(r, (h, v) => (h, v)).ToArray()), received);
        }
    }
}
