/*
 * Starts the yptool command line: finds a CodeWalker folder, checks that its assemblies fit what
 * this program was built against, then hands the remaining arguments to a command handler. Main
 * strips the CodeWalker folder and rpf-name options and validates the folder. It hooks assembly
 * resolution so CodeWalker.Core and its SharpDX dependencies load from that folder, then hashes
 * and loads the core. Known-old hashes, a missing schema type or property, or unresolvable
 * metadata references are rejected with exit 21. Go runs only after these checks, and Go and the
 * Run* wrappers turn runtime load failures into exit 20 or 21. Fail reports most errors, choosing
 * a status route from the raw arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class Boot
{
    /// <summary>
    /// Exit codes: 20 when no usable CodeWalker folder or dependency file is found, 21 when the
    /// files are present but are the wrong build or lack members this program binds.
    /// </summary>
    public const int EXIT_CW_MISSING = 20;
    public const int EXIT_CW_VERSION = 21;

    public const string ENV = "KILLFX_CODEWALKER_DIR";
    public const string URL = "CodeWalker30_dev48+ from the CodeWalker Discord #releases, https://discord.gg/codewalker";

    // Load-verify the exact CodeWalker type+property the writers bind before any CW API code
    // runs, so the handler sees EXIT_CW_VERSION + NEED instead of a raw CLR message.
    const string SchemaType = "CodeWalker.GameFiles.ParticleBehaviourAcceleration";
    const string SchemaProp = "EnableGravity";
    const string NEED = "CodeWalker30_dev48 or newer (2025; CodeWalker Discord #releases, https://discord.gg/codewalker)";

    /// <summary>
    /// Main only checks that these exist directly in the folder; the SharpDX files are loaded
    /// later, on demand, through the Resolving hook.
    /// </summary>
    static readonly string[] Needed = { "CodeWalker.Core.dll", "SharpDX.dll", "SharpDX.Mathematics.dll" };
    /// <summary>
    /// Keys are SHA-256 digests of CodeWalker.Core.dll in hex, compared case-insensitively. A match
    /// here only changes the cw-check report; it never decides whether the tool runs.
    /// </summary>
    static readonly Dictionary<string, string> Verified = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "6189f1871bb0c1bd7bd9e1c7f0b60e1677d250111631bd92153e4033faea93ea", "CodeWalker.Core from dexyfex/CodeWalker 485d56be (2025-04-11, current master) - verified byte-identical" },
    };
    /// <summary>
    /// A match fails with exit 21 even though the assembly loaded, before the schema and API checks
    /// run.
    /// </summary>
    static readonly Dictionary<string, string> TooOld = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "3d2bb91b35cf0d1888c12772a9af25441adea3ccc8510a149fcf0d47c8e71ca8", "CodeWalker30_dev46 (gta5-mods.com, Jan 2024)" },
        { "274a16ffc944b79361c272068735cdc5cbb95b932225025be7e20c75d93850cf", "CodeWalker30_dev44 (gta5-mods.com, Dec 2022)" },
    };

    /// <summary>
    /// Picks one reporting route per failure and returns code unchanged, so callers can write
    /// return Fail(...). A sky command anywhere in the raw arguments goes to SkyExport.Fail. An
    /// effects command without an export command writes an effects kind. Everything else reaches
    /// the general stderr line and FailResult.
    /// </summary>
    static int Fail(int code, string msg)
    {
        // plain keeps the message before the export branch prefixes it with an asset name, so the
        // status writers receive the unprefixed text.
        string plain = msg;
        if (RawArgs.Any(SkyExport.IsSkyCmd))
            return SkyExport.Fail(code, code == EXIT_CW_MISSING || code == EXIT_CW_VERSION ? "sky_codewalker_needed" : "sky_import_failed", msg);
        // If the arguments hold both an effects and an export command, this branch is skipped and
        // the export route below handles the failure.
        if (RawArgs.Length > 0 && RawArgs.Any(PreviewStatus.IsEffectsCmd) && !RawArgs.Any(PreviewStatus.IsExportCmd))
        {
            string kind = code == EXIT_CW_MISSING || code == EXIT_CW_VERSION ? "effects_codewalker_needed" : "effects_export_failed";
            Console.Error.WriteLine("yptool: error: " + kind + ": " + msg);
            Console.Out.Flush();
            PreviewStatus.EffectsFail(RawArgs, code, kind, plain);
            return code;
        }
        if (RawArgs.Any(PreviewStatus.IsExportCmd) && (code == EXIT_CW_MISSING || code == EXIT_CW_VERSION))
        {
            PreviewStatus.WriteCwFail(RawArgs, msg);
            msg = PreviewStatus.FirstAsset(RawArgs) + "_codewalker_needed: " + msg;
        }
        Console.Error.WriteLine("yptool: error: " + msg);
        Console.Out.Flush();
        // The suffix passed to FailResult depends only on whether code is 20 or 21; usage errors
        // such as code 2 get the export-failed suffix.
        PreviewStatus.FailResult(RawArgs, code, code == EXIT_CW_MISSING || code == EXIT_CW_VERSION ? "_codewalker_needed" : "_export_failed", plain);
        return code;
    }

    // ---- loading from the user-supplied CodeWalker folder ----
    static string CwDir;

    /// <summary>
    /// Loads by simple name from CwDir into the default context, once per name because of Cache.
    /// Returns null when the file is absent. A load exception propagates and nothing is cached, so
    /// the next request tries again.
    /// </summary>
    static Assembly Load(string simpleName)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(simpleName, out var cached)) return cached;
            var path = Path.Combine(CwDir, simpleName + ".dll");
            if (!File.Exists(path)) return null;
            var loaded = AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
            Cache[simpleName] = loaded;
            return loaded;
        }
    }

    static int Main(string[] args)
    {
        RawArgs = args;
        var rest = new List<string>(args);
        string dir = null;
        bool fromArg = false;
        // Both the two-token and the = form are removed, and the last one seen wins. i--
        // re-examines the element that shifted into this slot: ["--codewalker-dir", "D:\cw",
        // "xml", "f"] leaves rest = ["xml", "f"].
        for (int i = 0; i < rest.Count; i++)
        {
            if (rest[i] == "--codewalker-dir")
            {
                // A trailing flag with no folder counts as a missing CodeWalker (exit 20), not a
                // usage error.
                if (i + 1 >= rest.Count) return Fail(EXIT_CW_MISSING, "--codewalker-dir needs a folder");
                dir = rest[i + 1]; fromArg = true; rest.RemoveRange(i, 2); i--;
            }
            else if (rest[i].StartsWith("--codewalker-dir="))
            {
                dir = rest[i].Substring("--codewalker-dir=".Length); fromArg = true; rest.RemoveAt(i); i--;
            }
        }

        // Runs on the list already stripped of CodeWalker options; a bad or missing rpf name exits
        // with usage code 2.
        for (int i = 0; i < rest.Count; i++)
        {
            if (rest[i] == "--content-rpf" || rest[i] == "--x64-rpf")
            {
                if (i + 1 >= rest.Count) return Fail(2, rest[i] + " needs a file name");
                var name = rest[i + 1];
                // Only a bare file name is allowed: "dlc.rpf" passes, while "sub/dlc.rpf",
                // "dlc.RPF" and names longer than 48 characters before ".rpf" fail.
                if (!Regex.IsMatch(name, @"^[A-Za-z0-9_\-]{1,48}\.rpf$"))
                    return Fail(2, rest[i] + ": '" + name + "' must be a plain name like dlc.rpf");
                if (rest[i] == "--content-rpf") ContentRpf = name.ToLowerInvariant();
                else X64Rpf = name.ToLowerInvariant();
                rest.RemoveRange(i, 2); i--;
            }
        }

        // Guarantees rest[0] here and a[0] in Go exist for every later dispatch.
        if (rest.Count == 0) { Console.Error.WriteLine("usage: yptool [--codewalker-dir <dir>] <cw-check|xml|rawsave|fromxml|build|verify|import|shell|extractxml|findfx|info|export-ped|export-pistol|export-shooter|export-preview|export-effects|export-sky|sky-ytd|scan-clips|scan-aim> ..."); return 2; }

        // The environment variable is read only when no flag was given, so an empty
        // --codewalker-dir= value is not replaced by it and fails the whitespace check below.
        if (!fromArg) dir = Environment.GetEnvironmentVariable(ENV);
        string srcName = fromArg ? "--codewalker-dir" : ENV;
        if (string.IsNullOrWhiteSpace(dir))
            return Fail(EXIT_CW_MISSING, "CodeWalker not found: set " + ENV + " (or --codewalker-dir) to the folder you extracted from the official CodeWalker download (" + URL + ")");
        // Surrounding quotes from pasted paths are removed, so "\"D:\\cw\"" becomes D:\cw.
        dir = dir.Trim().Trim('"');
        // A path to CodeWalker.Core.dll itself is accepted and replaced by its folder.
        if (File.Exists(dir) && Path.GetFileName(dir).Equals("CodeWalker.Core.dll", StringComparison.OrdinalIgnoreCase))
            dir = Path.GetDirectoryName(Path.GetFullPath(dir));
        dir = Path.GetFullPath(dir);
        if (!Directory.Exists(dir))
            return Fail(EXIT_CW_MISSING, $"CodeWalker folder does not exist: {dir} (from {srcName}); download CodeWalker ({URL}) and extract it");
        var missing = Needed.Where(n => !File.Exists(Path.Combine(dir, n))).ToList();
        if (missing.Count > 0)
            return Fail(EXIT_CW_MISSING, $"CodeWalker folder {dir} is missing {string.Join(", ", missing)}; point {srcName} at the extracted CodeWalker folder ({URL})");

        CwDir = dir;
        // CodeWalker.Core references SharpDX.* by simple name: resolve from the same folder
        AssemblyLoadContext.Default.Resolving += (ctx, name) =>
        {
            try { return Load(name.Name); } catch { return null; }
        };

        var corePath = Path.Combine(dir, "CodeWalker.Core.dll");
        string hash;
        // The digest is taken from the file on disk before loading, and the stream is closed
        // before Load opens the same path.
        using (var fs = File.OpenRead(corePath)) hash = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        Assembly core;
        // A file that exists but cannot be loaded, or that loads under another assembly name, is a
        // version problem (21), not a missing one.
        try { core = Load("CodeWalker.Core"); }
        catch (Exception e) { return Fail(EXIT_CW_VERSION, $"{corePath} is not a usable CodeWalker.Core.dll ({e.GetType().Name}); re-download CodeWalker ({URL})"); }
        if (core == null || core.GetName().Name != "CodeWalker.Core")
            return Fail(EXIT_CW_VERSION, corePath + " is not CodeWalker.Core");
        if (TooOld.TryGetValue(hash, out var old))
            return Fail(EXIT_CW_VERSION, $"CodeWalker at {dir} is {old}, too old for ModMaker's particle files; use {NEED}");

        var schema = core.GetType(SchemaType);
        // GetType returns null for an absent type, and ?. turns that and an absent property into
        // the same failure.
        if (schema?.GetProperty(SchemaProp) == null)
            return Fail(EXIT_CW_VERSION, "CodeWalker at " + dir + " is too old (before the July 2024 particle update); use " + NEED);

        var missingApis = Probe();
        // verified stays null for unknown hashes; such builds still run when the probe finds
        // nothing missing.
        Verified.TryGetValue(hash, out var verified);
        if (missingApis.Count > 0)
            return Fail(EXIT_CW_VERSION, $"unsupported CodeWalker version at {dir} (sha256 {hash[..12]}, {missingApis.Count} missing APIs: {string.Join(", ", missingApis.Take(6))}); use {NEED}");

        // cw-check reports after every check has passed and returns 0 without reaching Go.
        if (rest.Count > 0 && rest[0] == "cw-check")
        {
            Console.WriteLine("CW-OK dir=" + dir);
            Console.WriteLine($"CW-ASSEMBLY {core.GetName().Name} {core.GetName().Version} file={FileVer(corePath)}");
            Console.WriteLine("CW-SHA256 " + hash);
            Console.WriteLine("CW-BUILD " + (verified ?? "untested build (schema + API checks passed; not yet byte-verified against ModMaker reference packs)"));
            Console.WriteLine("CW-VERIFIED " + (verified != null ? "yes" : "no"));
            Console.WriteLine($"CW-API ok ({Probed} references checked)");
            return 0;
        }
        return Go(rest.ToArray());
    }

    /// <summary>
    /// Returns "?" when the file has no version string or the version info cannot be read.
    /// </summary>
    static string FileVer(string p)
    {
        try { return System.Diagnostics.FileVersionInfo.GetVersionInfo(p).FileVersion ?? "?"; }
        catch { return "?"; }
    }

    /// <summary>
    /// Counts every reference row Probe reached, resolved or not, for the cw-check report.
    /// </summary>
    static int Probed;

    // Enumerate the type and member references this module compiles against
    // (metadata tokens, not strings) and resolve each on this build.
    static List<string> Probe()
    {
        var missing = new List<string>();
        Module m = typeof(YptTool).Module;
        // diagnostics only, empty when metadata cannot be re-read: the probe
        // must never depend on this reader
        var refNames = RefNames();
        // A metadata token is the table number in the top byte (0x01 TypeRef, 0x0A MemberRef) plus
        // a 1-based row number. Rows are tried in order until the first row past the table end
        // throws ArgumentException, with 100000 as a hard cap. Any other exception means the
        // reference exists but does not bind to this CodeWalker build.
        for (int rid = 1; rid < 100000; rid++)
        {
            int token = 0x01000000 | rid;
            // Resolving here forces the referenced CodeWalker and SharpDX types to load now, so a
            // mismatch is found before any command starts work.
            try { m.ResolveType(token); Probed++; }
            catch (ArgumentOutOfRangeException) { break; }
            catch (ArgumentException) { break; }
            catch (Exception ex) { Probed++; missing.Add(refNames.TryGetValue(token, out var n) ? n : Describe(ex)); }
        }
        for (int rid = 1; rid < 100000; rid++)
        {
            int token = 0x0A000000 | rid;
            try { m.ResolveMember(token); Probed++; }
            catch (ArgumentOutOfRangeException) { break; }
            catch (ArgumentException) { break; }
            catch (Exception ex) { Probed++; missing.Add(refNames.TryGetValue(token, out var n) ? n : Describe(ex)); }
        }
        return missing;
    }

    // Raw metadata walk: names for the reference tables, read directly so that
    // references which fail to resolve can still be named.
    static unsafe Dictionary<int, string> RefNames()
    {
        var names = new Dictionary<int, string>();
        try
        {
            // When raw metadata is unavailable the map stays empty and Probe falls back to
            // Describe for names.
            if (!System.Reflection.Metadata.AssemblyExtensions.TryGetRawMetadata(typeof(YptTool).Assembly, out byte* blob, out int len)) return names;
            var reader = new System.Reflection.Metadata.MetadataReader(blob, len);
            // Type references become Namespace.Name; any other parent kind, such as a type
            // specification, is shown only by its handle kind.
            string TN(System.Reflection.Metadata.EntityHandle h)
                => h.Kind == System.Reflection.Metadata.HandleKind.TypeReference
                    ? reader.GetString(reader.GetTypeReference((System.Reflection.Metadata.TypeReferenceHandle)h).Namespace) + "."
                        + reader.GetString(reader.GetTypeReference((System.Reflection.Metadata.TypeReferenceHandle)h).Name)
                    : h.Kind.ToString();
            foreach (System.Reflection.Metadata.TypeReferenceHandle h in reader.TypeReferences)
                names[System.Reflection.Metadata.Ecma335.MetadataTokens.GetToken(h)] = TN(h);
            foreach (System.Reflection.Metadata.MemberReferenceHandle h in reader.MemberReferences)
            {
                var mref = reader.GetMemberReference(h);
                // Member references are named Parent.Member, for example Namespace.Type.Method.
                names[System.Reflection.Metadata.Ecma335.MetadataTokens.GetToken(h)] = TN(mref.Parent) + "." + reader.GetString(mref.Name);
            }
        }
        catch { }
        return names;
    }

    static string Describe(Exception ex)
    {
        // Keeps only the first line, cut to 160 characters: a 300-character one-line message
        // yields its first 160.
        var line = ex.Message.Split('\n')[0].Trim();
        return line.Length > 160 ? line.Substring(0, 160) : line;
    }

    /// <summary>
    /// NoInlining keeps Go and each Run* wrapper a separate method. CodeWalker-dependent code is
    /// then compiled only after Main's checks, and a load failure during that compilation surfaces
    /// in one of these catch blocks.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int Go(string[] a)
    {
        try
        {
            // Sky is tested first, then effects, then export and scan; anything else goes to
            // YptTool.Run.
            if (SkyExport.IsSkyCmd(a[0])) return RunSky(a);
            if (PreviewStatus.IsEffectsCmd(a[0])) return RunEffects(a);
            if (PreviewStatus.IsExportCmd(a[0]) || PreviewStatus.IsScanCmd(a[0])) return RunExport(a);
            return YptTool.Run(a);
        }
        catch (FileNotFoundException fnf) when ((fnf.FileName ?? "").IndexOf("SharpDX", StringComparison.OrdinalIgnoreCase) >= 0
            || (fnf.FileName ?? "").IndexOf("CodeWalker", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return Fail(EXIT_CW_MISSING, "CodeWalker dependency missing: " + fnf.FileName);
        }
        catch (MissingMethodException me) { return Fail(EXIT_CW_VERSION, "unsupported CodeWalker version: " + Describe(me)); }
        catch (MissingFieldException mfe) { return Fail(EXIT_CW_VERSION, "unsupported CodeWalker version: " + Describe(mfe)); }
        catch (TypeLoadException tle) { return Fail(EXIT_CW_VERSION, "unsupported CodeWalker version: " + Describe(tle)); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static int RunSky(string[] a)
    {
        try { return SkyExport.Run(a); }
        catch (FileNotFoundException fnf) when ((fnf.FileName ?? "").IndexOf("SharpDX", StringComparison.OrdinalIgnoreCase) >= 0
            || (fnf.FileName ?? "").IndexOf("CodeWalker", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return Fail(EXIT_CW_MISSING, "CodeWalker dependency missing: " + fnf.FileName);
        }
        catch (MissingMethodException me) { return Fail(EXIT_CW_VERSION, "unsupported CodeWalker version: " + Describe(me)); }
        catch (TypeLoadException tle) { return Fail(EXIT_CW_VERSION, "unsupported CodeWalker version: " + Describe(tle)); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static int RunEffects(string[] a)
    {
        try { return EffectsExport.Run(a); }
        catch (FileNotFoundException fnf) when ((fnf.FileName ?? "").IndexOf("SharpDX", StringComparison.OrdinalIgnoreCase) >= 0
            || (fnf.FileName ?? "").IndexOf("CodeWalker", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return Fail(EXIT_CW_MISSING, "CodeWalker dependency missing: " + fnf.FileName);
        }
        catch (MissingMethodException me) { return Fail(EXIT_CW_VERSION, "unsupported CodeWalker version: " + Describe(me)); }
        catch (MissingFieldException mfe) { return Fail(EXIT_CW_VERSION, "unsupported CodeWalker version: " + Describe(mfe)); }
        catch (TypeLoadException tle) { return Fail(EXIT_CW_VERSION, "unsupported CodeWalker version: " + Describe(tle)); }
        catch (Exception ex)
        {
            // Any other effects failure is reported as effects_export_failed with the exporter's
            // own failure code rather than through Fail.
            var detail = ex.GetType().Name + ": " + Describe(ex);
            Console.Error.WriteLine("yptool: error: effects_export_failed: " + detail);
            PreviewStatus.EffectsFail(a, EffectsExport.EXIT_FAILED, "effects_export_failed", detail);
            return EffectsExport.EXIT_FAILED;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static int RunExport(string[] a)
    {
        try { return PedExport.Run(a); }
        catch (FileNotFoundException fnf) when ((fnf.FileName ?? "").IndexOf("SharpDX", StringComparison.OrdinalIgnoreCase) >= 0
            || (fnf.FileName ?? "").IndexOf("CodeWalker", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return Fail(EXIT_CW_MISSING, "CodeWalker dependency missing: " + fnf.FileName);
        }
        catch (MissingMethodException me) { return Fail(EXIT_CW_VERSION, "unsupported CodeWalker version: " + Describe(me)); }
        catch (MissingFieldException mfe) { return Fail(EXIT_CW_VERSION, "unsupported CodeWalker version: " + Describe(mfe)); }
        catch (TypeLoadException tle) { return Fail(EXIT_CW_VERSION, "unsupported CodeWalker version: " + Describe(tle)); }
        catch (Exception ex)
        {
            // Scan commands write no status entries: one stderr line and exit 2.
            if (PreviewStatus.IsScanCmd(PreviewStatus.Cmd(a) ?? a[0]))
            {
                Console.Error.WriteLine("yptool: error: " + ex.GetType().Name + ": " + Describe(ex));
                return 2;
            }
            var msg = ex.GetType().Name + ": " + Describe(ex);
            var cmd = PreviewStatus.Cmd(a) ?? a[0];
            // Returns a failure entry only for assets the command asked for, so assets it did not
            // request get null in the status.
            JsonObject nextErr(string asset) => PreviewStatus.Wants(cmd, asset) ? PreviewStatus.Entry(false, asset + "_export_failed", msg) : null;
            PreviewStatus.WriteStatus(PreviewStatus.PreviewDir(a), null, nextErr("ped"), nextErr("pistol"), nextErr("shooter"));
            Console.Error.WriteLine("yptool: error: " + PreviewStatus.FirstAsset(a) + "_export_failed: " + msg);
            // The exit code comes from which of the three assets the command requested.
            var code = PreviewStatus.FailRc(PreviewStatus.Wants(cmd, "ped"), PreviewStatus.Wants(cmd, "pistol"), PreviewStatus.Wants(cmd, "shooter"));
            PreviewStatus.FailResult(a, code, "_export_failed", msg);
            return code;
        }
    }

    /// <summary>
    /// Archive names used when --content-rpf or --x64-rpf are not given; given values are stored
    /// lowercased.
    /// </summary>
    public static string ContentRpf = "shaders_cave_particles.rpf";
    public static string X64Rpf = "shaders_cave_particles.rpf";
    /// <summary>
    /// Keyed by simple assembly name ignoring case; also serves as the lock object in Load.
    /// </summary>
    static readonly Dictionary<string, Assembly> Cache = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Arguments exactly as passed, including the CodeWalker and rpf options, so Fail can route on
    /// them.
    /// </summary>
    static string[] RawArgs = new string[0];
}
