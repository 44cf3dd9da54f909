using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using CodeWalker.GameFiles;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using Vector2 = System.Numerics.Vector2;

internal static partial class PedExport
{
    /// <summary>Weapon model of this run: w_pi_pistol unless export-pistol was given --weapon.</summary>
    static string Weapon;

    /// <summary>
    /// Victim fall clips (dictionary, clip, starts standing), tried in order. The flag only
    /// documents the entry: the head checks in ExportPed decide whether a clip is a fall.
    /// </summary>
    static readonly (string, string, bool)[] CLIPS =
    {
        ("random@drunk_driver_1", "drunk_fall_over", true),
    };

    /// <summary>Standing one-handed pistol aim clips (dictionary, clip), tried in order.</summary>
    static readonly (string, string)[] SHOOTER_CLIPS =
    {
        ("combat@aim_variations@1h@gang", "aim_variation_a"),
        ("combat@aim_variations@1h@gang", "aim_variation_b"),
    };

    /// <summary>GTA V ped components in component order (index = component id).</summary>
    static readonly string[] CompNames = { "head", "berd", "hair", "uppr", "lowr", "hand", "feet", "teef", "accs", "task", "decl", "jbib" };

    static float R4(float v) => (float)Math.Round(v, 4);

    /// <summary>Seconds a clip part plays, with BuildClipData's fallbacks for a bad rate or end time.</summary>
    static float ComputeClipSpan((Animation A, float S, float E, float R) part)
    {
        float rate = part.R > 0 ? part.R : 1f;
        float end = part.E > part.S ? part.E : part.S + part.A.Duration;
        return (end - part.S) / rate;
    }

    /// <summary>Appends the last key (the last <paramref name="size"/> floats) once when the clip holds to the loop period.</summary>
    static float[] ExtendHoldTail(float[] values, int size, ref AnimationTrackState state)
        => state.hold ? values.Concat(values.Skip(values.Length - size)).ToArray() : values;

    /// <summary>The status code and one-line message of a failed export.</summary>
    sealed class Fail : Exception
    {
        public string Code { get; }
        public Fail(string code, string message) : base(message) { Code = code; }
    }

    sealed class Prim
    {
        public List<Vector3> Positions = new(), Normals = new();
        public List<Vector2> UV = new();
        public List<ushort[]> JointIndices = new();
        public List<float[]> JointWeights = new();
        public List<uint> Indices = new();
        public int Mat;
        public string Comp;
    }

    /// <summary>A clip sampled at a fixed rate: per-bone local tracks in Y-up space, keyed by ped bone index.</summary>
    sealed class ClipData
    {
        public Dictionary<int, Vector3[]> TranslationTracks = new();
        public Dictionary<int, Quaternion[]> RotationTracks = new();
        public int Frames, Parts, Used, Skipped;
        public float DurS;
    }

    /// <summary>Every file and directory of the install's archives by lower-case name, the preferred copy first.</summary>
    sealed class Index
    {
        public int Rpfs;
        public Dictionary<string, List<RpfEntry>> Files;
        readonly Dictionary<string, RpfDirectoryEntry> dirs;

        public Index(string gta)
        {
            var found = new List<RpfEntry>();
            void Walk(RpfFile x)
            {
                if (!ScanGuard.Usable(x)) return;
                foreach (var e in x.AllEntries)
                    if (ScanGuard.Name(e) != null && ScanGuard.PathOf(e) != null) found.Add(e);
                if (x.Children != null) foreach (var c in x.Children) Walk(c);
            }
            foreach (var (path, rel) in YptTool.Rpfs(gta))
            {
                RpfFile f;
                try { f = new RpfFile(path, rel); f.ScanStructure(s => { }, s => { }); }
                catch (Exception e) { Log("WARN skip " + rel + ": " + One(e.Message)); continue; }
                if (!ScanGuard.Usable(f)) { Log("WARN skip " + rel + ": " + One(f.LastError ?? f.LastException?.Message)); continue; }
                Rpfs++;
                Walk(f);
            }
            // OrderBy is stable, so within one priority the scan order of YptTool.Rpfs decides.
            var ordered = found.OrderBy(e => YptTool.PathPriority(ScanGuard.PathOf(e))).ToList();
            Files = ordered.OfType<RpfFileEntry>().GroupBy(ScanGuard.Name).ToDictionary(g => g.Key, g => g.ToList<RpfEntry>());
            dirs = ordered.OfType<RpfDirectoryEntry>().GroupBy(ScanGuard.Name).ToDictionary(g => g.Key, g => g.First());
        }

