namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.ServiceModel;
    using System.Text;
    using System.Threading;
    using Selmevex.Core.Framework.Formats;
    using Selmevex.Core.Framework.Kernel;
    using Selmevex.Core.Framework.Logging.Documents;
    using Selmevex.Core.Framework.TranslationLogging;
    using Selmevex.Core.Framework.Utility;
    using Selmevex.Core.Framework.Utility.Extensions;
    using Selmevex.Core.Framework.Utility.Math;
    using Microsoft.Extensions.Logging;
    using NXOpen;
    using static NXOpen.UF.UFPs;
    using Layer = NXOpen.Layer;

    public static partial class Program
    {
        private static void ProcessCutViews(Part nxPart, string jtFolderPath)
        {
            if (!importOptions.ImportCutViews)
            {
                return;
            }

            // first need to find group members of cut views
            var pmiInCutViews = GetPmiInCutViews(nxPart);

            foreach (CutView nxView in nxPart.CutViews)
            {
                try
                {
                    string viewName = nxView.Name;
                    var cutBodies = nxView.GetCutBodies();
                    var cutBodyTagsForExport = new List<Tag>();
                    string featureNames = "";
                    foreach (Body body in cutBodies)
                    {
                        logger.Log(LogLevel.Debug, "Cut body id = " + GetEntityId(body));
                        NXOpen.Features.Feature assocFeature = nxPart.Features.GetAssociatedFeature(body);
                        logger.Log(LogLevel.Debug, "Assoc feature name = " + assocFeature.GetFeatureName() + " is suppressed? " + assocFeature.Suppressed);

                        // Bodies whose associated feature is suppressed are left out of the
                        // export. GetAssociatedFeature returning null would throw here, which
                        // drops the whole view through the catch below.
                        if (assocFeature.Suppressed == false)
                        {
                            featureNames = featureNames + assocFeature.GetFeatureName() + " ";
                            cutBodyTagsForExport.Add(body.Tag);
                        }
                    }

                    logger.Log(LogLevel.Debug, $"Unsuppressed features for {viewName}: {{{featureNames}}}");

                    uint viewLinkId = GetEntityId(nxView);
                    // The file is named by the view's entity id. The same id is used as the key in
                    // viewIdToCutViewsMap, which links the exported bodies to the camera data.
                    string cutbodyFile = Path.Combine(jtFolderPath, viewLinkId.ToString(CultureInfo.InvariantCulture));
                    // Any earlier export for the same view id is removed first, so a failed export
                    // cannot leave old geometry behind under the same name.
                    File.Delete(cutbodyFile + ".x_t");

                    int errCode = 0;
                    Unexported[] failObjs = null;
                    ufSession.Ps.ExportLinkedData(cutBodyTagsForExport.ToArray(), cutBodyTagsForExport.Count, cutbodyFile, 0, null, ref errCode, ref failObjs);

                    // The result is only logged. The view is still recorded in the map even if the
                    // export failed or no bodies were exported.
                    if (errCode > 0)
                    {
                        logger.Log(LogLevel.Debug, "Error exporting cut bodies");
                    }
                    else
                    {
                        logger.Log(LogLevel.Debug, "All features in {" + featureNames + "} were exported");
                    }

                    var fittingOption = string.Empty;
                    ufSession.UF.GetCustomerDefault("UG_viewFittingOption", 0, out fittingOption);
                    // If the customer default is missing or cannot be parsed, TryParse leaves the
                    // enum at its default value, and Orient uses that.
                    Enum.TryParse(fittingOption, out View.ScaleAdjustment scaleAdjustment);
                    logger.Log(LogLevel.Debug, "Scale Adjustment = " + scaleAdjustment);
                    nxView.Orient(viewName, scaleAdjustment);

                    var origin = nxView.Origin;

                    // create transform matrix and convert to core matrix
                    Matrix4x4 viewMatrix = new Matrix4x4();
                    var nxMatrix = nxView.Matrix;
                    // Only the X and Y rows of the NX matrix are passed. The third axis is left
                    // for SetRotations to derive.
                    viewMatrix.SetRotations(new Vector3d(nxMatrix.Xx, nxMatrix.Xy, nxMatrix.Xz), new Vector3d(nxMatrix.Yx, nxMatrix.Yy, nxMatrix.Yz));

                    /// clip values  Xmin, Xmax, Ymin, Ymax
                    double[] xyClip = new double[4];
                    ufSession.View.AskXyClip(nxView.Tag, xyClip);
                    logger.Log(LogLevel.Debug, "XYClip = " + xyClip[0] + " " + xyClip[1] + " " + xyClip[2] + " " + xyClip[3]);

                    // Note that these values are used to create a camera in JtPresentationGraphCreator.cpp
                    // We do this because we do not get the camera data for views through the JT_PresGraph translation
                    // hence, we must create a camera and give it attributes that reflect the NX View.

                    // Scale might be different than you'd expect since its not just a simple scale for the camera
                    // we must consider the difference heights of our viewport vs NX viewport, so we just want to recreate
                    // what NX would see, which in our case, is what is visible to us in the new viewport at (0,0) - (20,20) 
                    // (which by default spans -10 to 10 in both X and Y (the above returned xyClip values)).
                    // So our math is the ratio between how much we see of the view in NX (just borders after scaling to our new viewport)
                    // vs the entire canvas size in NX * the scale value - ie. do not simply read the scale value.

                    logger.Log(LogLevel.Debug, "Cut view scale: " + nxView.Scale);

                    logger.Log(LogLevel.Debug, "Cut view origin = " + nxView.Origin);
                    logger.Log(LogLevel.Debug, "Cut view orientation = " + nxMatrix);

                    var scaleFactor = GetScaleFactor(nxPart);
                    // Camera height is the top Y clip value scaled into output units, times a
                    // fixed 1.116. For example, a Ymax of 10 with a factor of 1 gives 11.16.
                    var cameraHeight = xyClip[3] * scaleFactor * 1.116;

                    var cutViewInfo = new NXCutViewInfo(
                        viewName: viewName,
                        referencedFeatureNames: pmiInCutViews.GetValueOrDefault(viewName),
                        nxXcsViewOrigin: new Vector3d(origin.X * scaleFactor, origin.Y * scaleFactor, origin.Z * scaleFactor),
                        viewMatrix: viewMatrix,
                        cameraHeightMultiplier: cameraHeight);
                    // Add throws on a duplicate view id. The catch below then logs the error and
                    // skips only that view.
                    viewIdToCutViewsMap.Add(viewLinkId, cutViewInfo);
                }
                catch (Exception ex)
                {
                    // A failure in one view is logged and the loop moves on to the next view, so
                    // one bad view does not stop the others.
                    logger.Log(LogLevel.Error, "An exception occurred when exporting cut bodies from view: " + nxView.Name + ex);
                }
            }
        }

        private static void SaveAllParts()
        {
            using (logger.BeginScope(nameof(SaveAllParts)))
            {
                try
                {
                    var allNXParts = nxSession.Parts.ToArray();

                    logger.Log(LogLevel.Debug, allNXParts.Length + " parts to consider");
                    if (allNXParts.Length == 0)
                    {
                        return; // nothing to do
                    }

                    // first loop through look for readonly parts, save as normal, they will be marked as used for consortiums
                    foreach (Part child in nxSession.Parts)
                    {
                        using (logger.BeginScope("Considering part " + child))
                        {
                            // Parts that can be written are skipped here, because ForceSaveAll
                            // below saves them.
                            if (!child.IsReadOnly)
                            {
                                logger.Log(LogLevel.Debug, "Not ReadOnly . . . skipping");
                                continue;
                            }

                            // only need to do this if the file is readonly.  otherwise, just be done...but this stuff has to do with 5 generation consortiums                            

                            var childFullPath = child.FullPath;
                            var childFileName = Path.GetFileName(childFullPath);

                            var myReadOnlyDirectory = Path.Combine(Path.GetDirectoryName(childFullPath), "ReadOnly");
                            if (!Directory.Exists(myReadOnlyDirectory))
                            {
                                Directory.CreateDirectory(myReadOnlyDirectory);
                            }

                            var myReadOnlyWritePath = Path.Combine(myReadOnlyDirectory, childFileName);

                            // Any earlier copy is deleted first so that SaveAs can write a new
                            // file at this path.
                            if (File.Exists(myReadOnlyWritePath))
                            {
                                File.Delete(myReadOnlyWritePath);
                            }

                            if (child.SaveAs(myReadOnlyWritePath).NumberUnsavedParts > 0)
                            {
                                logger.Log(LogLevel.Warning, "Failure during read only part save : " + myReadOnlyWritePath);
                            }
                            else
                            {
                                // now clear the read only flag by deleting the original and moving out first save
                                File.Delete(childFullPath);
                                File.Move(myReadOnlyWritePath, childFullPath);
                            }

                            logger.Log(LogLevel.Debug, "next part");
                        }
                    }

                    logger.Log(LogLevel.Debug, allNXParts.Length + " separate child files considered, attempting ForceSaveAll");
                    // this stuff has to do with 5 generation consortiums
                    nxSession.Parts.SaveOptions.VisualizationData = true;
                    var saveStatus = nxSession.Parts.ForceSaveAll();

                    bool success = saveStatus.NumberUnsavedParts == 0;

                    logger.Log(LogLevel.Debug, "success = " + (success ? "T" : "F"));
                    if (!success)
                    {
                        logger.Log(LogLevel.Warning, "Number of unsaved parts: " + saveStatus.NumberUnsavedParts);
                        // loop over parts again, for the not saved ones, log some information                        
                        for (int partCounter = 0; partCounter < saveStatus.NumberUnsavedParts; partCounter++)
                        {
                            logger.Log(LogLevel.Warning, "Part [" + saveStatus.GetPart(partCounter) + "] " + saveStatus.GetPart(partCounter).FullPath + " was not saved, reason: " + saveStatus.GetStatus(partCounter));
                        }

                        logger.Log(LogLevel.Warning, "saveStatus.numberOfUnsavedObjects: " + saveStatus.NumberUnsavedObjects);
                    }
                    else
                    {
                        return;
                    }

                    // This is only reached when ForceSaveAll left parts unsaved. ProcessNXFile1953
                    // catches this ApplicationException to fall back to internal translation. The
                    // catch below logs it and rethrows it unchanged.
                    throw new ApplicationException("Part could not be saved.");
                }
                catch (Exception ex)
                {
                    logger.Log(LogLevel.Error, "exception: " + ex.Message);
                    throw;
                }
            }
        }

        private static void LoadPkModelAssembly()
        {
            var pkModelPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PkModel.dll");
            logger.Log(LogLevel.Debug, "Attempting to load assembly: " + pkModelPath);
            pkModelAssembly = Assembly.LoadFile(pkModelPath);
        }

        private static void SetUserSpecifiedLayerStateToVisible(Part nxPart)
        {
            IEnumerable<int> nxLayers = GetUserSpecifiedLayers(nxPart);
            if (!nxLayers.Any())
            {
                return;
            }

            var workLayer = nxPart.Layers.WorkLayer;

            var layerStateInfoList = new List<Layer.StateInfo>();
            foreach (int layer in nxLayers)
            {
                // The work layer is left out because its state cannot be changed this way. Only
                // the other requested layers are made visible.
                if (layer == workLayer)
                {
                    continue;
                }

                var layerStateInfo = new Layer.StateInfo
                {
                    Layer = layer,
                    State = Layer.State.Visible
                };

                layerStateInfoList.Add(layerStateInfo);
            }

            nxPart.Layers.ChangeStates(layerStateInfoList.ToArray());
        }

        private static void ensureLayoutL1IsActivePostNX11()
        {
            Part workPart = nxSession.Parts.Work;

            foreach (Layout layout in workPart.Layouts.ToArray())
            {
                // Only a closed layout named L1 is opened. If it is already open, or there is
                // none, nothing is changed.
                if (layout.Name == "L1" && !layout.DisplayStatus) // display status: T=Open, F=closed
                {
                    layout.Open();
                    return;
                }
            }
        }

        private static void ensureLayoutL1IsActivePreNX11()
        {
            // can't do this in this version, we'll just have to hope that the one you are looking for is active
        }

        private static void ensureLayoutL1IsActive()
        {
            logger.Log(LogLevel.Debug, "calling ensureLayoutL1IsActivePostNX11 ");
            ensureLayoutL1IsActivePostNX11();
        }

        /// <summary>
        /// Process the NX files.
        /// </summary>
        /// <param name="nxFileName">The NX file name.</param>
        /// <param name="jtFolderPath">The path to the folder where the JT file should be written to.</param>
        /// <returns>Whether operation is successful or not.</returns>
        private static bool ProcessNXFile1953(string nxFileName, string jtFolderPath)
        {
            using (logger.BeginScope("ProcessNXFile"))
            {
                try
                {
                    var nxFullFileName = Path.Combine(jtFolderPath, nxFileName);

                    LicenseManager nxLicense = nxSession.LicenseManager;
                    // The licenses are reserved before the part is loaded. All of them are
                    // released in the finally block on every path out of this method.
                    nxLicense.Reserve("gateway", null);
                    nxLicense.Reserve("solid_modeling", null);
                    nxLicense.Reserve("geometric_tol", null);
                    nxLicense.Reserve("assemblies", null);

                    var nxPart = LoadNXFile(nxFullFileName, jtFolderPath);

                    if (nxPart == null)
                    {
                        logger.Log(LogLevel.Error, "Part could not be loaded.");
                        return false;
                    }

                    // The layout and the layer visibility are set before the component, PMI and
                    // view data are gathered, so that the later steps see this display state.
                    ensureLayoutL1IsActive();

                    SetUserSpecifiedLayerStateToVisible(nxPart);

                    // NX2012+ new ability: per part level control of transparency vs facet mismatches
                    nxPart.Preferences.LineVisualization.CurveTolerance = 0.001; // default

                    // This must run before GetComponentAndPmiData.
                    LoadPkModelAssembly();

                    if (!GetComponentAndPmiData(nxPart))
                    {
                        return false;
                    }

                    RecordViewXYClips(nxPart);

                    using (logger.BeginScope(nameof(ProcessCutViews)))
                    {
                        ProcessCutViews(nxPart, jtFolderPath);
                    }

                    // The gathered component, PMI and cut-view data is sent before the part is
                    // saved.
                    SendData();

                    // issue with BOMViewer not launching during lightweight translations causes these to fail
                    // it seems in 1926, UPD_OP, which is forcing the bom to launch, is the cause 
                    // doesn't seem to be a problem until the jt_write of presgraph & facet happens
                    Environment.SetEnvironmentVariable("UGII_ALLOW_NGC_IN_UGOPEN", "no");

                    clientChannel.UpdateJtConfigFile(jtFolderPath, GetNXVersionNumber(), GetUserSpecifiedLayers(nxPart));
                    // This stays false unless SaveAllParts succeeds. It is only set to true when
                    // the external translation must still be run after this method.
                    needExternalJtTranslation = false;
                    
                    try
                    {
                        SaveAllParts();
                        needExternalJtTranslation = true;
                    }
                    catch (System.ApplicationException ex)
                    {
                        needExternalJtTranslation = false;
                        logger.Log(LogLevel.Information, "Failure during SaveAllParts: " + ex.Message + "Attempting internal translation");

                        // If the save failed but the internal translation works, the method
                        // returns false. The JT has then already been written, so the external
                        // step is not needed.
                        if (!TranslateNXFileToJtInternal(nxFileName, jtFolderPath))
                        {
                            string message = "Failure trying to Save All Parts before translation, and backup internal translation has also failed.";
                            var newEx = new Exception(message);
                            logger.Log(LogLevel.Error, message);
                            throw newEx;
                        }
                    }

                    if (needExternalJtTranslation)
                    {
                        logger.Log(LogLevel.Information, "Successful completion of ProcessNXFile");
                    }

                    return needExternalJtTranslation;
                }
                catch (NXOpen.NXException nxEx)
                {
                    logger.Log(LogLevel.Error, $"{nxEx.ErrorCode} {nxEx.Message}\n{nxEx.StackTrace}");
                    return false;
                }
                catch (Exception ex)
                {
                    logger.Log(LogLevel.Error, $"{ex.Message}\n{ex.StackTrace}");
                    return false;
                }
                finally
                {
                    // All parts are closed on every path, including after an exception, so the
                    // next file starts from an empty session.
                    CloseAllParts();

                    nxSession?.LicenseManager.ReleaseAll(null);
                }
            }
        }

        /// <summary>
        /// Interprets the search order from a string.
        /// </summary>
        /// <param name="refSetsSearchOrder">A semicolon separated list of either reference set names or RSO Base Options (As Saved, Entire Part, Empty, Use Model).</param>
        /// <returns>An enumerable of assembly load ref set preference keywords in the order specified.</returns>
        private static IEnumerable<string> GetReferenceSetsSearchOrder(string refSetsSearchOrder)
        {
            // With null or empty input, or input that is only semicolons, the result is just the
            // four base options in their default order.
            string[] inputStringComponents = string.IsNullOrEmpty(refSetsSearchOrder) ? null : refSetsSearchOrder.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            var searchOrderComponents = new List<string>();

            if (inputStringComponents != null)
            {
                foreach (var uncastedString in inputStringComponents)
                {
                    string modedString = uncastedString.Trim().ToUpper();

                    // recast anything in all caps to NXW casing
                    if (modedString == "AS SAVED")
                    {
                        searchOrderComponents.Add("As Saved");
                    }
                    else if (modedString == "ENTIRE PART")
                    {
                        searchOrderComponents.Add("Entire Part");
                    }
                    else if (modedString == "EMPTY")
                    {
                        searchOrderComponents.Add("Empty");
                    }
                    else if (modedString == "USE MODEL")
                    {
                        searchOrderComponents.Add("Use Model");
                    }
                    else
                    {
                        // Names that are not base options are kept upper-cased, so a set named
                        // "Body" is written as BODY.
                        searchOrderComponents.Add(modedString);
                    }
                }
            }

            // add missing RSO Base options to the end of the search list
            // missing RSO Base options will retain their default load priority after the non-RSO sets that have been explicitly specified
            if (!searchOrderComponents.Contains("As Saved"))
            {
                searchOrderComponents.Add("As Saved");
            }

            if (!searchOrderComponents.Contains("Entire Part"))
            {
                searchOrderComponents.Add("Entire Part");
            }

            if (!searchOrderComponents.Contains("Empty"))
            {
                searchOrderComponents.Add("Empty");
            }

            if (!searchOrderComponents.Contains("Use Model"))
            {
                searchOrderComponents.Add("Use Model");
            }

            return searchOrderComponents;
        }

        /// <summary>
        /// Update load_options.def file in the per-assembly output folder with the configuration from the Load Options panel in the Selmevex Dashboard.
        /// </summary>
        /// <param name="nxFilePath">The input full assembly path.</param>
        /// <param name="jtSubFolderPath">The target output folder for the JT translation executable that will use this config file.</param>
        private static void UpdateAssemblyLoadOptionsFile(string nxFilePath, string jtSubFolderPath)
        {
            //// OK, this file is a little cryptic, having both a long format and a short format for the keywords it uses to set
            //// off its syntax,. though the syntax is common across the file.  Simple logic is:
            //// If the $UGII_LOAD_OPTIONS is defined, this file is used, but ONLY IF the load_options.def file in the local assm path does NOT exist

            //// assm_path/load_options.def <-- the load_options file in your assembly's folder

            //// if (!assm_path/load_options.def)
            ////    $UGII_LOAD_OPTIONS        <-- the path from the environment variable named UGII_LOAD_OPTIONS

            //// 1. Try to find existing load_options file in the NX assembly folder
            string sourceLoadOptionsFile = "";
            string assemblyDirectory = Path.GetDirectoryName(nxFilePath);

            string defaultLoadOptionsPath = Path.Combine(assemblyDirectory, "load_options.def");
            if (File.Exists(defaultLoadOptionsPath))
            {
                sourceLoadOptionsFile = defaultLoadOptionsPath;
            }

            // 2. Only if none found (SOP - really only ever one...) seek the one identified by our environment variable
            if (string.IsNullOrEmpty(sourceLoadOptionsFile))
            {
                string globalLoadOptionsPath = "";

                try
                {
                    globalLoadOptionsPath = Environment.GetEnvironmentVariable("UGII_LOAD_OPTIONS");

                    if (!string.IsNullOrEmpty(globalLoadOptionsPath) && File.Exists(globalLoadOptionsPath))
                    {
                        sourceLoadOptionsFile = globalLoadOptionsPath;
                    }
                }
                catch (Exception ex)
                {
                    logger.Log(LogLevel.Warning, "WARNING: Failure while trying to read load_options file: " + ex.Message);
                }
            }

            // 3. Only if we haven't already found a file, do we seek the one shipped with the product, similar to the aframework preferences.def 
            if (string.IsNullOrEmpty(sourceLoadOptionsFile))
            {
                string defaultLoadOptionsFilePath = Path.Combine(CoreFileUtility.GetRootPath(), "load_options.def");

                if (File.Exists(defaultLoadOptionsFilePath))
                {
                    sourceLoadOptionsFile = defaultLoadOptionsFilePath;
                }
            }

            // This will be the target file for writes and renames
            string targetLoadOptionsFile = Path.Combine(jtSubFolderPath, "load_options.def");

            disableTabularNotesAndLegacyPMI = importOptions.DisableTablesAndLegacyPMI;

            // This method will ALWAYS return an array of ALL possible tokens (missing will be added to the end of list)
            IEnumerable<string> referenceSetSearchOrder = GetReferenceSetsSearchOrder(importOptions.ImportReferenceSetsOrder);

            StringBuilder sb = new StringBuilder();

            // If none of the three lookups found a file, sourceLoadOptionsFile is still empty here
            // and File.OpenText throws, so the caller gets the exception.
            using (StreamReader sr = File.OpenText(sourceLoadOptionsFile))
            {
                string preprocessString;
                while ((preprocessString = sr.ReadLine()) != null)
                {
                    // The matched keyword lines are rebuilt from the import options. All other
                    // lines are copied as they are, in their original order.
                    if (preprocessString.Contains("LoadOptions_ReferenceSets:"))
                    {
                        sb.Append("LoadOptions_ReferenceSets: ");
                        foreach (var item in referenceSetSearchOrder)
                        {
                            sb.Append("\"");
                            sb.Append(item);
                            sb.Append("\"");
                            sb.Append(" ");
                        }

                        sb.AppendLine();
                    }
                    else if (preprocessString.Contains("LoadOptions_ApplyAllLevels:"))
                    {
                        sb.Append("LoadOptions_ApplyAllLevels: ");
                        var keyword = importOptions.ApplyReferenceSetsToAllAssemblyLevels ? "YES" : "NO";
                        sb.Append(keyword);
                        sb.AppendLine();
                    }
                    else if (preprocessString.Contains("LoadOptions_LoadFailOption: "))
                    {
                        // This is the part that ensures that we never breakdown in an "Abort" situation because of the environment/global load options file
                        sb.Append("LoadOptions_LoadFailOption: ");
                        sb.Append("dont_abort");
                        sb.AppendLine();
                    }
                    else if (preprocessString.Contains("LoadOptions_SearchPaths: "))
                    {
                        var wholeString = preprocessString;

                        // .substring in C# needs (start, width) as parameters
                        var stringLength = wholeString.Length - 28 - 3; // original start is index 28 from prefix, the -3 is for the end of the line '"';\n'

                        // Skips the fixed 28-character prefix of the SearchPaths line and drops
                        // the last 3 characters, then splits on quotes so each quoted path becomes
                        // one piece. A line of exactly 31 characters leaves nothing, and a shorter
                        // line makes Substring throw, which nothing here catches.
                        var splat = wholeString.Substring(28, stringLength).Split('"');

                        List<string> mySearchPaths = new List<string>();
                        foreach (string current in splat)
                        {
                            if (string.IsNullOrWhiteSpace(current))
                            {
                                continue;
                            }

                            mySearchPaths.Add(current);
                        }

                        // if the host path is not present, add it
                        if (!mySearchPaths.Contains(assemblyDirectory))
                        {
                            mySearchPaths.Add(assemblyDirectory);
                        }

                        // promote our new extended modified searchpaths
                        searchPaths = mySearchPaths.ToArray();
                        // The line is written out unchanged. The extended list, including the
                        // added assembly folder, only reaches the process-wide searchPaths and
                        // never the written def file.
                        sb.AppendLine(wholeString);
                    }
                    else
                    {
                        sb.AppendLine(preprocessString);
                    }
                }
            }

            File.WriteAllText(targetLoadOptionsFile, sb.ToString(), System.Text.Encoding.UTF8);

            // searchPaths is only set while a SearchPaths line is processed. Without one it falls
            // back to just the assembly folder.
            if (searchPaths == null)
            {
                searchPaths = new List<string>() { assemblyDirectory }.ToArray();
            }
        }

        private static IEnumerable<int> GetUserSpecifiedLayers(Part nxPart)
        {
            var layerNumbers = new List<int>();
            var layerCategoryNames = importOptions.LayerCategoryFilter;
            if (string.IsNullOrEmpty(layerCategoryNames))
            {
                return layerNumbers;
            }

            string[] categoryNames = layerCategoryNames.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            // Look up names in the file
            Layer.Category[] nxLayerCategories = nxPart.LayerCategories.ToArray();

            foreach (string uncastedString in categoryNames)
            {
                var modCategoryName = uncastedString.Trim().ToUpper();
                // SingleOrDefault throws if two categories have the same name once upper-cased.
                // Names that are not found are logged and skipped.
                Layer.Category nxLayerCategory = nxLayerCategories.SingleOrDefault(c => c.Name.ToUpper() == modCategoryName);
                if (nxLayerCategory == null)
                {
                    logger.Log(LogLevel.Warning, "Invalid category name specified: " + uncastedString);
                    continue;
                }

                var memberLayers = nxLayerCategory.GetMemberLayers();

                // Union removes duplicates, so a layer that belongs to several categories is
                // listed only once.
                layerNumbers = layerNumbers.Union(memberLayers).ToList();
            }

            return layerNumbers;
        }

        private static void TranslateNXFileToJtExternal(string nxFileName, string jtFolderPath, string nxBaseDirectory)
        {
            using (logger.BeginScope(nameof(TranslateNXFileToJtExternal)))
            {
                var nxPvtransPath = Path.Combine(nxBaseDirectory, "pvtrans");
                var configFile = Path.Combine(jtFolderPath, "tessUG.config");
                var pvtransFile = Path.Combine(jtFolderPath, nxFileName);

                // The paths are quoted so that folders containing spaces reach the batch file as
                // single arguments.
                var args = "\"" + pvtransFile + "\" -noupdate -config=\"" + configFile + "\" -force_output_dir=\"" + jtFolderPath + "\" -honour_structure";
                using var process = new Process() { StartInfo = { CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, Arguments = args, UseShellExecute = true } };
                process.StartInfo.FileName = nxPvtransPath + Path.DirectorySeparatorChar + "run_ugtopv.bat";
                process.StartInfo.WorkingDirectory = jtFolderPath;
                process.Start();
                process.WaitForExit();

                var pvtransExitCode = process.ExitCode;
                // The result is only logged. Neither the exit code nor whether the file exists is
                // returned to the caller.
                var pvtransTranslationOutputOk = File.Exists(Path.Combine(jtFolderPath, Path.GetFileNameWithoutExtension(nxFileName) + ".jt"));

                logger.Log(LogLevel.Information, "Success? " + pvtransTranslationOutputOk + ", exit code: " + pvtransExitCode);
            }
        }

        private static bool TranslateNXFileToJtInternal(string nxFileName, string jtFolderPath)
        {
            using (logger.BeginScope(nameof(TranslateNXFileToJtInternal)))
            {
                string jtConfigFile = Path.Combine(jtFolderPath, "tessUG.config");
                string jtFile = Path.Combine(jtFolderPath, Path.GetFileNameWithoutExtension(nxFileName) + ".jt");

                JtCreator nxPvtrans = nxSession.PvtransManager.CreateJtCreator();

                nxPvtrans.IncludePmi = JtCreator.PmiOption.PartAndAsm;
                nxPvtrans.LighweightLabel = "JT_Facet";
                nxPvtrans.ConfigFile = jtConfigFile;
                nxPvtrans.AutolowLod = true;
                nxPvtrans.SmartLod = false;
                nxPvtrans.TessOption = JtCreator.TessellationOption.Simplified;
                nxPvtrans.PreciseGeom = true;
                nxPvtrans.MergeSheets = importOptions.MergeBodies;
                nxPvtrans.MergeSolids = importOptions.MergeBodies;

                nxPvtrans.ChordalOption = JtCreator.ChordalValue.Mm;

                nxPvtrans.ApplyPmi = false;
                nxPvtrans.JtWrite = JtCreator.FileWrite.Compressed;
                ListCreator nxTessList = nxPvtrans.NewLevel();
                nxTessList.TessOption = ListCreator.TessellationOption.Simplified;
                nxTessList.Chordal = importOptions.MeshChordHeightInMm;
                nxTessList.Angular = importOptions.MeshAngleTolerance;
                nxPvtrans.LodList.Append(nxTessList);
                nxPvtrans.OutputJtFile = jtFile; // Set up the JT file name
                try
                {
                    nxPvtrans.Commit(); // Translate the JT file
                }
                finally
                {
                    // Destroy is called after Commit, also when Commit throws.
                    nxPvtrans.Destroy();
                }

                bool isTranslationFileExisted = File.Exists(jtFile);

                logger.Log(LogLevel.Information, "Success? " + isTranslationFileExisted);

                return isTranslationFileExisted;
            }
        }

        private static int getPIDFrom_UGII_TMP_DIR()
        {
            var pidString = Environment.GetEnvironmentVariable("UGII_TMP_DIR");

            // This expects UGII_TMP_DIR to contain "_LOG" with the pid as the digits between the
            // last "_" before it and "_LOG". For example, "X_1234_LOG" gives 1234. If the variable
            // is missing or has another shape, this throws.
            var logIndex = pidString.IndexOf("_LOG");
            var pidSansLog = pidString.Substring(0, logIndex);

            var firstCharOfDigits = pidSansLog.LastIndexOf("_") + 1;
            var numberOfDigits = logIndex - firstCharOfDigits;

            return int.Parse(pidSansLog.Substring(firstCharOfDigits, numberOfDigits));
        }

        /// <summary>
        /// Setup the client service.
        /// </summary>
        private static void SetUpServiceClient()
        {
            try
            {
                // 1.1) Create a Named pipe Binding
                var binding = new NetNamedPipeBinding();
                // make sure we can send large objects
                binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                binding.SendTimeout = TimeSpan.FromMinutes(15); // this may take some time and weigh heavily upon system load, we don't want it timing out.
                binding.MaxReceivedMessageSize = int.MaxValue;
                binding.MaxBufferSize = int.MaxValue;
                binding.TransferMode = TransferMode.Streamed; // Mono's pipe client works only in streamed mode

                var myPid = getPIDFrom_UGII_TMP_DIR().ToString(CultureInfo.InvariantCulture);

                // 1.2) Create Named pipe Channel Factory
                pipeFactory = new ChannelFactory<INXAdvancedFormatService>(binding, new EndpointAddress("net.pipe://localhost/NXAdvanced/" + myPid + "/CoreNXOpenTranslatorService"));
                foreach (System.ServiceModel.Description.OperationDescription op in pipeFactory.Endpoint.Contract.Operations)
                {
                    System.ServiceModel.Description.DataContractSerializerOperationBehavior dataContractBehavior =
                        op.Behaviors.Find<System.ServiceModel.Description.DataContractSerializerOperationBehavior>();
                    if (dataContractBehavior != null)
                    {
                        dataContractBehavior.MaxItemsInObjectGraph = int.MaxValue;
                    }
                }

                // 1.3) Create pipe client channel
                clientChannel = pipeFactory.CreateChannel();

                // The logger is only replaced once the channel exists. If setup fails, the logger
                // set earlier stays in use.
                logger = new NXFormatServiceLogger(clientChannel, allowDebugPrint ? LogLevel.Debug : LogLevel.Information);
            }
            catch (Exception)
            {
                // the servicemanager might have dropped the client pipe before we initialized it, we're just going to have
                // to eat this exception and move on to the next task.
                Console.WriteLine("An error occurred while connecting to NXOpenTranslator service.");
            }
        }

        /// <summary>
        /// Set up the logging document.
        /// </summary>
        private static void SetUpLoggingDocument()
        {
            // Preferences
            var preferences = Selmevex.Core.Framework.Preferences.Documents.PreferencesUtility.Instance.GetPreferences();
            LoggingDocument.Instance.SetPreferences(preferences);
            LoggingDocument.Instance.SetApplicationType(LoggingApplicationType.Slave);

            // Event log
            var eventLogConnector = new Selmevex.Core.Framework.Connectors.CoreEventLogConnector();
            LoggingDocument.Instance.SetEventLogConnector(eventLogConnector);

            // File log
            var fileLogConnector = new Selmevex.Core.Framework.Connectors.CoreFileConnector();
            LoggingDocument.Instance.SetFileLogConnector(fileLogConnector);

            //// Log entry format for NX client.
            var logEntryFormat = new Selmevex.Core.Framework.Logging.Formats.CoreLogEntryFormat();
            LoggingDocument.Instance.SetLogEntryFormat(logEntryFormat);
            logger = LoggingDocument.Instance;
        }

        /// <summary>
        /// Determines what happens with an assembly in memory when it is unloaded
        /// </summary>
        /// <param name="argument">An optional argument from the command line.</param>
        /// <returns>An integer corresponding to one of the following:
        ///     Options.UnloadOptionsUnload
        ///     Options.UnloadOptionsEndSession    
        ///     Options.UnloadOptionsKeepInMemory  
        ///     Options.UnloadOptionsSelective     
        ///     Options.UnloadOptionsKeepSelected
        /// </returns>
        public static int GetUnloadOption(string argument)
        {
            // The argument is ignored and the value is always 1.
            return 1;
        }

        private static void ListenForParentProcessExit(object inObjectState)
        {
            int parentPid = (int)inObjectState;
            // This checks every 30 seconds whether the parent is still running. Once the parent is
            // gone, GetProcessById throws and this process exits with code 1.
            while (true)
            {
                try
                {
                    Process parentProcess = Process.GetProcessById(parentPid);
                    parentProcess.Dispose(); // Mono finds an ended process alive through a handle left open
                }
                catch
                {
                    break;
                }

                Thread.Sleep(30000);
            }

            Environment.Exit(1);
        }
    }
}
