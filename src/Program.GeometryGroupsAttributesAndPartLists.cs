/*
 * Turns supplemental geometry, user attributes, part lists and load status from an opened NX
 * session into the maps and reports the import reads later. Supplemental geometry is bucketed
 * under composed group-name keys, and each group's curves and points are then added with
 * AddCurvesAndPointsForGroup. Component traversal fills shared static maps keyed by entity id:
 * components, attributes and part-list tables. TraverseAssemblyPmi visits children before parents
 * and stops at the first part that fails ProcessPart. LoadNXFile restores load options before
 * opening a file and reports any parts that failed to load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Selmevex.Core.Component.Cad.Utilities;
using Selmevex.Core.DataContract;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Utility;
using Microsoft.Extensions.Logging;
using NXOpen;
using NXOpen.Assemblies;
using NXOpen.Drawings;
using NXOpen.UF;
using NXOpen.Utilities;
using Point = NXOpen.Point;
using Tag = NXOpen.Tag;
using UF = NXOpen.UF;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	using Component = NXOpen.Assemblies.Component;

	public static partial class Program
	{
		/// <summary>
		/// Fills gbd.groupNameToSupplementalGeometryMap in three passes (composite PMI, PMI-linked,
		/// view-only), so geometry that shares the same PMI and view keys lands in one list; the
		/// rest only logs. The Sort calls reorder gbd's own lists in place.
		/// </summary>
		private static void CollectGBDDataIntoGeometryGroups(SupplementalGeometryGroupBuilderData gbd, Dictionary<string, ModelingView> viewNameToViewMap)
		{
			logger.Log(LogLevel.Debug, "Assigning supplemental geometry to curveGroups");
			logger.Log(LogLevel.Debug, "=======================================================");

			logger.Log(LogLevel.Debug, "Found " + gbd.curveIdsInComposite.Count + " supplemental Geometries associated with a Composite PMI");

			// Composite key: composite prefix + PMI name + separator + each visible view name and
			// separator, in the stored view order (not sorted). All of the composite's curves are
			// appended with no duplicate check.
			foreach (var compositeEntry in gbd.annotationNameToCompositePMI)
			{
				string pmiName = compositeEntry.Key;
				NXCompositePMI composite = compositeEntry.Value;
				var compositeId = GetNXEntityIdFromCompositeAnnotationName(pmiName);
				var groupName = selmevexCompositePMIGroupPrefix + pmiName + selmevexNameSeparator;
				if (cadIdToVisibleViewNamesMap.TryGetValue((compositeId, NXEntityType.Annotation), out var viewNames))
				{
					groupName = viewNames.Aggregate(groupName, (current, viewName) => current + viewName + selmevexNameSeparator);
				}

				if (!gbd.groupNameToSupplementalGeometryMap.TryGetValue(groupName, out List<NXObject> geometryForThisGroupName))
				{
					geometryForThisGroupName = new List<NXObject>();
					gbd.groupNameToSupplementalGeometryMap.Add(groupName, geometryForThisGroupName);
				}
				geometryForThisGroupName.AddRange(composite.curves);
			}

			logger.Log(LogLevel.Debug, "=======================================================");
			logger.Log(LogLevel.Debug, "Found " + gbd.supplementalGeometryToPmiIdMap.Count + " supplemental Geometries associated with a PMI");

			foreach (var pmiEntry in gbd.pmiToSupplementalGeometryMap)
			{
				foreach (var geometry in pmiEntry.Value)
				{
					// Geometry with no entry in supplementalGeometryToPmiIdMap is skipped here.
					// Geometry listed under several PMIs computes the same key each time, and the
					// Contains check below keeps a single copy.
					if (gbd.supplementalGeometryToPmiIdMap.TryGetValue(geometry, out List<uint> pmiIds))
					{
						// PMIGroup: 12344__*--*__12345__*--*__
						pmiIds.Sort();
						// Sorting first makes the key independent of PMI order: ids {12345, 12344}
						// both give prefix + "12344" + separator + "12345" + separator.
						var groupName = pmiIds
							.Aggregate(selmevexPMIGroupPrefix,
							(current, pmi) => current + pmi.ToString(CultureInfo.InvariantCulture) + selmevexNameSeparator);

						// PMIGroup:...__*--*__View1__*--*__View2__*--*__
						if (gbd.supplementalGeometryInPmiToViewNameMap.TryGetValue(geometry, out List<string> viewNames))
						{
							// View names are sorted for the same reason, so {View2, View1} and
							// {View1, View2} extend the key identically.
							viewNames.Sort();
							groupName = viewNames
								.Aggregate(groupName, (current, viewName) => current + viewName + selmevexNameSeparator);
						}

						if (!gbd.groupNameToSupplementalGeometryMap.TryGetValue(groupName, out List<NXObject> nxGeometryList))
						{
							nxGeometryList = new List<NXObject>();
							gbd.groupNameToSupplementalGeometryMap.Add(groupName, nxGeometryList);
						}

						if (!nxGeometryList.Contains(geometry))
						{
							nxGeometryList.Add(geometry);
						}
					}
				}
			}

			logger.Log(LogLevel.Debug, "=======================================================");

			logger.Log(LogLevel.Debug, "Found " + gbd.supplementalGeometryNotInPmiToViewNameMap.Count + " supplemental Geometries only associated with a view");

			// Geometry tied only to views gets a key of the view-group prefix followed by its
			// sorted view names.
			foreach (var element in gbd.supplementalGeometryNotInPmiToViewNameMap)
			{
				var geometry = element.Key;
				var viewNamesForThisGeometry = element.Value;
				viewNamesForThisGeometry.Sort();
				// ViewGroup: View1__*--*__View2__*--*__
				var groupName = selmevexViewGroupPrefix;
				groupName = viewNamesForThisGeometry.Aggregate(groupName, (current, viewName) => current + viewName + selmevexNameSeparator);

				if (!gbd.groupNameToSupplementalGeometryMap.TryGetValue(groupName, out List<NXObject> nxGeometryList))
				{
					nxGeometryList = new List<NXObject>();
					gbd.groupNameToSupplementalGeometryMap.Add(groupName, nxGeometryList);
				}
				if (!nxGeometryList.Contains(geometry))
				{
					nxGeometryList.Add(geometry);
				}
			}
			logger.Log(LogLevel.Debug, "=======================================================");

			// Expected total of grouped geometry, compared below with the number actually found in
			// all groups. It counts entries in the PMI and view-only maps plus composite curve
			// ids.
			var supplementalGeometryCnt = gbd.supplementalGeometryToPmiIdMap.Count +
										  gbd.supplementalGeometryNotInPmiToViewNameMap.Count +
										  gbd.curveIdsInComposite.Count;

			logger.Log(LogLevel.Debug, "Done grouping " +
				supplementalGeometryCnt + " supplementalGeometryIds into " +
				gbd.groupNameToSupplementalGeometryMap.Count + " disjoint sets");

			logger.Log(LogLevel.Debug, "=======================================================");

			var cnt = 0;
			foreach (var element in gbd.groupNameToSupplementalGeometryMap)
			{
				var groupName = element.Key;
				var listGeometries = element.Value;

				logger.Log(LogLevel.Debug, "----------------------------------------------------");
				logger.Log(LogLevel.Debug, listGeometries.Count + " geometries: contained in group: " + groupName);
				var output = "    ";

				var elementIndex = 0;
				foreach (NXObject nxGeometry in listGeometries)
				{
					output = output + " (" + nxGeometry + " = " + GetEntityId(nxGeometry) + ") ";
					// Breaks the debug line after every fifth geometry, e.g. seven geometries give
					// one line of five and one of two.
					if (++elementIndex % 5 == 0)
					{
						output += "\n    ";
					}

					cnt++;
				}

				logger.Log(LogLevel.Debug, output);
				logger.Log(LogLevel.Debug, "----------------------------------------------------");
			}

			logger.Log(LogLevel.Debug, "Sanity check: " + cnt + " supplemental geometries have been associated with a group");
			logger.Log(LogLevel.Debug, "=======================================================");
			// Only a warning is logged on a mismatch; grouping is kept as built.
			if (supplementalGeometryCnt != cnt)
			{
				logger.Log(LogLevel.Warning, "SANITY CHECK FAILED!!  Number of Supplemental Geometries: " + supplementalGeometryCnt +
					" does not agree with the number of associated geometries: " + cnt);
			}
		}

		/// <summary>
		/// Hands each group name and its geometry list to AddCurvesAndPointsForGroup, in the map's
		/// enumeration order. It reads the map that CollectGBDDataIntoGeometryGroups fills.
		/// </summary>
		private static void AddAllGBDGeomGroups(Part nxPart, Component component,
			Dictionary<string, ModelingView> viewNameToViews, SupplementalGeometryGroupBuilderData gbd)
		{
			foreach (var element in gbd.groupNameToSupplementalGeometryMap)
			{
				string currentGroupName = element.Key;
				var geometries = element.Value;

				AddCurvesAndPointsForGroup(nxPart, component, currentGroupName, viewNameToViews, geometries);
			}
		}

		/// <summary>
		/// Numeric overloads format with the invariant culture, so 2.5 is stored as "2.5" whatever
		/// the machine's locale.
		/// </summary>
		static void AddKeyValuePairToDictionary(string key, int value, Dictionary<string, string> attribDict)
		{
			AddKeyValuePairToDictionary(key, value.ToString(CultureInfo.InvariantCulture), attribDict);
		}
		static void AddKeyValuePairToDictionary(string key, double value, Dictionary<string, string> attribDict)
		{
			AddKeyValuePairToDictionary(key, value.ToString(CultureInfo.InvariantCulture), attribDict);
		}
		/// <summary>
		/// The first value for a key wins; a later duplicate is dropped from the dictionary but
		/// still logged.
		/// </summary>
		static void AddKeyValuePairToDictionary(string key, string value, Dictionary<string, string> attribDict)
		{
			if (!attribDict.ContainsKey(key))
			{
				attribDict.Add(key, value);
			}
			logger.Log(LogLevel.Debug, "\t" + key + "\t" + value);
		}

		/// <summary>
		/// Reads each user attribute with the getter matching its type, keyed by title. Time values
		/// come back in NX text format. An empty dictionary is returned when the object has no
		/// attributes.
		/// </summary>
		static Dictionary<string, string> GetAttributes(NXObject nxObject)
		{
			var attribDict = new Dictionary<string, string>();

			NXObject.AttributeInformation[] attrInfoArray = nxObject.GetUserAttributes(); // only get Primitive Types
			foreach (NXObject.AttributeInformation attrInfo in attrInfoArray)
			{
				// A failing getter only skips that attribute, so the rest are still collected.
				try
				{
					switch (attrInfo.Type)
					{
						case NXObject.AttributeType.Integer:
							AddKeyValuePairToDictionary(attrInfo.Title, nxObject.GetIntegerAttribute(attrInfo.Title), attribDict);
							break;
						case NXObject.AttributeType.Real:
							AddKeyValuePairToDictionary(attrInfo.Title, nxObject.GetRealAttribute(attrInfo.Title), attribDict);
							break;
						case NXObject.AttributeType.String:
							AddKeyValuePairToDictionary(attrInfo.Title, nxObject.GetStringAttribute(attrInfo.Title), attribDict);
							break;
						case NXObject.AttributeType.Time:
							AddKeyValuePairToDictionary(attrInfo.Title, nxObject.GetTimeAttribute(NXObject.DateAndTimeFormat.Text, attrInfo.Title), attribDict);
							break;
						default:
							logger.Log(LogLevel.Debug, "---Unrecognized Type " + attrInfo.Type);
							break;
					}
				}
				catch (Exception ex)
				{
					logger.Log(LogLevel.Debug, "---Could not add attribute " + attrInfo.Title + " of type " + attrInfo.Type + ": " + ex.Message);
				}
			}
			return attribDict;
		}

		/// <summary>
		/// Stores the attributes of a geometric component's instance under the leaf component's
		/// entity id in componentIdToAttributesMap. Non-geometric components go to
		/// RecordChildComponentAttributesIfNonGeometric instead.
		/// </summary>
		private static void CollectInstanceAttributes(Component leafComponent, Component parentComponentOrNullIfTopLevel)
		{
			if (leafComponent == null)
				return;

			var isTopLevel = parentComponentOrNullIfTopLevel == null;

			// With scope None nothing is collected. With Full only the top-level call (null
			// parent) continues. Any other scope continues for every level.
			if (importOptions.ImportAttributesScope == EScope.None ||
				(importOptions.ImportAttributesScope == EScope.Full && !isTopLevel))
				return; // bail if we don't need to collect attributes with our import options

			var leafComponentEntityId = GetEntityId(leafComponent);

			using (logger.BeginScope("CollectInstanceAttributes " + leafComponent.DisplayName + " id " + leafComponentEntityId +
				" of type " + leafComponent.GetType() + " parentComponent:" + (isTopLevel ? "null" : parentComponentOrNullIfTopLevel.ToString())))
			{
				// Returns quietly when the leaf has no parent, the parent's prototype is not a
				// Part, or that part has no component assembly; MapComponentFromParent below needs
				// all three.
				if (leafComponent.Parent == null)
					return; // bail

				if (leafComponent.Parent.Prototype is not Part containerPart)
					return; // bail

				if (containerPart.ComponentAssembly is null)
					return;

				if (isNonGeometricComponent(leafComponent))
				{
					logger.Log(LogLevel.Debug, "Found NonGeometricComponent: " + leafComponent.DisplayName + "id: " + leafComponentEntityId);
					RecordChildComponentAttributesIfNonGeometric(leafComponent, parentComponentOrNullIfTopLevel);
					return; // bail
				}

				logger.Log(LogLevel.Debug, "Found that leafComponent was geometric");

				logger.Log(LogLevel.Debug, "    mappingComponentFromParent");
				Component instanceComponent = null;
				try
				{
					// An NXException here is logged, and instanceComponent stays null, so the
					// method returns right after.
					instanceComponent = containerPart.ComponentAssembly.MapComponentFromParent(leafComponent);
				}
				catch (NXException nxEx)
				{
					logger.Log(LogLevel.Error, "        failed to get instance component for " + leafComponent + " because " + nxEx.Message);
				}

				if (instanceComponent == null)
					return; // bail

				logger.Log(LogLevel.Debug, "From InstanceAttributes " + instanceComponent.DisplayName + " id " + GetEntityId(instanceComponent));

				var nxIdentifier = GetEntityId(instanceComponent);
				// The check uses the instance's id, while the map is filled under the leaf's id
				// below; an instance id already present ends the call with a warning.
				if (componentIdToAttributesMap.ContainsKey(nxIdentifier))
				{
					logger.Log(LogLevel.Warning, "    duplicate key " + nxIdentifier);
					return;
				}

				// A leaf already recorded keeps its first attribute set; later calls only log.
				if (!componentIdToAttributesMap.TryGetValue(leafComponentEntityId, out var attrDict))
				{
					logger.Log(LogLevel.Debug, "    Adding instanceComponent " + instanceComponent + " with Id: " + nxIdentifier);
					attrDict = GetAttributes(instanceComponent);

					componentIdToAttributesMap.Add(leafComponentEntityId, attrDict);
				}
				else
				{
					logger.Log(LogLevel.Debug, "    Leaf component " + leafComponent + " with Id: " + leafComponentEntityId + " has already been added");
				}
			}
		}

		/// <summary>
		/// Walks the assembly depth first from the given component and records every id in
		/// componentIdToComponentMap. Seeing the same object again is allowed. A different object
		/// under an existing id throws, which ends the whole walk. Each visited component also gets
		/// a user attribute holding its id as invariant text.
		/// </summary>
		static void BuildComponentMap(NXOpen.Assemblies.Component component)
		{
			uint componentId = GetEntityId(component);

			if (!componentIdToComponentMap.TryGetValue(componentId, out var currentComponent))
			{
				logger.Log(LogLevel.Debug, "Adding component (" + component + " = " + componentId + ") to componentIdToComponentMap");
				componentIdToComponentMap.Add(componentId, component);
			}
			else if (currentComponent != component)
			{
				logger.Log(LogLevel.Error, "Error -- Collision: componentId " + componentId + "maps to two components: " + component + " and " + currentComponent);
				throw new Exception("Error -- Collision: componentId " + componentId + "maps to two components: " + component + " and " + currentComponent);
			}

			// Add Attribute to current Component to map it to it's NX Id
			component.SetUserAttribute("ANARKID", -1, componentId.ToString(CultureInfo.InvariantCulture), NXOpen.Update.Option.Now);

			// Recursion has no depth limit; it ends when a component has no children.
			var childComponents = component.GetChildren();
			foreach (Component childComponent in childComponents)
			{
				BuildComponentMap(childComponent);
			}
		}

		/// <summary>
		/// Post-order walk: children are traversed before their parent, and Any stops at the first
		/// child that fails, so later siblings and the parent are not processed. Components whose
		/// prototype is not a Part return true without visiting their children. Each part id is
		/// processed once across the whole walk. It is added to partIds only when ProcessPart
		/// succeeds, so a failure returns false all the way up.
		/// </summary>
		private static bool TraverseAssemblyPmi(Component component, bool isTopLevel, HashSet<uint> partIds)
		{
			if (component.Prototype is not Part part)// Ignore non-part components
			{
				return true;
			}

			//process all children first
			if (component.GetChildren().Any(childComponent => !TraverseAssemblyPmi(childComponent, false, partIds)))
			{
				return false;
			}

			var partId = GetEntityId(part);
			if (!partIds.Contains(partId)) // Unique Processing for each Part
			{
				if (ProcessPart(part, component, isTopLevel))
				{
					partIds.Add(partId);
				}
				else
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Resolves the column tag by index, then the cell at that row and column, and returns its
		/// evaluated text with newlines removed so multi-line cells become one line.
		/// </summary>
		static string GetCellText(Tag plistTag, int colIndex, Tag rowTag)
		{
			UFTabnot tabnotObj = ufSession.Tabnot;
			Tag columnTag = Tag.Null;
			tabnotObj.AskNthColumn(plistTag, colIndex, ref columnTag);

			Tag cellTag = Tag.Null;
			tabnotObj.AskCellAtRowCol(rowTag, columnTag, ref cellTag);

			string text;
			tabnotObj.AskEvaluatedCellText(cellTag, out text);
			return text.Replace("\n", String.Empty);
		}

		/// <summary>
		/// Columns are filled by index, so the table must already have colCnt columns. rowTag is
		/// reused and overwritten for each row.
		/// </summary>
		static void AddRowData(Tag plistTag, DataTable table, int rowCnt, int colCnt)
		{
			UFTabnot tabnotObj = ufSession.Tabnot;
			Tag rowTag = Tag.Null;
			for (var i = 0; i < rowCnt; i++)
			{
				tabnotObj.AskNthRow(plistTag, i, ref rowTag);

				DataRow row = table.NewRow();
				for (var j = 0; j < colCnt; j++)
				{
					row[j] = GetCellText(plistTag, j, rowTag);
				}
				table.Rows.Add(row);
			}
		}

		/// <summary>
		/// Builds one string DataTable per part list with at least one column and one row, and adds
		/// it to the component's collection in componentIdToPartListsMap. Scope checks match
		/// CollectInstanceAttributes.
		/// </summary>
		private static void AddAssemblyPartLists(Component component, bool isTopLevel)
		{
			if (importOptions.ImportPmiScope == EScope.None ||
				(importOptions.ImportPmiScope == EScope.Full && !isTopLevel))
				return; // bail if we don't need to collect part lists with our import options

			if (component.Prototype is not Part part)
				return; // bail

			Tag[] plistTags;
			int numTags;
			int colCount = 0;
			int rowCnt = 0;
			int headerCnt = 0;
			try
			{
				// Any exception from here on ends the loop, so part lists after the failing one
				// are not added; it is logged as a warning.
				ufSession.Plist.AskTags(out plistTags, out numTags);
				logger.Log(LogLevel.Debug, "Num of plist tags = " + numTags + " for " + part.FullPath);

				if (numTags == 0)
					return; // bail

				UFTabnot tabnotObj = ufSession.Tabnot;

				foreach (Tag plistTag in plistTags)
				{
					tabnotObj.AskNmColumns(plistTag, ref colCount);
					if (colCount == 0)
						continue;

					logger.Log(LogLevel.Debug, "Column count = " + colCount);
					tabnotObj.AskNmRows(plistTag, ref rowCnt);
					if (rowCnt == 0)
						continue;

					logger.Log(LogLevel.Debug, "Row count = " + rowCnt);
					var table = new DataTable("Table");
					tabnotObj.AskNmHeaderRows(plistTag, ref headerCnt);

					Tag headerTag = Tag.Null;
					// Only the first header row names the columns.
					if (headerCnt > 0)
					{
						tabnotObj.AskNthHeaderRow(plistTag, 0, ref headerTag);
					}

					for (var j = 0; j < colCount; j++)
					{
						// Without a header, columns get an empty name, which DataTable replaces
						// with its default column names.
						table.Columns.Add(headerTag != Tag.Null ? GetCellText(plistTag, j, headerTag) : String.Empty, typeof(string));
					}

					// Header rows are not copied as data; only the rowCnt body rows are read.
					AddRowData(plistTag, table, rowCnt, colCount);

					var componentId = GetEntityId(component);
					if (!componentIdToPartListsMap.TryGetValue(componentId, out var tables))
					{
						tables = new System.Collections.ObjectModel.Collection<DataTable>();
						componentIdToPartListsMap.Add(componentId, tables);
					}
					tables.Add(table);
				}
			}
			catch (Exception ex)
			{
				// Tables added before the exception stay in componentIdToPartListsMap.
				logger.Log(LogLevel.Warning, "Exception when adding part lists = " + ex);
			}
		}

		/// <summary>
		/// Goes through every unloaded part. Parts whose status differs from the single excluded
		/// value are logged and listed as "name - description".
		/// </summary>
		private static void ReportImportErrors(PartLoadStatus loadStatus)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < loadStatus.NumberUnloadedParts; i++)
			{
				// Only statuses other than this one count as failures and are logged and
				// collected; the logged code is the status minus the module base.
				if (loadStatus.GetStatus(i) != 0x9c822)
				{
					// The logged number is the status minus the base constant, not the raw status.
					logger.Log(LogLevel.Error, "FAILURE during import: " + (loadStatus.GetStatus(i) - 0x9c400) + " = " + loadStatus.GetStatusDescription(i));
					sb.AppendLine(string.Format("{0} - {1}", loadStatus.GetPartName(i), loadStatus.GetStatusDescription(i)));
				}
			}

			// Errors reach the client only when a channel exists and at least one part was listed.
			if (clientChannel != null && loadStatus.NumberUnloadedParts > 0 && sb.Length > 0)
			{
				clientChannel.ReportImportErrors("Error loading following components during import: \n" + sb);
			}
		}

		/// <summary>
		/// Load options are restored from load_options.def in jtFolderPath before opening, so they
		/// apply to this open. The part is returned even when some components failed to load; those
		/// failures are only reported.
		/// </summary>
		private static Part LoadNXFile(string nxFilePath, string jtFolderPath)
		{
			logger.Log(LogLevel.Information, "LoadNXFile " + nxFilePath);

			nxSession.Parts.LoadOptions.Restore(System.IO.Path.Combine(jtFolderPath, "load_options.def"));
			var nxPart = nxSession.Parts.OpenDisplay(nxFilePath, out NXOpen.PartLoadStatus loadStatus);

			ReportImportErrors(loadStatus);

			return nxPart;
		}
	}
}
