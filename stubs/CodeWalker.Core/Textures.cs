// Stand-in for CodeWalker.Core's textures and its DDS reader/writer (CodeWalker.Utils.DDSIO): real DDS headers
// (the legacy header, and the DX10 one for BC7), real pitches; GetPixels decodes the uncompressed formats, and the
// block-compressed ones through the BCnEncoder.Net package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BCnEncoder.Decoder;
using BCnEncoder.Shared;
using CodeWalker.GameFiles;

namespace CodeWalker.GameFiles
{
    public enum TextureFormat : uint
    {
        D3DFMT_A8R8G8B8 = 21, D3DFMT_X8R8G8B8 = 22, D3DFMT_A1R5G5B5 = 25, D3DFMT_A8 = 28, D3DFMT_A8B8G8R8 = 32, D3DFMT_L8 = 50,
        D3DFMT_BC7 = 540492610, D3DFMT_ATI1 = 826889281, D3DFMT_DXT1 = 827611204, D3DFMT_ATI2 = 843666497, D3DFMT_DXT3 = 861165636, D3DFMT_DXT5 = 894720068,
    }

    public class TextureData { public byte[] FullData { get; set; } }

    public class TextureBase
    {
        public string Name { get; set; }
        public uint NameHash { get; set; }
        public uint UsageData { get; set; }
        public uint ExtraFlags { get; set; }
        public ushort Width { get; set; }
        public ushort Height { get; set; }
        public ushort Depth { get; set; }
        public ushort Stride { get; set; }
        public TextureFormat Format { get; set; }
        public byte Levels { get; set; }
        public TextureData Data { get; set; }
    }

    public class Texture : TextureBase { }

    public class TextureDictionary : ResourceFileBase
    {
        public ResourcePointerList64<Texture> Textures { get; set; }
        public Dictionary<uint, Texture> Dict { get; set; }
        public TextureDictionary() { BuildFromTextureList(new List<Texture>()); }

        public void BuildFromTextureList(List<Texture> textures)
        {
            foreach (var t in textures.Where(t => t.NameHash == 0)) t.NameHash = JenkHash.GenHash((t.Name ?? "").ToLowerInvariant());
            Textures = new ResourcePointerList64<Texture> { data_items = textures.OrderBy(t => t.NameHash).ToArray() };
            Dict = new Dictionary<uint, Texture>();
            foreach (var t in Textures.data_items) Dict[t.NameHash] = t;
        }
    }

    public class YtdFile : GameFile, PackedFile
    {
        public TextureDictionary TextureDict { get; set; }
        public YtdFile() { }
        public YtdFile(RpfFileEntry entry) { Name = entry?.Name; }
        public void Load(byte[] data) { var e = RpfFile.CreateResourceFileEntry(ref data, 0); Load(ResourceBuilder.Decompress(data), e); }
        public void Load(byte[] data, RpfFileEntry entry) { Name = entry?.Name; TextureDict = Rsc.Load<TextureDictionary>(data); }
        public byte[] Save() => Rsc.Save(TextureDict, 13);
    }
}

namespace CodeWalker.Utils
{
    public static class DDSIO
    {
        public enum DXGI_FORMAT : uint
        {
            DXGI_FORMAT_UNKNOWN = 0, DXGI_FORMAT_R8G8B8A8_UNORM = 28, DXGI_FORMAT_R8_UNORM = 61, DXGI_FORMAT_A8_UNORM = 65,
            DXGI_FORMAT_BC1_UNORM = 71, DXGI_FORMAT_BC2_UNORM = 74, DXGI_FORMAT_BC3_UNORM = 77, DXGI_FORMAT_BC4_UNORM = 80,
            DXGI_FORMAT_BC5_UNORM = 83, DXGI_FORMAT_B5G5R5A1_UNORM = 86, DXGI_FORMAT_B8G8R8A8_UNORM = 87, DXGI_FORMAT_B8G8R8X8_UNORM = 88,
            DXGI_FORMAT_BC7_UNORM = 98,
        }

