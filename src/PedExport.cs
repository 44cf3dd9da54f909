/*
 * Exports preview GLB files for a ped, a weapon and a shooter scene from a GTA V folder, and
 * records a status entry and a cache entry for each asset. Run checks the arguments and the game
 * folder, then builds a cache key from the game executable's file version and byte size plus the
 * exporter version. Any asset whose cached GLB still matches that key and its recorded byte length
 * is skipped; the others are exported through one archive index. It then writes the status file
 * and returns an exit code that combines the failures. The helpers below turn CodeWalker geometry
 * into Y-up primitives with normalised skin weights, correct triangle winding once per model, and
 * decode textures into downsampled PNG bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CodeWalker.GameFiles;
using CodeWalker.Utils;
using SharpDX;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using Vector2 = System.Numerics.Vector2;

/// <summary>
/// Exports a ped model, a weapon model and a shooter scene as GLB files for the preview page, reading the GTA V
/// archives read-only through CodeWalker.Core.
/// </summary>
internal static partial class PedExport
{
    public const string EXPORTER_VERSION = "pedpreview-1.5";
    /// <summary>
    /// Exit codes returned by Run; when one or more assets fail, FailRc picks the code from the set
    /// of failed assets.
    /// </summary>
    public const int EXIT_OK = 0, EXIT_USAGE = 2, EXIT_PED_FAILED = 30, EXIT_PISTOL_FAILED = 31, EXIT_BOTH_FAILED = 32, EXIT_SHOOTER_FAILED = 33;
    /// <summary>Primary ped model and its fallback.</summary>
    public const string PED_PRIMARY = "a_m_y_business_01", PED_FALLBACK = "a_m_y_genstreet_01";

    /// <summary>Shooter distance (metres).</summary>
    const float SHOOTER_DIST_M = 4.5f;
    /// <summary>Bone tag of PH_R_HAND.</summary>
    const ushort PH_R_HAND_TAG = 28422;
    /// <summary>Bone tag of SKEL_R_Hand.</summary>
    const ushort SKEL_R_HAND_TAG = 57005;

    /// <summary>Default preview weapon model.</summary>
    public const string PISTOL = "w_pi_pistol";

    /// <summary>Asset key and GLB name for the chosen weapon: w_pi_pistol keeps the pistol key.</summary>
    private static string GunAsset => Weapon == PISTOL ? "pistol" : Weapon;
    /// <summary>
    /// File name used both in the preview folder and as the cache entry's file: the default pistol
    /// gives pistol.glb, and any other weapon name gives that name plus .glb.
    /// </summary>
    private static string GunGlb => GunAsset + ".glb";

    /// <summary>Head skeleton bone and its bone tag.</summary>
    public const string HEAD_BONE = "SKEL_Head";
    public const ushort HEAD_TAG = 31086;

    /// <summary>Clip sample rate.</summary>
    const int FPS = 30;
    /// <summary>Source textures are downsampled to at most this size.</summary>
    const int TEX_CAP = 512;
    const float LOOP_PERIOD_S = 2.0f;

    static void Log(string s) => Console.WriteLine(s);

    /// <summary>
    /// Flattens a message onto one line so it fits a single status entry or stderr line; null
    /// becomes an empty string.
    /// </summary>
    static string One(string s) => (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();

    /// <summary>
    /// These wrappers forward to PreviewStatus so the export code below can call them without
    /// qualification.
    /// </summary>
    public static bool IsExportCmd(string c) => PreviewStatus.IsExportCmd(c);
    static string Opt(string[] a, string n) => PreviewStatus.Opt(a, n);
    public static string PreviewDir(string[] a) => PreviewStatus.PreviewDir(a);
    /// <summary>Writes the export status.</summary>
    public static void WriteStatus(string dir, string cacheKey, JsonObject ped, JsonObject pistol, JsonObject shooter = null)
        => PreviewStatus.WriteStatus(dir, cacheKey, ped, pistol, shooter);
    static JsonObject Entry(bool ok, string code, string msg) => PreviewStatus.Entry(ok, code, msg);
    static void AtomicWrite(string path, byte[] data) => PreviewStatus.AtomicWrite(path, data);
    /// <summary>Exporter version, part of the cache key, so a change invalidates every cached GLB even when GTA V itself is unchanged.</summary>
    static string EngineVersion() => PreviewStatus.EngineVersion();

    /// <summary>CLI entry for the export and scan commands.</summary>
    public static int Run(string[] a)
    {
        // Requires at least one argument; the first one is the command name.
        string c = a[0];
        // --force may appear anywhere in the arguments and turns off every cache hit in Cached.
        bool force = a.Contains("--force");
        // export-preview turns on all three assets, each export-* command turns on one, and the
        // scan commands turn on none.
        bool wantPed = c == "export-ped" || c == "export-preview";
        bool wantPistol = c == "export-pistol" || c == "export-preview";
        bool wantShooter = c == "export-shooter" || c == "export-preview";
        // Used only to label early failures on stderr; with several assets wanted, ped wins, then
        // pistol.
        string asset = wantPed ? "ped" : (wantPistol ? "pistol" : "shooter");
        // No default folder: the caller passes it.
        string dir = PreviewDir(a);
        string gta = Opt(a, "--gta-dir");

        string wpn = Opt(a, "--weapon");
        // --weapon is honoured only by export-pistol, and is trimmed and lower-cased so file names
        // and cache keys stay stable. Every other command resets the shared Weapon to PISTOL, so a
        // weapon choice never carries over.
        Weapon = c == "export-pistol" && !string.IsNullOrWhiteSpace(wpn) ? wpn.Trim().ToLowerInvariant() : PISTOL;

        // Run below normal priority unless already idle.
        try { var me = Process.GetCurrentProcess(); if (me.PriorityClass != ProcessPriorityClass.Idle) me.PriorityClass = ProcessPriorityClass.BelowNormal; } catch {}

        // Without an output folder no status file can be written, so only the error and the fail
        // result are reported; scan commands skip the fail result.
        if (dir == null)
        {
            string m = "--out <preview folder> is required (no default folder)"; Console.Error.WriteLine("yptool: error: " + m);
            if (!c.StartsWith("scan-")) PreviewStatus.FailResult(a, EXIT_USAGE, "_export_failed", m);
            return EXIT_USAGE;
        }
        if (string.IsNullOrWhiteSpace(gta))
        {
            // Scan commands just print the error; export commands also write a failure entry for
            // each wanted asset.
            string m = "--gta-dir <GTA V folder> is required"; if (c.StartsWith("scan-")) { Console.Error.WriteLine("yptool: error: " + m); return EXIT_USAGE; }
            WriteStatus(dir, null, wantPed ? Entry(false, "ped_export_failed", m) : null, wantPistol ? Entry(false, "pistol_export_failed", m) : null, wantShooter ? Entry(false, "shooter_export_failed", m) : null);
            Console.Error.WriteLine("yptool: error: " + asset + "_export_failed: " + m);
            PreviewStatus.FailResult(a, EXIT_USAGE, "_export_failed", m); return EXIT_USAGE;
        }
        // Surrounding quotes are stripped and the path made absolute, so the GTA5.exe check and
        // the log use the same form.
        gta = Path.GetFullPath(gta.Trim().Trim('"'));
        string exe = Path.Combine(gta, "GTA5.exe");
        if (!File.Exists(exe))
        {
            // Tells the Enhanced edition apart from a folder that is not a GTA V install at all,
            // so the user gets a more specific message.
            string m = File.Exists(Path.Combine(gta, "gta5_enhanced.exe"))
                ? "GTA V Enhanced is not supported yet (needs GTA V Legacy, GTA5.exe)"
                : "not a GTA V folder (no GTA5.exe): " + gta;
            if (c.StartsWith("scan-")) { Console.Error.WriteLine("yptool: error: " + m); return EXIT_USAGE; }
            WriteStatus(dir, null, wantPed ? Entry(false, "ped_export_failed", m) : null, wantPistol ? Entry(false, "pistol_export_failed", m) : null, wantShooter ? Entry(false, "shooter_export_failed", m) : null);
            Console.Error.WriteLine("yptool: error: " + asset + "_export_failed: " + m);
            int bc = FailRc(wantPed, wantPistol, wantShooter);
            PreviewStatus.FailResult(a, bc, "_export_failed", m); return bc;
        }

        // Fingerprint of the game build: the file version, or "?" if there is none, joined to the
        // executable's byte length. An update that changes either one changes the cache key.
        string gtaExe = (FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "?") + "/" + new FileInfo(exe).Length;
        // The cache key is the first 16 hex digits (64 bits) of SHA-256 over
        // "gta=<fingerprint>;engine=<exporter version>".
        string cacheKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("gta=" + gtaExe + ";engine=" + EngineVersion())))
            .ToLowerInvariant()[..16];
        Directory.CreateDirectory(dir);
        Log($"PREVIEW dir={dir} gta={gta} gtaExe={gtaExe} engine={EngineVersion()} cacheKey={cacheKey}");

        // Per-asset cache: an unchanged asset is not re-extracted, and ped/pistol/shooter are independent successes.
        string cachePath = Path.Combine(dir, "preview-cache.json");
        JsonObject cache = null;
        // Reads the captured cache variable when called, so the file must be loaded before the
        // checks below. It is a hit only when the entry's cacheKey matches and the file exists
        // with the recorded byte length; the stored sha256 is not compared here.
        bool Cached(string k, string file)
        {
            if (force || cache == null) return false;
            var e = cache["assets"]?[k];
            if (e == null || (string)e["cacheKey"] != cacheKey) return false;
            string fp = Path.Combine(dir, file);
            return File.Exists(fp) && new FileInfo(fp).Length == (long)e["bytes"];
        }
        // An unreadable file, or JSON that is not an object, counts as no cache, so everything is
        // exported again.
        try { if (File.Exists(cachePath)) cache = JsonNode.Parse(File.ReadAllText(cachePath)) as JsonObject; } catch { cache = null; }

        bool cachedPed = wantPed && Cached("ped", "ped.glb");
        // Weapons are cached under GunAsset, so each weapon has its own entry and file.
        bool cachedPistol = wantPistol && Cached(GunAsset, GunGlb);
        bool cachedShooter = wantShooter && Cached("shooter", "shooter.glb");
        JsonObject pedStatus = null, pistolStatus = null, shooterStatus = null;
        if (cachedPed)
        {
            Log("CACHED ped.glb (cache key unchanged; --force to re-export)");
            // Reuses the last successful status entry so its message carries over; if there is
            // none, a plain "cached" entry is used.
            pedStatus = PrevStatus(dir, "ped") ?? Entry(true, null, "cached");
        }
        if (cachedPistol)
        {
            Log("CACHED " + GunGlb + " (cache key unchanged; --force to re-export)");
            pistolStatus = PrevStatus(dir, "pistol") ?? Entry(true, null, "cached");
        }
        if (cachedShooter)
        {
            Log("CACHED shooter.glb (cache key unchanged; --force to re-export)");
            shooterStatus = PrevStatus(dir, "shooter") ?? Entry(true, null, "cached");
        }
        // Scan modes: read-only clip probe.
        if (c == "scan-clips" || c == "scan-aim") { YptTool.Keys(gta, false); ExportPed(new Index(gta), dir, cacheKey, c == "scan-clips" ? "scan" : "scan-aim"); return EXIT_OK; }

        // The archive index is built only when at least one wanted asset missed the cache.
        if ((wantPed && !cachedPed) || (wantPistol && !cachedPistol) || (wantShooter && !cachedShooter))
        {
            Index ix = null;
            // Keys are loaded before Index scans the archives; the scan time is logged.
            try { var sw = Stopwatch.StartNew(); YptTool.Keys(gta, false); ix = new Index(gta); Log($"SCAN {ix.Rpfs} archives, {sw.ElapsedMilliseconds} ms"); }
            catch (Exception e)
            {
                // One message is shared by every asset that still needed exporting; cached assets
                // keep their status.
                var m = "could not read the GTA V archives: " + One(e.Message);
                if (wantPed && !cachedPed) pedStatus = Entry(false, "ped_export_failed", m);
                if (wantPistol && !cachedPistol) pistolStatus = Entry(false, "pistol_export_failed", m);
                if (wantShooter && !cachedShooter) shooterStatus = Entry(false, "shooter_export_failed", m);
                // A null index skips all three export blocks below.
                ix = null;
            }

            if (ix != null && wantPed && !cachedPed)
            {
                try
                {
                    // The second tuple item reports whether the clip worked. When it is false the
                    // model was still written, so the entry stays ok with the code
                    // ped_clip_failed, which Run reports as a warning.
                    var r = ExportPed(ix, dir, cacheKey, "victim");
                    pedStatus = r.Item2 ? Entry(true, null, r.Item3) : Entry(true, "ped_clip_failed", r.Item3);
                    // The cache object is created on first success. SetCache runs only after the
                    // export returned, and it reads the file that was just written.
                    cache ??= new JsonObject();
                    SetCache(cache, "ped", "ped.glb", dir, cacheKey);
                }
                catch (Fail f) { pedStatus = Entry(false, f.Code, f.Message); }
                catch (Exception e) { pedStatus = Entry(false, "ped_export_failed", e.GetType().Name + ": " + One(e.Message)); }
            }
            if (ix != null && wantPistol && !cachedPistol)
            {
                try
                {
                    // ExportPistol returns the message shown in the status entry.
                    string r = ExportPistol(ix, dir, cacheKey);
                    pistolStatus = Entry(true, null, r);
                    cache ??= new JsonObject();
                    SetCache(cache, GunAsset, GunGlb, dir, cacheKey);
                }
                catch (Fail f) { pistolStatus = Entry(false, f.Code, f.Message); }
                catch (Exception e) { pistolStatus = Entry(false, "pistol_export_failed", e.GetType().Name + ": " + One(e.Message)); }
            }
            if (ix != null && wantShooter && !cachedShooter)
            {
                try
                {
                    // For the shooter only the message is kept; the clip flag in the tuple is not
                    // checked.
                    var r = ExportPed(ix, dir, cacheKey, "shooter");
                    shooterStatus = Entry(true, null, r.Item3);
                    cache ??= new JsonObject();
                    SetCache(cache, "shooter", "shooter.glb", dir, cacheKey);
                }
                catch (Fail f) { shooterStatus = Entry(false, f.Code.StartsWith("shooter_") ? f.Code : "shooter_export_failed", f.Message); }
                catch (Exception e) { shooterStatus = Entry(false, "shooter_export_failed", e.GetType().Name + ": " + One(e.Message)); }
            }

            // The cache is written when it was loaded or created this run. The top-level fields
            // are refreshed, and entries under older keys stay but no longer match in Cached.
            if (cache != null)
            {
                cache["version"] = 1; cache["gtaExe"] = gtaExe; cache["engine"] = EngineVersion(); cache["cacheKey"] = cacheKey;
                // Atomic write with relaxed escaping, so the JSON stays readable, non-ASCII text
                // included.
                AtomicWrite(cachePath, Encoding.UTF8.GetBytes(cache.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })));
            }
        }
        // Reached on every export path, including a run served fully from cache, so the status
        // file always reflects this run.
        WriteStatus(dir, cacheKey, pedStatus, pistolStatus, shooterStatus);

        // A null status means the asset was not requested and never counts as a failure.
        bool pedFail = pedStatus != null && !(bool)pedStatus["ok"];
        bool pistolFail = pistolStatus != null && !(bool)pistolStatus["ok"];
        bool shooterFail = shooterStatus != null && !(bool)shooterStatus["ok"];
        if (pedFail) Console.Error.WriteLine($"yptool: error: {pedStatus["code"]}: {pedStatus["message"]}");
        else if (pedStatus != null && (string)pedStatus["code"] == "ped_clip_failed")
            Console.Error.WriteLine($"yptool: warning: ped_clip_failed: {pedStatus["message"]}"); // model shipped without animation
        if (pistolFail) Console.Error.WriteLine($"yptool: error: {pistolStatus["code"]}: {pistolStatus["message"]}");
        if (shooterFail) Console.Error.WriteLine($"yptool: error: {shooterStatus["code"]}: {shooterStatus["message"]}");
        int rc = pedFail || pistolFail || shooterFail ? FailRc(pedFail, pistolFail, shooterFail) : EXIT_OK;
        PreviewStatus.Result(rc, pedStatus, pistolStatus, shooterStatus);
        return rc;
    }
    static int FailRc(bool ped, bool pistol, bool shooter) => PreviewStatus.FailRc(ped, pistol, shooter);
    /// <summary>Previous outcome of one asset from the prior export-status.json, used when that asset is served from cache.</summary>
    static JsonObject PrevStatus(string dir, string k)
    {
        // Returns a copy only when the earlier entry was ok. A JsonNode can belong to just one
        // parent, so the copy lets the entry go into a new status object.
        try { var j = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "export-status.json"))) as JsonObject; var n = j?[k] as JsonObject; return n != null && (bool)n["ok"] ? (JsonObject)n.DeepClone() : null; }
        catch { return null; }
    }
    static void SetCache(JsonObject c, string asset, string file, string dir, string key)
    {
        // Reads the written GLB back to record its byte length, which Cached compares, and its
        // SHA-256.
        var bytes = File.ReadAllBytes(Path.Combine(dir, file));
        // Creates the "assets" object the first time an entry is stored.
        var assets = c["assets"] as JsonObject ?? (JsonObject)(c["assets"] = new JsonObject());
        assets[asset] = new JsonObject { ["file"] = file, ["cacheKey"] = key, ["bytes"] = (long)bytes.Length, ["sha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() };
    }

    /// <summary>Load the GTA V keys through whichever LoadFromPath overload CodeWalker.Core provides.</summary>
    static void Keys(string root)
    {
        // Looks for the (string, bool, string) overload by reflection; if it is absent, the
        // (string, string) overload is called instead.
        var m = typeof(GTA5Keys).GetMethod("LoadFromPath", new[] { typeof(string), typeof(bool), typeof(string) });
        if (m != null) m.Invoke(null, new object[] { root, false, null });
        else typeof(GTA5Keys).GetMethod("LoadFromPath", new[] { typeof(string), typeof(string) }).Invoke(null, new object[] { root, null });
    }

    static T Load<T>(RpfFileEntry e) where T : GameFile, PackedFile, new()
    {
        // A null extraction throws, naming the entry path, before any parse is attempted.
        var data = e.File.ExtractFile(e); if (data == null) throw new Exception("could not extract " + e.Path);
        var t = new T(); t.Load(data, e); return t;
    }

    /// <summary>GTA V is Z-up, glTF is Y-up: (x, y, z) -> (x, z, -y).
    /// Same-handed change of basis, so determinants stay positive.</summary>
    static Vector3 ToYUpVector(Vector3 v) => new Vector3(v.X, v.Z, -v.Y);
    /// <summary>
    /// Example: game (1, 2, 3) becomes glTF (1, 3, -2).
    /// </summary>
    static Vector3 ToYUpVector(SharpDX.Vector3 v) => new Vector3(v.X, v.Z, -v.Y);
    /// <summary>
    /// The vector part is remapped like a position and W is kept; normalising removes any small
    /// drift in length.
    /// </summary>
    static Quaternion ToYUpQuaternion(SharpDX.Quaternion q) => Quaternion.Normalize(new Quaternion(q.X, q.Z, -q.Y, q.W));
    /// <summary>
    /// Scale only swaps Y and Z, without a sign change, because scale factors have no direction:
    /// (2, 3, 4) becomes (2, 4, 3).
    /// </summary>
    static Vector3 ToScaleVector(SharpDX.Vector3 s) => new Vector3(s.X, s.Z, s.Y);

    /// <summary>
    /// System.Numerics uses row vectors, so this product scales first, then rotates, then
    /// translates.
    /// </summary>
    static Matrix4x4 ComposeTransform(Vector3 t, Quaternion r, Vector3 s) =>
        Matrix4x4.CreateScale(s) * Matrix4x4.CreateFromQuaternion(r) * Matrix4x4.CreateTranslation(t);

    /// <summary>Zero scale falls back to unit scale.</summary>
    static Vector3 SafeScale(SharpDX.Vector3 s) { var v = ToScaleVector(s); return v.X == 0f && v.Y == 0f && v.Z == 0f ? Vector3.One : v; }

    /// <summary>
    /// Returns a component's raw values as floats; byte formats stay in 0..255, and an unhandled
    /// type returns null.
    /// </summary>
    static float[] Comp(VertexData vd, int v, int c)
    {
        switch (vd.Info.GetComponentType(c))
        {
            case VertexComponentType.Float: return new[] { vd.GetFloat(v, c) };
            case VertexComponentType.Float2: { var p = vd.GetVector2(v, c); return new[] { p.X, p.Y }; }
            case VertexComponentType.Float3: { var p = vd.GetVector3(v, c); return new[] { p.X, p.Y, p.Z }; }
            case VertexComponentType.Float4: { var p = vd.GetVector4(v, c); return new[] { p.X, p.Y, p.Z, p.W }; }
            case VertexComponentType.Half2: { var p = vd.GetHalf2(v, c); return new[] { (float)p.X, (float)p.Y }; }
            case VertexComponentType.Half4: { var p = vd.GetHalf4(v, c); return new[] { (float)p.X, (float)p.Y, (float)p.Z, (float)p.W }; }
            case VertexComponentType.Colour: { var p = vd.GetColour(v, c); return new[] { (float)p.R, (float)p.G, (float)p.B, (float)p.A }; }
            case VertexComponentType.UByte4: { var p = vd.GetUByte4(v, c); return new[] { (float)p.R, (float)p.G, (float)p.B, (float)p.A }; }
            case VertexComponentType.RGBA8SNorm: { var p = vd.GetRGBA8SNorm(v, c); return new[] { p.X, p.Y, p.Z, p.W }; }
        }
        return null;
    }
    /// <summary>
    /// Bit c of the layout flags marks whether component slot c is present.
    /// </summary>
    static bool Has(VertexData vd, int c) => ((vd.Info.Flags >> c) & 1) == 1;

    /// <param name="rigid">optional transform baked into positions and normals.</param>
    static Prim ReadGeom(DrawableGeometry g, System.Func<int, int> boneMap, int rigidJoint, Matrix4x4? rigid, ref int clothVerts)
    {
        // Returns null when vertex or index data is missing. Slots as read here: 0 position, 1
        // weights, 2 bone indices, 3 normal, 6 UV.
        var vd = g.VertexData;
        if (vd?.VertexBytes == null || vd.Info == null || g.IndexBuffer?.Indices == null) return null;
        var p = new Prim();
        bool hasN = Has(vd, 3), hasUV = Has(vd, 6);
        // Skinning needs both weights and indices plus a bone map; otherwise every vertex is bound
        // fully to rigidJoint.
        bool skin = Has(vd, 1) && Has(vd, 2) && boneMap != null;
        for (int i = 0; i < vd.VertexCount; i++)
        {
            var pos = Comp(vd, i, 0); var lp = new Vector3(pos[0], pos[1], pos[2]);
            var ln = Vector3.UnitZ;
            if (hasN) { var n = Comp(vd, i, 3); if (n != null && n.Length >= 3) ln = new Vector3(n[0], n[1], n[2]); }
            // The rigid transform is applied in game space, before the axis change;
            // TransformNormal ignores translation.
            if (rigid.HasValue) { lp = Vector3.Transform(lp, rigid.Value); ln = Vector3.TransformNormal(ln, rigid.Value); }
            p.Positions.Add(ToYUpVector(lp));
            var cn = ToYUpVector(ln);
            // A near-zero normal becomes straight up rather than NaN from normalising.
            p.Normals.Add(cn.LengthSquared() > 1e-12f ? Vector3.Normalize(cn) : Vector3.UnitY);
            // A vertex without UVs gets (0, 0), so every list stays the same length as Positions.
            if (hasUV) { var uv = Comp(vd, i, 6); p.UV.Add(new Vector2(uv[0], uv[1])); } else p.UV.Add(Vector2.Zero);
            var joints = new ushort[4]; var weights = new float[4];
            if (skin)
            {
                var wc = Comp(vd, i, 1); var bi = Comp(vd, i, 2);
                if (bi[2] > 254.5f) { clothVerts++; joints[0] = (ushort)rigidJoint; weights[0] = 1f; } // sentinel=255: simulated, not skinned
                else
                {
                    float sum = 0f;
                    // byte-packed weights are normalized to 0..1
                    bool norm = vd.Info.GetComponentType(1) == VertexComponentType.Colour || vd.Info.GetComponentType(1) == VertexComponentType.UByte4;
                    // Zero weights are skipped, leaving that slot at joint 0 with weight 0.
                    // Example: bytes 128, 64, 64, 0 give 0.502, 0.251, 0.251, and dividing by
                    // their sum of 1.004 gives 0.5, 0.25, 0.25.
                    for (int k = 0; k < 4; k++) { float wk = norm ? wc[k] / 255f : wc[k]; if (wk <= 0f) continue; weights[k] = wk; joints[k] = (ushort)boneMap((int)Math.Round(bi[k])); sum += wk; }
                    // If every weight is zero, the vertex binds fully to rigidJoint instead of
                    // being divided by zero.
                    if (sum <= 0f) { joints[0] = (ushort)rigidJoint; weights[0] = 1f; }
                    else for (int k = 0; k < 4; k++) weights[k] /= sum;
                }
            }
            else { joints[0] = (ushort)rigidJoint; weights[0] = 1f; }
            p.JointIndices.Add(joints); p.JointWeights.Add(weights);
        }
        var ix = g.IndexBuffer.Indices;
        // Only whole triangles are copied; with 7 indices, 2 triangles are kept and the last index
        // is dropped.
        for (int t = 0; t + 2 < ix.Length; t += 3) { p.Indices.Add(ix[t]); p.Indices.Add(ix[t + 1]); p.Indices.Add(ix[t + 2]); }
        return p;
    }

    /// <summary>Flips every triangle of a model when most of them face against their vertex normals, so the model
    /// renders front-facing; decided once per model so its parts keep relative winding.</summary>
    static bool FixWinding(List<Prim> prims)
    {
        // Each triangle gets one vote, whatever its size.
        long agree = 0, disagree = 0;
        foreach (var p in prims)
            for (int t = 0; t < p.Indices.Count; t += 3)
            {
                // The face normal comes from the cross product of two edges, and the vertex
                // normals are summed; only the sign of their dot product is used.
                var fn = Vector3.Cross(p.Positions[(int)p.Indices[t + 1]] - p.Positions[(int)p.Indices[t]], p.Positions[(int)p.Indices[t + 2]] - p.Positions[(int)p.Indices[t]]);
                var vn = p.Normals[(int)p.Indices[t]] + p.Normals[(int)p.Indices[t + 1]] + p.Normals[(int)p.Indices[t + 2]];
                if (Vector3.Dot(fn, vn) >= 0) agree++; else disagree++;
            }
        // A tie leaves the winding as it is.
        bool flip = disagree > agree;
        if (flip)
            foreach (var p in prims)
                for (int t = 0; t < p.Indices.Count; t += 3) { var x = p.Indices[t + 1]; p.Indices[t + 1] = p.Indices[t + 2]; p.Indices[t + 2] = x; }
        Log($"WINDING agree={agree} disagree={disagree} flipped={flip}");
        return flip;
    }

    /// <summary>Decode a texture into PNG bytes via CodeWalker's DDSIO, downsampled to at most TEX_CAP.</summary>
    static byte[] TexPng(Texture t, out string info)
    {
        // Returns null, with a reason in info, when the texture is missing, its format cannot be
        // decoded, or its pixel data is short.
        info = null; if (t == null) return null;
        int level = 0, w = t.Width, h = t.Height;
        // Picks the first mip level at or below TEX_CAP, limited by the levels present, with 0
        // levels counted as 1. Example: 2048x1024 with 12 levels gives level 2, which is 512x256.
        while (Math.Max(w, h) > TEX_CAP && level + 1 < Math.Max((int)t.Levels, 1)) { level++; w = Math.Max(1, w / 2); h = Math.Max(1, h / 2); }
        var px = DDSIO.GetPixels(t, level); // BGRA
        if (px == null) { info = $"{t.Name}: unsupported format {t.Format}"; return null; }
        if (px.Length < w * h * 4) { info = t.Name + ": short pixel data"; return null; }
        var rgba = new byte[w * h * 4];
        // DDSIO returns BGRA, so the red and blue bytes are swapped into RGBA order.
        for (int i = 0; i < w * h; i++) { rgba[i * 4] = px[i * 4 + 2]; rgba[i * 4 + 1] = px[i * 4 + 1]; rgba[i * 4 + 2] = px[i * 4]; rgba[i * 4 + 3] = px[i * 4 + 3]; }
        int nw, nh;
        // When there are too few mips, each pass halves the image with a 2x2 box average, clamping
        // at the edge. Example: 2048x2048 with 1 level goes to 1024, then 512.
        for (; Math.Max(w, h) > TEX_CAP; w = nw, h = nh)
        {
            nw = Math.Max(1, w / 2); nh = Math.Max(1, h / 2);
            var d = new byte[nw * nh * 4];
            for (int y = 0; y < nh; y++) for (int x = 0; x < nw; x++) for (int k = 0; k < 4; k++)
                    { int sum = 0; for (int oy = 0; oy < 2; oy++) for (int ox = 0; ox < 2; ox++) { int sx = Math.Min(w - 1, x * 2 + ox), sy = Math.Min(h - 1, y * 2 + oy); sum += rgba[(sy * w + sx) * 4 + k]; } d[(y * nw + x) * 4 + k] = (byte)(sum / 4); }
            rgba = d;
        }
        // Reports the source size and format and the final size.
        info = $"{t.Name} {t.Width}x{t.Height} {t.Format} -> {w}x{h}";
        return Png.Encode(rgba, w, h);
    }
}
