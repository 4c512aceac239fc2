using NXOpen;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using NXOpen.Features;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public static partial class Program
    {
        /// <summary>
        /// this method adds data to two member vars:
        /// this.componentIdToViewsMap
        /// this.crumbGroupToHideShowInfoMap
        /// It deals with iterating of nxViews (so that when this method is used in a foreach, we just call once with a params array)
        /// and it also deals with possibly multiple crumbs being associated with a single nxObject.
        /// </summary>
        /// <param name="nxComponent"></param>
        /// <param name="nxObject"></param>
        /// <param name="componentId"></param>
        /// <param name="groupId"></param>
        /// <param name="entityId"></param>
        /// <param name="nxEntityType"></param>
        /// <param name="nxViews"></param>
        /// <param name="viewNames"></param>
        static void AddHideShowInfo(NXOpen.Assemblies.Component nxComponent, NXObject nxObject, uint componentId, uint groupId, uint entityId, NXEntityType nxEntityType, ModelingView[] nxViews, string[] viewNames)
        {
            // nxViews and viewNames are parallel arrays indexed together; a null in either slot
            // skips that view, and viewNames must be at least as long as nxViews.
            for (int ii = 0; ii < nxViews.Length; ii++)
            {
                if (nxViews[ii] != null && viewNames[ii] != null)
                {
                    string viewName = viewNames[ii];

                    List<CadDocBreadCrumbPath> crumbs = new List<CadDocBreadCrumbPath>();

                    if (nxComponent != null)
                    {
                        // One object can sit under several assembly paths, so it gets one
                        // hide/show group per crumb path.
                        crumbs.AddRange(GetParentCrumbPath(nxObject, nxComponent));
                    }
                    else
                    {
                        //nxComponent is null, force the root crumb into existence
                        CadDocBreadCrumbPath rootCrumb = new CadDocBreadCrumbPath();
                        // Without a component the object belongs to the root, so a single-level
                        // path holding just componentId stands in for the assembly path.
                        rootCrumb.AddId((int)componentId);
                        crumbs.Add(rootCrumb);
                    }

                    foreach (CadDocBreadCrumbPath crumb in crumbs)
                    {
                        // Entries are keyed by path, group and entity type together, so the same
                        // groupId under a different path or type gets its own record.
                        CrumbGroupIdTuple crumbGroup = new CrumbGroupIdTuple(crumb, groupId, nxEntityType);
                        // set up a dictionary entry for the crumb<-->HideShowInfo for this group, if it exists, grab it.
                        if (!crumbGroupToHideShowInfoMap.TryGetValue(crumbGroup, out NXViewHideShowInfo hideShowInfo))
                        {
                            hideShowInfo = new NXViewHideShowInfo(groupId, entityId, crumb, nxEntityType);
                            crumbGroupToHideShowInfoMap.Add(crumbGroup, hideShowInfo);
                        }

                        // A repeat entityId means this object was already recorded, so for
                        // assemblies and non-CAD geometry the prototype's id is added instead,
                        // letting both the occurrence and its prototype show in the view.
                        if (!hideShowInfo.visibleEntityIds.Contains(entityId))
                        {
                            hideShowInfo.AddToGroup(entityId);
                        }
                        else
                        if (nxEntityType == NXEntityType.Assembly)
                        {
                            // Here we are detecting that the entity has already been added,
                            // so the prototype annotation is added to the group instead
                            if (nxObject.Prototype is NXOpen.Annotations.Annotation nxAnnotation)
                            {
                                uint nxAnnotationEntityId = GetEntityId(nxAnnotation);
                                hideShowInfo.AddToGroup(nxAnnotationEntityId);
                            }
                        }
                        else if (nxEntityType == NXEntityType.NonCadGeometry)
                        {
                            // Here we are detecting that the geometry similarly has already been added, 
                            // so the prototype geometry is added to the group instead
                            if (nxObject.Prototype is NXObject nxGeometry)
                            {
                                uint nxGeometryEntityId = GetEntityId(nxGeometry);
                                hideShowInfo.AddToGroup(nxGeometryEntityId);
                                
                                logger.LogDebug("RemoteGeometry " + nxObject + " Encountered, origGeometry: " + nxGeometry + " with entityId " + nxGeometryEntityId);
                            }
                        }

                        // set up a dictionary entry for this component,  if it exists, grab it.
                        if (!componentIdToViewsMap.TryGetValue(componentId, out Dictionary<string, HashSet<NXViewHideShowInfo>> viewNameToCrumbGroupMap))
                        {
                            viewNameToCrumbGroupMap = new Dictionary<string, HashSet<NXViewHideShowInfo>>();
                            componentIdToViewsMap.Add(componentId, viewNameToCrumbGroupMap);
                        }

                        // set up a dictionary entry for the viewName for this component, if it exists, grab it.
                        if (!viewNameToCrumbGroupMap.TryGetValue(viewName, out HashSet<NXViewHideShowInfo> crumbSet))
                        {
                            crumbSet = new HashSet<NXViewHideShowInfo>();
                            viewNameToCrumbGroupMap.Add(viewName, crumbSet);
                        }

                        // crumbSet is a HashSet, so adding the shared hideShowInfo again for a
                        // second entity or view does not duplicate it.
                        crumbSet.Add(hideShowInfo);
                    }
                }
            }
        }

        /// <summary>
        /// returns a map of ViewName <--> MaterialOutsideLoop, making sure to create (or reuse)
        /// entries in our this.globalViewsList
        /// </summary>
        /// <param name="nxPart"></param>
        /// <param name="importCutViews"></param>
        /// <param name="viewNameToViewMap"></param>
        /// <returns></returns>
        private static IDictionary<string, bool> PopulateCutViewToMaterialSideMap(Part nxPart, bool importCutViews, Dictionary<String, ModelingView> viewNameToViewMap)
        {
            Dictionary<string, bool> viewNameToHasMaterialOutsideLoopMap = new Dictionary<string, bool>();

            if (!importCutViews)
            {
                return viewNameToHasMaterialOutsideLoopMap;
            }

            using (logger.BeginScope("PopulateCutViewToMaterialSideMap"))
            {
                foreach (object feature in nxPart.Features)
                {
                    if (feature is MasterCut mc)
                    {
                        // Hold on to the Undo mark so that we can delete the additional Marker objects if any created when mc.MakeCurrentFeature() is called
                        string undoMarkName = "MasterCutBuilder";

                        // The mark is taken before MakeCurrentFeature so the finally block can
                        // roll back the feature rollback and any marker objects it creates, even
                        // when the builder fails or the loop continues early.
                        NXOpen.Session.UndoMarkId undoMark = nxSession.SetUndoMark(NXOpen.Session.MarkVisibility.Visible, undoMarkName);
                        mc.MakeCurrentFeature();

                        MasterCutBuilder mcb = null;
                        try
                        {
                            mcb = nxPart.Features.CreateMasterCutBuilder(mc);
                            ModelingView cutView = mcb.CutView;
                            String viewName = MaybeAddViewToGlobalViews(cutView);// this is just here to make sure the cutView is in viewNameToViewMap

                            if (String.IsNullOrEmpty(viewName))
                            {
                                // The continue still passes through finally, so the undo mark is
                                // rolled back and the builder destroyed.
                                continue;
                            }

                            bool hasMaterialOutsideLoop = mcb.MaterialOutsideLoop;
                            logger.LogDebug("AddingCutView " + cutView + " hasMaterialOutsideLoop? " + (hasMaterialOutsideLoop ? "true" : "false"));
                            // Add throws on a duplicate view name, which the catch logs; a second
                            // cut feature for the same view is then skipped and the first value is
                            // kept.
                            viewNameToHasMaterialOutsideLoopMap.Add(viewName, hasMaterialOutsideLoop);
                        }
                        catch (Exception e)
                        {
                            logger.LogError("NOTE:  Problem encountered while creating MasterCutBuilder: " + e + "\n    MasterCut: " + mc + " . . . continuing");
                        }
                        finally
                        {
                            mcb?.Destroy();
                            // A zero mark id means no mark was set, so there is nothing to undo or
                            // delete.
                            if (undoMark != 0)
                            {
                                // Undo runs before delete; deleting first would leave the part
                                // rolled back to this cut feature for the rest of the conversion.
                                nxSession.UndoToMark(undoMark, undoMarkName);
                                nxSession.DeleteUndoMark(undoMark, undoMarkName);
                            }
                        }
                    }
                }
            }
            return viewNameToHasMaterialOutsideLoopMap;
        }

        private static HashSet<DisplayableObject> GetObjectsVisibleInView(ModelingView view, HashSet<int> visibleLayers, Dictionary<int, List<NXObject>> layerIdToNXObjectsMap)
        {
            HashSet<DisplayableObject> visibleObjects = new HashSet<DisplayableObject>();
            try
            {
                HashSet<Tag> clippedTags = new HashSet<Tag>();

                // Objects that are clipped by the view appear in the clipped list and are left out
                // of the result below.
                ufSession.View.AskVisibleObjects(view.Tag, out int numberVisible, out Tag[] visible, out int numberClipped, out Tag[] clipped);
                if (numberClipped > 0)
                {
                    Program.logger.LogDebug("ufSession.View.AskVisibleObjects found " + numberClipped + " clippedObjects.");
                    clippedTags.UnionWith(clipped);
                }
                else
                {
                    Program.logger.LogDebug("There were no ClippedObjects while in ufSession.View.AskVisibleObjects");
                }

                foreach (Tag tag in visible)
                {
                    // clipped objects are not added.
                    if (!clippedTags.Contains(tag) &&
                        ufSession.GetObjectManager().GetTaggedObject(tag) is DisplayableObject dispObj)
                    {
                        visibleObjects.Add(dispObj);
                    }
                }
            }
            catch (Exception e)
            {
                // First fallback: the NXOpen view call. Objects gathered before the exception stay
                // in the set.
                Program.logger.LogDebug("Exception while calling ufSession.View.AskVisibleObjects() with view " + view.Name + "  : " + e.Message + " try 2:");
                try
                {
                    foreach (DisplayableObject o in view.AskVisibleObjects())
                    {
                        if (o != null)
                        {
                            visibleObjects.Add(o);
                        }
                    }
                }
                catch (Exception ee)
                {
                    Program.logger.LogDebug("Exception calling view.AskVisibleObjects()  with view" + view.Name + "  : " + ee.Message + " try 3:");
                    // Last fallback: every displayable object on a visible layer, ignoring
                    // clipping and per-view hiding; a null layer set gives whatever the earlier
                    // attempts collected.
                    if (visibleLayers != null)
                    {
                        foreach (int i in visibleLayers)
                        {
                            if (layerIdToNXObjectsMap.TryGetValue(i, out List<NXObject> nxObjectList) && nxObjectList.Count > 0)
                            {
                                foreach (NXObject nxObj in nxObjectList)
                                {
                                    if (nxObj is DisplayableObject nxDisplayObj)
                                    {
                                        visibleObjects.Add(nxDisplayObj);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            Program.logger.LogDebug("Returning " + visibleObjects.Count + " visibleObjects.");
            return visibleObjects;
        }

        private static void AddPrototypeBodiesToList(string viewName, Part componentPart, string bodyType, ref HashSet<DisplayableObject> displayableBodies, ref HashSet<uint> erasedObjects)
        {
            HashSet<DisplayableObject> prototypeEntities = new HashSet<DisplayableObject>();
            // Any bodyType other than the exact, case-sensitive string "Body" selects the faceted
            // bodies.
            if (bodyType.Equals("Body"))
            {
                prototypeEntities.UnionWith(componentPart.Bodies.ToArray());
            }
            else
            {
                prototypeEntities.UnionWith(componentPart.FacetedBodies.ToArray());
            }

            logger.LogDebug("componentPart: " + componentPart + " has " + prototypeEntities.Count + " bodies");

            HashSet<NXObject> prototypeFacetedBodies = new HashSet<NXObject>();

            logger.LogDebug("    and " + prototypeFacetedBodies.Count + " facetedBodies");

            if (prototypeEntities.Count > 0)
            {
                foreach (DisplayableObject nxObject in prototypeEntities)
                {
                    Body nxBody = nxObject as Body;
                    
                    // Non-Body objects such as faceted bodies always pass; only Body instances are
                    // filtered to solids.
                    if (nxBody == null || nxBody.IsSolidBody)
                    {// only add solid bodies, not sheet bodies or wire bodies - too much info in the transaction to weed them out. 
                        uint cadId = GetEntityId(nxObject);

                        if (allowDebugPrint)
                        {
                            string name = nxObject.Name;
                            if (string.IsNullOrEmpty(name))
                            {
                                if (nxObject.OwningComponent != null)
                                {
                                    name = nxObject.OwningComponent.Name;
                                }
                                else if (nxObject.OwningPart != null)
                                {
                                    name = nxObject.OwningPart.Name;
                                }
                            }
                            logger.LogDebug("Adding body " + nxObject + " = " + cadId + " = " + name + " to displayableBodies");
                        }
                        var nxEntityType = GetNXEntityType(nxObject);

                        // here we're adding view assocations to this nxEntityID - this will be the top-level object which shows up in the view, but we want both top-level
                        // and the underlying object which created the top-level (dependent) object to show up in the delta both be associated with the views.
                        if (!cadIdToVisibleViewNamesMap.TryGetValue((cadId, nxEntityType), out List<string> viewNames))
                        {
                            viewNames = new List<string>();
                            cadIdToVisibleViewNamesMap.Add((cadId, nxEntityType), viewNames);
                        }
                        viewNames.Add(viewName);

                        // this is the "one level deep" solution which gets us where we need to go in the majoirty of cases, and doesn't go into deep recursion:
                        if (dependentObjectToViewsMap.TryGetValue(cadId, out List<string> dependentViewNames))
                        {
                            dependentViewNames.Add(viewName);
                        }

                        displayableBodies.Add(nxObject);

                        // sometimes bodies are erased (:PART_NAME_ID_?_CLONE erased by Split Body feature 
                        // that doesn't show up in any view ("nonRenderedVisibleBodies") - so we erase them
                        // which can cause problems if they have not BEEN de-erased using viewNames and the 
                        // cadIdToVisibleViewNamesMap above  
                        if (erasedObjects.Contains(cadId))
                        {
                            erasedObjects.Remove(cadId);
                        }
                    }
                }
            }
        }
    }
}