        public static class DXTex
        {
            public static bool IsCompressed(DXGI_FORMAT fmt) => BlockBytes(fmt) > 0;
            internal static int BlockBytes(DXGI_FORMAT fmt) => fmt switch
            {
                DXGI_FORMAT.DXGI_FORMAT_BC1_UNORM or DXGI_FORMAT.DXGI_FORMAT_BC4_UNORM => 8,
                DXGI_FORMAT.DXGI_FORMAT_BC2_UNORM or DXGI_FORMAT.DXGI_FORMAT_BC3_UNORM or DXGI_FORMAT.DXGI_FORMAT_BC5_UNORM or DXGI_FORMAT.DXGI_FORMAT_BC7_UNORM => 16,
                _ => 0,
            };
            /// <summary>
            /// Formats outside this switch count as 32 bits per pixel here, DXGI_FORMAT_UNKNOWN
            /// among them. DirectXTex's BitsPerPixel gives 0 for DXGI_FORMAT_UNKNOWN instead. So
            /// ComputePitch below gives an unknown format the pitch of a 32-bit one: width 16 gives
            /// (16 * 32 + 7) / 8 = 64 bytes a row.
            /// </summary>
            internal static int BitsPerPixel(DXGI_FORMAT fmt) => fmt switch
            {
                DXGI_FORMAT.DXGI_FORMAT_R8_UNORM or DXGI_FORMAT.DXGI_FORMAT_A8_UNORM => 8,
                DXGI_FORMAT.DXGI_FORMAT_B5G5R5A1_UNORM => 16,
                _ => 32,
            };
            /// <summary>
            /// The flags argument is ignored in this stub. DirectXTex's ComputePitch uses its
            /// CP_FLAGS to change row alignment; for example, CP_FLAGS_LEGACY_DWORD rounds each row
            /// up to a multiple of 4 bytes. With flags 0 it gives the same pitches as the code
            /// here, and every call in this document passes 0.
            /// </summary>
            public static void ComputePitch(DXGI_FORMAT fmt, int width, int height, out int rowPitch, out int slicePitch, uint flags)
            {
                int bb = BlockBytes(fmt);
                if (bb > 0)
                {
                    rowPitch = Math.Max(1, (width + 3) / 4) * bb;
                    slicePitch = rowPitch * Math.Max(1, (height + 3) / 4);
                }
                else
                {
                    rowPitch = (width * BitsPerPixel(fmt) + 7) / 8;
                    slicePitch = rowPitch * height;
                }
            }
        }

        static readonly (TextureFormat tf, DXGI_FORMAT dx, uint fourcc)[] Formats =
        {
            (TextureFormat.D3DFMT_A8R8G8B8, DXGI_FORMAT.DXGI_FORMAT_B8G8R8A8_UNORM, 0),
            (TextureFormat.D3DFMT_X8R8G8B8, DXGI_FORMAT.DXGI_FORMAT_B8G8R8X8_UNORM, 0),
            (TextureFormat.D3DFMT_A8B8G8R8, DXGI_FORMAT.DXGI_FORMAT_R8G8B8A8_UNORM, 0),
            (TextureFormat.D3DFMT_A1R5G5B5, DXGI_FORMAT.DXGI_FORMAT_B5G5R5A1_UNORM, 0),
            (TextureFormat.D3DFMT_A8, DXGI_FORMAT.DXGI_FORMAT_A8_UNORM, 0),
            (TextureFormat.D3DFMT_L8, DXGI_FORMAT.DXGI_FORMAT_R8_UNORM, 0),
            (TextureFormat.D3DFMT_DXT1, DXGI_FORMAT.DXGI_FORMAT_BC1_UNORM, 0x31545844),
            (TextureFormat.D3DFMT_DXT3, DXGI_FORMAT.DXGI_FORMAT_BC2_UNORM, 0x33545844),
            (TextureFormat.D3DFMT_DXT5, DXGI_FORMAT.DXGI_FORMAT_BC3_UNORM, 0x35545844),
            (TextureFormat.D3DFMT_ATI1, DXGI_FORMAT.DXGI_FORMAT_BC4_UNORM, 0x31495441),
            (TextureFormat.D3DFMT_ATI2, DXGI_FORMAT.DXGI_FORMAT_BC5_UNORM, 0x32495441),
            (TextureFormat.D3DFMT_BC7, DXGI_FORMAT.DXGI_FORMAT_BC7_UNORM, 0x30315844), // "DX10" + extension header
        };

