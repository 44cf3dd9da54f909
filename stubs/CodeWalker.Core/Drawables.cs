// Stand-in for CodeWalker.Core's drawables, skeletons, vertex data and shaders (.ydr, .ydd, .yft), saved through the
// stand-in's own resource serialisation (Rsc) inside an RSC7 wrapper.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using SharpDX;

namespace CodeWalker.GameFiles
{
    public enum VertexComponentType : byte { Nothing = 0, Half2 = 1, Float = 2, Half4 = 3, FloatUnk = 4, Float2 = 5, Float3 = 6, Float4 = 7, UByte4 = 8, Colour = 9, RGBA8SNorm = 10 }

    public enum MetaName : uint { }

    // Named shader parameter hashes (JenkHash of the lower-case name) the stand-in install's shaders use.
    public enum ShaderParamNames : uint
    {
        DiffuseSampler = 4059966321, BumpSampler = 1186448975,
        gRescaleUV1 = 724216589, gRescaleUV2 = 2046871736, gRescaleUV3 = 2259804698,
        gUVOffset1 = 2565276602, gUVOffset2 = 2325899053, gUVOffset3 = 3510465638,
        cloudLayerAnimScale1 = 2699058131, cloudLayerAnimScale2 = 2904978527, cloudLayerAnimScale3 = 1697604722,
        gSoftParticleRange = 3901093204, gCloudColor = 3349623462,
    }

    public struct AABB_s { public Vector4 Min { get; set; } public Vector4 Max { get; set; } }

    public class Bone
    {
        public string Name { get; set; }
        public ushort Tag { get; set; }
        public short ParentIndex { get; set; }
        public Vector3 Translation { get; set; }
        public Quaternion Rotation { get; set; }
        public Vector3 Scale { get; set; }
    }
    public class SkeletonBonesBlock { public Bone[] Items { get; set; } }
    public class Skeleton
    {
        public SkeletonBonesBlock Bones { get; set; }
        public Matrix[] TransformationsInverted { get; set; }
    }

    public class VertexDeclaration
    {
        public uint Flags { get; set; }
        internal ulong Types;   // 4 bits per component index
        public VertexComponentType GetComponentType(int index) => (VertexComponentType)((Types >> (index * 4)) & 0xF);
        internal static int Size(VertexComponentType t) => t switch
        {
            VertexComponentType.Half4 or VertexComponentType.Float2 => 8, VertexComponentType.Float3 => 12, VertexComponentType.Float4 => 16,
            VertexComponentType.Nothing => 0, _ => 4,
        };
        internal int Offset(int c) { int o = 0; for (int i = 0; i < c; i++) if (((Flags >> i) & 1) != 0) o += Size(GetComponentType(i)); return o; }
        internal int Stride => Offset(16);
    }

    public class VertexData
    {
        public VertexDeclaration Info { get; set; }
        public byte[] VertexBytes { get; set; }
        public int VertexCount { get; set; }
        int At(int v, int c) => v * Info.Stride + Info.Offset(c);
        public float GetFloat(int v, int c) => BitConverter.ToSingle(VertexBytes, At(v, c));
        public Vector2 GetVector2(int v, int c) { int o = At(v, c); return new Vector2(BitConverter.ToSingle(VertexBytes, o), BitConverter.ToSingle(VertexBytes, o + 4)); }
        public Vector3 GetVector3(int v, int c) { int o = At(v, c); return new Vector3(BitConverter.ToSingle(VertexBytes, o), BitConverter.ToSingle(VertexBytes, o + 4), BitConverter.ToSingle(VertexBytes, o + 8)); }
        public Vector4 GetVector4(int v, int c) { int o = At(v, c); return new Vector4(GetVector3(v, c), BitConverter.ToSingle(VertexBytes, o + 12)); }
        SharpDX.Half H(int o) => new SharpDX.Half { RawValue = BitConverter.ToUInt16(VertexBytes, o) };
        public Half2 GetHalf2(int v, int c) { int o = At(v, c); return new Half2(H(o), H(o + 2)); }
        public Half4 GetHalf4(int v, int c) { int o = At(v, c); return new Half4(H(o), H(o + 2), H(o + 4), H(o + 6)); }
        public Color GetColour(int v, int c) { int o = At(v, c); return new Color(VertexBytes[o], VertexBytes[o + 1], VertexBytes[o + 2], VertexBytes[o + 3]); }
        public Color GetUByte4(int v, int c) => GetColour(v, c);
        public Vector4 GetRGBA8SNorm(int v, int c) { int o = At(v, c); return new Vector4((sbyte)VertexBytes[o] / 127f, (sbyte)VertexBytes[o + 1] / 127f, (sbyte)VertexBytes[o + 2] / 127f, (sbyte)VertexBytes[o + 3] / 127f); }
    }

    public class VertexBuffer
    {
        public VertexDeclaration Info { get; set; }
        public uint VertexCount { get; set; }
        public ushort VertexStride { get; set; }
        public VertexData Data1 { get; set; }
        public VertexData Data2 { get; set; }
    }
    public class IndexBuffer { public ushort[] Indices { get; set; } }

    public class DrawableGeometry
    {
        public VertexBuffer VertexBuffer { get; set; }
        public IndexBuffer IndexBuffer { get; set; }
        public VertexData VertexData { get; set; }
        public ushort VertexStride { get; set; }
        public ushort VerticesCount { get; set; }
        public uint IndicesCount { get; set; }
        public ushort[] BoneIds { get; set; }
    }

