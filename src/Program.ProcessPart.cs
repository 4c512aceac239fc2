/*
 * Gathers PMI and supplemental-geometry data from NX parts and records which assembly components
 * show in each modeling view, filling shared dictionaries that later steps read. ProcessPart
 * drives the work for one part: it sets body attributes, and when the import options put the part
 * in PMI scope it loads layer and view maps, fills a per-component
 * SupplementalGeometryGroupBuilderData, and then adds associations, assembly part lists and views.
 * CollectPMIToSupplGeomGroups must run before CollectNonPMISupplGeomGroups, because the second
 * sorts curves and points by whether the first linked them to a PMI. Visible components are found
 * per view by swapping the view into a layout under an undo mark, keeping only the displayable
 * components of the assembly, and rolling the display back. Most failures are logged and skipped
 * per view, annotation or call instead of ending the part.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Microsoft.Extensions.Logging;
using NXOpen;
using NXOpen.Annotations;
using NXOpen.Assemblies;
using NXOpen.UF;
using NXOpen.Utilities;
using Selmevex.Core.Framework.Announce;
using Selmevex.Core.Framework.Exceptions;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Ipc;
using Selmevex.Core.Framework.Utility;
using static Selmevex.Core.Framework.Formats.Entity;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    static unsafe partial class Program
    {
        /// <summary>
        /// Returns every displayable leaf component under the assembly, plus the owning components
        /// of its non-curve, non-point member objects, walking child assemblies recursively.
        /// Results are cached per assembly in assemblyToDisplayableObjects, so a repeated call
        /// returns the same set instance without touching NX again.
        /// </summary>
        private static HashSet<DisplayableObject> DetermineAllDisplayableComponentsInAssembly(NXOpen.Assemblies.Component nxAssembly)
        {
            using (logger.BeginScope("DetermineAllDisplayableComponentsInAssembly for " + nxAssembly))
            {
                // The new set goes into the cache before any recursion. If the walk reaches this
                // assembly again while it is still being filled, that call gets the partly filled
                // set back and the recursion stops there.
                if (!assemblyToDisplayableObjects.TryGetValue(nxAssembly, out HashSet<DisplayableObject> displayableComponentsInAssembly))
                {
                    logger.LogDebug("processing visibleGeometry of " + GetEntityId(nxAssembly));

                    displayableComponentsInAssembly = new HashSet<DisplayableObject>();
                    assemblyToDisplayableObjects.Add(nxAssembly, displayableComponentsInAssembly);

                    Tag memberObjectTag = Tag.Null;
                    // CycleObjsInComp works as a cursor: it starts from Tag.Null, each call moves
                    // the tag to the next member, and Tag.Null is returned again after the last
                    // one, which ends the loop.
                    ufSession.Assem.CycleObjsInComp(nxAssembly.Tag, ref memberObjectTag);
                    while (memberObjectTag != Tag.Null)
                    {
                        TaggedObject taggedObject = ufSession.GetObjectManager().GetTaggedObject(memberObjectTag);

                        // Curves and points are skipped here because they are handled as
                        // supplemental geometry, not as component visibility.
                        if (taggedObject is NXObject memberObject
                            && !(memberObject is Curve) && !(memberObject is Point))
                        {
                            logger.LogDebug("memberObject: " + taggedObject);

                            if (memberObject is NXOpen.Assemblies.Component memberChildComponent)
                            {
                                if (memberChildComponent.GetChildren().Length == 0)
                                {
                                    // no children means this is a leaf component
                                    if (memberChildComponent is DisplayableObject leafComponent)
                                    {
                                        logger.LogDebug("...found LeafComponent " + leafComponent);
                                        displayableComponentsInAssembly.Add(leafComponent);
                                    }
                                }
                                else
                                {
                                    // has children, process them recursively
                                    logger.LogDebug("....found AssemblyComponent to process: " + memberChildComponent);

                                    // Sub-assemblies contribute their own leaves. Their sets come
                                    // from the cache when they have already been walked.
                                    displayableComponentsInAssembly.UnionWith(DetermineAllDisplayableComponentsInAssembly(memberChildComponent));
                                }
                            }
                            else if (memberObject.OwningComponent is DisplayableObject owningDisplayableComponent)
                                {
                                logger.LogDebug("....found child object with owning component " + owningDisplayableComponent );
                                displayableComponentsInAssembly.Add( owningDisplayableComponent );
                                }
                        }

                        // get next member object(Tag) identified by NX function ufSession.Assem.CycleObjsInComp
                        ufSession.Assem.CycleObjsInComp(nxAssembly.Tag, ref memberObjectTag);
                    }

                    // Child components are also walked through GetChildren, so children that the
                    // member cycle did not return are still covered. Children already reached
                    // above are served from the cache.
                    NXOpen.Assemblies.Component[] childComponents = nxAssembly.GetChildren();
                    logger.LogDebug("processing " + childComponents.Length + " childComponents of " + GetEntityId(nxAssembly));
                    foreach (NXOpen.Assemblies.Component nxComponent in childComponents)
                    {
                        logger.LogDebug("....processing childComponent: " + nxComponent);

                        displayableComponentsInAssembly.UnionWith(DetermineAllDisplayableComponentsInAssembly(nxComponent));
                    }
                }

                logger.LogDebug("found " + displayableComponentsInAssembly.Count + " DisplayableComponentsInAssembly");
                // The returned set is the cached instance. Callers that change it would also
                // change the cache, which is why DetermineComponentIdsVisibleInView intersects a
                // separate visible-object set with it and not the other way round.
                return displayableComponentsInAssembly;
            }
        }

        /// <summary>
        /// Finds the ids of the assembly's displayable components visible in one view and adds them
        /// to the set for that view name in viewNameToVisibleComponentIds. The set accumulates
        /// across calls for the same view name, so running this for several assemblies merges their
        /// ids.
        /// </summary>
        static void DetermineComponentIdsVisibleInView(ModelingView view, string viewName, NXOpen.Assemblies.Component nxAssembly)
        {
            using (logger.BeginScope("DetermineComponentIdsVisibleInView for view: " + viewName + " on assembly " + nxAssembly + ", assemblyId = " + GetEntityId(nxAssembly))) // optional context
            {
                HashSet<uint> componentIdsVisibleInView = null;

                // The undo mark lets the layout change and work-view change below be rolled back
                // in the finally block, whether the visibility query succeeds or throws.
                ufSession.Undo.SetMark(UFUndo.UserVisibility.Visible, "changeDisplayedView", out int mark);

                try
                {
                    // Puts the view into the layout named "L1" at position 0,0 and makes it the
                    // work view, so the visibility query runs against this view.
                    nxSession.Parts.Work.Layouts.FindObject("L1").ReplaceView(view, 0, 0, false);
                    view.MakeWork();

                    // The null layer and object arguments ask for everything visible in the view,
                    // not a layer-filtered subset as in CollectNonPMISupplGeomGroups.
                    HashSet<DisplayableObject> visibleObjects = GetObjectsVisibleInView(view, null, null);

                    logger.LogDebug("View " + viewName + " contains " + visibleObjects.Count + " VisibleObjects");

                    HashSet<DisplayableObject> displayableComponentsInAssembly = DetermineAllDisplayableComponentsInAssembly(nxAssembly);

                    // Keeps only objects that are also displayable components of this assembly;
                    // for example, 40 visible objects sharing 12 components with the assembly
                    // leave 12.
                    visibleObjects.IntersectWith(displayableComponentsInAssembly);

                    // The per-view id set is created on first use and reused later, so ids from
                    // earlier assemblies stay in it.
                    if (!viewNameToVisibleComponentIds.TryGetValue(viewName, out componentIdsVisibleInView))
                    {
                        componentIdsVisibleInView = new HashSet<uint>();
                        viewNameToVisibleComponentIds.Add(viewName, componentIdsVisibleInView);
                    }

                    foreach (DisplayableObject visibleObject in visibleObjects)
                    {
                        componentIdsVisibleInView.Add(GetEntityId(visibleObject));
                    }

                    DebugPrintIdHashSet(LogLevel.Debug, "Found " + visibleObjects.Count + " visible objects in view " + viewName, componentIdsVisibleInView);
                }
                catch (Exception e)
                {
                    // Any failure skips only this view. Ids already added to the shared set before
                    // the failure remain there.
                    logger.LogError("Exception: " + e.Message + " for view " + viewName + " . . . ===> skipping view");
                }
                finally
                {
                    // Rolls the display back to the mark and then removes the mark, so each view
                    // starts from the same layout state.
                    ufSession.Undo.UndoToMark(mark, "changeDisplayedView");
                    ufSession.Undo.DeleteMark(mark, "changeDisplayedView");
                }
            }
        }

        /// <summary>
        /// Runs the visible-component search once per view. Every view is tried even when an
        /// earlier one fails, since DetermineComponentIdsVisibleInView catches its own errors.
        /// </summary>
        static void CollectVisibleComponentsForViews(Dictionary<string, ModelingView> viewNameToViewMap, NXOpen.Assemblies.Component nxAssembly)
        {
            using (logger.BeginScope("CollectVisibleComponentsForViews for assembly " + nxAssembly)) // optional context
            {
                foreach (KeyValuePair<string, ModelingView> kvp in viewNameToViewMap)
                {
                    var viewName = kvp.Key;
                    var view = kvp.Value;

                    DetermineComponentIdsVisibleInView(view, viewName, nxAssembly);
                }
            }
        }

        /// <summary>
        /// Processes one part, optionally as an occurrence component. It returns true when all
        /// steps ran or PMI scope is off, and false when the part has no modeling views or an
        /// exception ends the processing.
        /// </summary>
        static bool ProcessPart(Part nxPart, NXOpen.Assemblies.Component nxComponent, bool isTopLevel)
        {
            // EScope.Assembly covers only the top-level part, EScope.All covers every part. For
            // example, with ImportPmiScope set to Assembly, a nested part gets IsPmiScope false
            // and stops after body attributes.
            bool IsPmiScope = (importOptions.ImportPmiScope == EScope.Assembly && isTopLevel) || importOptions.ImportPmiScope == EScope.All,
                 IsSupplGeoScope = (importOptions.ImportSupplementalGeometryScope == EScope.Assembly && isTopLevel) || importOptions.ImportSupplementalGeometryScope == EScope.All;

            uint partId = GetEntityId(nxPart);
            // With no component, the part id stands in as the component id, so per-component maps
            // still have a key.
            uint componentId = nxComponent != null ? GetEntityId(nxComponent) : partId; // in case the entire translation is a single part

            var success = true;

            using (logger.BeginScope("ProcessPart [" + nxPart + "] partName: " + nxPart.Name + "; Component= " + nxComponent  +
                " processSupplGeom? " + IsSupplGeoScope + "; processPMI? " + IsPmiScope )) // optional context
            {
                // The part is made the displayed part first, because the later view, layer and
                // visibility queries work on the displayed and work part.
                try
                {
                    // Add attributes to only the geometry in this part that are derived from this part. The
                    // remaining part geometry will be covered by other translation calls.

                    nxSession.Parts.SetDisplay(nxPart, false, false, out PartLoadStatus partLoadStatus);

                    SetBodyAttributes(nxPart);
                    // Body attributes are written for every part. The rest runs only for parts in
                    // PMI scope.
                    if (!IsPmiScope)
                        return true; // anything beyond this point relies on working with pmis

                    Dictionary<int, List<NXObject>> layerIdToNXObjectsMap = GetNXObjectsInAllLayers(nxPart);
                    Dictionary<string, ModelingView> viewNameToViewMap = GetViewNameToViewMapForPart(nxPart);

                    Dictionary<string, HashSet<int>> viewNameToVisibleLayersMap = GetVisibleLayersInView(nxPart, viewNameToViewMap, layerIdToNXObjectsMap);

                    SupplementalGeometryGroupBuilderData gbd = null;

                    logger.Log(LogLevel.Debug, "processing PMI/SupplGeom for componentId:" + componentId);

                    // The builder data is kept per component id and reused if this component was
                    // processed before, so data collected earlier is extended, not replaced.
                    if (!componentIdToGroupBuilderData.TryGetValue(componentId, out gbd))
                    {
                        gbd = new SupplementalGeometryGroupBuilderData();
                        componentIdToGroupBuilderData.Add(componentId, gbd);
                    }
                    try
                    {
                        // PMI attribute errors are logged and do not stop association, grouping or
                        // view processing.
                        SemanticPmi.AddPartPmiAttributes(nxPart);
                    }
                    catch (Exception e)
                    {
                        logger.Log(LogLevel.Error, "Exception during AddPartPmiAttributes: " + e.Message);
                    }

                    Dictionary<ModelingView, HashSet<NXOpen.Annotations.Annotation>> viewToAssociatedAnnotationsMap = null;
                   
                    PopulateAndAssociateDatumsWithRelatedPMIs(nxPart, nxComponent, viewToAssociatedAnnotationsMap);
                    PopulateViewDependentObjectsMap(nxPart, nxComponent, IsSupplGeoScope);
                    
                    // Fills the builder's PMI-to-curve/point maps and adds tabular notes. The
                    // layer map is passed by ref because AddTabularNotes may replace it, and later
                    // steps must use the updated map.
                    CollectPMIToSupplGeomGroups(nxPart, ref layerIdToNXObjectsMap, nxComponent, gbd, viewNameToViewMap);
                    
                    // Supplemental geometry groups are built when supplemental geometry is in
                    // scope, and also when composite PMIs were found, even if supplemental
                    // geometry is out of scope.
                    if ( IsSupplGeoScope || gbd.annotationNameToCompositePMI.Count > 0 )
                        {
                        CollectNonPMISupplGeomGroups(nxPart, nxComponent, viewNameToViewMap, viewNameToVisibleLayersMap, layerIdToNXObjectsMap, gbd);
                        CollectGBDDataIntoGeometryGroups(gbd, viewNameToViewMap);
                        AddAllGBDGeomGroups(nxPart, nxComponent, viewNameToViewMap, gbd);
                        HijackSupplementalGeometryNames(nxPart);
                        }

                    // An empty view map ends the part with false. Supplemental geometry groups
                    // have already been built above by then.
                    if (viewNameToViewMap.Count == 0)
                    {
                        // we can't create pmiViews w/o associated view dependencies because they're not actually used
                        // view dependencies are also used for supplemental geometry processing
                        return false;
                    }

                    HijackDraftingAnnotationNames(nxPart);
                    
                    HijackToleranceDisplayInstanceNames(layerIdToNXObjectsMap);
                    
                    logger.LogDebug("Calling AddPartPmiAssociations (" + nxPart + ", " + nxComponent + ")");
                    AddPartPmiAssociations(nxPart);

                    // Part lists and per-view visible component ids are gathered only when the
                    // component is an assembly. This runs before AddPartViews.
                    if (IsAssembly(nxComponent))
                    {
                        AddAssemblyPartLists(nxComponent, isTopLevel);

                        CollectVisibleComponentsForViews(viewNameToViewMap, nxComponent);
                    }
                    
                    AddPartViews(nxPart, nxComponent, viewNameToViewMap, viewNameToVisibleLayersMap, layerIdToNXObjectsMap);
                }
                catch (NXException except)
                {
                    // Both catch blocks only log and set the result to false. Steps after the
                    // failing one are skipped for this part.
                    success = false;
                
                    logger.Log(LogLevel.Error, "An NX exception occurred when retrieving PMI and attribute data for part : " +
                                                            nxPart.FullPath + except.ErrorCode + " " + except.Message + "\n" + except.StackTrace);
                    }
                catch (Exception except)
                {
                    success = false;

                    logger.Log(LogLevel.Error, "An exception occurred when retrieving PMI and attribute data for part : " +
                                                            nxPart.FullPath + except.Message + "\n" + except.StackTrace);
                }
            }
            // Also reached after the early return paths are skipped, so a normal run returns the
            // initial true.
            return success;
        }

        /// <summary>
        /// Chooses one displayed id for a PMI. Example: PMI id 42 with display ids 17 and 42 gives
        /// 42; display ids 17 and 23 give 17; no display instances give 42.
        /// </summary>
        static uint GetDisplayedEntityId(Pmi pmi)
        {
            // PMI may have many display instances (the dimension text placements?)
            // and there's no function to access the displayable annotation ID from the pmi, so here we try to find as many displayed ids as possible
            // and prefer the PMI ID if it is among them, otherwise take the first displayed one

            uint entityId = GetEntityId(pmi);

            // Select is lazy, so the id projection runs again for the second enumeration in the
            // return statement.
            IEnumerable<uint> displayedAnnotationIds = pmi.GetDisplayInstances().Select(i => GetEntityId(i));

            foreach (uint annotationId in displayedAnnotationIds)
            {
                if (entityId == annotationId)
                    return annotationId;
            }

            // DefaultIfEmpty falls back to the PMI's own id only when there are no display
            // instances. Otherwise the first displayed id wins.
            return displayedAnnotationIds.DefaultIfEmpty(entityId).First();
        }

        /// <summary>
        /// Builds the two-way link between each PMI's displayed id and the part's own curves and
        /// points associated with it, storing the result in gbd.pmiToSupplementalGeometryMap and
        /// gbd.supplementalGeometryToPmiIdMap. Tabular notes are added first.
        /// </summary>
        static void CollectPMIToSupplGeomGroups(Part nxPart, ref Dictionary<int, List<NXObject>> layerIdToNXObjectsMap, NXOpen.Assemblies.Component nxComponent, SupplementalGeometryGroupBuilderData gbd, Dictionary<string, ModelingView> viewNameToViewMap)
        {
            uint componentId = nxComponent != null ? GetEntityId(nxComponent) : GetEntityId(nxPart);

            using (logger.BeginScope("CollectPMIToSupplGeomGroups [" + nxPart + "] and component " + nxComponent))
            {
                AddTabularNotes(nxPart, ref layerIdToNXObjectsMap, gbd, viewNameToViewMap);

                foreach (Pmi pmi in nxPart.PmiManager.Pmis)
                {
                    // All annotations of one PMI share this displayed id as their map key, so
                    // geometry from any of its display instances collects under one PMI entry.
                    uint pmiEntityId = GetDisplayedEntityId(pmi);

                    NXOpen.Annotations.Annotation[] annotations = pmi.GetDisplayInstances();

                    logger.LogDebug( "PMI (" + pmi + " = " + pmiEntityId + ") generated " + annotations.Length + " annotations");

                    foreach (NXOpen.Annotations.Annotation annotation in annotations)
                    {
                        uint annotationId = GetEntityId(annotation);

                        try
                        {
                            logger.LogDebug("    annotation (" + annotation + " has id " + annotationId + " corresponds to " + pmiEntityId + ")");

                            // Runs per annotation, so each display instance gets its id
                            // information before its associations are read.
                            AddMissingIdInfo(nxPart, componentId, pmi.Index, annotation);

                            AssociatedObject associatedObject = pmi.GetAssociatedObject();

                            // The cut-view association is used when
                            // GetCorrectAssociationForCutViews returns a result; otherwise the
                            // objects of the associated object are used. The HashSet removes
                            // duplicates.
                            HashSet<NXObject> associatedObjects = new HashSet<NXObject>(GetCorrectAssociationForCutViews(associatedObject, nxPart, annotation) ?? SafeGetObjects(associatedObject));

                            HashSet<NXObject> otherAssociatedObjects;
                            // Associations recorded earlier under the same displayed id are merged
                            // in, so geometry linked elsewhere to this PMI is included.
                            if (annotationIdToAssociatedObjects.TryGetValue(pmiEntityId, out otherAssociatedObjects))
                            {
                                logger.LogDebug("    adding " + associatedObjects.Count + " otherAssociatedObjects");
                                
                                foreach (NXObject otherAssociatedObject in otherAssociatedObjects)
                                {
                                    associatedObjects.Add(otherAssociatedObject);
                                }
                            }

                            logger.LogDebug("    and has " + associatedObjects.Count + " associated objects.");

                            foreach (NXObject nxObject in associatedObjects)
                            {
                                // Objects with an owning component belong to a component
                                // occurrence and are skipped. Only curves and points owned
                                // directly by this part are linked.
                                if (nxObject.OwningComponent == null)
                                {
                                    if (nxObject is NXOpen.Point || nxObject is NXOpen.Curve)
                                    {
                                        List<uint> pmisAssociatedWithCurveOrPoint;
                                        if (!gbd.supplementalGeometryToPmiIdMap.TryGetValue(nxObject, out pmisAssociatedWithCurveOrPoint))
                                        {
                                            pmisAssociatedWithCurveOrPoint = new List<uint>();
                                            gbd.supplementalGeometryToPmiIdMap.Add(nxObject, pmisAssociatedWithCurveOrPoint);
                                        }

                                        // Both maps use lists with Contains checks. Because the
                                        // same associated objects are found again for each
                                        // annotation of the PMI, the checks keep one entry per
                                        // pair.
                                        if (!pmisAssociatedWithCurveOrPoint.Contains(pmiEntityId))
                                            pmisAssociatedWithCurveOrPoint.Add(pmiEntityId);

                                        List<NXObject> curvesAssociatedWithPmi;

                                        if (!gbd.pmiToSupplementalGeometryMap.TryGetValue(pmiEntityId, out curvesAssociatedWithPmi))
                                        {
                                            curvesAssociatedWithPmi = new List<NXObject>();
                                            gbd.pmiToSupplementalGeometryMap.Add(pmiEntityId, curvesAssociatedWithPmi);
                                        }

                                        if (!curvesAssociatedWithPmi.Contains(nxObject))
                                        {
                                            curvesAssociatedWithPmi.Add(nxObject);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure drops only this annotation. The other annotations and PMIs
                            // continue.
                            logger.Log(LogLevel.Warning, "Failure while collecting PMI to supplemental associations: " + e.Message);
                        }
                    }
                }

                // Debug dump of each PMI's linked geometry ids.
                foreach (KeyValuePair<uint, List<NXObject>> kvp in gbd.pmiToSupplementalGeometryMap)
                {
                    uint pmiId = kvp.Key;

                    List<NXObject> associatedGeometry = kvp.Value.ToList();

                    string buff = "";
                    int count = 0;
                    foreach (NXObject nxObject in associatedGeometry)
                    {
                        buff = buff + " " + GetEntityId(nxObject);
                        // A newline follows every tenth id, so 23 ids print as rows of 10, 10 and
                        // 3.
                        if (++count % 10 == 0)
                            buff += "\n";
                    }

                    logger.Log(LogLevel.Debug, "PMI " + pmiId + " has associated curve/point entityIds: {\n" + buff + "}");
                }
            }
        }

        /// <summary>
        /// For each view, sorts the part's own visible curves and points that ShowEntity accepts
        /// into two groups: those linked to a PMI by CollectPMIToSupplGeomGroups and those that are
        /// not. For each group it records object-to-view-name and view-name-to-object maps in gbd.
        /// </summary>
        static void CollectNonPMISupplGeomGroups(Part nxPart, NXOpen.Assemblies.Component component, Dictionary<string, ModelingView> viewNameToViewMap, Dictionary<string, HashSet<int>> viewNameToVisibleLayersMap, Dictionary<int, List<NXObject>> layerIdToNXObjectsMap, SupplementalGeometryGroupBuilderData gbd)
        {
            uint componentId = component != null ? GetEntityId(component) : GetEntityId(nxPart);

            using (logger.BeginScope("CollectNonPMISupplGeomGroups for part:" + nxPart + " and component " + component +" componentId:" + componentId)) // optional context
            {
                bool includeCutView = importOptions.ImportCutViews;

                // Both maps depend on the cut-view option. They feed ShowEntity's tool-body test
                // and the material-side choice for cut views.
                Dictionary<int, Body> toolBodyMap = PopulateToolBodyMap(nxPart, includeCutView);
                IDictionary<string, bool> cutViewToMaterialSideMap = PopulateCutViewToMaterialSideMap(nxPart, includeCutView, viewNameToViewMap);

                foreach (KeyValuePair<string, ModelingView> kvp in viewNameToViewMap)
                {
                    string viewName = kvp.Key;
                    var view = kvp.Value;

                    bool assumeMaterialInPlane = false;
                    // Cut views are skipped entirely when the cut-view import option is off.
                    if (view is CutView)
                    {
                        if (!includeCutView)
                        {
                            continue;
                        }

                        // assume material is in if cross-hatching style is cut(0) and assume out
                        // if cross-hatching style is ignored(1). Default to material 'out'

                        assumeMaterialInPlane = false;
                        bool storedMaterialInPlane;
                        // Material side defaults to out (false) when no entry exists for this cut
                        // view.
                        if (cutViewToMaterialSideMap.TryGetValue(viewName, out storedMaterialInPlane))
                        {
                            assumeMaterialInPlane = cutViewToMaterialSideMap[viewName];
                        }
                    }

                    try
                    {
                        HashSet<uint> viewErasedObjects = GetErasedObjects(view);

                        HashSet<int> visibleLayerNumbers;

                        // Views with no visible-layer entry are skipped with a warning, since the
                        // layer filter below needs the set.
                        if (!viewNameToVisibleLayersMap.TryGetValue(viewName, out visibleLayerNumbers))
                        {
                            logger.Log(LogLevel.Warning, "Failed to find view " + viewName + " in viewNameToVisibleLayersMap, skipping . . .");
                            continue;
                        }

                        // Unlike DetermineComponentIdsVisibleInView, this query is limited to the
                        // view's visible layers and their objects.
                        HashSet<DisplayableObject> visibleNonPMIObjects = GetObjectsVisibleInView(view, visibleLayerNumbers, layerIdToNXObjectsMap);

                        foreach (DisplayableObject nonPMIObject in visibleNonPMIObjects)
                        {
                            if (nonPMIObject is NXOpen.Point || nonPMIObject is NXOpen.Curve)
                            {
                                // Only geometry owned directly by this part is kept, matching the
                                // filter in CollectPMIToSupplGeomGroups.
                                if (nonPMIObject.OwningComponent == null)
                                {
                                    NXEntityType supplementalGeometryType = GetNXEntityType(nonPMIObject);

                                    // ShowEntity decides per view, using the erased objects, the
                                    // tool bodies and the material side.
                                    if (ShowEntity(supplementalGeometryType, nxPart, nonPMIObject, view, viewName, toolBodyMap, viewErasedObjects, assumeMaterialInPlane))
                                    {
                                        //not sure if we want to do this, but if the thing is assoc with a composite don't add it . . . 
                                        if ( gbd.curveIdsInComposite.Contains( GetEntityId(nonPMIObject)) )
                                        {
                                            // Curves whose ids belong to a composite are left out
                                            // of both groups.
                                            continue;
                                        }
                                    
                                        List<string> viewNames;
                                        
                                        // the instance of SupplementalGeometry associated with a PMI follows a different pipeline from 'normal' SupplementalGeometry
                                        // otherwise, they don't getthe proper displayConfiguration datagen'd for them

                                        List<uint> associatedPMIIds = null;

                                        // Geometry linked to a PMI goes to the in-PMI maps,
                                        // everything else to the not-in-PMI maps.
                                        if (gbd.supplementalGeometryToPmiIdMap.TryGetValue(nonPMIObject, out associatedPMIIds))
                                        {
                                            uint entityId = GetEntityId(nonPMIObject);

                                            List<string> spgPMIViewNames;

                                            // A PMI-linked object is added for this view when no
                                            // view list is recorded for its id and type, or when
                                            // that list includes this view. Example: an entry
                                            // listing only "Front" keeps the curve out of the
                                            // in-PMI maps for a view named "Top".
                                            if (!cadIdToVisibleViewNamesMap.TryGetValue((entityId, supplementalGeometryType), out spgPMIViewNames) || spgPMIViewNames.Contains(viewName) )
                                            {
                                                // add the mapping of supplementalGeometry (contained within PMIs) to viewName
                                                if (!gbd.supplementalGeometryInPmiToViewNameMap.TryGetValue(nonPMIObject, out viewNames))
                                                {
                                                    viewNames = new List<string>();
                                                    gbd.supplementalGeometryInPmiToViewNameMap.Add(nonPMIObject, viewNames);
                                                }

                                                // Object-to-views and view-to-objects are kept as
                                                // mirror maps, each with a Contains check so a view
                                                // or object appears once per list.
                                                if (!viewNames.Contains(viewName))
                                                {
                                                    viewNames.Add(viewName);
                                                }

                                                // create the inverse mapping of supplementalGeometry (contained within PMIs) to viewName
                                                List<NXObject> supplementalGeometriesInPMIs;

                                                if (!gbd.viewNameToSupplementalGeometryInPmiMap.TryGetValue(viewName, out supplementalGeometriesInPMIs))
                                                {
                                                    // create the pmiview using this list
                                                    supplementalGeometriesInPMIs = new List<NXObject>();
                                                    gbd.viewNameToSupplementalGeometryInPmiMap.Add(viewName, supplementalGeometriesInPMIs);
                                                }

                                                if (!supplementalGeometriesInPMIs.Contains(nonPMIObject))
                                                {
                                                    supplementalGeometriesInPMIs.Add(nonPMIObject);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // add the mapping of supplementalGeometry (not contained within PMIs) to viewName
                                            if (!gbd.supplementalGeometryNotInPmiToViewNameMap.TryGetValue(nonPMIObject, out viewNames))
                                            {
                                                // Same two-way bookkeeping as the in-PMI branch, in
                                                // the not-in-PMI maps.
                                                viewNames = new List<string>();
                                                gbd.supplementalGeometryNotInPmiToViewNameMap.Add(nonPMIObject, viewNames);
                                            }

                                            if (!viewNames.Contains(viewName))
                                            {
                                                viewNames.Add(viewName);
                                            }

                                            // create the inverse mapping of supplementalGeometry (not contained within PMIs) to viewName
                                            List<NXObject> supplementalGeometriesNotInPMIs;

                                            if (!gbd.viewNameToSupplementalGeometryNotInPmiMap.TryGetValue(viewName, out supplementalGeometriesNotInPMIs))
                                            {
                                                // create the pmiview using this list
                                                supplementalGeometriesNotInPMIs = new List<NXObject>();
                                                gbd.viewNameToSupplementalGeometryNotInPmiMap.Add(viewName, supplementalGeometriesNotInPMIs);
                                            }

                                            if (!supplementalGeometriesNotInPMIs.Contains(nonPMIObject))
                                            {
                                                supplementalGeometriesNotInPMIs.Add(nonPMIObject);
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure skips the rest of this view only. Entries already added for
                        // the view remain, and the next view is processed.
                        logger.Log(LogLevel.Error, "Failure during collection of supplementalGeometry to view dependencies: " + e.Message);
                    }
                }
            }
        }
    }
}
