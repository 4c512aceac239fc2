namespace CoreNXOpenTranslator.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Linq;
    using Microsoft.Extensions.Logging;
    using NXOpen;
    using NXOpen.UF;
    using Selmevex.Core.Component.Cad.Implementation.Formats;
    using Selmevex.Core.Framework.Formats;
    using Xunit;
    using CoreService = Selmevex.Core.Stub.CoreService;

    /// <summary>
    /// Tests that set an environment variable, which is the whole process's, run in this
    /// collection: apart from the other tests (after them, not alongside).
    /// </summary>
    [CollectionDefinition(nameof(ProcessEnvironment), DisableParallelization = true)]
    public class ProcessEnvironment
    {
    }

    /// <summary>
    /// Runs one conversion the way Main and ProcessNXFile1953 do, with the steps that follow NX's
    /// licence reservations (which the licence server's stand-in refuses), in a fresh AppDomain
    /// because the program keeps what it gathers in static maps. Core's stand-in is the channel:
    /// what it receives lands in core_received.txt in the working folder.
    /// </summary>
    public class Conversion : MarshalByRefObject
    {
        /// <summary>Whether GetComponentAndPmiData and the steps after it succeeded.</summary>
        public bool Succeeded;

        /// <summary>What Core's stand-in printed: the log entries and calls.</summary>
        public string Log;

        public string WorkFolder;

        /// <summary>
        /// Converts a part from tests/parts (a file or a folder copied whole) in a new working
        /// folder, with import options as "Name = Value" lines and environment variables given as
        /// "NAME=value". A step can be left out by naming it in <paramref name="stopBefore"/>.
        /// <paramref name="beforeStep"/>, when given, is called with each step's name and the working
        /// folder before the step runs (in the conversion's AppDomain: a lambda that captures nothing).
        /// </summary>
        public static Conversion Run(string part, string options = null, string[] environment = null, string stopBefore = null, Action<string, string> beforeStep = null)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string work = Path.Combine(root, "work", Path.GetFileNameWithoutExtension(part) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string source = Path.Combine(work, "source");
            Directory.CreateDirectory(source);
            string partsFolder = Path.Combine(root, "parts");
            string partFile = Path.Combine(partsFolder, part);
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(partFile)))
            {
                File.Copy(file, Path.Combine(source, Path.GetFileName(file)));
            }

            string optionsFile = null;
            if (options != null)
            {
                optionsFile = Path.Combine(work, "options.txt");
                File.WriteAllText(optionsFile, options);
            }

            var domain = AppDomain.CreateDomain(work, null, new AppDomainSetup { ApplicationBase = root });
            try
            {
                var conversion = (Conversion)domain.CreateInstanceAndUnwrap(typeof(Conversion).Assembly.FullName, typeof(Conversion).FullName);
                conversion.Convert(Path.Combine(source, Path.GetFileName(partFile)), work, optionsFile, environment ?? new string[0], stopBefore, beforeStep);
                return new Conversion { Succeeded = conversion.Succeeded, Log = conversion.Log, WorkFolder = work };
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>The calls Core received, in order: each with its name, plain arguments and data.</summary>
        public List<(string operation, string[] arguments, XElement data)> Received()
        {
            var calls = new List<(string, string[], XElement)>();
            string file = Path.Combine(WorkFolder, "core_received.txt");
            if (!File.Exists(file))
            {
                return calls;
            }

            foreach (string section in File.ReadAllText(file).Split(new[] { "== " }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] lines = section.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                string[] arguments = lines.Skip(1).TakeWhile(l => l.Contains(" = ") && !l.StartsWith("<")).ToArray();
                string xml = string.Join(Environment.NewLine, lines.Skip(1 + arguments.Length)).Trim();
                calls.Add((lines[0].Trim(), arguments, xml.Length > 0 ? StripNamespaces(XElement.Parse(xml)) : null));
            }

            return calls;
        }

        /// <summary>The entries of a dictionary Core received, by key.</summary>
        public static Dictionary<string, XElement> Entries(XElement dictionary) =>
            dictionary.Elements().ToDictionary(e => (string)e.Element("Key"), e => e.Element("Value"));

        /// <summary>The data of the calls of one operation.</summary>
        public List<XElement> Data(string operation) => Received().Where(c => c.operation == operation).Select(c => c.data).ToList();

        static XElement StripNamespaces(XElement element) =>
            new XElement(element.Name.LocalName, element.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new XAttribute(a.Name.LocalName, a.Value)),
                element.Nodes().Select(n => n is XElement e ? StripNamespaces(e) : n));

        static object Call(string method, params object[] arguments) =>
            typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);

        static object Field(string name) => typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        static void SetField(string name, object value) => typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public).SetValue(null, value);

        void Convert(string partFile, string work, string optionsFile, string[] environment, string stopBefore, Action<string, string> beforeStep)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            Environment.SetEnvironmentVariable("NX_FULL_VERSION", "V12.0.2.9");
            Environment.SetEnvironmentVariable("UGII_TMP_DIR", Path.GetTempPath());
            foreach (string variable in environment)
            {
                Environment.SetEnvironmentVariable(variable.Substring(0, variable.IndexOf('=')), variable.Substring(variable.IndexOf('=') + 1));
            }

            try
            {
                CoreService.Configure(work, optionsFile);
                var channel = new CoreService();
                SetField("clientChannel", channel);
                SetField("logger", new NXFormatServiceLogger(channel, LogLevel.Debug));
                var importOptions = channel.GetImportPreferences();
                SetField("importOptions", importOptions);
                Call("UpdateAssemblyLoadOptionsFile", partFile, work);
                SetField("nxSession", Session.GetSession());
                SetField("ufSession", UFSession.GetUFSession());
                channel.ReportNXVersion((string)Call("GetNXVersion"));
                if (!(bool)Call("CopyFilesToTempFolder", partFile, work))
                {
                    return;
                }

                Call("CloseAllParts");
                Succeeded = Process(Path.GetFileName(partFile), work, channel, stopBefore, beforeStep);
            }
            catch (TargetInvocationException e)
            {
                output.WriteLine("Conversion stopped: " + e.InnerException);
            }
            finally
            {
                Log = output.ToString();
            }
        }

        /// <summary>ProcessNXFile1953 from LoadNXFile on, then TranslateNXFileToJtExternal as Main calls it.</summary>
        bool Process(string fileName, string work, CoreService channel, string stopBefore, Action<string, string> beforeStep)
        {
            var steps = new List<(string name, Func<bool> step)>();
            Part part = null;
            steps.Add(("LoadNXFile", () => (part = (Part)Call("LoadNXFile", Path.Combine(work, fileName), work)) != null));
            steps.Add(("ensureLayoutL1IsActive", () => Call("ensureLayoutL1IsActive") == null));
            steps.Add(("SetUserSpecifiedLayerStateToVisible", () => Call("SetUserSpecifiedLayerStateToVisible", part) == null));
            steps.Add(("LoadPkModelAssembly", () =>
            {
                part.Preferences.LineVisualization.CurveTolerance = 0.001;
                return Call("LoadPkModelAssembly") == null;
            }));
            steps.Add(("GetComponentAndPmiData", () => (bool)Call("GetComponentAndPmiData", part)));
            steps.Add(("RecordViewXYClips", () => Call("RecordViewXYClips", part) == null));
            steps.Add(("ProcessCutViews", () => Call("ProcessCutViews", part, work) == null));
            steps.Add(("SendData", () => Call("SendData") == null));
            steps.Add(("UpdateJtConfigFile", () =>
            {
                channel.UpdateJtConfigFile(work, (double)Call("GetNXVersionNumber"), (IEnumerable<int>)Call("GetUserSpecifiedLayers", part));
                return true;
            }));
            bool external = false;
            steps.Add(("SaveAllParts", () =>
            {
                try
                {
                    Call("SaveAllParts");
                    external = true;
                }
                catch (TargetInvocationException e) when (e.InnerException is ApplicationException)
                {
                    if (!(bool)Call("TranslateNXFileToJtInternal", fileName, work))
                    {
                        return false;
                    }
                }

                return true;
            }));
            try
            {
                foreach (var (name, step) in steps)
                {
                    if (name == stopBefore)
                    {
                        return true;
                    }

                    beforeStep?.Invoke(name, work);
                    if (!step())
                    {
                        return false;
                    }
                }
            }
            finally
            {
                Call("CloseAllParts");
            }

            if (external && stopBefore != "TranslateNXFileToJtExternal")
            {
                Call("TranslateNXFileToJtExternal", fileName, work, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "nx"));
            }

            return true;
        }
    }
}
