/*
 * Builds per-view visibility records for one part, or one part occurrence, by making each of the
 * part's modeling views the session's work view in turn and asking which objects it shows. For
 * each view, the candidates are sorted into bodies, faceted bodies, components, component-owned
 * occurrences and other objects. Bodies from the prototypes of visible components are then added
 * to that pool. Each object that sits on a visible layer and that ShowEntity accepts is passed to
 * AddHideShowInfo. Results go into shared static maps: cadIdToVisibleViewNamesMap and
 * dependentObjectToViewsMap gain view names, and componentIdToViewsMap gains one component entry
 * per view.
 */
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Microsoft.Extensions.Logging;
using NXOpen;
using NXOpen.Facet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    using Component = NXOpen.Assemblies.Component;

    public static partial class Program
    {
        /// <summary>
        /// Collects per-view visibility for one part and records hide/show info for each view in
        /// viewNameToViewMap. It switches the session's display, work part and work view while it
        /// runs, and puts the original part back at the end, and the original view when a work view
        /// could be resolved.
        /// </summary>
        private static void AddPartViews(Part nxPart, Component nxComponent, Dictionary<string, NXOpen.ModelingView> viewNameToViewMap
            , Dictionary<string, HashSet<int>> viewNameToVisibleLayersMap, Dictionary<int, List<NXOpen.NXObject>> layerIdToNXObjectsMap)
        {

            Tag oldViewTag;
            // The id of the occurrence when a component is given, otherwise of the part itself; it
            // tags every record made below and keeps the part's own component out of the component
            // pass at the end.
            uint componentCadId = nxComponent is null ? GetEntityId(nxPart) : GetEntityId(nxComponent);
            using var scope = logger.BeginScope($"AddPartViews for {nxPart} and {nxComponent} componentId: {componentCadId}");
            // Returning here happens before any display or work switch, so nothing needs restoring
            // on this path.
            if (nxPart.ModelingViews.ToArray().Length == 0)
            {
                logger.Log(LogLevel.Debug, " . . . No views to add . . . ");
                return;
            }

            // Both maps are built before the session is switched to nxPart, so they are read while
            // the caller's display and work part are still current.
            var toolBodyMap = PopulateToolBodyMap(nxPart, importOptions.ImportCutViews);
            // The cut-view map is later read with TryGetValue, so a view missing from it counts as
            // having no material outside the loop.
            IDictionary<String, bool> viewNameToHasMaterialOutsideLoopMap = PopulateCutViewToMaterialSideMap(nxPart, importOptions.ImportCutViews, viewNameToViewMap);

            // The work view is captured before SetDisplay and SetWork change it, because the
            // restore at the end needs this tag.
            ufSession.View.AskWorkView(out oldViewTag);

            Part originalWorkPart = nxSession.Parts.Work;
            // The as cast yields null when the work view is not a ModelingView, and in that case
            // the restore at the end leaves the view alone.
            NXOpen.ModelingView originalView = ufSession.GetObjectManager().GetTaggedObject(oldViewTag) as NXOpen.ModelingView;

            // change to work part will do nothing if the part is already the work part.
            nxSession.Parts.SetDisplay(nxPart, true, true, out PartLoadStatus nxPartLoadStatus);
            nxSession.Parts.SetWork(nxPart);
            // The layout named L1 of the new work part hosts each view in turn, and the restore
            // looks it up again after switching back.
            Layout layout1 = nxSession.Parts.Work.Layouts.FindObject("L1");

            foreach (KeyValuePair<string, NXOpen.ModelingView> nameViewPair in viewNameToViewMap)
            {
                using var innerScope = logger.BeginScope($"Considering view {nameViewPair.Key}");
                string viewName = nameViewPair.Key;
                // This shared flag is true only while the loop is on the view whose name equals
                // restrictedViewName, so code reading it sees the current view's state.
                debugRestrictedView = viewName == restrictedViewName;
                NXOpen.ModelingView modelingView = nameViewPair.Value;
                // A view with no entry gets an empty layer set, and every layer test below then
                // fails, so no object is recorded for that view.
                if (!viewNameToVisibleLayersMap.TryGetValue(viewName, out HashSet<int> visibleLayers))
                {
                    visibleLayers = new HashSet<int>();
                }

                // A set taken from the map collects ids straight into the shared map, while a new
                // set made here lasts only for this view's pass.
                if (!viewNameToVisibleComponentIds.TryGetValue(viewName, out HashSet<uint> visibleComponentIds))
                {
                    visibleComponentIds = new HashSet<uint>();
                }

                bool hasMaterialOutsideLoop = false;
                if (modelingView is CutView cutView)
                {
                    logger.Log(LogLevel.Debug, "getting cutView data");
                    // With cut-view import turned off, cut views are skipped whole, before any
                    // display change for them.
                    if (!importOptions.ImportCutViews)
                    {
                        logger.Log(LogLevel.Debug, ".... skipping cut view");
                        continue;
                    }
                    // When the name is missing, TryGetValue sets the out value to false, the same
                    // as the default above.
                    viewNameToHasMaterialOutsideLoopMap.TryGetValue(viewName, out hasMaterialOutsideLoop);

                    logger.Log(LogLevel.Debug, $"For cutview {cutView} hasMaterialOutsideLoop? " + (hasMaterialOutsideLoop ? "true" : "false"));
                }

                // Incremented once per shown object, so the logged count is the number shown.
                int visibleObjectCount = 0;
                // Any exception thrown while handling this view is caught below, logged as a
                // warning, and the loop moves on to the next view; records already made for this
                // view are kept.
                try
                {
                    HashSet<NXOpen.DisplayableObject> displayableBodies = new HashSet<NXOpen.DisplayableObject>();
                    HashSet<NXOpen.DisplayableObject> displayableFacetedBodies = new HashSet<NXOpen.DisplayableObject>();
                    HashSet<DisplayableObject> objectsToBePromoted = new HashSet<DisplayableObject>();

                    logger.Log(LogLevel.Debug, "calling ReplaceView");
                    // The view has to be placed in the layout and made the work view before the
                    // visibility and erased-object queries, which read from the current work view.
                    layout1.ReplaceView(modelingView, 0, 0, false);
                    logger.Log(LogLevel.Debug, "calling MakeWork");
                    modelingView.MakeWork();
                    logger.Log(LogLevel.Debug, "calling Restore");
                    modelingView.Restore();
                    logger.Log(LogLevel.Debug, "calling UpdateDisplay");
                    modelingView.UpdateDisplay(); //this is necessary to refresh hide/show data.
                    logger.Log(LogLevel.Debug, "calling GetObjectsVisibleInView");
                    // Objects come back only for this view's visible layers, using the
                    // layer-to-objects map built by the caller.
                    HashSet<DisplayableObject> visibleObjects = GetObjectsVisibleInView(modelingView, visibleLayers, layerIdToNXObjectsMap);
                    logger.Log(LogLevel.Debug, "calling GetErasedObjects");
                    HashSet<uint> erasedObjects = GetErasedObjects(modelingView);
                    logger.Log(LogLevel.Debug, "ViewName: " + viewName + " has " + visibleObjects.Count + " visibleObjects to consider, and " + erasedObjects.Count + " erasedObjects");
                    HashSet<DisplayableObject> displayableObjects = new HashSet<DisplayableObject>();
                    HashSet<Component> components = new HashSet<Component>();
                    // Sorting pass: blanked and unknown-type objects are dropped, component-owned
                    // occurrences of body and datum kinds are set aside for promotion, and the
                    // rest go into the body, faceted-body, component or other buckets.
                    foreach (DisplayableObject visibleObject in visibleObjects)
                    {
                        if (visibleObject.IsBlanked)
                        {
                            logger.Log(LogLevel.Debug, "blanked object " + visibleObject + " -- skipping");
                            continue;
                        }

                        try
                        {
                            uint visibleObjectCadId = GetEntityId(visibleObject);
                            logger.Log(LogLevel.Debug, "visibleObject: " + visibleObject + " = " + visibleObjectCadId);
                            NXEntityType visibleObjectEntityType = GetNXEntityType(visibleObject);

                            if (visibleObjectEntityType == NXEntityType.unknownType)
                            {
                                logger.Log(LogLevel.Debug, $"DisplayableObject {visibleObject} has unknownType -- skipping");
                                continue;
                            }

                            // Occurrence bodies and datums owned by a component skip the layer and
                            // type buckets below; they are added to the final set later without
                            // the layer filter used on bodies here.
                            if (visibleObject.OwningComponent is Component visibleObjectOwningComp && visibleObject.IsOccurrence &&
                                (visibleObjectEntityType == NXEntityType.body || visibleObjectEntityType == NXEntityType.datums
                                || visibleObjectEntityType == NXEntityType.directionalPMI || visibleObjectEntityType == NXEntityType.DatumAxis
                                || visibleObjectEntityType == NXEntityType.DatumCSys || visibleObjectEntityType == NXEntityType.DatumPlane))
                            {
                                logger.Log(LogLevel.Debug, $"Adding {visibleObject} of type: {visibleObjectEntityType} to objectsToBePromoted.");
                                objectsToBePromoted.Add(visibleObject);
                                continue;
                            }
                            else if (visibleObjectEntityType is NXEntityType.datums || visibleObjectEntityType is NXEntityType.directionalPMI)
                            {
                                // DatumTargets can appear visible, but our processing skips them for FStops
                                // so we need this check to drop them from the dependencygraph 
                                // Datums are not being processed unless they appear in a cadstate.  that causes a problem with server side processing as datum csys and frames for those aren't ending up in the dependency graph.

                                if (!cadIdToCustomNamesMap.ContainsKey(visibleObjectCadId))
                                {
                                    logger.Log(LogLevel.Debug, "DisplayableObject " + visibleObject + " was a curve or Point " + visibleObjectEntityType + "- handled elsewhere - skipping");
                                    continue;
                                }
                            }
                            if (visibleObject is Body body)
                            {
                                // Bodies and faceted bodies are kept only when their layer is
                                // visible in this view, so hidden-layer bodies never reach
                                // ShowEntity.
                                if (visibleLayers.Contains(body.Layer))
                                {
                                    displayableBodies.Add(body);
                                }

                            }
                            else if (visibleObject is FacetedBody)
                            {
                                if (visibleLayers.Contains(visibleObject.Layer))
                                {
                                    displayableFacetedBodies.Add(visibleObject);
                                }
                            }
                            else if (visibleObject is Component component)
                            {
                                components.Add(component);

                                visibleComponentIds.Add(visibleObjectCadId);
                                // The key pairs the id with the component type, so a component and
                                // another entity that share an id keep separate view lists; a view
                                // name is added only once.
                                if (!cadIdToVisibleViewNamesMap.TryGetValue((visibleObjectCadId, NXEntityType.component), out List<string> viewNames))
                                {
                                    viewNames = new List<string>();
                                    cadIdToVisibleViewNamesMap.Add((visibleObjectCadId, NXEntityType.component), viewNames);
                                }
                                if (!viewNames.Contains(viewName))
                                {
                                    viewNames.Add(viewName);
                                }
                            }
                            else
                            {
                                displayableObjects.Add(visibleObject);
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure on one object is logged at debug level and skips only that
                            // object, although buckets it already joined keep it.
                            logger.Log(LogLevel.Debug, "Exception while getting EntityId or adding an Id: " + e.Message);
                        }
                    }
                    logger.Log(LogLevel.Debug, "view " + viewName + " had " + components.Count + " components to show");
                    logger.Log(LogLevel.Debug, "Before processing components, displayableBodies has " + displayableBodies.Count + " bodies.");
                    logger.Log(LogLevel.Debug, "                              displayableFacetedBodies has " + displayableFacetedBodies.Count + " faceted bodies.");

                    // Components whose prototype is a Part add that part's bodies and faceted
                    // bodies to the shared sets, which are passed by ref along with erasedObjects;
                    // the before and after counts show how many were added.
                    foreach (Component component in components)
                    {
                        logger.Log(LogLevel.Debug, "considering component " + component + " which is on layer " + component.Layer);
                        if (component.Prototype is Part part)
                        {
                            AddPrototypeBodiesToList(viewName, part, "Body", ref displayableBodies, ref erasedObjects);
                            AddPrototypeBodiesToList(viewName, part, "FacetedBody", ref displayableFacetedBodies, ref erasedObjects);
                        }
                    }

                    logger.Log(LogLevel.Debug, "After processing components, displayableBodies has " + displayableBodies.Count + " bodies.");
                    logger.Log(LogLevel.Debug, "                              displayableFacetedBodies has " + displayableFacetedBodies.Count + " faceted bodies.");

                    // Merging into one HashSet means an object found both directly and through a
                    // prototype is handled only once.
                    displayableObjects.UnionWith(displayableBodies);
                    displayableObjects.UnionWith(displayableFacetedBodies);

                    // The view name is added only to lists that already exist in
                    // dependentObjectToViewsMap; no new entries are made here, yet every promoted
                    // object joins the final set.
                    foreach (DisplayableObject promotedObject in objectsToBePromoted)
                    {
                        logger.Log(LogLevel.Debug, $"Checking promotedObject: {promotedObject} of type:{GetNXEntityType(promotedObject)}");
                        uint promotedObjectCadId = GetEntityId(promotedObject);
                        if (dependentObjectToViewsMap.TryGetValue(promotedObjectCadId, out List<string> viewNamesForObject))
                        {
                            if (!viewNamesForObject.Contains(viewName))
                            {
                                logger.Log(LogLevel.Debug, "Adding " + viewName + " to viewNamesForObject.");
                                viewNamesForObject.Add(viewName);
                            }
                        }

                        logger.Log(LogLevel.Debug, "Adding promoted object" + promotedObject + " to goodVisibleObjects.");
                        displayableObjects.Add(promotedObject);
                    }

                    int bodyCount = 0;
                    int facetedBodyCount = 0;
                    logger.Log(LogLevel.Debug, "goodVisibleObjects has " + displayableObjects.Count + " objects");
                    // The layer test also covers promoted objects and plain displayable objects,
                    // which the sorting pass did not filter by layer.
                    foreach (DisplayableObject visibleObject in displayableObjects)
                    {
                        if (visibleLayers.Contains(visibleObject.Layer))
                        {
                            uint visibleObjectEntityId = GetEntityId(visibleObject);
                            NXEntityType visibleObjectNXEntityType = GetNXEntityType(visibleObject);
                            string visibleObjectName = visibleObject.Name;
                            // This name fallback, from Name to ToString to the owning component to
                            // the owning part, is used only in the log line below.
                            if (string.IsNullOrEmpty(visibleObjectName))
                            {
                                if (!string.IsNullOrEmpty(visibleObject.ToString()))
                                {
                                    visibleObjectName = visibleObject.ToString();
                                }
                                else if (visibleObject.OwningComponent is not null)
                                {
                                    visibleObjectName = visibleObject.OwningComponent.ToString();
                                }
                                else if (visibleObject.OwningPart is not null)
                                {
                                    visibleObjectName = visibleObject.OwningPart.ToString();
                                }
                            }
                            logger.Log(LogLevel.Debug, "checking visibleObject: " + visibleObject + " = " + visibleObjectEntityId + " = " + visibleObjectName + " with NXEntityType: " + visibleObjectNXEntityType);

                            // A recorded view list limits a body or directional PMI to those
                            // views. For example, if the list is Front and this view is Top, the
                            // object is skipped. With no recorded list, the object goes on to
                            // ShowEntity.
                            if (visibleObjectNXEntityType is NXEntityType.body || visibleObjectNXEntityType is NXEntityType.directionalPMI)
                            {
                                if (cadIdToVisibleViewNamesMap.TryGetValue((visibleObjectEntityId, visibleObjectNXEntityType), out List<string> viewNames) && !viewNames.Contains(viewName))
                                {
                                    logger.Log(LogLevel.Debug, "compositePMI " + visibleObject + " cannot be visible in this view -- skipping");
                                    continue;
                                }
                            }

                            bool isShown = false;

                            try
                            {
                                // ShowEntity makes the final call, using the tool-body map, the
                                // erased ids and the cut side, and a throw there counts as not
                                // shown.
                                isShown = ShowEntity(visibleObjectNXEntityType, nxPart, visibleObject,
                                    modelingView, viewName, toolBodyMap, erasedObjects, hasMaterialOutsideLoop);
                            }
                            catch (System.Exception e)
                            {
                                logger.Log(LogLevel.Debug, "exception in ShowEntity for visibleObject: " + visibleObject + " in view " + viewName + ": " + e.Message);
                                continue;
                            }

                            //if the visible object is not shown, skip
                            if (!isShown)
                            {
                                logger.Log(LogLevel.Debug, "visibleObject " + visibleObject + " is not shown -- skipping");
                                continue;
                            }

                            // The count goes up only after ShowEntity accepts the object, so the
                            // logged total leaves out skipped objects.
                            visibleObjectCount++;

                            // The type is changed only for what goes to AddHideShowInfo.
                            // Occurrence bodies become OccurrenceBody, and occurrence PMI and
                            // every datum kind become OccurrenceDirectionalPMI, while the id stays
                            // the same.
                            if (visibleObject.OwningComponent is Component visibleObjectOwningComp && visibleObject.IsOccurrence)
                            {
                                //this variable will be passed to AddHideShowInfo().
                                if (visibleObjectNXEntityType is NXEntityType.body)
                                {
                                    visibleObjectNXEntityType = NXEntityType.OccurrenceBody;
                                }
                                else if (visibleObjectNXEntityType is NXEntityType.directionalPMI || visibleObjectNXEntityType is NXEntityType.datums
                                        || visibleObjectNXEntityType is NXEntityType.DatumAxis || visibleObjectNXEntityType is NXEntityType.DatumCSys || visibleObjectNXEntityType is NXEntityType.DatumPlane)
                                {
                                    visibleObjectNXEntityType = NXEntityType.OccurrenceDirectionalPMI;
                                }
                            }
                            else if (visibleObjectNXEntityType is NXEntityType.DatumAxis || visibleObjectNXEntityType is NXEntityType.DatumPlane)
                            {
                                logger.Log(LogLevel.Debug, "processing DatumAxis or DatumPlane -- changing visibleObjectNXEntityType and visibleObjectEntityId");
                                // A non-occurrence datum axis or plane for which a CSYS feature is
                                // found is recorded as that DatumCSys, under the feature's id
                                // instead of its own.
                                NXOpen.Features.DatumCsys csys = GetCSysFeature(visibleObject);
                                if (csys is not null)
                                {
                                    visibleObjectNXEntityType = NXEntityType.DatumCSys;
                                    visibleObjectEntityId = GetEntityId(csys);
                                }
                            }

                            // The body count checks the runtime type, while the faceted count
                            // checks the possibly changed entity type; both are used only for the
                            // summary log.
                            if (visibleObject is Body body)
                            {
                                logger.Log(LogLevel.Debug, "body " + body + " is on layer " + body.Layer);
                                bodyCount++;
                            }

                            if (visibleObjectNXEntityType is NXEntityType.FacetedBody)
                            {
                                logger.Log(LogLevel.Debug, "    facetedBody " + visibleObject + " is on layer " + visibleObject.Layer);
                                facetedBodyCount++;
                            }

                            // Each call records a single view, so an object visible in several
                            // views gets one call per view.
                            NXOpen.ModelingView[] curViews = new NXOpen.ModelingView[] { modelingView };
                            string[] viewNamesArray = new string[] { viewName };

                            try
                            {
                                // The same entity id goes in both id slots here, and a failure is
                                // logged with its stack trace without stopping the other objects.
                                AddHideShowInfo(nxComponent, visibleObject, componentCadId, visibleObjectEntityId, visibleObjectEntityId, visibleObjectNXEntityType, curViews, viewNamesArray);
                            }
                            catch (System.Exception e)
                            {
                                logger.Log(
                                     LogLevel.Warning,
                                     "exception during AddHideShowInfo for view " + viewName +
                                     " entyType = " + visibleObjectNXEntityType +
                                     " entityId: " + visibleObjectEntityId +
                                     ": " + e.Message + ", stackTrace: " + e.StackTrace);
                            }
                        }
                    }

                    logger.Log(LogLevel.Debug, "Actual visibleObjectCount: " + visibleObjectCount + " bodyCount: " + bodyCount + " facetedBodyCount: " + facetedBodyCount);

                    // Every component id in this view's set is given a record here, including ids
                    // already in the shared set for this view, except the part's own component.
                    foreach (uint visibleComponentId in visibleComponentIds)
                    {
                        if (visibleComponentId == componentCadId)
                        {
                            continue;
                        }
                        // The per-component and per-view containers are created on first use, so
                        // repeated calls for the same component and view add to one shared set.
                        if (!componentIdToViewsMap.TryGetValue(visibleComponentId, out Dictionary<string, HashSet<NXViewHideShowInfo>> viewNameToHideSetMap))
                        {
                            viewNameToHideSetMap = new Dictionary<string, HashSet<NXViewHideShowInfo>>();
                            componentIdToViewsMap.Add(visibleComponentId, viewNameToHideSetMap);
                        }
                        if (!viewNameToHideSetMap.TryGetValue(viewName, out HashSet<NXViewHideShowInfo> visibleComponentHideSet))
                        {
                            visibleComponentHideSet = new HashSet<NXViewHideShowInfo>();
                            viewNameToHideSetMap.Add(viewName, visibleComponentHideSet);
                        }

                        // The identifier path and the group both hold only the component's own id,
                        // and the record is typed as a component.
                        CadDocBreadCrumbPath visibleComponentDependentIdentifier = new CadDocBreadCrumbPath();
                        visibleComponentDependentIdentifier.AddId((int)visibleComponentId);

                        NXViewHideShowInfo visibleComponentHideInfo = new NXViewHideShowInfo(
                            visibleComponentId
                            , visibleComponentId
                            , visibleComponentDependentIdentifier
                            , NXEntityType.component
                        );
                        visibleComponentHideInfo.AddToGroup(visibleComponentId);

                        visibleComponentHideSet.Add(visibleComponentHideInfo);
                    }
                }
                catch (System.Exception exception)
                {
                    logger.Log(LogLevel.Warning, "An exception occurred when adding hide show states for view : " + modelingView.Name + " " + exception.Message);
                    continue;
                }
            }

            // The original part is restored; the original view only when a work view was captured.
            nxSession.Parts.SetDisplay(originalWorkPart, true, true, out PartLoadStatus originalPartLoadStatus);
            nxSession.Parts.SetWork(originalWorkPart);
            if (originalView is not null)
            {
                //change to work part may reload original views, so reset resource for original view
                layout1 = nxSession.Parts.Work.Layouts.FindObject("L1");
                // The original view goes back into slot 0,0 of L1 in the restored work part and
                // becomes the work view again.
                layout1.ReplaceView(originalView, 0, 0, false);
                originalView.MakeWork();
            }
        }
    }
}
