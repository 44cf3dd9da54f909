// Stand-in for a GTA V install (the game is the host program and cannot be had here). Writes into a folder what
// yptool reads from an install, made through the CodeWalker.Core stand-in so that the archives are what it reads:
// GTA5.exe (any bytes), update/update.rpf, common.rpf, x64a.rpf, x64b.rpf and a DLC pack. Everything is plainly made
// here (boxes on bones, flat-colour textures, short XML and text files); nothing is copied from the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using CodeWalker.GameFiles;
using CodeWalker.Utils;
using SharpDX;

static class MakeInstall
{
    static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: MakeInstall <folder>"); return 2; }
        string gta = Path.GetFullPath(args[0]);
        Directory.CreateDirectory(Path.Combine(gta, "update", "x64", "dlcpacks", "mpheist"));
        File.WriteAllBytes(Path.Combine(gta, "GTA5.exe"), T("MZ stand-in GTA V executable"));

        var update = Archive(Path.Combine(gta, "update"), "update.rpf");
        Put(update, "x64\\patch\\data\\effects\\ptfx.rpf", Pack(r => Put(r, "core.ypt", Ypt(CoreXml, Tex("blood_splat", 16, 140, 10, 10, true)))));
        Put(update, "common\\data\\effects\\bloodfx.dat", T(BloodFxDat));
        Put(update, "common\\data\\effects\\decals.dat", T(DecalsDat));
        Put(update, "common\\data\\effects\\vfxlightningsettings.xml", T("<CVfxLightningSettings><lightningOccurranceChance value=\"0.25\" /><lightningShakeIntensity value=\"0.1\" /></CVfxLightningSettings>"));
        Put(update, "common\\data\\clouds.xml", T(CloudsXml));
        foreach (var w in new[] { "EXTRASUNNY", "CLEAR", "RAIN" })
            Put(update, $"common\\data\\timecycle\\w_{w.ToLowerInvariant()}.xml", T(Weather(w, 0.2f)));
        Put(update, "common\\data\\levels\\gta5\\time.xml", T("<TimeInfo><sunrise value=\"6.0\" /><sunset value=\"20.0\" /><dayLengthMinutes value=\"48\" /></TimeInfo>"));
        Put(update, "common\\data\\levels\\gta5\\weather.xml", T("<CWeatherTypeList><WeatherTypes><Item><Name>EXTRASUNNY</Name></Item><Item><Name>CLEAR</Name></Item><Item><Name>RAIN</Name><Rain value=\"1.0\" /></Item></WeatherTypes></CWeatherTypeList>"));
        Put(update, "common\\data\\cloudkeyframes.xml", T("<CloudKeyframes><Item><time value=\"0\" /><density value=\"0.3\" /></Item><Item><time value=\"12\" /><density value=\"0.6\" /></Item></CloudKeyframes>"));
        Put(update, "common\\data\\visualsettings.dat", T("# visual settings\nsky.sun.centreStart 0.5\nsky.sun.centreEnd 0.6\nsky.moon.size 1.2\n"));
        var sky = new YtdFile { TextureDict = Dict(Tex("starfield", 16, 20, 20, 40), Tex("moon", 8, 230, 230, 210), Tex("dither", 4, 128, 128, 128), Dxt1("noise16_p", 8)) };
        Put(update, "x64\\textures\\skydome.ytd", sky.Save());

        var common = Archive(gta, "common.rpf");
        Put(common, "data\\timecycle\\w_clear.xml", T(Weather("CLEAR", 0.1f)));
        Put(common, "data\\clouds.xml", T(CloudsXml.Replace("0.8", "0.5")));

        var x64a = Archive(gta, "x64a.rpf");
        Put(x64a, "models\\cdimages\\peds.rpf", Pack(Ped));
        Put(x64a, "models\\cdimages\\weapons.rpf", Pack(r =>
        {
            Put(r, "w_pi_pistol.ydr", Weapon("w_pi_pistol", true));
            Put(r, "w_pi_combatpistol.ydr", Weapon("w_pi_combatpistol", false));
        }));
        Clips(x64a);

        var x64b = Archive(gta, "x64b.rpf");
        Put(x64b, "levels\\gta5\\cloudhats\\v_clouds.rpf", Pack(r =>
        {
            Put(r, "cloudhat_rain_a.ydr", CloudHat("cloudhat_rain_a", "skyhat_rain02_ap", "skyhat_rain02_n2", 50f));
            Put(r, "cloudhat_cirrus_a.ydr", CloudHat("cloudhat_cirrus_a", "skyhat_cirrus_ap", "skyhat_cirrus_n", 60f));
            Put(r, "cloudhat_cirrus.ytd", new YtdFile { TextureDict = Dict(Tex("skyhat_cirrus_ap", 8, 220, 220, 230), Tex("skyhat_cirrus_n", 8, 128, 128, 255)) }.Save());
        }));

