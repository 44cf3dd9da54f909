/*
 * Reads the game's cloud-hat drawables out of the install's x64b.rpf and writes re-textured,
 * rescaled and renamed copies, blanked texture variants and a JSON report into an output folder,
 * all driven by a JSON job. Run reads the flags and picks one of four modes: export clouds.xml,
 * inspect one ydr, list the stock hats, or run a job. A job loads the keys, pulls every ydr and
 * ytd by leaf name through ExtractAll, then builds each logo through BuildLogo. BuildLogo runs
 * LoadYdr, a new texture dictionary, a shader swap or a parameter look, sampler rebinding and
 * vertex scaling. After the logos come BlankYdr and BlankYtd for the listed plates, and optionally
 * the skydome copy, clouds.xml and the far ring, with InspectMap measuring each output. Keys are
 * loaded before any RPF is scanned in every mode that reads the install.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Diagnostics; using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml;
using SharpDX;
using CodeWalker.Utils;
using CodeWalker.GameFiles;

/// <summary>Builds custom sky-ring archetypes: blank cloud plates plus one readable logo each.</summary>
internal static class SkyRing
{
    /// <summary>
    /// Indented JSON is used only for output a person reads (inspect and stock); report.json is
    /// written compact.
    /// </summary>
    private static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions { WriteIndented = true };

    // The hat archetype the plates hijack.
    private const string RainName = "cloudhat_rain_a.ydr";
    /// <summary>
    /// Takes one placeholder, the leaf name, so the same message serves the rain hat, the blank
    /// plates and the skydome.
    /// </summary>
    private const string Missing = "Couldn't read {0} from your GTA V install " +
                                   "(x64b.rpf\\levels\\gta5\\cloudhats\\v_clouds.rpf).";
    private const string KeyFail = "Couldn't load the GTA encryption keys from your install.";

    /// <summary>--inspect map.ydr | --job job.json. Emits one JSON report; machine output on stdout.</summary>
    public static int Run(string[] args)
    {
        // Any exception in any mode lands in the catch below and becomes exit code 43 with one
        // line of message; usage errors return 2 instead.
        try
        {
            string job = null, inspect = null, stock = null, outArg = null, clouds = null;
            // Each flag takes the next argument as its value; a flag with nothing after it, or any
            // other token, is skipped, and a repeated flag keeps its last value.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--job" && i + 1 < args.Length) { job = args[++i]; continue; }
                if (args[i] == "--inspect" && i + 1 < args.Length) { inspect = args[++i]; continue; }
                if (args[i] == "--stock" && i + 1 < args.Length) { stock = args[++i]; continue; }
                if (args[i] == "--out" && i + 1 < args.Length) { outArg = args[++i]; continue; }
                if (args[i] == "--clouds" && i + 1 < args.Length) { clouds = args[++i]; continue; }
            }
            // --clouds <gta> : export the game's clouds.xml (update.rpf first, the pack's winning copy).
            if (clouds != null) return Clouds(clouds, outArg);
            // Modes are checked in a fixed order, --clouds, then --inspect, then --stock, then
            // --job, so only the first one present runs.
            if (inspect != null)
            {
                // An --inspect path that does not exist is a usage error, not a sky_ring_failed
                // error.
                if (!File.Exists(inspect)) { Console.Error.WriteLine("yptool: error: usage: sky-ring --inspect <file.ydr>"); return 2; }
                // Zero scales are reported because an inspected file is measured as it stands,
                // with nothing applied to it.
                Console.Out.WriteLine(JsonSerializer.Serialize(InspectMap(File.ReadAllBytes(inspect), 0f, 0f, 0f), Pretty));
                return 0;
            }
            if (stock != null) return Stock(stock, outArg);
            // Reached only when no other mode was given; an empty or missing job path returns 2.
            if (string.IsNullOrEmpty(job) || !File.Exists(job))
            { Console.Error.WriteLine("yptool: error: usage: sky-ring --job <job.json>"); return 2; }

            // Look and FarRing read JsonElements from this document, so every use of them must
            // finish inside this block before the document is disposed.
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(job)))
            {
                JsonElement root = doc.RootElement;
                // GetProperty throws when outDir, ddsDir or gtaDir is absent, which the outer
                // catch turns into code 43.
                string outDir = root.GetProperty("outDir").GetString();
                string ddsDir = root.GetProperty("ddsDir").GetString();
                string gta = root.GetProperty("gtaDir").GetString();
                Directory.CreateDirectory(outDir);

            // Keys first: without them the RPF is ciphertext and "no hat archetype" lies.
            Exception keyError = null;
            // Debug/test hook only: force KEY_FAIL deterministically with no broken-install fixture.
            bool forceKeyFail = string.Equals(Environment.GetEnvironmentVariable("MM_SKY_RING_KEYS"),
                                              "fail", StringComparison.OrdinalIgnoreCase);
            // A key failure is held rather than thrown here, because an install with unencrypted
            // entries can still be extracted; the inner exception is kept when there is one, so
            // its message is what gets reported.
            try { if (forceKeyFail) throw new InvalidOperationException("forced"); EffectsExport.LoadKeys(gta ?? ""); }
            catch (Exception e) { keyError = e.InnerException ?? e; }

            // FindRpf checks the top of the install and one folder down.
            string rpf = FindRpf(gta, "x64b.rpf");
            if (rpf == null) throw new IOException(string.Format(Missing, RainName));

            // KEY_FAIL is specific; never relabel a decrypt failure as missing-hat.
            if (forceKeyFail && keyError != null) throw new IOException(KeyFail);
            // If the extraction throws and the keys had failed, the error is reported as KEY_FAIL.
            // Otherwise it is reported as the missing-hat message with the scan's first line
            // appended.
            Dictionary<string, byte[]> found; try { found = ExtractAll(rpf); }
            catch (Exception e)
            {
                if (keyError != null) throw new IOException(KeyFail + " " + keyError.Message.Split('\n')[0]);
                throw new IOException(string.Format(Missing, RainName) + " " + e.Message.Split('\n')[0]);
            }
            // rain is the stock plate that every logo and the far ring start from; the job cannot
            // go on without it.
            if (!found.TryGetValue(RainName, out byte[] rain)) throw new IOException(string.Format(Missing, RainName));

            // Shared reference sheets: one default per job, a logo's own with n2 alongside it.
            byte[] defAp = root.TryGetProperty("ap", out var apEl) && apEl.ValueKind == JsonValueKind.String
                ? File.ReadAllBytes(Path.Combine(ddsDir, apEl.GetString())) : null;
            // The root sheets are read only when the property is a string; otherwise they are
            // null, which fails only when a logo has to fall back on the cloud sheets.
            byte[] defN2 = root.TryGetProperty("n2", out var n2El) && n2El.ValueKind == JsonValueKind.String
                ? File.ReadAllBytes(Path.Combine(ddsDir, n2El.GetString())) : null;

            // Keys are output file names, plus "stock:…", "clouds.xml" and "farRing"; values are
            // the measurement maps.
            var report = new Dictionary<string, object>();
            // The stock hat is measured with zero scales so each logo entry can be compared
            // against it.
            report["stock:" + RainName] = InspectMap(rain, 0f, 0f, 0f);

            foreach (JsonElement logo in root.GetProperty("logo").EnumerateArray())
            {
                string file = logo.GetProperty("file").GetString(),
                       name = logo.GetProperty("name").GetString();
                // kx scales X and Y together, kz scales Z, and cz is then added to Z. For example,
                // kx=10, kz=2, cz=100 moves a vertex at (2,-1,5) to (20,-10,110).
                float kx = logo.GetProperty("kx").GetSingle(),
                      kz = logo.GetProperty("kz").GetSingle(),
                      cz = logo.GetProperty("cz").GetSingle();
                // A logo's own "ap" or "n2" replaces the job default; unlike the root, there is no
                // string check here, so a non-string value throws.
                byte[] ap = logo.TryGetProperty("ap", out var a)
                    ? File.ReadAllBytes(Path.Combine(ddsDir, a.GetString())) : defAp;
                byte[] n2 = logo.TryGetProperty("n2", out var n)
                    ? File.ReadAllBytes(Path.Combine(ddsDir, n.GetString())) : defN2;
                // Look merges the root's material settings with this logo's, the logo's winning.
                Look look = new Look(root, logo, ddsDir);
                // BuildLogo reloads rain from its bytes on every call, so no logo sees another's
                // changes.
                byte[] ydr = BuildLogo(rain, name, kx, kz, cz, ap, n2, look);
                File.WriteAllBytes(Path.Combine(outDir, file), ydr);
                // The report measures the bytes just saved, not the in-memory drawable.
                report[file] = InspectMap(ydr, kx, kz, cz);
            }

            // Blanks: the plates' own texture dictionaries, so their sampler names keep resolving.
            foreach (JsonElement b in root.GetProperty("blankYdr").EnumerateArray())
            {
                string name = b.GetString();
                // A blank name not found in the rpf aborts the whole job, after any logos already
                // written.
                if (!found.TryGetValue(name, out byte[] raw)) throw new IOException(string.Format(Missing, name));
                File.WriteAllBytes(Path.Combine(outDir, name), BlankYdr(raw));
            }
            foreach (JsonElement b in root.GetProperty("blankYtd").EnumerateArray())
            {
                string name = b.GetString();
                if (!found.TryGetValue(name, out byte[] raw)) throw new IOException(string.Format(Missing, name));
                File.WriteAllBytes(Path.Combine(outDir, name), BlankYtd(raw));
            }

            // The reference skydome: copied, not built. Keeps the editor's preview whole.
            if (root.TryGetProperty("skydome", out var skyEl)
                && skyEl.ValueKind == JsonValueKind.String && skyEl.GetString().Length > 0)
            {
                // A skydome path that is given but missing fails the job; an empty string skips
                // the copy.
                if (!File.Exists(skyEl.GetString()))
                    throw new IOException(string.Format(Missing, "skydome.ytd"));
                // Overwrites any skydome.ytd left in outDir by an earlier run.
                File.Copy(skyEl.GetString(), Path.Combine(outDir, "skydome.ytd"), true);
            }

            // clouds.xml: the game's own copy, taken as is rather than reconstructed.
            if (root.TryGetProperty("cloudsXml", out var xmlEl) && xmlEl.ValueKind == JsonValueKind.True)
            {
                // update.rpf is tried first and common.rpf only when the update copy is not found;
                // the inner paths must be lowercase because FindText lowercases entry paths before
                // comparing.
                byte[] xml = FindText(gta, Path.Combine("update", "update.rpf"), @"\common\data\clouds.xml")
                          ?? FindText(gta, "common.rpf", @"\data\clouds.xml");
                // When neither rpf yields the file, nothing is written.
                if (xml != null) File.WriteAllBytes(Path.Combine(outDir, "clouds.xml"), xml);
                // A missing clouds.xml does not fail the job; the report only records true or
                // false.
                report["clouds.xml"] = xml != null;
            }

            // The far ring: out past the whole sphere so no entity-set hides it.
            if (root.TryGetProperty("farRing", out var frEl) && frEl.ValueKind == JsonValueKind.Object)
                report["farRing"] = FarRing(rain, frEl, root, ddsDir, outDir, defAp, defN2);

            // Written last, so a job that throws partway leaves no report.json for that run.
            File.WriteAllText(Path.Combine(outDir, "report.json"),
                JsonSerializer.Serialize(report));
            // The count is the number of report entries, stock hat included.
            Console.Out.WriteLine("SKY-RING OK " + report.Count);
            return 0;
            }
        }
        catch (Exception e)
        {
            // Fail closed: no desktop step sees the gta5 path.
            Console.Error.WriteLine("yptool: error: sky_ring_failed: " + e.Message.Split('\n')[0]);
            // The same code 43 is used by the other modes' failures.
            return 43;
        }
    }

    /// <summary>Find an rpf by leaf, at the top or one folder down.</summary>
    private static string FindRpf(string gta, string leaf)
    {
        // A null, blank or nonexistent install folder gives null, and callers turn that into their
        // missing-file error.
        if (string.IsNullOrWhiteSpace(gta) || !Directory.Exists(gta)) return null;
        string p = Path.Combine(gta, leaf);
        if (File.Exists(p)) return p;
        // Only immediate subfolders are searched, in the order Directory.GetDirectories returns
        // them, and the first match wins.
        foreach (string d in Directory.GetDirectories(gta))
        {
            string q = Path.Combine(d, leaf);
            if (File.Exists(q)) return q;
        }
        return null;
    }

    /// <summary>--clouds: emit the game's effective clouds.xml, update.rpf first (the pack's copy). stdout or --out.</summary>
    private static int Clouds(string gta, string outPath)
    {
        // Keys are optional: an unencrypted-file volume answers with no keys loaded.
        try { EffectsExport.LoadKeys(gta ?? ""); } catch (Exception) { }
        // Same lookup order as in a job: update.rpf first, then common.rpf.
        byte[] xml = FindText(gta, Path.Combine("update", "update.rpf"), "\\common\\data\\clouds.xml")
                  ?? FindText(gta, "common.rpf", "\\data\\clouds.xml");
        if (xml == null)
        { Console.Error.WriteLine("yptool: error: sky_ring_failed: Couldn't read clouds.xml from your GTA V install."); return 43; }
        // Without --out the XML goes to stdout as UTF-8 text with no trailing newline; with --out
        // the bytes are written as is and only a byte count is printed.
        if (string.IsNullOrEmpty(outPath)) Console.Out.Write(Encoding.UTF8.GetString(xml));
        else { File.WriteAllBytes(outPath, xml); Console.Out.WriteLine("SKY-RING CLOUDS " + xml.Length); }
        return 0;
    }

    /// <summary>A title-relative file out of the game's own rpfs, or null if it isn't there.</summary>
    private static byte[] FindText(string gta, string rpfLeaf, string innerEnd)
    {
        // A missing rpf is reported as null, the same as a missing entry.
        string rpf = FindRpf(gta, rpfLeaf);
        if (rpf == null) return null;
        try
        {
            // Scan errors and progress are dropped; an unreadable archive shows up either as an
            // exception, which makes this return null, or as no match.
            var r = new RpfFile(rpf, rpfLeaf); r.ScanStructure(_ => { }, _ => { });
            byte[] hit = null;
            void Walk(RpfFile f)
            {
                // Once hit is set, every remaining call returns at once, so the first match in
                // depth-first order wins.
                if (hit != null || f == null || !ScanGuard.Usable(f)) return;
                foreach (var e in f.AllEntries)
                {
                    string p = ScanGuard.PathOf(e);
                    if (p == null) continue;
                    // The comparison is on the lowercased full path, so innerEnd must be lowercase
                    // and use backslashes.
                    if (e is RpfFileEntry fe && p.ToLowerInvariant().EndsWith(innerEnd)) { hit = f.ExtractFile(fe); return; }
                }
                // Nested archives are searched after the current archive's own entries.
                if (f.Children != null) foreach (var c in f.Children) Walk(c);
            }
            Walk(r);
            // clouds.xml ships as binary RBF in some builds; serialise it for the checker to read.
            if (hit != null && hit.Length >= 4)
            {
                // The first four bytes pick the decoder; any other header returns the bytes
                // unchanged.
                string m = Encoding.ASCII.GetString(hit, 0, 4);
                if (m == "RBF0") { var b = new RbfFile(); b.Load(hit); hit = Encoding.UTF8.GetBytes(RbfXml.GetXml(b)); }
                else if (m == "PSIN") { var b = new PsoFile(); b.Load(hit); hit = Encoding.UTF8.GetBytes(PsoXml.GetXml(b)); }
            }
            // Any failure while opening, walking or converting gives null, never an exception.
            return hit;
        }
        catch (Exception) { return null; }
    }

    // ----- the far ring: a bounded structure out past the whole sphere -----------------

    private static string F(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }
    /// <summary>
    /// F formats round-trip and culture-invariant, so a value reads back exactly and always uses a
    /// dot. For example, V3("position", (1,2,3)) gives &lt;position x="1" y="2" z="3" /&gt;.
    /// </summary>
    private static string V3(string tag, Vector3 v)
    { return "<" + tag + " x=\"" + F(v.X) + "\" y=\"" + F(v.Y) + "\" z=\"" + F(v.Z) + "\" />"; }

    /// <summary>A metaxml document out through the codec the game reads: ResourceBuilder, not a DDS.</summary>
    private static byte[] MetaBytes(string xml)
    {
        // The XML is turned into a Meta object by XmlMeta and then packed as a resource by
        // ResourceBuilder.
        var doc = new XmlDocument(); doc.LoadXml(xml);
        var meta = XmlMeta.GetMeta(doc);
        return ResourceBuilder.Build(meta, 2, true, false);
    }

    /// <summary>Build the far-ring ydr/ytyp/ymap, measure it, and verify it with the same readers the game uses.</summary>
    private static Dictionary<string, object> FarRing(byte[] rainBytes, JsonElement fr, JsonElement root, string ddsDir, string outDir, byte[] apBytes, byte[] n2Bytes)
    {
        // Each far-ring field is optional, with its default given inline.
        string name = fr.TryGetProperty("name", out var n) ? n.GetString() : "mmtag_ring";
        float radius = fr.TryGetProperty("radius", out var r) ? r.GetSingle() : 3000f;
        float lod = fr.TryGetProperty("lod", out var l) ? l.GetSingle() : 20000f;
        // centre needs at least three numbers or the next line throws; when absent it is the
        // origin.
        float[] c = fr.TryGetProperty("centre", out var ce) ? ce.EnumerateArray().Select(e => e.GetSingle()).ToArray() : new float[3];
        Vector3 centre = new Vector3(c[0], c[1], c[2]);

        // Vertices are asset-local, so the scale is what radius means: the plate's half-width to the radius.
        var plate = LoadYdr(rainBytes).Drawable;
        // half is the larger absolute X bound of the stock plate, floored at 1e-6 so the division
        // cannot be by zero. For example, a plate spanning X -50..50 with radius 3000 gives k =
        // 60.
        float half = Math.Max(Math.Max(Math.Abs(plate.BoundingBoxMin.X), Math.Abs(plate.BoundingBoxMax.X)), 0.000001f);
        float k = radius / half;

        // The same k is used for the planar and vertical scales, with no Z offset, and lod is
        // passed on so all four drawable LOD distances are set to it.
        byte[] ydrOut = BuildLogo(rainBytes, name, k, k, 0f, apBytes, n2Bytes, new Look(root, fr, ddsDir), lod);
        File.WriteAllBytes(Path.Combine(outDir, name + ".ydr"), ydrOut);

        // The bounds are read back from the saved bytes, so the ytyp and ymap describe exactly
        // what was written.
        var saved = LoadYdr(ydrOut).Drawable;
        Vector3 bmin = saved.BoundingBoxMin, bmax = saved.BoundingBoxMax;

        // The archetype's lodDist and hdTextureDist both use lod, and its bounds come from the
        // saved drawable.
        string ytyp = "<CMapTypes><extensions /><archetypes><Item type=\"CBaseArchetypeDef\"><lodDist value=\"" + F(lod) + "\" /><flags value=\"0\" /><specialAttribute value=\"0\" />"
            + V3("bbMin", bmin) + V3("bbMax", bmax) + V3("bsCentre", saved.BoundingCenter)
            + "<bsRadius value=\"" + F(saved.BoundingSphereRadius) + "\" /><hdTextureDist value=\"" + F(lod) + "\" /><name>" + name + "</name>"
            + "<textureDictionary /><clipDictionary /><drawableDictionary /><physicsDictionary /><assetType>ASSET_TYPE_DRAWABLE</assetType><assetName>" + name + "</assetName><extensions /></Item></archetypes><name>" + name + "</name><dependencies /><compositeEntityTypes /></CMapTypes>";
        // The streaming extents pad the entity bounds by lod on every axis. For example, centre
        // (0,0,0), bMin (-3000,-3000,0) and lod 20000 give a minimum of (-23000,-23000,-20000).
        Vector3 streamExt = new Vector3(lod, lod, lod);
        // One entity, placed at centre with no rotation and unit scale, referring to the archetype
        // by name.
        string ymap = "<CMapData><name>" + name + "</name><parent /><flags value=\"0\" /><contentFlags value=\"1\" />"
            + V3("streamingExtentsMin", centre + bmin - streamExt) + V3("streamingExtentsMax", centre + bmax + streamExt)
            + V3("entitiesExtentsMin", centre + bmin) + V3("entitiesExtentsMax", centre + bmax)
            + "<entities><Item type=\"CEntityDef\"><archetypeName>" + name + "</archetypeName><flags value=\"1572864\" /><guid value=\"1\" />" + V3("position", centre)
            + "<rotation x=\"0\" y=\"0\" z=\"0\" w=\"1\" /><scaleXY value=\"1\" /><scaleZ value=\"1\" /><parentIndex value=\"-1\" /><lodDist value=\"" + F(lod) + "\" /><childLodDist value=\"0\" /><lodLevel>LODTYPES_DEPTH_ORPHANHD</lodLevel><numChildren value=\"0\" />"
            + "<priorityLevel>PRI_REQUIRED</priorityLevel><extensions /><ambientOcclusionMultiplier value=\"255\" /><artificialAmbientOcclusion value=\"255\" /><tintValue value=\"0\" /></Item></entities><containerLods /><boxOccluders />"
            + "<occludeModels /><physicsDictionaries /><timeCycleModifiers /><carGenerators /></CMapData>";
        // The ytyp and ymap take the same name as the ydr, so the entity's archetypeName and
        // assetName line up with it.
        File.WriteAllBytes(Path.Combine(outDir, name + ".ytyp"), MetaBytes(ytyp));
        File.WriteAllBytes(Path.Combine(outDir, name + ".ymap"), MetaBytes(ymap));

        // The ymap is read back with CodeWalker's own reader; the entity count in the report comes
        // from that read, and is 0 when AllEntities is null.
        var readBack = new YmapFile(); readBack.Load(File.ReadAllBytes(Path.Combine(outDir, name + ".ymap")));
        var report = new Dictionary<string, object>();
        report["name"] = name; report["radius"] = radius; report["lod"] = lod; report["centre"] = c;
        report["bbMin"] = new float[] { bmin.X, bmin.Y, bmin.Z }; report["bbMax"] = new float[] { bmax.X, bmax.Y, bmax.Z };
        report["entities"] = readBack.AllEntities?.Length ?? 0;
        // Only the first shader's parameters are reported.
        report["material"] = MaterialMap(saved.ShaderGroup.Shaders.data_items[0]);
        return report;
    }

    /// <summary>Every ydr and ytd in one rpf, by leaf name. First copy wins.</summary>
    private static Dictionary<string, byte[]> ExtractAll(string rpfPath)
    {
        // Case-insensitive keys, so names that differ only in case share one slot.
        var found = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var r = new RpfFile(rpfPath, Path.GetFileName(rpfPath));
        var errs = new List<string>();
        // Scan errors go into errs; the walk then goes on over whatever was scanned.
        r.ScanStructure(_ => { }, errs.Add);
        void Walk(RpfFile f)
        {
            // Skips children under encrypted directories; the missing plate fails hard later.
            if (f == null || !ScanGuard.Usable(f)) return;
            foreach (var e in f.AllEntries)
            {
                // Entries whose name ScanGuard cannot give are skipped.
                string nm = ScanGuard.Name(e);
                if (nm == null) continue;
                if (!(e is RpfFileEntry fe)) continue;
                // Only ydr and ytd entries are read, so no other file is extracted.
                if (!nm.EndsWith(".ydr", StringComparison.OrdinalIgnoreCase)
                    && !nm.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase)) continue;
                // A parent's own entries come before its children's, so the first copy in that
                // order is kept.
                if (!found.ContainsKey(nm)) found[nm] = Normalize(f, fe);
            }
            if (f.Children != null) foreach (var c in f.Children) Walk(c);
        }
        Walk(r);
        return found;
    }

    /// <summary>
    /// Makes every extracted ydr or ytd into bytes LoadYdr and LoadYtd can reopen: data already in
    /// RSC7 form passes through, and anything else is loaded and saved again.
    /// </summary>
    private static byte[] Normalize(RpfFile f, RpfFileEntry fe)
    {
        byte[] raw = f.ExtractFile(fe);
        if (raw != null && raw.Length >= 4 && BitConverter.ToUInt32(raw, 0) == 0x37435352u) return raw; // RSC7
        string nm = (fe.NameLower ?? "");
        // The type is chosen from the entry's lowercase name; any other extension is returned raw.
        if (nm.EndsWith(".ydr")) { var d = new YdrFile(); d.Load(raw, fe); return d.Save(); }
        if (nm.EndsWith(".ytd")) { var t = new YtdFile(); t.Load(raw, fe); return t.Save(); }
        return raw;
    }

    private static YdrFile LoadYdr(byte[] raw)
    {
        // The clone keeps the caller's array untouched, so the same stock bytes can be rebuilt
        // many times.
        byte[] data = (byte[])raw.Clone();
        var e = RpfFile.CreateResourceFileEntry(ref data, 0);
        // The resource entry header is read first, then the payload is decompressed before YdrFile
        // parses it.
        data = ResourceBuilder.Decompress(data);
        var y = new YdrFile();
        y.Load(data, e);
        // Any ydr without a drawable gets the rain hat's missing message, whichever file it was.
        if (y.Drawable == null) throw new IOException(string.Format(Missing, RainName));
        return y;
    }

    /// <summary>
    /// Mirrors LoadYdr for texture dictionaries.
    /// </summary>
    private static YtdFile LoadYtd(byte[] raw)
    {
        byte[] data = (byte[])raw.Clone();
        var e = RpfFile.CreateResourceFileEntry(ref data, 0);
        data = ResourceBuilder.Decompress(data);
        var t = new YtdFile();
        t.Load(data, e);
        // A dictionary without a texture list throws, so BlankYtd never works on an empty one.
        if (t.TextureDict?.Textures?.data_items == null) throw new IOException("that texture dictionary has no textures");
        return t;
    }

    private static Texture Named(byte[] dds, string name)
    {
        // Name and hash are both set so the new dictionary and PointSamplers can match the texture
        // by name.
        Texture tex = DDSIO.GetTexture(dds);
        tex.Name = name;
        tex.NameHash = JenkHash.GenHash(name);
        return tex;
    }

    /// <summary>Inventory: every cloudhat archetype and the dictionaries its plates carry.</summary>
    private static int Stock(string gta, string outPath)
    {
        // Keys are optional: an unencrypted-file volume answers with no keys loaded.
        try { EffectsExport.LoadKeys(gta ?? ""); } catch { }
        // Unlike a job, a missing x64b.rpf here prints the error itself and returns 43.
        string rpf = FindRpf(gta, "x64b.rpf");
        if (rpf == null) { Console.Error.WriteLine("yptool: error: sky_ring_failed: " + string.Format(Missing, RainName)); return 43; }
        var found = ExtractAll(rpf);
        // Sorted, case-insensitive keys keep the inventory in a stable order from run to run.
        var inventory = new SortedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in found)
            // The carrier is cloudhats; its "rain" plates must count too, since the
            // hijack target is cloudhat_rain_a.
            if (kv.Key.StartsWith("cloudhat_", StringComparison.OrdinalIgnoreCase)
                && kv.Key.EndsWith(".ydr", StringComparison.OrdinalIgnoreCase))
            {
                // A hat that fails to load is recorded as an "unreadable" string rather than
                // stopping the listing.
                try { inventory[kv.Key] = InspectMap(kv.Value, 0f, 0f, 0f); } catch (Exception e) { inventory[kv.Key] = "unreadable: " + e.Message.Split('\n')[0]; }
            }
        string json = JsonSerializer.Serialize(inventory, Pretty);
        if (string.IsNullOrEmpty(outPath)) Console.Out.WriteLine(json);
        else { File.WriteAllText(outPath, json); Console.Out.WriteLine("SKY-RING STOCK " + inventory.Count); }
        return 0;
    }

    /// <summary>
    /// Null becomes empty and names are lowercased before hashing, so lookups ignore case.
    /// </summary>
    private static uint Hash(string name) { return JenkHash.GenHash((name ?? "").ToLowerInvariant()); }

    /// <summary>
    /// Missing components become zero and anything past four is ignored. For example, [0.5, 1]
    /// gives (0.5, 1, 0, 0).
    /// </summary>
    private static Vector4 Vec(float[] v)
    {
        return new Vector4(v.Length > 0 ? v[0] : 0f, v.Length > 1 ? v[1] : 0f, v.Length > 2 ? v[2] : 0f, v.Length > 3 ? v[3] : 0f);
    }

    /// <summary>Write one shader parameter by name, keeping its hash entry. Only an existing
    /// Vector4 parameter is written; an unknown name reports false.</summary>
    private static bool SetParam(ShaderFX s, string name, Vector4 value)
    {
        // Parameters and Hashes are parallel arrays; the loop below stops at the shorter one.
        var pl = s.ParametersList;
        if (pl?.Parameters == null || pl.Hashes == null) return false;
        uint want = Hash(name);
        // The first Vector4 parameter with the wanted hash is replaced; a texture or array
        // parameter with that hash is passed over.
        for (int i = 0; i < pl.Parameters.Length && i < pl.Hashes.Length; i++)
            if ((uint)pl.Hashes[i] == want && pl.Parameters[i].Data is Vector4)
            { pl.Parameters[i].Data = value; return true; }
        return false;
    }

    /// <summary>
    /// The read-side twin of SetParam: returns the first Vector4 with the hash, or null.
    /// </summary>
    private static Vector4? GetParam(ShaderFX s, string name)
    {
        var pl = s.ParametersList;
        if (pl?.Parameters == null || pl.Hashes == null) return null;
        uint want = Hash(name);
        for (int i = 0; i < pl.Parameters.Length && i < pl.Hashes.Length; i++)
            if ((uint)pl.Hashes[i] == want && pl.Parameters[i].Data is Vector4 v) return v;
        return null;
    }

    /// <summary>
    /// One hat's material settings. They are merged from the job root and then the hat, so the
    /// hat's values override the root's.
    /// </summary>
    private sealed class Look
    {
        /// <summary>
        /// Stays "stock" unless a source names another value; only "lock" has any effect in
        /// ApplyLook.
        /// </summary>
        public string Uv;
        public readonly Dictionary<string, float[]> Params;
        public JsonElement? Shader;
        public byte[] Colour; public string ColourName;
        public Look(JsonElement root, JsonElement hat, string ddsDir)
        {
            // Params accumulate from both sources; a name the hat repeats replaces the root's
            // value.
            Uv = "stock"; Params = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var src in new JsonElement[] { root, hat })
            {
                if (src.TryGetProperty("uv", out var u) && u.ValueKind == JsonValueKind.String) Uv = u.GetString();
                if (src.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object)
                    foreach (var prop in p.EnumerateObject())
                        Params[prop.Name] = prop.Value.EnumerateArray().Select(v => v.GetSingle()).ToArray();
                // A later "shader" that is not an object clears the root's shader, sending this
                // hat back to the parameter path.
                if (src.TryGetProperty("shader", out var sh)) Shader = sh.ValueKind == JsonValueKind.Object ? (JsonElement?)sh : null;
            }
            // A shader texture needs both a name and a file; its bytes are read from ddsDir.
            if (Shader.HasValue && Shader.Value.TryGetProperty("texture", out var tex))
            {
                ColourName = tex.GetProperty("name").GetString();
                Colour = File.ReadAllBytes(Path.Combine(ddsDir, tex.GetProperty("file").GetString()));
            }
        }
    }

    /// <summary>Pin the logo's three UV rescales to the stock first component.</summary>
    private static void LockUv(ShaderFX s)
    {
        // The set-1 rescale and offset are copied into sets 2 and 3 when present. A set whose
        // parameter is missing is left alone, because SetParam's false return is not checked here.
        var r1 = GetParam(s, "gRescaleUV1"); var o1 = GetParam(s, "gUVOffset1");
        foreach (string n in new string[] { "2", "3" })
        {
            if (r1 != null) SetParam(s, "gRescaleUV" + n, r1.Value);
            if (o1 != null) SetParam(s, "gUVOffset" + n, o1.Value);
        }
        // Pannings scroll the planes; zero them so the image holds.
        foreach (string n in new string[] { "1", "2", "3" })
            SetParam(s, "cloudLayerAnimScale" + n, Vector4.Zero);
    }

    /// <summary>Apply the agreed material look: lock UVs, then write the named Vector4 values.</summary>
    private static void ApplyLook(Drawable dr, Look look)
    {
        // A null look, or a drawable with no shaders, leaves the material unchanged.
        if (look == null || dr.ShaderGroup?.Shaders?.data_items == null) return;
        foreach (var s in dr.ShaderGroup.Shaders.data_items)
        {
            // The lock runs before the named values, so an explicit gRescaleUV or gUVOffset in
            // params overrides the locked value.
            if (string.Equals(look.Uv, "lock", StringComparison.OrdinalIgnoreCase)) LockUv(s);
            // Every shader must carry every named value; a single miss throws and ends the job.
            foreach (var kv in look.Params)
                if (!SetParam(s, kv.Key, Vec(kv.Value)))
                    throw new IOException("the hat material has no value named " + kv.Key);
        }
    }

    /// <summary>Replace the hat's single cloud shader with the agreed rain type.</summary>
    private static void SwapShader(Drawable dr, JsonElement spec)
    {
        // The old shader is kept only to supply a render bucket, and its mask, when the spec gives
        // none.
        var old = dr.ShaderGroup.Shaders.data_items[0];
        var sb = new StringBuilder();
        sb.Append("<Item><Name>").Append(spec.GetProperty("name").GetString()).Append("</Name>");
        sb.Append("<FileName>").Append(spec.GetProperty("file").GetString()).Append("</FileName>");
        // A non-numeric bucket falls back to the stock one, but the mask check below only tests
        // whether "bucket" exists.
        int bucket = spec.TryGetProperty("bucket", out var bk) && bk.ValueKind == JsonValueKind.Number ? bk.GetInt32() : old.RenderBucket;
        sb.Append("<RenderBucket value=\"").Append(bucket.ToString(CultureInfo.InvariantCulture)).Append("\" />");
        sb.Append("<Parameters>");
        foreach (var p in spec.GetProperty("params").EnumerateArray())
        {
            string pname = p.GetProperty("name").GetString();
            // A texture parameter carries only its name; PointSamplers later binds it to the real
            // Texture object.
            if (p.TryGetProperty("texture", out var tn))
            {
                // Name, Unk32 = 128 (reads back as TextureType2D): the texture contract.
                sb.Append("<Item name=\"").Append(pname).Append("\" type=\"Texture\"><Name>")
                  .Append(tn.GetString()).Append("</Name><Unk32 value=\"128\" /></Item>");
                continue;
            }
            // Vector values are padded to four components by Vec and written round-trip so they
            // read back exactly.
            Vector4 v = Vec(p.GetProperty("value").EnumerateArray().Select(e => e.GetSingle()).ToArray());
            sb.Append("<Item name=\"").Append(pname).Append("\" type=\"Vector\"");
            sb.Append(" x=\"").Append(v.X.ToString("R", CultureInfo.InvariantCulture)).Append("\"");
            sb.Append(" y=\"").Append(v.Y.ToString("R", CultureInfo.InvariantCulture)).Append("\"");
            sb.Append(" z=\"").Append(v.Z.ToString("R", CultureInfo.InvariantCulture)).Append("\"");
            sb.Append(" w=\"").Append(v.W.ToString("R", CultureInfo.InvariantCulture)).Append("\" />");
        }
        sb.Append("</Parameters></Item>");
        var doc = new XmlDocument(); doc.LoadXml(sb.ToString());
        // ShaderFX.ReadXml builds the new shader from the assembled XML.
        var s = new ShaderFX(); s.ReadXml(doc.DocumentElement);
        // Preserve the stock mask unless the spec states one.
        if (!spec.TryGetProperty("bucket", out _)) s.RenderBucketMask = old.RenderBucketMask;
        // Only the first shader slot is replaced; any others keep their stock form.
        dr.ShaderGroup.Shaders.data_items[0] = s;
    }

    /// <summary>Build one logo: the hat archetype re-textured, scaled and renamed.</summary>
    private static byte[] BuildLogo(byte[] stock, string name, float kx, float kz, float cz,
                                      byte[] apBytes, byte[] n2Bytes, Look look = null, float lod = 0f)
    {
        // Each build starts from a fresh load of the stock bytes.
        var ydr = LoadYdr(stock);
        var dr = ydr.Drawable;
        dr.Name = name;
        // lod is above zero only for the far ring; logos keep the stock LOD distances.
        if (lod > 0f) { dr.LodDistHigh = lod; dr.LodDistMed = lod; dr.LodDistLow = lod; dr.LodDistVlow = lod; }

        // Textures: one dictionary holds every sampler.
        JsonElement? lookSpec = look != null && look.Shader.HasValue ? (JsonElement?)look.Shader.Value : null;
        Texture deco, det;
        var texs = new List<Texture>();
        // With a shader texture, the dictionary holds only that one texture, so the spec's texture
        // parameters must use ColourName to bind.
        if (look != null && look.Shader.HasValue && look.Colour != null)
        { deco = Named(look.Colour, look.ColourName); texs.Add(deco); }
        // Otherwise the cloud sheet and its n2 companion.
        else
        {
            // Without a shader texture, both sheets are required; a job with neither a default nor
            // a per-logo sheet fails here.
            if (apBytes == null || n2Bytes == null) throw new IOException("the job has no cloud sheet for " + name);
            // The sheets take fixed names, so the stock rain shader's samplers find them by name.
            deco = Named(apBytes, "skyhat_rain02_ap"); texs.Add(deco);
            det = Named(n2Bytes, "skyhat_rain02_n2"); texs.Add(det);
        }
        // Swap the shader in one step, before the dictionary: every Texture object must already
        // be in the list the ShaderGroup indexes from.
        if (lookSpec.HasValue) SwapShader(dr, lookSpec.Value);
        else ApplyLook(dr, look);

        // The stock dictionary is replaced whole; only the textures listed in texs survive.
        var dict = new TextureDictionary();
        dict.BuildFromTextureList(texs);
        dr.ShaderGroup.TextureDictionary = dict;

        // Point each texture parameter at the dictionary's own texture object.
        PointSamplers(dr, texs);

        // Geometry, bounds, sphere. The pack's own centroid, so no entity offset is needed.
        float zmin = 1e9f, zmax = -1e9f;
        // zmin and zmax gather the extremes across all geometries of every high-detail model.
        foreach (var m in dr.DrawableModels.High)
            foreach (var g in m.Geometries) ScalePositions(g.VertexBuffer, kx, kz, cz, ref zmin, ref zmax);
        // Each model's X and Y bounds are scaled by kx like the vertices; Z is replaced by the
        // measured extremes rather than scaled.
        foreach (var m in dr.DrawableModels.High)
            if (m.BoundsData != null)
                for (int b = 0; b < m.BoundsData.Length; b++)
                {
                    var box = m.BoundsData[b];
                    box.Min = new Vector4(box.Min.X * kx, box.Min.Y * kx, zmin, box.Min.W);
                    box.Max = new Vector4(box.Max.X * kx, box.Max.Y * kx, zmax, box.Max.W);
                    m.BoundsData[b] = box;
                }
        dr.BoundingBoxMin = new Vector3(dr.BoundingBoxMin.X * kx, dr.BoundingBoxMin.Y * kx, zmin);
        dr.BoundingBoxMax = new Vector3(dr.BoundingBoxMax.X * kx, dr.BoundingBoxMax.Y * kx, zmax);
        // The centre and sphere come from the new box. For example, (-60,-60,10) to (60,60,20)
        // gives centre (0,0,15) and radius half of sqrt(120²+120²+10²), which is 85.
        dr.BoundingCenter = (dr.BoundingBoxMin + dr.BoundingBoxMax) * 0.5f;
        dr.BoundingSphereRadius = (dr.BoundingBoxMax - dr.BoundingBoxMin).Length() * 0.5f;

        // The file name follows the archetype name, so the saved ydr matches the drawable it
        // carries.
        ydr.Name = name + ".ydr";
        return ydr.Save();
    }

    /// <summary>Bind every texture parameter to the same-named texture in the list; a name with
    /// no match is left alone.</summary>
    private static void PointSamplers(Drawable dr, List<Texture> texs)
    {
        // Shared by BuildLogo and BlankYdr, each of which has just replaced the dictionary.
        if (dr.ShaderGroup?.Shaders?.data_items == null) return;
        foreach (var s in dr.ShaderGroup.Shaders.data_items)
        {
            if (s.ParametersList?.Parameters == null) continue;
            foreach (var p in s.ParametersList.Parameters)
            {
                object d = p.Data;
                if (d is TextureBase tb)
                {
                    // The match ignores case, and the first texture with that name in the list is
                    // used.
                    var named = texs.FirstOrDefault(t => string.Equals(t.Name, tb.Name, StringComparison.OrdinalIgnoreCase));
                    if (named != null) p.Data = named;
                }
            }
        }
    }

    /// <summary>Scale a vertex stream's planar coordinates in place and return the new Z extremes.</summary>
    private static void ScalePositions(VertexBuffer vb, float kx, float kz, float cz, ref float zmin, ref float zmax)
    {
        // Data1 is preferred over Data2; a buffer with neither is skipped.
        byte[] vd = (vb.Data1 ?? vb.Data2)?.VertexBytes;
        if (vd == null) return;
        int stride = vb.VertexStride;
        int n = (int)vb.VertexCount;
        // The position is read as three floats at the start of each vertex, stride bytes apart.
        for (int i = 0; i < n; i++)
        {
            int off = i * stride;
            float x = BitConverter.ToSingle(vd, off);
            float y = BitConverter.ToSingle(vd, off + 4);
            // Z is scaled and then offset, but X and Y are only scaled, both by kx. For example,
            // kx=10, kz=2, cz=100 gives (2,-1,5) → (20,-10,110).
            float z = BitConverter.ToSingle(vd, off + 8) * kz + cz;
            BitConverter.GetBytes(x * kx).CopyTo(vd, off);
            BitConverter.GetBytes(y * kx).CopyTo(vd, off + 4);
            BitConverter.GetBytes(z).CopyTo(vd, off + 8);
            // The extremes come through ref, so they carry over across every buffer in one build.
            if (z < zmin) zmin = z;
            if (z > zmax) zmax = z;
        }
    }

    /// <summary>Same archetype, every plane blank. Nothing else changes, Z included.</summary>
    private static byte[] BlankYdr(byte[] raw)
    {
        // Nothing but the textures changes, so the plate keeps its shape and position.
        var ydr = LoadYdr(raw);
        var dr = ydr.Drawable;
        var dict = dr.ShaderGroup?.TextureDictionary;
        // A plate with no embedded textures is returned as the original bytes, untouched.
        if (dict?.Textures?.data_items == null || dict.Textures.data_items.Length == 0) return raw;

        // Per texture, by what it is: normal maps go flat blue, everything else a solid fill.
        var texs = new List<Texture>();
        // The names are kept, so the samplers and anything else referring to them still resolve.
        foreach (var t in dict.Textures.data_items) texs.Add(BlankTex(t.Name));
        var nd = new TextureDictionary();
        nd.BuildFromTextureList(texs);
        dr.ShaderGroup.TextureDictionary = nd;
        PointSamplers(dr, texs);
        return ydr.Save();
    }

    private static byte[] BlankYtd(byte[] raw)
    {
        // LoadYtd has already thrown if the dictionary has no textures.
        var ytd = LoadYtd(raw);
        var texs = new List<Texture>();
        foreach (var t in ytd.TextureDict.Textures.data_items) texs.Add(BlankTex(t.Name));
        var nd = new TextureDictionary();
        nd.BuildFromTextureList(texs);
        ytd.TextureDict = nd;
        return ytd.Save();
    }

    /// <summary>
    /// Matching is by name suffix or substring only. For example, "skyhat_rain02_n2" counts as a
    /// normal map.
    /// </summary>
    private static bool IsNormal(string name)
    {
        string n = (name ?? "").ToLowerInvariant();
        return n.EndsWith("n2") || n.EndsWith("_n") || n.EndsWith("_nrm") || n.Contains("normal");
    }

    /// <summary>64x64 solid DDS by name: flat-blue normal, solid fill otherwise.</summary>
    private static Texture BlankTex(string name)
    {
        byte[] px = IsNormal(name) ? new byte[] { 255, 128, 128, 255 }    // +Z, remapped to 0.5
                  : new byte[] { 0, 255, 0, 255 };                        // solid fill
        // Each blank is a 64x64 DDS, run through the same DDS reader as the job's own sheets.
        Texture t = DDSIO.GetTexture(SolidDds(64, 64, px));
        t.Name = name;
        t.NameHash = JenkHash.GenHash(name ?? "");
        return t;
    }

    /// <summary>A tiny solid DDS the CodeWalker texture reader accepts (RGBA8, full mips to 4x4).</summary>
    private static byte[] SolidDds(int width, int height, byte[] bgra)
    {
        // Levels halve until either side reaches 4. For example, 64x64 gives five levels (64, 32,
        // 16, 8, 4), 5456 pixels, so 21824 bytes of pixel data.
        int mips = 1, w = width, h = height;
        while (w > 4 && h > 4) { w /= 2; h /= 2; mips++; }
        var pixels = new List<byte>();
        w = width; h = height;
        for (int m = 0; m < mips; m++)
        {
            // Every pixel of every level repeats the same four bytes.
            for (int i = 0; i < w * h; i++) pixels.AddRange(bgra);
            w = Math.Max(1, w / 2); h = Math.Max(1, h / 2);
        }
        var header = new byte[128];
        // Writes a 32-bit little-endian value into the header.
        void U32(int at, uint v) { header[at] = (byte)v; header[at + 1] = (byte)(v >> 8); header[at + 2] = (byte)(v >> 16); header[at + 3] = (byte)(v >> 24); }
        header[0] = 0x44; header[1] = 0x44; header[2] = 0x53; header[3] = 0x20; // "DDS "
        // The header size field is 124 and the pitch is four bytes per pixel of the top level.
        U32(4, 124); U32(8, 0x0002100F); U32(12, (uint)height); U32(16, (uint)width); U32(20, (uint)(width * 4));
        U32(28, (uint)mips);
        U32(76, 32); U32(80, 0x41);                     // RGBA
        U32(88, 32); U32(92, 0x00FF0000); U32(96, 0x0000FF00); U32(100, 0x000000FF); U32(104, 0xFF000000);
        U32(108, 0x00401008);                            // complex + mipMap + texture
        // The output is the 128-byte header followed directly by all levels, largest first.
        var outb = new byte[128 + pixels.Count];
        Buffer.BlockCopy(header, 0, outb, 0, 128);
        pixels.CopyTo(outb, 128);
        return outb;
    }

    /// <summary>
    /// Gives the enum member name when the hash is a defined ShaderParamNames value; a name
    /// starting with a digit becomes "hash_" plus the unsigned value.
    /// </summary>
    private static string ParamName(uint hash)
    {
        var n = ((ShaderParamNames)(int)hash).ToString();
        return char.IsDigit(n[0]) ? "hash_" + hash.ToString(CultureInfo.InvariantCulture) : n;
    }

    /// <summary>The same variable map InspectMap emits, exposed for the checker and the round-trip gate.</summary>
    private static Dictionary<string, object> MaterialMap(ShaderFX shader)
    {
        // An empty map is returned for a shader without a parameter list.
        var o = new Dictionary<string, object>();
        var pl = shader.ParametersList;
        if (pl?.Parameters == null || pl.Hashes == null) return o;
        // Textures report as "tex:" plus their name, vectors as four floats, arrays as lists of
        // four, and anything else by its type name or "null".
        for (int i = 0; i < pl.Parameters.Length && i < pl.Hashes.Length; i++)
        {
            string key = ParamName((uint)pl.Hashes[i]);
            object d = pl.Parameters[i].Data;
            if (d is TextureBase tb) o[key] = "tex:" + tb.Name;
            else if (d is Vector4 v) o[key] = new float[] { v.X, v.Y, v.Z, v.W };
            else if (d is Vector4[] arr) o[key] = arr.Select(a => new float[] { a.X, a.Y, a.Z, a.W }).ToArray();
            else o[key] = d == null ? "null" : d.GetType().Name;
        }
        return o;
    }

    private static Dictionary<string, object> InspectMap(byte[] raw, float kx, float kz, float cz)
    {
        // Only the first shader and the first geometry of the first high-detail model are
        // measured.
        var dr = LoadYdr(raw).Drawable;
        var shader = dr.ShaderGroup.Shaders.data_items[0];
        var texNames = new List<string>();
        foreach (var p in shader.ParametersList.Parameters)
            if (p.Data is TextureBase tb && !string.IsNullOrEmpty(tb.Name)) texNames.Add(tb.Name);

        var g = dr.DrawableModels.High[0].Geometries[0];
        // The same buffer choice as ScalePositions: Data1, then Data2.
        byte[] vd = (g.VertexBuffer.Data1 ?? g.VertexBuffer.Data2).VertexBytes;
        int stride = g.VertexStride;
        float umin = 1e9f, umax = -1e9f, vmin = 1e9f, vmax = -1e9f;
        var rings = new SortedDictionary<float, float[]>();
        int nv = g.VerticesCount;
        for (int i = 0; i < nv; i++)
        {
            int o = i * stride;
            float x = BitConverter.ToSingle(vd, o), y = BitConverter.ToSingle(vd, o + 4), z = BitConverter.ToSingle(vd, o + 8);
            // U and V are read at fixed byte offsets 28 and 32 of each vertex.
            float u = BitConverter.ToSingle(vd, o + 28), vv = BitConverter.ToSingle(vd, o + 32);
            if (u < umin) umin = u; if (u > umax) umax = u;
            if (vv < vmin) vmin = vv; if (vv > vmax) vmax = vv;
            // Vertices are grouped by V rounded to three places, and only the first vertex of each
            // group is kept. For example, V = 0.12345 falls under 0.123.
            float key = (float)Math.Round(vv, 3);
            if (!rings.ContainsKey(key))
                // V, Z, XY radius, and the four raw bytes at offset 24.
                rings[key] = new float[] { key, z, (float)Math.Sqrt(x * x + y * y),
                    vd[o + 24], vd[o + 25], vd[o + 26], vd[o + 27] };
        }

        // Lists each embedded texture as name, size and format, or an empty string when there is
        // no dictionary.
        var dns = dr.ShaderGroup.TextureDictionary?.Textures?.data_items;
        string tex = dns == null ? "" : string.Join("; ", dns.Select(t => t.Name + " " + t.Width + "x" + t.Height + " " + t.Format));
        var ex = new Dictionary<string, object>();
        ex["kx"] = kx; ex["kz"] = kz; ex["cz"] = cz;
        ex["shader"] = shader.Name.ToString(); ex["shaderFile"] = shader.FileName.ToString();
        ex["params"] = (int)shader.ParameterCount;
        ex["samplers"] = string.Join(",", texNames); ex["stride"] = stride;
        ex["verts"] = (int)g.VerticesCount; ex["indices"] = (int)g.IndicesCount;
        ex["flags"] = (int)g.VertexBuffer.Info.Flags;
        ex["uMin"] = umin; ex["uMax"] = umax; ex["vMin"] = vmin; ex["vMax"] = vmax;
        ex["tex"] = tex; ex["bucket"] = (int)shader.RenderBucket;
        ex["material"] = MaterialMap(shader);
        // The groups come out sorted by their V key, because the SortedDictionary is ordered.
        ex["rings"] = rings.Values.ToArray();
        return ex;
    }
}
