namespace CoreNXOpenTranslator.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using Xunit;

    /// <summary>The assembly sample (tests/parts/cart) and its copy without axle.prt, converted once each.</summary>
    public class CartConversions
    {
        /// <summary>
        /// Run in full during fixture construction. Each test that reads Full inspects this one
        /// working folder rather than converting again.
        /// </summary>
        public readonly Conversion Full = Conversion.Run("cart/cart.prt");

        /// <summary>
        /// Same sample, but the copied folder lacks axle.prt, so the import should report it
        /// missing.
        /// </summary>
        public readonly Conversion Missing = Conversion.Run("cart_missing/cart.prt");
    }

    /// <summary>Converting an assembly.</summary>
    public class AssemblyTests : IClassFixture<CartConversions>
    {
        /// <summary>
        /// The same folder Conversion.Run copies samples from, so expected values are read from the
        /// inputs, not from the working copies.
        /// </summary>
        static readonly string Parts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "parts");

        readonly CartConversions cart;

        public AssemblyTests(CartConversions cart) => this.cart = cart;

        /// <summary>
        /// Loads a sample from the source tree, never from a conversion's working folder.
        /// </summary>
        static XElement PartFile(string path) => XElement.Load(Path.Combine(Parts, path));

        static string Id(XElement element) => (string)element.Attribute("id");

        /// <summary>
        /// Keeps the entries' order, so Assert.Equal on the result also checks that Core received
        /// them in that order.
        /// </summary>
        static List<KeyValuePair<string, string>> Pairs(XElement value) =>
            value.Elements().Select(e => new KeyValuePair<string, string>((string)e.Element("Key"), (string)e.Element("Value"))).ToList();

        /// <summary>
        /// Title/value pairs in document order, for comparison with the Key/Value pairs built by
        /// Pairs.
        /// </summary>
        static List<KeyValuePair<string, string>> Attributes(XElement element) =>
            element.Elements("Attribute").Select(a => new KeyValuePair<string, string>((string)a.Attribute("title"), (string)a.Attribute("value"))).ToList();

        /// <summary>
        /// Single throws unless exactly one Color element carries that index.
        /// </summary>
        static string Rgb(XElement part, string index) =>
            (string)part.Elements("Color").Single(c => (string)c.Attribute("index") == index).Attribute("rgb");

        /// <summary>The ids of one entity type in the hide/show states Core received for a component's view.</summary>
        static List<uint> Shown(Conversion c, string componentId, string view, string type) =>
            c.Received().Where(r => r.operation == "AddArrayOfHideShowStatesForViews"
                    && r.arguments.Contains("componentId = " + componentId) && r.arguments.Contains("globalViewName = " + view))
                .SelectMany(r => r.data.Elements()).Where(i => (string)i.Element("visibleEntityType") == type)
                .SelectMany(i => i.Element("visibleEntityIds").Elements().Select(e => (uint)e)).OrderBy(i => i).ToList();

        /// <summary>The lines of the ReportImportErrors call Core's stand-in printed (none without a call).</summary>
        static string[] ImportErrors(Conversion c)
        {
            // Trimming '\r' lets the search work whether the log uses "\n" or "\r\n" line endings.
            var lines = c.Log.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            // FindIndex gives -1 when Core never received ReportImportErrors, which maps to an
            // empty array below.
            int at = lines.FindIndex(l => l.StartsWith("Core: ReportImportErrors: Error loading following components during import:"));
            // The reported components are the lines after the header, up to the first empty line.
            // For example, header, "axle.prt - File not found", "" yields a single entry.
            return at < 0 ? new string[0] : lines.Skip(at + 1).TakeWhile(l => l.Length > 0).ToArray();
        }

        /// <summary>
        /// Runs once keeping and once deleting components whose only use is the Empty reference
        /// set.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CopiesComponentFilesFromTheStoredPathElseTheSearchFoldersInOrder(bool deleteEmpty)
        {
            // The options file is written into the sample folder before Run copies that folder's
            // files. The search paths are absolute, so first/ and second/ are read in place, first
            // before second.
            string search = Path.Combine(Parts, "cart", "search");
            File.WriteAllText(Path.Combine(search, "load_options.def"),
                "LoadOptions_SearchPaths:    \"" + Path.Combine(search, "first") + "\" \"" + Path.Combine(search, "second") + "\"...\n");

            // Stopping before LoadNXFile means only the option update and the file copy run, so
            // the working folder shows just what was copied.
            var c = Conversion.Run("cart/search/cart.prt", "DeleteComponentsWithEmptyReferenceSets = " + deleteEmpty, stopBefore: "LoadNXFile");

            // Null means the file was not copied, so Assert.Equal(null, ...) checks for absence.
            string Copied(string name) => File.Exists(Path.Combine(c.WorkFolder, name)) ? File.ReadAllText(Path.Combine(c.WorkFolder, name)) : null;
            Assert.Equal(File.ReadAllText(Path.Combine(search, "cart.prt")), Copied("cart.prt"));
            // stored path before the search folders; kept, as one of its two occurrences is not Empty
            Assert.Equal(File.ReadAllText(Path.Combine(search, "wheel.prt")), Copied("wheel.prt"));
            // axle_jt.prt is not in first/, but axle.jt is: taken before second/axle_jt.prt
            Assert.Equal(File.ReadAllText(Path.Combine(search, "first", "axle.jt")), Copied("axle.jt"));
            // Once axle.jt is found in first/, the later second/axle_jt.prt is not copied as well.
            Assert.Null(Copied("axle_jt.prt"));
            // only in second/, and its only occurrence uses the Empty reference set
            Assert.Equal(deleteEmpty ? null : File.ReadAllText(Path.Combine(search, "second", "pin.prt")), Copied("pin.prt"));
        }

        [Theory]
        [InlineData("cart", new string[0])]
        [InlineData("cart_missing", new[] { "axle.prt - File not found" })]
        public void ReportsComponentsNotLoadedButThoseOfTheEmptyReferenceSetAndLoadsTheRest(string folder, string[] expected)
        {
            // Reuses the fixture runs instead of converting again.
            var c = folder == "cart" ? cart.Full : cart.Missing;

            Assert.Equal(expected, ImportErrors(c));
            uint wheelBody = uint.Parse(Id(PartFile(folder + "/wheel.prt").Element("Body")));
            // In both runs component 5's TOP view shows the wheel body, so a missing component
            // does not stop the others from loading.
            Assert.Equal(new[] { wheelBody }, Shown(c, "5", "TOP", "kBody"));
        }

        [Fact]
        public void ReportsAnAssemblyImportAndSetsTheRootIdOnThePart()
        {
            var source = PartFile("cart/cart.prt");
            var saved = XElement.Load(Path.Combine(cart.Full.WorkFolder, "cart.prt"));
            // Single fails if the ANARKID attribute is absent or appears twice.
            string Anarkid(XElement e) => (string)e.Elements("Attribute").Single(a => (string)a.Attribute("title") == "ANARKID").Attribute("value");

            // IsAssemblyImport must be called exactly once, with True.
            Assert.Equal(new[] { "value = True" }, cart.Full.Received().Single(r => r.operation == "IsAssemblyImport").arguments);
            Assert.Equal(Id(source), Anarkid(saved));
            // Components are compared in order: the i-th saved component carries the id of the
            // i-th source component.
            Assert.Equal(source.Elements("Component").Select(Id), saved.Elements("Component").Select(Anarkid));
        }

        [Fact]
        public void SendsTheAttributesOfComponentInstanceAndPartAndTheNonGeometricIds()
        {
            var source = PartFile("cart/cart.prt");
            // Exactly one AddComponentAttributes call is expected, its entries keyed by component
            // id.
            var sent = Conversion.Entries(cart.Full.Data("AddComponentAttributes").Single());

            // Components on the Empty reference set are not loaded, so they are not checked.
            foreach (var component in source.Elements("Component").Where(e => (string)e.Attribute("referenceSet") != "Empty"))
            {
                // Instance attributes come first, then those of the component's part file.
                var expected = Attributes(component).Concat(Attributes(PartFile("cart/" + (string)component.Attribute("file"))));
                Assert.Equal(expected, Pairs(sent[Id(component)]));
            }

            var grease = source.Elements("Component").Single(e => (string)e.Attribute("name") == "GREASE_1");
            var greaseSent = Pairs(sent[Id(grease)]);
            // This only matches when GREASE_1 has exactly two attributes of its own. The extra
            // non-geometric keys follow them.
            Assert.Equal(Attributes(grease), greaseSent.Take(2));
            Assert.Contains(new KeyValuePair<string, string>("IsNonGeometric", "true"), greaseSent);
            // The palette's space-separated rgb becomes a comma list in parentheses, e.g. "255 0
            // 0" becomes "(255,0,0)".
            Assert.Contains(new KeyValuePair<string, string>("Color", "(" + Rgb(source, (string)grease.Attribute("color")).Replace(' ', ',') + ")"), greaseSent);
            Assert.Contains(new KeyValuePair<string, string>("ParentBreadCrumb0", Id(source)), greaseSent);
            // GREASE_1 is the only component reported as non-geometric.
            Assert.Equal(new[] { Id(grease) }, cart.Full.Data("AddNonGeometricComponentIds").Single().Elements().Select(e => (string)e));
        }

        [Fact]
        public void SendsThePartListAsADataTableOfTheRootComponent()
        {
            var source = PartFile("cart/cart.prt");
            var rows = source.Element("Table").Descendants("Row").ToList();
            // Single requires exactly one row marked header="true". All other rows are body rows.
            var header = rows.Single(r => (bool?)r.Attribute("header") == true).Elements("Cell").Select(cell => (string)cell.Attribute("text"));
            var body = rows.Where(r => r.Attribute("header") == null).Select(r => r.Elements("Cell").Select(cell => (string)cell.Attribute("text")));

            var lists = Conversion.Entries(cart.Full.Data("AddPartLists").Single());
            var sentRows = lists[Id(source)].Descendants("DocumentElement").Single().Elements().ToList();
            // DataTable columns become XML element names, so characters such as spaces arrive
            // encoded (a space as "_x0020_"). DecodeName restores the header text.
            Assert.All(sentRows, r => Assert.Equal(header, r.Elements().Select(v => XmlConvert.DecodeName(v.Name.LocalName))));
            Assert.Equal(body, sentRows.Select(r => r.Elements().Select(v => (string)v)));
        }

        [Fact]
        public void GroupsTheTracelineCurveUnderTheViewsOfItsExplosion()
        {
            var source = PartFile("cart/cart.prt");
            var traceline = source.Element("Traceline");
            uint shape = (uint)traceline.Attribute("shape");

            foreach (var view in source.Elements("ModelingView"))
            {
                // The traceline belongs only to views using the same explosion as itself. Every
                // other view must show no curve.
                bool exploded = (string)view.Attribute("explosion") == (string)traceline.Attribute("explosion");
                Assert.Equal(exploded ? new[] { shape } : new uint[0], Shown(cart.Full, Id(source), (string)view.Attribute("name"), "kCurve"));
            }

            var curve = Conversion.Entries(cart.Full.Data("AddWireFrameGeometry").Single())[Id(source)].Elements().Single();
            Assert.Equal(shape, (uint)curve.Element("entityId"));
            // Unlike the component Color entry, the curve's Color keeps the palette's
            // space-separated form.
            Assert.Equal(Rgb(source, (string)traceline.Attribute("color")), (string)Conversion.Entries(curve.Element("displayProperties"))["Color"]);
        }

        [Fact]
        public void SendsTheBodiesOfTheComponentsVisibleInEachViewAndComponentViewsUnderGlobalNames()
        {
            var source = PartFile("cart/cart.prt");
            var loaded = source.Elements("Component").Where(e => (string)e.Attribute("referenceSet") != "Empty");

            foreach (var view in source.Elements("ModelingView"))
            {
                // A view without "erased" becomes [""], which matches no component id, so every
                // loaded component counts as visible.
                var erased = ((string)view.Attribute("erased") ?? "").Split(' ');
                var bodies = loaded.Where(c => !erased.Contains(Id(c)))
                    .Select(c => uint.Parse(Id(PartFile("cart/" + (string)c.Attribute("file")).Element("Body")))).OrderBy(i => i);
                Assert.Equal(bodies, Shown(cart.Full, Id(source), (string)view.Attribute("name"), "kBody"));
            }

            // both components' parts have a view TOP: the second one seen is renamed
            var global = Conversion.Entries(cart.Full.Data("AddComponentIdToViewNameToGlobalViewNameMap").Single());
            // Component 5 keeps "TOP", while the later component 6 gets "TOP1".
            Assert.Equal(new[] { new KeyValuePair<string, string>("TOP", "TOP") }, Pairs(global["5"]));
            Assert.Equal(new[] { new KeyValuePair<string, string>("TOP", "TOP1") }, Pairs(global["6"]));
        }

        [Fact]
        public void SendsThePmiOfAComponentWithItsCrumbPath()
        {
            var source = PartFile("cart/cart.prt");
            var wheel = source.Elements("Component").Single(e => (string)e.Attribute("file") == "wheel.prt");
            var pmi = PartFile("cart/wheel.prt").Element("Pmi");

            var associations = cart.Full.Data("AddPmiAssociations").Single().Elements();
            // The crumb path runs from the wheel component up to the root part's id.
            Assert.Contains(associations, a => (string)a.Element("pmiId") == (string)pmi.Attribute("displayInstances")
                && (string)a.Element("entityId") == (string)pmi.Attribute("associatedObjects")
                && a.Element("crumbPath").Element("path").Elements().Select(e => (string)e).SequenceEqual(new[] { Id(wheel), Id(source) }));
        }
    }
}
