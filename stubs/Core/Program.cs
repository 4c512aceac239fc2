// Stand-in for the product's server (Core): starts the translator for one part the way Core
// does, and serves it while it runs.
namespace Selmevex.Core.Stub
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.ServiceModel;
    using System.Xml;
    using Selmevex.Core.Framework.Formats;

    /// <summary>
    /// Core's part in a translation:
    /// Core -i &lt;part file&gt; -o &lt;working folder&gt; -p &lt;NX folder&gt; [-options &lt;options file&gt;]
    /// [-translator &lt;CoreNXOpenTranslator.exe&gt;] [-version &lt;version&gt;] [-- &lt;more translator arguments&gt;].
    /// It serves INXAdvancedFormatService on the translator's pipe address for its own process id,
    /// starts the translator with UGII_TMP_DIR set to a folder ending in "_&lt;its pid&gt;_LOG" and with
    /// "-i -o -p -pid -version" (its own version unless -version is given) and the extra arguments,
    /// waits for it and ends with its exit code. The translator is by default the one beside Core.exe.
    /// </summary>
    public static class Program
    {
        private static readonly string[] OptionNames = { "-i", "-o", "-p", "-options", "-translator", "-version" };

        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            var translatorArguments = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--")
                {
                    translatorArguments.AddRange(args.Skip(i + 1));
                    break;
                }

                if (Array.IndexOf(OptionNames, args[i]) < 0 || i + 1 == args.Length)
                {
                    return Usage("\"" + args[i] + "\" is not an option with a value.");
                }

                options[args[i]] = args[++i];
            }

            if (!options.TryGetValue("-i", out string partFile) || !options.TryGetValue("-o", out string workingFolder) || !options.TryGetValue("-p", out string nxFolder))
            {
                return Usage("-i, -o and -p are needed.");
            }

            options.TryGetValue("-options", out string optionsFile);
            if (!options.TryGetValue("-translator", out string translator))
            {
                translator = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CoreNXOpenTranslator.exe");
            }

            if (!File.Exists(translator))
            {
                return Usage("There is no translator at " + translator + ".");
            }

            if (!options.TryGetValue("-version", out string version))
            {
                version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }

            Directory.CreateDirectory(workingFolder);
            int pid = Process.GetCurrentProcess().Id;
            string pipeAddress = "net.pipe://localhost/NXAdvanced/" + pid + "/CoreNXOpenTranslatorService";
            int port = FindFreePort();

            CoreService.Configure(workingFolder, optionsFile);
            var host = new ServiceHost(typeof(CoreService));
            host.AddServiceEndpoint(typeof(INXAdvancedFormatService), CreateBinding(), pipeAddress, new Uri("net.tcp://127.0.0.1:" + port + "/NXAdvanced/" + pid + "/CoreNXOpenTranslatorService"));
            host.Open();

            // Mono's named-pipe client connects to the Unix socket named after the pipe: the
            // address's path with '/' turned to '\', behind "CoreFxPipe_" in the temporary folder.
            string pipeName = new Uri(pipeAddress).AbsolutePath.TrimStart('/').Replace('/', '\\');
            string logFolder = Path.Combine(Path.GetTempPath(), "NXAdvanced_" + pid + "_LOG");
            Directory.CreateDirectory(logFolder);
            int exitCode;
            using (new PipeForwarder(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName), port))
            {
                var arguments = new List<string> { "-i", partFile, "-o", workingFolder, "-p", nxFolder, "-pid", pid.ToString(), "-version", version };
                arguments.AddRange(translatorArguments);
                exitCode = RunTranslator(translator, arguments, logFolder);
            }

            host.Close();
            if (!Directory.EnumerateFileSystemEntries(logFolder).Any())
            {
                Directory.Delete(logFolder);
            }

            Console.WriteLine("Core: the translator ended with exit code " + exitCode);
            return exitCode;
        }

        private static int Usage(string problem)
        {
            Console.Error.WriteLine(problem);
            Console.Error.WriteLine("Usage: Core -i <part file> -o <working folder> -p <NX folder> [-options <options file>] [-translator <CoreNXOpenTranslator.exe>] [-version <version>] [-- <more translator arguments>]");
            return 2;
        }

        /// <summary>
        /// The binding the service listens with: TCP without security, streamed like the
        /// translator's pipe client, and as large messages as the translator may send.
        /// </summary>
        private static NetTcpBinding CreateBinding()
        {
            return new NetTcpBinding(SecurityMode.None)
            {
                TransferMode = TransferMode.Streamed,
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                ReaderQuotas = XmlDictionaryReaderQuotas.Max,
                ReceiveTimeout = TimeSpan.FromHours(1),
                SendTimeout = TimeSpan.FromMinutes(15),
            };
        }

        private static int FindFreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Runs the translator, under mono when Core itself runs under Mono, with its output going
        /// to Core's, and waits for it to end.
        /// </summary>
        private static int RunTranslator(string translator, List<string> arguments, string logFolder)
        {
            bool onMono = Type.GetType("Mono.Runtime") != null;
            if (onMono)
            {
                arguments.Insert(0, translator);
            }

            var startInfo = new ProcessStartInfo(onMono ? "mono" : translator, string.Join(" ", arguments.Select(Quote)))
            {
                UseShellExecute = false,
            };
            startInfo.EnvironmentVariables["UGII_TMP_DIR"] = logFolder;
            Console.WriteLine("Core: starting " + startInfo.FileName + " " + startInfo.Arguments);
            using (Process translatorProcess = Process.Start(startInfo))
            {
                translatorProcess.WaitForExit();
                return translatorProcess.ExitCode;
            }
        }

        /// <summary>
        /// Quotes an argument that holds spaces or quotes, escaping its quotes with '\'.
        /// </summary>
        private static string Quote(string argument)
        {
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return argument;
            }

            return "\"" + argument.Replace("\"", "\\\"") + "\"";
        }
    }
}
