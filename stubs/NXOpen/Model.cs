// Stand-in for NX's NXOpen.dll (NX is the CAD host, which can't run here): the object model
// that every other file of this folder answers from. It holds only what the translator calls.
//
// The part file format of this stand-in (a plain XML file, any extension):
//
//   <Part units="Millimeters">                      the root is the part itself
//     <Attribute title="Material" type="String" value="Steel"/>
//     <Body id="10" name="BLOCK" layer="1">          an element named after an NXOpen class is an
//       <Face id="11" journal="FACE 1 {...}"/>       object of that class; child objects belong to
//     </Body>                                        their parent (the faces of the body)
//     <Point id="20" coordinates="1 2 3" layer="2"/>
//     <ModelingView id="30" name="Top" layers="1 2"/>
//   </Part>
//
// - The element's name is the class's short name (Body, PmiNote, ModelingView, ...); a class whose
//   short name is not unique is written with its full name in a type="" attribute.
// - id="N" is the object's persistent id in its part (what UF_TAG_ask_handle_of_tag gives); an
//   object without one gets the next free number when the part is read.
// - The element's attributes are the object's values, each read by the member of the same name
//   (name, layer, color, blanked, coordinates="x y z", ...). References to other objects of the
//   same part are ids: feature="12", objects="3 4 5".
// - <Attribute title= type= value= [user="true"] [instance="true"]/> children hold the NX
//   attributes of the enclosing object. Other children that are not classes are plain data read by
//   their parent's members.
// - Whatever the code sets is written back into the element, so SaveAs writes the part as it is.
namespace NXOpen
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using NXOpen.Utilities;

    /// <summary>A session-wide handle of an object: unique within the session, 0 is none.</summary>
    public enum Tag : uint
    {
        Null = 0
    }

    public partial class TaggedObject
    {
        /// <summary>The object whose element holds this object's element, if any.</summary>
        internal TaggedObject Parent;

        internal uint Id;

        public Tag Tag { get; internal set; }

        internal TaggedObject()
        {
            Tag = Session.GetSession().Register(this);
        }

        /// <summary>The objects read from the child elements.</summary>
        internal IEnumerable<T> Kids<T>()
        {
            var occurrence = this as NXObject;
            var prototype = occurrence?.PrototypeObject ?? this;
            return Home.Objects.Where(o => o.Parent == prototype)
                .Select(o => occurrence != null && o is NXObject kid ? occurrence.InContext(kid) : o).OfType<T>();
        }
    }

    /// <summary>Reads and writes the stand-in's part files.</summary>
    internal static class Model
    {
        static Dictionary<string, Type> classes;

        internal static string[] Words(string text) =>
            (text ?? "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

        internal static double[] Doubles(string text) =>
            Words(text).Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();

        internal static string Join(IEnumerable<double> values) =>
            string.Join(" ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

        /// <summary>The class an element stands for, or null for a plain data element.</summary>
        internal static Type ClassOf(XElement element)
        {
            if (classes == null)
            {
                var all = typeof(Model).Assembly.GetTypes()
                    .Where(t => t.IsClass && !t.IsAbstract && typeof(TaggedObject).IsAssignableFrom(t) && !typeof(BasePart).IsAssignableFrom(t));
                classes = all.GroupBy(t => t.Name).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.First());
                foreach (var t in all)
                {
                    classes[t.FullName] = t;
                }
            }
            string name = (string)element.Attribute("type") ?? element.Name.LocalName;
            return classes.TryGetValue(name, out var type) ? type : null;
        }

        /// <summary>Makes the object for an element and the objects of its children.</summary>
        internal static TaggedObject Build(BasePart part, XElement element, TaggedObject parent)
        {
            var type = ClassOf(element);
            if (type == null)
            {
                return null;
            }
            var obj = (TaggedObject)Activator.CreateInstance(type, true);
            part.Adopt(obj, element, parent);
            foreach (var child in element.Elements())
            {
                Build(part, child, obj);
            }
            return obj;
        }
    }

    public partial class BasePart
    {
        internal string FilePath;
        internal XDocument Document;
        internal readonly List<TaggedObject> Objects = new List<TaggedObject>();
        readonly Dictionary<uint, TaggedObject> byId = new Dictionary<uint, TaggedObject>();
        uint lastId;

        /// <summary>Reads a part file: the root element is the part, every class element an object.</summary>
        internal void Read(string path)
        {
            FilePath = Path.GetFullPath(path);
            Document = XDocument.Load(FilePath);
            Data = Document.Root;
            Home = this;
            lastId = Data.Descendants().Select(e => (uint?)e.Attribute("id") ?? 0).DefaultIfEmpty(0u).Max();
            Id = (uint?)Data.Attribute("id") ?? 0;
            foreach (var child in Data.Elements())
            {
                Model.Build(this, child, null);
            }
        }

        /// <summary>Registers an object of this part under its id (a new id when it has none).</summary>
        internal void Adopt(TaggedObject obj, XElement element, TaggedObject parent)
        {
            obj.Data = element;
            obj.Home = this;
            obj.Parent = parent;
            uint? id = (uint?)element.Attribute("id");
            if (id == null)
            {
                id = ++lastId;
                element.SetAttributeValue("id", id);
            }
            obj.Id = id.Value;
            byId[obj.Id] = obj;
            Objects.Add(obj);
        }

        /// <summary>Adds a new object to the part, as a child element of the parent's or the part's.</summary>
        internal T Create<T>(XElement element, TaggedObject parent = null) where T : TaggedObject
        {
            (parent?.Data ?? Data).Add(element);
            var obj = (T)Activator.CreateInstance(typeof(T), true);
            Adopt(obj, element, parent);
            return obj;
        }

        /// <summary>Removes an object, its children and its element from the part.</summary>
        internal void Remove(TaggedObject obj)
        {
            foreach (var kid in Objects.Where(o => o.Parent == obj).ToList())
            {
                Remove(kid);
            }
            Objects.Remove(obj);
            byId.Remove(obj.Id);
            obj.Data.Remove();
            Session.GetSession().Unregister(obj);
        }

        internal TaggedObject Find(uint id) => byId.TryGetValue(id, out var obj) ? obj : null;

        /// <summary>The objects of the part of a kind, in the order of the file.</summary>
        internal IEnumerable<T> All<T>() => Objects.OfType<T>();

        internal void Write(string path)
        {
            Document.Save(path);
            FilePath = Path.GetFullPath(path);
        }
    }

    public partial class Session
    {
        readonly Dictionary<Tag, TaggedObject> objects = new Dictionary<Tag, TaggedObject>();
        uint lastTag;

        internal Tag Register(TaggedObject obj)
        {
            var tag = (Tag)(++lastTag);
            objects[tag] = obj;
            return tag;
        }

        internal void Unregister(TaggedObject obj) => objects.Remove(obj.Tag);

        internal TaggedObject Lookup(Tag tag) => objects.TryGetValue(tag, out var obj) ? obj : null;

        /// <summary>Objects created after this count of tags were made after a mark was set.</summary>
        internal uint TagCount => lastTag;

        internal IEnumerable<TaggedObject> Registered => objects.Values;
    }
}

