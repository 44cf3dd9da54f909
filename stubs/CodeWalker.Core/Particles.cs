// Stand-in for CodeWalker.Core's particle files (.ypt) and their XML: the dictionaries of effect, emitter and particle
// rules with their textures and drawables. A rule keeps its XML fields as they are (the stand-in does not model them);
// textures go to and come from .dds files in the given folder.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using CodeWalker.Utils;

namespace CodeWalker.GameFiles
{
    public class ParticleBehaviourAcceleration { public byte EnableGravity { get; set; } }

    public class ParticleEffectRule { public string_r Name { get; set; } internal string Xml; }
    public class ParticleEmitterRule { internal string Name, Xml; }
    public class ParticleRule { internal string Name, Xml; }

    public class ParticleEffectRuleDictionary { public ResourcePointerList64<ParticleEffectRule> EffectRules { get; set; } }
    public class ParticleEmitterRuleDictionary { public ResourcePointerList64<ParticleEmitterRule> EmitterRules { get; set; } }
    public class ParticleRuleDictionary { public ResourcePointerList64<ParticleRule> ParticleRules { get; set; } }
    public class DrawablePtfxDictionary : ResourceFileBase { public ResourcePointerArray64<DrawablePtfx> Drawables { get; set; } }

    public class ParticleEffectsList : ResourceFileBase
    {
        internal string Name;
        public ParticleEffectRuleDictionary EffectRuleDictionary { get; set; }
        public ParticleEmitterRuleDictionary EmitterRuleDictionary { get; set; }
        public ParticleRuleDictionary ParticleRuleDictionary { get; set; }
        public TextureDictionary TextureDictionary { get; set; }
        public DrawablePtfxDictionary DrawableDictionary { get; set; }
    }

    public class YptFile : GameFile, PackedFile
    {
        public ParticleEffectsList PtfxList { get; set; }
        public YptFile() { }
        /// <summary>
        /// Keeps only the entry's name; CodeWalker's GameFile also holds on to the entry itself.
        /// </summary>
        public YptFile(RpfFileEntry entry) { Name = entry?.Name; }
        public void Load(byte[] data) { var e = RpfFile.CreateResourceFileEntry(ref data, 0); Load(ResourceBuilder.Decompress(data), e); }
        public void Load(byte[] data, RpfFileEntry entry) { Name = entry?.Name; PtfxList = Rsc.Load<ParticleEffectsList>(data); }
        public byte[] Save() => Rsc.Save(PtfxList, 68);
    }