        // Legacy pixel formats by bit count and channel masks (R, G, B, A).
        static readonly (TextureFormat tf, uint bits, uint r, uint g, uint b, uint a)[] Masks =
        {
            (TextureFormat.D3DFMT_A8R8G8B8, 32, 0xFF0000, 0xFF00, 0xFF, 0xFF000000),
            (TextureFormat.D3DFMT_X8R8G8B8, 32, 0xFF0000, 0xFF00, 0xFF, 0),
            (TextureFormat.D3DFMT_A8B8G8R8, 32, 0xFF, 0xFF00, 0xFF0000, 0xFF000000),
            (TextureFormat.D3DFMT_A1R5G5B5, 16, 0x7C00, 0x3E0, 0x1F, 0x8000),
            (TextureFormat.D3DFMT_A8, 8, 0, 0, 0, 0xFF),
            (TextureFormat.D3DFMT_L8, 8, 0xFF, 0, 0, 0),
        };

        public static DXGI_FORMAT GetDXGIFormat(TextureFormat f) => Formats.FirstOrDefault(x => x.tf == f).dx;

        public static Texture GetTexture(byte[] ddsfile)
        {
            var r = new BinaryReader(new MemoryStream(ddsfile));
            if (ddsfile.Length < 128 || r.ReadUInt32() != 0x20534444) throw new InvalidDataException("not a DDS file");
            r.ReadUInt32(); r.ReadUInt32();
            int height = r.ReadInt32(), width = r.ReadInt32();
            r.ReadUInt32();
            int depth = r.ReadInt32(), mips = r.ReadInt32();
            r.BaseStream.Position = 80;
            uint pfFlags = r.ReadUInt32(), fourcc = r.ReadUInt32(), bits = r.ReadUInt32();
            uint rm = r.ReadUInt32(), gm = r.ReadUInt32(), bm = r.ReadUInt32(), am = r.ReadUInt32();
            int start = 128;
            TextureFormat tf;
            if ((pfFlags & 4) != 0)
            {
                if (fourcc == 0x30315844)
                {
                    var dx = (DXGI_FORMAT)BitConverter.ToUInt32(ddsfile, 128);
                    start = 148;
                    tf = Formats.FirstOrDefault(x => x.dx == dx && (x.fourcc != 0)).tf;
                    if (tf == 0) throw new InvalidDataException("unsupported DX10 format " + dx);
                }
                else
                {
                    tf = Formats.FirstOrDefault(x => x.fourcc == fourcc && fourcc != 0x30315844).tf;
                    if (tf == 0) throw new InvalidDataException("unsupported DDS fourCC " + fourcc.ToString("X8"));
                }
            }
            else
            {
                tf = Masks.FirstOrDefault(x => x.bits == bits && x.r == rm && x.g == gm && x.b == bm && x.a == ((pfFlags & 3) != 0 ? am : 0)).tf;
                if (tf == 0) throw new InvalidDataException($"unsupported DDS pixel format ({bits} bits)");
            }
            DXTex.ComputePitch(GetDXGIFormat(tf), width, height, out int row, out _, 0);
            return new Texture
            {
                Width = (ushort)width, Height = (ushort)height, Depth = (ushort)Math.Max(1, depth), Levels = (byte)Math.Max(1, mips),
                Format = tf, Stride = (ushort)row, Data = new TextureData { FullData = ddsfile.AsSpan(start).ToArray() },
            };
        }

