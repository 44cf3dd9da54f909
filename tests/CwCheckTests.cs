/*
 * Checks how cw-check validates a CodeWalker folder. An accepted folder reports OK, not verified,
 * and a passing API check. A missing setting, a nonexistent path, a copy without SharpDX.dll and a
 * copy whose CodeWalker.Core.dll is a different assembly each fail with their own return code and
 * message. A failed check also stops export-ped, which records the failure in export-status.json
 * and in its per-asset result.
 */
using Xunit;

public class CwCheckTests
{
    [Fact]
    public void AcceptsTheStandInFolder()
    {
        var (rc, o, _) = Yp.Run("cw-check");
        Assert.Equal(0, rc);
        Assert.Contains("CW-OK dir=" + Yp.Cw, o);
        Assert.Contains("CW-VERIFIED no", o);
        Assert.Contains("CW-API ok", o);
    }

    [Fact]
    public void RefusesMissingIncompleteAndForeignFolders()
    {
        // With no environment overrides and no --codewalker-dir, the failure message names the
        // environment variable a user must set.
        var (rc, _, e) = Yp.Bare(null, "cw-check");
        Assert.Equal(20, rc);
        Assert.Contains("yptool: error: CodeWalker not found: set KILLFX_CODEWALKER_DIR", e);

        (rc, _, e) = Yp.Bare(new() { ["KILLFX_CODEWALKER_DIR"] = "/nonexistent/cw" }, "cw-check");
        Assert.Equal(20, rc);
        Assert.Contains("CodeWalker folder does not exist: /nonexistent/cw (from KILLFX_CODEWALKER_DIR)", e);

        string noSharpDx = Yp.Temp(), foreign = Yp.Temp();
        // Both folders begin as full copies of every DLL so that each differs from the working
        // folder in exactly one file: one loses SharpDX.dll and the other gets a mismatched core
        // assembly.
        foreach (var f in Directory.GetFiles(Yp.Cw, "*.dll")) { File.Copy(f, Path.Combine(noSharpDx, Path.GetFileName(f))); File.Copy(f, Path.Combine(foreign, Path.GetFileName(f))); }
        File.Delete(Path.Combine(noSharpDx, "SharpDX.dll"));
        (rc, _, e) = Yp.Bare(null, "--codewalker-dir", noSharpDx, "cw-check");
        Assert.Equal(20, rc);
        Assert.Contains("is missing SharpDX.dll", e);

        File.Copy(Path.Combine(Yp.Cw, "SharpDX.Mathematics.dll"), Path.Combine(foreign, "CodeWalker.Core.dll"), true);
        (rc, _, e) = Yp.Bare(null, "--codewalker-dir", foreign, "cw-check");
        // Return code 20 covers unusable folders (unset, nonexistent, incomplete), while 21 marks
        // a folder whose core assembly is the wrong one.
        Assert.Equal(21, rc);
        Assert.Contains("CodeWalker.Core.dll is not CodeWalker.Core", e);

        // An export command also records the failure in its status file, per asset.
        string outDir = Yp.Temp();
        (rc, var o, e) = Yp.Bare(null, "--codewalker-dir", noSharpDx, "export-ped", "--gta-dir", Yp.Gta, "--out", outDir);
        Assert.Equal(20, rc);
        Assert.Contains("yptool: error: ped_codewalker_needed: ", e);
        Assert.Equal("ped_codewalker_needed", Yp.Json(Path.Combine(outDir, "export-status.json")).GetProperty("ped").GetProperty("code").GetString());
        Assert.False(Yp.Result(o, "ped").GetProperty("ok").GetBoolean());
    }
}