    // <ParticleEffectsList><Name/><EffectRuleDictionary><Item><Name/>...</Item>... (also EmitterRuleDictionary,
    // ParticleRuleDictionary, TextureDictionary items with Name + FileName, DrawableDictionary)
    public class YptXml
    {
        public static string GetXml(YptFile ypt, string outputFolder = "")
        {
            var p = ypt.PtfxList;
            var doc = new XmlDocument();
            var root = doc.AppendChild(doc.CreateElement("ParticleEffectsList"));
            void Text(XmlNode parent, string name, string text) => parent.AppendChild(doc.CreateElement(name)).InnerText = text ?? "";
            void Dict(string name, IEnumerable<(string name, string xml)> items)
            {
                var d = root.AppendChild(doc.CreateElement(name));
                foreach (var (n, xml) in items)
                {
                    var it = d.AppendChild(doc.CreateElement("Item"));
                    if (n != null) Text(it, "Name", n);
                    var frag = doc.CreateDocumentFragment(); frag.InnerXml = xml ?? ""; it.AppendChild(frag);
                }
            }
            Text(root, "Name", p.Name ?? ypt.Name?.Replace(".ypt", ""));
            Dict("EffectRuleDictionary", (p.EffectRuleDictionary?.EffectRules?.data_items ?? new ParticleEffectRule[0]).Select(r => ((string)r.Name, r.Xml)));
            Dict("EmitterRuleDictionary", (p.EmitterRuleDictionary?.EmitterRules?.data_items ?? new ParticleEmitterRule[0]).Select(r => (r.Name, r.Xml)));
            Dict("ParticleRuleDictionary", (p.ParticleRuleDictionary?.ParticleRules?.data_items ?? new ParticleRule[0]).Select(r => (r.Name, r.Xml)));
            var texs = p.TextureDictionary?.Textures?.data_items ?? new Texture[0];
            Dict("TextureDictionary", texs.Select(t => (t.Name, $"<FileName>{t.Name}.dds</FileName>")));
            if (!string.IsNullOrEmpty(outputFolder))
                foreach (var t in texs) File.WriteAllBytes(Path.Combine(outputFolder, t.Name + ".dds"), DDSIO.GetDDSFile(t));
            Dict("DrawableDictionary", (p.DrawableDictionary?.Drawables?.data_items ?? new DrawablePtfx[0]).Select(d => ((string)null, d.Xml)));
            var sb = new StringBuilder();
            using (var w = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true })) doc.Save(w);
            return sb.ToString();
        }
    }

    public class XmlYpt
    {
        public static YptFile GetYpt(string xml, string inputFolder = "")
        {
            var doc = new XmlDocument(); doc.LoadXml(xml);
            return GetYpt(doc, inputFolder);
        }

        public static YptFile GetYpt(XmlDocument doc, string inputFolder = "")
        {
            var root = doc.DocumentElement;
            if (root?.Name != "ParticleEffectsList") throw new InvalidDataException("not a ParticleEffectsList document");
            XmlNode[] Items(string dict) => root.SelectNodes(dict + "/Item").Cast<XmlNode>().ToArray();
            string Rest(XmlNode it) => string.Concat(it.ChildNodes.Cast<XmlNode>().Where(n => n.Name != "Name").Select(n => n.OuterXml));
            string Nm(XmlNode it) => it.SelectSingleNode("Name")?.InnerText;
            var texs = new List<Texture>();
            foreach (var it in Items("TextureDictionary"))
            {
                string file = Path.Combine(inputFolder ?? "", it.SelectSingleNode("FileName")?.InnerText ?? Nm(it) + ".dds");
                if (!File.Exists(file)) continue;
                var t = DDSIO.GetTexture(File.ReadAllBytes(file));
                t.Name = Nm(it);
                texs.Add(t);
            }
            var td = new TextureDictionary(); td.BuildFromTextureList(texs);
            return new YptFile
            {
                PtfxList = new ParticleEffectsList
                {
                    Name = root.SelectSingleNode("Name")?.InnerText,
                    EffectRuleDictionary = new ParticleEffectRuleDictionary { EffectRules = new ResourcePointerList64<ParticleEffectRule> { data_items = Items("EffectRuleDictionary").Select(i => new ParticleEffectRule { Name = (string_r)Nm(i), Xml = Rest(i) }).ToArray() } },
                    EmitterRuleDictionary = new ParticleEmitterRuleDictionary { EmitterRules = new ResourcePointerList64<ParticleEmitterRule> { data_items = Items("EmitterRuleDictionary").Select(i => new ParticleEmitterRule { Name = Nm(i), Xml = Rest(i) }).ToArray() } },
                    ParticleRuleDictionary = new ParticleRuleDictionary { ParticleRules = new ResourcePointerList64<ParticleRule> { data_items = Items("ParticleRuleDictionary").Select(i => new ParticleRule { Name = Nm(i), Xml = Rest(i) }).ToArray() } },
                    TextureDictionary = td,
                    DrawableDictionary = new DrawablePtfxDictionary { Drawables = new ResourcePointerArray64<DrawablePtfx> { data_items = Items("DrawableDictionary").Select(i => new DrawablePtfx { Xml = i.InnerXml }).ToArray() } },
                },
            };
        }
    }
}
