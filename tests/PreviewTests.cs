/*
 * Tests the preview exports, which write GLB files carrying a modmaker manifest in the first
 * scene's extras. It covers the ped with its fall clip or a bind-pose fallback, pistols and the
 * aiming shooter, and the cached export-preview run. It also covers the fall and aim clip scans,
 * and per-asset failures recorded in export-status.json with distinct return codes.
 */
using System.Text.Json;
using Xunit;

public class PreviewTests
{
    /// <summary>
    /// Every export stores its manifest under scenes[0].extras.modmaker, so the tests read asset
    /// details from there instead of from GLB nodes.
    /// </summary>
    static JsonElement Manifest(JsonElement glb) => glb.GetProperty("scenes")[0].GetProperty("extras").GetProperty("modmaker");

    [Fact]
    public void ExportsThePedWithItsFall()
    {
        string d = Yp.Temp();
        var (rc, o, e) = Yp.Run("export-ped", "--gta-dir", Yp.Gta, "--out", d);
        Assert.True(rc == 0, e);
        var glb = Yp.Glb(Path.Combine(d, "ped.glb"));
        // The skin must have 24 joints and the fall clip 46 frames. The head centre's second
        // coordinate only has to fall within 1.4 to 2.
        Assert.Equal(24, glb.GetProperty("skins")[0].GetProperty("joints").GetArrayLength());
        Assert.Equal("random@drunk_driver_1/drunk_fall_over", glb.GetProperty("animations")[0].GetProperty("name").GetString());
        var m = Manifest(glb);
        Assert.Equal("SKEL_Head", m.GetProperty("headBone").GetProperty("name").GetString());
        Assert.InRange(m.GetProperty("headBone").GetProperty("headCenterM")[1].GetSingle(), 1.4f, 2f);
        Assert.Equal("fall", m.GetProperty("clip").GetProperty("kind").GetString());
        Assert.Equal(46, m.GetProperty("clip").GetProperty("frames").GetInt32());
        Assert.True(Yp.Result(o, "ped").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void ExportsTheBindPoseWhenNoFallDecodes()
    {
        string d = Yp.Temp();
        // TALLARIA_TEST_NO_FALL makes the fall clip fail to decode. The export still returns 0,
        // with a warning, no animations array, a bind-pose clip kind and ped_clip_failed in the
        // status file.
        var (rc, _, e) = Yp.RunEnv(new() { ["TALLARIA_TEST_NO_FALL"] = "1" }, "export-ped", "--gta-dir", Yp.Gta, "--out", d);
        Assert.Equal(0, rc);
        Assert.Contains("yptool: warning: ped_clip_failed: a_m_y_business_01 exported without a fall clip", e);
        var glb = Yp.Glb(Path.Combine(d, "ped.glb"));
        Assert.False(glb.TryGetProperty("animations", out _));
        Assert.Equal("bind-pose", Manifest(glb).GetProperty("clip").GetProperty("kind").GetString());
        Assert.Equal("ped_clip_failed", Yp.Json(Path.Combine(d, "export-status.json")).GetProperty("ped").GetProperty("code").GetString());
    }

    [Fact]
    public void ExportsWeaponsAndTheShooter()
    {
        string d = Yp.Temp();
        Assert.Equal(0, Yp.Run("export-pistol", "--gta-dir", Yp.Gta, "--out", d).rc);
        var w = Manifest(Yp.Glb(Path.Combine(d, "pistol.glb"))).GetProperty("weapon");
        Assert.Equal("Gun_GripR", w.GetProperty("gripBone").GetString());
        // The default pistol has its own tip, while w_pi_combatpistol below must fall back. Each
        // weapon is written to a GLB named after it.
        Assert.False(w.GetProperty("fallbackTip").GetBoolean());

        Assert.Equal(0, Yp.Run("export-pistol", "--weapon", "w_pi_combatpistol", "--gta-dir", Yp.Gta, "--out", d).rc);
        Assert.True(Manifest(Yp.Glb(Path.Combine(d, "w_pi_combatpistol.glb"))).GetProperty("weapon").GetProperty("fallbackTip").GetBoolean());

        var (rc, o, e) = Yp.Run("export-shooter", "--gta-dir", Yp.Gta, "--out", d);
        Assert.True(rc == 0, e);
        var s = Manifest(Yp.Glb(Path.Combine(d, "shooter.glb"))).GetProperty("shooter");
        Assert.Equal("combat@aim_variations@1h@gang/aim_variation_a", s.GetProperty("clipName").GetString());
        // The aim error must stay between 0 and 5. The RESULT line shows - for the assets this
        // command did not export.
        Assert.InRange(s.GetProperty("aimErrorDeg").GetSingle(), 0f, 5f);
        Assert.Contains("RESULT rc=0 ped=- pistol=- shooter={", o);
    }

    [Fact]
    public void ExportPreviewIsServedFromTheCache()
    {
        string d = Yp.Temp();
        // The first run writes all three GLBs. A second run reports them as CACHED and performs no
        // ped export, while --force rebuilds with no cache hits.
        Assert.Equal(0, Yp.Run("export-preview", "--gta-dir", Yp.Gta, "--out", d).rc);
        foreach (var f in new[] { "ped.glb", "pistol.glb", "shooter.glb" }) Assert.True(File.Exists(Path.Combine(d, f)));
        var (_, o, _) = Yp.Run("export-preview", "--gta-dir", Yp.Gta, "--out", d);
        Assert.Contains("CACHED ped.glb", o);
        Assert.Contains("CACHED shooter.glb", o);
        Assert.DoesNotContain("PED-OK", o);
        (_, o, _) = Yp.Run("export-preview", "--gta-dir", Yp.Gta, "--out", d, "--force");
        Assert.Contains("PED-OK", o);
        Assert.DoesNotContain("CACHED", o);
    }

    [Fact]
    public void ScansFallAndAimClips()
    {
        string d = Yp.Temp();
        Assert.Equal(0, Yp.Run("scan-clips", "--gta-dir", Yp.Gta, "--out", d).rc);
        var clips = Yp.Json(Path.Combine(d, "clip-scan.json"));
        // Exactly one fall clip passes, and it is listed first. In the aim scan the first clip
        // passes and the second fails.
        Assert.Equal("move_fall/fall_over_back", clips[0].GetProperty("dict").GetString() + "/" + clips[0].GetProperty("clip").GetString());
        Assert.True(clips[0].GetProperty("pass").GetBoolean());
        Assert.Equal(1, clips.EnumerateArray().Count(c => c.GetProperty("pass").GetBoolean()));

        Assert.Equal(0, Yp.Run("scan-aim", "--gta-dir", Yp.Gta, "--out", d).rc);
        var aims = Yp.Json(Path.Combine(d, "aim-scan.json"));
        Assert.Equal("aim_variation_a", aims[0].GetProperty("clip").GetString());
        Assert.True(aims[0].GetProperty("pass").GetBoolean());
        Assert.False(aims[1].GetProperty("pass").GetBoolean());
    }

    [Fact]
    public void FailsPerAssetWithStatus()
    {
        // Missing arguments give return code 2. The error is recorded per asset in the RESULT
        // output, and in export-status.json when --out is known.
        var (rc, o, e) = Yp.Run("export-ped", "--gta-dir", Yp.Gta);
        Assert.Equal(2, rc);
        Assert.Contains("--out <preview folder> is required", e);
        Assert.Equal("ped_export_failed", Yp.Result(o, "ped").GetProperty("code").GetString());

        string d = Yp.Temp();
        (rc, _, _) = Yp.Run("export-pistol", "--out", d);
        Assert.Equal(2, rc);
        Assert.Equal("--gta-dir <GTA V folder> is required", Yp.Json(Path.Combine(d, "export-status.json")).GetProperty("pistol").GetProperty("message").GetString());

        (rc, _, e) = Yp.Run("export-preview", "--gta-dir", d, "--out", d);
        Assert.Equal(32, rc);
        Assert.Contains("not a GTA V folder (no GTA5.exe)", e);
        (rc, _, _) = Yp.Run("export-shooter", "--gta-dir", d, "--out", d);
        Assert.Equal(33, rc);
        Assert.Equal("shooter_export_failed", Yp.Json(Path.Combine(d, "export-status.json")).GetProperty("shooter").GetProperty("code").GetString());

        (rc, _, e) = Yp.Run("export-ped", "--gta-dir", Yp.BareInstall(), "--out", d);
        Assert.Equal(30, rc);
        Assert.Contains("yptool: error: ped_export_failed: ped model not found in your GTA V: a_m_y_business_01.yft", e);
    }
}
