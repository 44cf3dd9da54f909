/*
 * Launches the built yptool as a child process and parses what it prints and writes, for the test
 * classes. Static fields resolve the repository root and build configuration from the test
 * binary's own folder, then derive the tool and helper paths from them. The install folder is
 * generated when the class is first used, and the pack is built on first request from that install
 * by chaining the tool's own import, shell and build commands. Each run returns exit code, stdout
 * and stderr, and Json, Glb and Result turn those outputs into JsonElements.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

/// <summary>Runs yptool the way a user does: the built program, the stand-in CodeWalker folder, a stand-in install.</summary>
static class Yp
{
    /// <summary>
    /// Static initializers run in declaration order, so Root and Config must stay above the fields
    /// that combine them.
    /// </summary>
    public static readonly string Root = FindRoot();
    static readonly string Config = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;   // tests/bin/<Config>/net8.0
    /// <summary>
    /// Built with the same configuration as the tests, so Debug tests use Debug helpers.
    /// </summary>
    public static readonly string Cw = Path.Combine(Root, "stubs", "CodeWalker.Core", "bin", Config, "net8.0");
    static readonly string Tool = Path.Combine(Root, "src", "bin", Config, "net8.0", "yptool.dll");
    /// <summary>
    /// Generated once per test process when the class is first touched; every test shares this
    /// folder and must not write into it.
    /// </summary>
    public static readonly string Gta = MakeInstall();
    /// <summary>
    /// Lazy defers the slow pack build until a test first reads Pack.
    /// </summary>
    static readonly Lazy<string> pack = new(MakePack);
    /// <summary>A mod pack built from the install's core.ypt (import, shell, build), its bloodfx.dat beside it.</summary>
    public static string Pack => pack.Value;

    static string FindRoot()
    {
        // Walks up from the test binary until a folder contains src/yptool.csproj; a layout
        // without one ends in a null dereference.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "src", "yptool.csproj"))) d = d.Parent!;
        return d.FullName;
    }

    /// <summary>
    /// Each call makes a new unique folder under the system temp directory.
    /// </summary>
    public static string Temp() => Directory.CreateTempSubdirectory("yptool-test").FullName;

    static string MakeInstall()
    {
        string dir = Temp();
        // A separate helper program fills the folder; on failure both its streams become the
        // assertion message.
        var (rc, o, e) = Exec("dotnet", null, Path.Combine(Root, "stubs", "MakeInstall", "bin", Config, "net8.0", "MakeInstall.dll"), dir);
        Assert.True(rc == 0, o + e);
        return dir;
    }

    static string MakePack()
    {
        string d = Temp();
        // Imports the install so core.ypt.xml and bloodfx.dat exist under imp.
        Assert.Equal(0, Run("import", Gta, Path.Combine(d, "imp")).rc);
        foreach (var x in new[] { "assembly", "content", "setup2" }) File.WriteAllText(Path.Combine(d, x + ".xml"), $"<{x} />");
        // The shell takes the archive path followed by the assembly, content and setup2 XML files
        // written above.
        Assert.Equal(0, Run("shell", Path.Combine(d, "orig.rpf"), Path.Combine(d, "assembly.xml"), Path.Combine(d, "content.xml"), Path.Combine(d, "setup2.xml")).rc);
        // Builds the imported texture XML into a copy of the shell, giving mod.rpf.
        Assert.Equal(0, Run("build", Path.Combine(d, "imp", "textures", "core.ypt.xml"), Path.Combine(d, "orig.rpf"), Path.Combine(d, "mod.rpf")).rc);
        // The pack's readers expect bloodfx.dat next to mod.rpf.
        File.Copy(Path.Combine(d, "imp", "bloodfx.dat"), Path.Combine(d, "bloodfx.dat"));
        return Path.Combine(d, "mod.rpf");
    }

    /// <summary>A folder with GTA5.exe and an update.rpf that holds none of the game's files.</summary>
    public static string BareInstall()
    {
        string d = Temp();
        Directory.CreateDirectory(Path.Combine(d, "update"));
        // Only a file with this name and header is present, with no real game data.
        File.WriteAllText(Path.Combine(d, "GTA5.exe"), "MZ");
        File.WriteAllText(Path.Combine(d, "a.xml"), "<a />");
        Assert.Equal(0, Run("shell", Path.Combine(d, "update", "update.rpf"), Path.Combine(d, "a.xml"), Path.Combine(d, "a.xml"), Path.Combine(d, "a.xml")).rc);
        return d;
    }

    public static (int rc, string output, string error) Run(params string[] args) => RunEnv(null, args);
    /// <summary>
    /// Every Run points the tool at the helper build folder with --codewalker-dir ahead of the
    /// caller's arguments.
    /// </summary>
    public static (int rc, string output, string error) RunEnv(Dictionary<string, string>? env, params string[] args)
        => Exec("dotnet", env, new[] { Tool, "--codewalker-dir", Cw }.Concat(args).ToArray());
    /// <summary>yptool without a --codewalker-dir of its own.</summary>
    public static (int rc, string output, string error) Bare(Dictionary<string, string>? env, params string[] args)
        => Exec("dotnet", env, new[] { Tool }.Concat(args).ToArray());

    static (int rc, string output, string error) Exec(string exe, Dictionary<string, string>? env, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // These variables are removed so settings in the test runner's environment cannot change
        // the tool's behaviour; env can then set them on purpose.
        foreach (var v in new[] { "KILLFX_CODEWALKER_DIR", "KILLFX_TEMPLATE_ROOT", "TALLARIA_TEST_NO_FALL", "MM_SKY_RING_KEYS" }) psi.Environment.Remove(v);
        if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
        using var p = Process.Start(psi)!;
        // Stderr is read asynchronously while stdout is read to its end, so a full buffer on
        // either pipe cannot stall the child.
        var err = p.StandardError.ReadToEndAsync();
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, o, err.Result);
    }

    public static JsonElement Json(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    /// <summary>The JSON chunk of a glTF binary.</summary>
    public static JsonElement Glb(string path)
    {
        var b = File.ReadAllBytes(path);
        // Checks the GLB magic and that the header's total length at offset 8 equals the file
        // size; BitConverter reads little-endian on usual hosts.
        Assert.Equal(0x46546C67u, BitConverter.ToUInt32(b, 0));
        Assert.Equal(b.Length, BitConverter.ToInt32(b, 8));
        // The JSON chunk starts at 20, after the 12-byte header and its own 8-byte chunk header,
        // with its length at offset 12.
        return JsonDocument.Parse(b.AsMemory(20, BitConverter.ToInt32(b, 12))).RootElement;
    }

    /// <summary>The JSON after "RESULT rc=N name=" on stdout.</summary>
    public static JsonElement Result(string output, string name)
    {
        // Takes the last RESULT line; Last throws if there is none.
        var line = output.Split('\n').Last(l => l.StartsWith("RESULT rc="));
        // Skips the space, name and '='; for "RESULT rc=0 sky={...}" and "sky", the match is at 11
        // and the JSON starts at 11 + 3 + 2 = 16.
        var reader = new Utf8JsonReader(System.Text.Encoding.UTF8.GetBytes(line[(line.IndexOf(" " + name + "=") + name.Length + 2)..]));
        return JsonElement.ParseValue(ref reader);
    }
}