        public RpfFileEntry Find(string fileName) => Files.TryGetValue(fileName.ToLowerInvariant(), out var l) ? (RpfFileEntry)l[0] : null;
        public RpfDirectoryEntry Dir(string name) => dirs.TryGetValue(name.ToLowerInvariant(), out var d) ? d : null;
    }

    /// <summary>A weapon model in Y-up metres, rigid, with its grip and muzzle in model space.</summary>
    sealed class Gun
    {
        public List<Prim> Prims = new();
        public List<(string, byte[])> Mats = new();
        public bool Grip, Fallback;
        public Vector3 GripPosM, Muzzle;
        public Matrix4x4 GripInv = Matrix4x4.Identity;
    }

    static Gun LoadPistol(Index idx, string model)
    {
        RpfFileEntry ydrEntry = idx.Find(model + ".ydr");
        if (ydrEntry == null)
            throw new Fail("pistol_export_failed", "weapon model not found in your GTA V: " + model + ".ydr");
        Drawable drawable = Load<YdrFile>(ydrEntry).Drawable;
        if (drawable == null)
            throw new Fail("pistol_export_failed", "no drawable in " + model + ".ydr");

        var gun = new Gun();
        int clothVerts = 0;
        foreach (DrawableModel dm in drawable.DrawableModels?.High ?? drawable.AllModels ?? Array.Empty<DrawableModel>())
        {
            if (dm?.Geometries == null)
                continue;
            foreach (DrawableGeometry geom in dm.Geometries)
            {
                Prim prim = ReadGeom(geom, null, 0, null, ref clothVerts);
                if (prim != null)
                    gun.Prims.Add(prim);
            }
        }
        if (gun.Prims.Count == 0)
            throw new Fail("pistol_export_failed", model + ": drawable has no readable geometry");
        FixWinding(gun.Prims);

        // One material for the whole weapon: the first embedded texture, else the first of <model>.ytd.
        Texture tex = drawable.ShaderGroup?.TextureDictionary?.Textures?.data_items?.FirstOrDefault(t => t != null);
        RpfFileEntry ytdEntry = tex == null ? idx.Find(model + ".ytd") : null;
        if (ytdEntry != null)
            tex = Load<YtdFile>(ytdEntry).TextureDict?.Textures?.data_items?.FirstOrDefault(t => t != null);
        byte[] png = TexPng(tex, out string texInfo);
        gun.Mats.Add((model, png));

        // Bind world transforms, composed as for the ped but with the weapon origin as the root.
        Bone[] bones = drawable.Skeleton?.Bones?.Items ?? Array.Empty<Bone>();
        var skel = new PedBuildContext { bones = bones, BoneCount = bones.Length };
        Matrix4x4[] world = skel.ComputeWorldMatrices(
            bones.Select(b => ToYUpVector(b.Translation)).ToArray(),
            bones.Select(b => ToYUpQuaternion(b.Rotation)).ToArray(),
            bones.Select(b => SafeScale(b.Scale)).ToArray(),
            Matrix4x4.Identity);
        int grip = Array.FindIndex(bones, b => b.Name == "Gun_GripR");
        if (grip >= 0)
        {
            gun.Grip = true;
            gun.GripPosM = world[grip].Translation;
            Matrix4x4.Invert(world[grip], out gun.GripInv);
        }
        int muzzle = Array.FindIndex(bones, b => b.Name == "Gun_Muzzle");
        if (muzzle >= 0)
            gun.Muzzle = world[muzzle].Translation;
        else
        {
            // The barrel points along +X, so the vertex furthest along it stands in for the muzzle.
            gun.Muzzle = gun.Prims.SelectMany(p => p.Positions).MaxBy(v => v.X);
            gun.Fallback = true;
        }
        Log($"GUN {model} ydr={ydrEntry.Path} prims={gun.Prims.Count} tris={gun.Prims.Sum(p => p.Indices.Count / 3)} bones={bones.Length} tex={(png != null ? texInfo + " png=" + png.Length : "-" + (texInfo != null ? " (" + texInfo + ")" : ""))} grip={(gun.Grip ? "Gun_GripR" : "-")} gripPosM=({gun.GripPosM.X:0.000},{gun.GripPosM.Y:0.000},{gun.GripPosM.Z:0.000}) muzzleM=({gun.Muzzle.X:0.000},{gun.Muzzle.Y:0.000},{gun.Muzzle.Z:0.000}) {(gun.Fallback ? "fallback tip (no Gun_Muzzle)" : "Gun_Muzzle")}");
        return gun;
    }

