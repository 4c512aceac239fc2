/*
 * Checks the JT stage of converting tests/parts/jt/plate.prt through Conversion.Run, which takes
 * the part, an options text, environment entries and a step hook called with each step name and
 * the working folder. The hooks set read-only attributes or plant files, steering the run to one
 * of three outcomes. In the first, the part is saved and the external translator runs; in the
 * second, the save fails and the internal translator runs; in the third, the internal translation
 * itself fails. Results are read back from the working folder's tessUG.config, plate.prt and
 * plate.jt, and from the run's log.
 */
namespace CoreNXOpenTranslator.Tests
{
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Xunit;

    /// <summary>
    /// The JT output of tests/parts/jt/plate.prt: tessUG.config, the saving of the parts, the
    /// external translator and the internal fallback. A part is made read-only in the working
    /// folder by a step hook, as the copy into the working folder clears that attribute.
    /// </summary>
    [Collection(nameof(ProcessEnvironment))]
    public class JtOutputTests
    {
        [Theory]
        [InlineData("NX_FULL_VERSION=V12.0.2.9", "", "nx_version = 12", "layers = ")]
        [InlineData("NX_FULL_VERSION=V1953.1700.0", "LayerCategoryFilter = sheets; Solids; NOSUCH", "nx_version = 1953.17", "layers = 3 7 1")]
        public void UpdateJtConfigFileWritesVersionAndLayersOfTheCategories(string environment, string options, string version, string layers)
        {
            var conversion = Conversion.Run("jt/plate.prt", options, new[] { environment }, "SaveAllParts");

            // Skip(1) passes over the first line, and the sequence comparison then needs exactly
            // two further lines, the version before the layers.
            Assert.Equal(new[] { version, layers }, File.ReadAllLines(Path.Combine(conversion.WorkFolder, "tessUG.config")).Skip(1));
        }

        [Fact]
        public void ReadOnlyPartIsSavedThroughReadOnlyFolderAndTranslatedExternally()
        {
            var conversion = Conversion.Run("jt/plate.prt", beforeStep: (step, work) =>
            {
                // The hook runs before the load, once the part is already in the working folder,
                // so the attributes set here are the ones the load and the save meet.
                if (step == "LoadNXFile")
                {
                    // A read-only copy left in the ReadOnly folder by an earlier save, which must not come back.
                    string earlier = Path.Combine(Directory.CreateDirectory(Path.Combine(work, "ReadOnly")).FullName, "plate.prt");
                    File.WriteAllText(earlier, "earlier");
                    File.SetAttributes(earlier, FileAttributes.ReadOnly);
                    File.SetAttributes(Path.Combine(work, "plate.prt"), FileAttributes.ReadOnly);
                }
            });

            string part = Path.Combine(conversion.WorkFolder, "plate.prt");
            // The part in the working folder ends writable, and plate.jt names this path, not a
            // copy under ReadOnly; the colon form "part:" is what the external translator writes,
            // as in the plain run below.
            Assert.False(File.GetAttributes(part).HasFlag(FileAttributes.ReadOnly));
            Assert.Equal("1", XDocument.Load(part).Root.Elements("Attribute").Single(a => (string)a.Attribute("title") == "ANARKID").Attribute("value").Value);
            Assert.Contains("success = T", conversion.Log);
            Assert.Contains("part: " + part, File.ReadAllLines(Path.Combine(conversion.WorkFolder, "plate.jt")));
        }

        [Fact]
        public void ReadOnlyPartWhoseCopyCannotBeWrittenIsKeptAndTranslatedInternally()
        {
            var conversion = Conversion.Run("jt/plate.prt", beforeStep: (step, work) =>
            {
                if (step == "LoadNXFile")
                {
                    // A folder where the copy would go, so the save into ReadOnly/ fails.
                    Directory.CreateDirectory(Path.Combine(work, "ReadOnly", "plate.prt"));
                    File.SetAttributes(Path.Combine(work, "plate.prt"), FileAttributes.ReadOnly);
                }
            });

            string part = Path.Combine(conversion.WorkFolder, "plate.prt");
            // The failed save is only logged: the run still succeeds, the part keeps its
            // PART_NUMBER of PL-200, and plate.jt has the "part =" form of the internal
            // translator.
            Assert.True(conversion.Succeeded, conversion.Log);
            Assert.Contains("Failure during read only part save", conversion.Log);
            Assert.Equal("PL-200", XDocument.Load(part).Root.Elements("Attribute").Single(a => (string)a.Attribute("title") == "PART_NUMBER").Attribute("value").Value);
            Assert.Contains("part = " + part, File.ReadAllLines(Path.Combine(conversion.WorkFolder, "plate.jt")));
        }

