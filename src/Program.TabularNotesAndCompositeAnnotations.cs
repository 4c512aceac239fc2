/*
 * Turns NX tabular notes and PMI annotations into supplemental lines and text, and reads the NX
 * version that last modified an object from the part's history. AddTabularNotes uses that version
 * to choose which of the part's own tables to convert: it converts every section note through
 * ConvertAnnotationToLinesAndText and UnpackGroupOfLinesAndText, then deletes the source notes.
 * PromoteAnnotationToCurrentView finds the Pmi behind an annotation's prototype, converts it,
 * builds a composite and caches it per component. On repeat calls it reuses the cached builder
 * data and only records the extra view. The work shares static maps keyed by component id or by
 * (entity id, entity type).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Properties;
using Selmevex.Core.Framework.Utils;
using Microsoft.Extensions.Logging;
using NXOpen;
using NXOpen.Annotations;
using NXOpen.Assemblies;
using NXOpen.Utilities;
using static Selmevex.Core.Component.Cad.Implementation.Formats.Program;
using Point3d = Selmevex.Core.Framework.Formats.Geometry.Point3D;
using Vector = Selmevex.Core.Framework.Formats.Vector;
using Microsoft.Extensions.Logging.Abstractions;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using NXOpen.Preferences;
using NXOpen.Features;
using NXOpen.UF;
using System.Windows.Forms;
using System.Data.Odbc;
using System.Data.SqlClient;
using Selmevex.Core.Framework.Utils.Logger;
using Selmevex.Blueprint.Utility.NXOpen;
using NXViewSections = System.ValueTuple<string, Selmevex.Core.Framework.Formats.NXViewSection[]>;
using Line = Selmevex.Core.Framework.Formats.Geometry.Line;
using Arc = Selmevex.Core.Framework.Formats.Geometry.Arc;
using Formats = Selmevex.Core.Component.Cad.Implementation.Formats;
using System.Security.Policy;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public static partial class Program
    {
        /// <summary>
        /// Converts only tables that belong to the part itself and were last modified by an NX
        /// version below 12. Each converted table's section notes are deleted from the part after
        /// conversion.
        /// </summary>
        static void AddTabularNotes(Part nxPart, ref Dictionary<int, List<NXObject>> layerIdToNXObjectsMap, SupplementalGeometryGroupBuilderData gbd,
            Dictionary<string, ModelingView> viewNameToViewMap)
        {
            using (logger.BeginScope("Inside AddTabularNotes for part " + nxPart))
            {
                Table[] allTables = nxPart.Annotations.Tables.ToArray();
                uint partEntityId = GetEntityId(nxPart);
                logger.LogDebug("This part (" + nxPart + " = " + partEntityId + ") contains " + allTables.Length + " tabular notes");

                int tableNumber = 0;

                foreach (Table aTable in allTables)
                {
                    // A table with an OwningComponent is skipped before tableNumber is
                    // incremented, so tableNumber counts only the tables that are examined and is
                    // used only in log text.
                    if (aTable.OwningComponent != null)
                    {
                        logger.LogDebug("Owning component was not null --> skipping this table");
                        continue;
                    }

                    // A table whose tag is Tag.Null gets version 0 here, so it falls into the
                    // conversion branch below.
                    double aTableLastModifiedByNXVersion = GetLastModifiedByNXVersion(nxPart, aTable.Tag);
                    logger.LogTrace("ModifiedByVersion: " + aTableLastModifiedByNXVersion);

                    // Temporarily leave this at 12, due to https://projects.sw.siemens.com/browse/TEAMCNTR-155984,
                    // which was supposed to be fixed in 2206 (this is what CN library Dev Tools shows we're on now
                    if (aTableLastModifiedByNXVersion < 12)
                    {
                        logger.LogTrace("asking table " + aTable + " for number of sections");
                        int tableSections = 0;
                        // AskNmSections fills tableSections; when it stays at 0, nothing is
                        // converted or deleted for this table.
                        ufSession.Tabnot.AskNmSections(aTable.Tag, ref tableSections);
                        if (tableSections > 0)
                        {
                            logger.LogDebug("Table" + tableNumber + " has " + tableSections + " sections");

                            // Section names are built from the table's entity id. For a table with
                            // id 42 and three sections they are "Table 42_0", "Table 42_1" and
                            // "Table 42_2"; a single-section table keeps "Table 42" with no
                            // suffix.
                            string nameOfAcceptableSectionsInTable = "Table " + GetEntityId(aTable);
                            List<Tag> tags = new List<Tag>();

                            for (int iSection = 0; iSection < tableSections; iSection++)
                            {
                                string sectionName = nameOfAcceptableSectionsInTable;
                                if (tableSections > 1)
                                {
                                    sectionName += "_" + iSection;
                                }
                                logger.LogTrace("asking " + nameOfAcceptableSectionsInTable + " for section " + iSection + " sectionName : " + sectionName);

                                Tag asciiNoteTag = Tag.Null;
                                // A failure in one section is logged and the loop moves on to the
                                // next section. Notes from sections that converted before the
                                // failure are still deleted below.
                                try
                                {

                                    ufSession.Tabnot.AskNthSection(aTable.Tag, iSection, ref asciiNoteTag);

                                    if (asciiNoteTag != Tag.Null)
                                    {
                                        Annotation asciiNote = NXObjectManager.Get(asciiNoteTag) as Annotation;
                                        if (asciiNote != null)
                                        {
                                            uint asciiNoteEntityId = GetEntityId(asciiNote);
                                            logger.LogDebug("    section" + iSection + ": (" + asciiNote + " = " + asciiNoteEntityId + ")");
                                            Tag importedLinesAndText = ConvertAnnotationToLinesAndText(nxPart, ref layerIdToNXObjectsMap,
                                                asciiNote.Tag, viewNameToViewMap, gbd, null, sectionName, "");
                                            UnpackGroupOfLinesAndText(importedLinesAndText, gbd, sectionName);
                                            // A note tag is queued for deletion only after its
                                            // conversion and unpacking have returned without
                                            // throwing.
                                            tags.Add(asciiNote.Tag);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    logger.LogWarning("Exception encountered while getting section " + sectionName + ": " + e.Message + " . . . continuing");
                                }
                            }
                            // Deletion waits until every section index has been queried, so each
                            // AskNthSection call runs against the table before any of its notes
                            // are removed.
                            foreach (Tag noteTag in tags)
                            {
                                DeleteObjectWithTag(noteTag);
                            }
                        }
                    }

                    tableNumber++;
                }
            }
        }
        private static double GetNXVersionNumberFromProgramString(string programString)
        {
            // The +3 skips the two letters and one more character, which is expected to be a
            // space.
            int versionNumberStart = programString.IndexOf("NX") + 3;          // advance past any space 
            int firstDotIndex = programString.IndexOf(".");
            int maxSubstringLength = (firstDotIndex + 5);

            // The second dot is capped at five characters past the first dot. When there is no
            // second dot, IndexOf gives -1, Math.Min keeps it, and the else branch runs instead.
            int secondDotIndex = Math.Min(programString.IndexOf(".", firstDotIndex + 1), maxSubstringLength);
            string versionSubstring;
            if (secondDotIndex > 0)
            {
                int secondDotVersionNumberLength = secondDotIndex - versionNumberStart;
                versionSubstring = programString.Substring(versionNumberStart, secondDotVersionNumberLength);
            }
            else
            {
                // Without a second dot, the text is read to the end of the string, but never past
                // the cap. For "NX 12.0" this takes the 4 characters "12.0".
                int versionNumberLength = Math.Min(programString.Length - versionNumberStart, (maxSubstringLength - versionNumberStart));
                versionSubstring = programString.Substring(versionNumberStart, versionNumberLength);
            }

            logger.LogInformation("VersionSubstring: '" + versionSubstring + "'");

            // Invariant culture makes "." the decimal separator whatever the machine locale. Text
            // that is not numeric throws a FormatException.
            return double.Parse(versionSubstring, System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Maps the object's modified-version counter onto an entry in the part's history list and
        /// parses that entry's program string into a version number.
        /// </summary>
        private static double GetLastModifiedByNXVersion(Part nxPart, Tag featureTag)
        {
            if (featureTag == Tag.Null)
            {
                return 0;
            }

            int num_histories = 0;
            IntPtr modNode;
            ufSession.Part.CreateHistoryList(out modNode);
            ufSession.Part.AskPartHistory(nxPart.Tag, modNode);
            ufSession.Part.AskNumHistories(modNode, ref num_histories);

            int created_version = 0;
            int modified_version = 0;
            ufSession.Obj.AskCreModVersions(featureTag, out created_version, out modified_version);

            // The index is clamped to the range 1 through num_histories - 1. For example, with 5
            // histories and modified_version 2 the index is max(1, 3) = 3, then min(4, 3) = 3;
            // with modified_version 0 it is max(1, 5) = 5, then min(4, 5) = 4.
            int index = Math.Min(num_histories - 1, Math.Max(1, num_histories - modified_version));

            string date, program, ufVersion;
            int majV, minV;

            ufSession.Part.AskNthHistory(modNode, index, out program, out ufVersion, out date, out majV, out minV);
            // The history list from CreateHistoryList is released before the parsing below, which
            // can throw.
            ufSession.Part.ClearHistoryList(modNode);
            logger.LogInformation("programString: '" + program + "'");
            return GetNXVersionNumberFromProgramString(program);
        }

        /// <summary>
        /// Records viewName as a view in which the annotation is visible, adding it only if it is
        /// not already listed, and returns the composite's notes followed by its curves. Because of
        /// the as cast, an object that is not a DisplayableObject is added as null.
        /// </summary>
        private static List<DisplayableObject> CollectDisplayableObjectsForCompositeAnnotation(uint annotationEntityId, string annotationName,
            string viewName, NXCompositePMI compositePMI)
        {
            List<DisplayableObject> collectionOfDisplayableObjects = new List<DisplayableObject>();

            // The list of visible views is created lazily on first sight of this annotation. Later
            // calls append to the same list held in the map.
            if (!cadIdToVisibleViewNamesMap.TryGetValue((annotationEntityId, NXEntityType.Annotation), out var visibleViews))
            {
                visibleViews = new List<string>();
                cadIdToVisibleViewNamesMap.Add((annotationEntityId, NXEntityType.Annotation), visibleViews);
            }
            if (!visibleViews.Contains(viewName))
            {
                visibleViews.Add(viewName);
            }

            foreach (NXObject aNote in compositePMI.notes)
            {
                collectionOfDisplayableObjects.Add(aNote as DisplayableObject);
            }
            foreach (NXObject aCurve in compositePMI.curves)
            {
                collectionOfDisplayableObjects.Add(aCurve as DisplayableObject);
            }

            return collectionOfDisplayableObjects;
        }

        /// <summary>
        /// Converts one annotation of a component into lines and text for the given view. Returns
        /// null when no Pmi matches or no composite gets defined. The component must already have
        /// an entry in componentIdToGroupBuilderData, or the indexer below throws
        /// KeyNotFoundException.
        /// </summary>
        private static List<DisplayableObject> PromoteAnnotationToCurrentView(NXOpen.Assemblies.Component nxComponent, Annotation annotation, string viewName,
            ref Dictionary<int, List<NXObject>> layerIdToNXObjectsMap, Dictionary<string, ModelingView> viewNameToViewMap)
        {
            uint componentId = GetEntityId(nxComponent);
            if (!componentIdToCompositeNameAndCompositeMap.TryGetValue(componentId, out var allComponentCompositeAnnotations))
            {
                allComponentCompositeAnnotations = new Dictionary<string, CompositePMI>();
                componentIdToCompositeNameAndCompositeMap.Add(componentId, allComponentCompositeAnnotations);
            }
            SupplementalGeometryGroupBuilderData gbd = componentIdToGroupBuilderData[componentId];

            uint annotationEntityId = GetEntityId(annotation);
            string annName = annotation.ToString();
            int firstSpaceIndex = annName.IndexOf(" ");
            // The name keeps the ToString text up to and including its first space, then adds the
            // entity id. For example, "Xyz abc" with id 77 becomes "Xyz 77". Without a space,
            // IndexOf returns -1 and the name is just the id.
            string annotationName = annName.Substring(0, firstSpaceIndex + 1) + annotationEntityId;

            // Lookups and conversion use the prototype's tag, not the tag of the annotation passed
            // in.
            Tag displayableTag = ((Annotation)annotation.Prototype).Tag;
            NXOpen.Part prototypeOwningPart = annotation.Prototype.OwningPart as NXOpen.Part;
            Pmi annotationPmi = null;

            // Get the pmi for the annotation being passed in, to be able to check pmi connected (related?) geometry, faces, components and edges
            foreach (Pmi pmi in prototypeOwningPart.PmiManager.Pmis)
            {
                // A Pmi matches when one of its display instances has the prototype's tag. The
                // outer break below stops at the first Pmi that matches.
                foreach (Annotation annotationBeingChecked in pmi.GetDisplayInstances())
                {
                    if (annotationBeingChecked.Tag == displayableTag)
                    {
                        annotationPmi = pmi;
                        break;
                    }
                }
                if (annotationPmi != null)
                {
                    break;
                }
            }
            if (annotationPmi == null)
            {
                logger.LogWarning("Failed to find pmi to match annotation: " + annotation);
                return null;
            }

            // check dictionary to see if it is already defined (like a GUID)
            if (gbd.annotationNameToCompositePMI.TryGetValue(annotationName, out var compositePMI))
            {
                // An annotation name that was converted before skips conversion; the call only
                // adds this view and returns the objects already held.
                return CollectDisplayableObjectsForCompositeAnnotation(annotationEntityId, annotationName, viewName, compositePMI);
            }

            int associatedGeometryCount = 0;
            int associatedFaceCount = 0;
            int associatedEdgeCount = 0;
            int associatedComponentCount = 0;
            // The four counts are filled by reference and are used here only for the debug log.
            AssignAnnotationAssociations(prototypeOwningPart, componentId, annotationPmi, annotation, ref associatedGeometryCount,
                ref associatedFaceCount, ref associatedEdgeCount, ref associatedComponentCount);

            logger.LogDebug("Annotation " + annotationName + " has "
                + associatedGeometryCount + " associatedGeometries, "
                + associatedFaceCount + " associatedFaces, "
                + associatedEdgeCount + " associatedEdges and "
                + associatedComponentCount + " associatedComponents.");

            // Walk the tags of the results of the annotation conversion to unpack a group of one or more lines or text
            List<DisplayableObject> collectionOfDisplayableObjects = new List<DisplayableObject>();
            // Converted objects are collected into collectionOfDisplayableObjects under
            // annotationName and viewName. The conversion runs in the annotation's own owning
            // part, while the Pmi search used the prototype's owning part.
            Tag importedLinesAndText = ConvertAnnotationToLinesAndText(
                annotation.OwningPart as NXOpen.Part, ref layerIdToNXObjectsMap, displayableTag, viewNameToViewMap, gbd, collectionOfDisplayableObjects,
                annotationName, viewName);
            UnpackGroupOfLinesAndText(importedLinesAndText, gbd, annotationName);

            // The group-builder data is gathered into geometry groups first, and
            // AddAllGBDGeomGroups then adds those groups to the component.
            CollectGBDDataIntoGeometryGroups(gbd, viewNameToViewMap);

            AddAllGBDGeomGroups(prototypeOwningPart, nxComponent, viewNameToViewMap, gbd);

            // Now create compositePMI and store it in the compositePMI dictionary
            // then return the displayable objects for this annotation
            if (gbd.annotationNameToCompositePMI.TryGetValue(annotationName, out compositePMI))
            {
                // The finished composite goes into the per-component map. The list returned below
                // is still read from the builder entry held in gbd.
                CompositePMI completeComposite = compositePMI.MakeCompositePMI();
                logger.LogDebug("    Adding composite pmi " + annotationName + " to componentIdToCompositeNameAndCompositeMap for componentId: " + componentId);
                // Dictionary.Add throws if this component's map already holds annotationName.
                allComponentCompositeAnnotations.Add(annotationName, completeComposite);
                logger.LogDebug("    componentIdToCompositeNameAndCompositeMap[" + componentId + "] has " + componentIdToCompositeNameAndCompositeMap[componentId].Count + " entries.");

                return CollectDisplayableObjectsForCompositeAnnotation(annotationEntityId, annotationName, viewName, compositePMI);
            }
            else
            {
                logger.LogWarning("Failed to define compositeAnnotation for " + annotation);
                return null;
            }
        }
        private static List<DisplayableObject> PromoteSupplementalGeometryToCurrentView(NXOpen.Assemblies.Component nxComponent, NXObject supplementalGeometry, string viewName,
            ref Dictionary<int, List<NXObject>> layerIdToNXObjectsMap, Dictionary<string, ModelingView> viewNameToViewMap)
        {
            return new List<DisplayableObject>();
        }
        /// <summary>
        /// An exploded component is replaced by its underlying component, and entityId is refreshed
        /// to match it, so both ref arguments keep referring to the same object. Any other object
        /// passes through unchanged.
        /// </summary>
        private static void MaybeModifyObjectToBeAssociated(ref NXObject objectToBeAssociated, ref uint entityId)
        {
            if (objectToBeAssociated is ExplodedComponent explodedComponent)
            {
                objectToBeAssociated = explodedComponent.GetComponent();
                entityId = GetEntityId(objectToBeAssociated);
                logger.LogDebug("found ExplodedComponent ==> modifying objectToBeAssociated to (" + objectToBeAssociated + " = " + entityId + ")");
            }
        }
    }
}