        var dlc = Archive(Path.Combine(gta, "update", "x64", "dlcpacks", "mpheist"), "dlc.rpf");
        Put(dlc, "x64\\data\\effects\\ptfx\\scr_heist.ypt", Ypt(HeistXml));

        Console.WriteLine("stand-in GTA V install written to " + gta);
        return 0;
    }

    static byte[] T(string s) => Encoding.UTF8.GetBytes(s);

    // ---- archives ----

    static RpfDirectoryEntry Archive(string folder, string name)
    {
        if (File.Exists(Path.Combine(folder, name))) File.Delete(Path.Combine(folder, name));
        return RpfFile.CreateNew(folder, name).Root;
    }

    static void Put(RpfDirectoryEntry root, string path, byte[] data)
    {
        var parts = path.Split('\\');
        var d = root;
        foreach (var p in parts[..^1]) d = d.Directories.FirstOrDefault(x => x.Name == p) ?? RpfFile.CreateDirectory(d, p);
        RpfFile.CreateFile(d, parts[^1], data);
    }

    // A nested archive's bytes.
    static byte[] Pack(Action<RpfDirectoryEntry> fill)
    {
        string tmp = Directory.CreateTempSubdirectory("makeinstall").FullName;
        fill(RpfFile.CreateNew(tmp, "pack.rpf").Root);
        var b = File.ReadAllBytes(Path.Combine(tmp, "pack.rpf"));
        Directory.Delete(tmp, true);
        return b;
    }

    // ---- textures ----

    static Texture Tex(string name, int size, byte r, byte g, byte b, bool holes = false)
    {
        var px = new byte[size * size * 4];
        for (int i = 0; i < size * size; i++)
        {
            px[i * 4] = b; px[i * 4 + 1] = g; px[i * 4 + 2] = r;
            px[i * 4 + 3] = holes && i % 3 == 0 ? (byte)0 : (byte)255;
        }
        return new Texture { Name = name, Width = (ushort)size, Height = (ushort)size, Depth = 1, Levels = 1, Stride = (ushort)(size * 4), Format = TextureFormat.D3DFMT_A8R8G8B8, Data = new TextureData { FullData = px } };
    }

    // BC1 blocks of two colours each: red, and above each block's diagonal green (even block columns) or blue (odd ones).
    static Texture Dxt1(string name, int size)
    {
        var data = new byte[size / 4 * (size / 4) * 8];
        uint indices = 0;
        for (int p = 0; p < 16; p++) if (p % 4 > p / 4) indices |= 1u << (p * 2);
        for (int b = 0; b < data.Length / 8; b++)
        {
            BitConverter.TryWriteBytes(data.AsSpan(b * 8), (ushort)0xF800);
            BitConverter.TryWriteBytes(data.AsSpan(b * 8 + 2), (ushort)(b % (size / 4) % 2 == 0 ? 0x07E0 : 0x001F));
            BitConverter.TryWriteBytes(data.AsSpan(b * 8 + 4), indices);
        }
        return new Texture { Name = name, Width = (ushort)size, Height = (ushort)size, Depth = 1, Levels = 1, Stride = (ushort)(size / 4 * 8), Format = TextureFormat.D3DFMT_DXT1, Data = new TextureData { FullData = data } };
    }

    static TextureDictionary Dict(params Texture[] t) { var d = new TextureDictionary(); d.BuildFromTextureList(t.ToList()); return d; }

    // ---- particles ----

    static byte[] Ypt(string xml, params Texture[] textures)
    {
        string tmp = Directory.CreateTempSubdirectory("makeinstall").FullName;
        foreach (var t in textures) File.WriteAllBytes(Path.Combine(tmp, t.Name + ".dds"), DDSIO.GetDDSFile(t));
        var ypt = XmlYpt.GetYpt(xml, tmp);
        Directory.Delete(tmp, true);
        return ypt.Save();
    }

    static string Emitter(string emitter, string particle, string evolutions) =>
        $"<Item><EmitterRule>{emitter}</EmitterRule><ParticleRule>{particle}</ParticleRule><PlaybackRateScalarKFP><Keyframes><Item x=\"0\" y=\"1\" z=\"1\" w=\"0\" /></Keyframes></PlaybackRateScalarKFP>{evolutions}</Item>";

    static readonly string SizeEvolution =
        "<EvolutionList><Evolutions><Item>LOD</Item><Item>size</Item></Evolutions><EvolvedKeyframeProps>" +
        "<Item><Name>ptxu_Size:m_sizeMinKFP</Name><BlendMode value=\"1\" /><Items><Item><EvolutionID value=\"1\" /><IsLodEvolution value=\"false\" />" +
        "<Keyframes><Item x=\"0\" y=\"0.04\" z=\"0.06\" w=\"0\" /></Keyframes></Item></Items></Item></EvolvedKeyframeProps></EvolutionList>";

    static readonly string CoreXml =
        "<ParticleEffectsList><Name>core</Name><EffectRuleDictionary>" +
        "<Item><Name>blood_entry_head</Name><LodEvoDistanceMin value=\"5\" /><LodEvoDistanceMax value=\"40\" /><EventEmitters>" +
        Emitter("blood_entry_em", "blood_drops", SizeEvolution) + Emitter("blood_mist_em", "blood_mist_pa", "") + "</EventEmitters></Item>" +
        "<Item><Name>blood_exit_head</Name><LodEvoDistanceMin value=\"5\" /><LodEvoDistanceMax value=\"40\" /><EventEmitters>" +
        Emitter("blood_exit_em", "blood_drops", "<EvolutionList><Evolutions><Item>angle</Item></Evolutions></EvolutionList>") + "</EventEmitters></Item>" +
        "<Item><Name>blood_mist</Name><LodEvoDistanceMin value=\"10\" /><LodEvoDistanceMax value=\"60\" /><EventEmitters>" + Emitter("blood_mist_em", "blood_mist_pa", "") + "</EventEmitters></Item>" +
        "</EffectRuleDictionary><EmitterRuleDictionary>" +
        "<Item><Name>blood_entry_em</Name><IsOneShot value=\"true\" /><SpawnRateOverTimeKFP><Keyframes><Item x=\"0\" y=\"40\" z=\"60\" w=\"0\" /></Keyframes></SpawnRateOverTimeKFP></Item>" +
        "<Item><Name>blood_exit_em</Name><IsOneShot value=\"true\" /><SpawnRateOverTimeKFP><Keyframes><Item x=\"0\" y=\"20\" z=\"30\" w=\"0\" /></Keyframes></SpawnRateOverTimeKFP></Item>" +
        "<Item><Name>blood_mist_em</Name><IsOneShot value=\"false\" /><SpawnRateOverTimeKFP><Keyframes><Item x=\"0\" y=\"5\" z=\"8\" w=\"0\" /></Keyframes></SpawnRateOverTimeKFP></Item>" +
        "</EmitterRuleDictionary><ParticleRuleDictionary>" +
        "<Item><Name>blood_drops</Name><TextureName>blood_splat</TextureName><IsLit value=\"true\" /><AllBehaviours><Decal><DecalID value=\"1017\" /><Dimensions x=\"0.1\" y=\"0.1\" z=\"0\" w=\"0\" /></Decal><Velocity><SpeedScalar value=\"2\" /></Velocity></AllBehaviours></Item>" +
        "<Item><Name>blood_mist_pa</Name><TextureName>blood_splat</TextureName><IsLit value=\"false\" /><AllBehaviours><Wind><WindInfluence value=\"0.5\" /></Wind></AllBehaviours></Item>" +
        "</ParticleRuleDictionary><TextureDictionary><Item><Name>blood_splat</Name><FileName>blood_splat.dds</FileName></Item></TextureDictionary><DrawableDictionary /></ParticleEffectsList>";

    static readonly string HeistXml =
        "<ParticleEffectsList><Name>scr_heist</Name><EffectRuleDictionary><Item><Name>scr_heist_sparks</Name><EventEmitters>" + Emitter("scr_heist_sparks_em", "scr_heist_sparks_pa", "") +
        "</EventEmitters></Item></EffectRuleDictionary><EmitterRuleDictionary><Item><Name>scr_heist_sparks_em</Name><IsOneShot value=\"true\" /></Item></EmitterRuleDictionary>" +
        "<ParticleRuleDictionary><Item><Name>scr_heist_sparks_pa</Name><IsLit value=\"false\" /></Item></ParticleRuleDictionary><TextureDictionary /><DrawableDictionary /></ParticleEffectsList>";

    // Rows as BloodFx.Row reads them: key, 33 numbers (prob, six decal ids, tint, ... growth), four FX systems, SIZE_EVO, FX_PROB, blood damage.
    static readonly string BloodFxDat = string.Join("\n",
        "# stand-in bloodfx.dat", "1.0",
        "BLOODFX_TABLE_DEAD_MP_START",
        "HEAD " + string.Join(" ", Enumerable.Range(0, 24).Select(i => i < 5 ? "BLOOD_HEAD_MELEE" : i < 8 ? "BLOOD_HEAD_PISTOL" : "BLOOD_HEAD_RIFLE")) + " -",
        "BLOODFX_TABLE_DEAD_MP_END",
        "BLOODFX_TABLE_DEAD_START",
        "HEAD " + string.Join(" ", Enumerable.Range(0, 24).Select(i => i < 5 ? "BLOOD_HEAD_MELEE" : "BLOOD_HEAD_RIFLE")),
        "BLOODFX_TABLE_DEAD_END",
        "BLOODFX_ENTRY_INFO_START",
        "BLOOD_HEAD_PISTOL 1.0 1017 1018 1020 1021 0 0 1.0 1.0 1.0 0.5 0.6 20 10 4 2 0.2 1.0 1.5 0.05 0.1 0.04 0.08 0.1 0.2 0.08 0.15 10 20 0.2 1.0 1.2 1.5 blood_entry_head - - blood_mist 1.0 1.0 BLOOD_DAMAGE_HEAD -",
        "BLOOD_HEAD_RIFLE 1.0 1017 1018 1020 1021 1030 1031 1.0 1.0 1.0 0.5 0.6 25 12 4 2 0.2 1.0 1.5 0.06 0.12 0.05 0.1 0.12 0.25 0.1 0.2 10 20 0.2 1.0 1.2 1.5 blood_entry_head - - - 1.5 1.0 BLOOD_DAMAGE_HEAD",
        "BLOOD_HEAD_MELEE 1.0 1040 0 0 0 0 0 1.0 1.0 1.0 0.5 0.6 blood_mist - - -",
        "BLOODFX_ENTRY_INFO_END",
        "BLOODFX_EXIT_INFO_START",
        "BLOOD_HEAD_PISTOL 1.0 1022 1023 0 0 0 0 1.0 1.0 1.0 0.5 0.6 20 10 4 2 0.2 1.0 1.5 0.05 0.1 0.04 0.08 0.1 0.2 0.08 0.15 10 20 0.2 1.0 1.2 1.5 blood_exit_head - - - 1.0 0.8",
        "BLOODFX_EXIT_INFO_END", "");

    // Decal ids with their textures, as a plain table.
    static readonly string DecalsDat = string.Join("\n",
        "# id texture sizeMin sizeMax life", "1017 blood_splat_a 0.10 0.15 30", "1018 blood_splat_soak_a 0.12 0.18 30", "1020 blood_spray_a 0.20 0.30 20",
        "1021 blood_spray_soak_a 0.20 0.35 20", "1022 blood_exit_a 0.15 0.25 30", "1023 blood_exit_soak_a 0.15 0.30 30", "2000 bullet_hole_concrete 0.03 0.05 60", "");

    // ---- sky ----

    static string Weather(string name, float haze) =>
        $"<timecycle_keyframe_data version=\"1.000000\"><cycle name=\"{name}\" regions=\"2\"><region name=\"GLOBAL\">" +
        $"<sky_zenith_col_r>0.2 0.2 0.25 0.3 0.3 0.25 0.2 0.2 0.2 0.2 0.2 0.2 0.2</sky_zenith_col_r><sky_haze>{haze} {haze} {haze} {haze} {haze} {haze} {haze} {haze} {haze} {haze} {haze} {haze} {haze}</sky_haze></region></cycle></timecycle_keyframe_data>";

    static readonly string CloudsXml =
        "<CloudsSettings><CloudHatSettings><CloudHat><Name>cloudhat_rain_a</Name><Probability value=\"0.8\" /><TransitionAltitude value=\"800\" /></CloudHat>" +
        "<CloudHat><Name>cloudhat_cirrus_a</Name><Probability value=\"0.4\" /><TransitionAltitude value=\"1200\" /></CloudHat></CloudHatSettings></CloudsSettings>";

    // ---- geometry ----

    const uint SKINNED = 79, RIGID = 73, CLOUD = 89;   // flags: position, weights, indices, normal, colour, texcoord
    static readonly Dictionary<uint, ulong> Types = new()
    {
        [SKINNED] = 6 | 9 << 4 | 9 << 8 | 6 << 12 | 5 << 24,   // Float3, Colour, Colour, Float3, Float2
        [RIGID] = 6 | 6 << 12 | 5 << 24,
        [CLOUD] = 6 | 6 << 12 | 9 << 16 | 5 << 24,
    };

    sealed class Mesh
    {
        readonly VertexDeclaration Decl;
        readonly BinaryWriter V = new BinaryWriter(new MemoryStream());
        readonly List<ushort> I = new List<ushort>();
        int Count;
        public Vector3 Min = new Vector3(float.MaxValue), Max = new Vector3(float.MinValue);
        public Mesh(uint flags) { Decl = new VertexDeclaration { Flags = flags, Types = Types[flags] }; }

        public void Vert(Vector3 p, Vector3 n, Vector2 uv, int bone)
        {
            V.Write(p.X); V.Write(p.Y); V.Write(p.Z);
            if ((Decl.Flags & 2) != 0) { V.Write(new byte[] { 255, 0, 0, 0 }); V.Write(new byte[] { (byte)bone, 0, 0, 0 }); }
            V.Write(n.X); V.Write(n.Y); V.Write(n.Z);
            if ((Decl.Flags & 16) != 0) V.Write(new byte[] { 255, 255, 255, 200 });
            V.Write(uv.X); V.Write(uv.Y);
            Min = Vector3.Min(Min, p); Max = Vector3.Max(Max, p);
            Count++;
        }

        public void Tri(int a, int b, int c) { I.Add((ushort)a); I.Add((ushort)b); I.Add((ushort)c); }

        // Four corners per face, wound counter-clockwise seen from outside.
        public void Box(Vector3 lo, Vector3 hi, int bone)
        {
            for (int ax = 0; ax < 3; ax++)
                for (int s = 0; s < 2; s++)
                {
                    int a = (ax + 1) % 3, b = (ax + 2) % 3, start = Count;
                    var n = Vector3.Zero; n[ax] = s == 0 ? -1 : 1;
                    foreach (var (i, j) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) })
                    {
                        var p = lo; p[ax] = s == 0 ? lo[ax] : hi[ax]; p[a] = i == 0 ? lo[a] : hi[a]; p[b] = j == 0 ? lo[b] : hi[b];
                        Vert(p, n, new Vector2(i, j), bone);
                    }
                    if (s == 1) { Tri(start, start + 1, start + 2); Tri(start, start + 2, start + 3); }
                    else { Tri(start, start + 2, start + 1); Tri(start, start + 3, start + 2); }
                }
        }

        public int Next => Count;

        public Drawable Drawable(string name, bool skin, ShaderGroup shaders = null, Skeleton skeleton = null)
        {
            var data = new VertexData { Info = Decl, VertexBytes = ((MemoryStream)V.BaseStream).ToArray(), VertexCount = Count };
            ushort stride = (ushort)(data.VertexBytes.Length / Count);
            var g = new DrawableGeometry
            {
                VertexData = data, VertexStride = stride, VerticesCount = (ushort)Count, IndicesCount = (uint)I.Count,
                VertexBuffer = new VertexBuffer { Info = Decl, Data1 = data, VertexCount = (uint)Count, VertexStride = stride },
                IndexBuffer = new IndexBuffer { Indices = I.ToArray() },
            };
            var m = new DrawableModel { Geometries = new[] { g }, HasSkin = (byte)(skin ? 1 : 0), BoundsData = new[] { new AABB_s { Min = new Vector4(Min, 0), Max = new Vector4(Max, 0) } } };
            return new Drawable
            {
                Name = name, ShaderGroup = shaders, Skeleton = skeleton, DrawableModels = new DrawableModelsBlock { High = new[] { m } }, AllModels = new[] { m },
                BoundingBoxMin = Min, BoundingBoxMax = Max, BoundingCenter = (Min + Max) / 2, BoundingSphereRadius = (Max - Min).Length() / 2,
                LodDistHigh = 100, LodDistMed = 200, LodDistLow = 400, LodDistVlow = 800,
            };
        }
    }

    static byte[] Ydr(Drawable d) => new YdrFile { Drawable = d }.Save();

    // ---- the ped: a_m_y_business_01, GTA V bone names and tags, Z-up metres, rest pose without rotations ----

    static readonly (string Name, ushort Tag, short Parent, float X, float Y, float Z)[] Bones =
    {
        ("SKEL_ROOT", 0, -1, 0, 0, 0), ("SKEL_Pelvis", 11816, 0, 0, 0, 0.95f),
        ("SKEL_L_Thigh", 58271, 1, 0.1f, 0, -0.05f), ("SKEL_L_Calf", 63931, 2, 0, 0, -0.45f), ("SKEL_L_Foot", 14201, 3, 0, 0, -0.45f),
        ("SKEL_R_Thigh", 51826, 1, -0.1f, 0, -0.05f), ("SKEL_R_Calf", 36864, 5, 0, 0, -0.45f), ("SKEL_R_Foot", 52301, 6, 0, 0, -0.45f),
        ("SKEL_Spine0", 23553, 1, 0, 0, 0.05f), ("SKEL_Spine1", 24816, 8, 0, 0, 0.12f), ("SKEL_Spine2", 24817, 9, 0, 0, 0.12f), ("SKEL_Spine3", 24818, 10, 0, 0, 0.12f),
        ("SKEL_Neck_1", 39317, 11, 0, 0, 0.12f), ("SKEL_Head", 31086, 12, 0, 0, 0.07f),
        ("SKEL_L_Clavicle", 64729, 11, 0.05f, 0, 0.1f), ("SKEL_L_UpperArm", 45509, 14, 0.15f, 0, 0), ("SKEL_L_Forearm", 61163, 15, 0.28f, 0, 0), ("SKEL_L_Hand", 18905, 16, 0.25f, 0, 0),
        ("SKEL_R_Clavicle", 10706, 11, -0.05f, 0, 0.1f), ("SKEL_R_UpperArm", 40269, 18, -0.15f, 0, 0), ("SKEL_R_Forearm", 28252, 19, -0.28f, 0, 0), ("SKEL_R_Hand", 57005, 20, -0.25f, 0, 0),
        ("PH_R_Hand", 28422, 21, -0.08f, 0, 0), ("PH_L_Hand", 60309, 17, 0.08f, 0, 0),
    };
    const int PELVIS = 1, SPINE2 = 10, HEAD = 13, R_UPPERARM = 19, R_FOREARM = 20, PH_R_HAND = 22;

    static Vector3 At(int i) => i < 0 ? Vector3.Zero : At(Bones[i].Parent) + new Vector3(Bones[i].X, Bones[i].Y, Bones[i].Z);

    static void Limb(Mesh m, int bone, int child, float r)
    {
        var a = At(bone); var b = At(child);
        m.Box(Vector3.Min(a, b) - new Vector3(r), Vector3.Max(a, b) + new Vector3(r), bone);
    }

    static void Ped(RpfDirectoryEntry r)
    {
        const string model = "a_m_y_business_01";
        var skeleton = new Skeleton { Bones = new SkeletonBonesBlock { Items = Bones.Select(b => new Bone { Name = b.Name, Tag = b.Tag, ParentIndex = b.Parent, Translation = new Vector3(b.X, b.Y, b.Z), Rotation = Quaternion.Identity, Scale = Vector3.One }).ToArray() } };
        Put(r, model + ".yft", ResourceBuilder.Build(new FragType { Drawable = new FragDrawable { Skeleton = skeleton } }, 162));

        var head = new Mesh(SKINNED);
        head.Box(At(HEAD) + new Vector3(-0.09f, -0.1f, 0), At(HEAD) + new Vector3(0.09f, 0.1f, 0.22f), HEAD);
        var hair = new Mesh(SKINNED);
        hair.Box(At(HEAD) + new Vector3(-0.1f, -0.11f, 0.17f), At(HEAD) + new Vector3(0.1f, 0.11f, 0.25f), HEAD);
        var uppr = new Mesh(SKINNED);
        uppr.Box(At(PELVIS) + new Vector3(-0.18f, -0.1f, 0.05f), At(12) + new Vector3(0.18f, 0.1f, 0), SPINE2);
        foreach (var (bone, child) in new[] { (15, 16), (16, 17), (17, 23), (19, 20), (20, 21), (21, 22) }) Limb(uppr, bone, child, 0.05f);
        var lowr = new Mesh(SKINNED);
        foreach (var (bone, child) in new[] { (2, 3), (3, 4), (5, 6), (6, 7) }) Limb(lowr, bone, child, 0.07f);
        foreach (int foot in new[] { 4, 7 }) lowr.Box(At(foot) + new Vector3(-0.05f, -0.15f, -0.05f), At(foot) + new Vector3(0.05f, 0.05f, 0.05f), foot);
        var ydd = new[] { head.Drawable("head_000_r", true), hair.Drawable("hair_000_u", true), uppr.Drawable("uppr_000_u", true), lowr.Drawable("lowr_000_u", true) };
        Put(r, model + ".ydd", Rsc.Save(ydd, 165));
        Put(r, model + ".ytd", new YtdFile { TextureDict = Dict(Tex("head_diff_000_a_whi", 8, 200, 160, 130), Tex("hair_diff_000_a_uni", 8, 60, 40, 20, true), Tex("uppr_diff_000_a_uni", 8, 40, 40, 60), Tex("lowr_diff_000_a_uni", 8, 30, 30, 30)) }.Save());

        // Component 0 head, 2 hair, 3 uppr, 4 lowr; propMask bit 0 = universal (_u) drawable.
        string Comp(int propMask) => $"<Item><aDrawblData3><Item><propMask value=\"{propMask}\" /><aTexData><Item><texId value=\"0\" /></Item></aTexData></Item></aDrawblData3></Item>";
        var ymt = new XmlDocument();
        ymt.LoadXml("<CPedVariationInfo><availComp>0 255 1 2 3 255 255 255 255 255 255 255</availComp><aComponentData3>" + Comp(0) + Comp(1) + Comp(1) + Comp(1) + "</aComponentData3></CPedVariationInfo>");
        Put(r, model + ".ymt", ResourceBuilder.Build(XmlMeta.GetMeta(ymt), 2));
    }

    // ---- clips: a rotation track for every bone (the rest pose unless posed) and the root's translation ----

    static ClipMapEntry Clip(string name, float dur, Func<int, float, Quaternion> pose, bool asList = false)
    {
        int frames = (int)(dur * 30) + 1;
        var ids = new List<AnimationBoneId> { new AnimationBoneId { BoneId = 0, Track = 0 } };
        var values = new List<Vector4[]> { new Vector4[frames] };
        for (int b = 0; b < Bones.Length; b++)
        {
            ids.Add(new AnimationBoneId { BoneId = Bones[b].Tag, Track = 1 });
            values.Add(Enumerable.Range(0, frames).Select(f => { var q = pose(b, f / (frames - 1f)); return new Vector4(q.X, q.Y, q.Z, q.W); }).ToArray());
        }
        var anim = new Animation
        {
            Frames = (ushort)frames, Duration = dur, BoneIds = new ResourceSimpleList64_s<AnimationBoneId> { data_items = ids.ToArray() },
            Sequences = new ResourcePointerList64<Sequence> { data_items = new[] { new Sequence { Values = values.ToArray() } } },
        };
        ClipBase clip = asList
            ? new ClipAnimationList { Name = name, Animations = new ResourceSimpleArray<ClipAnimationsEntry> { Data = new List<ClipAnimationsEntry> { new ClipAnimationsEntry { Animation = anim, EndTime = dur, Rate = 1 } } } }
            : new ClipAnimation { Name = name, Animation = anim, EndTime = dur, Rate = 1 };
        return new ClipMapEntry { Clip = clip };
    }

    static byte[] Ycd(params ClipMapEntry[] clips) => Rsc.Save(clips.ToDictionary(c => (MetaHash)JenkHash.GenHash(c.Clip.ShortName), c => c), 46);

    static void Clips(RpfDirectoryEntry x64a)
    {
        // Falls backwards about the feet: the root turns a quarter about X.
        Quaternion Fall(int b, float t) => b == 0 ? Quaternion.RotationAxis(Vector3.UnitX, MathUtil.PiOverTwo * t * t) : Quaternion.Identity;
        Quaternion Lying(int b, float t) => Fall(b, 1);
        Quaternion Stand(int b, float t) => Quaternion.Identity;
        // Right arm straight ahead, the hand turned so the pistol's barrel points forward too; variation b bends the elbow up.
        Quaternion Aim(int b, float t) => b == R_UPPERARM ? Quaternion.RotationAxis(Vector3.UnitZ, MathUtil.PiOverTwo) : b == PH_R_HAND ? Quaternion.RotationAxis(Vector3.UnitZ, MathUtil.Pi) : Quaternion.Identity;
        Quaternion AimHigh(int b, float t) => b == R_FOREARM ? Quaternion.RotationAxis(Vector3.UnitY, 0.7f) : Aim(b, t);
        Put(x64a, "anim\\random@drunk_driver_1.ycd", Ycd(Clip("drunk_fall_over", 1.5f, Fall)));
        Put(x64a, "anim\\move_fall.ycd", Ycd(Clip("fall_over_back", 1.2f, Fall), Clip("stand_idle", 1.0f, Stand)));
        Put(x64a, "anim\\dead.ycd", Ycd(Clip("dead_a", 1.0f, Lying, true)));
        Put(x64a, "anim\\combat@aim_variations@1h@gang.ycd", Ycd(Clip("aim_variation_a", 2.0f, Aim), Clip("aim_variation_b", 2.0f, AimHigh)));
    }

    // ---- weapons: Z-up metres, barrel along +X, grip below the slide ----

    static byte[] Weapon(string name, bool muzzleBone)
    {
        var m = new Mesh(RIGID);
        m.Box(new Vector3(-0.03f, -0.015f, 0), new Vector3(0.19f, 0.015f, 0.05f), 0);
        m.Box(new Vector3(-0.03f, -0.014f, -0.1f), new Vector3(0.02f, 0.014f, 0), 0);
        var bones = new List<Bone> { new Bone { Name = "Gun_Root", Tag = 0, ParentIndex = -1, Rotation = Quaternion.Identity, Scale = Vector3.One } };
        bones.Add(new Bone { Name = "Gun_GripR", Tag = 41922, ParentIndex = 0, Translation = new Vector3(0, 0, -0.04f), Rotation = Quaternion.Identity, Scale = Vector3.One });
        if (muzzleBone) bones.Add(new Bone { Name = "Gun_Muzzle", Tag = 56180, ParentIndex = 0, Translation = new Vector3(0.19f, 0, 0.03f), Rotation = Quaternion.Identity, Scale = Vector3.One });
        var shaders = new ShaderGroup { Shaders = new ResourcePointerArray64<ShaderFX> { data_items = new ShaderFX[0] }, TextureDictionary = Dict(Tex(name + "_d", 8, 50, 50, 55)) };
        return Ydr(m.Drawable(name, false, shaders, new Skeleton { Bones = new SkeletonBonesBlock { Items = bones.ToArray() } }));
    }

    // ---- cloud hats: a dome plate of rings, one cloud shader, its two sheets embedded ----

    static byte[] CloudHat(string name, string sheet, string normal, float radius)
    {
        var m = new Mesh(CLOUD);
        const int SEG = 12;
        var rings = new[] { (r: radius, z: 0f, v: 0f), (r: radius * 0.7f, z: radius * 0.3f, v: 0.5f), (r: radius * 0.2f, z: radius * 0.5f, v: 1f) };
        foreach (var ring in rings)
            for (int s = 0; s <= SEG; s++)
            {
                float a = MathUtil.TwoPi * s / SEG;
                m.Vert(new Vector3(ring.r * MathF.Cos(a), ring.r * MathF.Sin(a), ring.z), Vector3.UnitZ, new Vector2(s / (float)SEG, ring.v), 0);
            }
        for (int k = 0; k < rings.Length - 1; k++)
            for (int s = 0; s < SEG; s++)
            {
                int a = k * (SEG + 1) + s, b = a + SEG + 1;
                m.Tri(a, a + 1, b + 1); m.Tri(a, b + 1, b);
            }
        string V(string n, float x, float y, float z, float w) => $"<Item name=\"{n}\" type=\"Vector\" x=\"{x}\" y=\"{y}\" z=\"{z}\" w=\"{w}\" />";
        var doc = new XmlDocument();
        doc.LoadXml("<Item><Name>clouds_animsoft</Name><FileName>clouds_animsoft.sps</FileName><RenderBucket value=\"1\" /><Parameters>" +
            $"<Item name=\"DiffuseSampler\" type=\"Texture\"><Name>{sheet}</Name></Item><Item name=\"BumpSampler\" type=\"Texture\"><Name>{normal}</Name></Item>" +
            V("gRescaleUV1", 1, 1, 0, 0) + V("gRescaleUV2", 2, 2, 0, 0) + V("gRescaleUV3", 4, 4, 0, 0) + V("gUVOffset1", 0, 0, 0, 0) + V("gUVOffset2", 0.1f, 0, 0, 0) + V("gUVOffset3", 0.2f, 0, 0, 0) +
            V("cloudLayerAnimScale1", 0.01f, 0, 0, 0) + V("cloudLayerAnimScale2", 0.02f, 0, 0, 0) + V("cloudLayerAnimScale3", 0.03f, 0, 0, 0) + V("gSoftParticleRange", 1, 0, 0, 0) + V("gCloudColor", 1, 1, 1, 1) +
            "</Parameters></Item>");
        var shader = new ShaderFX(); shader.ReadXml(doc.DocumentElement);
        var dict = Dict(Tex(sheet, 8, 230, 230, 240), Tex(normal, 8, 128, 128, 255));
        foreach (var p in shader.ParametersList.Parameters)
            if (p.Data is TextureBase tb) p.Data = dict.Textures.data_items.First(t => t.Name == tb.Name);
        return Ydr(m.Drawable(name, false, new ShaderGroup { Shaders = new ResourcePointerArray64<ShaderFX> { data_items = new[] { shader } }, TextureDictionary = dict }));
    }
}