        [Fact]
        public void ExternalTranslatorWritesJtOfThePartWithTheConfig()
        {
            var conversion = Conversion.Run("jt/plate.prt");

            string[] jt = File.ReadAllLines(Path.Combine(conversion.WorkFolder, "plate.jt"));
            // Lines two and three of plate.jt name the part and the tessUG.config it was given,
            // both in the working folder; body lines are the ones indented by two spaces.
            Assert.Equal(new[] { "part: " + Path.Combine(conversion.WorkFolder, "plate.prt"), "config: " + Path.Combine(conversion.WorkFolder, "tessUG.config") }, jt.Skip(1).Take(2));
            Assert.Equal(new[] { "  Body id=10 name=PLATE", "  Body id=11 name=SKIN" }, jt.Where(l => l.StartsWith("  Body")));
            Assert.Contains("Translator Information: Success? True, exit code: 0", conversion.Log);
            // A save with no read-only part creates no ReadOnly folder.
            Assert.False(Directory.Exists(Path.Combine(conversion.WorkFolder, "ReadOnly")));
        }

        [Fact]
        public void UnsavedPartIsTranslatedInternallyWithTheImportOptions()
        {
            // Of the two pairs of mesh settings, MeshChordHeightInMm 0.25 and MeshAngleTolerance
            // 12 reach the lod line, not MeshChordHeight 0.7 or MeshFacetAngle 33; MergeBodies =
            // true turns on both mergeSheets and mergeSolids.
            var conversion = Conversion.Run("jt/plate.prt", "MergeBodies = true\nMeshChordHeightInMm = 0.25\nMeshAngleTolerance = 12\nMeshChordHeight = 0.7\nMeshFacetAngle = 33", beforeStep: (step, work) =>
            {
                if (step == "SaveAllParts")
                {
                    // Making the part read-only just before SaveAllParts leaves it unsaved, which
                    // sends the run to the internal translator; no "exit code" in the log shows
                    // the external one never ran.
                    File.SetAttributes(Path.Combine(work, "plate.prt"), FileAttributes.ReadOnly);
                }
            });

            string[] jt = File.ReadAllLines(Path.Combine(conversion.WorkFolder, "plate.jt"));
            Assert.True(conversion.Succeeded);
            Assert.Contains("Number of unsaved parts: 1", conversion.Log);
            Assert.DoesNotContain("exit code", conversion.Log);
            Assert.Contains("part = " + Path.Combine(conversion.WorkFolder, "plate.prt"), jt);
            Assert.Contains("configFile = " + Path.Combine(conversion.WorkFolder, "tessUG.config"), jt);
            Assert.Equal(new[] { "body = 10 PLATE", "body = 11 SKIN", "mergeSheets = True", "mergeSolids = True", "lod = tessOption Simplified chordal 0.25 angular 12" },
                jt.Where(l => l.StartsWith("body") || l.StartsWith("merge") || l.StartsWith("lod")));
        }

        [Fact]
        public void FailedInternalTranslationStopsTheConversion()
        {
            var conversion = Conversion.Run("jt/plate.prt", beforeStep: (step, work) =>
            {
                if (step == "SaveAllParts")
                {
                    File.SetAttributes(Path.Combine(work, "plate.prt"), FileAttributes.ReadOnly);
                    // A read-only plate.jt already in place makes the internal translation throw;
                    // the file keeps its "earlier" text and the run is reported as failed.
                    File.WriteAllText(Path.Combine(work, "plate.jt"), "earlier");
                    File.SetAttributes(Path.Combine(work, "plate.jt"), FileAttributes.ReadOnly);
                }
            });

            string jt = Path.Combine(conversion.WorkFolder, "plate.jt");
            Assert.False(conversion.Succeeded);
            Assert.Equal("earlier", File.ReadAllText(jt));
            Assert.Contains("NXOpen.NXException: The JT file " + jt + " is read-only", conversion.Log);
            Assert.DoesNotContain("exit code", conversion.Log);
        }
    }
}
