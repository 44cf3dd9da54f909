// Stand-in for CodeWalker.Core's meta files: XML metadata (ymap, ytyp, ymt) kept as its XML inside a resource, the
// ped variation info read from a CPedVariationInfo document, and RBF/PSO files in the stand-in's own plain layout
// ("RBF0" or "PSIN" + UTF-8 XML).
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace CodeWalker.GameFiles
{
    public class Meta : ResourceFileBase { internal string Xml; }

    public class XmlMeta
    {
        /// <summary>
        /// Keeps the document's XML text unchanged, whereas CodeWalker's XmlMeta.GetMeta converts
        /// the XML into a binary Meta structure.
        /// </summary>
        public static Meta GetMeta(XmlDocument doc) => new Meta { Xml = doc.OuterXml };
        internal static XmlElement Root(byte[] data, string name)
        {
            var doc = new XmlDocument(); doc.LoadXml(Rsc.Load<Meta>(data).Xml);
            return doc.DocumentElement.Name == name ? doc.DocumentElement : throw new InvalidDataException("not a " + name + " document");
        }
    }

    public class YmapEntityDef { internal string ArchetypeName; }

    public class YmapFile : GameFile, PackedFile
    {
        public YmapEntityDef[] AllEntities;
        public YmapFile() { }
        public YmapFile(RpfFileEntry entry) { Name = entry?.Name; }
        public void Load(byte[] data) { var e = RpfFile.CreateResourceFileEntry(ref data, 0); Load(ResourceBuilder.Decompress(data), e); }
        public void Load(byte[] data, RpfFileEntry entry)
        {
            Name = entry?.Name;
            AllEntities = XmlMeta.Root(data, "CMapData").SelectNodes("entities/Item").Cast<XmlNode>()
                .Select(n => new YmapEntityDef { ArchetypeName = n.SelectSingleNode("archetypeName")?.InnerText }).ToArray();
        }
    }

    // <CPedVariationInfo><availComp>12 slots: index into aComponentData3, 255 = none</availComp>
    // <aComponentData3><Item><aDrawblData3><Item><propMask value=""/><aTexData><Item><texId value=""/></Item>...
    public struct CPVTextureData { internal byte texId; }

    public class MCPVDrawblData
    {
        internal static readonly string[] Comps = { "head", "berd", "hair", "uppr", "lowr", "hand", "feet", "teef", "accs", "task", "decl", "jbib" };
        internal int Component, Index;
        internal bool Universal;   // propMask bit 0: one drawable for every race (_u), else _r
        public CPVTextureData[] TexData { get; set; }
        public string GetDrawableName(int altnum = 0) => $"{Comps[Component]}_{Index:000}_{(Universal ? "u" : "r")}" + (altnum > 0 ? "_" + altnum : "");
        public string GetTextureName(int texnum = 0) => $"{Comps[Component]}_diff_{Index:000}_{(char)('a' + TexData[texnum].texId)}_{(Universal ? "uni" : "whi")}";
    }

    public class MCPVComponentData { public MCPVDrawblData[] DrawblData3 { get; set; } }

    public class MCPedVariationInfo
    {
        internal MCPVComponentData[] Components = new MCPVComponentData[12];
        public MCPVComponentData GetComponentData(int componentType) => componentType >= 0 && componentType < 12 ? Components[componentType] : null;
    }

    public class PedFile : GameFile, PackedFile
    {
        public MCPedVariationInfo VariationInfo { get; set; }
        public void Load(byte[] data, RpfFileEntry entry)
        {
            Name = entry?.Name;
            var root = XmlMeta.Root(data, "CPedVariationInfo");
            int V(XmlNode n, string p) => int.Parse(n.SelectSingleNode(p)?.Attributes["value"]?.Value ?? "0");
            var avail = (root.SelectSingleNode("availComp")?.InnerText ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            var comps = root.SelectNodes("aComponentData3/Item").Cast<XmlNode>().ToArray();
            VariationInfo = new MCPedVariationInfo();
            for (int c = 0; c < 12 && c < avail.Length; c++)
                if (avail[c] < comps.Length)
                    VariationInfo.Components[c] = new MCPVComponentData
                    {
                        DrawblData3 = comps[avail[c]].SelectNodes("aDrawblData3/Item").Cast<XmlNode>().Select((d, i) => new MCPVDrawblData
                        {
                            Component = c, Index = i, Universal = (V(d, "propMask") & 1) != 0,
                            TexData = d.SelectNodes("aTexData/Item").Cast<XmlNode>().Select(t => new CPVTextureData { texId = (byte)V(t, "texId") }).ToArray(),
                        }).ToArray(),
                    };
        }
    }

    public class RbfStructure { internal XmlDocument Doc; }

    public class RbfFile
    {
        internal RbfStructure Current;
        public RbfFile() { }
        public void Load(byte[] data) => Current = Parse(data, "RBF0");
        public RbfStructure Load(string fileName) => Current = Parse(File.ReadAllBytes(fileName), "RBF0");
        public RbfStructure Load(Stream stream) { var ms = new MemoryStream(); stream.CopyTo(ms); return Current = Parse(ms.ToArray(), "RBF0"); }
        internal static RbfStructure Parse(byte[] data, string magic)
        {
            // Only the four-byte magic is checked and the rest is read as UTF-8 XML, whereas
            // CodeWalker's RbfFile parses RBF's binary element stream.
            if (data.Length < 4 || Encoding.ASCII.GetString(data, 0, 4) != magic) throw new InvalidDataException("not a " + magic + " file");
            var doc = new XmlDocument(); doc.LoadXml(Encoding.UTF8.GetString(data, 4, data.Length - 4));
            return new RbfStructure { Doc = doc };
        }
    }

    public class PsoFile
    {
        internal RbfStructure Current;
        public PsoFile() { }
        /// <summary>
        /// Here a PSO file is the magic followed by XML and uses the same parser as RBF, whereas
        /// CodeWalker's PsoFile reads binary PSO sections.
        /// </summary>
        public void Load(byte[] data) => Current = RbfFile.Parse(data, "PSIN");
        public void Load(string fileName) => Load(File.ReadAllBytes(fileName));
        public void Load(Stream stream) { var ms = new MemoryStream(); stream.CopyTo(ms); Load(ms.ToArray()); }
    }

    public class RbfXml
    {
        public static string GetXml(RbfFile rbf) => Text(rbf.Current);
        internal static string Text(RbfStructure s)
        {
            var sb = new StringBuilder();
            using (var w = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8 })) s.Doc.Save(w);
            return sb.ToString();
        }
    }
    public class PsoXml { public static string GetXml(PsoFile pso) => RbfXml.Text(pso.Current); }
}