namespace NXOpen.Utilities
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;
    using NXOpen;

    /// <summary>
    /// Base of every object of the stand-in: where it reads its values from (an element of a part
    /// file, or of a transient object) and the part it belongs to.
    /// </summary>
    public partial class NXRemotableObject
    {
        internal XElement Data;

        internal BasePart Home;

        internal bool Has(string name) => Data?.Attribute(name) != null;

        internal string Get(string name, string otherwise = null) => Data?.Attribute(name)?.Value ?? otherwise;

        internal void Set(string name, object value) =>
            Data.SetAttributeValue(name, value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));

        internal double GetDouble(string name, double otherwise = 0) =>
            Has(name) ? double.Parse(Get(name), CultureInfo.InvariantCulture) : otherwise;

        internal int GetInt(string name, int otherwise = 0) =>
            Has(name) ? int.Parse(Get(name), CultureInfo.InvariantCulture) : otherwise;

        internal bool GetBool(string name, bool otherwise = false) =>
            Has(name) ? bool.Parse(Get(name)) : otherwise;

        internal T GetEnum<T>(string name, T otherwise = default) where T : struct =>
            Has(name) ? (T)Enum.Parse(typeof(T), Get(name), true) : otherwise;

        internal double[] GetDoubles(string name) => Model.Doubles(Get(name));

        internal int[] GetInts(string name) =>
            Model.Words(Get(name)).Select(w => int.Parse(w, CultureInfo.InvariantCulture)).ToArray();

        internal Point3d GetPoint(string name)
        {
            var v = GetDoubles(name);
            return v.Length == 3 ? new Point3d(v[0], v[1], v[2]) : new Point3d(0, 0, 0);
        }

        /// <summary>The points of a list of coordinates "x y z x y z ...".</summary>
        internal Point3d[] GetPoints(string name)
        {
            var v = GetDoubles(name);
            return Enumerable.Range(0, v.Length / 3).Select(i => new Point3d(v[3 * i], v[3 * i + 1], v[3 * i + 2])).ToArray();
        }

        /// <summary>The object of the same part whose id the attribute holds, or null.</summary>
        internal T Ref<T>(string name) where T : TaggedObject => Refs<T>(name).FirstOrDefault();

        /// <summary>The objects of the same part whose ids the attribute lists.</summary>
        internal T[] Refs<T>(string name) where T : TaggedObject =>
            Model.Words(Get(name)).Select(w => Home.Find(uint.Parse(w, CultureInfo.InvariantCulture))).OfType<T>().ToArray();

        /// <summary>The first plain child element of that name, or null.</summary>
        internal XElement Child(string name) => Data?.Element(name);

        /// <summary>A transient object that reads from a plain child element (null when there is none).</summary>
        internal T Transient<T>(string name) where T : NXRemotableObject, new()
        {
            var element = Child(name);
            return element == null ? null : new T { Data = element, Home = Home };
        }

        /// <summary>Transient objects for every plain child element of that name.</summary>
        internal T[] Transients<T>(string name) where T : NXRemotableObject, new() =>
            Data == null ? new T[0] : Data.Elements(name).Select(e => new T { Data = e, Home = Home }).ToArray();
    }
}

namespace NXOpen
{
    public struct Point3d
    {
        public double X;
        public double Y;
        public double Z;

        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public override string ToString() => "(" + X + "," + Y + "," + Z + ")";
    }
}
