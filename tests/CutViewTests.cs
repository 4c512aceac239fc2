namespace CoreNXOpenTranslator.Tests
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;
    using Selmevex.Core.Component.Cad.Implementation.Formats;
    using Xunit;

    /// <summary>
    /// Cut views on parts/cutviews/sections.prt (inches): SECTION A (id 50) cuts BLOCK 10 into
    /// BLOCK_CUT_A 100, PIN 20 into PIN_CUT_A 110 and PEG 25 into PEG_CUT_A 130, whose feature
    /// SECTION_A(4) is suppressed; SECTION B (id 51) cuts BLOCK into BLOCK_CUT_B 120. Note 61 is on
    /// face 11 and PIN's face 21 in SECTION A, note 63 on face 12 in SECTION B and TOP, note 65 on
    /// face 11 in TOP.
    /// </summary>
    public class CutViewTests : IClassFixture<CutViewTests.Sections>
    {
        const double Inch = 0.0254;

        public class Sections
        {
            public readonly Conversion Run = Conversion.Run("cutviews/sections.prt");
        }

        readonly Conversion run;

        public CutViewTests(Sections sections) => run = sections.Run;

        static double[] Leaves(XElement element) => element.Descendants().Where(e => !e.HasElements).Select(e => System.Math.Round((double)e, 9)).ToArray();

        static double[] Rounded(params double[] values) => values.Select(v => System.Math.Round(v, 9)).ToArray();

        string[] Exported(uint viewId) => File.ReadAllLines(Path.Combine(run.WorkFolder, viewId + ".x_t"));

        static Dictionary<uint, uint[]> Associations(Conversion conversion) =>
            conversion.Data("AddPmiAssociations").Single().Elements("NXAssociatedEntityInfo")
                .GroupBy(e => (uint)e.Element("pmiId"), e => (uint)e.Element("entityId"))
                .ToDictionary(g => g.Key, g => g.OrderBy(id => id).ToArray());

        [Fact]
        public void EachCutViewExportsItsCutBodiesAndSendsItsCameraAndPmi()
        {
            Assert.True(run.Succeeded, run.Log);
            Assert.Equal(new[] { "BODY 120 BLOCK_CUT_B" }, Exported(51));
            var views = run.Data("AddCutViewInfo").Single().Elements().ToDictionary(e => (uint)e.Element("Key"), e => e.Element("Value"));
            Assert.Equal(new uint[] { 50, 51 }, views.Keys.OrderBy(k => k));

            // origin="20 10 5", rows X (1 0 0) and Y (0 0 1): the Z column is their cross product;
            // xyClip ymax 12.5.
            var a = views[50];
            Assert.Equal("SECTION A", (string)a.Element("viewName"));
            Assert.Equal(Rounded(20 * Inch, 10 * Inch, 5 * Inch), Leaves(a.Element("nxXcsViewOrigin")));
            Assert.Equal(Rounded(1, 0, 0, 0, 0, 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1), Leaves(a.Element("viewMatrix")));
            Assert.Equal(System.Math.Round(12.5 * Inch * 1.116, 9), System.Math.Round((double)a.Element("cameraHeightMultiplier"), 9));
            Assert.Equal(Rounded(61), Leaves(a.Element("referencedFeatureNames")));

            var b = views[51];
            Assert.Equal("SECTION B", (string)b.Element("viewName"));
            Assert.Equal(System.Math.Round(8 * Inch * 1.116, 9), System.Math.Round((double)b.Element("cameraHeightMultiplier"), 9));
            Assert.Equal(Rounded(63), Leaves(b.Element("referencedFeatureNames")));
        }

        [Fact]
        public void AssociationsGoToTheCutFacesAndTheMaterialSideDecidesTheUncutBody()
        {
            var associations = Associations(run);
            Assert.Contains(101u, associations[61]); // FACE 11 CUT 1
            Assert.Contains(102u, associations[61]); // FACE 11 CUT 2
            Assert.Equal(new uint[] { 122 }, associations[63]);
            Assert.Equal(new uint[] { 11 }, associations[65]);

            // SECTION A's master cut has its material outside the loop: PIN, whose cut failed
            // (suppressed), is shown once the subtraction of TOOL_A from it succeeds; PEG, wholly in
            // TOOL_A, is not; BLOCK gives way to its cut.
            var shown = run.Received().Single(c => c.operation == "AddArrayOfHideShowStatesForViews" && c.arguments.Contains("globalViewName = SECTION A"))
                .data.Elements("NXViewHideShowInfo").Select(e => (uint)e.Element("entityId")).ToList();
            Assert.Contains(20u, shown);
            Assert.DoesNotContain(25u, shown);
            Assert.Contains(100u, shown);
            Assert.DoesNotContain(10u, shown);
        }

        [Fact]
        public void SuppressedCutBodyIsNeitherExportedNorInTheFaceMap()
        {
            Assert.Equal(new[] { "BODY 100 BLOCK_CUT_A" }, Exported(50));
            Assert.Equal(new uint[] { 101, 102 }, Associations(run)[61]);
        }

        [Fact]
        public void WithImportCutViewsOffNothingOfCutViewsHappens()
        {
            var off = Conversion.Run("cutviews/sections.prt", "ImportCutViews = false");
            Assert.True(off.Succeeded, off.Log);
            Assert.Empty(Directory.GetFiles(off.WorkFolder, "*.x_t"));
            Assert.Empty(off.Data("AddCutViewInfo"));
            Assert.Equal(new uint[] { 11, 21 }, Associations(off)[61]);
            Assert.DoesNotContain(off.Received(), c => c.arguments.Any(a => a.StartsWith("globalViewName = SECTION")));
        }

        [Theory]
        [InlineData("FACE 12 CUT 1 {(10,5,10) SECTION_A(3)}", true, 12u)]
        [InlineData("FACE 7 {(20,10,10) EXTRUDE(1)}", true, 7u)]
        [InlineData("SECTION 1 {(20,10,5) SECTION_A(3)}", false, 0u)]
        [InlineData("EDGE * 11 * 13 {(0,0,10)(0,20,10) EXTRUDE(1)}", false, 0u)]
        [InlineData("FACE 4294967296 CUT 1 {(0,0,0) SECTION_A(3)}", false, 0u)]
        public void JournalIdentifierGivesTheFaceId(string journal, bool found, uint faceId)
        {
            // The expression PopulateCutBodyFaceIdsMap hands to GetJournalFaceId.
            var arguments = new object[] { new Regex(@"FACE (?<id>\d+) *"), journal, null };
            var result = typeof(Program).GetMethod("GetJournalFaceId", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
            Assert.Equal(found, result);
            Assert.Equal(faceId, arguments[2]);
        }
    }
}
