/*
 * Starts the translator as a separate mono process, either through Core.exe from the test folder
 * or directly. It checks the combined standard output and error, the exit code and the files
 * written under the work folder. Each run gets its own folder under work/, and Start clears
 * inherited UGII variables so only the ones a test gives reach the process. Smaller rules are
 * tested by invoking private static members of Program by reflection, in a fresh AppDomain where
 * the result depends on static state.
 */
namespace CoreNXOpenTranslator.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Text;
    using System.Xml.Linq;
    using Selmevex.Core.Component.Cad.Implementation.Formats;
    using Selmevex.Core.Framework.Formats;
    using Xunit;
    using CoreService = Selmevex.Core.Stub.CoreService;

    /// <summary>
    /// The translator process as Core starts it: Core's stand-in (Core.exe beside the tests) runs
    /// CoreNXOpenTranslator.exe on a part and prints each call and log entry it gets.
    /// </summary>
    public class TranslatorProcessTests : IClassFixture<TranslatorProcessTests.PlainRun>
    {
        internal static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        internal static readonly string Bracket = Path.Combine(Root, "parts", "single", "bracket.prt");
        /// <summary>
        /// The translator's assembly version, which the -version argument must match.
        /// </summary>
        static readonly string TranslatorVersion = typeof(Program).Assembly.GetName().Version.ToString();
        const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
        readonly PlainRun plain;

        public TranslatorProcessTests(PlainRun plain) => this.plain = plain;

        /// <summary>README's start on the single part, shared by the tests that read it.</summary>
        public class PlainRun
        {
            /// <summary>
            /// Core is run once on the bracket with no extra arguments; the tests that only read
            /// its output share it.
            /// </summary>
            public readonly (int code, string output, string work) Run = RunCore(Bracket);
        }

        [Theory]
        [InlineData("9.9.9.9")]
        [InlineData("")]
        public void OtherOrMissingVersionIsLoggedAndStopsTheRun(string version)
        {
            // With a mismatching or empty version, the run logs both versions and stops before
            // asking for import preferences, yet Core still exits with 0.
            var (code, output, work) = RunCore(Bracket, new[] { "-version", version });

            Assert.Contains("Translator Error: Selmevex Core and NX Advanced MBD Adapter versions are different. Selmevex Core version : "
                + version + " NX MBD Advanced Adapter version : " + TranslatorVersion + ".", output);
            Assert.DoesNotContain("GetImportPreferences", output);
            Assert.False(File.Exists(Path.Combine(work, "out", "load_options.def")));
            Assert.Equal(0, code);
        }

        [Fact]
        public void FailedImportPreferencesAreLoggedAndStopTheRun()
        {
            string missing = Path.Combine(Root, "work", "no_such_folder", "options.txt");
            // The options file lies in a folder that does not exist, so reading the import
            // preferences fails.
            var (code, output, work) = RunCore(Bracket, new[] { "-options", missing });

            // Dots in the path are escaped so they match only themselves in the pattern; the two
            // spaces after Caught are part of the expected text.
            Assert.Matches("Translator Error: Caught  exception: The import preferences cannot be read: .*" + missing.Replace(".", "\\."), output);
            Assert.DoesNotContain("Updated AssemblyLoadOptionsFile", output);
            Assert.False(File.Exists(Path.Combine(work, "out", "load_options.def")));
            Assert.Equal(0, code);
        }

        [Fact]
        public void LoadOptionsOfThePartFolderGetTheImportOptionsAndTheCopySearchesThePartFolderToo()
        {
            string work = NewFolder("loadoptions");
            string parts = Path.Combine(Root, "parts", "process");
            // The assembly and the wheel are copied into a fresh part folder with its own
            // load_options.def, while the axle stays in the lib folder named by the search path.
            string source = Directory.CreateDirectory(Path.Combine(work, "source")).FullName;
            File.Copy(Path.Combine(parts, "asm.prt"), Path.Combine(source, "asm.prt"));
            File.Copy(Path.Combine(parts, "wheel.prt"), Path.Combine(source, "wheel.prt"));
            string searchPaths = "LoadOptions_SearchPaths:    \"" + Path.Combine(parts, "lib") + "\"...";
            File.WriteAllLines(Path.Combine(source, "load_options.def"), new[]
            {
                "# part folder", "LoadOptions_ReferenceSets: \"MODEL\"", "LoadOptions_ApplyAllLevels: NO", "LoadOptions_LoadFailOption: abort", searchPaths,
            });
            // A UGII_LOAD_OPTIONS file holding only a comment; had it been used instead of the
            // part folder's file, the output would lack the option lines.
            File.WriteAllText(Path.Combine(work, "global.def"), "# UGII_LOAD_OPTIONS\n");
            File.WriteAllText(Path.Combine(work, "options.txt"), "ImportReferenceSetsOrder = Body; entire part\nApplyReferenceSetsToAllAssemblyLevels = true\n");

            RunCore(Path.Combine(source, "asm.prt"), new[] { "-options", Path.Combine(work, "options.txt") }, loadOptions: Path.Combine(work, "global.def"), work: work);

            string output = Path.Combine(work, "out");
            // The part folder's file is kept line by line except for the options. The reference
            // sets become BODY, Entire Part and the missing base sets, ApplyAllLevels turns to
            // YES, abort turns to dont_abort, and the search path line passes unchanged.
            Assert.Equal(new[]
            {
                "# part folder", "LoadOptions_ReferenceSets: \"BODY\" \"Entire Part\" \"As Saved\" \"Empty\" \"Use Model\" ",
                "LoadOptions_ApplyAllLevels: YES", "LoadOptions_LoadFailOption: dont_abort", searchPaths,
            }, File.ReadAllLines(Path.Combine(output, "load_options.def")));
            // axle.prt is only in the listed search path, wheel.prt only in the part's folder.
            Assert.True(File.Exists(Path.Combine(output, "axle.prt")));
            Assert.True(File.Exists(Path.Combine(output, "wheel.prt")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WithoutLoadOptionsInThePartFolderUgiiLoadOptionsElseTheShippedOneIsUsed(bool global)
        {
            string work = NewFolder("globaloptions");
            File.WriteAllLines(Path.Combine(work, "global.def"), new[] { "# UGII_LOAD_OPTIONS", "LoadOptions_LoadFailOption: abort" });

            // The bracket's folder has no load_options.def, so the file comes from
            // UGII_LOAD_OPTIONS when that is set, and otherwise from load_options.def in the test
            // folder.
            RunCore(Bracket, loadOptions: global ? Path.Combine(work, "global.def") : null, work: work);

            string[] written = File.ReadAllLines(Path.Combine(work, "out", "load_options.def"));
            // Even the global file gets abort changed to dont_abort.
            string[] expected = global ? new[] { "# UGII_LOAD_OPTIONS", "LoadOptions_LoadFailOption: dont_abort" } : File.ReadAllLines(Path.Combine(Root, "load_options.def"));
            // Trailing spaces are trimmed from the written lines only.
            Assert.Equal(expected, written.Select(line => line.TrimEnd()));
        }

        [Fact]
        public void LayerCategoriesOfTheOptionsAreMadeVisibleExceptTheWorkLayer()
        {
            var run = Conversion.Run("single/bracket.prt", "LayerCategoryFilter = reference; nosuch ;Geometry");

            // The unknown name is logged with its own spaces kept after the message's space, hence
            // the two spaces before nosuch.
            Assert.Contains("Invalid category name specified:  nosuch ", run.Log);
            XElement part = XElement.Load(Path.Combine(run.WorkFolder, "bracket.prt"));
            var states = part.Elements("LayerState").ToDictionary(e => (int)e.Attribute("layer"), e => (string)e.Attribute("state"));
            // Layers 2, 5 and 61 of the two known categories become visible, while the work layer
            // 1 gets no layer state entry.
            Assert.Equal(new Dictionary<int, string> { [2] = "Visible", [5] = "Visible", [61] = "Visible" }, states);
            Assert.Equal(1, (int)part.Attribute("workLayer"));
            // The config lists the layers as 5 61 1 2, the work layer among them.
            Assert.Contains("layers = 5 61 1 2", File.ReadAllText(Path.Combine(run.WorkFolder, "tessUG.config")));
        }

        [Fact]
        public void KeepSessionAliveReachesCoreAtStart()
        {
            // Single with a predicate fails on no match and on more than one, so the call must be
            // printed exactly once.
            Assert.Single(plain.Run.output.Split('\n'), line => line.TrimEnd() == "Core: KeepSessionAlive");
        }

        [Fact]
        public void LicenceRefusalIsLoggedAndTheRunEndsCleanly()
        {
            var (code, output, _) = plain.Run;

            // IndexOf gives -1 for absent text, so InRange fails if the refusal is missing, comes
            // after the leaving line, or the leaving line is missing.
            int refusal = output.IndexOf("Translator Error: 1200009 No license available for gateway", StringComparison.Ordinal);
            Assert.InRange(refusal, 0, output.IndexOf("Translator Information: leaving TranslatorProcess", StringComparison.Ordinal));
            // The refused licence ends the run before the part is loaded, while the process still
            // exits with 0.
            Assert.DoesNotContain("LoadNXFile", output);
            Assert.DoesNotContain("not sent to Core", output);
            Assert.Contains("Core: the translator ended with exit code 0", output);
            Assert.Equal(0, code);
        }

        [Theory]
        [InlineData("debug.txt", true)]
        [InlineData("noDebugFile", false)]
        [InlineData("missing.txt", false)]
        public void DebugEntriesReachCoreOnlyWithAnExistingDebugFile(string debugFile, bool debug)
        {
            string work = NewFolder("debug");
            // Both files exist in the work folder, but only the name debug.txt turns debug entries
            // on; missing.txt does not exist.
            File.WriteAllText(Path.Combine(work, "debug.txt"), "");
            File.WriteAllText(Path.Combine(work, "noDebugFile"), "");

            // Arguments after -- go to the translator rather than to Core.
            var (_, output, _) = RunCore(Bracket, translatorArguments: new[] { "-debugFileName", debugFile }, work: work);

            // Import preferences are read in every case, so each run gets as far as the debug
            // entries would appear.
            Assert.Contains("Translator Information: Got ImportPreferences", output);
            Assert.Equal(debug, output.Contains("Translator Debug: Successful execution"));
            Assert.Equal(debug, output.Contains("Translator Debug:"));
        }

        /// <summary>
        /// With no order, the base order is As Saved, Entire Part, Empty, Use Model. "Body; entire
        /// part" puts BODY and Entire Part first, with the other base sets after. ";use MODEL;;As
        /// Saved ;" skips empty pieces, trims spaces and matches base names regardless of case.
        /// </summary>
        [Theory]
        [InlineData(null, new[] { "As Saved", "Entire Part", "Empty", "Use Model" })]
        [InlineData("Body; entire part", new[] { "BODY", "Entire Part", "As Saved", "Empty", "Use Model" })]
        [InlineData(";use MODEL;;As Saved ;", new[] { "Use Model", "As Saved", "Entire Part", "Empty" })]
        public void ReferenceSetOrderPutsTheNamedSetsFirstAndTheMissingBaseOptionsAfter(string? order, string[] expected)
        {
            // The argument array holds the order itself, so a null order reaches the method as a
            // null string.
            var result = (IEnumerable<string>)typeof(Program).GetMethod("GetReferenceSetsSearchOrder", Static).Invoke(null, new object[] { order });

            Assert.Equal(expected, result);
        }

        [Theory]
        [InlineData("/tmp/NXAdvanced_4321_LOG", 4321)]
        [InlineData("/tmp/user_a/NX_77_LOG/sub_9", 77)]
        public void CorePidIsTheNumberBeforeLogInUgiiTmpDir(string folder, int pid)
        {
            // The variable is saved and put back in finally, since it belongs to the whole
            // process.
            string before = Environment.GetEnvironmentVariable("UGII_TMP_DIR");
            Environment.SetEnvironmentVariable("UGII_TMP_DIR", folder);
            try
            {
                // The number just before _LOG counts, so /tmp/user_a/NX_77_LOG/sub_9 gives 77, not
                // 9.
                Assert.Equal(pid, typeof(Program).GetMethod("getPIDFrom_UGII_TMP_DIR", Static).Invoke(null, null));
            }
            finally
            {
                Environment.SetEnvironmentVariable("UGII_TMP_DIR", before);
            }
        }

        /// <summary>
        /// Quoted paths come back in order with the part's folder appended once. An empty list, a
        /// list naming only the part folder, or a file with no search path line all give just the
        /// part folder.
        /// </summary>
        [Theory]
        [InlineData("LoadOptions_SearchPaths:    \"\"...", new[] { "{part}" })]
        [InlineData("LoadOptions_SearchPaths:    \"/opt/lib\"...", new[] { "/opt/lib", "{part}" })]
        [InlineData("LoadOptions_SearchPaths:    \"/opt/a\" \"/opt/b\"...", new[] { "/opt/a", "/opt/b", "{part}" })]
        [InlineData("LoadOptions_SearchPaths:    \"{part}\"...", new[] { "{part}" })]
        [InlineData("LoadOptions_LoadFailOption: abort", new[] { "{part}" })]
        public void SearchPathsLineGivesItsPathsAndThePartFolderOnce(string line, string[] expected)
        {
            string source = Directory.CreateDirectory(Path.Combine(NewFolder("searchpaths"), "source")).FullName;
            // {part} stands for the source folder in both the line and the expected paths.
            File.WriteAllText(Path.Combine(source, "load_options.def"), line.Replace("{part}", source) + "\n");

            // A fresh AppDomain per case, so the searchPaths read afterwards comes from this call
            // alone.
            var domain = AppDomain.CreateDomain(source, null, new AppDomainSetup { ApplicationBase = Root });
            try
            {
                var reader = (SearchPathsReader)domain.CreateInstanceAndUnwrap(typeof(SearchPathsReader).Assembly.FullName, typeof(SearchPathsReader).FullName);
                Assert.Equal(expected.Select(path => path.Replace("{part}", source)), reader.Read(Path.Combine(source, "part.prt")));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>Runs UpdateAssemblyLoadOptionsFile in a fresh AppDomain, where searchPaths starts unset.</summary>
        public class SearchPathsReader : MarshalByRefObject
        {
            public string[] Read(string partFile)
            {
                // importOptions gets default options before the call.
                typeof(Program).GetField("importOptions", Static).SetValue(null, new NXAdvancedImportOptions());
                typeof(Program).GetMethod("UpdateAssemblyLoadOptionsFile", Static).Invoke(null, new object[] { partFile, Path.GetDirectoryName(partFile) + "/.." });
                return (string[])typeof(Program).GetField("searchPaths", Static).GetValue(null);
            }
        }

        /// <summary>
        /// Eight hex digits of a new Guid keep the folders of repeated and parallel runs apart.
        /// </summary>
        internal static string NewFolder(string name) =>
            Directory.CreateDirectory(Path.Combine(Root, "work", name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;

        /// <summary>Core's stand-in on a part, with the translator's output in work/out.</summary>
        static (int code, string output, string work) RunCore(string part, string[] coreArguments = null, string[] translatorArguments = null, string loadOptions = null, string work = null)
        {
            // A fresh folder is made only when the caller gives none.
            work ??= NewFolder("core");
            // Core.exe is the program run under mono; -p points to an nx folder resolved relative
            // to the test folder.
            var arguments = new List<string> { Path.Combine(Root, "Core.exe"), "-i", part, "-o", Path.Combine(work, "out"), "-p", Path.GetFullPath(Path.Combine(Root, "../../../../stubs/nx")) };
            arguments.AddRange(coreArguments ?? new string[0]);
            if (translatorArguments != null)
            {
                // Translator arguments follow a -- separator after Core's own.
                arguments.Add("--");
                arguments.AddRange(translatorArguments);
            }

            // No UGII_TMP_DIR is given, and the run is killed after 60 seconds.
            var (code, output) = Start(arguments, work, null, loadOptions, 60);
            return (code, output, work);
        }

        /// <summary>Runs a program under mono in a folder, with NX's version set and only the given UGII variables; kills it after the time given.</summary>
        internal static (int code, string output) Start(IEnumerable<string> arguments, string folder, string tmpDir, string loadOptions, int seconds)
        {
            // Each argument is wrapped in double quotes, so an empty one, such as the empty
            // version, still reaches the program as an argument.
            var info = new ProcessStartInfo("mono", string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder,
            };
            info.EnvironmentVariables["NX_FULL_VERSION"] = "V12.0.2.9";
            // Inherited UGII_TMP_DIR, UGII_LOAD_OPTIONS and the debugger-wait variable are always
            // removed, and only the non-null values given are set again.
            foreach (var (name, value) in new[] { ("UGII_TMP_DIR", tmpDir), ("UGII_LOAD_OPTIONS", loadOptions), ("SELMEVEX_DEBUGGER_WAIT", null) })
            {
                info.EnvironmentVariables.Remove(name);
                if (value != null)
                {
                    info.EnvironmentVariables[name] = value;
                }
            }

            var output = new StringBuilder();
            using (var process = new Process { StartInfo = info })
            {
                // Both streams feed one buffer; the handlers run on other threads, hence the lock,
                // and lines interleave in order of arrival.
                DataReceivedEventHandler add = (sender, e) =>
                {
                    lock (output)
                    {
                        output.AppendLine(e.Data);
                    }
                };
                process.OutputDataReceived += add;
                process.ErrorDataReceived += add;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // WaitForExit with a limit returns false on timeout, and the process is then
                // killed.
                if (!process.WaitForExit(seconds * 1000))
                {
                    process.Kill();
                }

                // The wait without a limit also lets the asynchronous readers reach the end of
                // both streams before the buffer is read.
                process.WaitForExit();
                lock (output)
                {
                    return (process.ExitCode, output.ToString());
                }
            }
        }
    }

    /// <summary>The parent watcher, apart so that its half minute runs beside the other tests.</summary>
    public class TranslatorWatcherTests
    {
        /// <summary>
        /// The translator started directly, watching a parent that lives 5 seconds, and talking
        /// to a Core whose pipe takes the connection but never answers, so that the run itself
        /// waits on its first call: the watcher's next look, 30 seconds on, ends it with code 1.
        /// </summary>
        [Fact]
        public void TranslatorExitsWithCodeOneWithinThePollingPeriodOnceItsParentEnds()
        {
            string work = TranslatorProcessTests.NewFolder("watcher");
            // The parent is a 5-second sleep, whose pid the translator is told to watch.
            using (Process parent = Process.Start("sleep", "5"))
            using (var pipe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
            {
                // The socket path that goes with the parent's id; on Unix the backslashes are
                // ordinary characters, so this names one socket file in the temp folder.
                string socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_NXAdvanced\\" + parent.Id + "\\CoreNXOpenTranslatorService");
                // A socket file left by an earlier run would make Bind fail, so it is removed
                // first; File.Delete does nothing when the file is absent.
                File.Delete(socket);
                // UnixEndPoint is created by reflection from the CoreService assembly.
                pipe.Bind((EndPoint)Activator.CreateInstance(typeof(CoreService).Assembly.GetType("Selmevex.Core.Stub.UnixEndPoint"), socket));
                // Listen with no Accept: connections queue, but nothing ever answers.
                pipe.Listen(4);
                var arguments = new[]
                {
                    Path.Combine(TranslatorProcessTests.Root, "CoreNXOpenTranslator.exe"), "-i", TranslatorProcessTests.Bracket, "-o", work, "-p", work,
                    "-pid", parent.Id.ToString(), "-version", typeof(Program).Assembly.GetName().Version.ToString(),
                };
                var clock = Stopwatch.StartNew();

                // UGII_TMP_DIR ends in NXAdvanced_<pid>_LOG, so the pid read from it is the
                // parent's; the process gets 45 seconds before it is killed.
                var (code, output) = TranslatorProcessTests.Start(arguments, work, Path.Combine(work, "NXAdvanced_" + parent.Id + "_LOG"), null, 45);

                File.Delete(socket);
                // The parent ends after 5 seconds and the watcher looks every 30, so the exit
                // should come by about 35 seconds, inside the 40 allowed and before the 45-second
                // kill.
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(40), "ended after " + clock.Elapsed + ":\n" + output);
                Assert.Contains("started ProcessWatcher(" + parent.Id + ")", output);
                // The run must end through the watcher with code 1, not through the normal leaving
                // path.
                Assert.DoesNotContain("leaving TranslatorProcess", output);
                Assert.Equal(1, code);
            }
        }
    }
}