    public class DrawableModel
    {
        public DrawableGeometry[] Geometries { get; set; }
        public AABB_s[] BoundsData { get; set; }
        public byte BoneIndex { get; set; }
        public byte HasSkin { get; set; }
    }
    public class DrawableModelsBlock { public DrawableModel[] High { get; set; } }

    public class ShaderParameter { public object Data { get; set; } }
    public class ShaderParametersBlock
    {
        public ShaderParameter[] Parameters { get; set; }
        public MetaName[] Hashes { get; set; }
    }

    public class ShaderFX
    {
        public MetaHash Name { get; set; }
        public MetaHash FileName { get; set; }
        public byte RenderBucket { get; set; }
        public uint RenderBucketMask { get; set; }
        public byte ParameterCount { get; set; }
        public ShaderParametersBlock ParametersList { get; set; }
        public ShaderFX() { }

        // <Item><Name/><FileName/><RenderBucket value=""/><Parameters><Item name="" type="Texture|Vector|Array" .../></Parameters></Item>
        public void ReadXml(XmlNode node)
        {
            float F(XmlNode n, string a) => float.Parse(n.Attributes?[a]?.Value ?? "0", CultureInfo.InvariantCulture);
            Name = JenkHash.GenHash((node.SelectSingleNode("Name")?.InnerText ?? "").ToLowerInvariant());
            FileName = JenkHash.GenHash((node.SelectSingleNode("FileName")?.InnerText ?? "").ToLowerInvariant());
            RenderBucket = (byte)F(node.SelectSingleNode("RenderBucket"), "value");
            RenderBucketMask = (1u << RenderBucket) | 0xFF00;
            var hashes = new List<MetaName>(); var pars = new List<ShaderParameter>();
            foreach (XmlNode p in node.SelectNodes("Parameters/Item"))
            {
                hashes.Add((MetaName)JenkHash.GenHash((p.Attributes["name"]?.Value ?? "").ToLowerInvariant()));
                object data = p.Attributes["type"]?.Value switch
                {
                    "Texture" => p.SelectSingleNode("Name") is XmlNode tn ? new TextureBase { Name = tn.InnerText, NameHash = JenkHash.GenHash(tn.InnerText.ToLowerInvariant()) } : null,
                    "Vector" => new Vector4(F(p, "x"), F(p, "y"), F(p, "z"), F(p, "w")),
                    "Array" => p.SelectNodes("Value").Cast<XmlNode>().Select(v => new Vector4(F(v, "x"), F(v, "y"), F(v, "z"), F(v, "w"))).ToArray(),
                    _ => null,
                };
                pars.Add(new ShaderParameter { Data = data });
            }
            ParametersList = new ShaderParametersBlock { Hashes = hashes.ToArray(), Parameters = pars.ToArray() };
            ParameterCount = (byte)pars.Count;
        }
    }

    public class ShaderGroup
    {
        public ResourcePointerArray64<ShaderFX> Shaders { get; set; }
        public TextureDictionary TextureDictionary { get; set; }
    }

    public class DrawableBase : ResourceFileBase
    {
        public ShaderGroup ShaderGroup { get; set; }
        public Skeleton Skeleton { get; set; }
        public DrawableModelsBlock DrawableModels { get; set; }
        public DrawableModel[] AllModels { get; set; }
        public Vector3 BoundingCenter { get; set; }
        public float BoundingSphereRadius { get; set; }
        public Vector3 BoundingBoxMin { get; set; }
        public Vector3 BoundingBoxMax { get; set; }
        public float LodDistHigh { get; set; }
        public float LodDistMed { get; set; }
        public float LodDistLow { get; set; }
        public float LodDistVlow { get; set; }
    }
    public class Drawable : DrawableBase { public string Name { get; set; } }
    public class FragDrawable : DrawableBase { }
    public class DrawablePtfx : DrawableBase { internal string Xml; }
    public class FragType : ResourceFileBase { public FragDrawable Drawable { get; set; } }

    public class YdrFile : GameFile, PackedFile
    {
        public Drawable Drawable { get; set; }
        public YdrFile() { }
        public YdrFile(RpfFileEntry entry) { Name = entry?.Name; }
        public void Load(byte[] data) { var e = RpfFile.CreateResourceFileEntry(ref data, 0); Load(ResourceBuilder.Decompress(data), e); }
        public void Load(byte[] data, RpfFileEntry entry) { Name = entry?.Name; Drawable = Rsc.Load<Drawable>(data); }
        public byte[] Save() => Rsc.Save(Drawable, 165);
    }

    public class YddFile : GameFile, PackedFile
    {
        public Dictionary<uint, Drawable> Dict { get; set; }
        public Drawable[] Drawables { get; set; }
        // Drawables are keyed by the hash of their lower-case name.
        public void Load(byte[] data, RpfFileEntry entry)
        {
            Name = entry?.Name;
            Drawables = Rsc.Load<Drawable[]>(data);
            Dict = new Dictionary<uint, Drawable>();
            // Keys here are derived from each drawable's own name. CodeWalker's YddFile takes them
            // from the hash list stored in the drawable dictionary, so an unnamed drawable here
            // gets the key of the empty name and can overwrite another.
            foreach (var d in Drawables) Dict[JenkHash.GenHash((d.Name ?? "").ToLowerInvariant())] = d;
        }
    }

    public class YftFile : GameFile, PackedFile
    {
        public FragType Fragment { get; set; }
        public void Load(byte[] data, RpfFileEntry entry) { Name = entry?.Name; Fragment = Rsc.Load<FragType>(data); }
    }
}