    /// <summary>Writes the weapon of this run as GunGlb: one rigid mesh with a Gun_Muzzle child node.</summary>
    static string ExportPistol(Index idx, string dir, string cacheKey)
    {
        Gun gun = LoadPistol(idx, Weapon);
        var gltf = new GlbBuilder();
        JsonArray V3(Vector3 v) => gltf.Arr(R4(v.X), R4(v.Y), R4(v.Z));

        var mats = new List<int>();
        foreach (var m in gun.Mats)
            mats.Add(gltf.Material(m.Item1, m.Item2, false));
        var primitives = new JsonArray();
        long tris = 0L;
        foreach (Prim prim in gun.Prims)
        {
            tris += prim.Indices.Count / 3;
            primitives.Add(gltf.Primitive(prim.Positions, prim.Normals, prim.UV, null, null, prim.Indices, mats[prim.Mat]));
        }
        gltf.Meshes.Add(new JsonObject { ["name"] = Weapon, ["primitives"] = primitives });
        gltf.Nodes.Add(new JsonObject { ["name"] = Weapon, ["mesh"] = 0, ["children"] = new JsonArray { 1 } });
        gltf.Nodes.Add(new JsonObject
        {
            ["name"] = "Gun_Muzzle",
            ["translation"] = gltf.Arr(gun.Muzzle.X, gun.Muzzle.Y, gun.Muzzle.Z),
            ["extras"] = new JsonObject { ["fallbackTip"] = gun.Fallback },
        });

        var manifest = new JsonObject
        {
            ["model"] = Weapon,
            ["weapon"] = new JsonObject
            {
                ["node"] = 0,
                ["muzzleNode"] = 1,
                ["muzzleLocalM"] = V3(gun.Muzzle),
                ["barrelAxis"] = "+X",
                ["gripBone"] = gun.Grip ? "Gun_GripR" : null,
                ["gripPosInGunM"] = V3(gun.GripPosM),
                ["fallbackTip"] = gun.Fallback,
            },
            ["upAxis"] = "Y",
            ["units"] = "m",
            ["origin"] = "weapon model origin",
            ["source"] = "buyer-install",
            ["cacheKey"] = cacheKey,
            ["exporter"] = EngineVersion(),
        };
        gltf.SceneExtras = new JsonObject { ["modmaker"] = manifest };
        gltf.Scenes.Add(new JsonObject { ["name"] = GunAsset, ["nodes"] = new JsonArray { 0 } });
        byte[] glb = gltf.Build();
        AtomicWrite(Path.Combine(dir, GunGlb), glb);
        Log($"PISTOL-OK {GunGlb} bytes={glb.Length} tris={tris} verts={gun.Prims.Sum(p => p.Positions.Count)} prims={gun.Prims.Count} textures={gun.Mats.Count(m => m.Item2 != null)} grip={(gun.Grip ? "Gun_GripR" : "-")} muzzleM=({gun.Muzzle.X:0.000},{gun.Muzzle.Y:0.000},{gun.Muzzle.Z:0.000}) fallbackTip={gun.Fallback}");
        return $"{Weapon}: {tris} tris, muzzle {(gun.Fallback ? "fallback tip +X" : "Gun_Muzzle")} ({gun.Muzzle.X:0.000},{gun.Muzzle.Y:0.000},{gun.Muzzle.Z:0.000})";
    }
}
