/*
 * Converts bracket.prt once through a class fixture and compares what the run sent against values
 * taken straight from the part file, which is itself XML. The sent data is read as operations with
 * their argument lines and XML data. Helpers turn that XML into dictionaries and strings such as
 * "22 kCurve 22 23 @1", so whole groups compare in one assertion. Rules opens parts with NXOpen in
 * a separate AppDomain and calls the program's private static methods by reflection, caching its
 * results in a Lazy so the parts are opened only once. SinglePartBottleneckTests repeats the run
 * with an environment switch and checks how the hide/show calls are split.
 */
namespace CoreNXOpenTranslator.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using NXOpen;
    using NXOpen.UF;
    using NXOpen.Utilities;
    using Selmevex.Core.Component.Cad.Implementation.Formats;
    using Selmevex.Core.Framework.Formats;
    using Xunit;

    /// <summary>
    /// What reaches Core when a single part is converted (tests/parts/single/bracket.prt,
    /// the sample with a colour palette, a Parasolid id, PMI attributes, a drafting note and a named
    /// datum coordinate system added), and the rules the jobs rest on.
    /// </summary>
    public class SinglePartTests : IClassFixture<SinglePartTests.Bracket>
    {
        /// <summary>The sample converted once for the tests of the jobs.</summary>
        public class Bracket
        {
            /// <summary>
            /// The field initializer runs the conversion when xUnit builds the fixture, so one run
            /// serves every test of the class and a failure in it fails them all.
            /// </summary>
            public readonly Conversion Run = Conversion.Run("single/bracket.prt");
        }

        readonly Conversion run;

        /// <summary>
        /// Every test instance gets the same shared run, so tests only read it.
        /// </summary>
        public SinglePartTests(Bracket bracket) => run = bracket.Run;

        /// <summary>
        /// The sample is read as XML from the test output folder, so expected values follow the
        /// part's own contents.
        /// </summary>
        static readonly XElement part = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "parts", "single", "bracket.prt"));

        /// <summary>The object of the part file with that id.</summary>
        static XElement Object(XElement inPart, int id) => inPart.Descendants().Single(e => (int?)e.Attribute("id") == id);

        /// <summary>
        /// Each child's Key and Value become one entry; ToDictionary throws on a repeated key, so a
        /// map sent with a duplicate key fails the test that reads it.
        /// </summary>
        static Dictionary<string, string> Pairs(XElement map) => map.Elements().ToDictionary(e => (string)e.Element("Key"), e => (string)e.Element("Value"));

        /// <summary>
        /// Joins the child values with spaces, so a list holding 22 and 23 gives "22 23".
        /// </summary>
        static string Ids(XElement list) => string.Join(" ", list.Elements().Select(e => e.Value));

        /// <summary>
        /// Parses with the invariant culture so "." is the decimal mark on any machine; values must
        /// be separated by single spaces, as an empty piece would not parse.
        /// </summary>
        static double[] Doubles(string text) => text.Split(' ').Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>A hide/show entry as "group kind ids @crumb path".</summary>
        internal static string HideShow(XElement info) =>
            $"{info.Element("visibleGroupId").Value} {info.Element("visibleEntityType").Value} {Ids(info.Element("visibleEntityIds"))} @{Ids(info.Element("crumbPath").Element("path"))}";

        /// <summary>
        /// The groups expected in the FRONT view, for example group 22 of kind kCurve showing ids
        /// 22 and 23 under crumb path 1.
        /// </summary>
        static readonly string[] frontGroups = { "10 kBody 10 @1", "20 kPoint 20 @1", "22 kCurve 22 23 @1", "23 kCurve 23 @1" };

        /// <summary>
        /// TOP shows the FRONT groups plus point 21, plane 63 and axis 64, seven entries in all;
        /// internal so the bottleneck tests can compare against it.
        /// </summary>
        internal static readonly string[] TopGroups = frontGroups.Concat(new[] { "21 kPoint 21 @1", "63 kPlane 63 @1", "64 kAxis 64 @1" }).ToArray();

        [Fact]
        public void SinglePartIsReportedAndCarriesItsIdAsAnarkid()
        {
            // The first call of the run must be IsAssemblyImport with one argument line, value =
            // False, for this single part.
            var first = run.Received().First();
            Assert.Equal(("IsAssemblyImport", "value = False"), (first.operation, first.arguments.Single()));
            var saved = XElement.Load(Path.Combine(run.WorkFolder, "bracket.prt"));
            // The ANARKID attribute written into the saved copy is the id attribute of the source
            // part's root.
            Assert.Equal((string)part.Attribute("id"), saved.Elements("Attribute").Single(a => (string)a.Attribute("title") == "ANARKID").Attribute("value").Value);
        }

        [Fact]
        public void HideShowStatesGoOutPerViewWithOneEntryPerGroupAndKind()
        {
            // Each view's call is keyed by its global view name: Substring(17) drops the 17
            // characters of "globalViewName = ". ToDictionary also fails if a view is sent twice,
            // and the entries are sorted so their order does not matter.
            var calls = run.Received().Where(c => c.operation == "AddArrayOfHideShowStatesForViews")
                .ToDictionary(c => c.arguments.Single(a => a.StartsWith("globalViewName")).Substring(17), c => c.data.Elements().Select(HideShow).OrderBy(s => s));
            Assert.Equal(new[] { "FRONT", "TOP", "UnNamed" }, calls.Keys.OrderBy(k => k));
            Assert.Equal(frontGroups.OrderBy(s => s), calls["FRONT"]);
            Assert.Equal(TopGroups.OrderBy(s => s), calls["TOP"]);
            // The unnamed view shows only the body group.
            Assert.Equal(new[] { "10 kBody 10 @1" }, calls["UnNamed"]);

            // The unnamed view 32 is renamed to its global name in the part.
            var map = Pairs(Conversion.Entries(run.Data("AddComponentIdToViewNameToGlobalViewNameMap").Single())["1"]);
            Assert.Equal(new Dictionary<string, string> { ["FRONT"] = "FRONT", ["TOP"] = "TOP", ["UnNamed"] = "UnNamed" }, map);
            Assert.Null(Object(part, 32).Attribute("name"));
            Assert.Equal("UnNamed", (string)Object(XElement.Load(Path.Combine(run.WorkFolder, "bracket.prt")), 32).Attribute("name"));
        }

        [Fact]
        public void PmiAttributesOfEachKindReachCore()
        {
            // Entries are keyed by display instance id, each turned into a table from attribute
            // name to value.
            var pmis = Conversion.Entries(run.Data("AddPmiAttributes").Single()).ToDictionary(e => e.Key, e => Pairs(e.Value));
            // All keys have two digits, so the string order here equals the numeric order.
            Assert.Equal(new[] { "41", "43", "45", "47", "49", "51", "53", "55", "56" }, pmis.Keys.OrderBy(k => k));
            Assert.Equal(("PmiNote", "1", "QA-7"), (pmis["41"]["pmiType"], pmis["41"]["index"], pmis["41"]["INSPECTOR"]));
            var tolerance = Object(part, 43).Element("Tolerance");
            // The tolerance limits go out as the text of the part's upperToleranceMm and
            // lowerToleranceMm attributes, unscaled, unlike the wireframe coordinates, which are
            // multiplied by 0.001.
            Assert.Equal(("40", "BilateralTwoLines", (string)tolerance.Attribute("upperToleranceMm"), (string)tolerance.Attribute("lowerToleranceMm")),
                (pmis["43"]["mainText"], pmis["43"]["toleranceType"], pmis["43"]["upperTolerance"], pmis["43"]["lowerTolerance"]));
            var frame = pmis["45"];
            // Frame attributes carry an f0_ prefix; here the frame is a diameter position
            // tolerance of 0.05 with datums A and B.
            Assert.Equal(("Position", "0.05", "Diameter", "A", "B", "MaximumMaterialCondition"), (frame["geometricCharacteristic"], frame["f0_tolerance"],
                frame["f0_toleranceZoneShape"], frame["f0_primaryDatumLabel"], frame["f0_secondaryDatumLabel"], frame["f0_secondaryMaterialConditionModifier"]));
            Assert.Equal(("SurfaceFinish", "Ra 1.6", "MaterialRemovalRequired", "Iso"), (pmis["47"]["pmiType"], pmis["47"]["a1"], pmis["47"]["finish"], pmis["47"]["standard"]));
            // Text-bearing PMIs must send exactly the text of the part's Text or Nomenclature
            // element.
            Assert.Equal(("GeneralNote", Object(part, 49).Element("Text").Value, "GN-1"), (pmis["49"]["pmiType"], pmis["49"]["text"], pmis["49"]["identifier"]));
            Assert.Equal(("MaterialSpecification", Object(part, 51).Element("Nomenclature").Value, "Aluminium"), (pmis["51"]["pmiType"], pmis["51"]["nomenclature"], pmis["51"]["materialType"]));
            Assert.Equal(("BaseDatum", "B"), (pmis["55"]["pmiType"], pmis["55"]["label"]));
            // Keys are case-sensitive: the note 56 sends Index with a capital I, while 41 sends
            // index.
            Assert.Equal(("Note", "2"), (pmis["56"]["pmiType"], pmis["56"]["Index"]));
        }

        /// <summary>A key written twice keeps its first value (the handler's text, the tolerance's lower value).</summary>
        [Fact]
        public void FirstValueWinsInThePmiAttributeTable()
        {
            var pmis = Conversion.Entries(run.Data("AddPmiAttributes").Single());
            Assert.Equal(Object(part, 41).Element("Text").Value, Pairs(pmis["41"])["text"]);
            Assert.Equal("0", Pairs(pmis["47"])["lowerTolerance"]);
        }

        /// <summary>
        /// Each object a PMI is associated with reaches Core with its kind, its id (a face's
        /// Parasolid id), its body and the part's crumb path; the material note has no PMI id.
        /// </summary>
        [Fact]
        public void PmiAssociationsReachCoreWithKindsAndCrumbPaths()
        {
            // Each association becomes "pmiId kind entityId ownerBodyId @crumb path".
            var received = run.Data("AddPmiAssociations").Single().Elements()
                .Select(a => $"{a.Element("pmiId").Value} {a.Element("nxEntityType").Value} {a.Element("entityId").Value} {a.Element("ownerBodyId").Value} @{Ids(a.Element("crumbPath").Element("path"))}").ToList();
            // The expected set crosses every display instance of each Pmi with every associated
            // object. The kind is k plus the element name, the id is psId when present and id
            // otherwise, and the owner is the parent Body's id or 0. So a face with psId 101 in
            // body 10, on display instance 41, gives "41 kFace 101 10 @1".
            var expected = part.Elements("Pmi").SelectMany(pmi => pmi.Attribute("displayInstances").Value.Split(' ').SelectMany(annotation =>
                pmi.Attribute("associatedObjects").Value.Split(' ').Select(id => Object(part, int.Parse(id))).Select(o =>
                    $"{annotation} k{o.Name.LocalName} {(string)o.Attribute("psId") ?? (string)o.Attribute("id")} {(o.Parent.Name == "Body" ? (string)o.Parent.Attribute("id") : "0")} @1"))).ToList();
            // Checks the derivation itself, so an empty or wrongly built expectation cannot pass
            // the subset check.
            Assert.Contains("41 kFace 101 10 @1", expected);
            // xUnit's Subset takes the superset first: every expected association must be among
            // those received, while extra or repeated received entries still pass.
            Assert.Subset(new HashSet<string>(received), new HashSet<string>(expected));

            // Missing PMI ids of component 1, each as "annotationEntityId pmiIndex".
            var missing = Conversion.Entries(run.Data("AddMissingPmiIds").Single())["1"].Elements().Select(i => i.Element("annotationEntityId").Value + " " + i.Element("pmiIndex").Value);
            // Only display instance 51, the material specification, is listed, with the index
            // attribute of its Pmi.
            Assert.Equal(new[] { "51 " + (string)part.Elements("Pmi").Single(p => (string)p.Attribute("displayInstances") == "51").Attribute("index") }, missing);
        }

        [Fact]
        public void ChangedNamesReachCore()
        {
            // Custom names keyed by entity id, each as "name kind".
            var custom = Conversion.Entries(run.Data("AddCustomNames").Single()).ToDictionary(e => e.Key, e => e.Value.Element("nxCustomName").Value + " " + e.Value.Element("nxEntityType").Value);
            // Reads a feature's timestamp from the source part, which the generated datum names
            // embed.
            string Timestamp(int feature) => (string)Object(part, feature).Attribute("timestamp");
            // The csys 60 is named from its own timestamp, while the plane 63 takes that of
            // feature 61; the point 20 and the axis 64 keep their user names.
            Assert.Equal(new Dictionary<string, string>
            {
                ["20"] = "HOLE_CENTER kPoint",
                ["60"] = $"Csys({Timestamp(60)}) kCsys",
                ["63"] = $"Plane({Timestamp(61)}) kPlane",
                ["64"] = "PIVOT kAxis"
            }, custom);

            // A datum, a tolerance display instance, a drafting note, an unnamed PMI display instance
            // and a datum coordinate system named by its user.
            var original = Pairs(run.Data("AddEntityIdToOriginalName").Single());
            Assert.Equal(("PIVOT", "LENGTH", "FRONT_NOTE", "NOTE1", "ORIGIN"), (original["64"], original["43"], original["56"], original["41"], original["60"]));
            var saved = XElement.Load(Path.Combine(run.WorkFolder, "bracket.prt"));
            // In the saved copy the names become ANARKID- plus the entity id, with an "Axis " or
            // "Csys " prefix for the datum axis and coordinate system and none for the PMI 43 and
            // the note 56.
            Assert.Equal(("Axis ANARKID-64", "ANARKID-43", "ANARKID-56", "Csys ANARKID-60"), ((string)Object(saved, 64).Attribute("name"), (string)Object(saved, 43).Attribute("name"),
                (string)Object(saved, 56).Attribute("name"), (string)Object(saved, 60).Attribute("name")));
        }

        /// <summary>Points, the line and the arc, in metres from the part's millimetres, with their palette colour, font and width.</summary>
        [Fact]
        public void WireFrameGeometryIsScaledByThePartsUnits()
        {
            // The 0.001 scale below holds only because the sample is in millimetres.
            Assert.Equal("Millimeters", (string)part.Attribute("units"));
            // Geometry entries of component 1 keyed by entity id; a repeated id would throw.
            var geometry = Conversion.Entries(run.Data("AddWireFrameGeometry").Single())["1"].Elements().ToDictionary(g => int.Parse(g.Element("entityId").Value));
            Assert.Equal(new[] { 20, 21, 22, 23 }, geometry.Keys.OrderBy(k => k));
            // The source attributes holding each entity's coordinates: one for a point, start and
            // end for the line, and points for the arc.
            var expected = new Dictionary<int, string> { [20] = "coordinates", [21] = "coordinates", [22] = "start end", [23] = "points" };
            foreach (var pair in expected)
            {
                var source = Object(part, pair.Key);
                // The named attributes are concatenated in order and scaled, so a coordinate of 25
                // mm is expected as 0.025.
                var coordinates = pair.Value.Split(' ').SelectMany(name => Doubles(source.Attribute(name).Value)).Select(v => v * 0.001).ToArray();
                // Both sides are rounded to nine places so floating-point noise from the scaling
                // does not fail the match.
                Assert.Equal(coordinates.Select(v => Math.Round(v, 9)), geometry[pair.Key].Element("coordinates").Elements().Select(e => Math.Round(double.Parse(e.Value, CultureInfo.InvariantCulture), 9)));
            }

            // The arc 23 is sent in group 22, the line's group, as in the FRONT entry "22 kCurve
            // 22 23".
            Assert.Equal(new[] { "20", "21", "22", "22" }, new[] { 20, 21, 22, 23 }.Select(id => geometry[id].Element("groupId").Value));
            // The colour expected is the rgb text of the palette entry whose index equals the
            // point's color attribute.
            var red = part.Elements("Color").Single(c => (string)c.Attribute("index") == (string)Object(part, 20).Attribute("color"));
            Assert.Equal(red.Attribute("rgb").Value, Pairs(geometry[20].Element("displayProperties"))["Color"]);
            var line = Pairs(geometry[22].Element("displayProperties"));
            Assert.Equal(("Dashed", "Thin"), (line["LineFont"], line["LineWidth"]));
        }

        /// <summary>A spline that NX can't facet at any tolerance is given up; the other curve still goes out.</summary>
        [Fact]
        public async Task CurveThatCannotBeFacetedIsGivenUp()
        {
            // The conversion runs on the thread pool so the test can stop waiting after two
            // minutes.
            var conversion = Task.Run(() => Conversion.Run("curves/wire.prt"));
            // WhenAny returns the delay task if the conversion has not ended by then, and
            // Assert.Same fails; the conversion itself keeps running.
            Assert.Same(conversion, await Task.WhenAny(conversion, Task.Delay(TimeSpan.FromMinutes(2))));
            var wire = await conversion;
            Assert.True(wire.Succeeded, wire.Log);
            var geometry = Conversion.Entries(wire.Data("AddWireFrameGeometry").Single())["1"].Elements();
            // Only entity 20 goes out; the spline is dropped after the log entry checked below.
            Assert.Equal(new[] { "20" }, geometry.Select(g => g.Element("entityId").Value));
            Assert.Contains("No tessellation data for curve", wire.Log);
        }

        [Fact]
        public void ViewXYClipsAreScaledHalfWidthAndHeight()
        {
            var clips = Conversion.Entries(run.Data("AddViewXYClips").Single());
            var views = part.Elements("ModelingView").ToList();
            // The keys must match the part's ModelingView ids in the same order.
            Assert.Equal(views.Select(v => (string)v.Attribute("id")), clips.Keys);
            foreach (var view in views)
            {
                var clip = Doubles(view.Attribute("xyClip").Value);
                var sent = clips[(string)view.Attribute("id")];
                // A view without a name is sent with an empty viewName.
                Assert.Equal((string)view.Attribute("name") ?? "", sent.Element("viewName").Value);
                // The second and fourth xyClip values, scaled to metres, are compared to 12
                // decimal places as xClip and yClip.
                Assert.Equal(clip[1] * 0.001, double.Parse(sent.Element("xClip").Value, CultureInfo.InvariantCulture), 12);
                Assert.Equal(clip[3] * 0.001, double.Parse(sent.Element("yClip").Value, CultureInfo.InvariantCulture), 12);
            }
        }

        [Fact]
        public void PartWithoutModelingViewsFailsAndSendsNothingMore()
        {
            var plate = Conversion.Run("single/noviews/plate.prt");
            // Without a modelling view the run fails after the first call, and no other operation
            // is sent.
            Assert.False(plate.Succeeded);
            Assert.Contains("Translator Error: failed to process NX Part [Part plate]", plate.Log);
            Assert.Equal(new[] { "IsAssemblyImport" }, plate.Received().Select(c => c.operation));
        }

        /// <summary>
        /// An occurrence has its prototype's id, while a component keeps its own (7 for LEAF_1, not
        /// the id 1 of its part); an inch part scales by 0.0254.
        /// </summary>
        [Fact]
        public void OccurrencesShareTheirPrototypesIdsButComponentsKeepTheirOwn()
        {
            // Reading Value runs Rules once for all the tests that use it.
            var results = Rules.Results.Value;
            Assert.Equal(("True", "10", "10"), (results["body occurrence"], results["body occurrence id"], results["body prototype id"]));
            // The sub component gives 5, its own id.
            Assert.Equal(("True", "7", "5"), (results["leaf occurrence"], results["leaf occurrence id"], results["sub id"]));
            Assert.Equal("0.0254", results["inch scale"]);
        }

        /// <summary>The kind GetNXEntityType gives each object is the one the other files name in other spellings.</summary>
        [Theory]
        [InlineData(11, NXEntityType.FACE)]
        [InlineData(14, NXEntityType.Edge)]
        [InlineData(10, NXEntityType.body)]
        [InlineData(20, NXEntityType.POINT)]
        [InlineData(22, NXEntityType.CURVE)]
        [InlineData(23, NXEntityType.CurveOrEdge)]
        [InlineData(64, NXEntityType.DatumAxis)]
        [InlineData(63, NXEntityType.DatumPlane)]
        [InlineData(60, NXEntityType.DatumCSys)]
        [InlineData(41, NXEntityType.directionalPMI)]
        [InlineData(43, NXEntityType.Note)]
        [InlineData(8, NXEntityType.MODEL)]
        [InlineData(70, NXEntityType.unknownType)]
        public void EntityKindsMatchUnderEverySpelling(int id, NXEntityType kind)
        {
            // ToString("D") gives the enum's number, so names that share a value in NXEntityType
            // count as the same kind.
            Assert.Equal(kind.ToString("D"), Rules.Results.Value["kind " + id]);
        }

        /// <summary>Composite names in the forms GetNXEntityIdFromCompositeAnnotationName documents, and a table section's name.</summary>
        static readonly Dictionary<string, string> compositeNames = new Dictionary<string, string>
        {
            ["Model.SchWorksMdlTmpBUILDSPEC.CompositePMIGroup: 238295 __*--*__ 41 __*--*__ 0 __*--*__ ANNSET-1 dup1 dup1"] = "238295",
            ["Drawing view1 2DV1 DRAWING5_VIEW1 __*--*__ face238295 __*--*__ 41 __*--*__ 0 __*--*__ ANNSET-1"] = "238295",
            ["CompositePMIGroup: 178123 __*--*__ 41 __*--*__ 0 __*--*__ ANNSET-1"] = "178123",
            ["Table 93_1"] = "93"
        };

        [Fact]
        public void CompositeNamesGiveTheirEntityIds()
        {
            // The whole table is compared at once, so each name must give exactly its expected id.
            Assert.Equal(compositeNames, compositeNames.ToDictionary(n => n.Key, n => Rules.Results.Value["composite " + n.Key]));
        }

        /// <summary>Applies the program's own rules, by reflection, to parts opened in a fresh AppDomain.</summary>
        public class Rules : MarshalByRefObject
        {
            /// <summary>
            /// The first read creates an AppDomain rooted at the test folder and runs Apply inside
            /// it. The static state that Apply sets on Program stays in that domain and is dropped
            /// when the domain is unloaded in finally, even if Apply throws.
            /// </summary>
            public static readonly Lazy<Dictionary<string, string>> Results = new Lazy<Dictionary<string, string>>(() =>
            {
                var domain = AppDomain.CreateDomain("rules", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
                try
                {
                    // Rules derives from MarshalByRefObject, so this returns a proxy and Apply
                    // runs inside the new domain.
                    var rules = (Rules)domain.CreateInstanceAndUnwrap(typeof(Rules).Assembly.FullName, typeof(Rules).FullName);
                    return rules.Apply(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "parts", "single"));
                }
                finally
                {
                    AppDomain.Unload(domain);
                }
            });

            /// <summary>
            /// Looks up a private static method of Program by name and invokes it with no instance;
            /// an exception inside it arrives wrapped in a TargetInvocationException.
            /// </summary>
            static object Call(string method, params object[] arguments) =>
                typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);

            public Dictionary<string, string> Apply(string folder)
            {
                var results = new Dictionary<string, string>();
                var session = Session.GetSession();
                // Program's private ufSession field is set before any of its methods is called
                // here.
                typeof(Program).GetField("ufSession", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, UFSession.GetUFSession());
                // top.prt has one child component, sub, which has one child, leaf.
                var top = session.Parts.Open(Path.Combine(folder, "nested", "top.prt"), out _);
                var sub = top.ComponentAssembly.RootComponent.GetChildren().Single();
                var leaf = sub.GetChildren().Single();
                Tag tag = Tag.Null;
                // Starting from Tag.Null, CycleObjsInComp gives the first object of the sub
                // component, expected to be a body; the cast below throws if it is not an
                // NXObject.
                UFSession.GetUFSession().Assem.CycleObjsInComp(sub.Tag, ref tag);
                var body = (NXObject)NXObjectManager.Get(tag);
                results["body occurrence"] = body.IsOccurrence.ToString();
                results["body occurrence id"] = Call("GetEntityId", body).ToString();
                results["body prototype id"] = Call("GetEntityId", (NXObject)body.Prototype).ToString();
                results["leaf occurrence"] = leaf.IsOccurrence.ToString();
                results["leaf occurrence id"] = Call("GetEntityId", leaf).ToString();
                results["sub id"] = Call("GetEntityId", sub).ToString();
                // The scale of top.prt, printed with the invariant culture so the expected text is
                // 0.0254.
                results["inch scale"] = ((double)Call("GetScaleFactor", top)).ToString(CultureInfo.InvariantCulture);
                // The logger gets NullLogger, which discards entries, before the composite names
                // are parsed.
                Program.logger = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
                foreach (string name in compositeNames.Keys)
                {
                    results["composite " + name] = Call("GetNXEntityIdFromCompositeAnnotationName", name).ToString();
                }

                var bracket = session.Parts.Open(Path.Combine(folder, "bracket.prt"), out _);
                // Walks the tags from 1 upward and stops at the first tag that gives no object, so
                // a gap in the tags ends the walk.
                for (uint t = 1; NXObjectManager.Get((Tag)t) is TaggedObject o; t++)
                {
                    // Only objects owned by bracket.prt count; the parts themselves and everything
                    // of top.prt, still open in the session, are skipped. Objects with the same
                    // entity id overwrite one another's entry.
                    if (o is NXObject nxObject && !(o is BasePart) && nxObject.OwningPart == bracket)
                    {
                        results["kind " + Call("GetEntityId", nxObject)] = ((NXEntityType)Call("GetNXEntityType", nxObject)).ToString("D");
                    }
                }

                return results;
            }
        }
    }

    /// <summary>The switch is an environment variable: the test clears it again.</summary>
    [Collection(nameof(ProcessEnvironment))]
    public class SinglePartBottleneckTests
    {
        /// <summary>Only the exact value "true" sends each entry in a call of its own.</summary>
        [Theory]
        [InlineData("true", "AddHideShowStatesForViews", 12)]
        [InlineData("True", "AddArrayOfHideShowStatesForViews", 3)]
        public void BottleneckSwitchSendsOneCallPerEntry(string value, string operation, int calls)
        {
            Conversion conversion;
            try
            {
                // The run stops before UpdateJtConfigFile, after the hide/show calls have gone
                // out.
                conversion = Conversion.Run("single/bracket.prt", environment: new[] { "SELMEVEX_REMOVEEXTREMEFILEBOTTLENECK=" + value }, stopBefore: "UpdateJtConfigFile");
            }
            finally
            {
                // Cleared in finally, so the switch cannot leak into later runs even if
                // Conversion.Run throws.
                Environment.SetEnvironmentVariable("SELMEVEX_REMOVEEXTREMEFILEBOTTLENECK", null);
            }

            // Both operation names contain HideShowStatesForViews, so this picks up either form.
            var received = conversion.Received().Where(c => c.operation.Contains("HideShowStatesForViews")).ToList();
            Assert.All(received, c => Assert.Equal(operation, c.operation));
            // With "true" each entry goes alone: 4 FRONT, 7 TOP and 1 UnNamed entry make 12 calls.
            // With "True" one array call goes per view, 3 in all.
            Assert.Equal(calls, received.Count);
            // A single call carries one NXViewHideShowInfo element and an array call a list of
            // them; both are flattened before comparing with TopGroups.
            var top = received.Where(c => c.arguments.Contains("globalViewName = TOP")).SelectMany(c => c.data.Name == "NXViewHideShowInfo" ? new[] { c.data } : c.data.Elements());
            Assert.Equal(SinglePartTests.TopGroups.OrderBy(s => s), top.Select(SinglePartTests.HideShow).OrderBy(s => s));
        }
    }
}
