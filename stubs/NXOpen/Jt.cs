// Stand-in for NX's NXOpen.dll: the JT creator of the session's PvtransManager. Commit writes the
// output file as a small text file naming what it holds: the displayed part's file, its components
// and bodies, and the options that were set, one "name = value" line each. It throws NXException
// when the output file is read-only.
namespace NXOpen
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using NXOpen.Assemblies;
    using NXOpen.Facet;

    public partial class PvtransManager
    {
        public JtCreator CreateJtCreator() => new JtCreator();
    }

    public partial class JtCreator
    {
        public enum PmiOption
        {
            PartAndAsm
        }

        public enum TessellationOption
        {
            Simplified
        }

        public enum ChordalValue
        {
            Mm
        }

        public enum FileWrite
        {
            Compressed
        }

        public bool ApplyPmi { get; set; }

        public bool AutolowLod { get; set; }

        public ChordalValue ChordalOption { get; set; }

        public string ConfigFile { get; set; }

        public PmiOption IncludePmi { get; set; }

        public FileWrite JtWrite { get; set; }

        public string LighweightLabel { get; set; }

        public ListCreatorList LodList { get; } = new ListCreatorList();

        public bool MergeSheets { get; set; }

        public bool MergeSolids { get; set; }

        public string OutputJtFile { get; set; }

        public bool PreciseGeom { get; set; }

        public bool SmartLod { get; set; }

        public TessellationOption TessOption { get; set; }

        public ListCreator NewLevel() => new ListCreator();

        /// <summary>Writes OutputJtFile for the displayed part; a read-only OutputJtFile can't be written.</summary>
        public override NXObject Commit()
        {
            if (File.Exists(OutputJtFile) && File.GetAttributes(OutputJtFile).HasFlag(FileAttributes.ReadOnly))
            {
                throw new NXException("The JT file " + OutputJtFile + " is read-only and can't be written");
            }
            var part = Session.GetSession().Parts.Display;
            var lines = new List<string> { "part = " + part.FullPath };
            void Components(Component component)
            {
                foreach (var child in component.Children())
                {
                    lines.Add("component = " + child.DisplayName + " " + (child.ComponentPart?.FullPath ?? "(not loaded)"));
                    Components(child);
                }
            }
            if (part.ComponentAssembly.RootComponent != null)
            {
                Components(part.ComponentAssembly.RootComponent);
            }
            lines.AddRange(part.All<Body>().Select(b => "body = " + b.Id + " " + b.Name));
            lines.AddRange(part.All<FacetedBody>().Select(b => "facetedBody = " + b.Id + " " + b.Name));
            lines.Add("includePmi = " + IncludePmi);
            lines.Add("applyPmi = " + ApplyPmi);
            lines.Add("lightweightLabel = " + LighweightLabel);
            lines.Add("configFile = " + ConfigFile);
            lines.Add("autoLowLod = " + AutolowLod);
            lines.Add("smartLod = " + SmartLod);
            lines.Add("tessOption = " + TessOption);
            lines.Add("preciseGeom = " + PreciseGeom);
            lines.Add("mergeSheets = " + MergeSheets);
            lines.Add("mergeSolids = " + MergeSolids);
            lines.Add("chordalOption = " + ChordalOption);
            lines.Add("jtWrite = " + JtWrite);
            lines.AddRange(LodList.Levels.Select(l => string.Format(CultureInfo.InvariantCulture,
                "lod = tessOption {0} chordal {1} angular {2}", l.TessOption, l.Chordal, l.Angular)));
            // Real NX writes a binary JT file here, but this stub writes plain text lines in the
            // order they were built, with the LOD levels last, replacing any writable file already
            // at OutputJtFile.
            File.WriteAllLines(OutputJtFile, lines);
            return null;
        }
    }

    public partial class ListCreator
    {
        public enum TessellationOption
        {
            Simplified
        }

        public TessellationOption TessOption { get; set; }

        public double Chordal { get; set; }

        public double Angular { get; set; }
    }

    public partial class ListCreatorList
    {
        internal readonly List<ListCreator> Levels = new List<ListCreator>();

        public void Append(ListCreator level) => Levels.Add(level);
    }
}
