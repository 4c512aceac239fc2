/*
 * Collects product manufacturing information from an NX part into a static map keyed by entity id,
 * where each entry is a dictionary of string keys and string values. AddPartPmiAttributes walks
 * the display instances of the part's PMI objects and then the view-related annotations of each
 * modeling view, handing each annotation to AddAnnotationAttributes. That method records the
 * runtime class name, dispatches on the annotation type to a type-specific reader, and then copies
 * the object's user attributes. The readers write through the AddKeyValuePairToDictionary
 * overloads, which format numbers with the invariant culture and keep the first value written for
 * a key. The part units must be set by AddPartPmiAttributes before any linear tolerance is read.
 */
using NXOpen;
using NXOpen.Annotations;
using NXOpen.Drawings;
using NXOpen.UF;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using System.Globalization;


namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Static, so the map, the units and the part counter are shared by every caller and persist
    /// from one part to the next; nothing in this class clears the map, so entries from several
    /// parts accumulate in it.
    /// </summary>
    public static class SemanticPmi
    {
        /// <summary>
        /// The outer key is the entity id from Program.GetEntityId; the inner dictionary maps keys
        /// such as "pmiType", "mainText" or "f0_tolerance" to string values. An annotation reached
        /// twice keeps its first values, because the string overload refuses to overwrite a key.
        /// </summary>
        static readonly Dictionary<uint, Dictionary<string, string>> pmiIdToPmiAttributesMap = new();

        /// <summary>
        /// Expression-bodied, so each use reads Program.logger at that moment instead of caching it
        /// when the class is first used.
        /// </summary>
        private static ILogger logger => Selmevex.Core.Component.Cad.Implementation.Formats.Program.logger;

        /// <summary>
        /// Set by AddPartPmiAttributes and read by AddLinearTolerance to choose the millimeter or
        /// inch getters. If AddAnnotationAttributes is called without AddPartPmiAttributes first,
        /// the units of the previous part, or the enum default, are used.
        /// </summary>
        private static BasePart.Units partUnits;

        /// <summary>
        /// Counts calls to AddPartPmiAttributes and is only used to label the logging scope.
        /// </summary>
        private static int partCount = 0;

        /// <summary>
        /// Returns the live map itself rather than a copy, so a caller sees entries added by later
        /// calls, and any change the caller makes is seen here too.
        /// </summary>
        internal static Dictionary<uint, Dictionary<string, string>> GetPmiIdToPmiAttributesMap()
        {
            return pmiIdToPmiAttributesMap;
        }

        /// <summary>
        /// Records one annotation. Errors from any reader inside the outer try are caught and
        /// logged as a warning with the matched type label and the runtime type, so one failing
        /// annotation does not stop the scan of the part. If the failure comes before a branch is
        /// chosen, the type label in the warning is empty.
        /// </summary>
        internal static void AddAnnotationAttributes(Part part, Annotation annotation)
        {
            // Captured before the try so that the catch can report the runtime type even when
            // reading the annotation fails.
            string actualType = annotation.GetType().FullName;
            string type = "";

            try
            {
                // The resolved name only feeds the debug log below; the map itself is keyed by
                // entity id, never by name.
                string name = annotation.Name;
                // Apply original name if available to Selmevex particular entities
                if (name.Contains("ANARKID-"))
                {
                    uint entityId = Program.GetEntityId(annotation);
                    if (Program.entityIdToOriginalName.TryGetValue(entityId, out var originalName))
                    {
                        name = originalName;
                    }
                }
                logger.Log(LogLevel.Debug, "Processing " + annotation + " " + name);

                // Written before the type dispatch, so "pmiType" is present even when the
                // type-specific reader throws partway through.
                AddPmiClassType(annotation);

                // The order of these tests matters because the types overlap. Fcf is tested before
                // Gdt. ProcessSpecification is tested
                // before PmiAttribute, so AddPmiAttribute's own ProcessSpecification case is only
                // reached when it is called from elsewhere. The Pmi angular dimensions are tested
                // before AngularDimension, so they get only the base dimension data and no angular
                // tolerance. OrdinateOriginDimension is tested before OrdinateDimension.
                if (annotation is Fcf fcf)
                {
                    type = "Fcf";
                    if (fcf != null)
                    {
                        // AddAppendedText reads from its argument straight away, so this check is
                        // what lets an Fcf without appended text skip those keys instead of
                        // failing the whole annotation.
                        if (fcf.GetAppendedText() != null)
                        {
                            AddAppendedText(Program.GetEntityId(fcf), fcf.GetAppendedText());
                        }

                        // Fcf / GetFcfFrameData throws not supported exception in 2212 / 2406
                        FcfFrameData fcfFrameData = null;
                        try
                        {
                            fcfFrameData = fcf.GetFcfFrameData();
                        }
                        catch
                        {
                            // Not supported exception 2212 / 2406
                        }

                        // Without frame data, the Fcf contributes only pmiType, any appended text
                        // and its user attributes.
                        if (fcfFrameData != null)
                        {
                            AddFcfFrameData(Program.GetEntityId(fcf), fcfFrameData);
                        }
                    }
                }
                else if (annotation is Gdt gdt)
                {
                    type = "Gdt";
                    AddGdt(gdt);
                }
                else if (annotation is ProcessSpecification processSpecification)
                {
                    type = "ProcessSpecification";
                    AddProcessSpecification(processSpecification, part.PmiManager);
                }
                else if (annotation is PmiLabel pmiLabel)
                {
                    type = "PmiLabel";
                    AddPmiLabel(pmiLabel);
                }
                else if (annotation is PmiNote pmiNote)
                {
                    type = "PmiNote";
                    AddPmiNote(pmiNote);
                }
                else if (annotation is PmiMajorAngularDimension pmiMajorAngularDimension)
                {
                    type = "PmiMajorAngularDimension";
                    AddBaseDimension(pmiMajorAngularDimension);
                }
                else if (annotation is PmiMinorAngularDimension pmiMinorAngularDimension)
                {
                    type = "PmiMinorAngularDimension";
                    AddBaseDimension(pmiMinorAngularDimension);
                }
                else if (annotation is AngularDimension angularDimension)
                {
                    type = "AngularDimension";
                    AddAngularDimension(angularDimension);
                }
                else if (annotation is BaseArcLengthDimension baseArcLengthDimension)
                {
                    type = "BaseArcLengthDimension";
                    AddBaseArcLengthDimension(baseArcLengthDimension);
                }
                else if (annotation is BaseChamferDimension baseChamferDimension)
                {
                    type = "BaseChamferDimension";
                    AddBaseChamferDimension(baseChamferDimension);
                }
                else if (annotation is BaseConcentricCircleDimension baseConcentricCircleDimension)
                {
                    type = "BaseConcentricCircleDimension";
                    AddBaseConcentricCircleDimension(baseConcentricCircleDimension);
                }
                else if (annotation is BaseCylindricalDimension baseCylindricalDimension)
                {
                    type = "BaseCylindricalDimension";
                    AddBaseCylindricalDimension(baseCylindricalDimension);
                }
                else if (annotation is BaseDiameterDimension baseDiameterDimension)
                {
                    type = "BaseDiameterDimension";
                    AddBaseDiameterDimension(baseDiameterDimension);
                }
                else if (annotation is BaseFoldedRadiusDimension baseFoldedRadiusDimension)
                {
                    type = "BaseFoldedRadiusDimension";
                    AddBaseFoldedRadiusDimension(baseFoldedRadiusDimension);
                }
                else if (annotation is BaseHoleDimension baseHoleDimension)
                {
                    type = "BaseHoleDimension";
                    AddBaseHoleDimension(baseHoleDimension);
                }
                else if (annotation is BaseHorizontalDimension baseHorizontalDimension)
                {
                    type = "BaseHorizontalDimension";
                    AddBaseHorizontalDimension(baseHorizontalDimension);
                }
                else if (annotation is BaseParallelDimension baseParallelDimension)
                {
                    type = "BaseParallelDimension";
                    AddBaseParallelDimension(baseParallelDimension);
                }
                else if (annotation is BasePerpendicularDimension basePerpendicularDimension)
                {
                    type = "BasePerpendicularDimension";
                    AddBasePerpendicularDimension(basePerpendicularDimension);
                }
                else if (annotation is BaseRadiusDimension baseRadiusDimension)
                {
                    type = "BaseRadiusDimension";
                    AddBaseRadiusDimension(baseRadiusDimension);
                }
                else if (annotation is BaseVerticalDimension baseVerticalDimension)
                {
                    type = "BaseVerticalDimension";
                    AddBaseVerticalDimension(baseVerticalDimension);
                }
                else if (annotation is OrdinateOriginDimension ordinateOriginDimension)
                {
                    type = "OrdinateOriginDimension";
                    AddOrdinateOriginDimension(ordinateOriginDimension);
                }
                else if (annotation is OrdinateDimension ordinateDimension)
                {
                    type = "OrdinateDimension";
                    AddOrdinateDimension(ordinateDimension);
                }
                else if (annotation is PmiLineWeld pmiLineWeld)
                {
                    type = "PmiLineWeld";
                    AddPmiLineWeld(pmiLineWeld);
                }
                else if (annotation is BaseCustomSymbol baseCustomSymbol)
                {
                    type = "BaseCustomSymbol";
                    AddBaseCustomSymbol(baseCustomSymbol);
                }
                else if (annotation is PmiAttribute pmiAttribute)
                {
                    type = "PmiAttribute";
                    AddPmiAttribute(pmiAttribute, part.PmiManager);
                }
                else if (annotation is Note note)
                {
                    type = "Note";
                    // Because of the else-if chain, this branch only receives annotations that no
                    // earlier type test matched. It records their business modifiers and layout
                    // flags.
                    AddNote(note, part.PmiManager);
                }
                else if (annotation is PmiCenterline3d pmiCenterline3D)
                {
                    type = "Centerline3d";
                    AddPmiCenterline3d(pmiCenterline3D, part);
                }
                else if (annotation is PmiCenterMark pmiCenterMark)
                {
                    type = "PmiCenterMark";
                    AddPmiCenterMark(pmiCenterMark, part);
                }
                else
                {
                    // Unmatched annotations still keep their pmiType key and gain their user
                    // attributes, because AddAttributes runs after the chain whichever branch was
                    // taken.
                    type = "Unknown PMI class";
                    logger.LogWarning("Unrecognized PMI class " + annotation + " " + Program.GetEntityId(annotation).ToString());
                }

                logger.Log(LogLevel.Debug, "    Calling AddAttributes[" + annotation.Name + "]");
                // User attributes are copied after the type-specific keys. A user attribute whose
                // title equals a key already written, such as "text" or "revision", is therefore
                // dropped by the first-wins rule, and the clash is printed to the console.
                AddAttributes(annotation);
                logger.Log(LogLevel.Debug, "    Returned from AddAttributes[" + annotation.Name + "]");
                logger.Log(LogLevel.Debug, "Completed processing for " + annotation + " " + annotation.Name);
            }
            catch (Exception e)
            {

                logger.LogWarning("An exception occurred when getting attribute data for annotation " + annotation + " of Type: " + type + ", actualType: " + actualType + ", errorMessage:" + e.Message);
            }
        }
        /// <summary>
        /// Entry point for one part. It records the units for later tolerance reads, increments
        /// partCount and opens a logging scope, then processes annotations in two passes. The first
        /// pass covers PMI display instances and the second covers annotations tied to modeling
        /// views.
        /// </summary>
        internal static void AddPartPmiAttributes(Part part)
        {
            partUnits = part.PartUnits;
            partCount++;

            // The label uses partCount - 1, so the first call is labelled 0, the second 1, and so
            // on.
            using var scope = logger.BeginScope("AddPartPmiAttributes [" + part + "] " + (partCount - 1).ToString());

            foreach (Pmi pmi in part.PmiManager.Pmis)
            {
                // One PMI can have several display instances. Each is a separate annotation
                // object, processed and stored under its own entity id.
                foreach (var annotation in pmi.GetDisplayInstances())
                {
                    AddAnnotationAttributes(part, annotation);
                }
            }

            // Used to handle view dependent annotations
            Tag viewDependentAnnotation = Tag.Null;
            // CycleObjects uses the tag as a cursor: Tag.Null asks for the first object, and
            // Tag.Null coming back means the cycle is finished. Each view's loop ends only when
            // the cursor is back at Tag.Null, so the next view starts its own cycle from the
            // beginning.
            foreach (ModelingView modelingView in part.ModelingViews)
            {
                // Primes the cursor with the first view-related annotation of this view; if the
                // view has none, the while loop is skipped.
                Program.ufSession.View.CycleObjects(modelingView.Tag, UFView.CycleObjectsEnum.VIEW_RELATED_ANNOTATIONS, ref viewDependentAnnotation);
                while (viewDependentAnnotation != Tag.Null)
                {
                    // Tags that do not resolve to an Annotation are skipped, but the cursor still
                    // advances below.
                    if (Program.GetNXObjectFromTag(viewDependentAnnotation) is Annotation annotation)
                    {
                        logger.Log(LogLevel.Debug, "     --Adding viewDependentAnnotation to annotations: " + annotation + " " + annotation.Name + "EntityId: " + Program.GetEntityId(annotation) + " for view: " + modelingView.Name);
                        // An annotation already met in the first pass is processed again. Its
                        // existing keys stay as they were, and each repeated key is printed to the
                        // console by the string overload.
                        AddAnnotationAttributes(part, annotation);
                    }
                    // Must run for every tag, whether it matched or not; otherwise the cursor
                    // never moves and the loop never ends.
                    Program.ufSession.View.CycleObjects(modelingView.Tag, UFView.CycleObjectsEnum.VIEW_RELATED_ANNOTATIONS, ref viewDependentAnnotation);
                }
            }
        }

        /// <summary>
        /// Stores the short runtime class name, without namespace, unlike the full name that the
        /// warnings use.
        /// </summary>
        private static void AddPmiClassType(Annotation annotation)
        {
            uint pmiId = Program.GetEntityId(annotation);
            var pmiType = annotation.GetType().Name;
            AddKeyValuePairToDictionary(pmiId, "pmiType", pmiType);
        }

        /// <summary>
        /// Routes a PmiAttribute to its builder-based reader by runtime type. The type patterns are
        /// tried from top to bottom and the first match wins.
        /// </summary>
        private static void AddPmiAttribute(PmiAttribute pmiAttrib, PmiManager pmiManager)
        {
            switch (pmiAttrib)
            {
                case BalloonNote balloonNote:
                    AddBalloonNote(balloonNote, pmiManager);
                    break;
                case SurfaceFinish surfaceFinish:
                    AddSurfaceFinish(surfaceFinish, pmiManager);
                    break;
                case GeneralNote generalNote:
                    AddGeneralNote(generalNote, pmiManager);
                    break;
                case MaterialSpecification materialSpecification:
                    AddMaterialSpecification(materialSpecification, pmiManager);
                    break;
                case PartIdentification partIdentification:
                    AddPartIdentification(partIdentification, pmiManager);
                    break;
                case EnterpriseIdentification enterpriseIdentification:
                    AddEnterpriseIdentification(enterpriseIdentification, pmiManager);
                    break;
                case ProcessSpecification processSpecification:
                    AddProcessSpecification(processSpecification, pmiManager);
                    break;
                case CompanyProprietaryInformation companyProprietaryInformation:
                    AddCompanyProprietaryInformation(companyProprietaryInformation, pmiManager);
                    break;
                case SpecificNote specificNote:
                    AddSpecificNote(specificNote, pmiManager);
                    break;
                case LocatorDesignator locatorDesignator:
                    AddLocatorDesignator(locatorDesignator, pmiManager);
                    break;
                case ExportControl exportControl:
                    AddExportControl(exportControl, pmiManager);
                    break;
                case GovernmentSecurityInformation governmentSecurityInformation:
                    AddGovernmentSecurityInformation(governmentSecurityInformation, pmiManager);
                    break;
                default:
                    // An unmatched subtype is only logged here. Its entry then holds just the
                    // pmiType key that the caller wrote and the user attributes the caller copies
                    // afterwards.
                    logger.LogWarning("Unrecognized PMIAttrib class " + pmiAttrib + " " + pmiAttrib.Name + " " + Program.GetEntityId(pmiAttrib).ToString());
                    break;
            }
        }

        /// <summary>
        /// Each builder-based reader below creates an NX Open builder only to read values from it.
        /// None is committed.
        /// </summary>
        private static void AddGovernmentSecurityInformation(GovernmentSecurityInformation governmentSecurityInformation, PmiManager pmiManager)
        {
            uint pmiId = Program.GetEntityId(governmentSecurityInformation);
            GovernmentSecurityInformationBuilder governmentSecurityInformationBuilder = pmiManager.PmiAttributes.CreateGovernmentSecurityInformationBuilder(governmentSecurityInformation);
            // Stores GetStringText under "text" and Identifier under "identifier"; the export
            // control and company proprietary information readers use the same two keys.
            AddKeyValuePairToDictionary(pmiId, "text", governmentSecurityInformationBuilder.GetStringText());
            AddKeyValuePairToDictionary(pmiId, "identifier", governmentSecurityInformationBuilder.Identifier);
            // Called only after both values are in the map, where they are already held as
            // strings.
            governmentSecurityInformationBuilder.Destroy();
        }

        private static void AddExportControl(ExportControl exportControl, PmiManager pmiManager)
        {
            uint pmiId = Program.GetEntityId(exportControl);
            ExportControlBuilder exportControlBuilder = pmiManager.PmiAttributes.CreateExportControlBuilder(exportControl);
            AddKeyValuePairToDictionary(pmiId, "text", exportControlBuilder.GetStringText());
            AddKeyValuePairToDictionary(pmiId, "identifier", exportControlBuilder.Identifier);
        }

        private static void AddLocatorDesignator(LocatorDesignator locatorDesignator, PmiManager pmiManager)
        {
            uint pmiId = Program.GetEntityId(locatorDesignator);
            LocatorDesignatorBuilder locatorDesignatorBuilder = pmiManager.PmiAttributes.CreateLocatorDesignatorBuilder(locatorDesignator);
            // Each of the five locator properties becomes its own key. An empty value is still
            // stored, as an empty string.
            AddKeyValuePairToDictionary(pmiId, "hotSpotText", locatorDesignatorBuilder.HotSpotText);
            AddKeyValuePairToDictionary(pmiId, "locatorLetter", locatorDesignatorBuilder.LocatorLetter);
            AddKeyValuePairToDictionary(pmiId, "locatorType", locatorDesignatorBuilder.LocatorType);
            AddKeyValuePairToDictionary(pmiId, "noteText", locatorDesignatorBuilder.NoteText);
            AddKeyValuePairToDictionary(pmiId, "subscript", locatorDesignatorBuilder.Subscript);
        }

        private static void AddSpecificNote(SpecificNote specificNote, PmiManager pmiManager)
        {
            uint pmiId = Program.GetEntityId(specificNote);
            SpecificNoteBuilder specificNoteBuilder = pmiManager.PmiAttributes.CreateSpecificNoteBuilder(specificNote);
            // Category, text, identifier and revision are the same keys that the general note and
            // balloon note readers write, so these note kinds share one key set apart from the
            // balloon-specific keys.
            AddKeyValuePairToDictionary(pmiId, "category", specificNoteBuilder.Category);
            AddKeyValuePairToDictionary(pmiId, "text", specificNoteBuilder.GetText());
            AddKeyValuePairToDictionary(pmiId, "identifier", specificNoteBuilder.Identifier);
            AddKeyValuePairToDictionary(pmiId, "revision", specificNoteBuilder.Revision);
        }

        private static void AddCompanyProprietaryInformation(CompanyProprietaryInformation companyProprietaryInformation, PmiManager pmiManager)
        {
            uint pmiId = Program.GetEntityId(companyProprietaryInformation);
            CompanyProprietaryInformationBuilder companyProprietaryInformationBuilder = pmiManager.PmiAttributes.CreateCompanyProprietaryInformationBuilder(companyProprietaryInformation);
            AddKeyValuePairToDictionary(pmiId, "text", companyProprietaryInformationBuilder.GetStringText());
            AddKeyValuePairToDictionary(pmiId, "identifier", companyProprietaryInformationBuilder.Identifier);
        }

        private static void AddProcessSpecification(ProcessSpecification processSpecification, PmiManager pmiManager)
        {
            uint pmiId = Program.GetEntityId(processSpecification);
            ProcessSpecificationBuilder processSpecificationBuilder = pmiManager.PmiAttributes.CreateProcessSpecificationBuilder(processSpecification);
            // Nomenclature and open field are read through getter methods rather than properties,
            // but they land in the map under plain keys like the other values.
            AddKeyValuePairToDictionary(pmiId, "nomenclature", processSpecificationBuilder.GetNomenclature());
            AddKeyValuePairToDictionary(pmiId, "openField", processSpecificationBuilder.GetOpenField());
            AddKeyValuePairToDictionary(pmiId, "identifier", processSpecificationBuilder.Identifier);
            AddKeyValuePairToDictionary(pmiId, "revision", processSpecificationBuilder.Revision);
            processSpecificationBuilder.Destroy();
        }

        private static void AddEnterpriseIdentification(EnterpriseIdentification enterpriseIdentification, PmiManager pmiManager)
        {
            uint pmiId = Program.GetEntityId(enterpriseIdentification);
            EnterpriseIdentificationBuilder enterpriseIdentificationBuilder = pmiManager.PmiAttributes.CreateEnterpriseIdentificationBuilder(enterpriseIdentification);
            // The four enterprise keys are written in order. If one getter throws, the keys
            // already written stay, and the exception reaches the catch in
            // AddAnnotationAttributes.
            AddKeyValuePairToDictionary(pmiId, "cageCode", enterpriseIdentificationBuilder.CageCode);
            AddKeyValuePairToDictionary(pmiId, "companyName", enterpriseIdentificationBuilder.CompanyName);
            AddKeyValuePairToDictionary(pmiId, "division", enterpriseIdentificationBuilder.Division);
            AddKeyValuePairToDictionary(pmiId, "companyAddress", enterpriseIdentificationBuilder.GetCompanyAddress());
        }

        private static void AddPartIdentification(PartIdentification partIdentification, PmiManager pmiManager)
        {
            uint pmiId = Program.GetEntityId(partIdentification);
            PartIdentificationBuilder partIdentificationBuilder = pmiManager.PmiAttributes.CreatePartIdentificationBuilder(partIdentification);
            // Writes the five identification keys; revision uses the same key name as in the note
            // and specification readers.
            AddKeyValuePairToDictionary(pmiId, "descriptiveModifier", partIdentificationBuilder.DescriptiveModifier);
            AddKeyValuePairToDictionary(pmiId, "itemName", partIdentificationBuilder.ItemName);
            AddKeyValuePairToDictionary(pmiId, "itemNameModifier", partIdentificationBuilder.ItemNameModifier);
            AddKeyValuePairToDictionary(pmiId, "partIdentifier", partIdentificationBuilder.PartIdentifier);
            AddKeyValuePairToDictionary(pmiId, "revision", partIdentificationBuilder.Revision);
            partIdentificationBuilder.Destroy();
        }
        /// <summary>
        /// Copies the balloon builder's values, then decides in the finally block whether to store
        /// a "Title" key. An exception is logged as an error rather than a warning, and the finally
        /// step still runs.
        /// </summary>
        private static void AddBalloonNote(BalloonNote balloonNote, PmiManager pmiManager)
        {
            logger.Log(LogLevel.Debug, "Entering AddBalloonNote with annotation " + balloonNote);
            uint pmiId = Program.GetEntityId(balloonNote);

            // Unlike AddAnnotationAttributes, this check guards the Contains call against a null
            // or empty name before looking up the original name.
            string name = balloonNote.Name;            // Apply original name if available to Selmevex particular entities

            if (!string.IsNullOrEmpty(name) && name.Contains("ANARKID-"))
            {
                if (Program.entityIdToOriginalName.TryGetValue(pmiId, out var originalName))
                {
                    name = originalName;
                }
            }

            // title starts as the resolved name and is replaced by the builder's Title when that
            // is non-empty.
            string title = name;
            BalloonNoteBuilder balloonNoteBuilder = null;
            try
            {
                balloonNoteBuilder = pmiManager.PmiAttributes.CreateBalloonNoteBuilder(balloonNote);
                AddKeyValuePairToDictionary(pmiId, "balloonText", balloonNoteBuilder.BalloonText);
                AddKeyValuePairToDictionary(pmiId, "category", balloonNoteBuilder.Category);
                AddKeyValuePairToDictionary(pmiId, "text", balloonNoteBuilder.GetText());
                AddKeyValuePairToDictionary(pmiId, "identifier", balloonNoteBuilder.Identifier);
                AddKeyValuePairToDictionary(pmiId, "revision", balloonNoteBuilder.Revision);
                // The builder's Scale is stored under "Scale" with a capital letter, unlike the
                // other lower-case keys here.
                AddKeyValuePairToDictionary(pmiId, "Scale", balloonNoteBuilder.Scale);
                // orignal title  stored in cumptated imprted file.
                if (!string.IsNullOrEmpty(balloonNoteBuilder.Title))
                {
                    // From here on, title comes from the builder rather than from the object's
                    // name.
                    title = balloonNoteBuilder.Title;
                }
                // The finally block still runs after this return and after the one in the catch,
                // so builder cleanup and the title step happen on both success and failure.
                return;
            }
            catch (Exception e)
            {
                logger.Log(LogLevel.Error, "exception: " + e.Message);
                return;
            }
            finally
            {
                // "Title" is stored only when the resolved title contains the marker. For example,
                // a builder Title with the marker and an original name found for this id stores
                // the original name. An empty builder Title falls back to the name, which is
                // stored only if it still holds the marker, that is when no original name was
                // found.
                balloonNoteBuilder?.Destroy();
                // if has ANARKID reset the Title to original name with anarkid
                if (!string.IsNullOrEmpty(title) && title.Contains("ANARKID-"))
                {
                    title = name;
                    AddKeyValuePairToDictionary(pmiId,"Title",title);
                }
            }
        }

        /// <summary>
        /// Records the surface finish tolerance first through AddLinearTolerance. The builder's
        /// LowerTolerance below therefore loses to the tolerance getter's "lowerTolerance" whenever
        /// the part units are millimeters or inches, and is kept only otherwise. Any exception
        /// stops the remaining keys silently, while keys already written stay.
        /// </summary>
        private static void AddSurfaceFinish(SurfaceFinish surfaceFinish, PmiManager pmiManager)
        {
            uint pmiId = Program.GetEntityId(surfaceFinish);
            try
            {

                SurfaceFinishBuilder surfaceFinishBuilder = pmiManager.PmiAttributes.CreateSurfaceFinishBuilder(surfaceFinish);
                LinearTolerance linearTolerance = surfaceFinish.GetTolerance();
                // Reads the tolerance from the surface finish object itself, not from the builder,
                // before the builder's own fields.
                AddLinearTolerance(pmiId, linearTolerance);
                AddKeyValuePairToDictionary(pmiId, "a1", surfaceFinishBuilder.A1);
                AddKeyValuePairToDictionary(pmiId, "a2", surfaceFinishBuilder.A2);
                AddKeyValuePairToDictionary(pmiId, "angle", surfaceFinishBuilder.Angle);
                AddKeyValuePairToDictionary(pmiId, "b", surfaceFinishBuilder.B);
                AddKeyValuePairToDictionary(pmiId, "c", surfaceFinishBuilder.C);
                AddKeyValuePairToDictionary(pmiId, "d", surfaceFinishBuilder.D);
                AddKeyValuePairToDictionary(pmiId, "e", surfaceFinishBuilder.E);
                AddKeyValuePairToDictionary(pmiId, "f1", surfaceFinishBuilder.F1);
                AddKeyValuePairToDictionary(pmiId, "f2", surfaceFinishBuilder.F2);
                // Enum.GetName yields the member name, or null when the value has no named member;
                // a null is then stored as the value.
                AddKeyValuePairToDictionary(pmiId, "finish", Enum.GetName(typeof(SurfaceFinishBuilder.FinishType), surfaceFinishBuilder.Finish));
                AddKeyValuePairToDictionary(pmiId, "lowerTolerance", surfaceFinishBuilder.LowerTolerance);
                AddKeyValuePairToDictionary(pmiId, "standard", Enum.GetName(typeof(SurfaceFinishBuilder.StandardType), surfaceFinishBuilder.Standard));
                surfaceFinishBuilder.Destroy();
            }
            catch
            {
                // No attributes
            }
        }

        /// <summary>
        /// The inner try lets a note without business modifiers still record IsVertical, IsMirrored
        /// and Index. The outer try turns any other failure into a warning, so
        /// AddAnnotationAttributes goes on to AddAttributes.
        /// </summary>
        private static void AddNote(Note note, PmiManager pmiManager)
        {
            uint pmiId = Program.GetEntityId(note);
            try
            {
                try
                {
                    BusinessModifier[] bmArray = note.GetBusinessModifiers();

                    AddBusinessModifiers(pmiId, bmArray);
                }
                catch
                {
                    // No business modifiers
                }

                // Booleans pass through the bool overload and are stored as "True" or "False".
                AddKeyValuePairToDictionary(pmiId, "IsVertical", note.IsVertical);
                AddKeyValuePairToDictionary(pmiId, "IsMirrored", note.IsMirrored);
                AddKeyValuePairToDictionary(pmiId, "Index", note.Index);
            }
            catch (Exception ex)
            {
                string type = note.GetType().FullName;
                string warn = "inside AddNote, with type " + type + " Exception: " + ex.Message;
                logger.Log(LogLevel.Warning, warn);
            }
        }

        private static void AddGeneralNote(GeneralNote generalNote, PmiManager pmiManager)
        {
            uint pmiId = Program.GetEntityId(generalNote);
            try
            {
                // Any failure, including while creating the builder, is logged as a warning, and
                // the keys already written stay in the map.
                GeneralNoteBuilder generalNoteBuilder = pmiManager.PmiAttributes.CreateGeneralNoteBuilder(generalNote);
                AddKeyValuePairToDictionary(pmiId, "category", generalNoteBuilder.Category);
                AddKeyValuePairToDictionary(pmiId, "text", generalNoteBuilder.GetText());
                AddKeyValuePairToDictionary(pmiId, "identifier", generalNoteBuilder.Identifier);
                AddKeyValuePairToDictionary(pmiId, "revision", generalNoteBuilder.Revision);
                generalNoteBuilder.Destroy();
            }
            catch (Exception ex)
            {
                string type = generalNote.GetType().FullName;
                string warn = "inside AddGeneralNote, with type " + type + " Exception: " + ex.Message;
                logger.Log(LogLevel.Warning, warn);
            }
        }

        private static void AddPmiCenterline3d(PmiCenterline3d centerline, Part part)
        {
            uint pmiId = Program.GetEntityId(centerline);
        }

        private static void AddPmiCenterMark(PmiCenterMark centerMark, Part part)
        {
            uint pmiId = Program.GetEntityId(centerMark);
        }

        private static void AddMaterialSpecification(MaterialSpecification materialSpecification, PmiManager pmiManager)
        {
            uint pmiId = Program.GetEntityId(materialSpecification);
            try
            {
                // The open field, nomenclature and material properties come from getter methods,
                // while material type and revision come from builder properties; all five end up
                // as plain keys.
                MaterialSpecificationBuilder materialSpecificationBuilder = pmiManager.PmiAttributes.CreateMaterialSpecificationBuilder(materialSpecification);
                AddKeyValuePairToDictionary(pmiId, "openField", materialSpecificationBuilder.GetOpenField());
                AddKeyValuePairToDictionary(pmiId, "materialType", materialSpecificationBuilder.MaterialType);
                AddKeyValuePairToDictionary(pmiId, "nomenclature", materialSpecificationBuilder.GetNomenclature());
                AddKeyValuePairToDictionary(pmiId, "revision", materialSpecificationBuilder.Revision);
                AddKeyValuePairToDictionary(pmiId, "materialProperties", materialSpecificationBuilder.GetMaterialProperties());
                materialSpecificationBuilder.Destroy();
            }
            catch (Exception ex)
            {
                string type = materialSpecification.GetType().FullName;
                string warn = "inside AddMaterialSpecification, with type " + type + " Exception: " + ex.Message;
                logger.Log(LogLevel.Warning, warn);
            }
        }

        /// <summary>
        /// Records business modifiers as keys named by their titles, then the symbol's text entries
        /// as numbered keys, then "symbolName". A failure reading the modifiers is ignored, and any
        /// later failure is logged as a warning.
        /// </summary>
        private static void AddBaseCustomSymbol(BaseCustomSymbol symbol)
        {
            uint pmiId = Program.GetEntityId(symbol);
            try
            {
                try
                {
                    BusinessModifier[] bmArray = symbol.GetBusinessModifiers();

                    AddBusinessModifiers(pmiId, bmArray);
                }
                catch
                {
                    //No business modifiers
                }

                // The counter advances for every text entry, including those whose type falls to
                // the default case. Keys therefore follow the entry's position: an Integer entry,
                // an entry of another type and a String entry give "text0" and "text2", with no
                // "text1".
                int i = 0;
                foreach (CustomSymbolTextData textData in symbol.GetSymbolData().GetTextData())
                {
                    // Integers, reals and strings each go through their own overload, so a real
                    // such as 2.5 is stored as "2.5" in any culture.
                    string key = "text" + i++.ToString(CultureInfo.InvariantCulture);
                    switch (textData.TextType)
                    {
                        case TextType.Integer:
                            AddKeyValuePairToDictionary(pmiId, key, textData.IntegerValue);
                            break;
                        case TextType.Double:
                            AddKeyValuePairToDictionary(pmiId, key, textData.RealValue);
                            break;
                        case TextType.String:
                            AddKeyValuePairToDictionary(pmiId, key, textData.GetText());
                            break;
                        default:
                            break;
                    }
                }
                // Written last, so it applies only if no business modifier titled "symbolName" was
                // stored first.
                AddKeyValuePairToDictionary(pmiId, "symbolName", symbol.SymbolName);
            }
            catch (Exception ex)
            {
                string type = symbol.GetType().FullName;
                string warn = "inside AddBaseCustomSymbol, with type " + type + " Exception: " + ex.Message;
                logger.Log(LogLevel.Warning, warn);
            }
        }

        /// <summary>
        /// Uses two independent try blocks, so failing to read business modifiers does not prevent
        /// the weld data from being recorded. A weld data failure is logged as a warning.
        /// </summary>
        private static void AddPmiLineWeld(PmiLineWeld lineWeld)
        {
            uint pmiId = Program.GetEntityId(lineWeld);
            try
            {
                BusinessModifier[] bmArray = lineWeld.GetBusinessModifiers();
                AddBusinessModifiers(pmiId, bmArray);
            }
            catch
            {
                // No business modifiers
            }

            // Once weld data is read, keys are written in order, and a failure partway keeps the
            // keys already stored.
            try
            {
                LineWeldData lineWeldData = lineWeld.GetWeldData();
                AddKeyValuePairToDictionary(pmiId, "weldStandard", Enum.GetName(typeof(WeldStandard), lineWeldData.WeldStandard));
                // Side data keys are prefixed, for example "arrowSideSize" and "otherSideSize", so
                // both sides can sit in one dictionary.
                AddPmiLineWeldSideData("arrowSide", pmiId, lineWeldData.GetArrowSideData());
                AddPmiLineWeldSideData("otherSide", pmiId, lineWeldData.GetOtherSideData());
                AddKeyValuePairToDictionary(pmiId, "tailSpecificationText", lineWeldData.GetTailSpecificationText());
                AddKeyValuePairToDictionary(pmiId, "tail", Enum.GetName(typeof(Tail), lineWeldData.Tail));
            }
            catch (Exception ex)
            {
                string type = lineWeld.GetType().FullName;
                string warn = "inside AddPmiLineWeld, with type " + type + " Exception: " + ex.Message;
                logger.Log(LogLevel.Warning, warn);
            }
        }

        /// <summary>
        /// Each modifier becomes a key named by its Title, so two modifiers with the same title
        /// keep only the first value. A null array records nothing.
        /// </summary>
        private static void AddBusinessModifiers(uint pmiId, BusinessModifier[] bmArray)
        {
            if (bmArray != null)
            {
                foreach (var bm in bmArray)
                {
                    AddKeyValuePairToDictionary(pmiId, bm.Title, bm.TextValue);
                }
            }
        }

        private static void AddPmiLineWeldSideData(string prefix, uint pmiId, LineWeldSideData lineWeldSideData)
        {
            // Null side data records nothing for that side and leaves the other side's keys alone.
            if (lineWeldSideData != null)
            {
                AddKeyValuePairToDictionary(pmiId, prefix + "DepthRootOpeningNumberOfWelds", lineWeldSideData.DepthRootOpeningNumberOfWelds);
                AddKeyValuePairToDictionary(pmiId, prefix + "FinishMethod", Enum.GetName(typeof(FinishMethod), lineWeldSideData.FinishMethod));
                AddKeyValuePairToDictionary(pmiId, prefix + "GrooveAngle", lineWeldSideData.GrooveAngle);
                AddKeyValuePairToDictionary(pmiId, prefix + "LengthPitch", lineWeldSideData.LengthPitch);
                AddKeyValuePairToDictionary(pmiId, prefix + "Size", lineWeldSideData.Size);
                AddKeyValuePairToDictionary(pmiId, prefix + "SizeLetterCode", Enum.GetName(typeof(SizeLetterCode), lineWeldSideData.SizeLetterCode));
                AddKeyValuePairToDictionary(pmiId, prefix + "SupplementarySymbol", Enum.GetName(typeof(SupplementarySymbol), lineWeldSideData.SupplementarySymbol));
                AddKeyValuePairToDictionary(pmiId, prefix + "Symbol", Enum.GetName(typeof(NXOpen.Annotations.Symbol), lineWeldSideData.Symbol));
            }
        }

        /// <summary>
        /// Copies each user attribute of the object into its entry, choosing the typed getter from
        /// the attribute's reported type. Types other than integer, real, string and time are only
        /// logged. Runs inside AddAnnotationAttributes' try, so a throwing getter ends the copy
        /// there.
        /// </summary>
        private static void AddAttributes(NXObject annotation)
        {
            using var scope = logger.BeginScope("Entering AddAttributes[" + annotation + "] with name: " + annotation.Name);
            uint pmiId = Program.GetEntityId(annotation);
            logger.Log(LogLevel.Debug, "pmiId: " + pmiId.ToString());

            // Any returns the titles of attributes of all types in one array, so no separate query
            // per type is needed.
            NXObject.AttributeInformation[] attInfo = annotation.GetAttributeTitlesByType(NXObject.AttributeType.Any);

            if (attInfo != null)
            {
                logger.Log(LogLevel.Debug, "attInfo[" + attInfo.Length + "]");
                foreach (NXObject.AttributeInformation info in attInfo)
                {
                    logger.Log(LogLevel.Debug, "Any " + info.Title + "Type: " + info.Type);
                    // The reported type decides which getter is safe to call for the title.
                    switch (info.Type)
                    {
                        case NXObject.AttributeType.Integer:
                            AddKeyValuePairToDictionary(pmiId, info.Title, annotation.GetIntegerAttribute(info.Title));
                            break;
                        case NXObject.AttributeType.Real:
                            AddKeyValuePairToDictionary(pmiId, info.Title, annotation.GetRealAttribute(info.Title));
                            break;
                        case NXObject.AttributeType.String:
                            AddKeyValuePairToDictionary(pmiId, info.Title, annotation.GetStringAttribute(info.Title));
                            break;
                        case NXObject.AttributeType.Time:
                            // Time attributes are stored as text produced by the Textual date
                            // format, not as a number.
                            AddKeyValuePairToDictionary(pmiId, info.Title, annotation.GetTimeAttribute(NXObject.DateAndTimeFormat.Textual, info.Title));
                            break;
                        default:
                            logger.Log(LogLevel.Debug, "Any " + info.Type);
                            break;
                    }
                }
            }
            else
            {
                logger.Log(LogLevel.Warning, "attInfo was null");
            }
        }

        /// <summary>
        /// Stores base dimension keys plus angular tolerance keys in degrees; unlike linear
        /// tolerances, these do not depend on the part units.
        /// </summary>
        private static void AddAngularDimension(AngularDimension dimension)
        {
            AddBaseDimension(dimension);
            uint pmiId = Program.GetEntityId(dimension);
            AddAngularTolerance(pmiId, dimension.GetTolerance());
        }

        /// <summary>
        /// Like the other linear dimension readers below, writes base dimension keys first and then
        /// the linear tolerance, whose values depend on partUnits.
        /// </summary>
        private static void AddBaseArcLengthDimension(BaseArcLengthDimension dimension)
        {
            AddBaseDimension(dimension);
            uint pmiId = Program.GetEntityId(dimension);
            AddLinearTolerance(pmiId, dimension.GetTolerance());
        }

        private static void AddBaseChamferDimension(BaseChamferDimension dimension)
        {
            AddBaseDimension(dimension);
            uint pmiId = Program.GetEntityId(dimension);
            AddLinearTolerance(pmiId, dimension.GetTolerance());
        }
        private static void AddBaseConcentricCircleDimension(BaseConcentricCircleDimension dimension)
        {
            AddBaseDimension(dimension);
            uint pmiId = Program.GetEntityId(dimension);
            AddLinearTolerance(pmiId, dimension.GetTolerance());
        }
        private static void AddBaseCylindricalDimension(BaseCylindricalDimension dimension)
        {
            AddBaseDimension(dimension);
            uint pmiId = Program.GetEntityId(dimension);
            AddLinearTolerance(pmiId, dimension.GetTolerance());
        }
        private static void AddBaseDiameterDimension(BaseDiameterDimension dimension)
        {
            AddBaseDimension(dimension);
            uint pmiId = Program.GetEntityId(dimension);
            AddLinearTolerance(pmiId, dimension.GetTolerance());

        }
        private static void AddBaseFoldedRadiusDimension(BaseFoldedRadiusDimension dimension)
        {
            AddBaseDimension(dimension);
            uint pmiId = Program.GetEntityId(dimension);
            AddLinearTolerance(pmiId, dimension.GetTolerance());
        }
        private static void AddBaseHoleDimension(BaseHoleDimension dimension)
        {
            AddBaseDimension(dimension);
            uint pmiId = Program.GetEntityId(dimension);
            AddLinearTolerance(pmiId, dimension.GetTolerance());

        }
        private static void AddBaseHorizontalDimension(BaseHorizontalDimension dimension)
        {
            AddBaseDimension(dimension);
            uint pmiId = Program.GetEntityId(dimension);
            AddLinearTolerance(pmiId, dimension.GetTolerance());
        }
        private static void AddBaseParallelDimension(BaseParallelDimension dimension)
        {
            AddBaseDimension(dimension);
            uint pmiId = Program.GetEntityId(dimension);
            AddLinearTolerance(pmiId, dimension.GetTolerance());
        }
        private static void AddBasePerpendicularDimension(BasePerpendicularDimension dimension)
        {
            AddBaseDimension(dimension);
            uint pmiId = Program.GetEntityId(dimension);
            AddLinearTolerance(pmiId, dimension.GetTolerance());
        }
        private static void AddBaseRadiusDimension(BaseRadiusDimension dimension)
        {
            AddBaseDimension(dimension);
            uint pmiId = Program.GetEntityId(dimension);
            AddLinearTolerance(pmiId, dimension.GetTolerance());
        }
        private static void AddBaseVerticalDimension(BaseVerticalDimension dimension)
        {
            AddBaseDimension(dimension);
            uint pmiId = Program.GetEntityId(dimension);
            AddLinearTolerance(pmiId, dimension.GetTolerance());
        }

        /// <summary>
        /// Ordinate dimensions get base data and a linear tolerance; the origin case below gets no
        /// tolerance keys.
        /// </summary>
        private static void AddOrdinateDimension(OrdinateDimension dimension)
        {
            AddBaseDimension(dimension);
            uint pmiId = Program.GetEntityId(dimension);
            AddLinearTolerance(pmiId, dimension.GetTolerance());
        }
        /// <summary>
        /// Only the base dimension keys are written, so an ordinate origin has no tolerance keys.
        /// </summary>
        private static void AddOrdinateOriginDimension(OrdinateOriginDimension dimension)
        {
            AddBaseDimension(dimension);
        }

        /// <summary>
        /// Stores the label's index with the int overload and its text under "text". An array of
        /// text lines would be joined with newlines by the array overload.
        /// </summary>
        private static void AddPmiLabel(PmiLabel pmiLabel)
        {
            uint pmiId = Program.GetEntityId(pmiLabel);
            AddKeyValuePairToDictionary(pmiId, "index", pmiLabel.Index);
            AddKeyValuePairToDictionary(pmiId, "text", pmiLabel.GetText());
        }
        private static void AddPmiNote(PmiNote pmiNote)
        {
            uint pmiId = Program.GetEntityId(pmiNote);
            AddKeyValuePairToDictionary(pmiId, "index", pmiNote.Index);
            AddKeyValuePairToDictionary(pmiId, "text", pmiNote.GetText());
        }
        /// <summary>
        /// Writes the keys common to all dimensions: main and dual text joined with newlines, the
        /// computed size, appended text, and the driving, inspection and reference flags. Empty
        /// dual text leaves no "dualText" key, because the array overload skips empty results.
        /// </summary>
        private static void AddBaseDimension(NXOpen.Annotations.Dimension dimension)
        {
            uint pmiId = Program.GetEntityId(dimension);
            // Both text arrays come back through out parameters in a single call.
            dimension.GetDimensionText(out string[] mainText, out string[] dualText);
            AddKeyValuePairToDictionary(pmiId, "mainText", mainText);
            AddKeyValuePairToDictionary(pmiId, "dualText", dualText);
            // A computed size of 12.5 is stored as "12.5" whatever the thread culture.
            AddKeyValuePairToDictionary(pmiId, "computedSize", dimension.ComputedSize);
            AddAppendedText(pmiId, dimension.GetAppendedText());
            AddKeyValuePairToDictionary(pmiId, "isDrivingDimension", dimension.IsDriving());
            AddKeyValuePairToDictionary(pmiId, "isInspectionDimension", dimension.GetDimensionPreferences().IsInspectionDimension);
            AddKeyValuePairToDictionary(pmiId, "isReferenceDimension", dimension.GetDimensionPreferences().IsReferenceDimension);
        }

        /// <summary>
        /// Shared by Fcf and all dimensions, so the above, after, before and below keys mean the
        /// same thing in both. The argument must not be null, because its getters are called
        /// without a check.
        /// </summary>
        private static void AddAppendedText(uint pmiId, AppendedText appendedText)
        {
            AddKeyValuePairToDictionary(pmiId, "aboveText", appendedText.GetAboveText());
            AddKeyValuePairToDictionary(pmiId, "afterText", appendedText.GetAfterText());
            AddKeyValuePairToDictionary(pmiId, "beforeText", appendedText.GetBeforeText());
            AddKeyValuePairToDictionary(pmiId, "belowText", appendedText.GetBelowText());
        }
        /// <summary>
        /// Only datums and datum targets add keys here. Any other Gdt subtype keeps just pmiType
        /// and its user attributes.
        /// </summary>
        private static void AddGdt(Gdt gdt)
        {
            uint pmiId = Program.GetEntityId(gdt);
            if (gdt is BaseDatum)
            {
                var datum = (BaseDatum)gdt;
                AddKeyValuePairToDictionary(pmiId, "label", datum.Label);
            }
            else if (gdt is BaseDatumTarget)
            {
                var datumTarget = (BaseDatumTarget)gdt;
                AddKeyValuePairToDictionary(pmiId, "datumLabel", datumTarget.DatumLabel);
                AddKeyValuePairToDictionary(pmiId, "targetIndex", datumTarget.TargetIndex);
            }
        }

        /// <summary>
        /// Writes the geometric characteristic once per Fcf, then each frame's keys with a position
        /// prefix f0_, f1_ and so on. For example, the first frame gives "f0_primaryDatumLabel",
        /// "f0_tolerance" and "f0_toleranceZoneShape".
        /// </summary>
        private static void AddFcfFrameData(uint pmiId, FcfFrameData fcfFrameData)
        {
            using var scope = logger.BeginScope("AddFcfFrameData");
            if (fcfFrameData != null)
            {
                AddKeyValuePairToDictionary(pmiId, "geometricCharacteristic", Enum.GetName(typeof(GeometricCharacteristic), fcfFrameData.GeometricCharacteristic));
                logger.Log(LogLevel.Debug, "calling fcfFrameData.GetFrames");
                int i = 0;
                // The frame array is read for its Length right away, so the logged count and the
                // loop see the same frames.
                FcfFrame[] frames = fcfFrameData.GetFrames();
                logger.Log(LogLevel.Debug, "... returned " + frames.Length + " frames to process");
                foreach (FcfFrame frame in frames)
                {
                    logger.Log(LogLevel.Debug, "processing frame " + i.ToString());
                    // The prefix ends in an underscore, which AddMaterialConditionModifiers uses
                    // to choose a lower-case key.
                    string prefix = "f" + i++.ToString(CultureInfo.InvariantCulture) + "_";
                    AddMaterialConditionModifiers(prefix, pmiId, frame.GetMaterialConditionModifiers());
                    AddDatumReference(prefix + "primary", pmiId, frame.GetPrimaryDatumReference());
                    AddDatumReference(prefix + "secondary", pmiId, frame.GetSecondaryDatumReference());
                    AddDatumReference(prefix + "tertiary", pmiId, frame.GetTertiaryDatumReference());
                    AddKeyValuePairToDictionary(pmiId, prefix + "tolerance", frame.GetTolerance());
                    AddKeyValuePairToDictionary(pmiId, prefix + "toleranceZoneShape", Enum.GetName(typeof(ToleranceZoneShape), frame.ToleranceZoneShape));
                }
            }
        }
        /// <summary>
        /// Appends "DatumLabel" directly to the prefix: "f0_secondary" gives
        /// "f0_secondaryDatumLabel", and its modifiers become
        /// "f0_secondaryMaterialConditionModifier".
        /// </summary>
        private static void AddDatumReference(string prefix, uint pmiId, DatumReference datumReference)
        {
            AddKeyValuePairToDictionary(pmiId, prefix + "DatumLabel", datumReference.DatumLabel);
            AddMaterialConditionModifiers(prefix, pmiId, datumReference.GetMaterialConditionModifiers());
        }

        /// <summary>
        /// Builds one key per modifier from the prefix. An empty prefix gives
        /// "materialConditionModifier", a prefix ending in an underscore such as "f1_" gives
        /// "f1_materialConditionModifier", and any other prefix gets a capitalised
        /// "MaterialConditionModifier" appended.
        /// </summary>
        private static void AddMaterialConditionModifiers(string prefix, uint pmiId, MaterialConditionModifier[] mcms)
        {
            int i = 0;
            foreach (var mcm in mcms)
            {
                string result;
                if (string.IsNullOrEmpty(prefix))
                {
                    result = "materialConditionModifier";
                }
                else if (prefix.EndsWith("_"))
                {
                    result = prefix + "materialConditionModifier";
                }
                else
                {
                    result = prefix + "MaterialConditionModifier";
                }
                // The first modifier is left unnumbered and later ones get 1, 2 and so on. Three
                // modifiers on "f1_" give "f1_materialConditionModifier",
                // "f1_materialConditionModifier1" and "f1_materialConditionModifier2".
                if (i > 0)
                {
                    result = result + i.ToString(CultureInfo.InvariantCulture);
                }
                i++;
                AddKeyValuePairToDictionary(pmiId, result, Enum.GetName(typeof(MaterialConditionModifier), mcm));
            }

        }



        /// <summary>
        /// Records the tolerance type, decimal places and lower and upper limits in degrees.
        /// </summary>
        private static void AddAngularTolerance(uint pmiId, AngularTolerance angTol)
        {
            AddKeyValuePairToDictionary(pmiId, "toleranceType", Enum.GetName(typeof(ToleranceType), angTol.ToleranceType));
            AddKeyValuePairToDictionary(pmiId, "dimensionDecimalPlaces", angTol.DimensionDecimalPlaces);
            AddKeyValuePairToDictionary(pmiId, "lowerToleranceDegrees", angTol.GetLowerToleranceDegrees());
            AddKeyValuePairToDictionary(pmiId, "upperToleranceDegrees", angTol.GetUpperToleranceDegrees());
        }
        /// <summary>
        /// Records the tolerance type and the limit-and-fit keys in every case. The
        /// "lowerTolerance" and "upperTolerance" values are written only when partUnits is
        /// millimeters or inches, and then in the part's own unit.
        /// </summary>
        private static void AddLinearTolerance(uint pmiId, LinearTolerance linTol)
        {

            AddKeyValuePairToDictionary(pmiId, "toleranceType", Enum.GetName(typeof(ToleranceType), linTol.ToleranceType));
            // At most one of the two unit branches can apply, so the upper and lower keys are
            // written once at most per call.
            if (partUnits == BasePart.Units.Millimeters)
            {
                AddKeyValuePairToDictionary(pmiId, "lowerTolerance", linTol.GetLowerToleranceMm());
                AddKeyValuePairToDictionary(pmiId, "upperTolerance", linTol.GetUpperToleranceMm());
            }
            if (partUnits == BasePart.Units.Inches)
            {
                AddKeyValuePairToDictionary(pmiId, "lowerTolerance", linTol.GetLowerToleranceInches());
                AddKeyValuePairToDictionary(pmiId, "upperTolerance", linTol.GetUpperToleranceInches());
            }
            // These limit-and-fit keys are written whatever the units, even when the branches
            // above wrote no tolerance values.
            AddKeyValuePairToDictionary(pmiId, "limitFitAnsiHoleType", Enum.GetName(typeof(FitAnsiHoleType), linTol.LimitFitAnsiHoleType));
            AddKeyValuePairToDictionary(pmiId, "limitFitDeviation", linTol.LimitFitDeviation);
            AddKeyValuePairToDictionary(pmiId, "limitFitGrade", linTol.LimitFitGrade);
            AddKeyValuePairToDictionary(pmiId, "primaryDimensionDecimalPlaces", linTol.PrimaryDimensionDecimalPlaces);
        }
        /// <summary>
        /// Passes the item's ItemValue on to the string overload, so builder values of this type
        /// are stored as their text.
        /// </summary>
        private static void AddKeyValuePairToDictionary(uint id, String key, Value value)
        {
            AddKeyValuePairToDictionary(id, key, value.ItemValue);
        }
        /// <summary>
        /// The invariant culture gives a stable format, for example 1000 becomes "1000" in any
        /// locale.
        /// </summary>
        private static void AddKeyValuePairToDictionary(uint id, String key, int value)
        {
            AddKeyValuePairToDictionary(id, key, value.ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// The invariant culture always uses a dot, so 0.25 becomes "0.25" and never "0,25".
        /// </summary>
        private static void AddKeyValuePairToDictionary(uint id, String key, double value)
        {
            AddKeyValuePairToDictionary(id, key, value.ToString(CultureInfo.InvariantCulture));
        }
        private static void AddKeyValuePairToDictionary(uint id, String key, bool value)
        {
            AddKeyValuePairToDictionary(id, key, value.ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Joins the strings with newline separators and no trailing newline, because a separator
        /// is added only before the last element is reached. ["25.4", "REF"] becomes "25.4\nREF".
        /// An empty array, or all-empty strings, gives an empty result and no key at all; ["", "A"]
        /// is stored as "\nA".
        /// </summary>
        private static void AddKeyValuePairToDictionary(uint id, String key, String[] strings)
        {
            StringBuilder concat = new StringBuilder();
            int i = 0;
            foreach (var s in strings)
            {
                concat.Append(s);
                // The pre-increment compares the count of elements appended so far with the
                // length, so the separator is skipped after the last element.
                if (++i != strings.Length)
                {
                    concat.Append("\n");
                }
            }
            // Empty results are not stored, so a missing key means there was no text, not an empty
            // value.
            if (!String.IsNullOrEmpty(concat.ToString()))
            {
                AddKeyValuePairToDictionary(id, key, concat.ToString());
            }
        }
        /// <summary>
        /// The single place where values enter the map: every other overload ends here. It logs
        /// each pair at trace level, creates an entity's inner dictionary on that entity's first
        /// key, and keeps the first value of a key.
        /// </summary>
        private static void AddKeyValuePairToDictionary(uint id, String key, String value)
        {
            logger.Log(LogLevel.Trace, "\t\t" + key + "\t" + value);
            // The inner dictionary is created only on demand, so an entity appears in the map once
            // something has been written for it.
            if (!pmiIdToPmiAttributesMap.TryGetValue(id, out var KeyValues))
            {
                KeyValues = new Dictionary<string, string>();
                pmiIdToPmiAttributesMap.Add(id, KeyValues);
            }
            // A repeated key leaves the stored value unchanged and drops the new one.
            if (KeyValues.TryGetValue(key, out var original))
            {
                // Written to standard output, not through the logger, so these duplicate-key
                // notices do not appear in the logging scopes.
                Console.WriteLine("Already contains key " + key + " with value " + original + " instead of " + value);
                return;
            }
            KeyValues.Add(key, value);
        }

    }
}
