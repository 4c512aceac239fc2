// Stand-in for NX's NXOpen.dll: features (NXOpen.Features): their history data, the entities and
// faces they made, flat patterns and master cuts.
//
// In the part file (Feature, BodyFeature, Extrude, DatumCsys, PointFeature, MasterCut, FlatPattern):
//   <BodyFeature id="12" name="EXTRUDE(3)" timestamp="3" suppressed="true" entities="10" faces="11 13"/>
//   <Body id="10" feature="12"/>              a body may name its feature instead
//   <MasterCut id="60" cutView="30" materialOutsideLoop="true"/>
//   <FlatPattern id="70" curves="71 72" annotations="80">
//     <ExteriorCurves flatPatternObject="71" flatSolidObject="15"/>
//     <AddedTopGeometry flatPatternObject="72" flatSolidObject="16" formedBodyObject="17"/>
//   </FlatPattern>
// - timestamp: the feature's place in the part's history; when not given, its place among the
//   part's features in the file (from 1). suppressed is false when not given.
// - name: the feature's name; when it has none, GetFeatureName gives the class name and timestamp.
// - faces: the faces the feature made; when not given, the faces of the bodies among its entities.
// - A flat pattern's data items are plain child elements, one per item, named after the getter
//   (AddedBottomGeometry, AddedTopGeometry, BendDownCenterLines, BendTangentLines,
//   BendUpCenterLines, ExteriorCurves, InnerMoldLines, InteriorCutoutCurves, InteriorFeatureCurves,
//   JoggleLines, LighteningHoleCenters, OuterMoldLines, ToolMarkers), with the ids of their objects.
namespace NXOpen.Features
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;
    using NXOpen;

    public partial class Feature
    {
        public bool Suppressed => GetBool("suppressed");

        public int Timestamp => Has("timestamp") ? GetInt("timestamp") : Home.All<Feature>().ToList().IndexOf((Feature)PrototypeObject ?? this) + 1;

        public string GetFeatureName() => Name.Length > 0 ? Name : GetType().Name + "(" + Timestamp.ToString(CultureInfo.InvariantCulture) + ")";

        public NXObject[] GetEntities() => Refs<NXObject>("entities").Select(InContext).ToArray();

        public Face[] GetFaces() => Has("faces")
            ? Refs<Face>("faces").Select(InContext).ToArray()
            : GetEntities().OfType<Body>().SelectMany(b => b.Kids<Face>()).ToArray();

        /// <summary>Rolls the part back to this feature: the stand-in keeps no feature history, so nothing changes.</summary>
        public void MakeCurrentFeature()
        {
        }
    }

    public partial class FeatureCollection
    {
        internal override IEnumerable<TaggedObject> Items() => Home.All<Feature>();

        public Feature[] GetFeatures() => Home.All<Feature>().ToArray();

        /// <summary>The feature the body names (feature=""), else the feature whose entities include the body.</summary>
        public Feature GetAssociatedFeature(NXObject body)
        {
            var prototype = body.PrototypeObject ?? body;
            var feature = prototype.Ref<Feature>("feature")
                ?? prototype.Home.All<Feature>().FirstOrDefault(f => f.Refs<NXObject>("entities").Contains(prototype));
            return body.InContext(feature);
        }

        /// <summary>A builder that reads the master cut's values.</summary>
        public MasterCutBuilder CreateMasterCutBuilder(MasterCut masterCut) => new MasterCutBuilder { Data = masterCut.Data, Home = masterCut.Home };
    }

    public partial class MasterCutBuilder
    {
        public ModelingView CutView => Ref<ModelingView>("cutView");

        public bool MaterialOutsideLoop => GetBool("materialOutsideLoop");
    }

    public partial class FlatPattern
    {
        public partial struct ObjectDataGeneral
        {
            public NXObject FlatPatternObject;
            public NXObject FlatSolidObject;
            public NXObject FormedBodyObject;
        }

        public partial struct ObjectDataEdge
        {
            public NXObject FlatPatternObject;
            public NXObject FlatSolidObject;
        }

        public partial struct ObjectDataFace
        {
            public NXObject FlatPatternObject;
            public NXObject FlatSolidObject;
            public NXObject FormedBodyObject;
        }

        public partial struct ObjectDataCsys
        {
            public NXObject FlatPatternObject;
            public NXObject FlatSolidObject;
            public NXObject FormedBodyObject;
        }

        public Curve[] GetCurves() => Refs<Curve>("curves").Select(InContext).ToArray();

        public NXObject[] GetAnnotations() => Refs<NXObject>("annotations").Select(InContext).ToArray();

        /// <summary>The object whose id an attribute of a data item holds, or null.</summary>
        NXObject ObjectOf(XElement item, string name)
        {
            string id = (string)item.Attribute(name);
            return id == null ? null : InContext(Home.Find(uint.Parse(id, CultureInfo.InvariantCulture)) as NXObject);
        }

        ObjectDataGeneral[] General(string name) => Data.Elements(name).Select(e => new ObjectDataGeneral
        {
            FlatPatternObject = ObjectOf(e, "flatPatternObject"),
            FlatSolidObject = ObjectOf(e, "flatSolidObject"),
            FormedBodyObject = ObjectOf(e, "formedBodyObject")
        }).ToArray();

        ObjectDataEdge[] Edges(string name) => Data.Elements(name).Select(e => new ObjectDataEdge
        {
            FlatPatternObject = ObjectOf(e, "flatPatternObject"),
            FlatSolidObject = ObjectOf(e, "flatSolidObject")
        }).ToArray();

        ObjectDataFace[] Faces(string name) => Data.Elements(name).Select(e => new ObjectDataFace
        {
            FlatPatternObject = ObjectOf(e, "flatPatternObject"),
            FlatSolidObject = ObjectOf(e, "flatSolidObject"),
            FormedBodyObject = ObjectOf(e, "formedBodyObject")
        }).ToArray();

        ObjectDataCsys[] Csys(string name) => Data.Elements(name).Select(e => new ObjectDataCsys
        {
            FlatPatternObject = ObjectOf(e, "flatPatternObject"),
            FlatSolidObject = ObjectOf(e, "flatSolidObject"),
            FormedBodyObject = ObjectOf(e, "formedBodyObject")
        }).ToArray();

        public void GetAddedBottomGeometry(ref ObjectDataGeneral[] data) => data = General("AddedBottomGeometry");

        public void GetAddedTopGeometry(ref ObjectDataGeneral[] data) => data = General("AddedTopGeometry");

        public void GetBendTangentLines(ref ObjectDataEdge[] data) => data = Edges("BendTangentLines");

        public void GetBendDownCenterLines(ref ObjectDataFace[] data) => data = Faces("BendDownCenterLines");

        public void GetBendUpCenterLines(ref ObjectDataFace[] data) => data = Faces("BendUpCenterLines");

        public void GetExteriorCurves(ref ObjectDataEdge[] data) => data = Edges("ExteriorCurves");

        public void GetInnerMoldLines(ref ObjectDataFace[] data) => data = Faces("InnerMoldLines");

        public void GetInteriorCutoutCurves(ref ObjectDataEdge[] data) => data = Edges("InteriorCutoutCurves");

        public void GetInteriorFeatureCurves(ref ObjectDataEdge[] data) => data = Edges("InteriorFeatureCurves");

        public void GetJoggleLines(ref ObjectDataEdge[] data) => data = Edges("JoggleLines");

        public void GetLighteningHoleCenters(ref ObjectDataFace[] data) => data = Faces("LighteningHoleCenters");

        public void GetOuterMoldLines(ref ObjectDataFace[] data) => data = Faces("OuterMoldLines");

        public void GetToolMarkers(ref ObjectDataCsys[] data) => data = Csys("ToolMarkers");
    }
}

namespace NXOpen
{
    using NXOpen.Features;

    public partial class BasePart
    {
        public FeatureCollection Features => new FeatureCollection { Home = this };
    }
}
