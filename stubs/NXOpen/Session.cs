// Stand-in for NX's NXOpen.dll: the session, its parts and their loading and saving, the
// licence manager (which stands for NX's licence server and always refuses), and what every
// NX object has (names, attributes, occurrences).
namespace NXOpen
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;
    using NXOpen.Assemblies;
    using NXOpen.Utilities;

    public partial class Session
    {
        static Session theSession;

        public enum MarkVisibility
        {
            Invisible,
            Visible
        }

        /// <summary>An undo mark's number; 0 is none.</summary>
        public enum UndoMarkId : uint
        {
        }

        /// <summary>For each undo mark, the state of the session when it was set.</summary>
        readonly Dictionary<UndoMarkId, UndoState> marks = new Dictionary<UndoMarkId, UndoState>();
        uint lastMark;

        Session()
        {
            Parts = new PartCollection();
        }

        public static Session GetSession() => theSession ??= new Session();

        public PartCollection Parts { get; }

        public LicenseManager LicenseManager { get; } = new LicenseManager();

        public PvtransManager PvtransManager { get; } = new PvtransManager();

        public Update UpdateManager { get; } = new Update();

        public UndoMarkId SetUndoMark(MarkVisibility visibility, string name)
        {
            var mark = (UndoMarkId)(++lastMark);
            marks[mark] = Mark();
            return mark;
        }

        /// <summary>Removes every object made after the mark was set.</summary>
        public void UndoToMark(UndoMarkId mark, string name) => UndoTo(marks[mark]);

        public void DeleteUndoMark(UndoMarkId mark, string name) => marks.Remove(mark);

        /// <summary>
        /// What an undo goes back to: the objects made so far (by their tags) and every element
        /// of the loaded parts with its values and children. Objects removed after the mark are
        /// not brought back.
        /// </summary>
        internal sealed class UndoState
        {
            internal uint TagCount;
            internal List<(XElement element, XAttribute[] attributes, XNode[] nodes)> Elements;
        }

        internal UndoState Mark() => new UndoState
        {
            TagCount = TagCount,
            Elements = Parts.ToArray().SelectMany(p => p.Document.Root.DescendantsAndSelf())
                .Select(e => (e, e.Attributes().Select(a => new XAttribute(a)).ToArray(), e.Nodes().ToArray())).ToList()
        };

        /// <summary>Removes every object made after the mark and puts back the values and children the elements had.</summary>
        internal void UndoTo(UndoState state)
        {
            foreach (var obj in Registered.Where(o => (uint)o.Tag > state.TagCount && o.Home != null).ToList())
            {
                // Removing an object removes its children too, so a child may be gone already.
                if (obj.Home.Objects.Contains(obj))
                {
                    obj.Home.Remove(obj);
                }
            }
            foreach (var (element, attributes, nodes) in state.Elements)
            {
                element.ReplaceAttributes(attributes);
                element.ReplaceNodes(nodes);
            }
        }
    }

    /// <summary>NX's licence server: it refuses every reservation.</summary>
    public partial class LicenseManager
    {
        public void Reserve(string licenseName, object context)
        {
            throw new NXException("No license available for " + licenseName + ": the license server refused the request", 1200009);
        }

        public void ReleaseAll(object context)
        {
        }
    }

    public partial class NXException
    {
        public NXException(string message, int errorCode = 0) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    public partial class Update
    {
        public enum Option
        {
            Now,
            Later
        }

        public int DoUpdate(Session.UndoMarkId mark) => 0;
    }

    public partial class TaggedObjectCollection : IEnumerable
    {
        /// <summary>The objects the collection holds, from its part.</summary>
        internal virtual IEnumerable<TaggedObject> Items() => Enumerable.Empty<TaggedObject>();

        public IEnumerator GetEnumerator() => Items().ToList().GetEnumerator();
    }

    public partial class PartCollection
    {
        readonly List<Part> parts = new List<Part>();

        public enum SdpsStatus
        {
            Success
        }

        public LoadOptions LoadOptions { get; } = new LoadOptions();

        public SaveOptions SaveOptions { get; } = new SaveOptions();

        public Part Work { get; private set; }

        public Part Display { get; private set; }

        internal override IEnumerable<TaggedObject> Items() => parts;

        public Part[] ToArray() => parts.ToArray();

        /// <summary>Opens a part file and the part files of its components.</summary>
        public Part Open(string fileName, out PartLoadStatus loadStatus)
        {
            loadStatus = new PartLoadStatus();
            var part = Load(fileName, loadStatus);
            Work ??= part;
            Display ??= part;
            return part;
        }

        public Part OpenDisplay(string fileName, out PartLoadStatus loadStatus)
        {
            var part = Open(fileName, out loadStatus);
            Work = Display = part;
            return part;
        }

        public SdpsStatus SetDisplay(Part part, bool useCurrentReferenceSets, bool compareVersions, out PartLoadStatus loadStatus)
        {
            loadStatus = new PartLoadStatus();
            Work = Display = part;
            return SdpsStatus.Success;
        }

        public void SetWork(Part part) => Work = part;

        public void CloseAll(BasePart.CloseModified closeModified, object responses)
        {
            foreach (var part in parts)
            {
                foreach (var obj in part.Objects.ToList())
                {
                    Session.GetSession().Unregister(obj);
                }
                Session.GetSession().Unregister(part);
            }
            parts.Clear();
            Work = Display = null;
        }

        /// <summary>Writes every part back to its file; parts whose files can't be written stay unsaved.</summary>
        public PartSaveStatus ForceSaveAll()
        {
            var status = new PartSaveStatus();
            foreach (var part in parts)
            {
                status.Save(part, part.FilePath);
            }
            return status;
        }

        Part Load(string fileName, PartLoadStatus loadStatus)
        {
            string fullPath = Path.GetFullPath(fileName);
            var part = parts.FirstOrDefault(p => string.Equals(p.FilePath, fullPath, StringComparison.Ordinal));
            if (part != null)
            {
                return part;
            }
            if (!File.Exists(fullPath))
            {
                throw new NXException("File not found: " + fullPath, 1020001);
            }
            part = new Part();
            part.Read(fullPath);
            part.IsReadOnlyFile = File.GetAttributes(fullPath).HasFlag(FileAttributes.ReadOnly);
            parts.Add(part);
            foreach (var component in part.All<Component>())
            {
                LoadComponent(part, component, loadStatus);
            }
            return part;
        }

        /// <summary>
        /// Finds a component's file: the path stored in the assembly (relative to the assembly's
        /// folder), else the same name in the search folders of the load options, in their order.
        /// </summary>
        void LoadComponent(Part assembly, Component component, PartLoadStatus loadStatus)
        {
            string stored = component.Get("file");
            if (stored == null)
            {
                return;
            }
            string fileName = Path.GetFileName(stored);
            var candidates = new List<string> { Path.Combine(Path.GetDirectoryName(assembly.FilePath), stored) };
            candidates.AddRange(LoadOptions.SearchFolders.Select(folder => Path.Combine(folder, fileName)));
            string found = candidates.FirstOrDefault(File.Exists);
            if (component.ReferenceSet == "Empty")
            {
                loadStatus.Add(fileName, PartLoadStatus.NotLoadedEmptyReferenceSet, "Not loaded: the component uses the Empty reference set");
                return;
            }
            if (found == null)
            {
                loadStatus.Add(fileName, PartLoadStatus.FileNotFound, "File not found");
                return;
            }
            try
            {
                component.LoadedPart = Load(found, loadStatus);
            }
            catch (System.Xml.XmlException e)
            {
                loadStatus.Add(fileName, PartLoadStatus.InvalidFile, "Invalid part file: " + e.Message);
            }
        }
    }

    public partial class PartLoadStatus
    {
        /// <summary>The statuses the stand-in gives, in NX's numbering of load errors.</summary>
        internal const int FileNotFound = 0x9c401, InvalidFile = 0x9c402, NotLoadedEmptyReferenceSet = 0x9c822;

        readonly List<(string name, int status, string description)> unloaded = new List<(string, int, string)>();

        internal void Add(string name, int status, string description) => unloaded.Add((name, status, description));

        public int NumberUnloadedParts => unloaded.Count;

        public string GetPartName(int index) => unloaded[index].name;

        public int GetStatus(int index) => unloaded[index].status;

        public string GetStatusDescription(int index) => unloaded[index].description;
    }

    public partial class PartSaveStatus
    {
        readonly List<(Part part, int status)> unsaved = new List<(Part, int)>();

        /// <summary>Writes the part to the path, or records it as unsaved when the file can't be written.</summary>
        internal void Save(Part part, string path)
        {
            try
            {
                if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly))
                {
                    throw new UnauthorizedAccessException(path + " is read-only");
                }
                part.Write(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                unsaved.Add((part, 1));
            }
        }

        public int NumberUnsavedParts => unsaved.Count;

        public int NumberUnsavedObjects => unsaved.Sum(u => u.part.Objects.Count);

        public Part GetPart(int index) => unsaved[index].part;

        public int GetStatus(int index) => unsaved[index].status;
    }

    public partial class SaveOptions
    {
        public bool VisualizationData { get; set; }
    }

    public partial class LoadOptions
    {
        public enum LoadComponents
        {
            All,
            SpecifiedAndPartsBelow
        }

        public enum LoadMethod
        {
            AsSaved,
            SearchDirectories
        }

        public enum ManagedModeLoadMethod
        {
            LoadAsSaved
        }

        public bool AbortOnFailure { get; set; }

        public LoadComponents ComponentsToLoad { get; set; }

        public LoadMethod ComponentLoadMethod { get; set; }

        public ManagedModeLoadMethod ManagedModeComponentLoadMethod { get; set; }

        /// <summary>The search folders read from the last load options file restored.</summary>
        internal List<string> SearchFolders { get; } = new List<string>();

        /// <summary>The reference-set order read from the last load options file restored.</summary>
        internal List<string> ReferenceSets { get; } = new List<string>();

        /// <summary>Reads a load_options.def: the quoted names of its SearchPaths and ReferenceSets lines.</summary>
        public void Restore(string fileName)
        {
            foreach (var line in File.ReadAllLines(fileName))
            {
                var quoted = Regex.Matches(line, "\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).Where(v => v.Length > 0);
                if (line.StartsWith("LoadOptions_SearchPaths:", StringComparison.Ordinal))
                {
                    SearchFolders.Clear();
                    SearchFolders.AddRange(quoted);
                }
                else if (line.StartsWith("LoadOptions_ReferenceSets:", StringComparison.Ordinal))
                {
                    ReferenceSets.Clear();
                    ReferenceSets.AddRange(quoted);
                }
            }
        }
    }

    public partial class BasePart
    {
        internal bool IsReadOnlyFile;

        public enum Units
        {
            Millimeters,
            Inches
        }

        public enum CloseModified
        {
            CloseModified,
            DontCloseModified
        }

        public string FullPath => FilePath;

        /// <summary>Whether the part's file was read-only when it was opened.</summary>
        public bool IsReadOnly => IsReadOnlyFile;

        public Units PartUnits => GetEnum("units", Units.Millimeters);

        public PartSaveStatus SaveAs(string newFileName)
        {
            var status = new PartSaveStatus();
            status.Save((Part)this, newFileName);
            return status;
        }

        public override string ToString() => "Part " + Name;
    }

    public partial class NXObject
    {
        /// <summary>The prototype when this object is an occurrence in a component, else null.</summary>
        internal NXObject PrototypeObject;

        /// <summary>The component an occurrence is in.</summary>
        internal Component Component;

        public struct AttributeInformation
        {
            public string Title;
            public AttributeType Type;
        }

        public enum AttributeType
        {
            Invalid,
            Null,
            Boolean,
            Integer,
            Real,
            String,
            Time,
            Reference,
            Any
        }

        public enum DateAndTimeFormat
        {
            Text,
            Textual,
            Numeric
        }

        public string Name => Get("name") ?? (this is BasePart part && part.FilePath != null ? Path.GetFileNameWithoutExtension(part.FilePath) : "");

        public void SetName(string name) => Set("name", name);

        /// <summary>The element's journal="" value, else the class name and the object's id.</summary>
        public string JournalIdentifier => Get("journal") ?? GetType().Name.ToUpperInvariant() + " " + Id;

        public bool IsOccurrence => PrototypeObject != null;

        /// <summary>The prototype of an occurrence (a component answers its part), else null.</summary>
        public virtual INXObject Prototype => PrototypeObject;

        public Component OwningComponent => Component;

        public BasePart OwningPart => Component?.OwningPart ?? Home;

        /// <summary>The same object seen from this object's component (itself outside assemblies).</summary>
        internal T InContext<T>(T obj) where T : NXObject => Component == null || obj == null ? obj : Component.OccurrenceOf<T>(obj);

        IEnumerable<XElement> Attributes() => Data.Elements("Attribute");

        /// <summary>The attributes the object answers: a component's own (instance ones too), then its part's.</summary>
        IEnumerable<XElement> UserAttributes() =>
            this is Component component && component.RootOf == null
                ? Attributes().Concat(component.ComponentPart?.Data.Elements("Attribute") ?? Enumerable.Empty<XElement>())
                : Attributes().Where(a => (string)a.Attribute("instance") != "true");

        XElement AttributeElement(string title) =>
            UserAttributes().FirstOrDefault(a => (string)a.Attribute("title") == title)
            ?? throw new NXException("Attribute " + title + " not found on " + this, 512008);

        static AttributeInformation Information(XElement attribute) => new AttributeInformation
        {
            Title = (string)attribute.Attribute("title"),
            Type = (AttributeType)Enum.Parse(typeof(AttributeType), (string)attribute.Attribute("type") ?? "String", true)
        };

        public AttributeInformation[] GetUserAttributes() => UserAttributes().Select(Information).ToArray();

        public AttributeInformation[] GetAttributeTitlesByType(AttributeType type) =>
            GetUserAttributes().Where(a => type == AttributeType.Any || a.Type == type).ToArray();

        public string GetStringAttribute(string title) => (string)AttributeElement(title).Attribute("value");

        public int GetIntegerAttribute(string title) => int.Parse(GetStringAttribute(title), CultureInfo.InvariantCulture);

        public double GetRealAttribute(string title) => double.Parse(GetStringAttribute(title), CultureInfo.InvariantCulture);

        /// <summary>A time attribute as its stored text, whatever the format asked for.</summary>
        public string GetTimeAttribute(DateAndTimeFormat format, string title) => GetStringAttribute(title);

        /// <summary>Sets (or adds) a string attribute; the index of an array attribute is not kept.</summary>
        public void SetUserAttribute(string title, int index, string value, Update.Option option)
        {
            var attribute = Attributes().FirstOrDefault(a => (string)a.Attribute("title") == title && (string)a.Attribute("instance") != "true");
            if (attribute == null)
            {
                attribute = new XElement("Attribute", new XAttribute("title", title));
                Data.Add(attribute);
            }
            attribute.SetAttributeValue("type", "String");
            attribute.SetAttributeValue("value", value);
        }

        /// <summary>The object itself and the objects listed in its attributeSources="" value.</summary>
        public NXObject[] GetUserAttributeSourceObjects() =>
            new[] { this }.Concat(Refs<NXObject>("attributeSources").Select(InContext)).ToArray();

        public override string ToString() => GetType().Name + " " + Tag;
    }

    public partial interface INXObject
    {
        BasePart OwningPart { get; }
    }
}

