/*
 * Turns a mod pack's particle rules and an optional bloodfx.dat into seven pretty-printed JSON
 * files. It skips the work when a cache key over the inputs matches the last successful run. Run
 * checks the options, builds that key and reuses the previous effects status when every output
 * file still exists and --force is absent. Otherwise it extracts the .ypt, renders it to XML
 * through YptXml and converts the three rule dictionaries with Conv and Val, and BloodFx builds
 * the preview, decal, evolution and calibration data from them. Decal ids are collected once
 * without the install, and a second Decals call merges the install lookup made for those ids.
 */
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using CodeWalker.GameFiles;

/// <summary>
/// export-effects: the pack's particle rules (from YptXml) and the bloodfx.dat rows they play with, as JSON
/// files for the preview page. Status goes only to the "effects" entry of export-status.json.
/// </summary>
internal static class EffectsExport
{
    /// <summary>
    /// Run returns these and Fail reports them: 0 on success, 2 when a required option is missing,
    /// 34 when the pack has no .ypt or key loading fails.
    /// </summary>
    public const int EXIT_OK = 0, EXIT_USAGE = 2, EXIT_FAILED = 34;
    /// <summary>
    /// The names are paired by index with the outputs array in Run, and all of them must exist
    /// before a cached result is accepted, so a new output needs an entry at the same position in
    /// both places.
    /// </summary>
    static readonly string[] Files = { "effects.json", "emitters.json", "particles.json", "preview.json", "decals.json", "evolutions.json", "calibration.json" };
    /// <summary>
    /// Indented output, and the relaxed encoder leaves non-ASCII and HTML-sensitive characters
    /// unescaped in the written files.
    /// </summary>
    static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void LoadKeys(string gta) => YptTool.Keys(gta, false);

    /// <summary>
    /// Writes the error to stderr and to the effects status, then returns rc so callers can write
    /// return Fail(...).
    /// </summary>
    static int Fail(string[] a, int rc, string msg)
    {
        Console.Error.WriteLine("yptool: error: effects_export_failed: " + msg);
        PreviewStatus.EffectsFail(a, rc, "effects_export_failed", msg);
        return rc;
    }

