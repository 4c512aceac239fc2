using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Xml.Serialization;
using System.Windows.Forms;
using NXOpen;
using NXOpen.Assemblies;
using NXOpen.UF;
using NXOpen.Visualization;
using NXOpen.Utilities;

using Selmevex.Core.Common;

using NXFormatsWork;
using Selmevex.Core.Framework.Formats;

using CubeConversion = NXFormatsWork.CubeConversion;
using Task = System.Threading.Tasks.Task;
using NXOpen.Features;

using Bitmap = System.Drawing.Bitmap;
using Rectangle = System.Drawing.Rectangle;
using Graphics = System.Drawing.Graphics;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Reflection.Emit;
using NXOpen.Annotations;
using System.IO;
using Microsoft.Extensions.Logging;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public static partial class Program
    {
        public static ILogger logger;

        static INXAdvancedFormatService clientChannel;
        static ChannelFactory<INXAdvancedFormatService> pipeFactory;

        static ComponentAssembly rootCompAssy = null;
        internal static UFSession ufSession;
        
        const string selmevexNameSeparator = "__*--*__";
        const string selmevexCompositePMIGroupPrefix = "CompositePMIGroup: ";
        const string selmevexPMIGroupPrefix = "PMIGroup: ";
        const string selmevexViewGroupPrefix = "ViewGroup: ";

        static NXAdvancedImportOptions importOptions;

        static Session nxSession;

        static Thread sessionRenewer;
        static Thread processWatcher;

        static Assembly pkModelAssembly;

        static bool allowDebugPrint = false;
        static string processDebugFileName = "D://temp//tempprocess.txt";

        private static NXObject GetOccurrencePrototype(NXObject nxEntity)
        {
            if (!nxEntity.IsOccurrence)
            {
                return nxEntity;
            }
            // Nested assemblies can stack occurrences, so recursion continues until a
            // non-occurrence object is reached.
            return GetOccurrencePrototype(nxEntity.Prototype as NXObject);
        }

        // used to cache Tag to NXId tranlation to complete within the 'same part'. 
        // can be improved to work across sessions but we are limited by the NX api in this regard
        internal static uint GetEntityId(NXObject nxEntity)
        {
            uint id;
            if (!ObjectToEntityIdMap.TryGetValue(nxEntity, out id))
            {
                // Components are kept as themselves, so every component instance gets its own id.
                // Any other occurrence shares the id of its prototype.
                NXObject nxObjPrototype = nxEntity.IsOccurrence && !(nxEntity is NXOpen.Assemblies.Component) ? GetOccurrencePrototype(nxEntity) : nxEntity;

                // do this when we don't have the prototype data
                if (!ObjectToEntityIdMap.TryGetValue(nxObjPrototype, out id))
                {
                    string objAsUID;
                    ufSession.Tag.AskHandleFromTag(nxObjPrototype.Tag, out objAsUID);
                    // Only the id part of the decomposed handle is kept. It is the same for the
                    // occurrence and its prototype.
                    ufSession.Tag.DecomposeHandle(objAsUID, out _, out id, out _);
                    // Add throws on a duplicate key. The prototype is only added here after its
                    // own TryGetValue has missed.
                    ObjectToEntityIdMap.Add(nxObjPrototype, id);
                }

                // cache for another day the prototype data if it wasn't cached before 
                if (nxObjPrototype != nxEntity)
                {
                    // The outer TryGetValue has already missed for nxEntity, so this Add cannot
                    // duplicate. When nxEntity is not an occurrence it is its own prototype and is
                    // stored only once.
                    ObjectToEntityIdMap.Add(nxEntity, id);
                }
            }
            return id;
        }

        internal static NXEntityType GetNXEntityType(NXObject nxObject)
        {
            NXEntityType eType = NXEntityType.kOther;
            // note these have to be ordered "child class first"
            if (nxObject is Face)
            {
                eType = NXEntityType.kFace;
            }
            else if (nxObject is Edge)
            {
                eType = NXEntityType.kEdge;
            }
            else if (nxObject is NXOpen.Assemblies.Component)
            {
                eType = NXEntityType.kComponent;
            }
            else if (nxObject is Body)
            {
                eType = NXEntityType.kBody;
            }
            else if (nxObject is Point)
            {
                eType = NXEntityType.kPoint;
            }
            else if (nxObject is Curve)
            {
                eType = NXEntityType.kCurve;
            }
            else if (nxObject is DatumAxis)
            {
                eType = NXEntityType.kAxis;
            }
            else if (nxObject is DatumPlane)
            {
                eType = NXEntityType.kPlane;
            }
            else if (nxObject is DatumCsys)
            {
                eType = NXEntityType.kCsys;
            }
            else if (nxObject is NXOpen.Annotations.Annotation)
            {
                eType = NXEntityType.kAnnotation;
            }
            else if (nxObject is BodyFeature)
            {
                eType = NXEntityType.kBodyFeature;
            }
            else if (nxObject.ToString().Contains("FacetedBody") )
            {
                eType = NXEntityType.kDesignFeatureBody;
            }
            else if (nxObject is DisplayableObject)
            {
                // placing this last as its the more 'expensive call'
                Tag pmiTag;
                try
                {
                    ufSession.Gdt.AskTolFeatOfInstance(nxObject.Tag, out pmiTag);
                    // A non-null tolerance feature means this displayable object is an instance of
                    // PMI. Any failure in the query leaves the type as kOther.
                    if (pmiTag != Tag.Null)
                    {
                        eType = NXEntityType.kPMI;
                    }
                }
                catch
                {
                }
            }
            return eType;
        }

        // as the name suggests
        // return null if the face has no owner (when the body is suppressed)
        private static Body GetOwnerBody(Face nxFace)
        {
            try
            {
                return nxFace.GetBody();
            }
            catch (Exception e)
            {
                logger.Log(LogLevel.Warning, "An exception occurred when getting owner body for the face" + e.Message);
                return null;
            }
        }

        // as the name suggests
        // return null if the edge has no owner (when the body is suppressed)
        private static Body GetOwnerBody(Edge nxEdge)
        {
            try
            {
                return nxEdge.GetBody();
            }
            catch (Exception e)
            {
                logger.Log(LogLevel.Warning, "An exception occurred when getting owner body for the edge" + e.Message);
                return null;
            }
        }

        private static Tag[] askAllVisibleObjects()
        {
            Tag viewTag;
            ufSession.View.AskWorkView(out viewTag);

            Tag[] objList;
            ufSession.Modl.CreateList(out objList);
            Tag foundObject = Tag.Null;
            ufSession.View.CycleObjects(viewTag, UFView.CycleObjectsEnum.VisibleObjects, ref foundObject);
            // CycleObjects returns Tag.Null once the visible objects are exhausted. A view with
            // nothing visible gives an empty list.
            while (foundObject != Tag.Null)
            {
                ufSession.Modl.PutListItem(ref objList, foundObject);
                ufSession.View.CycleObjects(viewTag, UFView.CycleObjectsEnum.VisibleObjects, ref foundObject);
            }
            return objList;
        }

        private static string buildUniqueTempName(string fileExtension)
        {
            string tempDir;
            ufSession.UF.TranslateVariable("UGII_TMP_DIR", out tempDir);

            string uniqueFile;
            ufSession.Cfi.GetUniqueFilename(out uniqueFile);

            // The extension is appended as given, so it must include its leading dot.
            return Path.Combine(tempDir, uniqueFile) + fileExtension;
        }

        /// <summary>
        /// Retrieves the origin and 3 x 3 rotational matrix that describes the WCS
        /// w.r.t. Absolute CS
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="axes"></param>
        private static void askWCSInfo(double[] origin, double[] axes)
        {
            Tag csysTag;
            ufSession.Csys.AskWcs(out csysTag);
            // Ref: API page[1]  [https://goo.gl/7WhoyZ] 
            // Sec: UF_CSYS_ask_csys_info
            // the second parameter is used for backward compatibility and
            // should not be used for programming NX.
            Tag matrixTag;
            ufSession.Csys.AskCsysInfo(csysTag, out matrixTag, origin);
            ufSession.Csys.AskMatrixValues(matrixTag, axes);
        }


        private static void AskViewCenter(Tag workViewTag, double[] center)
        {
            NXOpen.View view = (NXOpen.View)ufSession.GetObjectManager().GetTaggedObject(workViewTag);
            // The view's absolute origin is used as its centre in absolute coordinates.
            center[0] = view.AbsoluteOrigin.X;
            center[1] = view.AbsoluteOrigin.Y;
            center[2] = view.AbsoluteOrigin.Z;
        }

        /// <summary>
        /// Retrieves the [0, 0] XY co-ordinates of the current work view and sets the origin
        /// using that data such that the same screen [0,0] position has XYZ value of [0,0,0]
        /// </summary>
        private static void SetWCSToCurrentViewLLC()
        {
            Tag viewTag, wcsTag, pMatTag;
            double[] viewXYClip = new double[4];
            double[] wcsOrigin = new double[3];
            double[] viewCSysOriginAndNormal = new double[3];
            double[] pMatrix = new double[9];

            ufSession.Csys.AskWcs(out wcsTag);

            // The WCS origin and axes must be read before the origin is moved, because the new
            // origin is built from them.
            ufSession.Csys.AskCsysInfo(wcsTag, out pMatTag, wcsOrigin);
            ufSession.Csys.AskMatrixValues(pMatTag, pMatrix);

            ufSession.View.AskWorkView(out viewTag);

            AskViewCenter(viewTag, viewCSysOriginAndNormal);
            // Only indices 0 and 2 of the clip are used below, as the lower X and lower Y of the
            // visible area in view coordinates.
            ufSession.View.AskCurrentXyClip(viewTag, viewXYClip);

            double[] tmp = { viewCSysOriginAndNormal[0] - wcsOrigin[0],
                             viewCSysOriginAndNormal[1] - wcsOrigin[1],
                             viewCSysOriginAndNormal[2] - wcsOrigin[2] };

            // Compute the distance between viewCSys origin and wcsOrigin along wcs normal vector
            double distAlongWCSNormal = tmp[0] * pMatrix[6] + tmp[1] * pMatrix[7] + tmp[2] * pMatrix[8];

            // Shift the view centre by the clip minimum X along the WCS X axis and by the clip
            // minimum Y along the WCS Y axis. Then subtract the normal offset so the point lies in
            // the WCS plane. Example: centre (10,0,5), WCS origin (0,0,0), identity axes, clip
            // xmin -4 and ymin -3 give distAlongWCSNormal 5 and a new origin of (6,-3,0).
            viewCSysOriginAndNormal[0] += viewXYClip[0] * pMatrix[0] + viewXYClip[2] * pMatrix[3] - distAlongWCSNormal * pMatrix[6];
            viewCSysOriginAndNormal[1] += viewXYClip[0] * pMatrix[1] + viewXYClip[2] * pMatrix[4] - distAlongWCSNormal * pMatrix[7];
            viewCSysOriginAndNormal[2] += viewXYClip[0] * pMatrix[2] + viewXYClip[2] * pMatrix[5] - distAlongWCSNormal * pMatrix[8];

            ufSession.Csys.SetOrigin(wcsTag, viewCSysOriginAndNormal);
        }



        /// <summary>
        /// Update the layer status of all the Layers. 
        /// Set the layer number of origWorkLayer layer to its layer status value (Work)
        /// </summary>
        private static void RestoreLayerStatuses(int origWorkLayer, int[] origLayerStatuses)
        {
            int totalLayersInNX = 256;

            // Statuses are indexed by layer minus one. For example, layer 1 is at index 0, so the
            // array needs 256 entries and origWorkLayer must be 1..256.
            int idx = origWorkLayer - 1;
            // The work layer is restored before the others, and the loop skips it so it is not set
            // twice.
            ufSession.Layer.SetStatus(origWorkLayer, origLayerStatuses[idx]);

            for (int i = 0; i < totalLayersInNX; i++)
            {
                int LayerNum = i + 1;
                if (LayerNum != origWorkLayer)
                {
                    ufSession.Layer.SetStatus(LayerNum, origLayerStatuses[i]);
                }
            }
        }

        private static void ShowOnly(Tag objToShowTag, List<DisplayableObject> relatedObjects = null)
        {
            NXObjectManager objectManager = ufSession.GetObjectManager();
            var objToShow = objToShowTag != Tag.Null ? objectManager.GetTaggedObject(objToShowTag) : null;
            // This text is used only for the log scope.
            string relatedObjectsAsString = "";
            if (relatedObjects != null && relatedObjects.Count > 0)
            {
                foreach (DisplayableObject obj in relatedObjects)
                {
                    relatedObjectsAsString += ", " + obj;
                }
            }

            using (logger.BeginScope($"Inside ShowOnly(({objToShowTag} = object: {objToShow})" + relatedObjectsAsString + ")"))
            {
                Tag viewTag;
                ufSession.View.AskWorkView(out viewTag);
                ModelingView currentView = objectManager.GetTaggedObject(viewTag) as ModelingView;
                // The visible set is captured before blanking. It later decides which related
                // objects may be shown again.
                DisplayableObject[] visibleDisplayableObjects = currentView.AskVisibleObjects();
                foreach (DisplayableObject obj in visibleDisplayableObjects)
                {
                    // Everything visible is blanked first, so after this only the requested
                    // objects end up unblanked. A null tag with no related objects leaves the view
                    // empty.
                    obj.Blank();
                }
                currentView.UpdateCustomSymbols();

                if (objToShowTag != Tag.Null)
                {
                    ufSession.Obj.SetBlankStatus(objToShowTag, UFObj.BlankStatus.Unblanked);
                }
                if (relatedObjects != null)
                {
                    foreach (DisplayableObject obj in relatedObjects)
                    {
                        // Related objects that were hidden before the call stay hidden. They are
                        // only logged.
                        if (visibleDisplayableObjects.Contains(obj))
                        {
                            ufSession.Obj.SetBlankStatus(obj.Tag, UFObj.BlankStatus.Unblanked);
                        }
                        else
                        {
                            logger.Log(LogLevel.Trace, $"Visible Objects does not contain {obj}");
                        }
                    }
                }
                currentView.Regenerate();
            }
        }

        // Helper function to get NX Entity Id from CompositeAnnotationName
        // There are two ways to assign this name
        // a) Automatically assigned by the NX (has four parts)
        // Model.SchWorksMdlTmpBUILDSPEC.CompositePMIGroup: 238295 __*--*__ 41 __*--*__ 0 __*--*__ ANNSET-1 dup1 dup1
        // notice that the NXEntityType is missing,
        // b) Assigned by SelmevexCAD (has five parts)
        // Drawing view1 2DV1 DRAWING5_VIEW1 __*--*__ face238295 __*--*__ 41 __*--*__ 0 __*--*__ ANNSET-1
        //  As well as the name may have been assigned to the composite by 'manually creating annotation with same name'
        // The format of that text be like 'CompositePMIGroup: ' followed by a number then followed by rest of the data. 
        // Eg : CompositePMIGroup: 178123 __*--*__ 41 __*--*__ 0 __*--*__ ANNSET-1
        private static uint GetNXEntityIdFromCompositeAnnotationName(string compositeName)
        {
            using (logger.BeginScope("inside GetNXEntityIdFromCompositeAnnotationName attempting to unpack " + compositeName))
            {
                // A name in the formats above is cut to the part before its last three separators,
                // less a leading entity type ("face238295" gives "238295").
                string[] parts = compositeName.Split(new[] { selmevexNameSeparator }, StringSplitOptions.None);
                if (parts.Length > 3)
                {
                    compositeName = new string(parts[parts.Length - 4].Trim().SkipWhile(char.IsLetter).ToArray());
                }
                // The id is taken from after the last space up to the last underscore. If there is
                // no underscore after that space, it runs to the end. For example, "PMIGroup: 42"
                // gives "42", which is 42.
                int startIndex = compositeName.LastIndexOf(" ") + 1;
                int endIndex = compositeName.LastIndexOf("_");
                if (endIndex < startIndex)
                {
                    endIndex = compositeName.Length;
                }
                uint nxEntityId = 0;
                try
                {
                    nxEntityId = UInt32.Parse(compositeName.Substring(startIndex, endIndex - startIndex));
                }
                catch (Exception e)
                {
                    logger.Log(LogLevel.Warning, "failed to get entityId from compositeName: " + compositeName + ", error: " + e.Message);
                    // Zero means no id could be read. That covers empty text, non-digits and
                    // values above the uint range.
                    nxEntityId = 0;
                }

                logger.Log(LogLevel.Trace, "returning nxId: " + nxEntityId.ToString());
                return nxEntityId;
            }
        }


        private static void AssignWorkView(ModelingView viewToAssignToWork, ref ModelingView currentWorkView, ref Part workPart, ref Layout workLayout)
        {
            // Nothing happens when the view is already the work view, so repeated calls are cheap.
            if (viewToAssignToWork != currentWorkView)
            {
                logger.Log(LogLevel.Debug, $"assigning {viewToAssignToWork} = {viewToAssignToWork.Name} to be the Workview");
                Part partOfView = viewToAssignToWork.OwningPart as Part;
                if (partOfView != workPart)
                {
                    PartLoadStatus loadStatus;
                    // A view from another part needs that part to be displayed and made work
                    // before its layout can hold the view.
                    nxSession.Parts.SetDisplay(partOfView, true, true, out loadStatus);
                    nxSession.Parts.SetWork(partOfView);
                    workPart = partOfView;
                    // The layout is looked up by the name "L1" in the newly displayed part. The
                    // ref parameters keep the caller's cached part and layout in step.
                    workLayout = workPart.Layouts.FindObject("L1");
                }
                // The view is placed in slot (0,0) of the layout, which makes it the work view.
                workLayout.ReplaceView(viewToAssignToWork, 0, 0, false);
                currentWorkView = viewToAssignToWork;
            }
        }
    }
}