namespace NXOpen.Utilities
{
    using NXOpen;

    public partial class BaseSession
    {
        public NXObjectManager GetObjectManager() => new NXObjectManager();
    }

    public partial class NXObjectManager
    {
        public static TaggedObject Get(Tag tag) => Session.GetSession().Lookup(tag);

        public TaggedObject GetTaggedObject(Tag tag) => Get(tag);
    }
}

namespace Parasolid
{
    using System.Linq;
    using NXOpen;

    /// <summary>
    /// Stand-in for the Parasolid kernel inside NX, for the calls the product's PkModel.dll makes.
    /// An entity is the tag UF_PS_ask_ps_tag_of_object gives for a body, face or edge; its
    /// identifier is the persistent id of the object in its part file (psId="" when the element
    /// has one). Return values are Parasolid error codes: 0 is ok.
    /// </summary>
    public static class PK
    {
        const int BadEntity = 25;

        static TaggedObject Entity(int entity) => Session.GetSession().Lookup((Tag)entity);

        public static int ENTITY_ask_identifier(int entity, out int identifier)
        {
            var obj = Entity(entity);
            identifier = obj == null ? 0 : obj.GetInt("psId", (int)obj.Id);
            return obj == null ? BadEntity : 0;
        }

        /// <summary>Sets a string attribute on the entity, kept as a PkAttribute child of its element.</summary>
        public static int ATTRIB_set_string(int entity, string attributeName, string value)
        {
            var obj = Entity(entity);
            if (obj == null)
            {
                return BadEntity;
            }
            var attribute = obj.Data.Elements("PkAttribute").FirstOrDefault(a => (string)a.Attribute("name") == attributeName);
            if (attribute == null)
            {
                attribute = new System.Xml.Linq.XElement("PkAttribute", new System.Xml.Linq.XAttribute("name", attributeName));
                obj.Data.Add(attribute);
            }
            attribute.SetAttributeValue("value", value);
            return 0;
        }
    }
}

namespace NXOpen.Assemblies
{
    using System;
    using System.Collections.Generic;
    using NXOpen;

    public partial class Component
    {
        readonly Dictionary<NXObject, NXObject> occurrences = new Dictionary<NXObject, NXObject>();

        /// <summary>The part the component's file holds, once loaded.</summary>
        internal Part LoadedPart;

        public string ReferenceSet => Get("referenceSet", "MODEL");

        /// <summary>The occurrence in this component of an object of the component's part, made once.</summary>
        internal NXObject OccurrenceOf(NXObject prototype)
        {
            if (prototype.Component == this)
            {
                return prototype;
            }
            if (!occurrences.TryGetValue(prototype, out var occurrence))
            {
                occurrence = (NXObject)Activator.CreateInstance(prototype.GetType(), true);
                occurrence.Data = prototype.Data;
                occurrence.Home = prototype.Home;
                occurrence.Parent = prototype.Parent;
                occurrence.Id = prototype.Id;
                occurrence.PrototypeObject = prototype;
                occurrence.Component = this;
                occurrences.Add(prototype, occurrence);
            }
            return occurrence;
        }

        internal T OccurrenceOf<T>(T prototype) where T : NXObject => (T)OccurrenceOf((NXObject)prototype);
    }
}
