/*
 * Records links between PMI annotations and model objects, names objects for later lookup, and
 * sorts objects by layer and by view visibility. AddPmiAssociation keeps the raw objects per PMI
 * id in annotationIdToAssociatedObjects. For each assembly breadcrumb path it finds through
 * GetParentCrumbPath and GetComponentCrumbPath, it adds an NXAssociatedEntityInfo to
 * allAssociations. HijackName calls RecordOriginalName before renaming, so entityIdToOriginalName
 * keeps the name an object had before its first rename. The layer helpers collect objects on
 * layers 1 to 256, filtering out PMI, faces, edges and drafting geometry, then map each modeling
 * view to its visible, non-empty layers.
 */
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Microsoft.Extensions.Logging;
using NXOpen;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Component.Cad.Implementation.Formats 
{
    public static partial class Program
    {
        /// <summary>
        /// Returns true when the object is accepted, even if no crumb path produces a record.
        /// Returns false for PMI objects, for edges whose id attribute cannot be set, and for body
        /// features without faces or without any accepted face. Throws when componentId names a
        /// component missing from componentIdToComponentMap.
        /// </summary>
        private static bool AddPmiAssociation(
          NXOpen.Part nxPart,
          uint componentId,
          uint pmiId,
          NXObject objectToBeAssociated)
        {
            uint entityId = Program.GetEntityId(objectToBeAssociated);
            uint partEntityId = Program.GetEntityId(nxPart);
            Type type = objectToBeAssociated.GetType();
            using (Program.logger.BeginScope("AddPmiAssociation for part (" + nxPart?.ToString() + " = " + partEntityId.ToString() + ") and component " + componentId.ToString() + " between PMI " + pmiId.ToString() + " and object " + entityId.ToString() + " of entityType: " + type.ToString()))
            {
                NXOpen.Assemblies.Component component = null;
                HashSet<NXObject> associatedObjects;
                // The raw object goes into the per-PMI set before any early return, so rejected
                // objects are still listed. For a body feature, the set holds the feature itself
                // and each of its faces.
                if (!Program.annotationIdToAssociatedObjects.TryGetValue(pmiId, out associatedObjects))
                {
                    associatedObjects = new HashSet<NXObject>();
                    Program.annotationIdToAssociatedObjects.Add(pmiId, associatedObjects);
                }
                associatedObjects.Add(objectToBeAssociated);
                // A componentId of 0 or equal to the part's own id means the part itself. In that
                // case component stays null, and the crumb path later falls back to a single path
                // holding the part id.
                if (componentId != partEntityId && componentId != 0U && !Program.componentIdToComponentMap.TryGetValue(componentId, out component))
                {
                    Program.logger.Log(LogLevel.Error, "key " + componentId.ToString() + " was not in componentIdToComponentMap; ? ? ? . . . ");
                    throw new Exception("key " + componentId.ToString() + " was not in componentIdToComponentMap; ? ? ? . . . ");
                }
                NXEntityType nxEntityType = Program.GetNXEntityType(objectToBeAssociated);
                Program.logger.Log(LogLevel.Debug, "objectToBeAssociated has type " + nxEntityType.ToString());
                bool isTagValid = true;
                string owningOccurrenceId = string.Empty;
                Matrix4x4 componentTransform = new Matrix4x4();
                bool isNotOccurrence = false;
                // Only faces and edges get a component transform. Every other type, and any
                // occurrence whose data query fails, keeps the default-constructed Matrix4x4.
                if (nxEntityType == NXEntityType.Face || nxEntityType == NXEntityType.Edge)
                {
                    if (!objectToBeAssociated.IsOccurrence)
                    {
                        // Non-occurrence faces and edges are still associated; the flag is only
                        // passed through to the record.
                        Program.logger.Log(LogLevel.Debug, objectToBeAssociated?.ToString() + "  is not an occurrence . . .!  objId = " + entityId.ToString());
                        isNotOccurrence = true;
                    }
                    else
                    {
                        NXOpen.Assemblies.Component owningComponent = objectToBeAssociated.OwningComponent;
                        double[] point = new double[3];
                        double[] csys = new double[9];
                        double[,] transform = new double[4, 4];
                        string origname = string.Empty;
                        string refset = string.Empty;
                        try
                        {
                            Program.ufSession.Assem.AskComponentData(owningComponent.Tag, out origname, out refset, out owningOccurrenceId, point, csys, transform);
                            double scaleFactor = Program.GetScaleFactor(nxPart);
                            List<double> transformValues = new List<double>();
                            // The matrix is flattened column by column into 16 values. Rows 0 to 2
                            // of column 3 are multiplied by the part scale factor; for example,
                            // with a factor of 25.4, transform[0,3] = 2 is stored as 50.8.
                            for (int column = 0; column < 4; ++column)
                            {
                                for (int row = 0; row < 4; ++row)
                                {
                                    if (column < 3 || row == 3)
                                        transformValues.Add(transform[row, column]);
                                    else
                                        transformValues.Add(transform[row, column] * scaleFactor);
                                }
                            }
                            componentTransform = new Matrix4x4(transformValues);
                        }
                        catch (Exception ex)
                        {
                            // A failed component query only logs a warning; the association is
                            // still recorded with the default transform.
                            Program.logger.Log(LogLevel.Warning, "Problem getting ComponentData:" + ex.Message);
                        }
                    }
                }
                // PMI-to-PMI links stop here, after the object was already added to the PMI's set.
                if (nxEntityType == NXEntityType.Pmi)
                    return false;
                if (nxEntityType == NXEntityType.BodyFeature)
                {
                    NXOpen.Features.BodyFeature bodyFeature = objectToBeAssociated as NXOpen.Features.BodyFeature;
                    if (bodyFeature != null)
                    {
                        Program.logger.Log(LogLevel.Debug, "Found Body Feature, adding associations to entities created by feature");
                        List<NXObject> createdEntities = new List<NXObject>();
                        createdEntities.AddRange(bodyFeature.GetFaces());
                        Program.logger.Log(LogLevel.Debug, "There were " + createdEntities.Count.ToString() + " created.");
                        bool anyAssociationAdded = false;
                        foreach (NXObject createdEntity in createdEntities)
                        {
                            Program.logger.Log(LogLevel.Debug, "    adding association for entity:" + createdEntity?.ToString());
                            // The recursive call sits on the left of a non-short-circuiting |, so
                            // every face is processed even after one succeeds. The result is true
                            // if any face was accepted.
                            anyAssociationAdded = Program.AddPmiAssociation(nxPart, componentId, pmiId, createdEntity) | anyAssociationAdded;
                        }
                        return anyAssociationAdded;
                    }
                    return false;
                }
                bool mergeBodies = Program.importOptions.MergeBodies;
                switch (nxEntityType)
                {
                    case NXEntityType.Edge:
                        Program.logger.Log(LogLevel.Debug, "    adding association between PMI " + pmiId.ToString() + " and (" + objectToBeAssociated?.ToString() + " = " + entityId.ToString() + ") which is an Edge");
                        // Only this edge case can make isTagValid false, which rejects the whole
                        // association further down.
                        isTagValid = Program.SetSelmevexIdAttribute(objectToBeAssociated.Tag, entityId);
                        break;
                    case NXEntityType.Face:
                        Program.logger.Log(LogLevel.Debug, "    AddPmiAssociation, adding association between PMI " + pmiId.ToString() + " and (" + objectToBeAssociated?.ToString() + " = " + entityId.ToString() + ") which is a Face");
                        // Faces are recorded under their Parasolid identifier instead of the
                        // entity id shown in the earlier log lines.
                        entityId = Program.GetParasolidIdentifier(objectToBeAssociated.Tag);
                        break;
                    case NXEntityType.CoordinateSystem:
                    case NXEntityType.Axis:
                        if (nxEntityType == NXEntityType.CoordinateSystem)
                            Program.logger.Log(LogLevel.Debug, "    adding association between PMI " + pmiId.ToString() + " and (" + objectToBeAssociated?.ToString() + " = " + entityId.ToString() + ") which is a datumPlane");
                        else
                            Program.logger.Log(LogLevel.Debug, "    adding association between PMI " + pmiId.ToString() + " and (" + objectToBeAssociated?.ToString() + " = " + entityId.ToString() + ") which is a datumAxis");
                        // A datum axis or plane that belongs to a datum CSYS feature is recorded
                        // as a CsysReference with the feature's id. Other datums keep their own
                        // type and id.
                        NXOpen.Features.DatumCsys csysFeature = Program.GetCSysFeature(objectToBeAssociated);
                        if (csysFeature != null)
                        {
                            nxEntityType = NXEntityType.CsysReference;
                            entityId = Program.GetEntityId(csysFeature);
                            break;
                        }
                        break;
                    case NXEntityType.Note:
                    case NXEntityType.Dimension:
                        Program.logger.Log(LogLevel.Debug, "    AddPmiAssociation, adding association between PMI " + pmiId.ToString() + " and (" + objectToBeAssociated?.ToString() + " = " + entityId.ToString() + ") which is another Annotation");
                        break;
                    case NXEntityType.Component:
                    case NXEntityType.Body:
                    case NXEntityType.FacetedBody:
                        Program.logger.Log(LogLevel.Debug, "    AddPmiAssociation, adding association between PMI " + pmiId.ToString() + " and (" + objectToBeAssociated?.ToString() + " = " + entityId.ToString() + ") which is a Component/Body/FacetedBody");
                        // Both arguments are passed by reference, so the crumb path and the record
                        // below use whatever object and id this call leaves behind.
                        Program.MaybeModifyObjectToBeAssociated(ref objectToBeAssociated, ref entityId);
                        break;
                    case NXEntityType.Curve:
                        Program.logger.Log(LogLevel.Debug, "    AddPmiAssociation, adding association between PMI " + pmiId.ToString() + " and (" + objectToBeAssociated?.ToString() + " = " + entityId.ToString() + ") which is a Curve");
                        break;
                    case NXEntityType.Point:
                        Program.logger.Log(LogLevel.Debug, "    AddPmiAssociation, adding association between PMI " + pmiId.ToString() + " and (" + objectToBeAssociated?.ToString() + " = " + entityId.ToString() + ") which is a Point");
                        break;
                    default:
                        // Unexpected types are logged but still go on to be recorded.
                        Program.logger.Log(LogLevel.Debug, "    AddPmiAssociation, unexpected EntityType: " + nxEntityType.ToString());
                        break;
                }
                if (!isTagValid)
                {
                    Program.logger.Log(LogLevel.Warning, "        Tag was invalid . . .");
                    return false;
                }
                List<CadDocBreadCrumbPath> crumbPaths = new List<CadDocBreadCrumbPath>();
                // With a component, there can be several paths, one per component that the owning
                // component maps to. Without one, a single path holds only the part id.
                if (component != null)
                    crumbPaths.AddRange(Program.GetParentCrumbPath(objectToBeAssociated, component));
                else
                {
                    CadDocBreadCrumbPath partCrumbPath = new CadDocBreadCrumbPath();
                    partCrumbPath.AddId((int)Program.GetEntityId(nxPart));
                    crumbPaths.Add(partCrumbPath);
                }
                if (nxEntityType == NXEntityType.Body)
                {
                    string crumbPathText = crumbPaths.Aggregate<CadDocBreadCrumbPath, string>("", (current, crumbPath) => current + " (" + crumbPath + ")");
                    Program.logger.Log(LogLevel.Debug, "    crumbPath has length " + crumbPaths.Count.ToString() + " crumbPath: " + crumbPathText);
                }
                foreach (CadDocBreadCrumbPath breadCrumbPath in crumbPaths)
                {
                    // GetParentCrumbPath can yield a null path, for example for a top-level
                    // component whose parent is null; such paths are skipped and produce no
                    // record.
                    if (breadCrumbPath?.Path == null)
                    {
                        Program.logger.Log(LogLevel.Warning, "    crumbPath.parentCrumbIds was null for " + objectToBeAssociated?.ToString() + " = " + Program.GetEntityId(objectToBeAssociated).ToString() + " nxEntityType: " + nxEntityType.ToString());
                    }
                    else
                    {
                        // The first id of a path is the one added first: the innermost component,
                        // or the part id for the fallback path.
                        uint parentComponentId = (uint)breadCrumbPath.Path[0];
                        uint ownerBodyId = 0;
                        // Only when bodies are not merged do edges and faces get ownerBodyId set
                        // to their owning body's id; otherwise it stays 0. For Component and Body,
                        // parentComponentId is taken from entityId instead.
                        if (!mergeBodies)
                        {
                            if (nxEntityType == NXEntityType.Edge || nxEntityType == NXEntityType.Face || nxEntityType == NXEntityType.Component || nxEntityType == NXEntityType.Body || nxEntityType == NXEntityType.Note)
                            {
                                switch (nxEntityType)
                                {
                                    case NXEntityType.Component:
                                    case NXEntityType.Body:
                                        Program.logger.Log(LogLevel.Debug, "    Setting parentComponentId = " + entityId.ToString() + " (entityId)");
                                        parentComponentId = entityId;
                                        break;
                                    case NXEntityType.Note:
                                        Program.logger.Log(LogLevel.Debug, "    Found annotation to be linked");
                                        break;
                                    case NXEntityType.Edge:
                                        Body ownerBody = Program.GetOwnerBody((Edge)objectToBeAssociated);
                                        // An edge with no owning body skips this crumb path
                                        // entirely, so no record is added for it.
                                        if (ownerBody == null)
                                            continue;
                                        parentComponentId = Program.GetEntityId(ownerBody);
                                        ownerBodyId = parentComponentId;
                                        Program.logger.Log(LogLevel.Debug, "    setting parentComponentId = " + parentComponentId.ToString() + " (ownerBodyId)");
                                        break;
                                    // The outer condition leaves only faces to reach this default
                                    // branch, so the cast matches the type checked above.
                                    default:
                                        Body faceOwnerBody = Program.GetOwnerBody((Face)objectToBeAssociated);
                                        if (faceOwnerBody == null)
                                            continue;
                                        parentComponentId = Program.GetEntityId(faceOwnerBody);
                                        ownerBodyId = parentComponentId;
                                        Program.logger.Log(LogLevel.Debug, "    setting parentComponentId = " + parentComponentId.ToString() + " (ownerBodyId)");
                                        break;
                                }
                            }
                        }
                        // One record is added per non-null crumb path, so an object reached
                        // through several component paths yields several records sharing the same
                        // PMI and entity ids.
                        NXAssociatedEntityInfo associatedEntityInfo = new NXAssociatedEntityInfo(pmiId, nxEntityType, entityId, componentTransform, isNotOccurrence, breadCrumbPath, ownerBodyId);
                        Program.allAssociations.Add(associatedEntityInfo);
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Only the first name seen for an entity id is stored. Later calls, including those made
        /// after HijackName renamed the object, only log the name already stored. An unnamed
        /// annotation falls back to pmiName. A null or empty name is still stored, which stops
        /// later calls from replacing it.
        /// </summary>
        public static void RecordOriginalName(NXObject nxObject, uint entityId, string pmiName = null)
        {
            using (Program.logger.BeginScope("RecordOriginalName " + entityId.ToString() + " of type: " + Program.GetNXEntityType(nxObject).ToString()))
            {
                string originalName;
                if (!Program.entityIdToOriginalName.TryGetValue(entityId, out originalName))
                {
                    originalName = nxObject.Name;
                    if (string.IsNullOrEmpty(originalName) && nxObject is NXOpen.Annotations.Annotation)
                        originalName = pmiName;
                    if (string.IsNullOrEmpty(originalName))
                        Program.logger.Log(LogLevel.Debug, "originalName is null for entity: " + entityId.ToString() + " = " + nxObject?.ToString() + " Type: " + nxObject.GetType()?.ToString());
                    else
                        Program.logger.Log(LogLevel.Debug, "Recording original name:  " + entityId.ToString() + ": " + originalName);
                    Program.entityIdToOriginalName.Add(entityId, originalName);
                }
                else
                    Program.logger.Log(LogLevel.Debug, "found originalName: " + originalName);
            }
        }

        public static void HijackName(NXObject nxObject, uint entityId, string pmiName = null)
        {
            // pmiName is forwarded only for unnamed annotations with a non-empty pmiName. In every
            // other case RecordOriginalName would ignore it anyway.
            if (nxObject is NXOpen.Annotations.Annotation && string.IsNullOrEmpty(nxObject.Name) && !string.IsNullOrEmpty(pmiName))
                Program.RecordOriginalName(nxObject, entityId, pmiName);
            else
                Program.RecordOriginalName(nxObject, entityId);
            // The name is recorded before it is overwritten. For example, entity 42 becomes
            // "ANARKID-42", while its earlier name stays in entityIdToOriginalName.
            nxObject.SetName("ANARKID-" + entityId.ToString());
        }

        private static IEnumerable<NXObject> SafeGetObjectsNX11(
          NXOpen.Annotations.AssociatedObject associatedObject)
        {
            NXObject[] objects = null;
            try
            {
                // Any exception from the query is logged, and null is returned instead of
                // rethrowing, so callers must handle a null sequence.
                objects = associatedObject.GetObjects();
            }
            catch (Exception ex)
            {
                Program.logger.Log(LogLevel.Error, "SafeGetObjects " + ex.Message + "\n" + ex.StackTrace);
            }
            return objects;
        }

        /// <summary>
        /// Only adds a debug log line and delegates to SafeGetObjectsNX11, so it also returns null
        /// on failure.
        /// </summary>
        private static IEnumerable<NXObject> SafeGetObjects(
          NXOpen.Annotations.AssociatedObject associatedObject)
        {
            Program.logger.Log(LogLevel.Debug, "calling SafeGetObjectsNX11 " + associatedObject);
            return Program.SafeGetObjectsNX11(associatedObject);
        }

        /// <summary>
        /// Builds the path from the given component up to the root. A component C under B under
        /// root A gives the ids C, B, A. Entity ids are cast to int. Returns null for a null
        /// component.
        /// </summary>
        private static CadDocBreadCrumbPath GetComponentCrumbPath(
          NXOpen.Assemblies.Component nxComponent)
        {
            if (nxComponent == null)
                return null;
            CadDocBreadCrumbPath crumbPath = new CadDocBreadCrumbPath();
            crumbPath.AddId((int)Program.GetEntityId(nxComponent));
            while (nxComponent.Parent != null)
            {
                nxComponent = nxComponent.Parent;
                crumbPath.AddId((int)Program.GetEntityId(nxComponent));
            }
            return crumbPath;
        }

        /// <summary>
        /// A component gets its parent's path, which is null for a top-level component. An object
        /// with no owning component uses the given component, or gives an empty list when that is
        /// null, so no records are made. An exploded component resolves to its underlying
        /// component. Otherwise there is one path for each component that rootCompAssy maps the
        /// owning component to.
        /// </summary>
        private static IEnumerable<CadDocBreadCrumbPath> GetParentCrumbPath(
          NXObject nxObject,
          NXOpen.Assemblies.Component nxComponent)
        {
            List<CadDocBreadCrumbPath> breadCrumbPathList = new List<CadDocBreadCrumbPath>();
            NXOpen.Assemblies.Component componentObject = nxObject as NXOpen.Assemblies.Component;
            if (componentObject != null)
            {
                breadCrumbPathList.Add(Program.GetComponentCrumbPath(componentObject.Parent));
                return breadCrumbPathList;
            }
            NXOpen.Assemblies.Component owningComponent = nxObject.OwningComponent;
            if (owningComponent == null)
            {
                if (nxComponent != null)
                {
                    breadCrumbPathList.Add(Program.GetComponentCrumbPath(nxComponent));
                }
            }
            else
            {
                NXOpen.Assemblies.ExplodedComponent explodedComponent = (object)owningComponent as NXOpen.Assemblies.ExplodedComponent;
                if (explodedComponent != null)
                {
                    NXOpen.Assemblies.Component componentRef = explodedComponent.GetComponent();
                    if (componentRef != null)
                    {
                        breadCrumbPathList.Add(Program.GetComponentCrumbPath(componentRef));
                        return breadCrumbPathList;
                    }
                }
                breadCrumbPathList.AddRange(Program.rootCompAssy.MapComponentsFromSubassembly(owningComponent).Select<NXOpen.Assemblies.Component, CadDocBreadCrumbPath>(parentComponent => Program.GetComponentCrumbPath(parentComponent)));
            }
            return breadCrumbPathList;
        }

        /// <summary>
        /// Only curves and points can count as drafting. They do when their view-dependent status
        /// is 1 and the view name is empty or contains "@". Any other status, including other
        /// positive values, only gets logged.
        /// </summary>
        private static bool IsDraftingEntity(NXObject nxObject)
        {
            if (nxObject is Curve || nxObject is Point)
            {
                int viewDependentStatus;
                string viewName;
                Program.ufSession.View.AskViewDependentStatus(nxObject.Tag, out viewDependentStatus, out viewName);
                if (viewDependentStatus > 0)
                    Program.logger.Log(LogLevel.Debug, "Curve/Point View dep status " + Program.GetEntityId(nxObject).ToString() + " " + viewDependentStatus.ToString() + " " + viewName);
                if (viewDependentStatus == 1)
                {
                    if (string.IsNullOrEmpty(viewName))
                        return true;
                    if (viewName.Contains("@"))
                        return true;
                }
            }
            return false;
        }

        private static void GetNxObjectsOnLayer(
          NXOpen.Part nxPart,
          int layerId,
          ref List<NXObject> nxObjectsOnLayer)
        {
            NXOpen.Layer.LayerManager layers = nxPart.Layers;
            // The caller's list is cleared first, so it holds only this layer's objects
            // afterwards.
            nxObjectsOnLayer.Clear();
            foreach (NXObject objectOnLayer in layers.GetAllObjectsOnLayer(layerId))
            {
                NXEntityType nxEntityType = Program.GetNXEntityType(objectOnLayer);
                // PMI, faces, edges and drafting curves or points are left out, so only the
                // remaining objects count toward a layer being non-empty.
                if (nxEntityType != NXEntityType.Pmi && nxEntityType != NXEntityType.Face && nxEntityType != NXEntityType.Edge && !Program.IsDraftingEntity(objectOnLayer))
                    nxObjectsOnLayer.Add(objectOnLayer);
            }
        }

        private static Dictionary<int, List<NXObject>> GetNXObjectsInAllLayers(NXOpen.Part nxPart)
        {
            Dictionary<int, List<NXObject>> layerIdToNXObjectsMap = new Dictionary<int, List<NXObject>>();
            // Layers 1 through 256 are scanned, and only layers with at least one kept object
            // become keys.
            for (int layerId = 1; layerId <= 256; ++layerId)
            {
                List<NXObject> nxObjectsOnLayer = new List<NXObject>();
                Program.GetNxObjectsOnLayer(nxPart, layerId, ref nxObjectsOnLayer);
                if (nxObjectsOnLayer.Count > 0)
                    layerIdToNXObjectsMap.Add(layerId, nxObjectsOnLayer);
            }
            return layerIdToNXObjectsMap;
        }

        /// <summary>
        /// Returns, for each view name, the layers that are visible in that view and hold objects
        /// in layerIdToNXObjectsMap. Views with no such layer get no key at all.
        /// </summary>
        private static Dictionary<string, HashSet<int>> GetVisibleLayersInView(
          NXOpen.Part nxPart,
          Dictionary<string, NXOpen.ModelingView> viewNameToViewMap,
          Dictionary<int, List<NXObject>> layerIdToNXObjectsMap)
        {
            NXOpen.Layer.LayerManager layers = nxPart.Layers;
            Dictionary<string, HashSet<int>> viewToVisibleLayersMap = new Dictionary<string, HashSet<int>>();
            NXOpen.Layer.StateInfo[] visibilities = null;
            foreach (KeyValuePair<string, NXOpen.ModelingView> viewNameAndView in viewNameToViewMap)
            {
                string viewName = viewNameAndView.Key;
                NXOpen.ModelingView modelingView = viewNameAndView.Value;
                // The same visibilities array is passed by ref for each view and refilled by the
                // call.
                layers.GetVisibilitiesInView(modelingView, ref visibilities);
                foreach (NXOpen.Layer.StateInfo stateInfo in visibilities)
                {
                    if (stateInfo.State == NXOpen.Layer.State.Visible)
                    {
                        int layer = stateInfo.Layer;
                        List<NXObject> nxObjectsOnLayer;
                        if (layerIdToNXObjectsMap.TryGetValue(layer, out nxObjectsOnLayer) && nxObjectsOnLayer.Count > 0)
                        {
                            HashSet<int> visibleLayers;
                            if (!viewToVisibleLayersMap.TryGetValue(viewName, out visibleLayers))
                            {
                                visibleLayers = new HashSet<int>();
                                viewToVisibleLayersMap.Add(viewName, visibleLayers);
                            }
                            visibleLayers.Add(layer);
                        }
                    }
                }
            }
            // A second pass changes the part itself: any layer visible in some view but hidden at
            // part level is made visible. This pass does not check whether the layer holds
            // objects.
            NXOpen.Layer.StateInfo[] viewVisibilities = null;
            foreach (KeyValuePair<string, NXOpen.ModelingView> viewNameAndView in viewNameToViewMap)
            {
                NXOpen.ModelingView modelingView = viewNameAndView.Value;
                layers.GetVisibilitiesInView(modelingView, ref viewVisibilities);
                foreach (NXOpen.Layer.StateInfo stateInfo in viewVisibilities)
                {
                    int layer = stateInfo.Layer;
                    if (stateInfo.State == NXOpen.Layer.State.Visible && layers.GetState(layer) == NXOpen.Layer.State.Hidden)
                        layers.SetState(layer, NXOpen.Layer.State.Visible);
                }
            }
            Program.logger.Log(LogLevel.Debug, "leaving GetVisibleLayersInView, viewToVisibleLayersMap has " + viewToVisibleLayersMap.Count.ToString() + " Keys");
            return viewToVisibleLayersMap;
        }

        /// <summary>
        /// Returns the datum CSYS feature that owns a datum axis or datum plane. Returns null for
        /// other objects, and for datums whose feature is not a datum CSYS.
        /// </summary>
        private static NXOpen.Features.DatumCsys GetCSysFeature(NXObject nxObject)
        {
            DatumAxis datumAxis = nxObject as DatumAxis;
            if (datumAxis != null)
            {
                NXOpen.Features.DatumCsys feature = datumAxis.Feature as NXOpen.Features.DatumCsys;
                if (feature != null)
                    return feature;
            }
            DatumPlane datumPlane = nxObject as DatumPlane;
            if (datumPlane != null)
            {
                NXOpen.Features.DatumCsys feature = datumPlane.Feature as NXOpen.Features.DatumCsys;
                if (feature != null)
                    return feature;
            }
            return null;
        }
    }
}
