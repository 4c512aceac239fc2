// Stand-in for NX's NXOpen.dll: the display rules that several areas of NX share (layers, blank
// status, what a view shows), kept in one place so the NXOpen and UF calls answer alike.
//
// In the part file:
//   <Part workLayer="1">                       the work layer (1 when not given)
//     <LayerState layer="5" state="Hidden"/>   a layer's state (Selectable when not listed)
//     <Body layer="5" blanked="true"/>         an object's layer (1) and blank status (false)
//     <ModelingView layers="1 2" erased="10 11"/>   the layers a view shows (all visible layers of
//                                              the part when not given) and the objects erased in it
//     <Note view="30"/>                        an object that belongs to one view only
//   A traceline and its shape curve show only in the views whose explosion="" is the traceline's.
namespace NXOpen
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;

    public partial class BasePart
    {
        /// <summary>NX's layer states, in UF's numbering.</summary>
        internal const int Selectable = 1, WorkLayerState = 2, VisibleOnly = 3, HiddenState = 4;

        internal const int LayerCount = 256;

        internal int WorkLayerNumber
        {
            get => GetInt("workLayer", 1);
            set => Set("workLayer", value);
        }

        XElement LayerElement(int layer) =>
            Data.Elements("LayerState").FirstOrDefault(e => (int?)e.Attribute("layer") == layer);

        /// <summary>A layer's state: the work layer is WorkLayerState; others are listed or Selectable.</summary>
        internal int LayerStatus(int layer)
        {
            if (layer == WorkLayerNumber)
            {
                return WorkLayerState;
            }
            switch ((string)LayerElement(layer)?.Attribute("state"))
            {
                case "Hidden":
                    return HiddenState;
                case "Visible":
                    return VisibleOnly;
                default:
                    return Selectable;
            }
        }

        /// <summary>Sets a layer's state; WorkLayerState makes it the work layer.</summary>
        internal void SetLayerStatus(int layer, int status)
        {
            if (status == WorkLayerState)
            {
                WorkLayerNumber = layer;
                return;
            }
            var element = LayerElement(layer);
            if (element == null)
            {
                element = new XElement("LayerState", new XAttribute("layer", layer));
                Data.Add(element);
            }
            element.SetAttributeValue("state", status == HiddenState ? "Hidden" : status == VisibleOnly ? "Visible" : "Selectable");
        }

        internal bool LayerVisible(int layer) => LayerStatus(layer) != HiddenState;

        /// <summary>The objects of the part shown in views: displayable objects that are not parts of another object.</summary>
        internal IEnumerable<DisplayableObject> Displayables() =>
            Objects.OfType<DisplayableObject>().Where(o => o.Parent == null || o.Parent is Group);
    }

    public partial class DisplayableObject
    {
        internal int LayerNumber => GetInt("layer", 1);

        internal bool Blanked
        {
            get => GetBool("blanked");
            set => Set("blanked", value ? "true" : null);
        }

        /// <summary>The view the object belongs to alone, or null when it is a model object.</summary>
        internal View DependentView => Ref<View>("view");
    }

    public partial class View
    {
        /// <summary>The layers the view shows: its layers="" list, else every visible layer of the part.</summary>
        internal IEnumerable<int> ShownLayers() =>
            Has("layers") ? GetInts("layers") : Enumerable.Range(1, BasePart.LayerCount).Where(Home.LayerVisible);

        internal IEnumerable<NXObject> Erased() => Refs<NXObject>("erased");

        internal void Erase(NXObject obj) =>
            Set("erased", string.Join(" ", GetInts("erased").Select(i => (uint)i).Concat(new[] { obj.Id }).Distinct().Select(i => i.ToString(CultureInfo.InvariantCulture))));

        /// <summary>The objects that belong to this view alone.</summary>
        internal IEnumerable<DisplayableObject> Dependents() => Home.Displayables().Where(o => o.DependentView == this);

        /// <summary>
        /// What the view shows: objects on a layer it shows, not blanked, not erased in it, not
        /// belonging to another view, and not tracelines (or their shapes) of another explosion.
        /// </summary>
        internal IEnumerable<DisplayableObject> Shown()
        {
            var layers = new HashSet<int>(ShownLayers());
            var erased = new HashSet<NXObject>(Erased());
            return Home.Displayables().Where(o => layers.Contains(o.LayerNumber) && !o.Blanked && !erased.Contains(o)
                && (o.DependentView == null || o.DependentView == this) && InExplosion(o));
        }

        /// <summary>Whether the object is no traceline or traceline shape, or one of this view's explosion.</summary>
        bool InExplosion(DisplayableObject o)
        {
            var traceline = o as Traceline ?? Home.All<Traceline>().FirstOrDefault(t => t.Ref<Curve>("shape") == o);
            return traceline == null || traceline.Ref<Assemblies.Explosion>("explosion") == Ref<Assemblies.Explosion>("explosion");
        }
    }
}
