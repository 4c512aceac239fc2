namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// The kind of an NX entity, as Program.GetNXEntityType tells it and as the data sent to Core
    /// records it. The files name the same kind in several spellings; each spelling below is the
    /// same value as the k-name that GetNXEntityType returns for that kind, so a comparison under
    /// any spelling sees the same kind:
    /// <list type="bullet">
    /// <item>face: kFace, Face, FACE</item>
    /// <item>edge: kEdge, Edge, EDGE</item>
    /// <item>component: kComponent, Component, COMPONENT, component</item>
    /// <item>body: kBody, Body, BODY, body</item>
    /// <item>point: kPoint, Point, POINT</item>
    /// <item>curve: kCurve, Curve, CURVE, CurveOrEdge (the curves of a composite PMI are stored
    /// under CurveOrEdge and looked up under the curve's own type)</item>
    /// <item>datum axis: kAxis, Axis, AXIS, DatumAxis</item>
    /// <item>datum plane: kPlane, DatumPlane, PLANE, CoordinateSystem (AddPmiAssociation logs
    /// this case as a datum plane and re-types planes of a datum CSYS)</item>
    /// <item>datum CSYS: kCsys, CSYS, DatumCSys, CsysReference (an axis or plane of a datum CSYS
    /// is re-typed to this kind under the CSYS feature's id)</item>
    /// <item>annotation: kAnnotation, Annotation, Note, directionalPMI (a composite PMI's view
    /// list is stored under Note and read under Annotation and directionalPMI)</item>
    /// <item>displayed instance of a tolerance feature: kPMI, Pmi, datums</item>
    /// <item>body feature: kBodyFeature, BodyFeature, MODEL</item>
    /// <item>faceted body: kDesignFeatureBody, FacetedBody</item>
    /// <item>occurrence body: OccurrenceBody, NonCadGeometry (an occurrence whose prototype is
    /// geometry in another part)</item>
    /// <item>occurrence PMI or datum: OccurrenceDirectionalPMI, Assembly (an occurrence whose
    /// prototype is an annotation)</item>
    /// <item>no known kind: kOther, unknownType, NULL</item>
    /// <item>Dimension and INDIRECT_COMPONENT are kinds of their own.</item>
    /// </list>
    /// </summary>
    public enum NXEntityType
    {
        kOther = 0,
        unknownType = kOther,
        NULL = kOther,

        kFace = 1,
        Face = kFace,
        FACE = kFace,

        kEdge = 2,
        Edge = kEdge,
        EDGE = kEdge,

        kComponent = 3,
        Component = kComponent,
        COMPONENT = kComponent,
        component = kComponent,

        kBody = 4,
        Body = kBody,
        BODY = kBody,
        body = kBody,

        kPoint = 5,
        Point = kPoint,
        POINT = kPoint,

        kCurve = 6,
        Curve = kCurve,
        CURVE = kCurve,
        CurveOrEdge = kCurve,

        kAxis = 7,
        Axis = kAxis,
        AXIS = kAxis,
        DatumAxis = kAxis,

        kPlane = 8,
        DatumPlane = kPlane,
        PLANE = kPlane,
        CoordinateSystem = kPlane,

        kCsys = 9,
        CSYS = kCsys,
        DatumCSys = kCsys,
        CsysReference = kCsys,

        kAnnotation = 10,
        Annotation = kAnnotation,
        Note = kAnnotation,
        directionalPMI = kAnnotation,

        kPMI = 11,
        Pmi = kPMI,
        datums = kPMI,

        kBodyFeature = 12,
        BodyFeature = kBodyFeature,
        MODEL = kBodyFeature,

        kDesignFeatureBody = 13,
        FacetedBody = kDesignFeatureBody,

        OccurrenceBody = 14,
        NonCadGeometry = OccurrenceBody,

        OccurrenceDirectionalPMI = 15,
        Assembly = OccurrenceDirectionalPMI,

        Dimension = 16,

        INDIRECT_COMPONENT = 17,
    }
}
