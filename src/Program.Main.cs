using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Export;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Microsoft.Extensions.Logging;
using NXOpen;
using NXOpen.Annotations;
using NXOpen.Assemblies;
using NXOpen.UF;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    using Component = NXOpen.Assemblies.Component;

    public static partial class Program
    {
        /// <summary>
        /// Set and read elsewhere in the class. The debug flag always starts off.
        /// </summary>
        private static string restrictedViewName = "";
        private static bool debugRestrictedView = false;

        private static bool needExternalJtTranslation = false;

        public static readonly Dictionary<uint, string> entityIdToOriginalName = [];

        private static readonly Dictionary<uint, HashSet<NXObject>> annotationIdToAssociatedObjects = [];

        private static readonly HashSet<NXAssociatedEntityInfo> allAssociations = [];

        private static readonly Dictionary<uint, Dictionary<string, CompositePMI>> componentIdToCompositeNameAndCompositeMap = [];  // component levelOfDetail + composites

        private static readonly Dictionary<uint, Collection<DataTable>> componentIdToPartListsMap = [];

        // component levelOfDetail + attributes
        private static readonly Dictionary<uint, Dictionary<string, string>> componentIdToAttributesMap = [];

        // component levelOfDetail + viewname + views
        private static readonly Dictionary<uint, Dictionary<string, HashSet<NXViewHideShowInfo>>> componentIdToViewsMap = [];

        private static readonly Dictionary<uint, NXCustomNameInfo> cadIdToCustomNamesMap = [];

        private static readonly Dictionary<(uint, NXEntityType), List<string>> cadIdToVisibleViewNamesMap = [];

        // component level of detail + single geometry give/giveitem
        private static readonly Dictionary<uint, List<NXWireFrameGeometryInfo>> componentIdToWireFrameGeometryMap = [];

        // single cut view, when in component level of detail
        private static readonly Dictionary<uint, NXCutViewInfo> viewIdToCutViewsMap = [];

        private static readonly Dictionary<uint, NXViewXYClips> viewIdToXYClipsMap = [];

        // single body + viewname in componentLevelOfDetail or partWide
        private static readonly Dictionary<uint, Dictionary<uint, List<Face>>> cutBodyIdToFacesMap = [];

        private static readonly Dictionary<uint, List<string>> dependentObjectToViewsMap = [];

        private static readonly Dictionary<string, List<NXObject>> viewNameToDependentObjectsMap = [];

        private static readonly Dictionary<uint, List<NXPmiWithMissingIdInfo>> componentIdToMissingPmiIdMap = [];

        private static readonly Dictionary<uint, Component> componentIdToComponentMap = [];

        private static readonly Dictionary<string, HashSet<uint>> viewNameToVisibleComponentIds = [];

        private static readonly Dictionary<ModelingView, string> viewToGlobalViewNameMap = [];
        /// <summary>
        /// Not readonly, unlike the other maps, so it can be replaced as a whole.
        /// </summary>
        static Dictionary<NXObject, uint> ObjectToEntityIdMap = [];
        static readonly HashSet<uint> nonGeometricComponentIds = [];

        private static readonly Dictionary<Component, HashSet<DisplayableObject>> assemblyToDisplayableObjects = [];

        private static readonly Dictionary<CrumbGroupIdTuple, NXViewHideShowInfo> crumbGroupToHideShowInfoMap = [];

        private static string nxVersionString = string.Empty;

        private static double nxVersionNumber = -1;

        private static readonly Dictionary<uint, SupplementalGeometryGroupBuilderData> componentIdToGroupBuilderData = [];

        private static bool disableTabularNotesAndLegacyPMI = false;

        /// <summary>
        /// Null means no fallback lookup; CopyFilesToTempFolder then uses only the path stored in
        /// each component.
        /// </summary>
        private static string[] searchPaths = null;

        public class SupplementalGeometryGroupBuilderData {
            public SortedDictionary<string, List<NXObject>> groupNameToSupplementalGeometryMap;
            public SortedDictionary<uint, List<NXObject>> pmiToSupplementalGeometryMap;
            public SortedDictionary<string, List<NXObject>> viewNameToSupplementalGeometryNotInPmiMap;
            public SortedDictionary<string, List<NXObject>> viewNameToSupplementalGeometryInPmiMap;

            public Dictionary<NXObject, List<uint>> supplementalGeometryToPmiIdMap;
            public Dictionary<NXObject, List<string>> supplementalGeometryNotInPmiToViewNameMap;
            public Dictionary<NXObject, List<string>> supplementalGeometryInPmiToViewNameMap;

            public Dictionary<string, NXCompositePMI> annotationNameToCompositePMI;

            public HashSet<uint> curveIdsInComposite;

            public SupplementalGeometryGroupBuilderData() {
                groupNameToSupplementalGeometryMap = [];
                pmiToSupplementalGeometryMap = [];
                viewNameToSupplementalGeometryNotInPmiMap = [];
                viewNameToSupplementalGeometryInPmiMap = [];

                supplementalGeometryToPmiIdMap = [];
                supplementalGeometryNotInPmiToViewNameMap = [];
                supplementalGeometryInPmiToViewNameMap = [];

                annotationNameToCompositePMI = [];

                curveIdsInComposite = [];
            }
        }

        /// <summary>
        /// Holds its own copies of both lists, so later changes to the caller's lists do not affect
        /// it.
        /// </summary>
        public class NXCompositePMI {
            public List<NXObject> notes;
            public List<NXObject> curves;

            public NXCompositePMI(List<NXObject> inNotes, List<NXObject> inCurves) {
                int notesSize = inNotes.Count;
                int curveSize = inCurves.Count;
                logger.Log(LogLevel.Debug, "Constructing CompositePMI " + notesSize + " notes and " + curveSize + " curves");
                notes = new List<NXObject>(inNotes);
                curves = new List<NXObject>(inCurves);
            }

            /// <summary>
            /// Converts the notes and curves to entity ids, keeping their list order.
            /// </summary>
            public CompositePMI MakeCompositePMI() {
                List<uint> noteIds = new List<uint>();
                foreach(NXObject note in notes) { noteIds.Add(Program.GetEntityId(note)); }
                List<uint> curveIds = new List<uint>();
                foreach(NXObject curve in curves) { curveIds.Add(Program.GetEntityId(curve)); }
                CompositePMI result = new CompositePMI(noteIds, curveIds);
                logger.Log(LogLevel.Debug, "MakeCompositePMI with " + noteIds.Count + " notes and " + curveIds.Count + " curves");
                return result;
            }
        }

        // Starts thread used to renew server (Core) session continuously.
        // Thread is closed in finally clause near end of Main
        static void StartSessionRenewer() {
            // Create a thread used to keep server (Core) session alive.
            sessionRenewer = new Thread(KeepServerSessionAlive) { IsBackground = true };
            sessionRenewer.Start();
        }

        // Used by non-main thread to send session renew requests to server (Core)
        // by calling the KeepSessionAlive rpc call at a regular interval
        static void KeepServerSessionAlive() {
            // Pings every five minutes until the channel is null. If the channel is closed while
            // the thread sleeps, the next call throws; StopSessionRenewer aborts the thread first
            // to avoid this.
            // Mono's channel can't take two calls at once, so the pings go on a channel of their own.
            INXAdvancedFormatService renewerChannel = pipeFactory?.CreateChannel();
            while (true) {
                if (clientChannel == null) break;
                renewerChannel.KeepSessionAlive();
                Thread.Sleep(TimeSpan.FromMinutes(5.0));
            }
        }

        // Used by main thread to intitate shutdown of the non-main thread that sends session renew requests to server (Core)
        // by calling the KeepSessionAlive rpc call at a regular interval
        // this is done so that the .json import temp folder does not need to be deleted later
        static void StopSessionRenewer() {
            if (sessionRenewer == null) return;
            try {
                // Abort wakes the thread from Sleep. Join waits at most 5 seconds, so shutdown
                // cannot hang on the thread. Any error is ignored, because the process is ending
                // anyway: where Abort is unsupported, the thread is a background one and ends with
                // the process.
                sessionRenewer.Abort();
                sessionRenewer.Join(5000);
            } catch {
                ;
            }
        }

        private static void StartProcessWatcher(string pid) {
            // if no pid passed as argument into Translator in Main(), skip process watcher
            if (pid == string.Empty) return;
            processWatcher = new Thread(ListenForParentProcessExit) { IsBackground = true };
            // Cannot pass multiple arguments here, Windows limitation
            processWatcher.Start((int.Parse(pid, CultureInfo.InvariantCulture)));
        }

        // Used by main thread to intitate shutdown of the non-main thread that continuously listens for Core process exit
        static void StopProcessWatcher() {
            if (processWatcher == null) return;
            try {
                // Same shutdown pattern as StopSessionRenewer: abort, wait at most 5 seconds, and
                // ignore errors.
                processWatcher.Abort();
                processWatcher.Join(5000);
            } catch {
                ;
            }
        }

        // Stop server (Core) client and server channels and pipe formatter
        static void StopServiceClient() {
            try {
                if (clientChannel != null) {
                    logger.Log(LogLevel.Debug, "Closing ClientChannel");
                    ((IClientChannel)clientChannel).Close();
                    clientChannel = null;
                }

                if (pipeFactory != null) {
                    logger.Log(LogLevel.Debug, "Closing PipeFactory");
                    pipeFactory.Close();
                    pipeFactory = null;
                }
            } catch (Exception e) {
                logger.Log(LogLevel.Error, "Exception message in StopServiceClient: " + e.Message + "\n" + e.StackTrace);
                if (clientChannel != null) {
                    logger.Log(LogLevel.Debug, "Aborting clientChannel");
                    ((IClientChannel)clientChannel).Abort();
                }
                if (pipeFactory != null) {
                    logger.Log(LogLevel.Debug, "Aborting pipeFactory");
                    pipeFactory.Abort();
                }
            }
        }

        /// <summary>
        /// A missing source is only logged, so the caller cannot tell that a file was skipped. File
        /// errors from the copy itself are passed up to the caller.
        /// </summary>
        private static void CopyFile(string sourceDirectory, string targetDirectory, string fileName) {
            using var scope = logger.BeginScope("CopyFile " + fileName + " from " + sourceDirectory + " to " + targetDirectory);

            // check if the file already exists before doing a copy
            string targetFilePath = Path.Combine(targetDirectory, fileName);
            string sourceFilePath = "";
            // If the target file already exists, the copy is skipped. This covers a file shared by
            // several components, and it also keeps File.Copy from throwing when it would
            // overwrite.
            if (File.Exists(targetFilePath)) {
                logger.Log(LogLevel.Debug, "File " + targetFilePath + " has already been copied");
                return;
            }

            sourceFilePath = Path.Combine(sourceDirectory, fileName);

            if (!File.Exists(sourceFilePath)) {
                logger.Log(LogLevel.Error, sourceFilePath + " did not exist");
                return;
            }

            // doing the copy
            File.Copy(sourceFilePath, targetFilePath);
            // removes the ReadOnly attribute so that jtModel and json files can be deleted easier
            File.SetAttributes(targetFilePath, FileAttributes.Normal);

            logger.Log(LogLevel.Debug, "Successful copy");
        }


        private static void LoadAsSaved(LoadOptions loadOptions) {
            // load all affiliated parts in top-down order as saved.
            loadOptions.ManagedModeComponentLoadMethod = LoadOptions.ManagedModeLoadMethod.LoadAsSaved;
        }


        // Copies all of the NX parts referenced by the import document to the temp directory.
        private static bool CopyFilesToTempFolder(String nxFilePath, String targetDirectory) {

            using var scope = logger.BeginScope("CopyFilesToTempFolder");
            LoadOptions loadOptions = nxSession.Parts.LoadOptions;
            // Open must return a part even when some children fail to load, so that the rest of
            // the components can still be copied.
            loadOptions.AbortOnFailure = false;
            loadOptions.ComponentsToLoad = LoadOptions.LoadComponents.SpecifiedAndPartsBelow;
            loadOptions.ComponentLoadMethod = LoadOptions.LoadMethod.SearchDirectories;

            // This is set after the other options and before Parts.Open, so it applies to the load
            // that follows.
            LoadAsSaved(loadOptions);

            // Open the NX part

            PartLoadStatus loadStatus;
            Dictionary<string, List<Component>> fileNameToComponents = new Dictionary<string, List<Component>>();
            Part nxPart = nxSession.Parts.Open(nxFilePath, out loadStatus);
            if (nxPart == null) {
                ReportImportErrors(loadStatus);
                logger.Log(LogLevel.Error, "NULL object returned from nxsession.Parts.Open");
                return false;
            }

            // If the part is an assembly, load all of its children as 
            // lightweight and find all of the components that point to files contained
            // within the search paths (JT Location).
            Component rootComponent = nxPart.ComponentAssembly.RootComponent;
            if (rootComponent != null) {
                Collection<Component> components = new Collection<Component>();
                // Gets all of the child components for the root component
                // (recursively, children of children in the assembly tree).
                GetChildComponents(rootComponent, components, false);

                // Variables used exclusively for the NXOpen (UFSession) Call - AskComponentData, see below
                double[] refSetOrig = new double[3];
                double[] csysMatrix = new double[9];
                double[,] transformationMatrix = new double[4, 4];
                string componentPartFilePath = string.Empty;
                string refSetName = string.Empty;
                string instanceName = string.Empty;

                foreach (Component component in components) {
                    string jtFile = "";
                    try {
                        ufSession.Assem.AskComponentData(component.Tag, out componentPartFilePath, out refSetName, out instanceName,
                             refSetOrig, csysMatrix, transformationMatrix);
                        // set to just the nx name with no path
                        jtFile = Path.GetFileName(componentPartFilePath);

                        string copyFrom = componentPartFilePath;
                        string searchDir = Path.GetDirectoryName(componentPartFilePath);
                        // The file is looked up in the search paths only when the path stored in
                        // the assembly does not exist. Paths are tried in order and the first hit
                        // wins.
                        if (searchPaths != null && !File.Exists(copyFrom)) {
                            foreach (string path in searchPaths) {
                                copyFrom = Path.Combine(path, jtFile);
                                if (File.Exists(copyFrom)) {
                                    searchDir = string.Copy(path);
                                    break;
                                } else {
                                    // A "_jt.prt" name that is not found is retried as the
                                    // matching ".jt" file, for example "wheel_jt.prt" becomes
                                    // "wheel.jt". jtFile is renamed too, so the copy and the
                                    // delete list both use the ".jt" name.
                                    if (jtFile.EndsWith("_jt.prt")) {
                                        String otherFile = jtFile.Substring(0, jtFile.Length - 7) + ".jt";
                                        String otherFilePath = Path.Combine(path, otherFile);
                                        if (File.Exists(otherFilePath)) {
                                            jtFile = string.Copy(otherFile);
                                            searchDir = string.Copy(path);
                                            copyFrom = string.Copy(otherFilePath);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // Components whose file was found nowhere are skipped without an error, so
                        // they are never copied and never put on the delete list.
                        if (File.Exists(copyFrom)) {
                            CopyFile(searchDir, targetDirectory, jtFile);
                            // Groups every occurrence under its file name, so the
                            // empty-reference-set check below sees all instances of a file and not
                            // just one.
                            if (!fileNameToComponents.TryGetValue(jtFile, out List<Component> componentList)) {
                                componentList = [];
                                fileNameToComponents.Add(jtFile, componentList);
                            }
                            componentList.Add(component);
                        }
                    } catch (Exception e) {
                        string message = "An error occurred when copying part " + jtFile + " to the temp folder :  message: " + e.Message;
                        logger.Log(LogLevel.Error, message);
                        // One failed component stops the whole copy and returns false. Main then
                        // closes all parts and stops before the conversion starts.
                        return false;
                    }
                }
                logger.Log(LogLevel.Debug, "Reading importOptions.DeleteComponentsWithEmptyReferenceSets = " + importOptions.DeleteComponentsWithEmptyReferenceSets);

                if (importOptions.DeleteComponentsWithEmptyReferenceSets) {
                    //  any components that point to a file where every instance in the assembly has an empty reference set should be deleted
                    logger.Log(LogLevel.Debug, "    Determining components to delete");
                    int numFilesDeleted = 0;
                    foreach (KeyValuePair<string, List<Component>> kvp in fileNameToComponents) {
                        string jtFile = kvp.Key;
                        List<Component> componentList = kvp.Value;
                        // A file is deleted only when every occurrence of it uses the "Empty"
                        // reference set; one occurrence with any other reference set keeps the
                        // file. The match is exact and case-sensitive.
                        bool allReferenceSetEmpty = componentList.All(componentOccurrence => componentOccurrence.ReferenceSet.Equals("Empty"));
                        if (allReferenceSetEmpty) {
                            logger.Log(LogLevel.Debug, "    Deleting " + jtFile);
                            File.Delete(Path.Combine(targetDirectory, jtFile));
                            numFilesDeleted++;
                        }
                    }
                    logger.Log(LogLevel.Debug, "    Deleted " + numFilesDeleted + " files from " + targetDirectory);
                }
            }
            // No child components were found, so just copy the current NX part.
            else {
                try {
                    CopyFile(Path.GetDirectoryName(nxPart.FullPath), targetDirectory, Path.GetFileName(nxPart.FullPath));
                } catch (Exception e) {
                    logger.Log(LogLevel.Error, "An error occurred when copying part to the temp folder : " + nxPart.FullPath);
                    logger.Log(LogLevel.Error, "Exception occurred during CopyFile, message: " + e.Message);
                    return false;
                }           
            }
            logger.Log(LogLevel.Debug, "Successful execution");

            return true;
        }

        // Return the NX version in the form NX vx.x
        private static string GetNXVersion() {
            string releaseName = string.Empty;
            ufSession.UF.GetRelease(ref releaseName);

            ufSession.UF.TranslateVariable("NX_FULL_VERSION", out string nx_version);

            int first_index = nx_version.IndexOf('.');

            int second_index = nx_version.IndexOf('.', first_index + 1);
            // Keeps the text between the first character and the second dot, so the first
            // character of NX_FULL_VERSION is dropped and only major.minor stays; if there is no
            // second dot, Substring gets a negative length and throws.
            releaseName = "NX v" + nx_version.Substring(1, second_index - 1);

            return releaseName;
        }

        // Return the NX version number as a double
        private static double GetNXVersionNumber() {
            if (string.IsNullOrEmpty(nxVersionString)) {
                nxVersionString = GetNXVersion();
                // Substring(4) strips the "NX v" prefix that GetNXVersion always adds, so the rest
                // must parse as an invariant-culture double or this throws. The result is cached,
                // so GetNXVersion runs only once per process.
                nxVersionNumber = double.Parse(nxVersionString.Substring(4), CultureInfo.InvariantCulture);
            }
            return nxVersionNumber;
        }

        // based on environment variable SELMEVEX_DEBUGGER_WAIT=on, allows selmevex to wait for process translator to start
        // until vscode config lauch "(msvc-debug) Linux: Attach to NX nx_json_import" is started
        // next pop-up is waiting for graphics mode to hit "OK" so debugger can break-in
        public static void Main(string[] args) {

            if (Environment.GetEnvironmentVariable("SELMEVEX_DEBUGGER_WAIT") == "on") {
                Console.WriteLine("(msvc-debug \"run_dotnet_nxopen.exe\")");
                MessageBox.Show("please attach to run_dotnet_nxopen process");
            }

            Console.WriteLine("Entering Main");
            string ugiiBaseDir = Environment.GetEnvironmentVariable("UGII_BASE_DIR");
            Console.WriteLine("UGII_BASE_DIR:" + ugiiBaseDir);
            string ugiiRootDir = Environment.GetEnvironmentVariable("UGII_ROOT_DIR");
            Console.WriteLine("UGII_ROOT_DIR: " + ugiiRootDir);
            string SPLM_License_Servers = Environment.GetEnvironmentVariable("SPLM_LICENSE_SERVER");
            Console.WriteLine("Current license server: " + SPLM_License_Servers);

            string nxFilePath = string.Empty;
            string temporaryDir = string.Empty;
            string nxBaseDirectory = string.Empty;
            string translatorSrcPid = string.Empty;
            string coreVersion = string.Empty;
            // Each flag reads the next argument. A flag given as the last argument makes args[++i]
            // throw, before logging is set up.
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "-i") {
                    nxFilePath = args[++i];
                } else if (args[i] == "-o") {
                    temporaryDir = args[++i];
                    // setting for use in MbdAdvImport, see call to LoadAssemblySettings
                } else if (args[i] == "-p") {
                    nxBaseDirectory = args[++i];
                } else if (args[i] == "-pid") {
                    translatorSrcPid = args[++i];
                } else if (args[i] == "-version") {
                    coreVersion = args[++i];
                } else if (args[i] == "-debugFileName") {
                    processDebugFileName = args[++i];
                    // Debug printing turns on only when a real file with that name exists. The
                    // name "noDebugFile" always turns it off.
                    allowDebugPrint = !processDebugFileName.Equals("noDebugFile") && File.Exists(processDebugFileName);
                }
            }
            SetUpLoggingDocument();
            // The pid and version arguments are optional here, but a missing version fails the
            // version check further down.
            if (nxFilePath == string.Empty || temporaryDir == string.Empty || nxBaseDirectory == string.Empty) {
                Console.WriteLine("Usage: CoreNXOpenTranslator -i [<NXFileLocation>] -o [<JTFolderPath>] -p [<NXInstallPath>]");
                Console.WriteLine("CoreNXOpenTranslator cannot be run since arguments are incorrect.");
                return;
            }

            try {
                Console.WriteLine("Entering Main, stageII:");
                Console.WriteLine("UGII_BASE_DIR:" + ugiiBaseDir);
                Console.WriteLine("UGII_ROOT_DIR: " + ugiiRootDir);
                Console.WriteLine("Current license server: " + SPLM_License_Servers);
                // make sure we start the processWatcher thread before StartSessionRenewer so that this subprocess always
                // terminates if the parent process (Selmevex core) is terminated (like from a force kill) that might interrupt 
                // the session renewer with a potential exception (that is not fully handled/ terminated below)
                StartProcessWatcher(translatorSrcPid);
                Console.WriteLine("started ProcessWatcher(" + translatorSrcPid + ")");

                SetUpServiceClient();
                Console.WriteLine("SetUpServiceClient");
                StartSessionRenewer();
                Console.WriteLine("Started SessionRenewer");
                // Verify that the Selmevex Core version and the NX Advanced MBD Adapter versions match.
                string nxTranslatorVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                logger.Log(LogLevel.Information, "Got TranslatorVersion: " + nxTranslatorVersion);

                // The version must match exactly, using the full four-part assembly version
                // string. If -version was not given, the run stops here.
                if (nxTranslatorVersion != coreVersion) {
                    logger.Log(LogLevel.Error, "Selmevex Core and NX Advanced MBD Adapter versions are different. Selmevex Core version : "
                        + coreVersion + " NX MBD Advanced Adapter version : " + nxTranslatorVersion + ".");

                    return;
                }
                // Get Options from Core
                try  {
                    importOptions = clientChannel.GetImportPreferences();
                    logger.Log(LogLevel.Information, "Got ImportPreferences");

                } catch (Exception e) {
                    Exception inner = e.InnerException;
                    logger.Log(LogLevel.Error, "Caught  exception: " + e.Message);
                    if (inner != null) {
                        logger.Log(LogLevel.Error, "Inner exception: " + inner.Message);
                    }
                    return;
                }

                // every time need to load assembly options with advanced options
                // set so that the right jt files are set up.
                UpdateAssemblyLoadOptionsFile(nxFilePath, temporaryDir);
                logger.Log(LogLevel.Information, "Updated AssemblyLoadOptionsFile");

                nxSession = Session.GetSession();
                logger.Log(LogLevel.Information, "Got NXSession");
                if (nxSession == null) {
                    logger.Log(LogLevel.Error, "Failed GetSession");
                    throw new Exception("Failed GetSession");

                }

                ufSession = UFSession.GetUFSession();
                logger.Log(LogLevel.Information, "Got UFSession");
                if (ufSession == null) {
                    logger.Log(LogLevel.Error, "Failed GetUFSession");
                    throw new Exception("Failed GetUFSession");
                }

                // GetNXVersion needs ufSession, so this call must come after the UFSession check
                // above.
                clientChannel.ReportNXVersion(GetNXVersion());

                bool copySucceeded = CopyFilesToTempFolder(nxFilePath, temporaryDir);
                // Parts are closed even when the copy failed, so the conversion below reopens the
                // model from the working folder with a clean session.
                CloseAllParts();

                if (!copySucceeded) {
                    return;
                }
                string mbdFile = Path.GetFileName(nxFilePath);
                // Only the file name is passed, so the part is opened from the copy in the working
                // folder and not from its source location.
                bool hasSuccess = ProcessNXFile1953(mbdFile, temporaryDir);

                if (!hasSuccess) {
                    return;
                }
                // The flag is only set during ProcessNXFile1953, so it must be read after that
                // call.
                if (needExternalJtTranslation) {
                    logger.Log(LogLevel.Information, "Needed External translation of JT");
                    TranslateNXFileToJtExternal(mbdFile, temporaryDir, nxBaseDirectory);
                }
            } catch (Exception exc) {
                logger.Log(LogLevel.Error, exc.Message + "\n" + exc.StackTrace);
            } finally {
                logger.Log(LogLevel.Information, "leaving TranslatorProcess");
                // this allows the JtTranslatorProcess thread and processWatcher thread to die nicely at the end of JtTranslatorProcess

                StopSessionRenewer();
                StopProcessWatcher();
                StopServiceClient();                
            }
        }
    }
}
