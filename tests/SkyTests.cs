/*
 * Exercises the export-sky and sky-ytd commands end to end by launching the built tool through Yp
 * and checking its exit codes, printed lines, JSON report and written files. The export tests read
 * from the install that Yp generates once per test process, or from its lazily built mod pack. The
 * texture tests start from a skydome.ytd that Skydome exports afresh into a new temporary folder
 * on every call. AssertNoise16Png decodes a PNG by hand so that two separate routes, the export
 * and sky-ytd --extract, are held to the same expected pixel pattern.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using Xunit;

public class SkyTests
{
    /// <summary>
    /// Runs a full export into its own temp folder, so each caller gets a skydome.ytd it may read
    /// or use as input without affecting other tests.
    /// </summary>
    static string Skydome()
    {
        string d = Yp.Temp();
        Assert.Equal(0, Yp.Run("export-sky", "--gta-dir", Yp.Gta, "--out", d).rc);
        return Path.Combine(d, "skydome.ytd");
    }

    /// <summary>The install's BC1 noise16_p as a PNG: 8x8, red, and above each block's diagonal green (left block) or blue (right).</summary>
    static void AssertNoise16Png(string png)
    {
        // Width and height are read from the IHDR fields at offsets 16 and 20, just after the
        // 8-byte signature and the chunk's length and type.
        var b = File.ReadAllBytes(png);
        Assert.Equal((8, 8), (BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20))));
        var raw = new MemoryStream();
        // Assumes a single data chunk right after IHDR: 8 signature + 25 for the whole IHDR chunk
        // gives its length at 33 and its data at 41.
        using (var z = new ZLibStream(new MemoryStream(b, 41, BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(33))), CompressionMode.Decompress)) z.CopyTo(raw);
        // Each row is 33 bytes: one filter byte plus 8 RGBA pixels of 4 bytes, read as stored, so
        // the rows must use no filter.
        var px = raw.ToArray();
        // Within each 4x4 block, pixels with x%4 > y%4 lie above the diagonal; e.g. (6,1) gives 2
        // > 1 and is blue, while (5,1) gives 1 > 1 false and is red.
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
                Assert.Equal(x % 4 > y % 4 ? (x < 4 ? "0,255,0,255" : "0,0,255,255") : "255,0,0,255", string.Join(",", px.AsSpan(y * 33 + 1 + x * 4, 4).ToArray()));
    }

    [Fact]
    public void ExportsTheInstallsSkyFiles()
    {
        // Exports from the generated install and checks each expected file plus the report's
        // record of where a file was also found.
        string d = Yp.Temp();
        var (rc, o, e) = Yp.Run("export-sky", "--gta-dir", Yp.Gta, "--out", d);
        Assert.True(rc == 0, e);
        var files = Yp.Json(Path.Combine(d, "export-sky.json")).GetProperty("files");
        foreach (var k in new[] { "w_extrasunny.xml", "w_clear.xml", "w_rain.xml", "time.xml", "weather.xml", "cloudkeyframes.xml", "visualsettings.dat", "vfxlightningsettings.xml", "skydome.ytd" })
            Assert.True(File.Exists(Path.Combine(d, k)), k);
        // alsoIn lists further archive paths that held the same file, here a second copy under
        // common.rpf.
        Assert.Equal(@"common.rpf\data\timecycle\w_clear.xml", files.GetProperty("w_clear.xml").GetProperty("alsoIn")[0].GetString());
        Assert.True(File.Exists(Path.Combine(d, "skydome", "moon.png")));
        Assert.True(File.Exists(Path.Combine(d, "skydome", "noise16_p.dds")));
        AssertNoise16Png(Path.Combine(d, "skydome", "noise16_p.png"));
        // The weathers count is expected to match the three w_*.xml files checked above.
        Assert.Equal(3, Yp.Result(o, "sky").GetProperty("weathers").GetInt32());

        (rc, o, _) = Yp.Run("export-sky", "--gta-dir", Yp.Gta, "--out", d, "--scan-all");
        // The rerun into the same folder with --scan-all must succeed and report scanning an
        // archive the default run does not mention.
        Assert.Equal(0, rc);
        Assert.Contains("scanned x64b.rpf", o);
    }

    [Fact]
    public void ExportsAPackWithAllItsFiles()
    {
        string d = Yp.Temp();
        // --extract-all writes each archive's contents under files/<archive name>, and a nested
        // archive becomes a folder inside its parent's folder.
        var (rc, o, _) = Yp.Run("export-sky", "--pack", Yp.Pack, "--out", d, "--extract-all");
        Assert.Equal(0, rc);
        // MakePack wrote this exact text into the shell's assembly.xml, so an equal read proves
        // the file came through unchanged.
        Assert.Equal("<assembly />", File.ReadAllText(Path.Combine(d, "files", "mod.rpf", "assembly.xml")));
        Assert.True(File.Exists(Path.Combine(d, "files", "mod.rpf", "content", "shaders_cave_particles.rpf", "x64", "shaders_cave_particles.rpf", "core.ypt")));
        // The report records whether the input was an install or a pack.
        Assert.Equal("pack", Yp.Json(Path.Combine(d, "export-sky.json")).GetProperty("source").GetString());
    }

    [Fact]
    public void RefusesIncompleteInstallsAndOutputInsideTheInput()
    {
        string d = Yp.Temp();
        // A folder that passes the install check but holds none of the sky files is refused,
        // naming the first missing file.
        var (rc, _, e) = Yp.Run("export-sky", "--gta-dir", Yp.BareInstall(), "--out", d);
        Assert.Equal(42, rc);
        Assert.Contains("sky_files_incomplete: not found in the install: w_extrasunny.xml", e);
        (rc, _, e) = Yp.Run("export-sky", "--gta-dir", Yp.Gta, "--out", Path.Combine(Yp.Gta, "sky"));
        // An output folder inside the input install is refused with its own exit code.
        Assert.Equal(2, rc);
        Assert.Contains("out_is_input", e);
        (rc, var o, _) = Yp.Run("export-sky", "--gta-dir", d, "--out", Path.Combine(d, "x"));
        // A folder without the game files is reported through the RESULT line on stdout, not only
        // through stderr.
        Assert.Equal(41, rc);
        Assert.Equal("gta_not_found", Yp.Result(o, "sky").GetProperty("code").GetString());
    }

    [Fact]
    public void ReadsComparesAndExtractsSkydomeTextures()
    {
        string ytd = Skydome(), d = Yp.Temp();
        // Info prints one line per texture with name, size, format and a trailing count.
        var (rc, o, _) = Yp.Run("sky-ytd", "--info", ytd);
        Assert.Equal(0, rc);
        Assert.Contains("moon 8x8 A8R8G8B8 1", o);
        Assert.Contains("noise16_p 8x8 BC1 1", o);
        // Comparing a file with itself must find no difference.
        Assert.Equal(0, Yp.Run("sky-ytd", "--compare", ytd, ytd).rc);

        (rc, o, _) = Yp.Run("sky-ytd", "--in", ytd, "--extract", "moon=" + Path.Combine(d, "m.dds"), "--extract", "moon=" + Path.Combine(d, "m.png"), "--extract", "dither=" + Path.Combine(d, "all"),
            "--extract", "noise16_p=" + Path.Combine(d, "n.png"));
        // One run can take several --extract options; the target's extension picks DDS or PNG, and
        // a path without one becomes a folder holding both.
        Assert.Equal(0, rc);
        Assert.Contains("EXTRACT noise16_p 8x8 BC1 1 -> " + Path.Combine(d, "n.png"), o);
        AssertNoise16Png(Path.Combine(d, "n.png"));
        // 137 is the first byte of the PNG signature, so this checks the moon was written as a
        // PNG.
        Assert.Equal(137, File.ReadAllBytes(Path.Combine(d, "m.png"))[0]);
        Assert.Equal("DDS ", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(d, "m.dds")), 0, 4));
        Assert.True(File.Exists(Path.Combine(d, "all", "dither.png")) && File.Exists(Path.Combine(d, "all", "dither.dds")));

        (rc, o, _) = Yp.Run("sky-ytd", "--in", ytd, "--extract", "sun=" + Path.Combine(d, "s.dds"));
        // Asking for a texture the file lacks fails with its own code and message.
        Assert.Equal(44, rc);
        Assert.Contains("'sun' is not in skydome.ytd", o);
        (rc, _, _) = Yp.Run("sky-ytd", "--info", Path.Combine(Path.GetDirectoryName(ytd)!, "time.xml"));
        // A file that is not a texture dictionary is rejected when read.
        Assert.Equal(46, rc);
    }

    [Fact]
    public void ReplacesAndAddsSkydomeTextures()
    {
        string ytd = Skydome(), dir = Path.GetDirectoryName(ytd)!, d = Yp.Temp();
        string star = Path.Combine(dir, "skydome", "starfield.dds"), moon = Path.Combine(dir, "skydome", "moon.dds");
        // Replacing the 8x8 moon with the 16x16 starfield succeeds but warns about the size
        // change.
        var (rc, o, _) = Yp.Run("sky-ytd", "--in", ytd, "--out", Path.Combine(d, "r.ytd"), "--replace", "moon=" + star);
        Assert.Equal(0, rc);
        Assert.Contains("WARN moon: size 8x8 -> 16x16", o);
        Assert.Contains("moon 16x16 A8R8G8B8 1", Yp.Run("sky-ytd", "--info", Path.Combine(d, "r.ytd")).output);
        (rc, o, _) = Yp.Run("sky-ytd", "--compare", ytd, Path.Combine(d, "r.ytd"));
        // Compare reports the size change and exits non-zero.
        Assert.Equal(48, rc);
        Assert.Contains("DIFF moon: size 8x8 vs 16x16", o);

        (rc, _, _) = Yp.Run("sky-ytd", "--in", ytd, "--out", Path.Combine(d, "s.ytd"), "--replace", "moon=" + star, "--strict");
        // With --strict the same size change fails and no output file is written.
        Assert.Equal(47, rc);
        Assert.False(File.Exists(Path.Combine(d, "s.ytd")));

        (rc, _, _) = Yp.Run("sky-ytd", "--in", ytd, "--out", Path.Combine(d, "a.ytd"), "--add", "logo=" + moon);
        // --add accepts a new name but refuses one that already belongs to a stock texture.
        Assert.Equal(0, rc);
        Assert.Contains("logo 8x8 A8R8G8B8 1", Yp.Run("sky-ytd", "--info", Path.Combine(d, "a.ytd")).output);
        (rc, _, var e) = Yp.Run("sky-ytd", "--in", ytd, "--out", Path.Combine(d, "b.ytd"), "--add", "starfield=" + moon);
        Assert.Equal(47, rc);
        Assert.Contains("stock_overwrite: refusing to overwrite stock texture starfield", e);
    }
}
