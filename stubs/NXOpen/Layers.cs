// Stand-in for NX's NXOpen.dll: layers and layer categories (NXOpen.Layer). Layer states, the
// work layer and what a view shows follow the shared display rules of Display.cs.
//
// In the part file:
//   <Category id="50" name="PARTS" memberLayers="1 2 3"/>   a layer category and its layers
namespace NXOpen.Layer
{
    using System.Collections.Generic;
    using System.Linq;
    using NXOpen;

    /// <summary>A layer's state, in UF's numbering of layer states.</summary>
    public enum State
    {
        Selectable = BasePart.Selectable,
        WorkLayer = BasePart.WorkLayerState,
        Visible = BasePart.VisibleOnly,
        Hidden = BasePart.HiddenState
    }

    public struct StateInfo
    {
        public int Layer;
        public State State;
    }

    public partial class Category
    {
        public int[] GetMemberLayers() => GetInts("memberLayers");
    }

    public partial class CategoryCollection
    {
        internal override IEnumerable<TaggedObject> Items() => Home.All<Category>();

        public Category[] ToArray() => Home.All<Category>().ToArray();
    }

    public partial class LayerManager
    {
        public int WorkLayer => Home.WorkLayerNumber;

        public State GetState(int layer) => (State)Home.LayerStatus(layer);

        public void SetState(int layer, State state) => Home.SetLayerStatus(layer, (int)state);

        public void ChangeStates(StateInfo[] stateInfos)
        {
            foreach (var info in stateInfos)
            {
                SetState(info.Layer, info.State);
            }
        }

        /// <summary>The part's displayable objects (their faces and edges too) on the layer.</summary>
        public NXObject[] GetAllObjectsOnLayer(int layer) =>
            Home.Objects.OfType<DisplayableObject>().Where(o => o.LayerNumber == layer).ToArray();

        /// <summary>Every layer, Visible when the view shows it, else Hidden.</summary>
        public void GetVisibilitiesInView(View view, ref StateInfo[] visibilities)
        {
            var shown = new HashSet<int>(view.ShownLayers());
            visibilities = Enumerable.Range(1, BasePart.LayerCount)
                .Select(layer => new StateInfo { Layer = layer, State = shown.Contains(layer) ? State.Visible : State.Hidden })
                .ToArray();
        }
    }
}

namespace NXOpen
{
    using NXOpen.Layer;

    public partial class BasePart
    {
        public CategoryCollection LayerCategories => new CategoryCollection { Home = this };

        public LayerManager Layers => new LayerManager { Data = Data, Home = this };
    }
}
