/*
 * Reports the outcome of an export run in two places: export-status.json in the output folder, and
 * a single RESULT line on standard output. Command-line helpers pick the export command, the
 * assets it wants and the folder. WriteStatus and WriteEffectsStatus read the previous status
 * file, replace only their own sections and write it back through AtomicWrite. Messages pass
 * through One so they cannot break the one-line RESULT format. Write failures only print a warning
 * to standard error.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web; using System.Text.Json; using System.Text.Json.Nodes;
// Status and result contract code (export-status.json, RESULT lines, atomic writes).
internal static class PreviewStatus {
    public const string EXPORTER_VERSION = "pedpreview-1.5";
    public const string EFFECTS_VERSION = "effects-1.1";
    // Strip line breaks before a status string lands in JSON/RESULT. Empty for null.
    static string One(string s) => (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
    public static bool IsExportCmd(string c) => c == "export-ped" || c == "export-pistol" || c == "export-shooter" || c == "export-preview";
    public static bool IsScanCmd(string c) => c == "scan-clips" || c == "scan-aim";
    /// <summary>
    /// Accepts both "--out value" and "--out=value" and returns the first match in argument order,
    /// so [export-ped, --out, C:\p] gives C:\p. A name that is the last argument falls through to
    /// the = form and is otherwise skipped. Returns null when absent.
    /// </summary>
    public static string Opt(string[] a, string name) { for (int i = 0; i < a.Length; i++) { if (a[i] == name && i + 1 < a.Length) return a[i + 1]; if (a[i].StartsWith(name + "=")) return a[i].Substring(name.Length + 1); } return null; }
    public static string PreviewDir(string[] a) {
        var o = Opt(a, "--out"); if (!string.IsNullOrWhiteSpace(o)) return Path.GetFullPath(o.Trim().Trim('"'));
        // Without --out, status goes to KILLFX_TEMPLATE_ROOT\preview; with neither, nothing is written.
        var root = Environment.GetEnvironmentVariable("KILLFX_TEMPLATE_ROOT"); if (!string.IsNullOrWhiteSpace(root)) return Path.Combine(Path.GetFullPath(root.Trim().Trim('"')), "preview");
        return null;
    }
    /// <summary>
    /// A null asset entry keeps that asset's previous entry, or gets a not-run placeholder when
    /// there is none; a null cacheKey likewise keeps the old key. An unreadable previous file, or
    /// one that is not an object, counts as absent.
    /// </summary>
    public static void WriteStatus(string dir, string cacheKey, JsonObject ped, JsonObject pistol, JsonObject shooter = null) {
        if (dir == null) { Console.Error.WriteLine("yptool: warning: no --out folder; export-status.json not written"); return; }
        try {
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "export-status.json");
            JsonObject prev = null;
            try { if (File.Exists(path)) prev = JsonNode.Parse(File.ReadAllText(path)) as JsonObject; } catch { }
            var o = new JsonObject();
            o["version"] = 1;
            o["cacheKey"] = cacheKey ?? (string)prev?["cacheKey"];
            // Only the asset re-exported gets a fresh entry; the others keep theirs. effects (below) is likewise preserved.
            o["ped"] = ped ?? prev?["ped"]?.DeepClone() ?? Entry(false, "ped_export_failed", "not run yet");
            o["pistol"] = pistol ?? prev?["pistol"]?.DeepClone() ?? Entry(false, "pistol_export_failed", "not run yet");
            o["shooter"] = shooter ?? prev?["shooter"]?.DeepClone() ?? Entry(false, "shooter_export_failed", "not run yet");
            // The effects section is carried over as it was, and is null when none existed,
            // because only WriteEffectsStatus replaces it.
            o["effects"] = prev?["effects"]?.DeepClone();
            o["finishedAt"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
            o["engine"] = EngineVersion();
            AtomicWrite(path, System.Text.Encoding.UTF8.GetBytes(o.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })));
        } catch (Exception e) { Console.Error.WriteLine("yptool: warning: could not write export-status.json: " + One(e.Message)); }
    }
    public static JsonObject Entry(bool ok, string code, string msg) => new JsonObject { ["ok"] = ok, ["code"] = code, ["message"] = One(msg) };
    public static void WriteCwFail(string[] a, string msg) => WriteStatus(PreviewDir(a), null, Entry(false, "ped_codewalker_needed", msg), Entry(false, "pistol_codewalker_needed", msg), Entry(false, "shooter_codewalker_needed", msg));
    /// <summary>
    /// Writes a temp file named with the process id, then moves it over the target. Readers see
    /// either the old file or the complete new one, and two processes never share a temp file.
    /// </summary>
    public static void AtomicWrite(string path, byte[] data) {
        var tmp = path + ".tmp-" + Environment.ProcessId;
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, path, true);
    }
    /// <summary>
    /// Prints one line such as RESULT rc=0 ped={...} pistol=- shooter=-, where - marks an asset
    /// with no entry. Errors while writing to standard output are swallowed.
    /// </summary>
    public static void Result(int rc, JsonObject ped, JsonObject pistol, JsonObject shooter) {
        string F(JsonObject e) => e?.ToJsonString(Compact) ?? "-";
        try {
            Console.Out.WriteLine($"RESULT rc={rc} ped={F(ped)} pistol={F(pistol)} shooter={F(shooter)}");
            Console.Out.Flush();
        } catch { }
    }
    /// <summary>
    /// Two or more failed assets map to EXIT_BOTH_FAILED; a single failure maps to that asset's own
    /// exit code.
    /// </summary>
    public static int FailRc(bool ped, bool pistol, bool shooter) { int n = (ped ? 1 : 0) + (pistol ? 1 : 0) + (shooter ? 1 : 0); return n >= 2 ? PedExport.EXIT_BOTH_FAILED : (ped ? PedExport.EXIT_PED_FAILED : (pistol ? PedExport.EXIT_PISTOL_FAILED : PedExport.EXIT_SHOOTER_FAILED)); }
    public static string Cmd(string[] a) => a.FirstOrDefault(IsExportCmd);
    /// <summary>
    /// export-preview wants every asset; any other command wants only the asset it names, so
    /// export-pistol wants pistol.
    /// </summary>
    public static bool Wants(string cmd, string asset) => cmd == "export-preview" || cmd == "export-" + asset;
    public static string FirstAsset(string[] a) { var c = Cmd(a); return c == null || Wants(c, "ped") ? "ped" : (Wants(c, "pistol") ? "pistol" : "shooter"); }
    /// <summary>
    /// Prints nothing when no export command is present. Otherwise each wanted asset gets a failure
    /// entry with code asset plus suffix, and the others print as -.
    /// </summary>
    public static void FailResult(string[] a, int rc, string suffix, string msg) {
        var cmd = Cmd(a); if (cmd == null) return;
        JsonObject E(string asset) => Wants(cmd, asset) ? Entry(false, asset + suffix, msg) : null;
        Result(rc, E("ped"), E("pistol"), E("shooter"));
    }
    // ================= effects module: NEVER mixed into ped/pistol status =========================
    public static bool IsEffectsCmd(string c) => c == "export-effects";
    /// <summary>
    /// Unlike PreviewDir there is no environment fallback, so without --out the effects status is
    /// silently not written.
    /// </summary>
    public static string EffectsOut(string[] a) { var o = Opt(a, "--out"); return string.IsNullOrWhiteSpace(o) ? null : Path.GetFullPath(o.Trim().Trim('"')); }
    // Only the "effects" section is replaced: ped/pistol/shooter keep whatever was there.
    public static void WriteEffectsStatus(string dir, string key, JsonObject eff) {
        if (string.IsNullOrWhiteSpace(dir)) return;
        try {
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "export-status.json");
            JsonObject prev = null;
            try { if (File.Exists(path)) prev = JsonNode.Parse(File.ReadAllText(path)) as JsonObject; } catch { }
            if (prev == null) prev = new JsonObject { ["version"] = 1 };
            // From here on the caller's object carries these fields, so the RESULT line that
            // EffectsFail prints includes them too.
            eff["cacheKey"] = key; eff["finishedAt"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
            eff["engine"] = EFFECTS_VERSION + "+yptool-" + typeof(PreviewStatus).Assembly.GetName().Version;
            prev["effects"] = eff;
            AtomicWrite(path, System.Text.Encoding.UTF8.GetBytes(prev.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })));
        } catch (Exception e) { Console.Error.WriteLine("yptool: warning: could not write export-status.json: " + One(e.Message)); }
    }
    public static void EffectsResult(int rc, JsonObject e) {
        try { Console.Out.WriteLine("RESULT rc=" + rc + " effects=" + (e?.ToJsonString(Compact) ?? "-")); Console.Out.Flush(); } catch { } }
    public static void EffectsFail(string[] a, int rc, string code, string msg) {
        var e = Entry(false, code, msg); WriteEffectsStatus(EffectsOut(a), null, e); EffectsResult(rc, e);
    }
    public static string EngineVersion() => EXPORTER_VERSION + "+yptool-" + typeof(PreviewStatus).Assembly.GetName().Version;
    static readonly JsonSerializerOptions Compact = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
