/*
 * Exports a game install's or a mod pack's sky files into a folder with a JSON manifest, and
 * inspects, extracts from, compares or patches texture dictionaries (.ytd). Run reads the command
 * word and hands off to ExportSky, SkyYtd or SkyRing.Run. A SkyError, or any other exception that
 * is not passed up, becomes one error line on stderr plus a RESULT line, and its rc is also the
 * return value. ExportSky walks the archives in priority order and groups matching entries by
 * Kind. It writes the first hit of each kind, converting RBF/PSO to XML, and unpacks skydome.ytd
 * textures to DDS and PNG. SkyYtd loads the input twice, patches one copy from DDS files, saves
 * it, reloads the saved bytes and compares them with the untouched copy before writing through a
 * temp file.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CodeWalker.GameFiles;
using CodeWalker.Utils;

// sky pack extraction (yptool export-sky) and skydome.ytd texture editing (yptool sky-ytd).
// nothing from the archives is invented - the loaders are CodeWalker.Core, pixels via DDSIO.
internal static class SkyExport
{
    /// <summary>
    /// Goes into the manifest's "exporter" field, joined with the assembly version of this tool.
    /// </summary>
    public const string VERSION = "sky-1.0";

    // exit codes: 0 ok, 2 usage, 40 sky_import_failed, 41 gta_not_found, 42 sky_files_incomplete
    private const int OK = 0, USAGE = 2, FAILED = 40, NO_GTA = 41, INCOMPLETE = 42;
    // sky-ytd: 43 ytd_failed, 44 unknown_texture, 45 bad_dds,
    // 46 ytd_missing, 47 texture_mismatch, 48 ytd_differs
    private const int YTD_FAILED = 43, UNKNOWN_TEX = 44, BAD_DDS = 45, YTD_MISSING = 46, MISMATCH = 47, DIFFERS = 48;

    /// <summary>
    /// Matches exactly the three command words Run dispatches on, compared case-sensitively.
    /// </summary>
    public static bool IsSkyCmd(string c) => c == "export-sky" || c == "sky-ytd" || c == "sky-ring";

    /// <summary>
    /// Printed to stderr on every usage error, before or along with the "usage" failure result.
    /// </summary>
    public const string USAGE_TEXT =
        "usage: yptool [--codewalker-dir <dir>] export-sky --gta-dir <GTA V> --out <dir> [--scan-all]\n" +
        "       yptool [--codewalker-dir <dir>] export-sky --pack <mod.rpf> --out <dir> [--gta-dir <GTA V>] [--extract-all]\n" +
        "       yptool [--codewalker-dir <dir>] sky-ytd --in <skydome.ytd> --out <new.ytd|dir> --replace <texture>=<file.dds> [--replace ...] [--strict]\n" +
        "       yptool [--codewalker-dir <dir>] sky-ytd --in <skydome.ytd> --out <new.ytd|dir> --add <new-texture>=<file.dds> [--add ...]\n" +
        "       yptool [--codewalker-dir <dir>] sky-ytd --in <skydome.ytd> --extract <texture>=<out.dds|out.png|dir> [--extract ...]\n" +
        "       yptool [--codewalker-dir <dir>] sky-ytd --info <skydome.ytd>\n" +
        "       yptool [--codewalker-dir <dir>] sky-ytd --compare <a.ytd> <b.ytd>";

    // ---------------------------------------------------------------- args ---------------------------------

    static string Opt(string[] a, string n)
    {
        // Returns the value of the first occurrence of option n, written either as "--out dir" or
        // as "--out=dir". A bare flag in last position has no value and is passed over. The result
        // is null when the option is absent.
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] == n && i + 1 < a.Length) return a[i + 1];
            if (a[i].StartsWith(n + "=")) return a[i].Substring(n.Length + 1);
        }
        return null;
    }

    /// <summary>
    /// Collects every occurrence, so "--replace a=x.dds --replace b=y.dds" gives two entries. The
    /// i++ skips the consumed value, so that value is never read as an option name.
    /// </summary>
    static List<string> Opts(string[] a, string n)
    {
        var o = new List<string>();
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] == n && i + 1 < a.Length) { o.Add(a[i + 1]); i++; }
            else if (a[i].StartsWith(n + "=")) o.Add(a[i].Substring(n.Length + 1));
        }
        return o;
    }

    /// <summary>
    /// Strips whitespace and surrounding double quotes, then resolves against the current
    /// directory, so " \"sky\" " becomes the full path of sky.
    /// </summary>
    static string Clean(string p) => Path.GetFullPath(p.Trim().Trim('"'));

    /// <summary>
    /// Each line reads "PROGRESS &lt;pct&gt; &lt;msg&gt;" and is flushed immediately, so a process
    /// reading stdout sees progress while the run is still going.
    /// </summary>
    static void Progress(int pct, string msg)
    {
        Console.Out.WriteLine($"PROGRESS {pct} {msg}");
        Console.Out.Flush();
    }

    /// <summary>
    /// Compact JSON keeps the whole RESULT line on one line; a null object prints "-" in place of
    /// the JSON.
    /// </summary>
    static void Result(int rc, JsonObject o)
    {
        string m = o == null ? "-" : o.ToJsonString(Compact);
        Console.Out.WriteLine($"RESULT rc={rc} sky={m}");
        Console.Out.Flush();
    }

    /// <summary>
    /// CR and LF become spaces, so the message stays one line both on stderr and inside the RESULT
    /// JSON. The rc is returned so that callers can write return Fail(...).
    /// </summary>
    public static int Fail(int rc, string code, string msg)
    {
        msg = (msg ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        Console.Error.WriteLine("yptool: error: " + code + ": " + msg);
        Console.Error.Flush();
        Result(rc, new JsonObject { ["ok"] = false, ["code"] = code, ["message"] = msg });
        return rc;
    }

    /// <summary>
    /// The relaxed encoder leaves characters such as '+' and non-ASCII letters unescaped, so names
    /// and paths stay readable in the manifest.
    /// </summary>
    static readonly JsonSerializerOptions Indent = new JsonSerializerOptions
    { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly JsonSerializerOptions Compact = new JsonSerializerOptions
    { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Lowercase hex SHA-256, always 64 characters. It is used for output files, texture payloads
    /// and the input-unchanged check.
    /// </summary>
    static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    // ------------------------------------------------------------- entry ------------------------------------

    public static int Run(string[] a)
    {
        // Lowers the process to BelowNormal unless it already runs at Idle, so an idle launch is
        // not raised. Any failure to change the priority is ignored.
        try { Process p = Process.GetCurrentProcess(); if (p.PriorityClass != ProcessPriorityClass.Idle) p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
        try
        {
            // Reads a[0] without a length check, so callers must pass at least the command word.
            if (a[0] == "export-sky") return ExportSky(a);
            if (a[0] == "sky-ytd") return SkyYtd(a);
            if (a[0] == "sky-ring") return SkyRing.Run(a);
            Console.Error.WriteLine(USAGE_TEXT); return USAGE;
        }
        catch (SkyError e) { return Fail(e.Rc, e.Code, e.Message); }
        // missing methods/types mean a stale build of the tool, not a broken file: pass them up unchanged
        catch (MissingMethodException) { throw; }
        catch (TypeLoadException) { throw; }
        // the same for a CodeWalker/SharpDX assembly that could not be found
        catch (FileNotFoundException e) when (
            (e.FileName ?? "").IndexOf("CodeWalker", StringComparison.OrdinalIgnoreCase) >= 0 ||
            (e.FileName ?? "").IndexOf("SharpDX", StringComparison.OrdinalIgnoreCase) >= 0) { throw; }
        catch (Exception e)
        {
            // With SKY_DEBUG=1 the full exception, stack trace included, goes to stderr before the
            // one-line failure.
            if (Environment.GetEnvironmentVariable("SKY_DEBUG") == "1") Console.Error.WriteLine(e);
            // keep it on one line: no stack trace in the error message
            return Fail(a[0] == "export-sky" ? FAILED : YTD_FAILED,
                a[0] == "export-sky" ? "sky_import_failed" : "ytd_failed",
                e.GetType().Name + ": " + e.Message.Split('\n')[0]);
        }
    }

    /// <summary>
    /// Thrown for every expected failure. Rc is the exit code and Code the machine-readable code;
    /// Run turns both into a Fail call.
    /// </summary>
    sealed class SkyError : Exception
    {
        public readonly int Rc; public readonly string Code;
        public SkyError(int rc, string code, string msg) : base(msg) { Rc = rc; Code = code; }
    }

    // ------------------------------------------------------------- export -----------------------------------

    static readonly string[] Weathers = { "EXTRASUNNY", "CLEAR", "CLOUDS", "SMOG", "FOGGY", "OVERCAST", "RAIN", "THUNDER", "CLEARING", "NEUTRAL", "SNOW", "BLIZZARD", "SNOWLIGHT", "XMAS", "HALLOWEEN" };

    // which sky file a file matches. `loose` = a pack (no install layout to anchor it), so the name alone
    // is enough; inside an install the file has to sit where the game loads it from.
    static string Kind(string innerLower, string nameLower, bool loose)
    {
        // Each weather file is its own kind, named by its lowercase file name. For example,
        // "w_clear.xml" found under "...\timecycle\w_clear.xml" returns "w_clear.xml". A name
        // containing a path separator never matches.
        if (nameLower.StartsWith("w_") && nameLower.EndsWith(".xml") && nameLower.IndexOfAny(new[] { '\\', '/' }) < 0 && (loose || innerLower.Contains("\\timecycle\\"))) return nameLower;
        if (nameLower == "time.xml" && (loose || innerLower.EndsWith("\\levels\\gta5\\time.xml"))) return "time.xml";
        // This file and the next two match by name alone, even inside an install, wherever they
        // sit.
        if (nameLower == "vfxlightningsettings.xml") return "vfxlightningsettings.xml";
        if (nameLower == "visualsettings.dat") return "visualsettings.dat";
        if (nameLower == "skydome.ytd") return "skydome.ytd";
        if (nameLower == "weather.xml" && (loose || innerLower.EndsWith("\\weather.xml") || innerLower.Contains("\\weather\\"))) return "weather.xml";
        if (nameLower == "cloudkeyframes.xml" && (loose || innerLower.EndsWith("\\cloudkeyframes.xml"))) return "cloudkeyframes.xml";
        return null;
    }

    /// <summary>
    /// Produces the label stored in the manifest's "type" field and pack tree, for example
    /// "resource(RSC7 v13)" for a resource entry whose Version is 13.
    /// </summary>
    static string Type(RpfEntry e)
    {
        if (e is RpfDirectoryEntry) return "dir";
        if (e is RpfResourceFileEntry re) return "resource(RSC7 v" + re.Version + ")";
        if (e is RpfBinaryFileEntry be) return be.IsEncrypted ? "binary(encrypted)" : "binary";
        return "?";
    }

    static long Size(RpfEntry e)
    {
        // For resources, the stored FileSize is used when set, otherwise the system and graphics
        // sizes are summed. For binaries, the uncompressed size is used when known, otherwise the
        // stored size.
        if (e is RpfResourceFileEntry re) return re.FileSize > 0 ? re.FileSize : re.SystemSize + re.GraphicsSize;
        if (e is RpfBinaryFileEntry be) return be.FileUncompressedSize > 0 ? be.FileUncompressedSize : be.FileSize;
        return 0;
    }

    /// <summary>
    /// Needs --out and either --gta-dir or --pack, and validates paths before any key loading or
    /// scanning. It scans the archives into per-kind hit lists, writes one file per found kind, and
    /// optionally unpacks the whole pack. It then writes export-sky.json and reports the result.
    /// </summary>
    static int ExportSky(string[] a)
    {
        string outp = Opt(a, "--out"), gta = Opt(a, "--gta-dir"), pack = Opt(a, "--pack");
        if (string.IsNullOrWhiteSpace(outp)) { Console.Error.WriteLine(USAGE_TEXT); return Fail(USAGE, "usage", "--out is required (no default folder)"); }
        if (string.IsNullOrWhiteSpace(gta) && string.IsNullOrWhiteSpace(pack))
        { Console.Error.WriteLine(USAGE_TEXT); return Fail(USAGE, "usage", "--gta-dir (or --pack) is required"); }

        string outDir = Clean(outp), gtaDir = string.IsNullOrWhiteSpace(gta) ? null : Clean(gta),
               fromPack = string.IsNullOrWhiteSpace(pack) ? null : Clean(pack);
        var sw = Stopwatch.StartNew();

        // A --gta-dir must contain GTA5.exe, even when --pack is also given.
        if (gtaDir != null && !File.Exists(Path.Combine(gtaDir, "GTA5.exe")))
            throw new SkyError(NO_GTA, "gta_not_found", "not a GTA V (Legacy) folder, no GTA5.exe: " + gtaDir);
        if (fromPack != null && !File.Exists(fromPack))
            throw new SkyError(USAGE, "usage", "pack not found: " + fromPack);
        if (gtaDir != null && fromPack == null && !File.Exists(Path.Combine(gtaDir, "update", "update.rpf")))
            throw new SkyError(NO_GTA, "gta_not_found", "no update\\update.rpf in " + gtaDir);
        // Rejects an output folder equal to or inside the install or the pack path. Otherwise
        // written files could end up among the sources being scanned.
        foreach (string src in new[] { gtaDir, fromPack })
            if (src != null && IsUnder(outDir, src))
                throw new SkyError(USAGE, "out_is_input", "--out must not be inside the game folder or pack: " + outDir);

        Progress(2, "reading keys");
        // Keys are loaded only from an install; a pack given without --gta-dir is scanned without
        // them.
        if (gtaDir != null) EffectsExport.LoadKeys(gtaDir);
        Progress(10, "keys ok (" + sw.ElapsedMilliseconds + " ms)");

        // archives to scan, highest priority first (the first hit wins)
        var files = new List<(string path, string name)>();
        // With --pack, the pack is the only archive, and --scan-all has no effect.
        if (fromPack != null) files.Add((fromPack, Path.GetFileName(fromPack)));
        else
        {
            // update\\update*.rpf, highest file name first - then common.rpf / x64a.rpf
            foreach (string f in Directory.GetFiles(Path.Combine(gtaDir, "update"), "update*.rpf").OrderByDescending(x => Path.GetFileName(x), StringComparer.OrdinalIgnoreCase))
                files.Add((f, "update\\" + Path.GetFileName(f)));
            foreach (string f in new[] { "common.rpf", "x64a.rpf" })
                if (File.Exists(Path.Combine(gtaDir, f))) files.Add((Path.Combine(gtaDir, f), f));

            // --scan-all appends every other top-level .rpf in alphabetical order, after the fixed
            // ones. Paths already in the list are skipped, so none is scanned twice.
            if (a.Contains("--scan-all"))
                foreach (string f in Directory.GetFiles(gtaDir, "*.rpf").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    if (!files.Any(x => x.path.Equals(f, StringComparison.OrdinalIgnoreCase))) files.Add((f, Path.GetFileName(f)));
        }

        // Maps each kind to its hits in scan order, so index 0 is always the hit from the
        // highest-priority archive.
        var hits = new Dictionary<string, List<(string inner, string archive, RpfFileEntry entry)>>(StringComparer.OrdinalIgnoreCase);
        var tree = new JsonArray();
        var archives = new JsonArray();
        // The full entry tree is recorded only for packs; for an install it would list entire game
        // archives.
        bool wantTree = fromPack != null;
        int n = 0;
        foreach (var (path, name) in files)
        {
            n++;
            var rpf = new RpfFile(path, name);
            var errs = new List<string>();
            // Scan errors are collected rather than thrown. An archive that fails still gets a
            // manifest entry, with at most five of its errors.
            try { rpf.ScanStructure(_ => { }, s => errs.Add(s)); }
            catch (Exception ex) { errs.Add(ex.GetType().Name + ": " + ex.Message.Split('\n')[0]); }

            archives.Add(new JsonObject { ["archive"] = name, ["bytes"] = new FileInfo(path).Length,
                ["encryption"] = rpf.Encryption.ToString(),
                ["errors"] = errs.Count == 0 ? null : new JsonArray(errs.Take(5).Select(x => (JsonNode)x).ToArray()) });

            // Visits every entry of an archive, then recurses into its child archives, so files
            // inside nested .rpf files are found too.
            void Walk(RpfFile d)
            {
                // Entries for which ScanGuard yields no usable archive, name or path are skipped
                // rather than failing the whole scan.
                if (!ScanGuard.Usable(d)) return;
                foreach (var e in d.AllEntries)
                {
                    string nm = ScanGuard.Name(e); string pth = ScanGuard.PathOf(e);
                    if (nm == null || pth == null) continue;
                    if (wantTree) tree.Add(new JsonObject { ["path"] = pth, ["type"] = Type(e), ["bytes"] = Size(e) });
                    // Directories only go into the tree; only file entries can be sky hits.
                    if (e is not RpfFileEntry fe) continue;
                    // loose is true for packs, so a pack's files match by name without the install
                    // folder layout.
                    string kind = Kind(pth.ToLowerInvariant(), nm, fromPack != null);
                    if (kind == null) continue;
                    if (!hits.TryGetValue(kind, out var l)) hits[kind] = l = new List<(string, string, RpfFileEntry)>();
                    l.Add((pth, name, fe));
                }
                if (d.Children != null) foreach (var c in d.Children) Walk(c);
            }
            Walk(rpf);
            // Scanning covers progress 10 to 50. For example, archive 2 of 4 reports 10 + 80/4 =
            // 30.
            Progress(10 + n * 40 / files.Count, "scanned " + name);
        }

        Directory.CreateDirectory(outDir);
        var outFiles = new JsonObject();
        var missing = new List<string>();
        var overrides = new JsonObject();
        int dn = 0;
        // The 15 known weather files come first, then the six fixed files. Any other hit kind,
        // such as an unlisted w_*.xml, is appended in sorted order, so every hit is written.
        var want = new List<string>(Weathers.Select(w => "w_" + w.ToLowerInvariant() + ".xml"));
        want.AddRange(new[] { "time.xml", "vfxlightningsettings.xml", "visualsettings.dat", "weather.xml", "cloudkeyframes.xml", "skydome.ytd" });
        foreach (string k in hits.Keys.OrderBy(x => x)) if (!want.Contains(k, StringComparer.OrdinalIgnoreCase)) want.Add(k);

        JsonObject tex = null;   // skydome.ytd -> .dds + .png, listed in the manifest

        foreach (string kind in want)
        {
            dn++;
            // Every listed kind without a hit is reported as missing, including each absent
            // weather file.
            if (!hits.TryGetValue(kind, out var l) || l.Count == 0) { missing.Add(kind); continue; }
            var h = l[0];   // files are added in the priority order described above

            byte[] bytes; string conv = null;
            // Resource entries keep their archive form (RSC7 header plus compressed data). Binary
            // entries are extracted as plain bytes.
            if (h.entry is RpfResourceFileEntry re) bytes = RawResource(re);
            else
            {
                bytes = h.entry.File.ExtractFile(h.entry) ?? throw new InvalidDataException("could not extract " + h.inner + ": " + h.entry.File.LastError);
                // Files with RBF0 or PSIN magic bytes are converted to XML text, and conv records
                // which conversion was applied.
                if (bytes.Length >= 4)
                {
                    string magic = Encoding.ASCII.GetString(bytes, 0, 4);
                    if (magic == "RBF0") { var r = new RbfFile(); r.Load(bytes); bytes = Encoding.UTF8.GetBytes(RbfXml.GetXml(r)); conv = "rbf->xml"; }
                    else if (magic == "PSIN") { var r = new PsoFile(); r.Load(bytes); bytes = Encoding.UTF8.GetBytes(PsoXml.GetXml(r)); conv = "pso->xml"; }
                }
            }
            string outName = kind.ToLowerInvariant();
            // written under a temp name first, then moved into place
            string fp = Path.Combine(outDir, outName), tmp = fp + ".tmp-" + Environment.ProcessId;
            // Move with overwrite replaces any existing file from an earlier run. The process-id
            // suffix keeps two parallel runs from sharing a temp name.
            File.WriteAllBytes(tmp, bytes); File.Move(tmp, fp, true);

            var alsoIn = l.Skip(1).Select(x => x.inner).ToList();
            bool fromUpdate = h.archive.StartsWith("update\\", StringComparison.OrdinalIgnoreCase);
            // flag only when the same kind also exists outside the update archives -
            // two copies inside update\update*.rpf is patch priority working, not a warning
            overrides[outName] = fromUpdate && l.Any(x => !x.archive.StartsWith("update\\", StringComparison.OrdinalIgnoreCase));
            outFiles[outName] = new JsonObject {
                ["file"] = outName, ["from"] = h.inner, ["archive"] = h.archive, ["fromUpdate"] = fromUpdate,
                ["bytes"] = bytes.Length, ["sha256"] = Sha(bytes), ["converted"] = conv, ["type"] = Type(h.entry),
                ["alsoIn"] = new JsonArray(alsoIn.Select(x => (JsonNode)x).ToArray()) };

            // The skydome's textures are unpacked under <out>\skydome and listed in the manifest's
            // "skydome" field.
            if (outName == "skydome.ytd") tex = Textures(bytes, Path.Combine(outDir, "skydome"));

            // Writing covers progress 50 to 95, split across all wanted kinds, found or not.
            Progress(50 + dn * 45 / want.Count, "wrote " + outName + " <- " + h.inner);
        }

        // --extract-all is honoured only together with --pack. The pack is opened and scanned a
        // second time for this step.
        if (a.Contains("--extract-all") && fromPack != null)
        {
            // every file in the single archive, under <out>\files\ (the mod folder layout is kept)
            var rpf = new RpfFile(fromPack, Path.GetFileName(fromPack));
            rpf.ScanStructure(_ => { }, _ => { });
            string root = Path.Combine(outDir, "files");
            // The trailing separator makes the prefix test exact. Entry paths that resolve outside
            // <out>\files, for example through "..", are skipped.
            string rootPrefix = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            void ExtractTree(RpfFile d)
            {
                if (!ScanGuard.Usable(d)) return;
                foreach (var e in d.AllEntries)
                {
                    if (ScanGuard.Name(e) is not string nm || ScanGuard.PathOf(e) is not string pth) continue;
                    // Entries whose names end in ".rpf" are not written as files, but their
                    // contents are reached through the Children recursion below.
                    if (e is not RpfFileEntry fe || nm.EndsWith(".rpf")) continue;
                    string fpath = Path.GetFullPath(Path.Combine(root, pth.Replace('\\', Path.DirectorySeparatorChar)));
                    if (!fpath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(fpath));
                    // Here binaries are written as stored, without the RBF/PSO conversion above.
                    // An extraction that returns null writes an empty file.
                    byte[] b = e is RpfResourceFileEntry re ? RawResource(re) : (fe.File.ExtractFile(fe) ?? Array.Empty<byte>());
                    File.WriteAllBytes(fpath, b);
                }
                if (d.Children != null) foreach (var c in d.Children) ExtractTree(c);
            }
            ExtractTree(rpf);
        }

        // Weather names come from the output file names. For example, "w_extrasunny.xml" (16
        // characters) becomes Substring(2, 10), "extrasunny", then "EXTRASUNNY". Names are ordered
        // by their position in Weathers, and unknown ones follow alphabetically.
        var weathers = outFiles.Select(kv => kv.Key).Where(k => k.StartsWith("w_") && k.EndsWith(".xml"))
            .Select(k => k.Substring(2, k.Length - 6).ToUpperInvariant())
            .OrderBy(w => { int i = Array.IndexOf(Weathers, w); return i < 0 ? int.MaxValue : i; })
            .ThenBy(w => w, StringComparer.Ordinal).ToList();

        var manifest = new JsonObject
        {
            ["version"] = 1, ["kind"] = "modmaker-sky-export",
            ["exporter"] = VERSION + "+yptool-" + typeof(SkyExport).Assembly.GetName().Version,
            ["source"] = fromPack != null ? "pack" : "install", ["gtaDir"] = gtaDir, ["pack"] = fromPack,
            ["codewalker"] = typeof(YptFile).Assembly.GetName().Version?.ToString(),
            ["archives"] = archives,
            ["priority"] = "first archive wins: update\\update*.rpf (highest name first), then common.rpf, x64a.rpf",
            ["files"] = outFiles,
            ["missing"] = new JsonArray(missing.Select(x => (JsonNode)x).ToArray()),
            ["updateOverridesBase"] = overrides,
            ["weathers"] = new JsonArray(weathers.Select(x => (JsonNode)x).ToArray()),
            ["skydome"] = tex };
        // Local time with the UTC offset, to the second.
        manifest["finishedAt"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
        if (wantTree) manifest["tree"] = tree;

        // The manifest is written only after all files, so its presence means the export's files
        // are in place.
        string mp = Path.Combine(outDir, "export-sky.json"), mt = mp + ".tmp-" + Environment.ProcessId;
        File.WriteAllText(mt, manifest.ToJsonString(Indent)); File.Move(mt, mp, true);   // tmp-suffixed for the same reason as above

        foreach (var kv in outFiles)
        {
            var m = (JsonObject)kv.Value;
            // Prints one line per output file, for example "FILE time.xml <- path (1234 bytes,
            // pso->xml; overrides other\path)". The "overrides" part lists the lower-priority
            // copies.
            Console.Out.WriteLine($"FILE {kv.Key} <- {(string)m["from"]} ({m["bytes"]} bytes{(((string)m["converted"]) != null ? ", " + (string)m["converted"] : "")}{(((JsonArray)m["alsoIn"]).Count > 0 ? "; overrides " + string.Join(", ", ((JsonArray)m["alsoIn"]).Select(x => (string)x)) : "")})");
        }
        foreach (string m in missing) Console.Out.WriteLine("MISSING " + m);

        var res = new JsonObject {
            ["ok"] = true, ["code"] = null, ["files"] = outFiles.Count, ["weathers"] = weathers.Count,
            ["hasYtd"] = outFiles.ContainsKey("skydome.ytd"), ["missing"] = missing.Count, ["ms"] = sw.ElapsedMilliseconds };
        // An install export with no weather file or no time.xml ends with code 42, after the files
        // and manifest have already been written. Pack exports never fail this check.
        if (fromPack == null && (weathers.Count == 0 || !outFiles.ContainsKey("time.xml")))
            return Fail(INCOMPLETE, "sky_files_incomplete", "not found in the install: " + string.Join(", ", missing));

        Progress(100, "done");
        Console.Out.WriteLine($"SKY OK {outFiles.Count} files, {weathers.Count} weathers, skydome={(outFiles.ContainsKey("skydome.ytd") ? "yes" : "no")}, {sw.ElapsedMilliseconds} ms -> {outDir}");
        Result(OK, res);
        return OK;
    }

    /// <summary>
    /// Both paths get exactly one trailing separator before the prefix test, so C:\Games2 is not
    /// treated as inside C:\Games, while C:\Games\out is.
    /// </summary>
    static bool IsUnder(string child, string parent)
    {
        string c = Path.GetFullPath(child).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        string p = Path.GetFullPath(parent).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return c.StartsWith(p, StringComparison.OrdinalIgnoreCase) || c.Equals(p, StringComparison.OrdinalIgnoreCase);
    }

    // a resource entry as raw bytes straight from the archive, keeping the original compression;
    // encrypted payloads are decrypted. If the raw bytes are not a readable RSC7 resource, the entry is
    // extracted and recompressed with a fresh RSC7 header.
    static byte[] RawResource(RpfResourceFileEntry e)
    {
        // Reads the entry's bytes directly from the physical archive file at StartPos + FileOffset
        // * 512, so the original compressed payload is kept.
        var f = e.File;
        // Anything of 16 bytes or less cannot hold an RSC7 header plus data and goes straight to
        // extraction.
        if (e.FileSize > 16)
        {
            byte[] raw;
            using (var fs = File.OpenRead(f.GetPhysicalFilePath()))
            {
                fs.Position = f.StartPos + e.FileOffset * 512L;
                raw = new byte[e.FileSize];
                for (int got = 0; got < raw.Length; ) { int r = fs.Read(raw, got, raw.Length - got); if (r <= 0) break; got += r; }
            }
            // The 16-byte RSC7 header stays as read, and only the body after it is decrypted. AES
            // or NG is chosen per archive, and NG takes the entry name and size.
            if (e.IsEncrypted)
            {
                var body = new byte[raw.Length - 16]; Buffer.BlockCopy(raw, 16, body, 0, body.Length);
                body = f.IsAESEncrypted ? GTACrypto.DecryptAES(body) : GTACrypto.DecryptNG(body, e.Name, e.FileSize);
                Buffer.BlockCopy(body, 0, raw, 16, body.Length);
            }
            // The bytes are accepted only if a copy parses as a resource entry and decompresses;
            // the raw array itself is returned untouched.
            if (BitConverter.ToUInt32(raw, 0) == 0x37435352)// "RSC7"
                try { var ew = (byte[])raw.Clone(); RpfFile.CreateResourceFileEntry(ref ew, 0); ResourceBuilder.Decompress(ew); return raw; }
                catch { /* the wrapper did not inflate: fall through to extraction */ }
        }
        // Fallback: the library extracts the data, which is recompressed and given a new RSC7
        // header built from the entry's fields.
        byte[] d = f.ExtractFile(e) ?? throw new InvalidDataException("could not extract " + e.Path + ": " + f.LastError);
        return ResourceBuilder.AddResourceHeader(e, ResourceBuilder.Compress(d));
    }

    // RSC7 .ytd bytes -> a loaded YtdFile (the wrapper is parsed, the data decompressed)
    static YtdFile LoadYtd(byte[] bytes)
    {
        // Works on a copy, because the bytes are passed to CreateResourceFileEntry by ref; the
        // caller's array is not the one handed to the loader.
        var ew = (byte[])bytes.Clone();
        var entry = RpfFile.CreateResourceFileEntry(ref ew, 0);
        byte[] data = ResourceBuilder.Decompress(ew);
        var y = new YtdFile();
        y.Load(data, entry);
        return y;
    }

    /// <summary>
    /// Returns a fresh list each call with null slots dropped, and an empty list when the
    /// dictionary or its textures are absent. Adding to the list does not change the dictionary;
    /// AppendTextures rebuilds it for that.
    /// </summary>
    static List<Texture> Tex(YtdFile y) => (y.TextureDict?.Textures?.data_items ?? Array.Empty<Texture>()).Where(t => t != null).ToList();

    // codewalker name -> the familiar BCn name (other formats lose the "D3DFMT_" prefix)
    public static string Fmt(TextureFormat f)
    {
        // For example, D3DFMT_DXT5 becomes "BC3" and D3DFMT_ATI2 becomes "BC5"; any other name
        // just loses its "D3DFMT_" prefix.
        string s = f.ToString();
        return s switch
        {
            "D3DFMT_DXT1" => "BC1", "D3DFMT_DXT3" => "BC2", "D3DFMT_DXT5" => "BC3",
            "D3DFMT_ATI1" => "BC4", "D3DFMT_ATI2" => "BC5", "D3DFMT_BC7" => "BC7",
            _ => s.Replace("D3DFMT_", "")
        };
    }

    /// <summary>
    /// A texture without pixel data reports dataBytes 0 and a null sha256, so the result is always
    /// a complete object.
    /// </summary>
    static JsonObject TexInfo(Texture t) =>
        new JsonObject { ["name"] = t.Name, ["width"] = t.Width, ["height"] = t.Height,
            ["format"] = Fmt(t.Format), ["cwFormat"] = t.Format.ToString(), ["mips"] = t.Levels,
            ["dataBytes"] = t.Data?.FullData?.Length ?? 0,
            ["sha256"] = t.Data?.FullData != null ? Sha(t.Data.FullData) : null };

    // the skydome's own textures as .dds, plus a .png preview of each one whose pixels decode
    static JsonObject Textures(byte[] ytd, string dir)
    {
        // Loads the dictionary from the exported RSC7 bytes; a load failure propagates and fails
        // the whole export.
        YtdFile y = LoadYtd(ytd);
        Directory.CreateDirectory(dir);
        var arr = new JsonArray();
        foreach (Texture t in Tex(y))
        {
            var info = TexInfo(t);
            string safe = Safe(t.Name);
            // A DDS is written for every texture. A PNG is written only when decoding yields at
            // least width*height*4 bytes, for example 262144 for 256x256.
            File.WriteAllBytes(Path.Combine(dir, safe + ".dds"), DDSIO.GetDDSFile(t));
            info["dds"] = "skydome/" + safe + ".dds";
            try
            {
                byte[] px = DDSIO.GetPixels(t, 0);
                if (px != null && px.Length >= t.Width * t.Height * 4)
                {
                    for (int i = 0; i + 3 < px.Length; i += 4)
                    {
                        byte tmp = px[i]; px[i] = px[i + 2]; px[i + 2] = tmp; // swap R and B for the PNG
                    }
                    File.WriteAllBytes(Path.Combine(dir, safe + ".png"), Png(px, t.Width, t.Height));
                    info["png"] = "skydome/" + safe + ".png";
                }
                else info["png"] = null;
            }
            catch (Exception pngEx)
            {
                info["png"] = null;
                // A decode failure is recorded on that texture alone, and the loop goes on with
                // the next one.
                info["pngError"] = pngEx.GetType().Name + ": " + pngEx.Message.Split('\n')[0];
            }
            arr.Add(info);
        }
        return new JsonObject { ["textures"] = arr, ["count"] = arr.Count };
    }

    /// <summary>
    /// Every character outside letters, digits, '_', '-' and '.' becomes '_', so "moon new" gives
    /// "moon_new"; a null name gives "unnamed".
    /// </summary>
    static string Safe(string n) => Regex.Replace(n ?? "unnamed", @"[^A-Za-z0-9_\-\.]", "_");

    // ------------------------------------------------------------- sky-ytd ----------------------------------

    // replaces or adds textures (from DDS files) in an RSC7 .ytd dictionary. A changed size/format/mip
    // chain is warned about (refused with --strict); the saved file is read back and verified.
    static int SkyYtd(string[] a)
    {
        string info = Opt(a, "--info");
        int cmpAt = Array.IndexOf(a, "--compare");
        // --info wins over every other sky-ytd option and only prints the texture list.
        if (info != null)
        {
            string f = Clean(info);
            if (!File.Exists(f)) throw new SkyError(YTD_MISSING, "ytd_missing", "not found: " + f);
            YtdFile yi = LoadYtdChecked(f);
            var infoArr = new JsonArray();
            foreach (Texture t in Tex(yi))
            {
                // One line per texture, for example "moon 512x512 BC3 10".
                Console.Out.WriteLine($"{t.Name} {t.Width}x{t.Height} {Fmt(t.Format)} {t.Levels}");
                infoArr.Add(TexInfo(t));
            }
            Result(OK, new JsonObject { ["ok"] = true, ["code"] = null, ["textures"] = infoArr });
            return OK;
        }
        // --compare <a.ytd> <b.ytd>: no rewriting at all - which sides differ
        if (cmpAt >= 0)
        {
            // Needs two arguments after --compare; the two are taken by position, not by option
            // name.
            if (cmpAt + 2 >= a.Length) throw new SkyError(USAGE, "usage", "--compare needs two .ytd files");
            string c1 = Clean(a[cmpAt + 1]), c2 = Clean(a[cmpAt + 2]);
            foreach (string f in new[] { c1, c2 }) if (!File.Exists(f)) throw new SkyError(YTD_MISSING, "ytd_missing", "not found: " + f);
            List<string> ds = Compare(LoadYtdChecked(c1), LoadYtdChecked(c2), null);
            foreach (string d in ds) Console.Out.WriteLine("DIFF " + d);
            bool same = ds.Count == 0;
            // Byte identity is only reported. The exit code depends on the structural comparison
            // alone, so a rebuilt but equivalent file still counts as SAME.
            bool bytes = File.ReadAllBytes(c1).AsSpan().SequenceEqual(File.ReadAllBytes(c2));
            Console.Out.WriteLine(same ? "SAME structurally identical (bytes " + (bytes ? "identical" : "differ") + ")" : "DIFFERENT " + ds.Count + " differences");
            Result(same ? OK : DIFFERS, new JsonObject { ["ok"] = same, ["code"] = same ? null : "ytd_differs", ["byteIdentical"] = bytes, ["differences"] = ds.Count });
            return same ? OK : DIFFERS;
        }

        string inOpt = Opt(a, "--in"), outOpt = Opt(a, "--out");
        var repl = Opts(a, "--replace");
        var adds = Opts(a, "--add");
        bool strict = a.Contains("--strict");
        var ext = Opts(a, "--extract");
        JsonArray extracted = null;
        // Extraction reads the unmodified input before any patching. With no --replace or --add
        // the command ends here.
        if (ext.Count > 0)
        {
            if (string.IsNullOrWhiteSpace(inOpt)) { Console.Error.WriteLine(USAGE_TEXT); throw new SkyError(USAGE, "usage", "--extract needs --in <ytd>"); }
            extracted = Extract(Clean(inOpt), ext);
            if (repl.Count == 0 && adds.Count == 0)
            {
                Console.Out.WriteLine($"SKY-YTD OK {extracted.Count} extracted");
                Result(OK, new JsonObject { ["ok"] = true, ["code"] = null, ["extracted"] = extracted });
                return OK;
            }
        }
        if (string.IsNullOrWhiteSpace(inOpt) || string.IsNullOrWhiteSpace(outOpt) || (repl.Count == 0 && adds.Count == 0))
        {
            Console.Error.WriteLine(USAGE_TEXT);
            throw new SkyError(USAGE, "usage", "sky-ytd needs --in, --out and at least one --replace or --add name=file.dds");
        }

        string inP = Clean(inOpt), outP = Clean(outOpt);
        if (!File.Exists(inP)) throw new SkyError(YTD_MISSING, "ytd_missing", "not found: " + inP);
        // --out may be a folder or the exact .ytd; default file name is the input's
        if (Directory.Exists(outP) || !outP.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase))
            outP = Path.Combine(outP, Path.GetFileName(inP));
        var reps = new List<(string name, string file)>();
        var nadds = new List<(string name, string file)>();
        foreach (string m in repl)
        {
            int k = m.IndexOf('=');
            // k <= 0 rejects an empty name ("=x.dds"), and k == m.Length - 1 rejects an empty file
            // ("moon=").
            if (k <= 0 || k == m.Length - 1) throw new SkyError(USAGE, "usage", "--replace must be <texture>=<file.dds>: " + m);
            string f = Clean(m.Substring(k + 1));
            if (!File.Exists(f)) throw new SkyError(BAD_DDS, "bad_dds", "dds not found: " + f);
            reps.Add((m.Substring(0, k).Trim(), f));
        }
        foreach (string m in adds)
        {
            int k = m.IndexOf('=');
            if (k <= 0 || k == m.Length - 1) throw new SkyError(USAGE, "usage", "--add must be <texture>=<file.dds>: " + m);
            string nm = m.Substring(0, k).Trim();
            // --add refuses stock names; changing those goes through --replace, which has the
            // mismatch warnings.
            if (StockSheets.Contains(nm)) throw new SkyError(MISMATCH, "stock_overwrite", "refusing to overwrite stock texture " + nm);
            string f = Clean(m.Substring(k + 1));
            if (!File.Exists(f)) throw new SkyError(BAD_DDS, "bad_dds", "dds not found: " + f);
            nadds.Add((nm, f));
        }
        // outP is already a full path, so the output is compared against the full paths of the
        // input and every DDS.
        foreach (string o in new[] { inP }.Concat(reps.Select(m => m.file)).Concat(nadds.Select(m => m.file)))
            if (string.Equals(Path.GetFullPath(o), outP, StringComparison.OrdinalIgnoreCase))
                throw new SkyError(USAGE, "out_is_input", "--out would overwrite an input file: " + outP);
        // The input hash is taken now and checked again just before writing, to detect the input
        // file changing during the run.
        byte[] inBytes = File.ReadAllBytes(inP);
        string inSha = Sha(inBytes);

        // the comparison model: another load of the same bytes, its Textures are not shared with the one we
        // modify
        Progress(10, "loading " + Path.GetFileName(inP));
        // Two independent loads: original stays untouched as the reference, y is patched and
        // saved. Their Texture objects are not shared.
        YtdFile original = LoadYtdChecked(inP);
        YtdFile y = LoadYtd(inBytes);
        var all = Tex(y);
        var arr = new JsonArray();
        var warns = new List<string>();
        var replaced = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        foreach (var (name, file) in reps)
        {
            // The name lookup is case-insensitive, and the error lists every texture name in the
            // file.
            Texture t = all.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (t == null) throw new SkyError(UNKNOWN_TEX, "unknown_texture", "'" + name + "' is not in " + Path.GetFileName(inP) + " (has: " + string.Join(", ", all.Select(x => x.Name)) + ")");
            // Keyed by the texture's stored name, so "Moon" and "moon" given twice count as the
            // same texture.
            if (replaced.ContainsKey(t.Name)) throw new SkyError(USAGE, "usage", "texture replaced twice: " + name);

            Texture d;
            try { d = DDSIO.GetTexture(File.ReadAllBytes(file)); }
            catch (Exception ex) { throw new SkyError(BAD_DDS, "bad_dds", Path.GetFileName(file) + ": " + ex.GetType().Name + ": " + ex.Message.Split('\n')[0]); }
            if (d == null || d.Data?.FullData == null) throw new SkyError(BAD_DDS, "bad_dds", Path.GetFileName(file) + ": not a readable DDS");
            // Refuses the DDS before any warning is shown; see ValidateDds for the rules.
            ValidateDds(d, Path.GetFileName(file));

            var w = new List<string>();
            if (d.Format != t.Format) w.Add("format " + Fmt(t.Format) + " -> " + Fmt(d.Format));
            if (d.Width != t.Width || d.Height != t.Height) w.Add($"size {t.Width}x{t.Height} -> {d.Width}x{d.Height}");
            if (d.Levels != t.Levels) w.Add($"mips {t.Levels} -> {d.Levels}");
            // block-compressed mips below 4x4 are stored short; warn only when the original chain had none
            if (DDSIO.DXTex.IsCompressed(DDSIO.GetDXGIFormat(d.Format)) && SmallMips(d) > 0 && SmallMips(t) == 0)
                w.Add($"{SmallMips(d)} mip(s) below 4x4 are stored short (GTA keeps Stride*H/4 per level); harmless, but a chain that stops at 4x4 is cleaner");
            // A power-of-two value has a single bit set, so w & (w - 1) is 0. For example, 512 &
            // 511 = 0, but 300 & 299 is not.
            if ((d.Width & (d.Width - 1)) != 0 || (d.Height & (d.Height - 1)) != 0) w.Add("not power-of-two");
            // With --strict, any warning at all rejects the replacement; without it, each warning
            // is printed and counted.
            if (strict && w.Count > 0) throw new SkyError(MISMATCH, "texture_mismatch", t.Name + ": " + string.Join("; ", w) + " (--strict)");

            foreach (string s in w) { warns.Add(t.Name + ": " + s); Console.Out.WriteLine("WARN " + t.Name + ": " + s); }

            // Drops bytes beyond what the archive stores, so the data written matches what the
            // verification step later expects.
            int keep = (int)StoredLen(d);                       // trim to what the archive stores
            if (d.Data.FullData.Length > keep) d.Data.FullData = d.Data.FullData.AsSpan(0, keep).ToArray();

            var bm = TexInfo(t);
            // Only size, format, stride, mip count and data are taken from the DDS. The name, name
            // hash, usage and flags stay, and Compare requires exactly that.
            t.Width = d.Width; t.Height = d.Height; t.Depth = d.Depth; t.Stride = d.Stride;
            t.Format = d.Format; t.Levels = d.Levels; t.Data = d.Data;
            // Records the exact bytes written, for the post-save verification by name.
            replaced[t.Name] = d.Data.FullData;
            arr.Add(new JsonObject { ["texture"] = t.Name, ["dds"] = file,
                ["before"] = bm, ["after"] = TexInfo(t),
                ["warnings"] = new JsonArray(w.Select(x => (JsonNode)x).ToArray()) });
            Console.Out.WriteLine($"REPLACE {t.Name} {bm["width"]}x{bm["height"]} {bm["format"]} {bm["mips"]} -> {t.Width}x{t.Height} {Fmt(t.Format)} {t.Levels}");
        }

        // new textures are appended to the dictionary after the replacements
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fresh = new List<Texture>();
        foreach (var (name, file) in nadds)
        {
            // Also blocks adding a name that a --replace in the same run already changed.
            if (replaced.ContainsKey(name) || fresh.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new SkyError(USAGE, "usage", "texture added twice: " + name);

            Texture d;
            try { d = DDSIO.GetTexture(File.ReadAllBytes(file)); }
            catch (Exception ex) { throw new SkyError(BAD_DDS, "bad_dds", Path.GetFileName(file) + ": " + ex.GetType().Name + ": " + ex.Message.Split('\n')[0]); }
            if (d == null || d.Data?.FullData == null) throw new SkyError(BAD_DDS, "bad_dds", Path.GetFileName(file) + ": not a readable DDS");
            ValidateDds(d, Path.GetFileName(file));
            // same trim rule as for --replace
            int keep = (int)StoredLen(d);
            if (d.Data.FullData.Length > keep) d.Data.FullData = d.Data.FullData.AsSpan(0, keep).ToArray();
            // a texture of that name already exists: its slot gets the new data instead of a second entry
            var existing = all.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            // An --add naming an existing texture updates it in place and is verified as a
            // replacement, not as an added texture.
            if (existing != null)
            {
                existing.Width = d.Width; existing.Height = d.Height; existing.Depth = d.Depth; existing.Stride = d.Stride;
                existing.Format = d.Format; existing.Levels = d.Levels; existing.Data = d.Data;
                replaced[existing.Name] = d.Data.FullData;
                Console.Out.WriteLine($"ADD-REPLACE {existing.Name} {d.Width}x{d.Height} {Fmt(d.Format)} {d.Levels}");
            }
            else
            {
                // New textures take the name from the --add argument, not whatever name the DDS
                // carried.
                d.Name = name;
                fresh.Add(d);
                added.Add(d.Name ?? name);
                replaced[d.Name ?? name] = d.Data.FullData;
                Console.Out.WriteLine($"ADD {d.Name} {d.Width}x{d.Height} {Fmt(d.Format)} {d.Levels}");
            }
        }
        // The dictionary is rebuilt only when there is at least one genuinely new texture.
        if (fresh.Count > 0) AppendTextures(y, fresh);

        Progress(60, "saving");
        // The saved bytes are reloaded and compared with the untouched reference. Nothing is
        // written unless every texture not replaced is unchanged and every replaced or added one
        // holds exactly the given data.
        byte[] outBytes = y.Save();
        List<string> diffs = Compare(original, LoadYtd(outBytes), replaced, added);
        if (diffs.Count > 0) throw new SkyError(YTD_FAILED, "ytd_failed", "verify failed: " + string.Join("; ", diffs.Take(5)));
        // Rereads and rehashes the input; any change since it was first read aborts without
        // writing.
        if (Sha(File.ReadAllBytes(inP)) != inSha) throw new SkyError(YTD_FAILED, "ytd_failed", "input changed during the run (not written)");
        Directory.CreateDirectory(Path.GetDirectoryName(outP));
        // tmp + rename: another process may read the file at the same moment
        string tmp = outP + ".tmp-" + Environment.ProcessId;
        // The output appears under its final name only once complete, so a concurrent reader never
        // sees a partial file.
        File.WriteAllBytes(tmp, outBytes); File.Move(tmp, outP, true);
        Progress(100, "done");
        var res = new JsonObject { ["ok"] = true, ["code"] = null, ["extracted"] = extracted, ["out"] = outP, ["bytes"] = outBytes.Length,
            ["sha256"] = Sha(outBytes), ["inSha256"] = inSha, ["replaced"] = arr, ["warnings"] = warns.Count };
        Console.Out.WriteLine($"SKY-YTD OK {reps.Count} replaced, {nadds.Count} added, verified, {outBytes.Length} bytes -> {outP}");
        Result(OK, res);
        return OK;
    }

    // writes textures out of a .ytd as .dds and/or a .png preview
    static JsonArray Extract(string inP, List<string> exts)
    {
        // Runs before, and apart from, any modification, on its own freshly loaded copy of the
        // input.
        if (!File.Exists(inP)) throw new SkyError(YTD_MISSING, "ytd_missing", "not found: " + inP);
        YtdFile y = LoadYtdChecked(inP);
        var all = Tex(y);
        var arr = new JsonArray();
        int done = 0;
        foreach (string m in exts)
        {
            int k = m.IndexOf('=');
            if (k <= 0 || k == m.Length - 1) throw new SkyError(USAGE, "usage", "--extract must be <texture>=<out.dds|out.png|dir>: " + m);
            string name = m.Substring(0, k).Trim(), outP = Clean(m.Substring(k + 1));
            Texture t = all.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (t == null) throw new SkyError(UNKNOWN_TEX, "unknown_texture", "'" + name + "' is not in " + Path.GetFileName(inP) + " (has: " + string.Join(", ", all.Select(x => x.Name)) + ")");
            // explicit .dds = that one; explicit .png = a preview of the decoded pixels;
            // anything else is a directory that gets both
            var targets = new List<(string path, bool png)>();
            // The suffix decides the target: .dds gives the DDS only, .png gives the preview only,
            // and anything else is a folder that gets both.
            if (outP.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)) targets.Add((outP, false));
            else if (outP.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) targets.Add((outP, true));
            else
            {
                targets.Add((Path.Combine(outP, Safe(t.Name) + ".dds"), false));
                targets.Add((Path.Combine(outP, Safe(t.Name) + ".png"), true));
            }
            var info = TexInfo(t);
            var files = new JsonArray();
            foreach (var tg in targets)
            {
                // The check compares full paths, since outP comes from Clean.
                if (string.Equals(tg.path, inP, StringComparison.OrdinalIgnoreCase)) throw new SkyError(USAGE, "out_is_input", "--extract would overwrite the input: " + tg.path);
                byte[] bytes;
                if (!tg.png) bytes = DDSIO.GetDDSFile(t);
                else
                {
                    byte[] px = DDSIO.GetPixels(t, 0);
                    if (px == null || px.Length < t.Width * t.Height * 4)
                        throw new SkyError(YTD_FAILED, "ytd_failed", t.Name + ": can't decode " + Fmt(t.Format) + " to PNG (use .dds)");
                    // The red/blue swap is done on a copy, so the buffer returned by GetPixels is
                    // not altered.
                    px = (byte[])px.Clone();
                    for (int i = 0; i + 3 < px.Length; i += 4) { byte tmp = px[i]; px[i] = px[i + 2]; px[i + 2] = tmp; }
                    bytes = Png(px, t.Width, t.Height);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(tg.path));
                string tpath = tg.path + ".tmp-" + Environment.ProcessId; // parallel runs, see above
                File.WriteAllBytes(tpath, bytes); File.Move(tpath, tg.path, true);
                files.Add(tg.path);
                Console.Out.WriteLine($"EXTRACT {t.Name} {t.Width}x{t.Height} {Fmt(t.Format)} {t.Levels} -> {tg.path}");
            }
            info["files"] = files;
            arr.Add(info);
            // Extraction covers progress 10 to 50. For example, texture 1 of 2 reports 10 + 40*1/2
            // = 30.
            Progress(10 + 40 * ++done / exts.Count, "extracted " + t.Name);
        }
        return arr;
    }

    // a non-RSC7 input is a hard failure up front instead of a half-built dictionary
    static YtdFile LoadYtdChecked(string p)
    {
        // The file must have at least 16 bytes and start with the RSC7 magic. Any load error is
        // reported as ytd_missing with the exception type only.
        byte[] b = File.ReadAllBytes(p);
        if (b.Length < 16 || BitConverter.ToUInt32(b, 0) != 0x37435352u)
            throw new SkyError(YTD_MISSING, "ytd_missing", Path.GetFileName(p) + " is not an RSC7 .ytd");
        try { return LoadYtd(b); }
        catch (Exception e) { throw new SkyError(YTD_MISSING, "ytd_missing", Path.GetFileName(p) + " could not be read as a texture dictionary: " + e.GetType().Name); }
    }

    // a DDS has to be usable as a game texture: non-zero size up to 4096, no volume/array, a sane mip
    // count, block formats in multiples of 4, and enough pixel data for its mip chain
    static void ValidateDds(Texture t, string file)
    {
        // Rules are checked in order, and the first one broken throws bad_dds naming the file.
        if (t.Width == 0 || t.Height == 0) throw new SkyError(BAD_DDS, "bad_dds", file + ": zero size");
        if (t.Width > 4096 || t.Height > 4096) throw new SkyError(BAD_DDS, "bad_dds", $"{file}: {t.Width}x{t.Height} is over 4096");
        if (t.Depth > 1) throw new SkyError(BAD_DDS, "bad_dds", file + ": volume/array textures are not supported");
        // The full mip chain length for the larger side. For example, 256x128 allows 1 + 8 = 9
        // levels, and 4096 allows 13.
        int maxMips = 1 + (int)Math.Floor(Math.Log2(Math.Max(t.Width, t.Height)));
        if (t.Levels < 1 || t.Levels > maxMips) throw new SkyError(BAD_DDS, "bad_dds", $"{file}: {t.Levels} mips for {t.Width}x{t.Height} (1..{maxMips})");
        var fmt = DDSIO.GetDXGIFormat(t.Format);
        // Block formats encode 4x4 pixel blocks, so the top level must have both sides divisible
        // by 4.
        if (DDSIO.DXTex.IsCompressed(fmt) && (t.Width % 4 != 0 || t.Height % 4 != 0))
            throw new SkyError(BAD_DDS, "bad_dds", $"{file}: block-compressed {Fmt(t.Format)} needs a size that is a multiple of 4 ({t.Width}x{t.Height})");
        long need = 0;
        int w = t.Width, h = t.Height, rowPitch = 0, slicePitch = 0;
        // Sums each level's slice pitch while halving both sides down to a minimum of 1. For
        // example, BC1 8x8 with 2 levels needs 32 + 8 = 40 bytes at 8 bytes per 4x4 block.
        for (int i = 0; i < t.Levels; i++)
        {
            DDSIO.DXTex.ComputePitch(fmt, w, h, out rowPitch, out slicePitch, 0);
            need += slicePitch;
            w = Math.Max(1, w / 2); h = Math.Max(1, h / 2);
        }
        // The requirement is capped at the stored length, so a DDS is never asked for more than
        // the trimmed payload keeps.
        need = Math.Min(need, StoredLen(t));
        if (t.Data.FullData.Length < need)
            throw new SkyError(BAD_DDS, "bad_dds", $"{file}: {t.Data.FullData.Length} data bytes, {need} needed for {t.Levels} mips of {Fmt(t.Format)} {t.Width}x{t.Height}");
    }

    // appends new textures and rebuilds the dictionary from the full list
    static void AppendTextures(YtdFile y, List<Texture> fresh)
    {
        // Without a texture dictionary there is nothing to append to, and the run fails with
        // ytd_failed.
        var dd = y.TextureDict;
        if (dd == null) throw new SkyError(YTD_FAILED, "ytd_failed", "skydome.ytd has no texture list");
        var tl = Tex(y);
        tl.AddRange(fresh);
        // The dictionary is rebuilt from the existing textures followed by the new ones.
        dd.BuildFromTextureList(tl);
    }

    // bytes the texture's pixel payload takes in the archive: Stride*Height for the top mip, a quarter of
    // the previous level for each next one, summed over all mips
    static long StoredLen(Texture t)
    {
        // For example, Stride 1024, Height 256 and 3 levels give 262144 + 65536 + 16384 = 344064
        // bytes. Integer division makes the size reach 0 for very small levels.
        long total = 0; long size = (long)t.Stride * t.Height;
        for (int i = 0; i < t.Levels; i++) { total += size; size /= 4; }
        return total;
    }

    // mips whose level is below 4x4
    static int SmallMips(Texture t)
    {
        // For example, 16x16 with 5 levels walks 16, 8, 4, 2, 1, so 2 levels are below 4x4.
        int n = 0, w = t.Width, h = t.Height;
        for (int i = 0; i < t.Levels; i++) { if (w < 4 || h < 4) n++; w = Math.Max(1, w / 2); h = Math.Max(1, h / 2); }
        return n;
    }

    // where two dictionaries differ. Textures are matched by Name, not by list position.
    // `replaced` = allowed pixel changes, by Name.
    // `added` = names that exist ONLY in the saved file because this run added them; for these the bytes
    // given have to come through untouched instead of "nothing changes".
    static List<string> Compare(YtdFile a, YtdFile b, Dictionary<string, byte[]> replaced, HashSet<string> added = null)
    {
        // Returns human-readable differences; an empty list means the files match. ToDictionary
        // throws when two textures share a name, case-insensitively, and Run then reports that as
        // a failure.
        var d = new List<string>();
        var A = Tex(a).ToDictionary(t => t.Name ?? "", StringComparer.OrdinalIgnoreCase);
        var B = Tex(b).ToDictionary(t => t.Name ?? "", StringComparer.OrdinalIgnoreCase);
        foreach (var n in A.Keys.Except(B.Keys, StringComparer.OrdinalIgnoreCase)) d.Add("missing texture " + n);
        foreach (var n in B.Keys.Except(A.Keys, StringComparer.OrdinalIgnoreCase))
        {
            byte[] wrote;
            // A texture only in the saved file is accepted only if this run added it and its bytes
            // were recorded; any other is an extra texture.
            if (added != null && added.Contains(n) && replaced != null && replaced.TryGetValue(n, out wrote))
            {
                // compare the stored part of the pixel data only
                byte[] got = B[n].Data?.FullData ?? new byte[0];
                // The comparison length is the shorter of the given bytes and what the saved
                // texture stores.
                int stored = (int)Math.Min(wrote.Length, StoredLen(B[n]));
                if (got.Length != stored || !got.AsSpan().SequenceEqual(wrote.AsSpan(0, stored)))
                    d.Add(n + ": added pixel data not as given");
            }
            else d.Add("extra texture " + n);
        }
        // Catches an added texture that did not survive the save.
        if (added != null) foreach (var n in added) if (!B.ContainsKey(n)) d.Add("added texture missing " + n);
        foreach (var (name, ta) in A)
        {
            if (!B.TryGetValue(name, out var tb)) continue;
            // Name hash and usage/flags are checked for every texture, replaced ones included, so
            // a replacement can change pixels but never identity.
            if (ta.NameHash != tb.NameHash) d.Add(name + ": name hash");
            if (ta.UsageData != tb.UsageData || ta.ExtraFlags != tb.ExtraFlags) d.Add(name + ": usage/flags");
            // For a replaced texture only its data is checked; size, format, mips and stride were
            // allowed to change.
            if (replaced != null && replaced.TryGetValue(name, out var was))
            {
                // compare the part the archive stores, not byte-for-byte (same rule as for added textures above)
                byte[] got = tb.Data?.FullData ?? new byte[0];
                int n = (int)Math.Min(was.Length, StoredLen(tb));
                if (got.Length != n || !got.AsSpan().SequenceEqual(was.AsSpan(0, n))) d.Add($"{name}: replaced pixel data not as given ({got.Length} vs {n} bytes)");
                continue;
            }
            // Textures not replaced must match in size, format, mips, stride and every data byte.
            if (ta.Width != tb.Width || ta.Height != tb.Height) d.Add($"{name}: size {ta.Width}x{ta.Height} vs {tb.Width}x{tb.Height}");
            if (ta.Format != tb.Format) d.Add($"{name}: format {Fmt(ta.Format)} vs {Fmt(tb.Format)}");
            if (ta.Levels != tb.Levels) d.Add($"{name}: mips {ta.Levels} vs {tb.Levels}");
            if (ta.Stride != tb.Stride) d.Add($"{name}: stride {ta.Stride} vs {tb.Stride}");
            if (!(ta.Data?.FullData ?? new byte[0]).AsSpan().SequenceEqual(tb.Data?.FullData ?? new byte[0])) d.Add(name + ": pixel data differs");
        }
        return d;
    }

    // minimal PNG encoder: 8-bit RGBA, zlib-compressed IDAT
    static byte[] Png(byte[] rgba, int w, int h)
    {
        var raw = new MemoryStream();
        // Each scanline starts with filter byte 0 (none), followed by w*4 RGBA bytes. rgba must
        // hold at least w*h*4 bytes.
        for (int row = 0; row < h; row++) { raw.WriteByte(0); raw.Write(rgba, row * w * 4, w * 4); }
        using var dz = new MemoryStream();
        // leaveOpen keeps dz usable after the zlib stream is disposed; disposing flushes the
        // compressed trailer into it.
        using (var z = new ZLibStream(dz, CompressionLevel.Fastest, true)) { raw.Position = 0; raw.CopyTo(z); }
        using var o = new MemoryStream();
        o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // IHDR holds width and height big-endian, bit depth 8 and colour type 6 (RGBA).
        // Compression, filter and interlace stay 0.
        var ih = new byte[13]; Be(w).CopyTo(ih, 0); Be(h).CopyTo(ih, 4); ih[8] = 8; ih[9] = 6;
        Chunk("IHDR", ih); Chunk("IDAT", dz.ToArray()); Chunk("IEND", new byte[0]);
        return o.ToArray();
        void Chunk(string t, byte[] d)
        {
            byte[] tb = Encoding.ASCII.GetBytes(t);
            // Each chunk is written as length, type, data, then a CRC computed over type and data
            // only.
            o.Write(Be(d.Length)); o.Write(tb); o.Write(d); o.Write(Be((int)Crc(tb.Concat(d).ToArray())));
        }
    }
    /// <summary>
    /// Big-endian encoding, as PNG requires; for example, 256 becomes 00 00 01 00.
    /// </summary>
    static byte[] Be(int v) => new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    static uint[] CrcT;
    static uint Crc(byte[] d)
    {
        // The standard CRC-32 table with the reflected polynomial, built on first use.
        if (CrcT == null) { CrcT = new uint[256]; for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; CrcT[n] = c; } }
        // Starts from all ones and inverts the result, giving the CRC-32 that PNG chunks carry.
        uint crc = 0xFFFFFFFFu; foreach (byte b in d) crc = CrcT[(crc ^ b) & 0xff] ^ (crc >> 8); return crc ^ 0xFFFFFFFFu;
    }

    // stock skydome texture names that --add refuses to overwrite
    static readonly HashSet<string> StockSheets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "starfield", "moon-new", "moon", "noise16_p", "dither", "baseperlinnoise3channel" };

}
