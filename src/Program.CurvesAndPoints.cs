using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using NXOpen;
using NXOpen.Assemblies;
using NXOpen.UF;
using Selmevex.Core.Framework.Formats;
using Microsoft.Extensions.Logging;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    using Component = NXOpen.Assemblies.Component;

    public static partial class Program
    {
        #region Exporting

        // componentId is the cad id of the component if it is a component
        // or the cad id of the part if it is directly at top level and
        // part is not immediately under  component.

        // The CompositePMI curves and/or points may be spread over several
        // NXGroups.  The group name carries the views in which the
        // geometries of the group are visible.

        // Non-constructed geometry objects belonging to a single component
        // or part are aggregated into groups of curves and groups of points
        // respectively. These groups are further organized according to view
        // visibility as detailed lower within the method.

        private static void AddCurvesAndPointsForGroup
            (
                Part part,
                Component component,
                string groupName,
                Dictionary<string, ModelingView> viewNameToViewMap,
                List<NXObject> supplementalGeometries)
        {
            using (logger.BeginScope("AddCurvesAndPointsForGroup which has " +
                supplementalGeometries.Count.ToString() + " ids to consider and group name: " + groupName))
            {
                // If the name matches none of the three prefixes, this stays empty and the
                // geometry is still exported, only with no view names for the hide/show step.
                List<string> viewNames = new List<string>();
                if (supplementalGeometries.Count == 0)
                {
                    logger.Log(LogLevel.Debug, " . . . group is empty . . .");
                    return;
                }

                if (groupName.Contains(selmevexCompositePMIGroupPrefix))
                {
                    logger.Log(LogLevel.Debug, "this group is a CompositePMI group");

                    // The composite group name holds the prefix, then one id token, then the view
                    // names, each closed by the separator.
                    int startPosition = selmevexCompositePMIGroupPrefix.Length;
                    int endPosition = groupName.IndexOf(selmevexNameSeparator, startPosition);
                    string compositePMIEntityIdString =
                        groupName.Substring(startPosition, endPosition - startPosition);
                    // Only the id token is passed here. The view list below is built from the
                    // separator-delimited text that follows it.
                    GetNXEntityIdFromCompositeAnnotationName(compositePMIEntityIdString);

                    startPosition = endPosition + selmevexNameSeparator.Length;
                    endPosition = groupName.IndexOf(selmevexNameSeparator, startPosition);
                    if (endPosition < startPosition)
                    {
                        endPosition = startPosition;
                    }
                    string viewNameString =
                        groupName.Substring(startPosition, endPosition - startPosition);

                    // A view name is read only when a separator follows it. Once IndexOf finds
                    // none, endPosition is pulled back to startPosition, the substring comes back
                    // empty and the loop stops, so text after the last separator is never taken as
                    // a view.
                    while (viewNameString != "")
                    {
                        viewNames.Add(viewNameString);

                        startPosition = endPosition + selmevexNameSeparator.Length;
                        endPosition = groupName.IndexOf(selmevexNameSeparator, startPosition);
                        if (endPosition < startPosition)
                        {
                            endPosition = startPosition;
                        }
                        viewNameString =
                            groupName.Substring(startPosition, endPosition - startPosition);

                    }
                }
                else if (groupName.Contains(selmevexPMIGroupPrefix))
                {
                    logger.Log(LogLevel.Debug, "this group is a PMI Group");

                    int startPosition = selmevexPMIGroupPrefix.Length;
                    int endPosition = groupName.IndexOf(selmevexNameSeparator, startPosition);
                    string pmiTaggedObjectIdString =
                        groupName.Substring(startPosition, endPosition - startPosition);
                    uint pmiTaggedObjectId;

                    // skip the numeric ids that precede the view names
                    while (uint.TryParse(pmiTaggedObjectIdString, out pmiTaggedObjectId))
                    {
                        startPosition = endPosition + selmevexNameSeparator.Length;
                        endPosition = groupName.IndexOf(selmevexNameSeparator, startPosition);
                        if (endPosition < startPosition)
                        {
                            endPosition = startPosition;
                        }
                        pmiTaggedObjectIdString =
                            groupName.Substring(startPosition, endPosition - startPosition);
                    }

                    // The token that stopped the id scan is already the first view name, so it
                    // seeds the view loop and is not read again.
                    string viewNameString = pmiTaggedObjectIdString;

                    while (viewNameString != "")
                    {
                        viewNames.Add(viewNameString);

                        startPosition = endPosition + selmevexNameSeparator.Length;
                        endPosition = groupName.IndexOf(selmevexNameSeparator, startPosition);
                        if (endPosition < startPosition)
                        {
                            endPosition = startPosition;
                        }
                        viewNameString =
                            groupName.Substring(startPosition, endPosition - startPosition);

                    }

                }
                else if (groupName.Contains(selmevexViewGroupPrefix))
                {
                    logger.Log(LogLevel.Debug, "this group is a View Group");

                    // A view group name has no id tokens, so the view names start right after the
                    // prefix.
                    int startPosition = selmevexViewGroupPrefix.Length;
                    int endPosition = groupName.IndexOf(selmevexNameSeparator, startPosition);
                    string viewNameString =
                        groupName.Substring(startPosition, endPosition - startPosition);

                    while (viewNameString != "")
                    {
                        viewNames.Add(viewNameString);

                        startPosition = endPosition + selmevexNameSeparator.Length;
                        endPosition = groupName.IndexOf(selmevexNameSeparator, startPosition);
                        if (endPosition < startPosition)
                        {
                            endPosition = startPosition;
                        }
                        viewNameString =
                            groupName.Substring(startPosition, endPosition - startPosition);

                    }


                }

                uint componentId;
                // Geometry is keyed by the component occurrence when there is one, and by the
                // part's own id when the part sits at top level.
                componentId = (component != null) ? GetEntityId(component) : GetEntityId(part);

                double scaleFactor = GetScaleFactor(part);

                // NX takes the facet angle in radians at a quarter of the plain degree conversion,
                // so a MeshFacetAngle of 90 becomes 90 * PI / 720, about 0.3927, rather than PI /
                // 2.
                double nxMeshAngle = importOptions.MeshFacetAngle * Math.PI / 720;
                // The chord height is tightened to a quarter of the import option, so 0.4 becomes
                // 0.1, and this smaller value is the starting tolerance for every conic or spline
                // in the group.
                double nxMeshChordHeight = importOptions.MeshChordHeight / 4;

                // make sure the curveGroupId is the lowest id value of all the curves,
                // even if the curves are presented after the groupId and do not have
                // the lowest id that way.

                uint curveGroupId = UInt32.MaxValue;
                // If the group holds only points, curveGroupId stays at UInt32.MaxValue. It is
                // never used in that case, because each point is grouped under its own entity id.
                foreach (var nxObject in supplementalGeometries)
                {
                    Curve curve = (nxObject as Curve);
                    if (curve != null)

                    {
                        curveGroupId = Math.Min(GetEntityId(curve), curveGroupId);
                    }
                }

                // Aggregate the views in which the curveGroup is visible
                // for later debug printing

                string viewNamesString =
                    viewNames.Aggregate<string, string>("", (string current, string viewName) => current + " " + viewName);

                logger.Log(LogLevel.Debug, "Part: " + part + " ComponentId: " + componentId +
                    " curveGroupId: " + curveGroupId + " is visible in views: " + viewNamesString);

                // Curves share curveGroupId as their group, while each point becomes a group of
                // its own under its entity id. Anything that is neither a curve nor a point is
                // only logged.
                foreach (var nxObject in supplementalGeometries)
                {
                    Curve curve = (nxObject as Curve);
                    if (curve != null)
                    {
                        AddCurveToGroup(componentId, curveGroupId, curve,
                            scaleFactor, nxMeshAngle, nxMeshChordHeight);
                        AddHideShowInfoToGeometry(component, componentId, viewNames, viewNameToViewMap,
                            curve, curveGroupId);
                        continue;
                    }
                    Point point = (nxObject as Point);
                    if (point != null)
                    {
                        uint pointId = GetEntityId(point);
                        AddPointToGroup(componentId, pointId, point, scaleFactor);
                        AddHideShowInfoToGeometry(component, componentId, viewNames, viewNameToViewMap,
                            point, pointId);
                        continue;
                    }
                    logger.Log(LogLevel.Debug, "nxObject was neither a point nor a curve " + nxObject);

                }

                return;
            }
        }

        /// <summary>
        /// Every unit other than millimetres is treated as inches, so 10 inches becomes 0.254
        /// metres and 10 millimetres becomes 0.01 metres.
        /// </summary>
        private static double GetScaleFactor(Part part)
        {
            if (part.PartUnits == BasePart.Units.Millimeters)
            {
                return 0.001; // CONVERT_TO_METER
            }
            // the part must be in inches
            return 0.0254;  // CONVERT_TO_METER
        }

        private static void AddPointToGroup(
                uint componentId,
                uint groupId,
                Point point,
                double scaleFactor)
        {
            // references the point's entityId in the model
            uint pointEntityId = GetEntityId(point);
            // get the point's coordinates in the part's coordinate system
            Point3d coords = point.Coordinates;
            bool hasInfiniteValue = false;

            // Below we fill the coordinates with the scaled values.
            double[] ptCoords = new double[3] { coords.X * scaleFactor, coords.Y * scaleFactor, coords.Z * scaleFactor };
            // The check runs on values already scaled to metres. A magnitude above half of
            // float.MaxValue drops the whole point, and one below float.Epsilon, which includes an
            // exact zero, is written as 0.
            for (int i = 0; i < 3; ++i)
            {
                // note the direction of the infinite value, so
                // positive and negative infinite values can
                // be detected correctly.
                int sign = (ptCoords[i] < 0 || ptCoords[i] == -double.MaxValue) ? -1 : 1;

                // if the point with a direction (sign times) is too large
                // for a float, then stop reading the point value and
                // skip this point.
                if (sign * ptCoords[i] > float.MaxValue / 2)
                {
                    hasInfiniteValue = true;
                    break;
                }

                // if the value is too small to represent, zero it out.
                if (sign * ptCoords[i] < float.Epsilon)
                {
                    ptCoords[i] = 0;
                }
            }

            // End early if the point contains an infinite / unreadable value.
            if (hasInfiniteValue)
            {
                logger.Log(LogLevel.Error, "Found Infinity in Point data; skipping . . .");
                return;
            }

            logger.Log(LogLevel.Debug, "creating new NXWireFrameGeometryInfo for point " +
                pointEntityId + " = (" + ptCoords[0] + ", " + ptCoords[1] + ", " + ptCoords[2] + ")");

            Dictionary<string, string> map = new Dictionary<string, string>();
            // Display properties are gathered before the name lookup, and the name lookup only
            // records a custom name here. Neither step changes the stored coordinates.
            FillCFWForDisplayableObject(point, ref map);
            // Extract the point's name from the model

            string sourceName = "";
            // The name goes into cadIdToCustomNamesMap as a side effect. Here it is only used for
            // logging.
            sourceName = DeterminePointSourceName(point, pointEntityId);

            //back to main code, make a new NXWireFrameGeometryInfo info for the geometry
            NXWireFrameGeometryInfo info = new NXWireFrameGeometryInfo(groupId, pointEntityId, ptCoords, NXEntityType.POINT, map);
            logger.Log(LogLevel.Debug, "Adding point (" + point + " = " + sourceName + ") in component " + componentId + " to group " + groupId);

            // the point is pushed on to the list of points contained in the wire frame
            // geometry of the component.
            AddToCompIdToWireFrameGeometryMap(componentId, info);
        }

        /// <summary>
        /// Builds a readable name for a point and records it in cadIdToCustomNamesMap under the
        /// point's entity id. Any exception, including the name-conflict one thrown below, is
        /// caught and logged as a warning, and whatever name was built so far is returned.
        /// </summary>
        private static string DeterminePointSourceName(Point point, uint pointEntityId)
        {

            string sourceName = "";
            try
            {
                // GetUserAttributeSourceObjects Gets the user attribute and the 
                // attribute owner objects that can return the given point.
                // Points can be associated with many different kinds of objects.

                NXOpen.NXObject[] nxobs = point.GetUserAttributeSourceObjects();

                // Only the second source object is examined, and only when there are at least two.
                // With fewer, the only name available is the point's own Name in the else branch
                // further down.
                if (nxobs.Length > 1)
                {
                    NXOpen.NXObject nxob = nxobs[1];

                    if (!nxob.Name.Equals(String.Empty))
                    {
                        sourceName = sourceName + nxob.Name + " ";
                    }

                    // find a Feature Object, they can give
                    // us an editable name for geometries
                    NXOpen.Features.Feature nxfeature =
                        nxob as NXOpen.Features.Feature;
                    if (nxfeature != null)
                    {
                        NXOpen.NXObject[] nxentities =
                            nxfeature.GetEntities();

                        // track down the point feature if it is on this point
                        if (Enumerable.Contains(nxentities, point))
                        {
                            bool nameNotReallyFound = true;
                            NXOpen.Features.PointFeature pointFeature =
                                nxfeature as NXOpen.Features.PointFeature;

                            // A point feature name is used only when that feature produced exactly
                            // this one entity. A feature with several entities would give the same
                            // name to all of them.
                            if ((pointFeature != null) && (nxentities.Length == 1))
                            {
                                sourceName = sourceName + pointFeature.GetFeatureName();
                                nameNotReallyFound = false;
                            }
                            else
                            {
                                // if the point feature has no accurate Feature name,
                                // the point's own name can be used
                                if (!point.Name.Equals(String.Empty))
                                {
                                    sourceName = sourceName + point.Name;
                                    nameNotReallyFound = false;
                                }
                            }

                            if (nameNotReallyFound)
                            {
                                // As a fallback the name is built from the entity id, for example
                                // "Point_42", and it is appended after any source-object name
                                // already collected.
                                sourceName = sourceName + "Point_" + pointEntityId;
                            }
                        }
                    }
                    else
                    {
                        // no feature on the point
                        sourceName = sourceName + "Point_" + pointEntityId;
                    }
                }

                // Hooking custom name section
                if (!sourceName.Equals(String.Empty))
                {
                    logger.Log(LogLevel.Debug, " sourceName: " + sourceName);

                    // Create a customNameInfo, and save it off.
                    NXCustomNameInfo customNameInfo =
                        new NXCustomNameInfo(pointEntityId, sourceName, GetNXEntityType(point));
                    NXCustomNameInfo otherCustomNameInfo = null;

                    // The first name recorded for an id is kept. A later identical name is
                    // ignored, and a different one raises the exception that the catch below turns
                    // into a warning.
                    if (!cadIdToCustomNamesMap.TryGetValue(pointEntityId, out otherCustomNameInfo))
                    {
                        cadIdToCustomNamesMap.Add(GetEntityId(point), customNameInfo);
                    }
                    else if (otherCustomNameInfo.nxCustomName != customNameInfo.nxCustomName)
                    {
                        string message =
                            "For entityId " + pointEntityId + "otherNameInfo: " + otherCustomNameInfo.nxCustomName +
                            " does not agree with customNameInfo : " + customNameInfo.nxCustomName;
                        logger.Log(LogLevel.Warning, message);

                        throw (new Exception(message));
                    }
                    // else it already adequately exists in the cadIdToCustomNameMap
                }
                else
                {
                    // When no source name was built, the point's own non-empty name is stored
                    // instead. An id that is already present makes Add throw, and the catch below
                    // handles that too.
                    if (!point.Name.Equals(String.Empty))
                    {
                        NXCustomNameInfo customNameInfo =
                        new NXCustomNameInfo(GetEntityId(point), point.Name, GetNXEntityType(point));
                        cadIdToCustomNamesMap.Add(GetEntityId(point), customNameInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Log(LogLevel.Warning, "Failure:  GetUserAttributeSourceObjects: " + ex.Message);
            }

            return sourceName;
        }

        /// <summary>
        /// Entries are appended in call order under their component id, and the list is created on
        /// the first entry for that id.
        /// </summary>
        private static void AddToCompIdToWireFrameGeometryMap(uint componentId, NXWireFrameGeometryInfo nxWireFrameGeometryInfo)
        {
            // store the nxWireFrame under its component ID key.

            List<NXWireFrameGeometryInfo> list;
            if (!componentIdToWireFrameGeometryMap.TryGetValue(componentId, out list))
            {
                list = new List<NXWireFrameGeometryInfo>();
                componentIdToWireFrameGeometryMap.Add(componentId, list);
            }
            list.Add(nxWireFrameGeometryInfo);
        }

        private static void AddCurveToGroup(
            uint componentId,
            uint groupId,
            Curve curve,
            double scaleFactor,
            double angle,
            double chordHeight)
        {
            // set when a coordinate is too large to be stored,
            // then the curve is skipped with an error.
            bool hasInfiniteValue = false;

            // references the Curve's entityId in the model
            uint curveEntityId = GetEntityId(curve);

            Dictionary<string, string> map = new Dictionary<string, string>();

            // Add curve properties to the Proto List Curve information
            FillCFWForDisplayableObject(curve, ref map);
            
            // Conics and splines are faceted by NX into a flat x, y, z array. Lines use their two
            // end points, and any other curve type adds nothing.
            if (curve is Conic || curve is Spline)
            {
                // For non linear geometries the uf functions are used
                // to get the curve's points for the given chord height

                double[] curve_data = null;
                int point_count = 0;

                bool doneSettingModlTolerances = false;
                // Every failure doubles both tolerances and asks again, so a chord height of 0.1
                // goes 0.2, 0.4, 0.8 until NX returns points, or until the tolerance has grown to
                // infinity and the curve is given up. The doubled values stay local to this curve.
                while (!doneSettingModlTolerances && !double.IsInfinity(chordHeight))
                {
                    // If NX fails for the requested tolerances, the tolerance
                    // settings are relaxed by a factor of 2 until the curve
                    // points can be returned.
                    try
                    {
                        ufSession.Modl.AskCurvePoints(curve.Tag, chordHeight, angle, 0, out point_count, out curve_data);
                        doneSettingModlTolerances = true;
                    }
                    catch (Exception e)
                    {
                        point_count = 0;
                        logger.Log(LogLevel.Warning, "An exception occurred when retrieving curve data for curve " + curve + " in group: " + groupId +
                            " with tolerance: " + chordHeight + " error: " + e.Message);
                        chordHeight *= 2;
                        angle *= 2;
                        logger.Log(LogLevel.Warning, "locally doubling tolerances to " +
                            "chordHeight:" + chordHeight + " angle: " + angle);
                    }
                }

                // When NX returns no points or the curve was given up, nothing is stored and the
                // warning below is logged with the tolerance that was finally used.
                if (curve_data != null && point_count > 0)
                {
                    // first aggregate the list of doubles into scaled values
                    // by multiplying by the scale factor.
                    double[] scaledLineData = curve_data.Select(p => p * scaleFactor).ToArray();

                    // One coordinate out of range drops the whole curve rather than that single
                    // point, so a partial polyline is never stored.
                    for (int i = 0; i < scaledLineData.Length; ++i)
                    {
                        // note the direction of the infinite value, so
                        // positive and negative infinite values can
                        // be detected correctly.
                        int sign = (scaledLineData[i] < 0 || scaledLineData[i] == -double.MaxValue) ? -1 : 1;

                        // if the point with a direction (sign times) is too large
                        // for a float, then stop reading the point value and
                        // skip this curve.
                        if (sign * scaledLineData[i] > float.MaxValue / 2)
                        {
                            hasInfiniteValue = true;
                            break;
                        }

                        // if the value is too small to represent, zero it out.
                        if (sign * scaledLineData[i] < float.Epsilon)
                        {
                            scaledLineData[i] = 0;
                        }
                    }

                    // End early if the point contains an infinite / unreadable value
                    if (hasInfiniteValue)
                    {
                        logger.Log(LogLevel.Error, "Found infinity in Curve data, skipping . . .");
                        return;
                    }

                    // back to main code, make a new NXWireFrameGeometryInfo info
                    // for the curve

                    NXWireFrameGeometryInfo info = new NXWireFrameGeometryInfo(groupId, GetEntityId(curve), scaledLineData, NXEntityType.CURVE, map);

                    AddToCompIdToWireFrameGeometryMap(componentId, info);
                    return;
                }

                string message = "Curve : No tessellation data for curve " + curve +
                    "in group: " + groupId + " chordHeight: " + chordHeight;

                logger.Log(LogLevel.Warning, message);
            }
            else if (curve is Line)
            {
                Line line = curve as Line;

                // Extract the line's points if applicable
                Point3d startPoint = line.StartPoint;
                Point3d endPoint = line.EndPoint;
                // The six values are the start x, y, z followed by the end x, y, z, scaled to
                // metres in the same layout the faceted curves use.
                double[] lineData = {
                    startPoint.X * scaleFactor,
                    startPoint.Y * scaleFactor,
                    startPoint.Z * scaleFactor,
                    endPoint.X * scaleFactor,
                    endPoint.Y * scaleFactor,
                    endPoint.Z * scaleFactor
                };
                for (int i = 0; i < lineData.Length; ++i)
                {
                    // note the direction of the infinite value, so
                    // positive and negative infinite values can
                    // be detected correctly.
                    int sign = (lineData[i] < 0 || lineData[i] == -double.MaxValue) ? -1 : 1;

                    // if the point with a direction (sign times) is too large
                    // for a float, then stop reading the point value and
                    // skip this line.
                    if (sign * lineData[i] > float.MaxValue / 2)
                    {
                        hasInfiniteValue = true;
                        break;
                    }

                    // if the value is too small to represent, zero it out.
                    if (sign * lineData[i] < float.Epsilon)
                    {
                        lineData[i] = 0;
                    }
                }

                // End early if the point contains an infinite value.
                if (hasInfiniteValue)
                {
                    logger.Log(LogLevel.Error, "Found Infinity in Line data, skipping . . .");
                    return;
                }

                // back to main code, make a new NXWireFrameGeometryInfo info for the geometry
                NXWireFrameGeometryInfo info = new NXWireFrameGeometryInfo(groupId, curveEntityId, lineData, NXEntityType.CURVE, map);

                AddToCompIdToWireFrameGeometryMap(componentId, info);
            }
        }

        /// <summary>
        /// A component with at least one child is an assembly. A null component, meaning top level,
        /// is not.
        /// </summary>
        private static bool IsAssembly(Component component)
        {
            if (component == null)
                return false;
            var children = component.GetChildren();
            return children != null && children.Length > 0;
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Returns a name for the view that is unique across all parts, and it is cached per view
        /// object. A repeated call for the same view gives back the same name without adding a new
        /// entry.
        /// </summary>
        private static string MaybeAddViewToGlobalViews(ModelingView viewToAdd)
        {
            if (viewToAdd == null)
            {
                return null;
            }
            int i = 0;
            string potentialGlobalViewName = viewToAdd.Name;
            // cannot have an empty string for the name
            if ((potentialGlobalViewName == null) || (potentialGlobalViewName == ""))
            {
                potentialGlobalViewName = "UnNamed";
            }
            // fix the capitalization as necessary, even for the default views
            // if they are there
            else if (potentialGlobalViewName.ToLower() == "tfr-iso")
            {
                potentialGlobalViewName = "Isometric";
            }
            else if (potentialGlobalViewName.ToLower() == "tfr-tri")
            {
                potentialGlobalViewName = "Trimetric";
            }
            // keep a copy of the original viewName Prefix for if the globalViewName is renamed in
            // the while loop further down.
            string originalViewNamePrefix = potentialGlobalViewName;
            string finalGlobalViewName = potentialGlobalViewName;
            if (!viewToGlobalViewNameMap.TryGetValue(viewToAdd, out finalGlobalViewName))
            {
                finalGlobalViewName = originalViewNamePrefix;
                // Suffixes are added to the original prefix and are not chained, so a second "Top"
                // becomes "Top1" and a third becomes "Top2", not "Top11".
                while (viewNameToVisibleComponentIds.ContainsKey(finalGlobalViewName))
                {
                    i++;

                    // we want to turn viewName into viewName + i.ToString(), but
                    // we don't want to keep adding to viewName, we want to always strip
                    // the number off of the end of the string, if any
                    // by resetting to the original prefix

                    finalGlobalViewName = originalViewNamePrefix + i.ToString();
                }
                // this set tracks the componentIds that are visible in this view
                viewNameToVisibleComponentIds.Add(finalGlobalViewName, new HashSet<uint>());
                viewToGlobalViewNameMap.Add(viewToAdd, finalGlobalViewName);
            }
            return finalGlobalViewName;
        }

        // Maps the global view name of each modeling view of the part to that view.
        private static Dictionary<string, ModelingView> GetViewNameToViewMapForPart(NXOpen.Part nxPart)
        {
            Dictionary<string, NXOpen.ModelingView> viewNameToViewMap = new Dictionary<string, NXOpen.ModelingView>();
            foreach (ModelingView modelingView in nxPart.ModelingViews)
            {
                string viewName = MaybeAddViewToGlobalViews(modelingView);
                // Add cannot collide here, because each view gets a distinct global name. A null
                // view would, however, add a null key.
                viewNameToViewMap.Add(viewName, modelingView);
            }
            return viewNameToViewMap;
        }

        /// <summary>
        /// Logs an id hash set as { 9, 21, 34 }.
        /// </summary>
        private static void DebugPrintIdHashSet<T>(LogLevel logLevel, string prefix, HashSet<T> idHashSet)
        {
            int i = 0;
            string outputString = prefix + "{ ";

            string space = "";
            // Continuation lines are indented by the prefix length plus two spaces, so wrapped ids
            // line up under the first id after "{ ".
            for (int j = 0; j < prefix.Length; j++)
            {
                space += " ";
            }
            // A null set is logged as the prefix followed by "{  }".
            if (idHashSet != null)
            {
                int lastIndex = idHashSet.Count - 1;
                int index = 0;
                foreach (T id in idHashSet)
                {
                    outputString += id;
                    if (index++ != lastIndex)
                    {
                        outputString += ", ";
                    }
                    // Every 50 ids the line built so far is logged and a new one is started, so
                    // large sets produce several shorter log lines.
                    if (((++i) % 50) == 0)
                    {
                        logger.Log(logLevel, outputString);
                        outputString = space + "  ";
                    }

                }
            }
            outputString += " }";
            logger.Log(logLevel, outputString);
        }

        #endregion // Helpers

        #region Diagnostics

        // Notes for Owning Attributes.  They are owned by the Component of the Part, of the Component,
        // and so forth, the further that you work down through the structure.
        private static bool isNonGeometricComponent(Component component)
        {
            // Any non-empty value of the "UG GEOMETRY" instance attribute marks the component as
            // non-geometric. If the lookup throws, for example because the attribute is absent,
            // the component is treated as geometric.
            try
            {
                return !(component.GetInstanceStringUserAttribute("UG GEOMETRY", -1).Equals(""));
            }
            catch
            {
                return false;
            }
        }

        private static void RecordChildComponentAttributesIfNonGeometric(
            Component instanceComponent, Component parentComponentOrNullIfTopLevel)
        {
            bool ofRootLevel = (parentComponentOrNullIfTopLevel == null);
            using (logger.BeginScope("RecordChildComponentAttributesIfNonGeometric for instanceComponent:" +
                instanceComponent + " parentComponent: " + (ofRootLevel ? "null" : parentComponentOrNullIfTopLevel.ToString()) +
                (ofRootLevel ? "" : (" = " + GetEntityId(parentComponentOrNullIfTopLevel)))))
            {
                if (instanceComponent == null)
                {
                    return;
                }

                uint componentId = GetEntityId(instanceComponent);

                logger.Log(LogLevel.Debug, "Attempting to record componentAttributes for a non-Geometric Component: " +
                    instanceComponent + " = " + componentId);

                // Previously recorded non geometric components will be
                // placed in the componentIdToAttributesMap, and will not
                // require exploration or attempted reentry into the map.
                // but if the ids are not equal, then the parent hierarchies
                // are being represented.
                Dictionary<string, string> map;
                // The first visit to a component builds its full attribute map and sets
                // ParentBreadCrumb0. Later visits from other parents only add further breadcrumbs.
                if (!componentIdToAttributesMap.TryGetValue(componentId, out map))
                {
                    logger.Log(LogLevel.Debug, "adding unrecorded componentOccurrences for component " + componentId);
                    // obtain the attributes proprietary to this instance:
                    // these become the instance's key value pairs for the dictionary
                    map = GetAttributes(instanceComponent);

                    // And add more key value pairs

                    nonGeometricComponentIds.Add(componentId);

                    AddKeyValuePairToDictionary("Name", instanceComponent.Name, map);
                    AddKeyValuePairToDictionary("DisplayName", instanceComponent.DisplayName, map);
                    AddKeyValuePairToDictionary("IsNonGeometric", "true", map);

                    double[] color_rgb = new double[]{
                        0, 0, 0
                    };
                    // 0 is the rgb color model
                    ufSession.Disp.AskColor(instanceComponent.Color, 0, out _, color_rgb);

                    AddKeyValuePairToDictionary("Color", "(" + color_rgb[0] + "," + color_rgb[1] + "," + color_rgb[2] + ")", map);
                    AddKeyValuePairToDictionary("IsFixed", instanceComponent.IsFixed ? "true" : "false", map);

                    NXOpen.Positioning.ComponentConstraint[] instanceConstraints = instanceComponent.GetConstraints();
                    if (instanceConstraints.Length != 0)
                    {
                        foreach (NXOpen.Positioning.ComponentConstraint instanceConstraint in instanceConstraints)
                        {
                            NXOpen.Positioning.Constraint.Type constraintType = instanceConstraint.ConstraintType;
                            // Each constraint is stored under the name of its constraint type, and
                            // its id under the shared key "ConstraintId". How repeated keys are
                            // handled is up to AddKeyValuePairToDictionary.
                            AddKeyValuePairToDictionary(constraintType.ToString(), instanceConstraint.Name, map);
                            AddKeyValuePairToDictionary("ConstraintId", GetEntityId(instanceConstraint).ToString(CultureInfo.InvariantCulture), map);
                        }
                    }

                    // record the parent if it exists and is not null

                    string parentCrumbPath = GetComponentCrumbPath(parentComponentOrNullIfTopLevel)?.ToString();
                    if (!string.IsNullOrEmpty(parentCrumbPath))
                    {
                        logger.Log(LogLevel.Debug, "Adding new key ParentBreadCrumb0 parentAssemblyName: " + parentComponentOrNullIfTopLevel?.DisplayName);
                        AddKeyValuePairToDictionary("ParentBreadCrumb0", parentCrumbPath, map);
                    }

                    logger.Log(LogLevel.Debug, "Added nonGeometricComponentId " + componentId.ToString(CultureInfo.InvariantCulture) + " to componentIdToAttributesMap");
                    componentIdToAttributesMap.Add(componentId, map);
                }
                else
                {
                    logger.Log(LogLevel.Debug, "previously existing nonGeometricComponent, maybe adding occurrenceBreadCrumb");

                    // check if we already have a breadCrumb path for this parent,
                    //and only add it if it isn't there.
                    string parentCrumbPath = GetComponentCrumbPath(parentComponentOrNullIfTopLevel)?.ToString();

                    if (!string.IsNullOrEmpty(parentCrumbPath))
                    {
                        bool alreadyAdded = false;
                        int countIdx = 0;
                        string checkKey = "ParentBreadCrumb" + countIdx;
                        // Breadcrumb keys are numbered from 0 with no gaps. The scan stops at the
                        // first missing number, which then becomes the key for a new path, and a
                        // path already stored is never added twice.
                        while (map.TryGetValue(checkKey, out string crumbPath))
                        {
                            if (parentCrumbPath.Equals(crumbPath))
                            {
                                alreadyAdded = true;
                                break;
                            }
                            countIdx++;
                            checkKey = "ParentBreadCrumb" + countIdx;
                        }
                        if (!alreadyAdded)
                        {
                            logger.Log(LogLevel.Debug, "Adding new key " + checkKey + " parentAssemblyName: " + parentComponentOrNullIfTopLevel?.DisplayName);
                            AddKeyValuePairToDictionary(checkKey, parentCrumbPath, map);
                        }
                    }
                }
            }
        }  // end of RecordChildComponentAttributesIfNonGeometric

        #endregion // Diagnostics
    }
}
