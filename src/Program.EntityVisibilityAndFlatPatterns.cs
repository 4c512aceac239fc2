/*
 * Decides, for each view being exported, whether a CAD entity should be shown, and records which
 * flat-pattern objects belong to which views. ShowEntity applies blanking, per-view erasure from
 * GetErasedObjects and the dependent-object map in that order, then hands cut views to
 * ShowEntity2. ShowEntity2 judges cut and uncut bodies against tool bodies from
 * PopulateToolBodyMap, using a temporary boolean subtract that is rolled back through an undo
 * mark. The flat-pattern helpers fill dependentObjectToViewsMap and viewNameToDependentObjectsMap
 * through MaybeAddDependentObjectToViews, so they must run before ShowEntity reads those maps.
 * HijackToleranceDisplayInstanceNames separately passes GD&T instances, frames and dimensions to
 * HijackName.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using NXOpen;
using NXOpen.Drawings;
using NXOpen.UF;
using NXOpen.Utilities;
using NXOpen.BlockStyler;
using NXOpen.Features;
using NXOpen.PMI;
using NXOpen.Xpath;
using NXOpen.Assemblies;
using NXOpen.ModelSupport.MidSurface;

using Selmevex.Core.Component.Cad.CoreCadImplementation;

using NXOpen.GeometricUtilities;
using NXOpen.Layer;
using NXOpen.Annotations;

using System.ServiceModel;
using Selmevex.Core.Framework.Utility.Math;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using Selmevex.Core.Framework.Formats;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public static partial class Program
    {
        /// <summary>
        /// Cut-view rule set. A cut body is shown only if it belongs to this view. An uncut body of
        /// this view is shown only when its feature is suppressed and a tool body decides its side.
        /// A body that is neither passes through to true. A component with children is hidden, and
        /// any other object is shown.
        /// </summary>
        private static bool ShowEntity2(
            NXOpen.CutView cutView,
            NXOpen.Part part,
            NXOpen.NXObject nxObject,
            NXEntityType nxEntityType,
            Dictionary<int, NXOpen.Body> toolBodyMap,
            bool cutViewMaterialSide)
        {
            var entityId = GetEntityId(nxObject);
            // The scope tags every log line written below with the entity, its type, the view and
            // the material side.
            using (logger.BeginScope("ShowEntity2 for " + entityId + " entityType " + nxEntityType + " on CutView " + cutView.Name + " cutviewMaterialSide? " + (cutViewMaterialSide ? "true" : "false")))
            {
                var cutViewCollection = part.CutViews;
                if (nxObject is NXOpen.Body body)
                {
                    // bodyName only feeds the debug log. It falls back to the owning component's
                    // name, then to the owning part's name, when the body itself has no name.
                    string bodyName = body.Name;
                    if (string.IsNullOrEmpty(bodyName))
                    {
                        if (body.OwningComponent != null)
                        {
                            bodyName = body.OwningComponent.Name;
                        }
                        else if (body.OwningPart != null)
                        {
                            bodyName = body.OwningPart.Name;
                        }
                    }

                    bool isCutBody = cutViewCollection.IsCutBody(body);
                    logger.Log(LogLevel.Debug, "bodyName: " + bodyName + " isCutBody? " + (isCutBody ? "true" : "false"));
                    if (isCutBody)
                    {
                        // Cut bodies are decided here and never reach the subtract logic below.
                        if (cutViewCollection.IsCutBodyOfView(body, cutView, out Body cutBody))
                        {
                            logger.Log(LogLevel.Debug, "found cutBody: " + cutBody);
                            return true;
                        }

                        logger.Log(LogLevel.Debug, "Skipping " + entityId + " since it is not a cut body of this view. ");
                        return false;
                    }
                    else
                    {
                        // If the body is not an uncut body of this view either, control leaves
                        // both branches and reaches the final return true.
                        if (cutViewCollection.IsUncutBodyOfView(body, cutView, out Body uncutBody))
                        {
                            var associatedFeature = part.Features.GetAssociatedFeature(uncutBody);
                            logger.Log(LogLevel.Debug, "found uncutBody: " + uncutBody + " with associatedFeature: " + associatedFeature + " which was suppressed? " + (associatedFeature.Suppressed ? "true" : "false"));
                            // An unsuppressed feature means the body is hidden outright. Only
                            // suppressed features go on to the tool-body test.
                            if (associatedFeature.Suppressed)
                            {
                                // look for the tool body behind the scenes in our toolBodyMap
                                var undoMarkId = default(NXOpen.Session.UndoMarkId);
                                // toolBodyMap is keyed by the tool's associated feature Timestamp,
                                // as built in PopulateToolBodyMap. It is empty when cut views are
                                // not imported, which makes every suppressed case fall to the
                                // warning below.
                                if (toolBodyMap.TryGetValue(associatedFeature.Timestamp, out Body toolBody))
                                {
                                    // Clear out any bounding box volumes which do not overlap at all
                                    double[] bboxPoints = new double[6];
                                    // The six values are split into two corners, the first three
                                    // and the last three, for a cheap overlap test before any
                                    // boolean work.
                                    ufSession.Modl.AskBoundingBox(body.Tag, bboxPoints);
                                    BBox boxA = new BBox(new Vector3d(bboxPoints[0], bboxPoints[1], bboxPoints[2]), new Vector3d(bboxPoints[3], bboxPoints[4], bboxPoints[5]));

                                    double[] toolBboxPoints = new double[6];
                                    ufSession.Modl.AskBoundingBox(toolBody.Tag, toolBboxPoints);
                                    BBox boxB = new BBox(new Vector3d(toolBboxPoints[0], toolBboxPoints[1], toolBboxPoints[2]), new Vector3d(toolBboxPoints[3], toolBboxPoints[4], toolBboxPoints[5]));
                                    // Disjoint boxes mean the body lies wholly outside the tool,
                                    // so it counts as the non-material side. With
                                    // cutViewMaterialSide false the result is true, and with it
                                    // true the result is false. This return happens before the
                                    // undo mark is set, so nothing needs undoing.
                                    if (!boxA.Intersects(boxB))
                                    {
                                        logger.Log(LogLevel.Debug, string.Format("{0} visible in view since bounding box does not intersect.", !cutViewMaterialSide ? "Is" : "Not"));
                                        return !cutViewMaterialSide;
                                    }

                                    try
                                    {
                                        // The mark must be set before SubtractBodies because the
                                        // subtract changes the model. The finally block rolls back
                                        // to this mark, so the body is left as it was whatever the
                                        // outcome.
                                        undoMarkId = nxSession.SetUndoMark(NXOpen.Session.MarkVisibility.Visible, "TempCutViews");
                                        int nCopies;
                                        // Only success or failure of the subtract is used;
                                        // resultCopies is not read. A successful subtract means
                                        // the body overlaps the tool, so it is shown exactly when
                                        // the material side was requested.
                                        ufSession.Modl.SubtractBodies(body.Tag, toolBody.Tag, out nCopies, out Tag[] resultCopies);
                                        logger.Log(LogLevel.Debug, string.Format("{0} " + entityId + " since it is an uncut body of this view and subtract succeeded.", cutViewMaterialSide ? " Showing " : " Skipping "));
                                        return cutViewMaterialSide;
                                    }
                                    catch (NXOpen.NXException nxE)
                                    {
                                        logger.Log(LogLevel.Warning, "NX exception = " + nxE.ErrorCode + " " + nxE.Message);
                                        // Code 670030 is handled like the no-overlap case,
                                        // returning !cutViewMaterialSide. Code 670028 hides the
                                        // body regardless of side. Any other NX error falls back
                                        // to !cutViewMaterialSide.
                                        if (nxE.ErrorCode == 670030)
                                        {
                                            logger.Log(LogLevel.Warning, string.Format("Target body {0} is outside of tool body - {1}", body, !cutViewMaterialSide ? " Showing " : " Skipping "));
                                            return !cutViewMaterialSide;
                                        }
                                        else if (nxE.ErrorCode == 670028)
                                        {
                                            logger.Log(LogLevel.Warning, "Not showing, since target body " + body + " and tool do not form a complete intersection");
                                            return false;
                                        }
                                        else
                                        {
                                            logger.Log(LogLevel.Warning, string.Format("{0} {1} since it is an uncut body of this view and nx exception thrown during boolean subtract. ", !cutViewMaterialSide ? " Showing " : " Skipping ", entityId));
                                            return !cutViewMaterialSide;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // Non-NX exceptions get the same fallback as unknown NX
                                        // error codes.
                                        logger.Log(LogLevel.Warning, string.Format("{0} {1} since it is an uncut body of this view and exception thrown during boolean subtract: {2} ", !cutViewMaterialSide ? " Showing " : " Skipping ", entityId, e.Message));
                                        return !cutViewMaterialSide;
                                    }
                                    finally
                                    {
                                        // This runs after the return value is fixed but before
                                        // control leaves the method. The check skips the undo when
                                        // SetUndoMark itself threw and the id is still default.
                                        if (undoMarkId != default(NXOpen.Session.UndoMarkId))
                                        {
                                            nxSession.UndoToMark(undoMarkId, "TempCutViews");
                                            nxSession.DeleteUndoMark(undoMarkId, "TempCutViews");
                                        }
                                    }
                                }

                                // Reached when the feature is suppressed but no tool body with
                                // that Timestamp was collected. The body is then hidden.
                                logger.Log(LogLevel.Warning, "Could not find tool body = " + associatedFeature.Timestamp + " " + entityId);
                                return false;
                            }

                            logger.Log(LogLevel.Debug, "Not showing, since the feature was not suppressed");
                            return false;
                        }
                    }
                }
                else if (nxObject is NXOpen.Assemblies.Component component)
                {
                    // Only leaf components are shown. Any component with at least one child
                    // returns false, and a leaf falls through to true.
                    NXOpen.Assemblies.Component[] children = component.GetChildren();
                    logger.Log(LogLevel.Debug, "component " + component + " has " + children.Length + " children");
                    if (children.Length > 0)
                    {
                        logger.Log(LogLevel.Debug, "    Skipping non-leaf component " + GetEntityId(nxObject) + " " + component.DisplayName);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Top-level visibility test for one object in one view. The checks run in a fixed order:
        /// blanked, erased, then the dependent-object map, which answers outright for any object it
        /// holds. After that, cut views go to ShowEntity2 and cut bodies are hidden in other views.
        /// Anything not caught by these checks is shown.
        /// </summary>
        private static bool ShowEntity(NXEntityType nxEntityType, NXOpen.Part nxPart, NXOpen.NXObject nxObject, NXOpen.ModelingView view, System.String viewName, Dictionary<int, NXOpen.Body> toolBodyMap, HashSet<uint> erasedObjectsInView, bool cutViewMaterialSide)
        {
            var displayableObject = nxObject as NXOpen.DisplayableObject;
            var entityId = GetEntityId(displayableObject);
            using (logger.BeginScope("ShowEntity for " + entityId + " entityType " + nxEntityType + " on view " + view.Name + " cutViewMaterialSide: " + (cutViewMaterialSide ? "true" : "false")))
            {
                // A blanked object is hidden unless cadIdToVisibleViewNamesMap, keyed by entity id
                // and type, lists this viewName for it. Note that blankListViewNames is matched
                // against viewName, not view.Name.
                if (displayableObject != null && displayableObject.IsBlanked)
                {
                    if (cadIdToVisibleViewNamesMap.TryGetValue((entityId, nxEntityType), out List<string> blankListViewNames))
                    {
                        // Object is blanked but it is a composite curve which normally would be found in ERASED objects in the view.
                        if (blankListViewNames.Contains(viewName))
                        {
                            logger.Log(LogLevel.Debug,
                                "object was a blanked composite ==> unblank ==> true");
                            return true;
                        }
                    }

                    logger.Log(LogLevel.Debug, "object was blanked ==> false");
                    return false;
                }
                else if (erasedObjectsInView.Contains(entityId))
                {
                    logger.Log(LogLevel.Debug,
                                "object was erased ==> false");
                    return false;
                }

                // Membership in dependentObjectToViewsMap overrides all later rules, including the
                // cut-view logic. For example, an object registered only for view "A" returns
                // false for view "B" and true for "A".
                if (dependentObjectToViewsMap.TryGetValue(entityId, out List<string> dependentViews))
                {
                    if (!dependentViews.Contains(viewName))
                    {
                        logger.Log(LogLevel.Debug, "couldn't find " + view.Name + " in dependentViews for " + entityId + " ==> false");
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }

                if (view is NXOpen.CutView cutView)
                {
                    return ShowEntity2(cutView, nxPart, nxObject, nxEntityType, toolBodyMap, cutViewMaterialSide);
                }
                else if (nxEntityType == NXEntityType.BODY && nxPart.CutViews.IsCutBody(nxObject as Body))
                {
                    logger.Log(LogLevel.Debug, "no need to show cut bodies in non-cut views  ==> false");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns null both when the lookup throws, which is logged as an error, and when the
        /// tagged object is not an NXObject. Callers in this file check for null before use.
        /// </summary>
        internal static NXObject GetNXObjectFromTag(Tag nxTag)
        {
            try
            {
                return NXObjectManager.Get(nxTag) as NXObject;
            }
            catch (Exception e)
            {
                logger.Log(LogLevel.Error, "An exception occurred when getting NXObject for tag : " + nxTag + " " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Gives the objects of type T on the listed layers, layer by layer, from a map built by
        /// GetNXObjectsInAllLayers. A layer missing from the map holds nothing.
        /// </summary>
        private static IEnumerable<T> GetObjectsInLayers<T>(IEnumerable<int> layerIds, Dictionary<int, List<NXOpen.NXObject>> layerIdToNXObjectsMap)
        {
            // Filtering with ContainsKey first lets the indexer run without a
            // KeyNotFoundException. OfType also drops null entries and objects not of type T.
            return layerIds.Where(layerIdToNXObjectsMap.ContainsKey).SelectMany(layerId => layerIdToNXObjectsMap[layerId]).OfType<T>();
        }

        /// <summary>
        /// For every displayable object on layers 1 through 256 that has a tolerance feature, datum
        /// instances are passed to HijackName themselves. Then every feature control frame and
        /// dimension of the instance, datum or not, is passed to HijackName with the instance's
        /// entityId. Failures skip only the current object.
        /// </summary>
        private static void HijackToleranceDisplayInstanceNames(Dictionary<int, List<NXOpen.NXObject>> layerIdToNXObjectsMap)
        {
            using var method = logger.BeginScope(nameof(HijackToleranceDisplayInstanceNames));

            // Enumerable.Range(1, 256) yields layer ids 1 through 256 inclusive.
            var displayableObjectsInLayers = GetObjectsInLayers<NXOpen.DisplayableObject>(Enumerable.Range(1, 256), layerIdToNXObjectsMap);

            Tag toleranceFeatureTag;
            Tag instanceTag;
            uint entityId;
            bool isDatum;
            NXOpen.UF.UFGdt.AnnotationTags annotationTags;
            foreach (var displayableObject in displayableObjectsInLayers)
            {
                if (displayableObject == null)
                {
                    continue;
                }

                // Any failure while reading the tag, the id or the tolerance feature skips this
                // object silently at debug level.
                try
                {
                    logger.Log(LogLevel.Debug, "Considering toleranceDisplayInstance: " + displayableObject);
                    instanceTag = displayableObject.Tag;
                    entityId = GetEntityId(displayableObject);
                    ufSession.Gdt.AskTolFeatOfInstance(instanceTag, out toleranceFeatureTag);
                }
                catch
                {
                    logger.Log(LogLevel.Debug, ". . . error getting information from toleranceDisplayInstance");
                    continue;
                }

                // A Null tolerance feature means there is nothing to rename, so the object is
                // skipped.
                if (toleranceFeatureTag == Tag.Null)
                {
                    logger.Log(LogLevel.Debug, ". . . toleranceFeatureTag was null");
                    continue;
                }

                logger.Log(LogLevel.Debug, "    continuing investigation . . . checking for a Datum object");

                //================================================================
                // toleranceFeatureTag is not Tag.Null appears to be viable ...
                // so let us look deeper for information about this
                // toleranceFeatureTag
                //================================================================

                try
                {
                    // Datum detection only decides whether the instance itself is passed to
                    // HijackName. Annotation extraction below runs either way.
                    ufSession.Gdt.IsDatum(toleranceFeatureTag, out isDatum);
                    if (isDatum)
                    {
                        logger.Log(LogLevel.Debug, "was a datum  --> hijacking name for " + entityId);
                        HijackName(displayableObject, entityId, null);
                        logger.Log(LogLevel.Debug, "    hijacked name: " + displayableObject.Name);
                    }
                    else
                    {
                        logger.Log(LogLevel.Debug, "not a datum");
                    }

                    try
                    {
                        logger.Log(LogLevel.Debug, "asking " + instanceTag + " for annotationTags");
                        // The instance tag is tried first. Only an NXException triggers the retry
                        // with the tolerance feature tag, and if that also throws the object is
                        // skipped. Other exception types go to the outer catch.
                        ufSession.Gdt.AskAnnotationTags(instanceTag, out annotationTags);
                    }
                    catch (NXOpen.NXException nxOuter)
                    {
                        logger.Log(LogLevel.Warning, "        during ufSession.Gdt.AskAnnotationTags, got exception: " + nxOuter.Message);
                        try
                        {
                            logger.Log(LogLevel.Debug, "            try toleranceFeatureTag: " + toleranceFeatureTag + " instead");
                            ufSession.Gdt.AskAnnotationTags(toleranceFeatureTag, out annotationTags);
                        }
                        catch (Exception eOuter)
                        {
                            logger.Log(LogLevel.Warning, "                during ufSession.Gdt.AskAnnotationTags, got another exception: " + eOuter.Message + " ---> next item");
                            continue;
                        }
                    }

                    logger.Log(LogLevel.Debug, "identified a toleranceFeature which has " + annotationTags.num_feature_control_frame_tags + " featureControlFrames and " + annotationTags.num_dimension_tags + " dimensionTags");

                    logger.Log(LogLevel.Debug, "    Extracting " + annotationTags.num_feature_control_frame_tags + " feature Control Frames:");
                    // The loop is bounded by the reported count, and tags that cannot be resolved
                    // to an NXObject are skipped one by one.
                    for (int ifcf = 0; ifcf < annotationTags.num_feature_control_frame_tags; ifcf++)
                    {
                        var fcf = GetNXObjectFromTag(annotationTags.feature_control_frame_tags[ifcf]);

                        if (fcf == null)
                        {
                            logger.Log(LogLevel.Debug, "        null fcf ---> next fcf");
                            continue;
                        }

                        var fcfEntityId = GetEntityId(fcf);
                        // Renamed with the instance's entityId, not fcfEntityId, so every frame maps
                        // back to its owning instance.
                        HijackName(fcf, entityId, null);
                        logger.Log(LogLevel.Debug, "        FeatureControlFrame: " + fcfEntityId + " hijackedName: " + fcf.Name + " fcf string: " + fcf);
                    }

                    logger.Log(LogLevel.Debug, "    Extracting " + annotationTags.num_dimension_tags + " dimension tags:");
                    for (int idimtag = 0; idimtag < annotationTags.num_dimension_tags; idimtag++)
                    {
                        var dimension = GetNXObjectFromTag(annotationTags.dimension_tags[idimtag]);

                        if (dimension == null)
                        {
                            logger.Log(LogLevel.Debug, "        null dimension ---> next dimension");
                            continue;
                        }

                        var dimensionEntityId = GetEntityId(dimension);
                        // As with the frames, the instance's entityId is passed, not
                        // dimensionEntityId.
                        HijackName(dimension, entityId, null);
                        logger.Log(LogLevel.Debug, "        Dimension: " + dimensionEntityId + " hijackedName: " + dimension.Name + " dim string: " + dimension);
                    }
                }
                catch (Exception e)
                {
                    // Any exception here stops work on the remaining frames and dimensions of this
                    // object only. The outer loop moves on to the next object.
                    logger.Log(LogLevel.Error, "An exception occurred when setting the names for tolerance display instances: " + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Maps each cut tool body to its associated feature's Timestamp, the key ShowEntity2 uses
        /// to find the tool of a suppressed feature. When importCutViews is false the map stays
        /// empty. Dictionary.Add throws if two tool bodies share a Timestamp.
        /// </summary>
        private static Dictionary<int, NXOpen.Body> PopulateToolBodyMap(NXOpen.Part nxPart, bool importCutViews)
        {
            var toolBodyMap = new Dictionary<int, NXOpen.Body>();
            if (!importCutViews)
            {
                return toolBodyMap;
            }

            // Take a pass over all the bodies (including sheet bodies) to find all model cut tools
            foreach (NXOpen.Body nxBody in nxPart.Bodies)
            {
                if (nxPart.CutViews.IsToolBody(nxBody))
                {
                    var feature = nxPart.Features.GetAssociatedFeature(nxBody);
                    toolBodyMap.Add(feature.Timestamp, nxBody);
                }
            }

            return toolBodyMap;
        }

        /// <summary>
        /// Collects the entity ids of every object erased from the given view. CycleObjects is
        /// called with a cursor tag that starts at Null, and each call advances it to the next
        /// erased object until it returns Null. Tags that do not resolve to an NXObject are
        /// skipped.
        /// </summary>
        private static HashSet<uint> GetErasedObjects(NXOpen.ModelingView view)
        {
            var tag = NXOpen.Tag.Null;
            var erasedObjectsInView = new HashSet<uint>();
            do
            {
                // The tag is passed by ref, so this call both reads the previous position and
                // returns the next object.
                ufSession.View.CycleObjects(view.Tag, NXOpen.UF.UFView.CycleObjectsEnum.CycleErased, ref tag);
                if (tag == NXOpen.Tag.Null)
                {
                    break;
                }

                var nxObject = GetNXObjectFromTag(tag);
                if (nxObject != null)
                {
                    var entityId = GetEntityId(nxObject);
                    erasedObjectsInView.Add(entityId);
                    logger.Log(LogLevel.Debug, "Erased object found: " + entityId + " " + GetNXEntityType(nxObject) + " " + view.Name);
                }
            } while (tag != NXOpen.Tag.Null);
            return erasedObjectsInView;
        }

        /// <summary>
        /// Records the object in both directions: the id-to-view-names map and the
        /// view-name-to-objects map. Null objects are ignored, and Contains checks keep both lists
        /// free of duplicates.
        /// </summary>
        private static void MaybeAddDependentObjectToViews(NXObject nxObject, string uniqueViewName)
        {
            if (nxObject != null)
            {
                var entityId = GetEntityId(nxObject);
                if (!dependentObjectToViewsMap.TryGetValue(entityId, out List<string> dependentViews))
                {
                    dependentViews = new List<string>();
                    dependentObjectToViewsMap.Add(entityId, dependentViews);
                }
                if (!dependentViews.Contains(uniqueViewName))
                {
                    dependentViews.Add(uniqueViewName);
                }

                // Every view listed for the object is walked, not only uniqueViewName, so the
                // reverse map stays consistent. For example, an object already in "A" and now
                // added to "B" has views [A, B]; the loop finds it already in A's list and adds it
                // to B's.
                foreach (var viewName in dependentViews)
                {
                    if (!viewNameToDependentObjectsMap.TryGetValue(viewName, out List<NXObject> dependentObjects))
                    {
                        dependentObjects = new List<NXObject>();
                        viewNameToDependentObjectsMap.Add(viewName, dependentObjects);
                    }
                    if (!dependentObjects.Contains(nxObject))
                    {
                        dependentObjects.Add(nxObject);
                    }
                }
            }
        }

        /// <summary>
        /// Each general entry can carry up to three objects: flat pattern, flat solid and formed
        /// body. Each non-null one is turned back into an NXObject by tag and registered for
        /// viewName. A null array is ignored.
        /// </summary>
        private static void AddFlatPatternObjectDataGeneralArrayToView(IEnumerable<FlatPattern.ObjectDataGeneral> dataGeneralArray, System.String viewName)
        {
            if (dataGeneralArray != null)
            {
                foreach (var dataGeneral in dataGeneralArray)
                {
                    if (dataGeneral.FlatPatternObject != null)
                    {
                        MaybeAddDependentObjectToViews(GetNXObjectFromTag(dataGeneral.FlatPatternObject.Tag), viewName);
                    }

                    if (dataGeneral.FlatSolidObject != null)
                    {
                        MaybeAddDependentObjectToViews(GetNXObjectFromTag(dataGeneral.FlatSolidObject.Tag), viewName);
                    }

                    if (dataGeneral.FormedBodyObject != null)
                    {
                        MaybeAddDependentObjectToViews(GetNXObjectFromTag(dataGeneral.FormedBodyObject.Tag), viewName);
                    }
                }
            }
        }

        /// <summary>
        /// Edge entries are handled like general ones, but only their flat pattern and flat solid
        /// objects are registered.
        /// </summary>
        private static void AddFlatPatternObjectDataEdgeArrayToView(IEnumerable<FlatPattern.ObjectDataEdge> dataEdgeArray, System.String viewName)
        {
            if (dataEdgeArray != null)
            {
                foreach (var dataEdge in dataEdgeArray)
                {
                    if (dataEdge.FlatPatternObject != null)
                    {
                        MaybeAddDependentObjectToViews(GetNXObjectFromTag(dataEdge.FlatPatternObject.Tag), viewName);
                    }

                    if (dataEdge.FlatSolidObject != null)
                    {
                        MaybeAddDependentObjectToViews(GetNXObjectFromTag(dataEdge.FlatSolidObject.Tag), viewName);
                    }
                }
            }
        }

        /// <summary>
        /// Face entries register the same three kinds of object as general entries.
        /// </summary>
        private static void AddFlatPatternObjectDataFaceArrayToView(IEnumerable<FlatPattern.ObjectDataFace> dataFaceArray, System.String viewName)
        {
            if (dataFaceArray != null)
            {
                foreach (var dataFace in dataFaceArray)
                {
                    if (dataFace.FlatPatternObject != null)
                    {
                        MaybeAddDependentObjectToViews(GetNXObjectFromTag(dataFace.FlatPatternObject.Tag), viewName);
                    }

                    if (dataFace.FlatSolidObject != null)
                    {
                        MaybeAddDependentObjectToViews(GetNXObjectFromTag(dataFace.FlatSolidObject.Tag), viewName);
                    }

                    if (dataFace.FormedBodyObject != null)
                    {
                        MaybeAddDependentObjectToViews(GetNXObjectFromTag(dataFace.FormedBodyObject.Tag), viewName);
                    }
                }
            }
        }

        /// <summary>
        /// Csys entries register their flat pattern, flat solid and formed body objects the same
        /// way. Any resolved object that is null is dropped by MaybeAddDependentObjectToViews.
        /// </summary>
        private static void AddFlatPatternObjectDataCsysArrayToView(IEnumerable<FlatPattern.ObjectDataCsys> csysArray, System.String viewName)
        {
            if (csysArray != null)
            {
                foreach (var csys in csysArray)
                {
                    if (csys.FlatPatternObject != null)
                    {
                        MaybeAddDependentObjectToViews(GetNXObjectFromTag(csys.FlatPatternObject.Tag), viewName);
                    }

                    if (csys.FlatSolidObject != null)
                    {
                        MaybeAddDependentObjectToViews(GetNXObjectFromTag(csys.FlatSolidObject.Tag), viewName);
                    }

                    if (csys.FormedBodyObject != null)
                    {
                        MaybeAddDependentObjectToViews(GetNXObjectFromTag(csys.FormedBodyObject.Tag), viewName);
                    }
                }
            }
        }
    }
}
