/*
 * Turns an NX annotation, or a set of related displayable objects when there is no annotation,
 * into a plain group of imported curves and notes. The conversion works out a view, origin and
 * orientation, then isolates the annotation by layer and blanking. It exports what is shown to a
 * CGM file and re-imports it, then writes the new visible objects to a temporary part. An undo
 * back to a mark removes every scratch change, and the temporary part is imported again with the
 * saved transform. Each imported member is recorded in the shared static name and view maps, and
 * the optional builder data collects curve ids. A separate helper sorts an existing group's
 * members into notes and curves for the builder data, and another deletes an object while logging
 * NX errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Selmevex.Core.Component.Loader;
using Selmevex.Core.Component.Loader.Formats;
using Selmevex.Core.Data;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Formats;
using Microsoft.Extensions.Logging;
using NXOpen;
using NXOpen.Annotations;
using NXOpen.GeometricTolerance;
using NXOpen.UF;
using NXOpen.Utilities;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public static partial class Program
    {
        /// <summary>
        /// Returns the tag of the imported group, or Tag.Null when conversion is disabled, there is
        /// nothing to convert, no transform is found, the work view cannot be set, or nothing was
        /// generated. Only the list already stored for the annotation's layer in
        /// layerIdToNXObjectsMap is used, and only after a successful export.
        /// </summary>
        internal static NXOpen.Tag ConvertAnnotationToLinesAndText(Part nxPart, ref Dictionary<int, List<NXObject>> layerIdToNXObjectsMap,
            Tag annotationTag, Dictionary<string, ModelingView> viewNameToViewMap, SupplementalGeometryGroupBuilderData gbd, List<DisplayableObject> relatedObjects = null,
            string annotationName = "", string viewNameToPromoteAnnotation = "")
        {
            // A null tag with a non-null but empty relatedObjects list passes this check and ends
            // in the final "no annotation" branch instead.
            if (disableTabularNotesAndLegacyPMI || (annotationTag == Tag.Null && relatedObjects == null))
            {
                return Tag.Null;
            }
            string relatedObjectString = "";
            if (relatedObjects != null)
            {
                // Only feeds the log scope; two objects A and B give ", A, B".
                relatedObjectString = relatedObjects.Aggregate(relatedObjectString, (current, relatedObject) => current + (", " + relatedObject));
            }
            using (logger.BeginScope($"Inside ConvertAnnotationToLinesAndText( annotationTag: ({annotationTag}) {relatedObjectString}) for {annotationName}"))
            {
                NXObjectManager objManager = ufSession.GetObjectManager();
                // Null when the tag does not resolve to an Annotation, which sends control to the
                // related-objects branch below.
                Annotation annotation = objManager.GetTaggedObject(annotationTag) as Annotation;
                Tag importedLinesAndText = Tag.Null;
                // Serves both as the matrix object for the temporary import csys and as the flag
                // for whether a usable transform was found.
                Tag annotationMatrixTag = Tag.Null;
                Part workPart = nxSession.Parts.Work;
                // Passed by ref to every AssignWorkView call so those calls can update it together
                // with the work view and part.
                Layout initialWorkLayout = workPart.Layouts.Current;
                ModelingView viewToAssign = null;
                ModelingView workModelingView = null;
                try
                {
                    //  This can fail with newer native PMI
                    workModelingView = viewToAssign = workPart.ModelingViews.WorkView;
                }
                catch
                {
                    // With no modeling work view, viewToAssign and workModelingView both stay
                    // null: the view comes from the annotation, or the workModelingView check
                    // below returns.
                    viewToAssign = null;
                }
                // set defaults
                ModelingView workView = viewToAssign;
                // Stays null unless the annotation reports views or a dependent view is found;
                // members are blanked and view names recorded only when it is non-null.
                View[] views = null;
                double[] originPoint = new double[3];
                // Identity orientation, stored as the X, Y and Z axis rows in turn; the same
                // layout is read back into destMatrix before the view is rotated.
                double[] matrix = { 1.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 1.0 };

                // Figure the view, origin, and rotation matrix to use on import.
                // If the annotation is "associative" it will have been defined on a specific view.
                //  get that view, use the annotation's annotationPlane origin and orientation
                //  for the import 
                if (annotation != null)
                {
                    logger.Log(LogLevel.Debug, $"corresponds to annotation: ({annotation} = {GetEntityId(annotation)})");
                    if (annotation.AnnotationPlane != null)
                    {
                        // For a planar annotation the origin and axes come straight from its
                        // annotation plane.
                        originPoint[0] = annotation.AnnotationPlane.Origin.X;
                        originPoint[1] = annotation.AnnotationPlane.Origin.Y;
                        originPoint[2] = annotation.AnnotationPlane.Origin.Z;
                        Matrix3x3 aPlaneMatrix = annotation.AnnotationPlane.Orientation;
                        matrix[0] = aPlaneMatrix.Xx;
                        matrix[1] = aPlaneMatrix.Xy;
                        matrix[2] = aPlaneMatrix.Xz;
                        matrix[3] = aPlaneMatrix.Yx;
                        matrix[4] = aPlaneMatrix.Yy;
                        matrix[5] = aPlaneMatrix.Yz;
                        matrix[6] = aPlaneMatrix.Zx;
                        matrix[7] = aPlaneMatrix.Zy;
                        matrix[8] = aPlaneMatrix.Zz;
                        // we also need the csys for the annotation
                        ufSession.Csys.AskMatrixOfObject(annotationTag, out annotationMatrixTag);
                        // The annotation's visible views; the first one becomes the view used for
                        // export.
                        views = annotation.GetViews();

                        if (views != null)
                        {
                            if (views.Length > 0)
                            {
                                logger.Log(LogLevel.Debug, $"annotationIsVisibleInViews contains {views.Length} possible views to consider");
                            }
                            if (!string.IsNullOrEmpty(viewNameToPromoteAnnotation))
                            {
                                List<View> viewList = new List<View>();
                                // our cache of views might not include the current view so add it to the list first
                                foreach (View view in views)
                                {
                                    viewList.Add(view);
                                }
                                // The indexer throws KeyNotFoundException if the promotion name is
                                // not in the map. Appending keeps views[0] unchanged, so with
                                // views [A] and promotion B the list becomes [A, B] and export
                                // still uses A.
                                viewList.Add(viewNameToViewMap[viewNameToPromoteAnnotation]);
                                views = viewList.ToArray();
                            }
                            // The cast throws when the first view is not a ModelingView; with no
                            // views the default work view stays.
                            if (views.Length > 0)
                            {
                                workView = (ModelingView)views[0];
                            }
                        }
                    }
                    else
                    {
                        // non-associative...
                        // we need the PMI or asm orientation (which might not be on the part's current associated view) to work with
                        int dependsOnView;
                        string dependentViewName;
                        // Only a status of 1 whose view differs from the current modeling work
                        // view causes a lookup of the dependent view.
                        ufSession.View.AskViewDependentStatus(annotationTag, out dependsOnView, out dependentViewName);
                        // If we have a separate affiliation view, retrieve it so we can create the right CSys for linesAndText importing
                        if (dependsOnView == 1
                            && workModelingView?.Name != dependentViewName)
                        {
                            // add the referenced view to make these results appear in its map
                            var viewsList = new List<View>();
                            // Stays null when no mapped view carries the dependent name, so only
                            // the promotion view, if any, is added.
                            View referencedView = null;
                            foreach (KeyValuePair<string, ModelingView> viewNameAndView in viewNameToViewMap)
                            {
                                // Matched by the view's own name, since the map key is its
                                // global name.
                                if (viewNameAndView.Value.Name == dependentViewName)
                                {
                                    referencedView = viewNameAndView.Value;
                                    break;
                                }
                            }
                            if (referencedView != null)
                            {
                                viewsList.Add(referencedView);
                            }
                            
                            if (!string.IsNullOrEmpty(viewNameToPromoteAnnotation))
                            {
                                // Same lookup as in the planar case; a missing name throws here
                                // too.
                                viewsList.Add(viewNameToViewMap[viewNameToPromoteAnnotation]);
                            }
                            if (viewsList.Count > 0)
                            {
                                // If the dependent view was not found, the promotion view alone
                                // becomes the export view.
                                views = viewsList.ToArray();
                                workView = views[0] as ModelingView;
                            }
                        }

                        // 2024-03-08 s4d246921 exposes situations where we want the "true" PMI plane
                        // associated with the notes    
                        ufSession.Csys.AskMatrixOfObject(annotationTag, out annotationMatrixTag);
                        // With the annotation's own csys, the origin is the annotation origin and
                        // the axes come from that csys.
                        if (annotationMatrixTag != Tag.Null)
                        {
                            originPoint[0] = annotation.AnnotationOrigin.X;
                            originPoint[1] = annotation.AnnotationOrigin.Y;
                            originPoint[2] = annotation.AnnotationOrigin.Z;
                            ufSession.Csys.AskMatrixValues(annotationMatrixTag, matrix);
                        }
                        else if (relatedObjects != null)
                        {
                            // try to find the matrix via one of the related objects . . .
                            foreach (DisplayableObject displayableObject in relatedObjects)
                            {
                                // The first related object that has a csys supplies both the axes
                                // and, through its drafting origin, the origin; later objects are
                                // ignored.
                                ufSession.Csys.AskMatrixOfObject(displayableObject.Tag, out annotationMatrixTag);
                                if (annotationMatrixTag != Tag.Null)
                                {
                                    ufSession.Csys.AskMatrixValues(annotationMatrixTag, matrix);
                                    ufSession.Drf.AskOrigin(displayableObject.Tag, originPoint);
                                    break;
                                }
                            }
                        }
                        
                        // Returning here happens before any layer, undo or view change, so nothing
                        // needs restoring.
                        if (annotationMatrixTag == Tag.Null)
                        {
                            logger.Log(LogLevel.Warning, "No valid transformation found - leaving ConvertAnnotationToLinesAndText");
                            return Tag.Null;
                        }
                    }
                }
                else if (relatedObjects != null && relatedObjects.Count > 0)
                {
                    logger.Log(LogLevel.Warning, "handling null annotation case");
                    // Same first-match search as the non-planar fallback, because there is no
                    // annotation to ask.
                    foreach (DisplayableObject displayableObject in relatedObjects)
                    {
                        ufSession.Csys.AskMatrixOfObject(displayableObject.Tag, out annotationMatrixTag);
                        if (annotationMatrixTag != Tag.Null)
                        {
                            ufSession.Csys.AskMatrixValues(annotationMatrixTag, matrix);
                            ufSession.Drf.AskOrigin(displayableObject.Tag, originPoint);
                            break;
                        }
                    }

                    if (annotationMatrixTag == Tag.Null)
                    {
                        logger.Log(LogLevel.Warning, "No valid transformation found - leaving ConvertAnnotationToLinesAndText");
                        return Tag.Null;
                    }
                }
                else
                {
                    // no annotation, no related objects?  ABORT ABORT
                    logger.Log(LogLevel.Warning, "No transformation found, no annotation, leaving ConvertAnnotationToLinesAndText");
                    return Tag.Null;
                }

                // we now should have a workView based on either a referencedView, the part's workView, or an associated annotation view

                AssignWorkView(workView, ref workModelingView, ref workPart, ref initialWorkLayout);

                // The layer comes from the annotation first, then from the first related object
                // with a non-zero layer, and last from the current work layer. For example, a null
                // annotation with related layers 0 and 12 gives 12.
                int annotationLayer = 0;
                if (annotation != null)
                {
                    annotationLayer = annotation.Layer;
                }
                if (annotationLayer == 0 && relatedObjects != null)
                {
                    foreach (DisplayableObject relatedObject in relatedObjects)
                    {
                        // try the related dimensions for a layer
                        annotationLayer = relatedObject.Layer;
                        if (annotationLayer != 0)
                        {
                            break;
                        }
                    }
                }
                int originalWorkLayer = 0;
                // Kept so RestoreLayerStatuses can put the work layer back on every exit from here
                // on.
                ufSession.Layer.AskWorkLayer(out originalWorkLayer);
                
                if (annotationLayer == 0 && originalWorkLayer != 0)
                {
                    annotationLayer = originalWorkLayer;
                }
                logger.Log(LogLevel.Debug, $"workLayer was : {originalWorkLayer} annotationLayer is: {annotationLayer}");

                // Index i holds the status of layer i + 1, so index 0 is layer 1 and index 255 is
                // layer 256.
                var originalLayerStatuses = new int[256];
                // save layer visibility
                for (int i = 0; i < 256; ++i)
                {
                    int layer = i + 1;
                    ufSession.Layer.AskStatus(layer, out originalLayerStatuses[i]);
                }

                // UF_LAYER_WORK_LAYER = 1, UF_LAYER_ACTIVE = 2, UF_LAYER_INACTIVE =3, UF_LAYER_HIDDEN = 4
                if (annotationLayer != originalWorkLayer)
                {
                    logger.Log(LogLevel.Debug, $"setting WorkLayer to {annotationLayer}");
                    // Making the annotation's layer the work layer first means the hide loop below
                    // spares exactly that layer and it stays the work layer.
                    ufSession.Layer.SetStatus(annotationLayer, NXOpen.UF.UFConstants.UF_LAYER_WORK_LAYER);
                }

                // Hide all layers except the layer we will be exporting from
                for (int i = 0; i < 256; ++i)
                {
                    int layer = i + 1;
                    if (layer == annotationLayer)
                    {
                        continue;
                    }
                    // These layer changes come before the undo mark, so undoing to the mark does
                    // not reverse them; only RestoreLayerStatuses does.
                    ufSession.Layer.SetStatus(layer, UFConstants.UF_LAYER_HIDDEN);
                }

                // start an undo session
                ufSession.Undo.SetMark(UFUndo.UserVisibility.UserVisible, "convertToLinesAndText", out int startMark);

                // on this step, we must set nothing but the annotation visible at export time   
                ShowOnly(annotationTag, relatedObjects);

                // Create temporary annotation csys to use for import
                Tag importCsys;
                // The csys takes the matrix object found earlier, not the matrix array, together
                // with the computed origin.
                ufSession.Csys.CreateTempCsys(originPoint, annotationMatrixTag, out importCsys);

                ufSession.Csys.SetWcs(importCsys);

                // The session's actual work view, compared against the one AssignWorkView was
                // asked to set.
                ufSession.View.AskWorkView(out Tag workViewTag);
                // AssignWorkView was meant to make workModelingView the session work view; if there
                // is none or the tags differ, the export would draw the wrong view, so the changes
                // are rolled back here.
                if (workModelingView?.Tag != workViewTag)
                {
                    logger.Log(LogLevel.Warning, $"failed to retrieve a valid workView ---> conversion is impossible for {annotation}");
                    ufSession.Undo.UndoToMark(startMark, "convertToLinesAndText");
                    ufSession.Undo.DeleteMark(startMark, "convertToLinesAndText");
                    // restore visibilities, layer visibility statuses were saved at method entry
                    RestoreLayerStatuses(originalWorkLayer, originalLayerStatuses);
                    // Still Tag.Null here, because no import has been attempted.
                    return importedLinesAndText;
                }

                // blank all custom symbols in the part
                foreach (var cs in nxPart.Annotations.CustomSymbols)
                {
                    (cs as DisplayableObject)?.Blank();
                }

                // From here the export view is oriented to the annotation's frame at scale 1.0; a
                // view that refuses the rotation is logged and exported as it is.
                logger.Log(LogLevel.Debug, $"workView: {workModelingView} destOrigin: [{originPoint[0]}, {originPoint[1]}, {originPoint[2]}]");
                try
                {
                    Point3d destOrigin = new Point3d(originPoint[0], originPoint[1], originPoint[2]);

                    Matrix3x3 destMatrix;
                    destMatrix.Xx = matrix[0];
                    destMatrix.Xy = matrix[1];
                    destMatrix.Xz = matrix[2];
                    destMatrix.Yx = matrix[3];
                    destMatrix.Yy = matrix[4];
                    destMatrix.Yz = matrix[5];
                    destMatrix.Zx = matrix[6];
                    destMatrix.Zy = matrix[7];
                    destMatrix.Zz = matrix[8];

                    // Uses the same row order as the matrix array, so the view looks along the
                    // annotation's Z axis.
                    workModelingView.SetRotationTranslationScale(destMatrix, destOrigin, 1.0);
                }

                catch (NXOpen.NXException e)
                {
                    logger.Log(LogLevel.Warning, $"Failure in SetRotation: {e.Message}");
                    logger.Log(LogLevel.Warning, "    -- assume it is not possible to rotate this view.");
                }
                logger.Log(LogLevel.Debug, $"calling FitView with workViewTag: {workModelingView.Tag}");
                // Fits the view to the content that is still shown, which at this point is only
                // the annotation and its related objects.
                ufSession.View.FitView(workModelingView.Tag, 1.0);
                SetWCSToCurrentViewLLC();
                // originPoint and matrix are passed in here, and whatever values they hold
                // afterwards are the transform that Part.Import applies later.
                askWCSInfo(originPoint, matrix);
                // The file name is unique so repeated conversions do not collide; the file is
                // deleted after the import attempt.
                string tempCgmPath = buildUniqueTempName(".cgm");

                UFCgm.ExportOptions cgmExportOptions;
                ufSession.Cgm.AskDefaultExportOptions(out cgmExportOptions);
                // Exporting text as lines with NX fonts makes the CGM describe text as it is
                // drawn; the re-import then adds those objects to the part.
                cgmExportOptions.text_mode = UFCgm.TextMode.Lines;
                cgmExportOptions.fonts = UFCgm.Fonts.NxFonts;
                ufSession.Cgm.ExportCgm(Tag.Null, ref cgmExportOptions, tempCgmPath);

                UFCgm.ImportOptions importOptions;
                ufSession.Cgm.InitImportOptions(out importOptions);
                // The re-import adds new objects on top of the originals; the originals are
                // blanked next so the visible set holds only the new ones.
                ufSession.Cgm.ImportCgm(tempCgmPath, ref importOptions);

                // before importing, blank the annotation of interest so that it doesn't also import
                // this will also remove the underlying geometry from the import (so it doesn't confuse the issue later)
                if (annotationTag != Tag.Null)
                {
                    ufSession.Obj.SetBlankStatus(annotationTag, UFConstants.UF_OBJ_BLANKED);
                }
                if (relatedObjects != null)
                {
                    foreach (DisplayableObject relatedObject in relatedObjects)
                    {
                        ufSession.Obj.SetBlankStatus(relatedObject.Tag, UFConstants.UF_OBJ_BLANKED);
                    }

                }
                // the range to keep on output is all visible objects at this point
                Tag[] keepset = askAllVisibleObjects();
                int keepsetCount = keepset.Length;
                logger.Log(LogLevel.Debug,
                    $"Incoming annotation {annotation} generated {keepsetCount} new objects");

                // Nothing was generated: the undo removes the scratch changes and the method later
                // returns Tag.Null.
                if (keepsetCount <= 0)
                {
                    ufSession.Undo.UndoToMark(startMark, "convertToLinesAndText");
                    ufSession.Undo.DeleteMark(startMark, "convertToLinesAndText");
                }
                else
                {
                    // 2023-03-27: there is a problem with orsnap1 in that the geometry shows up in all supported views,
                    // this will override that by stripping out views which don't support the currently-imported annotation
                    var viewsContainingAnnotation = new List<string>();
                    if (views != null && views.Length > 0)
                    {
                        // Reverse lookup from view to its map key; ToDictionary throws if one view
                        // is stored under two keys.
                        var viewToName = viewNameToViewMap.ToDictionary(viewNameAndView => viewNameAndView.Value, viewNameAndView => viewNameAndView.Key);
                        foreach (var view in views)
                        {
                            // Only views present in the map contribute names, and each name is
                            // added once; views [A, B, A] give the names of A and B.
                            if (viewToName.TryGetValue((ModelingView)view, out var viewName))
                            {
                                if (!viewsContainingAnnotation.Contains(viewName))
                                {
                                    viewsContainingAnnotation.Add(viewName);
                                }
                            }
                        }
                    }
                    // Export the set of objects to a part so we can import into the current work part
                    
                    string tempPrtPath = buildUniqueTempName(".prt");
                    // The export must happen before the undo, because undoing to the mark removes
                    // the CGM objects that the part file preserves.
                    ufSession.Part.Export(tempPrtPath, keepsetCount, keepset);
                    // Reverses everything done since the mark: blanking, the temporary csys and
                    // WCS, the view rotation, and the CGM import. Layer states are not part of
                    // this.
                    ufSession.Undo.UndoToMark(startMark, "convertToLinesAndText");
                    ufSession.Undo.DeleteMark(startMark, "convertToLinesAndText");

                    // Do the import into the current parts work layer to current work view but using the transformation
                    // stuff we figured out at the start
                    if (!string.IsNullOrEmpty(viewNameToPromoteAnnotation))
                    {
                        // Unlike the indexer used earlier, a missing promotion name is skipped
                        // here and the current work view stays.
                        if (viewNameToViewMap.TryGetValue(viewNameToPromoteAnnotation, out var promotionView))
                        {
                            AssignWorkView(promotionView, ref workModelingView, ref workPart, ref initialWorkLayout);
                        }
                    }

                    // A separate mark, because the start mark is gone and a failed import must
                    // still be rolled back.
                    ufSession.Undo.SetMark(UFUndo.UserVisibility.UserVisible, "importLinesAndText", out int importMark);
                    try
                    {
                        var importPartModes = new ImportPartModes();
                        importPartModes.layer_mode = 0;
                        importPartModes.group_mode = 1;
                        importPartModes.csys_mode = 0;
                        importPartModes.plist_mode = 0;
                        importPartModes.view_mode = 0;
                        importPartModes.cam_mode = false;
                        importPartModes.use_search_dirs = false;
                        
                        // The imported objects are placed with the saved matrix and origin at
                        // scale 1.0, and the returned tag is read below as a group.
                        ufSession.Part.Import(tempPrtPath, ref importPartModes, matrix, originPoint, 1.0,
                            out importedLinesAndText);

                        if (importedLinesAndText != Tag.Null)
                        {
                            // The note-level view entry is written only when this id is positive
                            // and at least one view name was collected.
                            var supplementalAnnotationNxEntityId = GetNXEntityIdFromCompositeAnnotationName(annotationName);
                            if (viewsContainingAnnotation.Count > 0 && supplementalAnnotationNxEntityId > 0)
                            {
                                // Merges into any existing entry without duplicates; an existing
                                // [A] merged with [A, B] becomes [A, B].
                                if (!cadIdToVisibleViewNamesMap.TryGetValue((supplementalAnnotationNxEntityId, NXEntityType.Note), out var viewListInMap))
                                {
                                    // A copy, so a later merge into it leaves the member entries
                                    // added below unchanged.
                                    cadIdToVisibleViewNamesMap.Add((supplementalAnnotationNxEntityId, NXEntityType.Note), new List<string>(viewsContainingAnnotation));
                                }
                                else
                                {
                                    foreach (var viewName in viewsContainingAnnotation)
                                    {
                                        if (!viewListInMap.Contains(viewName))
                                        {
                                            viewListInMap.Add(viewName);
                                        }
                                    }
                                }
                            }
                            // Each member of the imported group is recorded individually below.
                            ufSession.Group.AskGroupData(importedLinesAndText, out Tag[] memberTags, out int memberCount);

                            int noteCount = 0;
                            int curveCount = 0;

                            for (int count = 0; count < memberCount; count++)
                            {
                                try
                                {
                                    // A failure on one member is logged by the catch and the loop
                                    // moves on, so later members are still recorded.
                                    Tag memberTag = memberTags[count];
                                    NXObject memberObj = objManager.GetTaggedObject(memberTag) as NXObject;

                                    if (memberObj != null)
                                    {
                                        // The suffix is the member's index in the group, so a
                                        // skipped member leaves a gap; "N" gives "N_0", "N_1" and
                                        // so on.
                                        string name = annotationName + "_" + count;
                                        uint cadId = GetEntityId(memberObj);
                                        // Anything that is not a Note is counted as a curve, and
                                        // its id is also added to the builder data's curve list
                                        // when one was passed.
                                        NXEntityType entityType = NXEntityType.CurveOrEdge;
                                        if (memberObj is Note)
                                        {
                                            entityType = NXEntityType.Note;
                                            noteCount = noteCount + 1;
                                        }
                                        else
                                        {
                                            curveCount = curveCount + 1;
                                            if (gbd is not null)
                                            {
                                                gbd.curveIdsInComposite.Add(cadId);
                                            }
                                        }
                                        logger.Log(LogLevel.Debug, $"    Adding {cadId} name {name} to cadIdToCustomNamesMap");
                                        // Dictionary.Add throws on a cadId that is already
                                        // present; the catch then skips the view entry and
                                        // blanking for that member.
                                        cadIdToCustomNamesMap.Add(cadId, new NXCustomNameInfo(cadId, name, entityType));
                                        if (viewsContainingAnnotation.Count > 0)
                                        {
                                            // Every member receives the same list instance, not a
                                            // copy, so a change made through one entry shows in
                                            // all of them.
                                            cadIdToVisibleViewNamesMap.Add((cadId, entityType), viewsContainingAnnotation);
                                        }
                                        // The cast throws for a member that is not displayable,
                                        // and the catch handles it. Members are blanked only when
                                        // the annotation supplied views.
                                        var displayableMember = (DisplayableObject)memberObj;
                                        if (displayableMember != null && views != null)
                                        {
                                            displayableMember.Blank();
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.Log(LogLevel.Warning, $"error while collection group members: {ex.Message} . . . continuing");
                                }
                            }

                            logger.Log(LogLevel.Debug, $"annotation: {annotation} consisted of {noteCount} notes and {curveCount} curves");
                        }
                        // Deletes the temporary part on the success path, whether or not the
                        // import returned a group.
                        System.IO.File.Delete(tempPrtPath);
                    }
                    catch (Exception ex)
                    {
                        logger.Log(LogLevel.Error, $"failure importing lines and Text from CGM file: {ex.Message}");
                        // Rolls back the partial import (the start mark was already undone and
                        // deleted after export), then cleans up below like the success path.
                        ufSession.Undo.UndoToMark(importMark, "importLinesAndText");
                        ufSession.Undo.DeleteMark(importMark, "importLinesAndText");
                        System.IO.File.Delete(tempPrtPath);
                    }
                }
                // Clean up
                System.IO.File.Delete(tempCgmPath);
                // The CGM file is removed on both the empty and the non-empty path.
                logger.Log(LogLevel.Trace, "deleted tempCgmPath and ConvertToLinesAndText mark");
                
                // Puts the original work view back; viewToAssign is null when the work view was not
                // a modeling view.
                if (viewToAssign != null)
                {
                    AssignWorkView(viewToAssign, ref workModelingView, ref workPart, ref initialWorkLayout);
                }
                // restore visibilities, layer visibility statuses were saved at method entry
                RestoreLayerStatuses(originalWorkLayer, originalLayerStatuses);
                // Redraws the work view after the view and layer states have been put back.
                workModelingView.Regenerate();
                    
                logger.Log(LogLevel.Debug, $"restored Layer statuses");
                logger.Log(LogLevel.Debug, "viewToAssign replaced, computing objects on layer");
                // The layer list is only touched when objects were exported, the layer is known,
                // and the map already holds an entry for that layer.
                if (keepsetCount>0 && annotationLayer>0 && layerIdToNXObjectsMap.TryGetValue(annotationLayer, out var nxObjects))
                {
                    GetNxObjectsOnLayer(nxPart, annotationLayer, ref nxObjects);
                }
                return importedLinesAndText;
            }
        }

        /// <summary>  
        ///    Split the composite into curves and notes and keep track of the parts
        /// </summary>
        private static void UnpackGroupOfLinesAndText(NXOpen.Tag groupTag, SupplementalGeometryGroupBuilderData gbd, string annotationName)
        {
            // The members are split by type into notes and curves, and the pair is stored under
            // annotationName in the builder data.
            using (logger.BeginScope("Inside UnpackGroupOfLinesAndText for tag " + groupTag.ToString()))
            {
                // A null group tag does nothing and adds no entry.
                if (groupTag != NXOpen.Tag.Null)
                {
                    NXOpen.Utilities.NXObjectManager gpMgr = ufSession.GetObjectManager();

                    int memberCount;
                    NXOpen.Tag[] memberTags;

                    ufSession.Group.AskGroupData(groupTag, out memberTags, out memberCount);
                    logger.Log(LogLevel.Debug, "memberCount: " + memberCount.ToString());
                    // An empty group returns before any entry is stored for annotationName.
                    if (memberCount == 0)
                        return;

                    List<NXObject> curves = new List<NXObject>();
                    List<NXObject> notes = new List<NXObject>();
                    string notes_logString = "";
                    int group_count = 0;
                    foreach (NXOpen.Tag memberTag in memberTags)
                    {
                        // Null member tags are skipped instead of being resolved.
                        if (memberTag == NXOpen.Tag.Null)
                        {
                            logger.Log(LogLevel.Debug, "null tag ---> skipping");
                            continue;
                        }
                        NXOpen.TaggedObject taggedObj = gpMgr.GetTaggedObject(memberTag);
                        string typeName = taggedObj.GetType().ToString();
                        if (taggedObj is NXOpen.Annotations.Note)
                        {
                            NXOpen.Annotations.Note note = (NXOpen.Annotations.Note)taggedObj;
                            notes.Add(note);
                            notes_logString += "(" + note + " = " + GetEntityId(note) + ") ";
                            // Starts a new log line after every tenth note, so 25 notes give two
                            // breaks.
                            if (++group_count%10 == 0)
                            {
                                notes_logString += "\n        ";
                            }
                        }
                        else if (taggedObj is NXOpen.Curve)
                        {
                            NXOpen.Curve curve = (NXOpen.Curve)taggedObj;
                            curves.Add(curve);
                        }
                        else
                        {
                            // Members that are neither notes nor curves are logged and left out of
                            // both lists.
                            logger.Log(LogLevel.Warning, "unexpected object type " + typeName);
                        }
                    }
                    logger.Log(LogLevel.Debug, "Found " + notes.Count.ToString() + " notes in this annotation: " + notes_logString);
                    logger.Log(LogLevel.Debug, "Found " + curves.Count.ToString() + " curves in this annotation");
                    // An entry is stored even when both lists are empty, for example when every
                    // member was null or of an unexpected type.
                    gbd.annotationNameToCompositePMI.Add(annotationName, new NXCompositePMI(notes, curves));
                }
            }
        }

        /// <summary>
        /// Only NXException is caught; the error is logged and ignored, and any other exception
        /// reaches the caller.
        /// </summary>
        private static void DeleteObjectWithTag(NXOpen.Tag nxTag)
        {
            try
            {
                ufSession.Obj.DeleteObject(nxTag);
            }
            catch (NXOpen.NXException e)
            {
                logger.Log(LogLevel.Error, $"Exception encountered while trying to delete tag {nxTag.ToString()} :{e.Message} . . . ignoring");
            }
        }
    }
}
