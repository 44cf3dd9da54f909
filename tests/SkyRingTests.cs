/*
 * Tests the sky-ring command in its --stock, --clouds, --job and --inspect modes. Job builds a job
 * file from textures written by export-sky, requesting a logo, blanked cloud hat files, cloud XML
 * and a far ring. The build test then checks report.json, the ring radius read back by --inspect,
 * and the first four bytes of several outputs. A last test forces key loading to fail.
 */
using System.Text.Json;
using Xunit;

public class SkyRingTests
{
    [Fact]
    public void ListsTheStockHatsAndClouds()
    {
        string d = Yp.Temp();
        var (rc, o, _) = Yp.Run("sky-ring", "--stock", Yp.Gta);
        Assert.Equal(0, rc);
        // Without --out the stock listing is printed as JSON keyed by file name. With --out only a
        // SKY-RING STOCK count line is printed.
        var rain = JsonDocument.Parse(o).RootElement.GetProperty("cloudhat_rain_a.ydr");
        Assert.Equal("skyhat_rain02_ap,skyhat_rain02_n2", rain.GetProperty("samplers").GetString());
        Assert.Equal(36, rain.GetProperty("stride").GetInt32());
        Assert.Equal("SKY-RING STOCK 2", Yp.Run("sky-ring", "--stock", Yp.Gta, "--out", Path.Combine(d, "stock.json")).output.Trim());
        Assert.True(File.Exists(Path.Combine(d, "stock.json")));

        (rc, o, _) = Yp.Run("sky-ring", "--clouds", Yp.Gta);
        Assert.Equal(0, rc);
        Assert.Contains("<Probability value=\"0.8\" />", o);   // update.rpf's copy, not common.rpf's
        // With --out, the written clouds file must equal the text printed without it.
        Yp.Run("sky-ring", "--clouds", Yp.Gta, "--out", Path.Combine(d, "clouds.xml"));
        Assert.Equal(o, File.ReadAllText(Path.Combine(d, "clouds.xml")));
    }

    static string Job(string d)
    {
        string dds = Path.Combine(d, "dds"), sky = Path.Combine(d, "sky");
        Assert.Equal(0, Yp.Run("export-sky", "--gta-dir", Yp.Gta, "--out", sky).rc);
        Directory.CreateDirectory(dds);
        // The moon and starfield textures from the sky export serve as the ap and n2 images named
        // in the job.
        File.Copy(Path.Combine(sky, "skydome", "moon.dds"), Path.Combine(dds, "ap.dds"));
        File.Copy(Path.Combine(sky, "skydome", "starfield.dds"), Path.Combine(dds, "n2.dds"));
        string job = Path.Combine(d, "job.json");
        File.WriteAllText(job, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["outDir"] = Path.Combine(d, "out"), ["ddsDir"] = dds, ["gtaDir"] = Yp.Gta, ["ap"] = "ap.dds", ["n2"] = "n2.dds", ["uv"] = "lock",
            ["params"] = new Dictionary<string, float[]> { ["gCloudColor"] = new[] { 1f, 0.5f, 0.5f, 1f } },
            ["logo"] = new[] { new Dictionary<string, object> { ["file"] = "mm_logo.ydr", ["name"] = "mm_logo", ["kx"] = 2, ["kz"] = 1, ["cz"] = 10 } },
            ["blankYdr"] = new[] { "cloudhat_cirrus_a.ydr" }, ["blankYtd"] = new[] { "cloudhat_cirrus.ytd" },
            ["skydome"] = Path.Combine(sky, "skydome.ytd"), ["cloudsXml"] = true,
            ["farRing"] = new Dictionary<string, object> { ["name"] = "mm_ring", ["radius"] = 3000, ["lod"] = 20000, ["centre"] = new[] { 0, 0, 500 } },
        }));
        return job;
    }

    [Fact]
    public void BuildsLogosBlankPlatesAndTheFarRing()
    {
        string d = Yp.Temp(), o2 = Path.Combine(d, "out");
        var (rc, o, e) = Yp.Run("sky-ring", "--job", Job(d));
        Assert.True(rc == 0, e);
        Assert.Contains("SKY-RING OK", o);
        var report = Yp.Json(Path.Combine(o2, "report.json"));
        Assert.Equal(1, report.GetProperty("farRing").GetProperty("entities").GetInt32());
        // The ring's bounding box bbMax x, doubled, must be about 6000, twice the requested 3000
        // radius.
        Assert.Equal(6000f, report.GetProperty("farRing").GetProperty("bbMax")[0].GetSingle() * 2, 1f);
        Assert.True(report.GetProperty("clouds.xml").GetBoolean());
        var logo = report.GetProperty("mm_logo.ydr");
        // The gCloudColor values given under params must be copied unchanged into the logo
        // material.
        Assert.Equal(new[] { 1f, 0.5f, 0.5f, 1f }, logo.GetProperty("material").GetProperty("gCloudColor").EnumerateArray().Select(x => x.GetSingle()));
        Assert.Equal(100f, logo.GetProperty("rings")[0][2].GetSingle(), 0.01f);   // the outer ring, radius 50 scaled by kx 2

        var inspect = JsonDocument.Parse(Yp.Run("sky-ring", "--inspect", Path.Combine(o2, "mm_ring.ydr")).output).RootElement;
        // Inspecting the written ring drawable must give back the 3000 radius in its first ring.
        Assert.Equal(3000f, inspect.GetProperty("rings")[0][2].GetSingle(), 0.5f);
        foreach (var f in new[] { "mm_ring.ytyp", "mm_ring.ymap", "cloudhat_cirrus_a.ydr", "cloudhat_cirrus.ytd" })
            Assert.Equal(0x37435352u, BitConverter.ToUInt32(File.ReadAllBytes(Path.Combine(o2, f)), 0));
    }

    [Fact]
    public void FailsWhenTheKeysDoNotLoad()
    {
        string d = Yp.Temp();
        // MM_SKY_RING_KEYS=fail makes key loading fail, and the command returns 43 with the
        // sky_ring_failed message.
        var (rc, _, e) = Yp.RunEnv(new() { ["MM_SKY_RING_KEYS"] = "fail" }, "sky-ring", "--job", Job(d));
        Assert.Equal(43, rc);
        Assert.Contains("yptool: error: sky_ring_failed: Couldn't load the GTA encryption keys from your install.", e);
    }
}
