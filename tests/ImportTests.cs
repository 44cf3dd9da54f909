/*
 * Covers import and findfx against the test game folder. The cases are listing particle files
 * without writing, importing into a folder, importing a single DLC particle file, reading an
 * install whose executable is gta5_enhanced.exe, failing when core.ypt is absent, and finding
 * effects by name across several files.
 */
using Xunit;

public class ImportTests
{
    [Fact]
    public void ImportsTheStockParticles()
    {
        string d = Yp.Temp();
        // The trailing list argument only prints FOUND paths, and the target folder must not be
        // created.
        var (rc, o, _) = Yp.Run("import", Yp.Gta, Path.Combine(d, "list"), "list");
        Assert.Equal(0, rc);
        Assert.Contains(@"FOUND update.rpf\x64\patch\data\effects\ptfx.rpf\core.ypt", o);
        Assert.False(Directory.Exists(Path.Combine(d, "list")));

        (rc, o, _) = Yp.Run("import", Yp.Gta, Path.Combine(d, "stock"));
        Assert.Equal(0, rc);
        Assert.Contains("keys from GTA5.exe", o);
        Assert.Contains(@"bloodfx.dat <- update.rpf\common\data\effects\bloodfx.dat", o);
        Assert.True(File.Exists(Path.Combine(d, "stock", "textures", "blood_splat.dds")));
        Assert.StartsWith("# stand-in bloodfx.dat", File.ReadAllText(Path.Combine(d, "stock", "bloodfx.dat")));

        (rc, o, _) = Yp.Run("import", Yp.Gta, Path.Combine(d, "dlc"), @"dlcpacks\mpheist\dlc.rpf\x64\data\effects\ptfx\scr_heist.ypt");
        Assert.Equal(0, rc);
        Assert.Contains(@"stock dlcpacks\mpheist\dlc.rpf\x64\data\effects\ptfx\scr_heist.ypt: effects=1", o);
    }

    [Fact]
    public void ReadsEnhancedInstallsAndFailsWithoutCoreYpt()
    {
        string enhanced = Yp.Temp();
        foreach (var f in Directory.GetFiles(Yp.Gta, "*", SearchOption.AllDirectories))
        {
            // Copies the whole install but renames GTA5.exe to gta5_enhanced.exe, so the key
            // source line must name the renamed executable.
            var to = Path.Combine(enhanced, Path.GetRelativePath(Yp.Gta, f).Replace("GTA5.exe", "gta5_enhanced.exe"));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!); File.Copy(f, to);
        }
        var (rc, o, _) = Yp.Run("import", enhanced, Path.Combine(enhanced, "out"));
        Assert.Equal(0, rc);
        Assert.Contains("keys from gta5_enhanced.exe", o);

        (rc, o, _) = Yp.Run("import", Yp.BareInstall(), Path.Combine(enhanced, "none"));
        Assert.Equal(3, rc);
        Assert.Contains("ERR core.ypt not found", o);
    }

    [Fact]
    public void FindsEffectsByName()
    {
        // Names are comma-separated. Each HIT line gives the file, its effect count and the
        // matched name, and FINDFX DONE must be the last line.
        var (rc, o, _) = Yp.Run("findfx", Yp.Gta, "blood_mist,scr_heist_sparks");
        Assert.Equal(0, rc);
        Assert.Contains(@"HIT update.rpf\x64\patch\data\effects\ptfx.rpf\core.ypt effects=3 :: blood_mist", o);
        Assert.Contains(@"HIT dlcpacks\mpheist\dlc.rpf\x64\data\effects\ptfx\scr_heist.ypt effects=1 :: scr_heist_sparks", o);
        Assert.EndsWith("FINDFX DONE", o.Trim());
    }
}