        public static byte[] GetDDSFile(Texture texture)
        {
            var fmt = GetDXGIFormat(texture.Format);
            var f = Formats.First(x => x.tf == texture.Format);
            var m = Masks.FirstOrDefault(x => x.tf == texture.Format);
            bool dx10 = f.fourcc == 0x30315844, compressed = DXTex.IsCompressed(fmt);
            DXTex.ComputePitch(fmt, texture.Width, texture.Height, out int row, out int slice, 0);
            var ms = new MemoryStream(); var w = new BinaryWriter(ms);
            w.Write(0x20534444u); w.Write(124u);
            w.Write(0x1007u | 0x20000u | (compressed ? 0x80000u : 0x8u)); // caps, height, width, pixel format, mip count, pitch or linear size
            w.Write((uint)texture.Height); w.Write((uint)texture.Width); w.Write((uint)(compressed ? slice : row));
            w.Write((uint)Math.Max((int)texture.Depth, 1)); w.Write((uint)Math.Max((int)texture.Levels, 1));
            w.Write(new byte[44]);
            w.Write(32u);
            if (compressed) { w.Write(4u); w.Write(f.fourcc); w.Write(new byte[20]); }
            else
            {
                // alpha-only, luminance, or RGB with alpha pixels when there is an alpha mask
                w.Write(m.tf == TextureFormat.D3DFMT_A8 ? 2u : m.tf == TextureFormat.D3DFMT_L8 ? 0x20000u : 0x40u | (m.a != 0 ? 1u : 0u)); w.Write(0u); w.Write(m.bits); w.Write(m.r); w.Write(m.g); w.Write(m.b); w.Write(m.a);
            }
            w.Write(0x1000u | (texture.Levels > 1 ? 0x400008u : 0u)); w.Write(new byte[16]);
            if (dx10) { w.Write((uint)fmt); w.Write(3u); w.Write(0u); w.Write(1u); w.Write(0u); }
            w.Write(texture.Data?.FullData ?? Array.Empty<byte>());
            return ms.ToArray();
        }

        // One mip as BGRA bytes; null when the data is short or missing.
        public static byte[] GetPixels(Texture texture, int mip)
        {
            var fmt = GetDXGIFormat(texture.Format);
            if (texture.Data?.FullData == null) return null;
            int w = texture.Width, h = texture.Height, off = 0;
            for (int i = 0; i < mip; i++) { DXTex.ComputePitch(fmt, w, h, out _, out int s, 0); off += s; w = Math.Max(1, w / 2); h = Math.Max(1, h / 2); }
            DXTex.ComputePitch(fmt, w, h, out _, out int size, 0);
            var src = texture.Data.FullData;
            if (off + size > src.Length) return null;
            var px = new byte[w * h * 4];
            if (DXTex.IsCompressed(fmt))
            {
                var bc = texture.Format switch
                {
                    TextureFormat.D3DFMT_DXT1 => CompressionFormat.Bc1WithAlpha, TextureFormat.D3DFMT_DXT3 => CompressionFormat.Bc2,
                    TextureFormat.D3DFMT_DXT5 => CompressionFormat.Bc3, TextureFormat.D3DFMT_ATI1 => CompressionFormat.Bc4,
                    TextureFormat.D3DFMT_ATI2 => CompressionFormat.Bc5, _ => CompressionFormat.Bc7,
                };
                var rgba = new BcDecoder().DecodeRaw(src.AsSpan(off, size).ToArray(), w, h, bc);
                for (int i = 0; i < w * h; i++) { px[i * 4] = rgba[i].b; px[i * 4 + 1] = rgba[i].g; px[i * 4 + 2] = rgba[i].r; px[i * 4 + 3] = rgba[i].a; }
                return px;
            }
            for (int i = 0; i < w * h; i++)
            {
                int o = i * 4;
                switch (texture.Format)
                {
                    case TextureFormat.D3DFMT_A8R8G8B8: Array.Copy(src, off + o, px, o, 4); break;
                    case TextureFormat.D3DFMT_X8R8G8B8: Array.Copy(src, off + o, px, o, 3); px[o + 3] = 255; break;
                    case TextureFormat.D3DFMT_A8B8G8R8: px[o] = src[off + o + 2]; px[o + 1] = src[off + o + 1]; px[o + 2] = src[off + o]; px[o + 3] = src[off + o + 3]; break;
                    case TextureFormat.D3DFMT_A1R5G5B5:
                        int v = BitConverter.ToUInt16(src, off + i * 2);
                        px[o] = (byte)((v & 0x1F) * 255 / 31); px[o + 1] = (byte)(((v >> 5) & 0x1F) * 255 / 31); px[o + 2] = (byte)(((v >> 10) & 0x1F) * 255 / 31); px[o + 3] = (byte)((v & 0x8000) != 0 ? 255 : 0);
                        break;
                    case TextureFormat.D3DFMT_A8: px[o + 3] = src[off + i]; break;
                    case TextureFormat.D3DFMT_L8: px[o] = px[o + 1] = px[o + 2] = src[off + i]; px[o + 3] = 255; break;
                }
            }
            return px;
        }
    }
}
