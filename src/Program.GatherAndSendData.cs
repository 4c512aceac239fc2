/*
 * Collects data from the open NX part or assembly into shared static maps, then pushes each
 * non-empty map to the client channel. GetComponentAndPmiData is the entry point. It first builds
 * the cut-body face map and stores the part's component assembly in rootCompAssy. For an assembly
 * it then processes explosion tracelines, tags the part with the root component id and walks the
 * component tree through AddAssemblyInfo. A single part goes to ProcessPart instead. SendData is
 * meant to run after gathering, because it only reads those shared maps, and it sends nothing when
 * clientChannel is null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using System.ServiceModel;
using System.ServiceModel.Channels;


using System.Text.RegularExpressions;
using System.Windows.Forms;

using Selmevex.Core.Framework.Formats;

using Microsoft.Extensions.Logging;

using NXOpen;
using NXOpen.Annotations;
using NXOpen.Assemblies;
using NXOpen.Utilities;

using Annotation = NXOpen.Annotations.Annotation;
using Block = NXOpen.Block;
using Body = NXOpen.Body;
using CartesianCoordinateSystem = NXOpen.CartesianCoordinateSystem;
using Curve = NXOpen.Curve;
using Direction = NXOpen.Direction;
using Edge = NXOpen.Edge;
using EdgeType = NXOpen.EdgeType;
using Extrude = NXOpen.Features.Extrude;
using Face = NXOpen.Face;
using Feature = NXOpen.Features.Feature;
using FeatureCollection = NXOpen.Features.FeatureCollection;
using FeatureSign = NXOpen.Features.FeatureSign;
using GeometricUtilities = NXOpen.GeometricUtilities;
using Group = NXOpen.Group;
using Layer = NXOpen.Layer;
using Line = NXOpen.Line;
using NXString = NXOpen.NXString;
using Point = NXOpen.Point;
using Session = NXOpen.Session;
using Tag = NXOpen.Tag;
using Traceline = NXOpen.Traceline;
using Update = NXOpen.Update;
using UFConstants = NXOpen.UF.UFConstants;
using View = NXOpen.View;

namespace Selmevex.Core.Component.Cad.Implementation.Formats;
using Component = NXOpen.Assemblies.Component;

public static partial class Program
{
#region pipe and data exchanging code

    /// <summary>
    /// Each category is sent only when its map has entries, so empty categories cause no channel
    /// call, and every call goes through the one clientChannel in the fixed order below.
    /// </summary>
    private static void SendData()
    {
        using var logScope = logger.BeginScope(nameof(SendData));

        if (clientChannel is not null)
        {
            
            
            if (componentIdToAttributesMap.Count > 0)
            {
                logger.Log(LogLevel.Debug, $"calling AddComponentAttributes");
                clientChannel.AddComponentAttributes(componentIdToAttributesMap);
                
            }
            if (componentIdToPartListsMap.Count > 0)
            {
                logger.Log(LogLevel.Debug, $"calling AddPartLists");
                clientChannel.AddPartLists(componentIdToPartListsMap);
                
            }
            if (componentIdToViewsMap.Count > 0)
            {
                logger.Log(LogLevel.Debug, $"calling AddHideShowStatesForViews");
                // filter out duplicate entries
                Dictionary<string, ModelingView> globalViewNameToViewMap = new();
                // Inverts viewToGlobalViewNameMap so a global view name can lead back to its view;
                // for a global name shared by two views, the first one enumerated is kept and the
                // later one is only logged.
                foreach (KeyValuePair<ModelingView, string> kvp in viewToGlobalViewNameMap)
                {
                    ModelingView view = kvp.Key;
                    string globalViewName = kvp.Value;
                    if (!globalViewNameToViewMap.ContainsKey(globalViewName))
                    {
                        globalViewNameToViewMap.Add(globalViewName, view);
                        continue;
                    }
                    logger.Log(LogLevel.Warning, $"Duplicate viewName: {globalViewName} found.  Shouldn't happen");
                }

                // Tracks views across all components so each view's hide/show state is sent at
                // most once; a later component naming the same view takes the skip below.
                HashSet<ModelingView> viewsSent = new HashSet<ModelingView>();
                // Filled per component with local view name to global view name pairs, and sent
                // once at the end, after every component's hide/show states.
                Dictionary<uint, Dictionary<string, string>> componentIdToViewNameToGlobalViewNameMap = new();
                foreach (KeyValuePair<uint, Dictionary<string, HashSet<NXViewHideShowInfo>>> kvp in componentIdToViewsMap)
                {
                    uint componentId = kvp.Key;
                    logger.Log(LogLevel.Debug, $"    componentId: {componentId}");
                    if (!componentIdToViewNameToGlobalViewNameMap.TryGetValue(componentId, out Dictionary<string, string>? viewNameToGlobalViewNameMap))
                    {
                        viewNameToGlobalViewNameMap = new Dictionary<string, string>();
                        componentIdToViewNameToGlobalViewNameMap.Add(componentId, viewNameToGlobalViewNameMap);
                    }
                    foreach (KeyValuePair<string, HashSet<NXViewHideShowInfo>> kvp2 in kvp.Value)
                    {
                        string globalViewName = kvp2.Key;
                        // Every global view name in componentIdToViewsMap must also be a value in
                        // viewToGlobalViewNameMap, or this indexer throws KeyNotFoundException and
                        // stops the sending.
                        ModelingView view = globalViewNameToViewMap[globalViewName];
                        string viewName = view.Name;
                        
                        if (viewsSent.Contains(view))
                        {
                            logger.Log(LogLevel.Debug, $"Skipping view already sent: {view} corresponds to {globalViewName}");
                            continue;
                        }
                    
                        NXViewHideShowInfo[] viewHideShowInfos = kvp2.Value.ToArray();
                        // A view whose only hide/show entry shows the component's own group adds
                        // nothing beyond the component itself. For example, component 42 with one
                        // entry whose visibleGroupId is 42 is skipped. The skip happens before the
                        // view joins viewsSent, so another component can still send it.
                        if (viewHideShowInfos.Length == 1 && viewHideShowInfos[0].visibleGroupId == componentId)
                        {
                            logger.Log(LogLevel.Debug, $"View {globalViewName} only contains componentId -- skipping . . .");
                            continue;
                        }
                        
                        // The view is marked as sent before the rename, so if the rename below
                        // fails the view is neither sent here nor retried for a later component.
                        viewsSent.Add(view);
                        // An unnamed view takes its global view name as its real NX name, so the
                        // local name recorded and sent is never empty.
                        if (string.IsNullOrEmpty(viewName))
                        {
                            viewName = globalViewName;  // a little extra naming support (in Selmevex WebApp, unnamed views show up as "")
                            try
                            {
                                view.SetName(viewName);
                            }
                            catch (Exception e)
                            {
                                logger.Log(LogLevel.Error, $"failure to rename an unnamed view :{view} . . . skipping.\n   reason: {e.Message}");
                                continue;
                            }
                            
                        }
                        logger.Log(LogLevel.Debug, $"        viewName: {viewName} globalViewName: {globalViewName}");
                        // Only the first global view name seen for a local view name is stored;
                        // later matches leave the map entry as it was.
                        if (viewNameToGlobalViewNameMap.TryGetValue(viewName, out string? previousGlobalViewName))
                        {
                            previousGlobalViewName = globalViewName;
                        }
                        else
                        {
                            viewNameToGlobalViewNameMap.Add(viewName, globalViewName);                            
                        }

                        // Only the exact, case-sensitive value "true" picks one channel call per
                        // hide/show entry. Any other value, such as "True", or an unset variable
                        // sends the whole set in one array call instead.
                        string? removeExtremeFileBottleNeck = Environment.GetEnvironmentVariable("SELMEVEX_REMOVEEXTREMEFILEBOTTLENECK");
                        if (!string.IsNullOrEmpty(removeExtremeFileBottleNeck) && removeExtremeFileBottleNeck.Equals("true"))
                        {
                            foreach (NXViewHideShowInfo viewHideShowInfo in kvp2.Value)
                            {
                                if (allowDebugPrint)
                                {
                                    string debugString = $"            {viewHideShowInfo.visibleEntityType} ids: ";
                                    foreach (uint id in viewHideShowInfo.visibleEntityIds)
                                    {
                                        debugString += $"{id} ";
                                    }

                                    logger.Log(LogLevel.Debug, debugString);

                                }
                                clientChannel.AddHideShowStatesForViews(componentId, globalViewName, viewHideShowInfo);
                            }
                        }
                        else
                        {
                            NXViewHideShowInfo[] viewHideShowInfoArray = kvp2.Value.ToArray();
                            // The per-entry id dump and the body count run only when
                            // allowDebugPrint is set; they don't change what is sent.
                            if (allowDebugPrint)
                            {
                                int numberOfVisibleBodies = 0;
                                foreach (NXViewHideShowInfo viewHideShowInfo in viewHideShowInfoArray)
                                {
                                    if (viewHideShowInfo.visibleEntityType == NXEntityType.Body)
                                    {
                                        numberOfVisibleBodies++; // for debug breakpoint
                                    }

                                    string debugString = $"            {viewHideShowInfo.visibleEntityType} ids: ";
                                    foreach (uint id in viewHideShowInfo.visibleEntityIds)
                                    {
                                        debugString += $"{id} ";
                                    }

                                    logger.Log(LogLevel.Debug, debugString);
                                }

                                logger.Log(LogLevel.Debug, $"Num Visible Bodies in view: {numberOfVisibleBodies}");
                            }
                            clientChannel.AddArrayOfHideShowStatesForViews(componentId, globalViewName, viewHideShowInfoArray);
                        }
                        
                    }
                }

                // Sent after the loop so the receiver gets the full per-component name map in a
                // single call.
                clientChannel.AddComponentIdToViewNameToGlobalViewNameMap(componentIdToViewNameToGlobalViewNameMap);

            }
            
            if (allAssociations.Count>0)
            {
                logger.Log(LogLevel.Debug, $"calling AddPmiAssociations");
                clientChannel.AddPmiAssociations(allAssociations);
            }

            if (cadIdToCustomNamesMap.Count > 0)
            {
                logger.Log(LogLevel.Debug, $"calling AddCustomNames");
                clientChannel.AddCustomNames(cadIdToCustomNamesMap);
                
            }
            if (componentIdToWireFrameGeometryMap.Count>0)
            {
                logger.Log(LogLevel.Debug, $"calling AddWireFrameGeometry");
                clientChannel.AddWireFrameGeometry(componentIdToWireFrameGeometryMap);
            }

            // The PMI attribute map comes from SemanticPmi rather than a field here and is fetched
            // once for the count test and again for the call.
            if (SemanticPmi.GetPmiIdToPmiAttributesMap().Count > 0)
            {
                logger.Log(LogLevel.Debug, $"calling AddPmiAttributes");
                clientChannel.AddPmiAttributes(SemanticPmi.GetPmiIdToPmiAttributesMap());
            }

            if (viewIdToCutViewsMap.Count > 0)
            {
                logger.Log(LogLevel.Debug, $"calling AddCutViewInfo");
                clientChannel.AddCutViewInfo(viewIdToCutViewsMap);
            }
            
            if (viewIdToXYClipsMap.Count > 0)
            {
                logger.Log(LogLevel.Debug, $"calling AddViewXYClips");
                clientChannel.AddViewXYClips(viewIdToXYClipsMap);                
            }

            if (componentIdToMissingPmiIdMap.Count > 0)
            {
                logger.Log(LogLevel.Debug, $"calling AddMissingPmiIds");
                clientChannel.AddMissingPmiIds(componentIdToMissingPmiIdMap);
            }
            if (componentIdToCompositeNameAndCompositeMap.Count > 0)
            {
                logger.Log(LogLevel.Debug, $"calling AddCompositePMIs for {componentIdToCompositeNameAndCompositeMap.Count} components");
                foreach (KeyValuePair<uint, Dictionary<string, CompositePMI>> kvp in componentIdToCompositeNameAndCompositeMap)
                {
                    logger.Log(LogLevel.Debug, $"    componentId {kvp.Key} has {kvp.Value.Count} compositePMIs");
                }

                clientChannel.AddCompositePMIs(componentIdToCompositeNameAndCompositeMap);
            }
            if (entityIdToOriginalName.Count > 0)
            {
                // for any entity where the Attribute ID "NAME" denotes one of the SELMEVEX group types, we convert NAME
                // to a sanitized name.   While the below info is unnecessary, it could help in debugging, so I'm keeping it in 
                logger.Log(LogLevel.Debug, $"calling AddEntityIdToOriginalName for {entityIdToOriginalName.Count} entities");
                clientChannel.AddEntityIdToOriginalName(entityIdToOriginalName);
            }

            if (nonGeometricComponentIds.Count > 0)
            {
                logger.Log(LogLevel.Debug, $"calling AddNonGeometricComponentIdToAttributes for {nonGeometricComponentIds.Count} non-geometric Components");
                clientChannel.AddNonGeometricComponentIds(nonGeometricComponentIds);
            }
        }
    }
#endregion

    /// <summary>
    /// Returns true with faceId set to the digits captured by the "id" group. For a journal
    /// identifier containing "FACE 57", faceId becomes 57. On no match it returns false with faceId
    /// left at 0.
    /// </summary>
    private static bool GetJournalFaceId(Regex journalIdExtracter, string journalIdentifier, out uint faceId)
    {
        faceId = 0;
        try
        {
            Match match = journalIdExtracter.Match(journalIdentifier);
            if (!match.Success) // only happens if journalIdentifier has weird format -- no changes in 2305
            {
                return false;
            }

            // uint.Parse throws OverflowException for digit runs above uint.MaxValue; the catch
            // below turns that into a false result.
            faceId = uint.Parse(match.Groups["id"].Value);
            return true;

        }
        catch (Exception)  // NX exception holding the bag
        {
            return false;
        }
    }

    /// <summary>
    /// Runs only when cut views are being imported. For each unsuppressed cut body it groups the
    /// body's faces by the face id parsed from their journal identifiers. Faces whose identifier
    /// doesn't match are left out of the map.
    /// </summary>
    private static void PopulateCutBodyFaceIdsMap(Part nxPart)
    {
        if (!importOptions.ImportCutViews)
        {
            return;
        }
        CutViewCollection cutViews = nxPart.CutViews;
        // If the body is a result of cut view section, the faces comes with "CUT" besides the previous face id.
        // regex gets the non-cut integer right after "FACE".
        // Note: There are multiple white spaces inside the parentheses that serves as the matching group border. 
        Regex journalIdExtracter = new Regex(@"FACE (?<id>\d+) *", RegexOptions.Compiled);
        
        foreach (Body body in nxPart.Bodies)
        {
            // Bodies that aren't cut bodies are skipped, so only cut bodies get an entry in
            // cutBodyIdToFacesMap.
            if (!cutViews.IsCutBody(body))
            {
                continue;
            }
            if (nxPart.Features.GetAssociatedFeature(body).Suppressed)
            {
                continue;
            }
            uint cutBodyId = GetEntityId(body);
            Dictionary<uint, List<Face>> faceIdToCutFacesMap = new();
            Face[] bodyFaces = body.GetFaces();
            foreach (Face cutFace in bodyFaces)
            {
                if (GetJournalFaceId(journalIdExtracter, cutFace.JournalIdentifier, out uint faceId))
                {
                    // Several cut faces can carry the same source id; two faces both parsed as 57
                    // end up in one list under key 57.
                    if (faceIdToCutFacesMap.TryGetValue(faceId, out List<Face> cutFaces))
                    {
                        cutFaces.Add(cutFace);
                    } else
                    {
                        faceIdToCutFacesMap.Add(faceId, new List<Face>(){cutFace});
                    }
                }
            }
            // Dictionary.Add throws ArgumentException if this body id is already a key, so a
            // part's cut bodies must not already be in the map when this runs.
            cutBodyIdToFacesMap.Add(cutBodyId, faceIdToCutFacesMap);
        }
    }
    
    /// <summary>
    /// For every traceline, the traceline's display settings are copied onto its shape curve. The
    /// curve is then recorded against each view of the part that shows the traceline's explosion,
    /// in both view-to-curves and curve-to-views form. Finally the curve is filed under a group
    /// named from the sorted list of those views.
    /// </summary>
    static void ProcessExplosions(Part nxPart)
    {
        using var logScope = logger.BeginScope(nameof(ProcessExplosions));
        if (nxPart == null || rootCompAssy == null)
        {
            return;
        }
        // Falls back to the part's own id when there is no root component, so the group builder
        // data is keyed by the part itself in that case.
        uint rootComponentId = rootCompAssy.RootComponent is null ? GetEntityId(nxPart) : GetEntityId(rootCompAssy.RootComponent);
        // One SupplementalGeometryGroupBuilderData per root component id is created on first use
        // and shared with later passes that look it up by the same id.
        if (!componentIdToGroupBuilderData.TryGetValue(rootComponentId, out SupplementalGeometryGroupBuilderData groupBuilderData))
        {
            groupBuilderData = new SupplementalGeometryGroupBuilderData();
            componentIdToGroupBuilderData.Add(rootComponentId, groupBuilderData);
        }

        // for sure we have a rootComponent, but do we have explosions? let's see one at a time
        Dictionary<string, ModelingView> viewNameToViewMap = GetViewNameToViewMapForPart(nxPart);
        
        foreach (Traceline traceline in nxPart.Tracelines)
        {
            Explosion explosion = traceline.AskExplosion();

            Curve curve = traceline.AskShape();
            // Tracelines without a shape curve contribute nothing and are skipped.
            if (curve is null)
            {
                continue;
            }
            // Copies color, font and width so the curve that is recorded looks like the traceline
            // it stands for.
            curve.Color = traceline.Color;
            curve.LineFont = traceline.LineFont;
            curve.LineWidth = traceline.LineWidth;
            
            // this is the test for successfully becoming "visible" -- not much ugly, long-winded code COULD be slimmed down
            // but in this case we don't trust NX and want it in more mutli-step form for future maintenance
            List<string> viewThatTracelineVisibleInNames = new();
            foreach (KeyValuePair<string, ModelingView> kvp in viewNameToViewMap)
            {
                string viewName = kvp.Key;
                ModelingView view = kvp.Value;
                Tag explosionTag;
                // Asks which explosion each view displays; only views whose explosion tag equals
                // the traceline's explosion receive the curve.
                ufSession.Assem.AskViewExplosion(view.Tag, out explosionTag);
                if (explosionTag != explosion.Tag)
                {
                    continue; // explosion state is not the same
                }
                // The view-to-curves map is keyed by view.Name, while the curve-to-views list and
                // the group name below use the key from viewNameToViewMap.
                if (!groupBuilderData.viewNameToSupplementalGeometryNotInPmiMap
                                     .TryGetValue(view.Name, out List<NXObject> curves))
                {
                    curves = new List<NXObject>();
                    groupBuilderData.viewNameToSupplementalGeometryNotInPmiMap.Add(view.Name, curves);
                }

                // The Contains checks keep every list free of duplicates, so repeated matches
                // leave each list unchanged.
                if (!curves.Contains(curve))
                {
                    curves.Add(curve);
                }

                if (!groupBuilderData.supplementalGeometryNotInPmiToViewNameMap.TryGetValue(
                        curve, out List<string> curveViewNames))
                {
                    curveViewNames = new List<string>();
                    groupBuilderData.supplementalGeometryNotInPmiToViewNameMap.Add(curve, curveViewNames);
                }

                if (!curveViewNames.Contains(viewName))
                {
                    curveViewNames.Add(viewName);
                }

                if (!viewThatTracelineVisibleInNames.Contains(viewName))
                {
                    viewThatTracelineVisibleInNames.Add(viewName);
                }
                
            }
            if (viewThatTracelineVisibleInNames.Count > 0)
            {
                // Sorting makes the group name independent of dictionary order. For views "Top"
                // and "Front", the name is the prefix, then "Front", a separator, "Top" and a
                // closing separator, because every view name is followed by one.
                viewThatTracelineVisibleInNames.Sort();
                string groupName = selmevexViewGroupPrefix;
                groupName = viewThatTracelineVisibleInNames.Aggregate(groupName,
                    (current, viewName) => current + (viewName + selmevexNameSeparator));
                logger.Log(LogLevel.Debug,
                    $"ViewNames in which traceline: {traceline}is visible: {groupName}");
                List<NXObject> geometry = null;
                if (!groupBuilderData.groupNameToSupplementalGeometryMap.TryGetValue(groupName, out geometry))
                {
                    geometry = new List<NXObject>();
                    groupBuilderData.groupNameToSupplementalGeometryMap.Add(groupName, geometry);
                }
                if (!geometry.Contains(curve))
                {
                    geometry.Add(curve);
                }
            }
        }
    }
    /// <summary>
    /// Returns false when an assembly traversal or single-part processing reports failure, or when
    /// any exception is caught and logged. rootCompAssy must be set before ProcessExplosions runs,
    /// because ProcessExplosions reads it.
    /// </summary>
    static bool GetComponentAndPmiData(Part nxPart)
    {
        using var logScope = logger.BeginScope(nameof(GetComponentAndPmiData) + " for part " + nxPart);
        bool success = true;
        try
        {
            PopulateCutBodyFaceIdsMap(nxPart);
            logger.Log(LogLevel.Debug, $"completed PopulateCutBodyFaceIdsMap");
            rootCompAssy = nxPart.ComponentAssembly;
            // Stays null for a single part; for an assembly it holds the session's display part
            // from before the traversal, so that part can be restored afterwards.
            Part displayPart = null;
            if (rootCompAssy.RootComponent != null)
            {
                if (clientChannel is not null)
                {
                    clientChannel.IsAssemblyImport = true;
                }

                logger.Log(LogLevel.Debug, $"processing an assembly");
                ProcessExplosions(nxPart);
                logger.Log(LogLevel.Debug, $"explosions processed");
                uint rootComponentId = GetEntityId(rootCompAssy.RootComponent);
                // The root component id is written as an invariant-culture string, so the
                // attribute value doesn't change with the machine's number formatting.
                nxPart.SetUserAttribute("ANARKID", -1, rootComponentId.ToString(CultureInfo.InvariantCulture),
                    Update.Option.Now);
                logger.Log(LogLevel.Debug, $"SelmevexId set for rootComponent {rootComponentId}");

                displayPart = nxSession.Parts.Display;
                // The display part is restored only when the traversal succeeds; on failure the
                // method returns false without restoring it.
                if (AddAssemblyInfo(rootCompAssy.RootComponent, null))
                {
                    if (displayPart is not null)
                    {
                        logger.Log(LogLevel.Debug, $"settingDisplay for {displayPart}");
                        nxSession.Parts.SetDisplay(displayPart, false, false, out _);
                    }
                }else
                {
                    return false;
                }
            }
            else
            {
                if (clientChannel is not null)
                {
                    clientChannel.IsAssemblyImport = false;
                }

                logger.Log(LogLevel.Debug, $"processing a single part");
                // A single part has no root component, so the attribute holds the part's own
                // entity id instead.
                nxPart.SetUserAttribute("ANARKID", -1, GetEntityId(nxPart).ToString(CultureInfo.InvariantCulture), Update.Option.Now);
                if (!ProcessPart(nxPart, null, true))
                {
                    logger.Log(LogLevel.Error, $"failed to process NX Part [{nxPart}]");
                    return false;
                }
            }
        }
        catch (NXException nxex)
        {
            success = false;
            logger.Log(LogLevel.Error, nxex.ErrorCode + " " + nxex.Message + "\n" + nxex.StackTrace);
        }
        catch (Exception ex)
        {
            success = false;
            logger.Log(LogLevel.Error, ex.Message + "\n" + ex.StackTrace);
        }
        
        return success;
    }

    /// <summary>
    /// Runs three passes in order. First, instance attributes are collected for the whole tree.
    /// Next, the component map is built. Last, the PMI traversal runs with a fresh skip set, and
    /// its result becomes the return value.
    /// </summary>
    static bool AddAssemblyInfo(Component component, Component parentComponentOrNullIfTopLevel)
    {
        bool isTopLevel = parentComponentOrNullIfTopLevel == null;
        using var logScope = logger.BeginScope($"AddAssemblyInfo for component: {component} parentComponent: {parentComponentOrNullIfTopLevel} topLevel? {(isTopLevel ? "yes" : "no")}");

        TraverseAssemblyAttributes(component, parentComponentOrNullIfTopLevel);

        BuildComponentMap(component);
	    HashSet<uint> partsToSkipAssemblyPmiRetrieval = new HashSet<uint>();
        return TraverseAssemblyPmi(component, isTopLevel, partsToSkipAssemblyPmiRetrieval);
    }
    
    /// <summary>
    /// Depth-first pre-order walk, so a component's attributes are collected before its children's.
    /// Each child receives its parent, and recursion depth equals the assembly depth.
    /// </summary>
    static void TraverseAssemblyAttributes(Component component, Component parentComponentOrNullIfTopLevel)
    {
        CollectInstanceAttributes(component, parentComponentOrNullIfTopLevel);
        foreach (Component child in component.GetChildren())
        {
            TraverseAssemblyAttributes(child, component);
        }
    }
    /// <summary>
    /// Closes every open part, including modified ones. Any exception is swallowed, so callers
    /// can't tell whether the close succeeded.
    /// </summary>
    static void CloseAllParts()
    {
        try
        {
            nxSession.Parts.CloseAll(BasePart.CloseModified.CloseModified, null);
        }
        catch (Exception)
        {
            // ignored      
        }
    }
    /// <summary>
    /// Maps each cut view name to the ids of PMI display instances shown in it. An instance shown
    /// in two cut views is listed under both names, and views that aren't cut views are ignored.
    /// </summary>
    static Dictionary<string, List<uint>> GetPmiInCutViews(Part nxPart)
    {
        Dictionary<string, List<uint>> viewNameToPmiIdsMap = new Dictionary<string, List<uint>>();
        
        foreach (Pmi pmi in nxPart.PmiManager.Pmis)
        {
            Annotation[] pmiInstances = pmi.GetDisplayInstances();
            foreach (Annotation pmiInstance in pmiInstances)
            {
                uint pmiId = GetEntityId(pmiInstance);
                ModelingView[] views = pmiInstance.GetViews();
                foreach (ModelingView view in views)
                {
                    if (view is CutView cutView)
                    {
                        // Cut views sharing a name are merged into one list under that name.
                        if (viewNameToPmiIdsMap.TryGetValue(cutView.Name, out List<uint> pmiIds))
                        {
                            pmiIds.Add(pmiId);
                        }
                        else
                        {
                            viewNameToPmiIdsMap.Add(cutView.Name, new List<uint>() { pmiId });
                        }
                    }
                }
            }
        }

        return viewNameToPmiIdsMap;
    }
    
    /// <summary>
    /// For each view of the part, the view's XY clip is read and two of its four values are stored,
    /// scaled by the part's scale factor and keyed by view id. Add throws on a repeated view id, so
    /// this should run once per part.
    /// </summary>
    static void RecordViewXYClips(Part nxPart)
    {
        double scaleFactor = GetScaleFactor(nxPart);
        logger.Log(LogLevel.Debug, $"Dump nxPart Views");
        foreach (View view in nxPart.Views)  // doesn't include cut and flattened views, so won't contribute to extra work in case of anything but the root part
        {
            using var logScope = logger.BeginScope($"View name = {view.Name}");
            // The customer default is read again for every view. If the string doesn't parse,
            // TryParse sets scaleAdjustment to the enum's zero value.
            ufSession.UF.GetCustomerDefault("UG_viewFittingOption", 0, out string viewFitOption);
            logger.Log(LogLevel.Debug, $"viewFitOption = {viewFitOption}");
            View.ScaleAdjustment scaleAdjustment = 0;
            Enum.TryParse(viewFitOption, out scaleAdjustment);
            logger.Log(LogLevel.Debug, $"Scale Adjustment = {scaleAdjustment}");

            logger.Log(LogLevel.Debug, $"Origin {view.Origin}");
            logger.Log(LogLevel.Debug, $"Scale {view.Scale}");
            logger.Log(LogLevel.Debug, $"Matrix {view.Matrix}");
            double[] xyClip = new double[4];
            ufSession.View.AskXyClip(view.Tag, xyClip);
            logger.Log(LogLevel.Debug, $"XYClip = {xyClip[0]} {xyClip[1]} {xyClip[2]} {xyClip[3]}");
            logger.Log(LogLevel.Debug, $"XYratio = {xyClip[1] / xyClip[3]}");
            // Only elements 1 and 3 of the clip are kept, each multiplied by scaleFactor. Values
            // of 100 and 50 with a factor of 2 are stored as 200 and 100, while the ratio logged
            // above uses the unscaled values.
            NXViewXYClips viewXYClips = new NXViewXYClips(view.Name, scaleFactor*xyClip[1], scaleFactor*xyClip[3]);
            viewIdToXYClipsMap.Add(GetEntityId(view), viewXYClips);
        }
    }
}
