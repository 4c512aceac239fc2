using NXOpen;
using NXOpen.Annotations;
using NXOpen.Assemblies;
using NXOpen.Features;
using System;
using System.Collections.Generic;
using System.Linq;
using static NXOpen.Features.FlatPattern;
using NXOpen.UF;
using Microsoft.Extensions.Logging;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public static partial class Program
    {
        /// <summary>
        /// Finds the view list that all of a flat pattern's annotations agree on, then registers
        /// the flat pattern's curves and each category of flat-pattern geometry with every view in
        /// that list. Annotations with no entry in dependentObjectToViewsMap are ignored. If no
        /// annotation has an entry, viewNames stays empty and nothing is registered.
        /// </summary>
        static void HandleViewDependenciesForFlatPatterns(FlatPattern flatPattern)
        {
            // Both arrays are read once up front, and the curves are reused for every qualifying
            // view at the end.
            NXObject[] flatPatternAnnotations = flatPattern.GetAnnotations();
            var flatPatternCurves = flatPattern.GetCurves();
            List<string> viewNames = new List<string>();
            // isFirstViewList marks that no view list has been seen yet. isUsedInAllViews turns
            // false the first time a later list differs from the first, and it never turns back.
            bool isFirstViewList = true;
            bool isUsedInAllViews = true;
            foreach (var flatPatternAnnotation in flatPatternAnnotations)
            {
                // Objects that are not annotations are skipped and have no effect on the agreement
                // check.
                if (flatPatternAnnotation is NXOpen.Annotations.Annotation annotation)
                {
                    var pmiEntityId = GetEntityId(annotation);
                    // The lookup uses the annotation's entity id. An annotation never recorded
                    // against any view adds nothing and does not break agreement.
                    if (dependentObjectToViewsMap.TryGetValue(pmiEntityId, out List<string> sharedViewNames))
                    {
                        if (isFirstViewList)
                        {
                            // A copy is taken so that the Clear below empties only this local list
                            // and never the list held in the shared map.
                            viewNames = new List<string>(sharedViewNames);
                            isFirstViewList = false;
                        }
                        else if (isUsedInAllViews == true && !viewNames.SequenceEqual(sharedViewNames))
                        {
                            // SequenceEqual compares order as well as content. With a first list
                            // of V1,V2, a later V1,V2 keeps agreement, while V2,V1 or V1 alone
                            // clears viewNames and turns isUsedInAllViews off, so no view gets the
                            // flat pattern geometry.
                            isUsedInAllViews = false;
                            viewNames.Clear();
                        }
                    }
                }
            }

            // If the flat pattern carries no annotations of its own, iterate over the view
            // names and use the ones that acknowledge FlatPattern annotations.
            //
            if (flatPatternAnnotations.Length == 0)
            {
                // This fallback runs only when the flat pattern returned no annotations.
                // isFirstViewList is therefore still true here, and the first matching view list
                // seeds viewNames as above.
                foreach (var viewName in viewNameToDependentObjectsMap.Keys)
                {
                    // Just need to eliminate some of the db lookups
                    //
                    if (!viewName.Contains("FLAT-PATTERN"))
                    {
                        // Views whose name lacks the marker text are skipped before any map lookup
                        // is made for them.
                        continue;
                    }
                    // Only views with a non-empty dependent list are walked. Every annotation
                    // found across all matching views goes through the same agreement rule as in
                    // the first loop.
                    if (viewNameToDependentObjectsMap.TryGetValue(viewName, out List<NXObject> dependentObjects) && dependentObjects.Count > 0)
                    {
                        foreach (var dependentObject in dependentObjects)
                        {
                            if (dependentObject is NXOpen.Annotations.Annotation dependentAnnotation)
                            {
                                // The entity id is the key into dependentObjectToViewsMap, just as
                                // for the flat pattern's own annotations above.
                                var pmiEntityId = GetEntityId(dependentAnnotation);
                                if (dependentObjectToViewsMap.TryGetValue(pmiEntityId, out List<string> sharedViewNames))
                                {
                                    if (isFirstViewList)
                                    {
                                        viewNames = new List<string>(sharedViewNames);
                                        isFirstViewList = false;
                                    }
                                    else if (isUsedInAllViews == true && !viewNames.SequenceEqual(sharedViewNames))
                                    {
                                        isUsedInAllViews = false;
                                        viewNames.Clear();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Every array starts as null, and each Get call fills its array by reference. The same
            // variables are refilled on each pass of the view loop.
            FlatPattern.ObjectDataGeneral[] addedBottomGeometryArray = default, addedTopGeometryArray = default; 
            FlatPattern.ObjectDataEdge[] bendTangentLinesArray = default;
            FlatPattern.ObjectDataFace[] bendCenterLinesDownArray = default, bendCenterLinesUpArray = default;
            FlatPattern.ObjectDataEdge[] exteriorCurvesArray = default;
            FlatPattern.ObjectDataFace[] innerMoldLinesArray = default; 
            FlatPattern.ObjectDataEdge[] interiorCutOutCurvesArray = default, interiorFeatureCurvesArray = default, jogLineCurvesArray = default;
            FlatPattern.ObjectDataFace[] lighteningFeatureCentersArray = default, outerMoldLinesArray = default;
            FlatPattern.ObjectDataCsys[] toolMarkersArray = default;
            // Geometry is registered only when every annotation with a known view list agreed on
            // one list and that list is not empty.
            if (isUsedInAllViews && viewNames.Count > 0)
            {
                foreach (var viewName in viewNames)
                {
                    foreach (var flatPatternCurve in flatPatternCurves)
                    {
                        // Every curve of the flat pattern is offered to the current view, one
                        // curve at a time.
                        MaybeAddDependentObjectToViews(flatPatternCurve, viewName);
                    }

                    // Each pair of lines queries one category of flat-pattern geometry and hands
                    // the filled array to the helper that matches its element type: general, edge,
                    // face or coordinate-system data.
                    flatPattern.GetAddedBottomGeometry(ref addedBottomGeometryArray);
                    AddFlatPatternObjectDataGeneralArrayToView(addedBottomGeometryArray, viewName);

                    flatPattern.GetAddedTopGeometry(ref addedTopGeometryArray);
                    AddFlatPatternObjectDataGeneralArrayToView(addedTopGeometryArray, viewName);

                    flatPattern.GetBendTangentLines(ref bendTangentLinesArray);
                    AddFlatPatternObjectDataEdgeArrayToView(bendTangentLinesArray, viewName);

                    // The bend center lines come back as face data, unlike the tangent lines, so
                    // both directions go through the face helper.
                    flatPattern.GetBendDownCenterLines(ref bendCenterLinesDownArray);
                    AddFlatPatternObjectDataFaceArrayToView(bendCenterLinesDownArray, viewName);

                    flatPattern.GetBendUpCenterLines(ref bendCenterLinesUpArray);
                    AddFlatPatternObjectDataFaceArrayToView(bendCenterLinesUpArray, viewName);

                    flatPattern.GetExteriorCurves(ref exteriorCurvesArray);
                    AddFlatPatternObjectDataEdgeArrayToView(exteriorCurvesArray, viewName);

                    flatPattern.GetInnerMoldLines(ref innerMoldLinesArray);
                    AddFlatPatternObjectDataFaceArrayToView(innerMoldLinesArray, viewName);

                    flatPattern.GetInteriorCutoutCurves(ref interiorCutOutCurvesArray);
                    AddFlatPatternObjectDataEdgeArrayToView(interiorCutOutCurvesArray, viewName);

                    flatPattern.GetInteriorFeatureCurves(ref interiorFeatureCurvesArray);
                    AddFlatPatternObjectDataEdgeArrayToView(interiorFeatureCurvesArray, viewName);

                    flatPattern.GetJoggleLines(ref jogLineCurvesArray);
                    AddFlatPatternObjectDataEdgeArrayToView(jogLineCurvesArray, viewName);

                    flatPattern.GetLighteningHoleCenters(ref lighteningFeatureCentersArray);
                    AddFlatPatternObjectDataFaceArrayToView(lighteningFeatureCentersArray, viewName);

                    flatPattern.GetOuterMoldLines(ref outerMoldLinesArray);
                    AddFlatPatternObjectDataFaceArrayToView(outerMoldLinesArray, viewName);

                    flatPattern.GetToolMarkers(ref toolMarkersArray);
                    // Tool markers are the only category returned as coordinate-system data.
                    AddFlatPatternObjectDataCsysArrayToView(toolMarkersArray, viewName);
                }
            }
        }

        /// <summary>
        /// Establishes the association between a feature control frame and its associated other. For example,
        /// a datum and its related datum target.
        /// </summary>
        /// <param name="nxPart">Part for which the respective association is being established.</param>
        /// <param name="componentId">Entity tag uniquely identifying the respective part during export</param>
        /// <param name="fcfId">Unique NX object identifier of a given feature control frame.</param>
        /// <param name="other">Other object being associated with the FCF.</param>
        static void AddAssociativitiesOfOtherToFcfId(Part nxPart, uint componentId, uint fcfId, NXOpen.Annotations.Annotation other)
        {
            // Associativity indices run from 1 up to NumberOfAssociativities inclusive. With no
            // associativities the loop body never runs.
            for (int associationIndex = 1; associationIndex <= other.NumberOfAssociativities; associationIndex++)
            {
                var associativity = other.GetAssociativity(associationIndex);
                // An associativity may carry a first and a second object. Each one present is
                // associated with fcfId on its own, and a null side is skipped.
                if (associativity.FirstObject != null)
                {
                    AddPmiAssociation(nxPart, componentId, fcfId, associativity.FirstObject);
                }
                if (associativity.SecondObject != null)
                {
                    AddPmiAssociation(nxPart, componentId, fcfId, associativity.SecondObject);
                }
            }

            // Check for datum target associativities. It's unfortunate but they're not returned
            // by GetAssociativity() above and really only the modeled datum targets show up in this way.
            // Both point and line targets do not.
            //
            if (other is DraftingDatumTarget draftingDatumTarget)
            {
                // In the point case we get back everything associated (typically, the FCF and a point datum)
                //
                if (draftingDatumTarget is PointTarget pointTarget)
                {
                    // Every object grouped under the point target's associated object is
                    // associated with fcfId. A null result from GetObjects adds nothing.
                    var targetAssociatedObjects = pointTarget.GetAssociatedObject().GetObjects();
                    if (targetAssociatedObjects != null)
                    {
                        foreach (var targetAssociatedObject in targetAssociatedObjects)
                        {
                            AddPmiAssociation(nxPart, componentId, fcfId, targetAssociatedObject);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Encapsulates the logic of validating the presence of a datum reference associated with a given FCF
        /// and then call the respective routine to establish an association between the FCF and the given datum.
        /// It also handles the linking of FCFs and the related datum targets.
        /// </summary>
        /// <param name="nxPart">Part for which the association is being establiched.</param>
        /// <param name="componentId">Entity tag uniquely identifying the respective part during export</param>
        /// <param name="fcfId">Unique NX object identifier of a given feature control frame.</param>
        /// <param name="knownFcfsAssociatedObjects">Known associations between a given FCF and/or datum targets.</param>
        /// <param name="letterToBaseDatumList">Collection of known datums in the scope of the given view.</param>
        /// <param name="letterToBaseDatumTargetList">Collection of known datum targets in the scope of the given view.</param>
        /// <param name="datumReferenceLetter">Letter identifying the respective datum.</param>
        static void CheckAndMaybeAssignPMIAssociations(Part nxPart,
                                                       uint componentId,
                                                       uint fcfId, 
                                                       Dictionary<uint, List<uint>> knownFcfsAssociatedObjects, 
                                                       Dictionary<string, List<NXOpen.Annotations.Annotation>> letterToBaseDatumList, 
                                                       Dictionary<string, List<NXOpen.Annotations.Annotation>> letterToBaseDatumTargetList, 
                                                       string datumReferenceLetter)
        {
            // Retrieve the list of known associations for a given Feature Control Frame. In principle,
            // it should be empty but just in case the export finds new entities we won't have to call
            // AddPmiAssociation again for the same association
            //
            if (!knownFcfsAssociatedObjects.TryGetValue(fcfId, out List<uint> knownPMIAssociations))
            {
                // The new list is stored in the caller's dictionary at once. The ids added below
                // therefore persist and are seen by later calls for the same frame.
                knownPMIAssociations = new List<uint>();
                knownFcfsAssociatedObjects.Add(fcfId, knownPMIAssociations);
            }

            // A letter with no recorded datums is skipped without error. The same letter is still
            // looked up among the datum targets below.
            if (letterToBaseDatumList.TryGetValue(datumReferenceLetter, out var baseDatums))
            {
                foreach (var baseDatum in baseDatums)
                {
                    var baseDatumEntityId = GetEntityId(baseDatum);
                    // The check on entity ids stops a datum from being associated twice with one
                    // frame, for example when a frame names A at two levels or is processed again
                    // in a later view. Contains scans the list linearly.
                    if (!knownPMIAssociations.Contains(baseDatumEntityId))
                    {
                        knownPMIAssociations.Add(baseDatumEntityId);
                        AddPmiAssociation(nxPart, componentId, fcfId, baseDatum);
                    }
                }
            }

            if (letterToBaseDatumTargetList.TryGetValue(datumReferenceLetter, out var datumTargets))
            {
                foreach (var datumTarget in datumTargets)
                {
                    var datumTargetEntityId = GetEntityId(datumTarget);
                    // Targets share the known-id list with datums, so an id already linked to this
                    // frame is not linked again.
                    if (!knownPMIAssociations.Contains(datumTargetEntityId))
                    {
                        knownPMIAssociations.Add(datumTargetEntityId);
                        AddPmiAssociation(nxPart, componentId, fcfId, datumTarget);
                    }
                }
            }
        }

        /// <summary>
        /// Encapsulates the logic of establishing associations between datums and/or datum targets and Feature Control Frames
        /// as stand alone PMIs.
        /// </summary>
        /// <param name="nxPart">Part object for which the association is being established.</param>
        /// <param name="nxComponent">Assembly component corresponding to the given part</param>
        /// <param name="viewToDependentAnnotations">Collection of relevant FCFs and datums for the export operation as a whole (per view)</param>
        static void PopulateAndAssociateDatumsWithRelatedPMIs(Part nxPart, NXOpen.Assemblies.Component nxComponent, Dictionary<ModelingView, HashSet<NXOpen.Annotations.Annotation>> viewToDependentAnnotations)
        {
            // jtId is the part's entity id. It doubles as the component id when no assembly
            // component is given.
            var jtId = GetEntityId(nxPart);

            using (logger.BeginScope($"Inside PopulateAndAssociateDatumsWithRelatedPMIs for part {nxPart} = {jtId}"))
            {
                // An assembly component's id is used when a component is present. Otherwise
                // associations are recorded against the part itself.
                var componentId = (nxComponent != null) ? GetEntityId(nxComponent) : jtId;

                // Keyed by the entity id of a frame or of a datum target, this dictionary lives
                // across all views of the part. An association made in one view is therefore not
                // repeated in another.
                Dictionary<uint, List<uint>> knownFcfsAssociatedObjects = new Dictionary<uint, List<uint>>();

                // The cycle tag is shared across views. The while loop ends only when CycleObjects
                // hands back Tag.Null, so each view's cycle again starts from Tag.Null.
                Tag dependentObjectTag = Tag.Null;

                foreach (ModelingView modelingView in nxPart.ModelingViews)
                {
                    var viewName = modelingView.Name;

                    using (logger.BeginScope($"Processing view {viewName}"))
                    {
                        // The starting set holds the display instances of every PMI in the part,
                        // not just those of this view. Each view's pass therefore sees all of them
                        // plus the view's own dependent annotations, and the HashSet drops
                        // duplicates.
                        var allVisibleAnnotations = new HashSet<NXOpen.Annotations.Annotation>(nxPart.PmiManager.Pmis.Cast<NXOpen.Annotations.Pmi>().SelectMany(pmi => { return pmi.GetDisplayInstances(); }).ToList());

                        // Both maps are rebuilt for every view, so datums and targets are matched
                        // to frames only within the same view.
                        Dictionary<string, List<NXOpen.Annotations.Annotation>> letterToBaseDatumList = new Dictionary<string, List<NXOpen.Annotations.Annotation>>();
                        Dictionary<string, List<NXOpen.Annotations.Annotation>> letterToBaseDatumTargetList = new Dictionary<string, List<NXOpen.Annotations.Annotation>>();

                        // Starting from Tag.Null, each CycleObjects call returns the next
                        // dependent object of the view, and it returns Tag.Null once the view has
                        // no more.
                        ufSession.View.CycleObjects(modelingView.Tag, UFView.CycleObjectsEnum.DependentObjects, ref dependentObjectTag);
                        while (dependentObjectTag != Tag.Null)
                        {
                            // Only annotations not already in the set are added, and dependents
                            // that are not annotations are ignored.
                            if (GetNXObjectFromTag(dependentObjectTag) is NXOpen.Annotations.Annotation viewDependentAnnotation && !allVisibleAnnotations.Contains(viewDependentAnnotation))
                            {
                                logger.LogDebug($"--Adding viewDependentAnnotation to annotations: {viewDependentAnnotation} name: {viewDependentAnnotation.Name} for view: {modelingView.Name}");
                                allVisibleAnnotations.Add(viewDependentAnnotation);
                            }
                            ufSession.View.CycleObjects(modelingView.Tag, UFView.CycleObjectsEnum.DependentObjects, ref dependentObjectTag);
                        }

                        // Frames are queued and handled after the loop because their datum
                        // references are resolved against the letter maps, which are complete only
                        // once every datum and target of the view has been grouped.
                        List<NXOpen.Annotations.Annotation> deferredFcfsToProcess = new List<NXOpen.Annotations.Annotation>();

                        foreach (var annotation in allVisibleAnnotations)
                        {
                            using (logger.BeginScope($"--Processing annotation: {annotation} EntityId: {GetEntityId(annotation)} in view {modelingView.Name}"))
                            {
                                if (annotation is NXOpen.Annotations.Fcf fcf)
                                {
                                    logger.LogDebug("Fcf");
                                    if (deferredFcfsToProcess.Contains(fcf))
                                    {
                                        continue;
                                    }
                                    deferredFcfsToProcess.Add(fcf);
                                    continue;
                                }
                                else if (annotation is BaseDatum baseDatum)
                                {
                                    logger.LogDebug($"BaseDatum has label {baseDatum.Label}");
                                    // Datums are grouped under their full label, so label A gives
                                    // key A. A datum already in its group is not added again.
                                    var label = baseDatum.Label;
                                    if (!letterToBaseDatumList.TryGetValue(label, out List<NXOpen.Annotations.Annotation> baseDatums))
                                    {
                                        baseDatums = new List<NXOpen.Annotations.Annotation>();
                                        letterToBaseDatumList.Add(label, baseDatums);
                                    }
                                    if (baseDatums.Contains(annotation))
                                    {
                                        continue;
                                    }
                                    baseDatums.Add(annotation);
                                    continue;
                                }
                                else if (annotation is BaseDatumTarget datumTarget)
                                {
                                    // Targets are grouped under the first character of their datum
                                    // label. Targets labelled A1 and A2 both land under key A,
                                    // matching a datum labelled A.
                                    var label = datumTarget.DatumLabel.Substring(0, 1);
                                    logger.LogDebug($"BaseDatumTarget has label {label}");
                                    if (!letterToBaseDatumTargetList.TryGetValue(label, out List<NXOpen.Annotations.Annotation> baseDatumTargets))
                                    {
                                        baseDatumTargets = new List<NXOpen.Annotations.Annotation>();
                                        letterToBaseDatumTargetList.Add(label, baseDatumTargets);
                                    }
                                    if (!baseDatumTargets.Contains(datumTarget))
                                    {
                                        baseDatumTargets.Add(annotation);
                                    }
                                }
                            }
                        }

                        if (letterToBaseDatumTargetList.Count > 0)
                        {
                            logger.LogDebug("letterToBaseDatumTargetList.Count:" + letterToBaseDatumTargetList.Count);
                            foreach (var namedBaseDatumTargets in letterToBaseDatumTargetList)
                            {
                                var baseDatumTargetsInGivenView = namedBaseDatumTargets.Value;
                                // Targets are linked only in groups of two or more. Each ordered
                                // pair is handled on its own: with A1, A2 and A3 under A, A1 is
                                // linked to A2 and A3, A2 to A1 and A3, and so on, six
                                // associations in all, each recorded under the first target's id.
                                if (baseDatumTargetsInGivenView.Count > 1)
                                {
                                    // First create correspondences between 1 target and every other
                                    // in the list
                                    //
                                    foreach (var datumTarget1 in baseDatumTargetsInGivenView)
                                    {
                                        var datumTarget1EntityId = GetEntityId(datumTarget1);
                                        foreach (var datumTarget2 in baseDatumTargetsInGivenView)
                                        {
                                            // The comparison is by reference and only skips
                                            // pairing a target with itself.
                                            if (datumTarget2 != datumTarget1)
                                            {
                                                var datumTarget2EntityId = GetEntityId(datumTarget2);

                                                // Target ids share knownFcfsAssociatedObjects with
                                                // frame ids. A pair linked here is therefore not
                                                // linked again in a later view of the same part.
                                                if (!knownFcfsAssociatedObjects.TryGetValue(datumTarget1EntityId, out List<uint> knownPMIToPMIAssociations))
                                                {
                                                    knownPMIToPMIAssociations = new List<uint>();
                                                    knownFcfsAssociatedObjects.Add(datumTarget1EntityId, knownPMIToPMIAssociations);
                                                }
                                                if (!knownPMIToPMIAssociations.Contains(datumTarget2EntityId))
                                                {
                                                    knownPMIToPMIAssociations.Add(datumTarget2EntityId);
                                                    AddPmiAssociation(nxPart, componentId, datumTarget1EntityId, datumTarget2);

                                                    // Make sure to also associated the various base datum objects associated with each of the targets (if any)
                                                    // as well as any other associativities included in the given datum target. In turn,
                                                    // meant to help establish a very explicit FCF / datum target / datum relationship.
                                                    //
                                                    AddAssociativitiesOfOtherToFcfId(nxPart, componentId, datumTarget1EntityId, datumTarget2);
                                                }

                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Now correlate the FCFs with the base datums and targets found above. We can't reliably parse
                        // the decorative part reviliably so we're scanning the FCF to find all relevant references
                        //
                        if (deferredFcfsToProcess.Count > 0 && (letterToBaseDatumList.Count + letterToBaseDatumTargetList.Count) > 0)
                        {
                            logger.LogDebug("letterToBaseDatumList.Count:" + letterToBaseDatumList.Count);
                            foreach (var annotation in deferredFcfsToProcess)
                            {
                                if (annotation is NXOpen.Annotations.Fcf fcf)
                                {
                                    var fcfId = GetEntityId(fcf);
                                    // The builder is opened on the existing frame only to read its
                                    // frame style and data list. It is destroyed once all of that
                                    // frame's entries are read.
                                    var fcfBuilder = nxPart.Annotations.CreatePmiFeatureControlFrameBuilder(fcf);
                                    var fcfFrameStyle = fcfBuilder.FrameStyle;
                                    var featureControlFrameDataBuilderArray = fcfBuilder.FeatureControlFrameDataList.GetContents();
                                    logger.LogDebug("featureControlFrameDataBuilderArray has " + featureControlFrameDataBuilderArray.Length + " entries");
                                    foreach (var featureControlFrameDataBuilder in featureControlFrameDataBuilderArray)
                                    {
                                        string datumReferenceLetter;
                                        // In the single-frame style the primary, secondary and
                                        // tertiary references are read in that order, and a
                                        // missing level ends the reading. Every break here leaves
                                        // the loop over data entries, so only the first entry is
                                        // examined.
                                        if (fcfFrameStyle == NXOpen.Annotations.FeatureControlFrameBuilder.FcfFrameStyle.SingleFrame)
                                        {
                                            var primaryDatumReference = featureControlFrameDataBuilder.PrimaryDatumReference;
                                            if (primaryDatumReference == null)
                                            {
                                                break;
                                            }
                                            datumReferenceLetter = primaryDatumReference.Letter;
                                            CheckAndMaybeAssignPMIAssociations(nxPart, componentId, fcfId, knownFcfsAssociatedObjects, letterToBaseDatumList, letterToBaseDatumTargetList, datumReferenceLetter);

                                            var secondaryDatumReference = featureControlFrameDataBuilder.SecondaryDatumReference;
                                            if (secondaryDatumReference == null)
                                            {
                                                break;
                                            }
                                            datumReferenceLetter = secondaryDatumReference.Letter;
                                            CheckAndMaybeAssignPMIAssociations(nxPart, componentId, fcfId, knownFcfsAssociatedObjects, letterToBaseDatumList, letterToBaseDatumTargetList, datumReferenceLetter);

                                            var tertiaryDatumReference = featureControlFrameDataBuilder.TertiaryDatumReference;
                                            if (tertiaryDatumReference == null)
                                            {
                                                break;
                                            }
                                            datumReferenceLetter = tertiaryDatumReference.Letter;
                                            CheckAndMaybeAssignPMIAssociations(nxPart, componentId, fcfId, knownFcfsAssociatedObjects, letterToBaseDatumList, letterToBaseDatumTargetList, datumReferenceLetter);
                                            break;
                                        }
                                        else
                                        {
                                            // For compound references each level holds a list of
                                            // datum references, and every letter in it is checked.
                                            // The secondary level is read only when a primary
                                            // exists, and the tertiary only when a secondary
                                            // exists. This branch goes on to every data entry.
                                            var compoundDatumReference = featureControlFrameDataBuilder.PrimaryCompoundDatumReference;
                                            if (compoundDatumReference != null)
                                            {
                                                var datumReferenceArray = compoundDatumReference.DatumReferenceList.GetContents();
                                                foreach (var datumReference in datumReferenceArray)
                                                {
                                                    datumReferenceLetter = datumReference.Letter;
                                                    CheckAndMaybeAssignPMIAssociations(nxPart, componentId, fcfId, knownFcfsAssociatedObjects, letterToBaseDatumList, letterToBaseDatumTargetList, datumReferenceLetter);
                                                }
                                                compoundDatumReference = featureControlFrameDataBuilder.SecondaryCompoundDatumReference;
                                                if (compoundDatumReference != null)
                                                {
                                                    datumReferenceArray = compoundDatumReference.DatumReferenceList.GetContents();
                                                    foreach (var datumReference in datumReferenceArray)
                                                    {
                                                        datumReferenceLetter = datumReference.Letter;
                                                        CheckAndMaybeAssignPMIAssociations(nxPart, componentId, fcfId, knownFcfsAssociatedObjects, letterToBaseDatumList, letterToBaseDatumTargetList, datumReferenceLetter);
                                                    }
                                                    compoundDatumReference = featureControlFrameDataBuilder.TertiaryCompoundDatumReference;
                                                    if (compoundDatumReference != null)
                                                    {
                                                        datumReferenceArray = compoundDatumReference.DatumReferenceList.GetContents();
                                                        foreach (var datumReference in datumReferenceArray)
                                                        {
                                                            datumReferenceLetter = datumReference.Letter;
                                                            CheckAndMaybeAssignPMIAssociations(nxPart, componentId, fcfId, knownFcfsAssociatedObjects, letterToBaseDatumList, letterToBaseDatumTargetList, datumReferenceLetter);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // Destroy is reached only after every data entry of this frame
                                    // has been read.
                                    fcfBuilder.Destroy();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Establishes a mapping between view objects and the NX Part(s) they're tied to. In the latter case
        /// we need to walk the NX assembly tree one component / part at a time as the mapping isn't globally available.
        /// </summary>
        /// <param name="nxPart">Part for which the mapping is being created</param>
        /// <param name="nxComponent">Assembly component corresponding to the given part, if null then we're exporting a simple part. In that 
        /// case we'll grab the latter part's internal id as the entity id when we can't identify a suitable assembly component id</param>
        static void PopulateViewDependentObjectsMap(Part nxPart, NXOpen.Assemblies.Component nxComponent, bool processSupplGeom)
        {
            // jtId is the part's entity id. It serves as the component id when nxComponent is
            // null.
            var jtId = GetEntityId(nxPart);

            using (logger.BeginScope($"PopulateViewDependentObjectsMap for part {nxPart} = {jtId}"))
            {
                var componentId = (nxComponent != null) ? GetEntityId(nxComponent) : jtId;
                foreach (ModelingView modelingView in nxPart.ModelingViews)
                {
                    // The indexer throws if a view is missing from viewToGlobalViewNameMap. That
                    // map must therefore already hold every modeling view of the part.
                    var viewName = viewToGlobalViewNameMap[modelingView];
                    // The tag is reset for each view so that each cycle starts at the view's first
                    // dependent object.
                    Tag dependentObjectTag = Tag.Null;
                    using (logger.BeginScope($"Considering view {viewName}"))
                    {
                        // The do-while makes its first CycleObjects call with Tag.Null. It stops
                        // after the call that returns Tag.Null, and that final tag is not
                        // processed.
                        do
                        {
                            ufSession.View.CycleObjects(modelingView.Tag, UFView.CycleObjectsEnum.DependentObjects, ref dependentObjectTag);
                            if (dependentObjectTag != Tag.Null)
                            {
                                var dependentObject = GetNXObjectFromTag(dependentObjectTag);
                                logger.LogDebug($"checking dependentObjectTag: {dependentObjectTag} corresponds to {dependentObject} with entityId: {GetEntityId(dependentObject)}");
                                // A tag that does not resolve to an object is skipped entirely: it
                                // gets no view entry and no component mapping.
                                if (dependentObject != null)
                                {
                                    var entityId = GetEntityId(dependentObject);

                                    MaybeAddDependentObjectToViews(dependentObject, viewName);

                                    logger.LogDebug($"View Dependent object found: {dependentObject} Id:{entityId} {GetNXEntityType(dependentObject)} for view {viewName}");
                                    // Now we can map the view for this given part / component.
                                    //
                                    if (!viewNameToVisibleComponentIds.TryGetValue(viewName, out var _))
                                    {
                                        // The component id is recorded for a view only when that
                                        // view has at least one resolvable dependent object. The
                                        // HashSet keeps it once, however many objects the
                                        // component shows there.
                                        viewNameToVisibleComponentIds.Add(viewName, new HashSet<uint>());
                                    }
                                    viewNameToVisibleComponentIds[viewName].Add(componentId);


                                    if (dependentObject is NXOpen.Annotations.Annotation dependentAnnotation)
                                    {
                                        // Here the annotation's own entity id takes the place of a
                                        // frame id. The annotation is thus associated with each
                                        // object its associativities name.
                                        AddAssociativitiesOfOtherToFcfId(nxPart, componentId, entityId, dependentAnnotation);
                                    }

                                }
                            }
                        } while (dependentObjectTag != Tag.Null);
                    }
                }

                // Features are read only after every view of this part has been cycled.
                var features = nxPart.Features.GetFeatures();

                logger.LogDebug("FeatureCount:" + features.Length);

                foreach (var feature in features)
                {
                    // Flat patterns are handled only when processSupplGeom is set. Otherwise this
                    // loop does nothing.
                    if (processSupplGeom)
                    {
                        // Under (SFC) flat pattern, surface reps are not associated with a view so need to handle related views of annotations
                        //
                        if (feature is FlatPattern flatPattern)
                        {
                            HandleViewDependenciesForFlatPatterns(flatPattern);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Simple recursive routine to cycle through the NX assembly tree and return its leaf elements
        /// </summary>
        private static void GetChildComponents(NXOpen.Assemblies.Component nxComponent, ICollection<NXOpen.Assemblies.Component> nxChildComponents, bool onlyLeaf)
        {
            // Despite the summary, leaves are collected only when onlyLeaf is true. Otherwise
            // every node is collected.
            var childComponents = nxComponent.GetChildren();

            // When GetChildren returns null, the method returns before adding the node, so such a
            // node is not collected even in leaf mode. An empty result instead marks a leaf.
            if (childComponents == null)
            {
                return;
            }

            // With onlyLeaf true, only nodes without children are added. With false, every visited
            // node is added, each parent before its children.
            if (onlyLeaf)
            {
                // Only track the leaf elements for the assembly tree
                if (!childComponents.Any())
                {
                    nxChildComponents.Add(nxComponent);
                }
            }
            else
            {
                // Track all nodes of the assembly tree
                //
                nxChildComponents.Add(nxComponent);
            }

            // Children are visited depth first, in the order GetChildren returns them. For a root
            // R with children C1, which has child G, and C2, leaf mode collects G then C2, and
            // full mode collects R, C1, G, C2.
            foreach (var childComponent in childComponents)
            {
                GetChildComponents(childComponent, nxChildComponents, onlyLeaf);
            }
        }
    }
}