    /// <summary>
    /// Blank options count as absent (null). Otherwise spaces and surrounding quotes are stripped
    /// and the path is made absolute, so ` "mod.rpf" ` resolves against the current directory.
    /// </summary>
    static string FullOpt(string[] a, string name) { var o = PreviewStatus.Opt(a, name); return string.IsNullOrWhiteSpace(o) ? null : Path.GetFullPath(o.Trim().Trim('"')); }
    /// <summary>
    /// Lower-case hex SHA-256, 64 characters long.
    /// </summary>
    static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    /// <summary>CLI entry: export-effects --pack &lt;mod.rpf&gt; --out &lt;dir&gt; [--dat &lt;bloodfx.dat&gt;] [--gta-dir &lt;GTA V&gt;] [--force].</summary>
    public static int Run(string[] a)
    {
        string outDir = PreviewStatus.EffectsOut(a);
        if (outDir == null) return Fail(a, EXIT_USAGE, "--out <folder> is required");
        string pack = FullOpt(a, "--pack");
        if (pack == null) return Fail(a, EXIT_USAGE, "--pack <mod.rpf> is required");
        // Without --dat, the bloodfx.dat next to the pack is used when there is one.
        string datPath = FullOpt(a, "--dat") ?? Path.Combine(Path.GetDirectoryName(pack)!, "bloodfx.dat");
        // Optional: without it there is no key loading and no install decal lookup, and the
        // summary omits the install count.
        string gta = FullOpt(a, "--gta-dir");

        // Key over the inputs' bytes, the install path (not its contents) and the effects version.
        bool hasDat = File.Exists(datPath);
        // Each file's SHA-256 goes into a labelled string, whose own SHA-256 is cut to its first
        // 16 hex characters. A missing dat contributes "-", so adding a bloodfx.dat later changes
        // the key.
        string key = Sha(Encoding.UTF8.GetBytes("pack=" + Sha(File.ReadAllBytes(pack)) + ";dat=" + (hasDat ? Sha(File.ReadAllBytes(datPath)) : "-")
            + ";gta=" + (gta ?? "-") + ";engine=" + PreviewStatus.EFFECTS_VERSION))[..16];
        Directory.CreateDirectory(outDir);
        Console.WriteLine($"EFFECTS pack={pack} dat={(hasDat ? datPath : "-")} gta={gta ?? "-"} out={outDir} cacheKey={key}");

        if (!a.Contains("--force"))
        {
            JsonObject prev = null;
            // Any failure to read or parse the status, including a missing file, leaves prev null
            // and forces a fresh export.
            try { prev = JsonNode.Parse(File.ReadAllText(Path.Combine(outDir, "export-status.json")))?["effects"] as JsonObject; } catch { }
            if (prev != null && (bool?)prev["ok"] == true && (string)prev["cacheKey"] == key && Files.All(f => File.Exists(Path.Combine(outDir, f))))
            {
                Console.WriteLine("CACHED effects (cache key unchanged; --force to re-export)");
                // The copy is needed because prev still belongs to the parsed document, and
                // System.Text.Json does not attach a node that already has a parent.
                var e = (JsonObject)prev.DeepClone();
                PreviewStatus.WriteEffectsStatus(outDir, key, e);
                PreviewStatus.EffectsResult(EXIT_OK, e);
                return EXIT_OK;
            }
        }

        var (_, inner, ent) = YptTool.Open(pack);
        // Only the inner archive and the .ypt entry are used, and either one being null means the
        // pack holds no particle file.
        if (inner == null || ent == null) return Fail(a, EXIT_FAILED, "no .ypt in pack: " + pack);
        var yf = new YptFile();
        yf.Load(inner.ExtractFile(ent), ent);
        var root = XDocument.Parse(YptXml.GetXml(yf, "")).Root!;
        // Maps each Item of a dictionary by its Name text to the Conv form of the whole item.
        // Items without a Name are dropped, a repeated name keeps the last item, and a missing
        // dictionary gives an empty object.
        JsonObject Rules(string dict)
        {
            var o = new JsonObject();
            foreach (var it in root.Element(dict)?.Elements("Item") ?? Enumerable.Empty<XElement>())
                if ((string)it.Element("Name") is string n) o[n] = Conv(it);
            return o;
        }
        JsonObject jEff = Rules("EffectRuleDictionary"), jEm = Rules("EmitterRuleDictionary"), jPa = Rules("ParticleRuleDictionary");

        var dat = BloodFx.Parse(datPath);
        // A null dat is carried all the way through: datName becomes null, datVersion is written
        // as null and the preview status becomes datWarning.
        string datName = dat != null ? datPath : null;
        var preview = BloodFx.Preview(dat, jEff.ContainsKey, jEff);
        // A first pass without the install gives the decal ids exactly as Decals collects them.
        var ids = BloodFx.Decals(dat, preview, null, null, datName)["decalIds"]!.AsArray().Select(x => (string)x).ToList();
        JsonObject game = null; string warn = null;
        if (gta != null)
        {
            // Only failures wrapped in TargetInvocationException with an inner exception become a
            // failed status; any other exception leaves Run uncaught.
            try { LoadKeys(gta); }
            catch (TargetInvocationException e) when (e.InnerException != null) { return Fail(a, EXIT_FAILED, "keys: " + e.InnerException.Message); }
            game = BloodFx.DecalsFromGtaMem(gta, outDir, ids, out warn, true);
        }
        // This second pass, fed with the install result and its warning, is what decals.json
        // holds.
        var decals = BloodFx.Decals(dat, preview, game, warn, datName);

        // The order follows Files: effects, emitters, particles, preview, decals, evolutions,
        // calibration.
        var outputs = new JsonNode[] { jEff, jEm, jPa, preview, decals, BloodFx.Evolutions(jEff, jEm, jPa), BloodFx.CalibrationRaw(jEff, jEm, jPa) };
        for (int i = 0; i < Files.Length; i++)
            PreviewStatus.AtomicWrite(Path.Combine(outDir, Files[i]), Encoding.UTF8.GetBytes(outputs[i].ToJsonString(Pretty)));

        // A preview without a play array counts as 0 rows.
        int play = (preview["play"] as JsonArray)?.Count ?? 0;
        // For example "3 effects, 5 emitters, 8 particles, 2 play rows, decal ids a,b". The
        // install count is appended only when --gta-dir was given, and a null game result counts
        // as 0.
        string summary = $"{jEff.Count} effects, {jEm.Count} emitters, {jPa.Count} particles, {play} play rows, decal ids {(ids.Count > 0 ? string.Join(",", ids) : "none")}"
            + (gta != null ? $", {game?.Count ?? 0} install decal files" : "");
        var entry = PreviewStatus.Entry(true, null, summary);
        entry["files"] = new JsonArray(Files.Select(f => (JsonNode)f).ToArray());
        entry["play"] = play;
        entry["decalIds"] = new JsonArray(ids.Select(s => (JsonNode)s).ToArray());
        entry["datVersion"] = dat?.Version;
        if (dat == null) entry["datWarning"] = (string)preview["status"];
        if (warn != null) entry["decalWarning"] = warn;
        PreviewStatus.WriteEffectsStatus(outDir, key, entry);
        Console.WriteLine("EFFECTS-OK " + summary);
        PreviewStatus.EffectsResult(EXIT_OK, entry);
        return EXIT_OK;
    }

    /// <summary>
    /// YptXml element -> JSON: value attribute -> number/bool/string; attributes only -> object of them; text -> string;
    /// empty -> null; all-Item children -> array; other children -> object (attributes included).
    /// </summary>
    static JsonNode Conv(XElement x)
    {
        // A value attribute takes precedence over everything else, so <Scale value="0.5"/> becomes
        // 0.5 even when other attributes or children are present.
        if (x.Attribute("value") is XAttribute v) return Val(v.Value);
        // In a leaf, attributes become an object of converted values, so <Col r="1" g="0"/> gives
        // {"r":1,"g":0}. Plain text stays a raw string that Val does not parse, and blank text
        // gives null.
        if (!x.HasElements)
            return x.HasAttributes ? new JsonObject(x.Attributes().Select(t => KeyValuePair.Create(t.Name.LocalName, Val(t.Value))))
                : string.IsNullOrWhiteSpace(x.Value) ? null : x.Value;
        // Only elements whose children are all named Item become arrays; elements without children
        // were handled above.
        if (x.Elements().All(c => c.Name.LocalName == "Item")) return new JsonArray(x.Elements().Select(Conv).ToArray());
        var o = new JsonObject();
        foreach (var t in x.Attributes()) o[t.Name.LocalName] = Val(t.Value);
        // A repeated child name in an object keeps only the last child.
        foreach (var c in x.Elements()) o[c.Name.LocalName] = Conv(c);
        return o;
    }
    // NaN/Infinity stay strings: JSON cannot hold them.
    static JsonNode Val(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d
        : bool.TryParse(s, out var b) ? b : (JsonNode)s;
}
