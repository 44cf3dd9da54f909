/*
 * Assembles a binary glTF (GLB) file in memory. Every piece of binary data goes through View,
 * which appends it to one shared buffer and records a buffer view. AccFloat, Material and
 * Primitive then point accessors, images and textures at those views by index, and the caller
 * fills the public arrays itself. Each method returns the index of the entry it appended, so
 * references hold only while entries are appended and never removed. Build is called last and
 * writes the JSON chunk, then the BIN chunk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text; using System.Text.Json.Nodes;
// GLB writer (JSON chunk + BIN chunk) with skins and TEXCOORD.
internal class GlbBuilder {
    public JsonArray Nodes = new(), Meshes = new(), Accessors = new(), Views = new(), Images = new(), Textures = new(), Materials = new(), Skins = new(), Animations = new(), Scenes = new();
    public JsonObject SceneExtras = null;
    MemoryStream bin = new MemoryStream();
    public JsonArray Arr(params float[] f) { var a = new JsonArray(); foreach (var x in f) a.Add(x); return a; }
    /// <summary>
    /// Pads the shared buffer to a 4-byte boundary before each view: a 6-byte buffer gets two zero
    /// bytes and the view starts at offset 8. Returns the new view's index.
    /// </summary>
    int View(byte[] data, int? target) { while (bin.Length % 4 != 0) bin.WriteByte(0); var v = new JsonObject { ["buffer"]=0, ["byteOffset"]=bin.Length, ["byteLength"]=data.Length }; if (target != null) v["target"]=target; bin.Write(data, 0, data.Length); Views.Add(v); return Views.Count - 1; }
    /// <summary>
    /// count is the number of elements, each holding f.Length / count floats. With minmax, min and
    /// max are per-component bounds: VEC3 data (1,5,0),(3,2,0) gives min [1,2,0] and max [3,5,0].
    /// </summary>
    public int AccFloat(float[] f, string type, int count, bool minmax = false, int? target = null) {
        var bytes = new byte[f.Length * 4]; Buffer.BlockCopy(f, 0, bytes, 0, bytes.Length);
        var acc = new JsonObject { ["bufferView"]=View(bytes, target), ["componentType"]=5126, ["count"]=count, ["type"]=type };
        if (minmax) { int c = f.Length / count; var mn = new float[c]; var mx = new float[c];
            for (int i = 0; i < c; i++) { mn[i] = float.MaxValue; mx[i] = float.MinValue; }
            for (int i = 0; i < count; i++) for (int k = 0; k < c; k++) { float v = f[i * c + k]; if (v < mn[k]) mn[k] = v; if (v > mx[k]) mx[k] = v; }
            acc["min"] = Arr(mn); acc["max"] = Arr(mx); }
        Accessors.Add(acc); return Accessors.Count - 1;
    }
    /// <summary>
    /// An embedded PNG becomes an image, a texture on sampler 0 and the base-color texture; Build
    /// emits that sampler whenever textures exist. Without a PNG the material gets a flat grey base
    /// color.
    /// </summary>
    public int Material(string name, byte[] png, bool alpha) {
        var pbr = new JsonObject { ["metallicFactor"]=0.0f, ["roughnessFactor"]=0.9f };
        if (png != null) {
            Images.Add(new JsonObject { ["name"]=name, ["bufferView"]=View(png, null), ["mimeType"]="image/png" });
            Textures.Add(new JsonObject { ["source"]=Images.Count - 1, ["sampler"]=0 });
            pbr["baseColorTexture"] = new JsonObject { ["index"]=Textures.Count - 1 };
        } else pbr["baseColorFactor"] = Arr(0.6f, 0.6f, 0.6f, 1f);
        var m = new JsonObject { ["name"]=name, ["pbrMetallicRoughness"]=pbr };
        if (alpha) { m["alphaMode"]="MASK"; m["alphaCutoff"]=0.5f; m["doubleSided"]=true; }
        Materials.Add(m); return Materials.Count - 1;
    }
    /// <summary>
    /// P, N and UV must hold one entry per vertex. When J is given, J and W hold four joints and
    /// four weights per vertex. The primitive is returned rather than added to Meshes, so the
    /// caller places it in a mesh.
    /// </summary>
    public JsonObject Primitive(List<Vector3> P, List<Vector3> N, List<Vector2> UV, List<ushort[]> J, List<float[]> W, List<uint> I, int mat) {
        int vc = P.Count;
        var attrs = new JsonObject { ["POSITION"]=AccFloat(P.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray(), "VEC3", vc, true, 34962), ["NORMAL"]=AccFloat(N.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray(), "VEC3", vc, false, 34962), ["TEXCOORD_0"]=AccFloat(UV.SelectMany(v => new[] { v.X, v.Y }).ToArray(), "VEC2", vc, false, 34962) };
        if (J != null) {
            var jb = new byte[vc * 8];
            // A slot with weight zero or below is written as joint 0 instead of its given joint;
            // each vertex takes 8 bytes, four 16-bit joints.
            for (int v = 0; v < vc; v++) for (int i = 0; i < 4; i++) { ushort gi = W[v][i] > 0 ? J[v][i] : (ushort)0; BitConverter.TryWriteBytes(new Span<byte>(jb, v * 8 + i * 2, 2), gi); }
            Accessors.Add(new JsonObject { ["bufferView"]=View(jb, 34962), ["componentType"]=5123, ["count"]=vc, ["type"]="VEC4" });
            attrs["JOINTS_0"]=Accessors.Count - 1;
            attrs["WEIGHTS_0"]=AccFloat(W.SelectMany(w => w).ToArray(), "VEC4", vc, false, 34962);
        }
        // Indices stay 16-bit while the vertex count is at most 65535, so every index fits a
        // ushort; with 70000 vertices they become 32-bit and the component type follows.
        bool use32 = vc > 65535; var ib = new byte[I.Count * (use32 ? 4 : 2)];
        for (int i = 0; i < I.Count; i++) if (use32) BitConverter.TryWriteBytes(new Span<byte>(ib, i * 4, 4), I[i]); else BitConverter.TryWriteBytes(new Span<byte>(ib, i * 2, 2), (ushort)I[i]);
        Accessors.Add(new JsonObject { ["bufferView"]=View(ib, 34963), ["componentType"]=use32 ? 5125 : 5123, ["count"]=I.Count, ["type"]="SCALAR" });
        return new JsonObject { ["attributes"]=attrs, ["indices"]=Accessors.Count - 1, ["material"]=mat, ["mode"]=4 };
    }
    public byte[] Build() {
        while (bin.Length % 4 != 0) bin.WriteByte(0);
        var root = new JsonObject {
            ["asset"] = new JsonObject { ["version"]="2.0", ["generator"]="DravaRio yptool " + PreviewStatus.EXPORTER_VERSION } };
        // Setting SceneExtras requires that Scenes already holds an entry.
        if (SceneExtras != null) ((JsonObject)Scenes[0])["extras"] = SceneExtras;
        root["scene"] = 0; root["scenes"] = Scenes; root["nodes"] = Nodes; root["meshes"] = Meshes;
        if (Materials.Count > 0) root["materials"] = Materials;
        if (Textures.Count > 0) { root["textures"] = Textures; root["images"] = Images;
            root["samplers"] = new JsonArray { new JsonObject { ["magFilter"]=9729, ["minFilter"]=9987, ["wrapS"]=10497, ["wrapT"]=10497 } }; }
        if (Skins.Count > 0) root["skins"] = Skins;
        if (Animations.Count > 0) root["animations"] = Animations;
        root["accessors"] = Accessors; root["bufferViews"] = Views;
        root["buffers"] = new JsonArray { new JsonObject { ["byteLength"]=bin.Length } };
        var json = Encoding.UTF8.GetBytes(root.ToJsonString());
        // The JSON chunk is padded with spaces to a multiple of 4, so 1023 bytes get one space;
        // the loop at the top has already aligned the binary buffer.
        int pad = (4 - json.Length % 4) % 4;
        var binArr = bin.ToArray();
        var ms = new MemoryStream(); var w = new BinaryWriter(ms);
        // The total length is the 12-byte header plus both chunks, each chunk with its own 8-byte
        // header.
        w.Write(0x46546C67); w.Write((uint)2); w.Write((uint)(20 + json.Length + pad + 8 + binArr.Length));
        w.Write((uint)(json.Length + pad)); w.Write(0x4E4F534A); w.Write(json);
        for (int i = 0; i < pad; i++) w.Write((byte)0x20);
        w.Write((uint)binArr.Length); w.Write(0x004E4942); w.Write(binArr);
        w.Flush(); return ms.ToArray();
    }
}
