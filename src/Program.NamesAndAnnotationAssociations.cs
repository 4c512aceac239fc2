/*
 * Renames datum coordinate systems, datum axes, datum planes and drafting annotations to
 * "ANARKID-<entityId>" park names, and records each original and readable name first. It also
 * gathers the PMI associations of a part for every component, and swaps cut-view faces in where a
 * cut view applies. It calls Parasolid utilities through reflection to read persistent ids and to
 * write id attributes, and reads display colour, font and width. All of this works through shared
 * static state: the name, cut-face, missing-id and composite maps, the import options, the NX
 * sessions and the logger. AddPartPmiAssociations uses the cut-face map and
 * componentIdToGroupBuilderData as they stand when it runs, so those must be filled before it is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NXOpen;
using NXOpen.Utilities;
using NXOpen.Assemblies;
using NXOpen.UF;
using System.Globalization;
using Selmevex.Core.Framework.Formats;
using System.Reflection;
using NXOpen.Drawings;
using Selmevex.Core.Component.Cad.Implementation.Utils;
using Microsoft.Extensions.Logging;
using System.ServiceModel;
using Selmevex.Core.Framework.Foundation;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public static partial class Program
    {
        /// <summary>
        /// Wraps a model update in a temporary invisible undo mark. If the update fails, the part
        /// is rolled back to that mark, and the mark is removed in both cases. It does nothing when
        /// bodies are merged on import.
        /// </summary>
        private static void SetBodyAttributes(Part part)
        {
            using (logger.BeginScope("Entering SetBodyAttributes for part " + part.Name))
            {
                // With MergeBodies set, no mark is created and no update runs.
                if (importOptions.MergeBodies)
                {
                    return;
                }

                // Set undo mark to support undo later
                string markName = "undoBodyAttributes" + part?.ToString();
                // The mark is invisible, so it does not show in the user's undo list. Its name
                // includes the part text so that UndoToMark and DeleteUndoMark can name the same
                // mark.
                Session.UndoMarkId undoMarkId = nxSession.SetUndoMark(Session.MarkVisibility.Invisible, markName);
                try
                {
                    // Runs the pending model update against this mark.
                    nxSession.UpdateManager.DoUpdate(undoMarkId);
                }
                catch (NXException ex)
                {
                    logger.Log(LogLevel.Error, "An exception occurred while SettingUserAttribute updates: " + ex.Message + " " + ex.ErrorCode.ToString());
                    logger.Log(LogLevel.Error, "--->    Setting undo mark id  ");
                    // A failed update rolls the session back to the state it had when the mark was
                    // set.
                    nxSession.UndoToMark(undoMarkId, markName);
                }
                finally
                {
                    // Runs after success and after a caught NXException, so the temporary mark
                    // never stays in the session.
                    nxSession.DeleteUndoMark(undoMarkId, markName);
                }
            }
        }

        /// <summary>
        /// Parks every datum coordinate system, axis and plane of the part under an
        /// "ANARKID-&lt;entityId&gt;" name. Before renaming, it saves the original name and stores
        /// a readable name in cadIdToCustomNamesMap. Only the first visit of an id renames the
        /// object; later visits only compare names against the map.
        /// </summary>
        private static void HijackSupplementalGeometryNames(Part part)
        {
            foreach (NXOpen.Features.DatumCsys datumCsys in part.Features.OfType<NXOpen.Features.DatumCsys>())
            {
                // Only features whose entity type is CSYS are handled in this loop; the Datums
                // loop below skips CSYS objects, so each object is handled in exactly one loop.
                if (GetNXEntityType(datumCsys) == NXEntityType.CSYS)
                {
                    // The readable name is always rebuilt from the feature timestamp, for example
                    // timestamp 14 gives "Csys(14)", in place of any name the user gave it.
                    string currentName = "Csys(" + datumCsys.Timestamp.ToString() + ")";
                    uint entityId = GetEntityId(datumCsys);
                    RecordOriginalName(datumCsys, entityId);
                    // The park name joins the type prefix and the entity id; for example, id 42
                    // gives "Csys ANARKID-42".
                    string parkName = "Csys ANARKID-" + entityId.ToString();

                    var selmevexName = new NXCustomNameInfo(entityId, parkName, NXEntityType.CSYS);
                    var newSelmevexName = new NXCustomNameInfo(entityId, currentName, NXEntityType.CSYS);

                    // A known id is not renamed again. It only gets a check that the stored entry
                    // matches either the readable name or the park name.
                    if (cadIdToCustomNamesMap.TryGetValue(entityId, out var entrySelmevexName))
                    {
                        // Logs a warning when the stored entry matches neither the readable name
                        // nor the park name for this id.
                        if (!entrySelmevexName.Equals(newSelmevexName) && !entrySelmevexName.Equals(selmevexName))
                        {
                            string message = "Problem in HijackSupplementalGeometryNames for DatumCSys: duplicate key: " + entityId.ToString() +
                            " currentName: " + entrySelmevexName.nxCustomName + " != " + newSelmevexName.nxCustomName;

                            logger.Log(LogLevel.Warning, message);
                        }
                    }
                    else
                    {
                        cadIdToCustomNamesMap.Add(entityId, newSelmevexName);
                        // The names are set only on the first visit, after the original and the
                        // readable name are stored, so neither is lost.
                        datumCsys.SetName(currentName);
                        datumCsys.SetName(parkName);
                    }
                }
            }

            // Visits datum axes and planes. Any other non-CSYS datum keeps type NULL, an empty
            // prefix and timestamp -1.
            foreach (NXObject datum in part.Datums)
            {
                string nxEntityFormat = "";
                if (GetNXEntityType(datum) != NXEntityType.CSYS)
                {
                    // The timestamp stays -1 when the datum has no owning feature, which gives a
                    // readable name such as "Axis(-1)".
                    int timestamp = -1;
                    NXEntityType entityType = NXEntityType.NULL;

                    if (datum is NXOpen.DatumAxis datumAxis)
                    {
                        entityType = NXEntityType.AXIS;
                        nxEntityFormat = "Axis";
                        if (datumAxis.Feature != null)
                        {
                            timestamp = datumAxis.Feature.Timestamp;
                        }
                    }
                    // For example, an unnamed plane with feature timestamp 7 and id 42 is stored
                    // as "Plane(7)" and renamed to "Plane ANARKID-42".
                    if (datum is NXOpen.DatumPlane datumPlane)
                    {
                        entityType = NXEntityType.PLANE;
                        nxEntityFormat = "Plane";
                        if (datumPlane.Feature != null)
                        {
                            timestamp = datumPlane.Feature.Timestamp;
                        }
                    }

                    uint entityId = GetEntityId(datum);
                    RecordOriginalName(datum, entityId);
                    string parkName = nxEntityFormat + " ANARKID-" + entityId.ToString();

                    var selmevexName = new NXCustomNameInfo(entityId, parkName, entityType);
                    // A datum that already has a name keeps that name as its readable name. Only
                    // unnamed datums get the prefix-and-timestamp form.
                    var newSelmevexName = new NXCustomNameInfo(entityId, string.IsNullOrEmpty(datum.Name) ? nxEntityFormat + "(" + timestamp.ToString() +")" : datum.Name, entityType);

                    if (cadIdToCustomNamesMap.TryGetValue(entityId, out var entrySelmevexName))
                    {
                        if (!entrySelmevexName.Equals(newSelmevexName) && !entrySelmevexName.Equals(selmevexName))
                        {
                            string message = "Problem in HijackSupplementalGeometryNames for Datums: duplicate key: " + entityId.ToString() +
                            " currentName: " + entrySelmevexName.nxCustomName + " vs " + newSelmevexName.nxCustomName + " currentType: " + entrySelmevexName.nxEntityType + " vs " + newSelmevexName.nxEntityType;
                            // Unlike the CSYS loop, a mismatch here is logged as an error, and the
                            // log also shows both entity types.
                            logger.Log(LogLevel.Error, message);
                        }
                    }
                    else 
                    {
                        cadIdToCustomNamesMap.Add(entityId, newSelmevexName);
                        // Only the park name is set here. The readable name exists only in the
                        // map.
                        datum.SetName(parkName);
                    }
                }
            }
        }

        /// <summary>
        /// Renames each drafting annotation, that is each annotation that depends on one of the
        /// part's modeling views, to the "ANARKID-&lt;entityId&gt;" name through HijackName, which
        /// keeps its original name first.
        /// </summary>
        private static void HijackDraftingAnnotationNames(Part part)
        {
            using var scope = logger.BeginScope(nameof(HijackDraftingAnnotationNames));
            foreach (ModelingView modelingView in part.ModelingViews)
            {
                Tag annotationTag = Tag.Null;
                // CycleObjects takes the previous tag by ref and returns the next one. Starting
                // from Tag.Null gives the first annotation related to the view.
                ufSession.View.CycleObjects(modelingView.Tag, UFView.CycleObjectsEnum.VIEW_RELATED_ANNOTATIONS, ref annotationTag);
                // The loop ends when CycleObjects hands back Tag.Null, which means there are no
                // more related annotations.
                while (annotationTag != Tag.Null)
                {
                    // A related object that is not an Annotation is skipped, but the cycle still
                    // moves past it.
                    if (GetNXObjectFromTag(annotationTag) is NXOpen.Annotations.Annotation annotation)
                    {
                        HijackName(annotation, GetEntityId(annotation));
                    }
                    ufSession.View.CycleObjects(modelingView.Tag, UFView.CycleObjectsEnum.VIEW_RELATED_ANNOTATIONS, ref annotationTag);
                }
            }
        }

        /// <summary>
        /// Returns the associated objects of an annotation that has cut views, with each face of a
        /// cut body replaced by its stored cut faces. It returns null when cut views are not
        /// imported, when the annotation has no cut view, or when an error escapes the loop. The
        /// caller then falls back to the plain association list.
        /// </summary>
        private static IEnumerable<NXObject> GetCorrectAssociationForCutViews(
            NXOpen.Annotations.AssociatedObject association, Part part, NXOpen.Annotations.Annotation annotation)
        {
            View[] views;
            // Cut-view correction only applies when ImportCutViews is set.
            if (!importOptions.ImportCutViews)
            {
                return null;
            }
            try
            {
                // Only CutView instances among the annotation's views are used.
                views = annotation.GetViews().Where(v => v is CutView).ToArray();
                if (views.Length == 0)
                {
                    return null;
                }

                List<NXObject> result = new();
                foreach (NXObject nxObject in SafeGetObjects(association))
                {
                    // Objects that are not faces pass through unchanged.
                    if (nxObject is not Face nxFace)
                    {
                        result.Add(nxObject);
                        continue;
                    }

                    // A face with no owning body cannot be matched to an uncut body, so it is kept
                    // as it is.
                    Body nxBody = GetOwnerBody(nxFace);

                    if (nxBody == null)
                    {
                        result.Add(nxObject);
                        continue;
                    }

                    // The face id is used as the key into the inner map.
                    uint faceId = GetEntityId(nxFace);
                    // The check runs once per cut view, so a face can add results once for each
                    // view.
                    foreach (CutView cutView in views)
                    {
                        try
                        {
                            // When the body is the uncut body of this view, the face is swapped
                            // for cut faces. The lookup keys on the uncut body id first, then on
                            // the original face id.
                            if (part.CutViews.IsUncutBodyOfView(nxBody, cutView, out Body nxUncutBody))
                            {
                                // If either lookup misses, nothing is added for this view. The
                                // original face is then left out of the result for that view.
                                if (cutBodyIdToFacesMap.TryGetValue(GetEntityId(nxUncutBody), out var faceIdToCutFacesMap) &&
                                    faceIdToCutFacesMap.TryGetValue(faceId, out var nxCutFaces))
                                {
                                    result.AddRange(nxCutFaces);
                                    logger.Log(LogLevel.Debug, "Face mismatch corrected from = " + nxObject.JournalIdentifier + " to " + nxCutFaces[0].JournalIdentifier);
                                }
                            }
                            else
                            {
                                // Outside this view's uncut body, the original object is kept for
                                // this view.
                                result.Add(nxObject);
                            }
                        }
                        catch
                        {
                            // An error on one view keeps the original object for that view and
                            // moves on to the next view.
                            result.Add(nxObject);
                        }
                    }
                }
                return result;
            }
            catch
            {
                // Any error outside the per-view checks discards the partial list, and the caller
                // uses the plain association list instead.
                return null;
            }
        }

        /// <summary>
        /// Records that a coordinate note or material specification sits at a given PMI index under
        /// a component. The list is keyed by component id and holds each entry only once.
        /// </summary>
        private static void AddMissingIdInfo(Part nxPart, uint componentId, int pmiIndex, NXOpen.Annotations.Annotation nxAnnotation)
        {
            if (nxAnnotation is not NXOpen.Annotations.CoordinateNote &&
                nxAnnotation is not NXOpen.Annotations.MaterialSpecification)
            {
                return; // only add missing ids to coordinate and material notes - that can have assoc. pmis (but not have pmi ids)
            }

            var missingIdInfo = new NXPmiWithMissingIdInfo(GetEntityId(nxAnnotation), pmiIndex);
            logger.Log(LogLevel.Debug, "Adding missing PMI Id = " + GetEntityId(nxAnnotation).ToString() + 
                " COMPONENT ID = " + componentId.ToString() + " PMI INDEX = " + pmiIndex.ToString());

            // The per-component list is created on first use and stored in the map.
            if (!componentIdToMissingPmiIdMap.TryGetValue(componentId, out List<NXPmiWithMissingIdInfo> infoList))
            {
                infoList = new List<NXPmiWithMissingIdInfo>();
                componentIdToMissingPmiIdMap.Add(componentId, infoList);
            }

            // An entry the list already Contains is not added a second time.
            if (!infoList.Contains(missingIdInfo))
            {
                infoList.Add(missingIdInfo);
            }            
        }


        /// <summary>
        /// Returns the Parasolid persistent id of an NX object, or 0 when the object has no
        /// Parasolid tag. So 0 means no id was found.
        /// </summary>
        private static uint GetParasolidIdentifier(Tag nxTag)
        {
            Tag pstag = Tag.Null;
            // AskPsTagOfObject sets pstag to Tag.Null when the object has no Parasolid body
            // entity.
            ufSession.Ps.AskPsTagOfObject(nxTag, out pstag);
            if (Tag.Null != pstag)
            {
                Type pkModelType = pkModelAssembly.GetType("Selmevex.Core.Component.Cad.Parasolid.PkUtil");
                MethodInfo getParasolidIdMethod = pkModelType.GetMethod("GetParasolidPersistentId");
                // PkUtil is reached through reflection on pkModelAssembly. The int result is
                // reinterpreted as uint, so in the default unchecked context -1 would become
                // 4294967295.
                return (uint)(int)getParasolidIdMethod.Invoke(null, new object[] { (int)pstag });
            }
            logger.Log(LogLevel.Warning, " -- Unable to SetParasolidIdentifier, as Tag.Null is not a valid psTag for object " + nxTag);
            // The 0 return value is what callers see when there is no Parasolid entity.
            return 0;
        }

        /// <summary>
        /// Writes the entity id onto the object's Parasolid entity through
        /// PkUtil.SetSelmevexIdAttribute. It returns true only when the Parasolid tag exists and
        /// the call raises no exception.
        /// </summary>
        private static bool SetSelmevexIdAttribute(Tag nxTag, uint entityId)
        {
            logger.Log(LogLevel.Debug, "Setting parasolid identifier for " + nxTag + " = entity: " + entityId);
            Tag pstag = Tag.Null;
            ufSession.Ps.AskPsTagOfObject(nxTag, out pstag);
            if (Tag.Null != pstag)
            {
                var pkUtilType = pkModelAssembly.GetType("Selmevex.Core.Component.Cad.Parasolid.PkUtil");
                MethodInfo setParasolidIdAttributeMethod = pkUtilType.GetMethod("SetSelmevexIdAttribute");
                try
                {
                    // The id is passed as an invariant-culture string, so digit formatting does
                    // not depend on the machine's locale.
                    setParasolidIdAttributeMethod.Invoke(null, new object[] { (int)pstag, entityId.ToString(CultureInfo.InvariantCulture) });
                }
                catch (Exception ex)
                {
                    logger.Log(LogLevel.Error, "  -- Failed to SetParasolidIdentifier for nxTag:" + nxTag + 
                        " and entityId: " + entityId + " which generated psTag: " + pstag + " with pkUtilType = " + pkUtilType);
                    // Reflection wraps the callee's exception, so InnerException holds the actual
                    // cause.
                    logger.Log(LogLevel.Error, "  Exception: " + ex.InnerException);
                    return false;
                }
            }
            else
            {
                logger.Log(LogLevel.Warning, " -- Unable to SetParasolidIdentifier, as Tag.Null is not a valid psTag for object " + nxTag + " with entityId: " + entityId);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Names one PMI display instance and records its associations. For each association that
        /// AddPmiAssociation accepts, it adds to the ref counters by entity type, so the caller
        /// sees totals for this annotation. Any exception is logged, and counts made before it are
        /// kept.
        /// </summary>
        private static void AssignAnnotationAssociations(
            Part nxPart,
            uint componentId,
            NXOpen.Annotations.Pmi pmi,
            NXOpen.Annotations.Annotation annotation,
            ref int numAssociatedGeoms,
            ref int numAssociatedFaces,
            ref int numAssociatedEdges,
            ref int numAssociatedComponents)
        {
            // The PMI name is read before HijackName renames the PMI, so the annotation receives
            // the original name.
            string pmiName = pmi.Name;
            uint pmiEntityId = GetEntityId(pmi);
            try
            {
                // A PMI owned by a component is an occurrence, not the root definition, so it gets
                // no names and no associations.
                if (pmi.OwningComponent != null)
                {
                    logger.Log(LogLevel.Warning, "skipping association (" + pmi + " = " + pmiEntityId + ")" +
                    "   -- not root definition of pmi");
                    return;
                }
                uint annotationEntityId = GetEntityId(annotation);
                // Runs before renaming. Only coordinate notes and material specifications are
                // recorded.
                AddMissingIdInfo(nxPart, componentId, pmi.Index, annotation);

                // For URL notes and PMI string, integer and number values, the PMI itself keeps
                // its name; only the annotation is renamed.
                bool noIdForTheseAnnotations = annotation is NXOpen.Annotations.PmiUrlNote ||
                    annotation is NXOpen.Annotations.PmiString || annotation is NXOpen.Annotations.PmiInteger ||
                    annotation is NXOpen.Annotations.PmiNumber;

               if (!string.IsNullOrEmpty(pmiName) && !noIdForTheseAnnotations) // originally named annotations
                {
                    HijackName(pmi, pmiEntityId);
                }
                // The annotation is renamed even when the PMI has no name; pmiName is then passed
                // as it is.
                HijackName(annotation, annotationEntityId, pmiName);

                logger.Log(LogLevel.Debug, "calling pmi.GetAssociatedObject() with pmi (" + pmi + " = " + GetEntityId(pmi) + ")");
                NXOpen.Annotations.AssociatedObject association = pmi.GetAssociatedObject();
                logger.Log(LogLevel.Debug, "    " + "pmi association object:" + association + " type " + association.GetType());
                // Cut-view correction takes priority. SafeGetObjects is used only when the
                // correction returns null.
                var associatedObjects = GetCorrectAssociationForCutViews(association, nxPart, annotation) ?? 
                    SafeGetObjects(association);
                List<NXObject> associatedObjectList = associatedObjects.ToList();
                logger.Log(LogLevel.Debug, "associatedObjects length : " + associatedObjectList.Count);
                foreach (NXObject o in associatedObjectList)
                {
                    uint objectEntityId = GetEntityId(o);
                    logger.Log(LogLevel.Debug, "calling AddPmiAssociation for " + annotationEntityId + " with " + o);
                    // Only associations that AddPmiAssociation accepts count toward the totals.
                    if (!AddPmiAssociation(nxPart, componentId, annotationEntityId, o))
                    {
                        logger.Log(LogLevel.Debug, "    Skipping association between annotation " + annotationEntityId + " and " + o + " = " + objectEntityId); ;
                    }
                    else
                    {
                        NXEntityType entityType = GetNXEntityType(o);

                        logger.Log(LogLevel.Debug, "New-style Association on annotation: (" + pmi + " = " + pmiEntityId  + ") , annotation: (" 
                            + annotation + " = " + annotationEntityId + ") with object (" + o + " = " + objectEntityId+ ") of type " + entityType);
                        // Edges, faces and body or component entities each have their own counter.
                        // Curves and points share the geometry counter, and other types are not
                        // counted.
                        switch (entityType)
                        {
                            case NXEntityType.EDGE:
                                numAssociatedEdges++;
                                break;
                            case NXEntityType.CURVE:
                            case NXEntityType.POINT:
                                numAssociatedGeoms++;
                                break;
                            case NXEntityType.FACE:
                                numAssociatedFaces++;
                                break;
                            case NXEntityType.BODY:
                            case NXEntityType.COMPONENT:
                            case NXEntityType.INDIRECT_COMPONENT:
                                numAssociatedComponents++;
                                break;
                            // A model entity that is a BodyFeature adds each of its faces by that
                            // face's own type. A model entity of any other kind adds nothing.
                            case NXEntityType.MODEL:
                                if (o is NXOpen.Features.BodyFeature bodyFeature)
                                {
                                    List<NXObject> faces = new List<NXObject>();
                                    faces.AddRange(bodyFeature.GetFaces());
                                    foreach (NXObject face in faces)
                                    {
                                        entityType = GetNXEntityType(face);
                                        switch (entityType)
                                        {
                                            case NXEntityType.EDGE:
                                                numAssociatedEdges++;
                                                break;
                                            case NXEntityType.CURVE:
                                            case NXEntityType.POINT:
                                                numAssociatedGeoms++;
                                                break;
                                            case NXEntityType.FACE:
                                                numAssociatedFaces++;
                                                break;
                                            case NXEntityType.BODY:
                                            case NXEntityType.COMPONENT:
                                            case NXEntityType.INDIRECT_COMPONENT:
                                                numAssociatedComponents++;
                                                break;
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The annotation name and the message are joined with no separator.
                logger.Log(LogLevel.Warning, "An exception occurred when getting PMI association: " + annotation.Name + ex.Message);
            }
        }

        /// <summary>
        /// Runs the PMI association pass once for each component in componentIdToGroupBuilderData,
        /// over every PMI display instance of the part. It then adds that component's composite
        /// PMIs to componentIdToCompositeNameAndCompositeMap.
        /// </summary>
        private static void AddPartPmiAssociations(Part nxPart)
        {
            uint nxPartId = GetEntityId(nxPart);

            foreach (KeyValuePair<uint, SupplementalGeometryGroupBuilderData> kvp in componentIdToGroupBuilderData)
            {
                uint componentId = kvp.Key;
                var groupBuilderData = kvp.Value;
                using (logger.BeginScope("AddPartPmiAssociations for part (" + nxPart + " = " + nxPartId + ") and component " + componentId))
                {
                    foreach (NXOpen.Annotations.Pmi pmi in nxPart.PmiManager.Pmis)
                    {
                        string _ = pmi.Name;
                        uint pmiEntityId = GetEntityId(pmi);
                        // Each display instance of a PMI is handled separately and gets its own
                        // counters.
                        foreach (NXOpen.Annotations.Annotation annotation in pmi.GetDisplayInstances())
                        {
                            // The counters start at 0 for each annotation, so the logged totals
                            // cover one display instance only.
                            int nGeomAssociations = 0;
                            int nFaceAssociations = 0;
                            int nEdgeAssociations = 0;
                            int nAssociatedComponents = 0;
                            AssignAnnotationAssociations(
                                nxPart, componentId, pmi, annotation, 
                                ref nGeomAssociations, ref nFaceAssociations, 
                                ref nEdgeAssociations, ref nAssociatedComponents);

                            logger.Log(LogLevel.Debug, 
                                "PMI (" + pmi + " = " + pmiEntityId + ") has " + nGeomAssociations + " associatedGeoms, "
                                + nEdgeAssociations + " associatedEdges, " + nFaceAssociations + " associatedFaces and "
                                +  nAssociatedComponents + " associatedBodies \n");
                        }
                    }

                    // The per-component composite map is created on first use.
                    if (!componentIdToCompositeNameAndCompositeMap.TryGetValue(componentId, out var nameAndCompositeMap))
                    {
                        nameAndCompositeMap = new Dictionary<string, CompositePMI>();
                        componentIdToCompositeNameAndCompositeMap.Add(componentId, nameAndCompositeMap);
                    }

                    foreach (var compositeInfo in groupBuilderData.annotationNameToCompositePMI)
                    {
                        string annotationName = compositeInfo.Key;
                        CompositePMI compositePMI = compositeInfo.Value.MakeCompositePMI();
                        // The first composite stored under an annotation name is kept, and later
                        // ones with the same name are not added.
                        if (!nameAndCompositeMap.TryGetValue(annotationName, out var existing))
                        {
                            logger.Log(LogLevel.Debug, "Adding composite pmi " + annotationName
                                + " to componentIdToCompositeNameAndCompositeMap for componentId: " + componentId);
                            nameAndCompositeMap.Add(annotationName, compositePMI);
                            logger.Log(LogLevel.Debug, "componentIdToCompositeNameAndCompositeMap[" + componentId
                                + "] has " + componentIdToCompositeNameAndCompositeMap[componentId].Count + " entries.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds "Color", "LineFont" and "LineWidth" entries for an object. Color is the three RGB
        /// parts of its colour index joined by spaces, for example "1 0 0". The dictionary must not
        /// already hold these keys, because Add throws on a duplicate key.
        /// </summary>
        private static void FillCFWForDisplayableObject(DisplayableObject displayableObject, ref Dictionary<string, string> colorFontWidth)
        {
            double[] rgb = new double[3];
            try
            {
                ufSession.Disp.AskColor(displayableObject.Color, 0, out _, rgb);
                string color = rgb[0].ToString(CultureInfo.InvariantCulture) + " " + rgb[1].ToString(CultureInfo.InvariantCulture) + " " + rgb[2].ToString(CultureInfo.InvariantCulture);
                // Font and width are read before any Add, so a failure here leaves the dictionary
                // empty for the fallback entries.
                DisplayableObject.ObjectFont lineFont = displayableObject.LineFont;
                DisplayableObject.ObjectWidth lineWidth = displayableObject.LineWidth;
                // The font and width are stored as their enum member names.
                colorFontWidth.Add("Color", color);
                colorFontWidth.Add("LineFont", lineFont.ToString());
                colorFontWidth.Add("LineWidth", lineWidth.ToString());
            }
            catch
            {
                // If reading fails, the fallback is colour "0 0 1" with a Solid font and Normal
                // width.
                rgb[0] = 0;
                rgb[1] = 0;
                rgb[2] = 1;
                string color = rgb[0].ToString() + " " + rgb[1].ToString() + " " + rgb[2].ToString();
                colorFontWidth.Add("Color", color);
                colorFontWidth.Add("LineFont", "Solid");
                colorFontWidth.Add("LineWidth", "Normal");
            }

        }

        /// <summary>
        /// Resolves view names to modeling views and passes them to AddHideShowInfo. Only curves
        /// and points get hide/show info; any other object is ignored.
        /// </summary>
        private static void AddHideShowInfoToGeometry(NXOpen.Assemblies.Component component, uint componentId, List<string> viewNames, Dictionary<string, ModelingView> viewNameToViewMap, NXObject nxObject, uint groupId)
        {
            // n counts the names found in the map. Matches are packed from index 0 and unmatched
            // slots stay null. For example, names A, B and C with only A and C in the map give [A,
            // C, null].
            uint n = 0;
            var viewsToHide = new ModelingView[viewNames.Count];
            var viewNamesToHide = new string[viewNames.Count];
            foreach (string viewName in viewNames)
            {
                if (viewNameToViewMap.TryGetValue(viewName, out var nxModelingView))
                {
                    viewsToHide[n] = nxModelingView;
                    viewNamesToHide[n] = viewName;
                    n++;
                }
            }
            var entityId = GetEntityId(nxObject);
            // Curves and points are recorded with different entity types, CURVE and POINT.
            if (nxObject is NXOpen.Curve)
            {
                AddHideShowInfo(component, nxObject, componentId, groupId, entityId, NXEntityType.CURVE, viewsToHide, viewNamesToHide);
            }
            else if (nxObject is NXOpen.Point)
            {
                AddHideShowInfo(component, nxObject, componentId, entityId, entityId, NXEntityType.POINT, viewsToHide, viewNamesToHide);
            }
        }
    }
}
