// Stand-in for NX's NXOpen.dll: assemblies (NXOpen.Assemblies): components, their tree, constraints
// and instance attributes, explosions.
//
// In the part file:
//   <Component id="5" name="WHEEL_1" file="wheel.prt" referenceSet="MODEL" displayName="wheel"
//              isFixed="true" origin="x y z" matrix="9 doubles">
//     <Attribute title="UG GEOMETRY" instance="true" value=""/>   an instance attribute
//     <ComponentConstraint id="7" name="TOUCH(1)" constraintType="Touch"/>
//     <Component .../>                      a component nested in this one, in the same file
//   </Component>
//   <Explosion id="40" name="Explosion 1">
//     <ExplodedComponent id="41" component="5"/>
//   </Explosion>
// - A Component element is a child of the Part element (a top component) or of another Component
//   element. Its file is loaded as the component's part (see PartCollection); displayName is the
//   file's name without extension when not given; isFixed is false when not given.
// - A component's attributes (GetUserAttributes, Get...Attribute) are its own, instance ones
//   included, then those of its part.
// - The part's root component stands for the part itself (it reads the Part element); its children
//   are the part's top components. A component's children are its nested Component elements and
//   the occurrences, in it, of the top components of its own part.
namespace NXOpen.Assemblies
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using NXOpen;
    using NXOpen.Positioning;

    public partial class Component
    {
        /// <summary>The part this component is the root component of, else null.</summary>
        internal Part RootOf;

        /// <summary>The part of the component: the part itself for a root, else the loaded part of its element.</summary>
        internal Part ComponentPart => RootOf ?? ((Component)PrototypeObject ?? this).LoadedPart;

        /// <summary>The part of the component, or null when its file is not loaded.</summary>
        public override INXObject Prototype => ComponentPart;

        /// <summary>The root has none; a top component has its part's root; others the component they are in.</summary>
        public new Component Parent
        {
            get
            {
                if (RootOf != null)
                {
                    return null;
                }
                if (base.Parent is Component outer)
                {
                    return InContext(outer);
                }
                return Component ?? Home.ComponentAssembly.RootComponent;
            }
        }

        public string DisplayName
        {
            get
            {
                string file = Get("file") ?? ComponentPart?.FullPath;
                return Get("displayName") ?? (file == null ? Name : Path.GetFileNameWithoutExtension(file));
            }
        }

        public bool IsFixed => GetBool("isFixed");

        /// <summary>The occurrence children: the root's are the part's top components themselves.</summary>
        internal IEnumerable<Component> Children()
        {
            var tops = ComponentPart?.All<Component>().Where(c => !(((TaggedObject)c).Parent is Component)) ?? Enumerable.Empty<Component>();
            return RootOf != null ? tops : Kids<Component>().Concat(tops.Select(OccurrenceOf));
        }

        public Component[] GetChildren() => Children().ToArray();

        public ComponentConstraint[] GetConstraints() => Kids<ComponentConstraint>().ToArray();

        /// <summary>The value of an instance attribute of the component (the index of an array attribute is not kept).</summary>
        public string GetInstanceStringUserAttribute(string title, int index) =>
            (string)Data.Elements("Attribute").FirstOrDefault(a => (string)a.Attribute("title") == title && (string)a.Attribute("instance") == "true")?.Attribute("value")
            ?? throw new NXException("Instance attribute " + title + " not found on " + this, 512008);
    }

    public partial class ComponentAssembly
    {
        Component root;

        /// <summary>The part's root component, or null when the part has no components.</summary>
        public Component RootComponent
        {
            get
            {
                var part = (Part)Home;
                if (root == null && part.All<Component>().Any())
                {
                    root = new Component { Data = part.Data, Home = part, Id = part.Id, RootOf = part };
                }
                return root;
            }
        }

        /// <summary>The component of this assembly's part that a component of its parent is an occurrence of (null if none).</summary>
        public Component MapComponentFromParent(Component component)
        {
            var prototype = (Component)component.PrototypeObject ?? component;
            return prototype.Home == Home && prototype.RootOf == null ? prototype : null;
        }

        /// <summary>The components of this assembly's tree that are the given component or occurrences of it.</summary>
        public Component[] MapComponentsFromSubassembly(Component component)
        {
            var found = new List<Component>();
            void Walk(Component c)
            {
                if (c == component || c.PrototypeObject == component)
                {
                    found.Add(c);
                }
                foreach (var child in c.Children())
                {
                    Walk(child);
                }
            }
            if (RootComponent != null)
            {
                Walk(RootComponent);
            }
            return found.ToArray();
        }
    }

    public partial class ExplodedComponent
    {
        public Component GetComponent() => InContext(Ref<Component>("component"));
    }
}

namespace NXOpen
{
    using NXOpen.Assemblies;

    public partial class BasePart
    {
        ComponentAssembly componentAssembly;

        public ComponentAssembly ComponentAssembly => componentAssembly ??= new ComponentAssembly { Data = Data, Home = this };
    }
}
