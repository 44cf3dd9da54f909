/*
 * Exercises effect export from a mod pack and the BloodFx parsing and preview helpers behind it.
 * The export tests check the files written to the output folder and the per-asset result in the
 * output. Adding --gta-dir adds the game's decal table rows to decals.json. The unit tests pass
 * small bloodfx.dat texts to BloodFx.Parse through the Parse helper. They check which rows,
 * sections and columns are kept, how Row splits numbers from FX names, and which table Preview
 * chooses.
 */
using System.Text.Json.Nodes;
using Xunit;

public class EffectsTests
{
    [Fact]
    public void ExportsEffectsFromAPackAndItsBloodFx()
    {
        string d = Yp.Temp();
        var (rc, o, e) = Yp.Run("export-effects", "--pack", Yp.Pack, "--out", d);
        Assert.True(rc == 0, e);
        var play = Yp.Json(Path.Combine(d, "preview.json")).GetProperty("play");
        Assert.Equal("blood_entry_head", play[0].GetProperty("effect").GetString());
        Assert.True(play[0].GetProperty("inPack").GetBoolean());
        Assert.Equal("size", play[0].GetProperty("evolutionsOnEffect")[1].GetString());
        Assert.Equal("blood_exit_head", play[1].GetProperty("effect").GetString());
        var ev = Yp.Json(Path.Combine(d, "evolutions.json"))[0];
        Assert.Equal("blood_entry_head/0", ev.GetProperty("event").GetString());
        Assert.Equal("size", ev.GetProperty("evolvedTargets")[0].GetProperty("evolution").GetString());
        Assert.Equal(1017, Yp.Json(Path.Combine(d, "particles.json")).GetProperty("blood_drops").GetProperty("AllBehaviours").GetProperty("Decal").GetProperty("DecalID").GetInt32());
        Assert.True(Yp.Result(o, "effects").GetProperty("ok").GetBoolean());

        (rc, o, _) = Yp.Run("export-effects", "--pack", Yp.Pack, "--out", d, "--gta-dir", Yp.Gta);
        Assert.Equal(0, rc);
        var decals = Yp.Json(Path.Combine(d, "decals.json"));
        Assert.Equal("1017", decals.GetProperty("decalIds")[0].GetString());
        var rows = decals.GetProperty("gameTable").GetProperty(@"update\update.rpf\common\data\effects\decals.dat").GetProperty("rowsWithIds");
        Assert.StartsWith("1017 blood_splat_a", rows[0].GetString());
        Assert.Equal(6, rows.GetArrayLength());
    }

    [Fact]
    public void FailsWithoutAPack()
    {
        string d = Yp.Temp();
        var (rc, o, e) = Yp.Run("export-effects", "--out", d);
        Assert.Equal(2, rc);
        Assert.Contains("yptool: error: effects_export_failed: --pack <mod.rpf> is required", e);
        Assert.Equal("effects_export_failed", Yp.Result(o, "effects").GetProperty("code").GetString());
        Assert.False(Yp.Json(Path.Combine(d, "export-status.json")).GetProperty("effects").GetProperty("ok").GetBoolean());
    }

    /// <summary>
    /// Writes the text to a fresh bloodfx.dat and parses it. The null-forgiving operator assumes
    /// the file exists, unlike the missing-file case below, which expects null.
    /// </summary>
    static BloodFx.Dat Parse(string text)
    {
        string f = Path.Combine(Yp.Temp(), "bloodfx.dat");
        File.WriteAllText(f, text);
        return BloodFx.Parse(f)!;
    }

    [Fact]
    public void ParseKeepsTheVersionSectionsAndFirstRows()
    {
        // Only lines between a _START/_END pair are kept, and TABLE_ sections and _INFO sections
        // go to separate maps. HEAD outside is dropped, the second HEAD row in DEAD loses to the
        // first, and SOLO with no values is not stored. The version stays 2.1 even though 3.0
        // appears later.
        var d = Parse("# c\n2.1\nHEAD outside\nBLOODFX_TABLE_DEAD_START\nHEAD A B\nHEAD C D\nSOLO\nBLOODFX_TABLE_DEAD_END\n3.0\nBLOODFX_EXIT_INFO_START\nR 1 2\nBLOODFX_EXIT_INFO_END\n");
        Assert.Equal("2.1", d.Version);
        Assert.Equal(new[] { "A", "B" }, d.Tables["DEAD"]["HEAD"]);
        Assert.Single(d.Tables["DEAD"]);
        Assert.Equal(new[] { "1", "2" }, d.Info["EXIT_INFO"]["R"]);
        Assert.Null(BloodFx.Parse(Path.Combine(Yp.Temp(), "none.dat")));
    }

    [Fact]
    public void RowReadsNumbersThenFxColumns()
    {
        // A full row is 33 numeric columns followed by FX names and trailing values. A dash means
        // no effect and comes back null, 0.5 lands in sizeEvo, and the last two tokens form the
        // two-item bloodDamage array.
        var full = BloodFx.Row(Enumerable.Repeat("1", 33).Concat(new[] { "fx_a", "-", "fx_c", "fx_d", "0.5", "0.9", "dmg", "-" }).ToArray())!;
        Assert.Null(full["parseWarning"]);
        Assert.Equal("fx_a", (string?)full["fxBody"]);
        Assert.Null(full["fxBodyArmour"]);
        Assert.Equal(0.5, (double)full["sizeEvo"]!);
        Assert.Equal(2, full["bloodDamage"]!.AsArray().Count);

        // A short row still parses. The first non-numeric token ends the number run, the warning
        // reports the 2 numbers found, and the second number, 1017, is read as decalSplatNorm.
        var shortRow = BloodFx.Row(new[] { "1", "1017", "fx_a" })!;
        Assert.Equal("expected 33 numbers before FX_SYSTEM, found 2", (string?)shortRow["parseWarning"]);
        Assert.Equal(1017.0, (double)shortRow["decalSplatNorm"]!);
        Assert.Equal("fx_a", (string?)shortRow["fxBody"]);
    }

    [Fact]
    public void PreviewTakesTheDeadMpRowElseDead()
    {
        // Builds a HEAD line whose 24 values all equal the given id, so the table that was chosen
        // shows up directly as rowId.
        string head(string id) => "HEAD " + string.Join(" ", Enumerable.Repeat(id, 24));
        var eff = new JsonObject { ["fx_a"] = new JsonObject() };
        // With both DEAD_MP and DEAD tables present, the MP row wins. A predicate that accepts
        // every name keeps pack membership out of the choice.
        var mp = BloodFx.Preview(Parse($"1.0\nBLOODFX_TABLE_DEAD_MP_START\n{head("MP_ID")}\nBLOODFX_TABLE_DEAD_MP_END\nBLOODFX_TABLE_DEAD_START\n{head("SP_ID")}\nBLOODFX_TABLE_DEAD_END\n"), n => true, eff);
        Assert.Equal("MP_ID", (string?)mp["rowId"]);
        // Without DEAD_MP the DEAD row is used, and its id SP_ID finds the ENTRY_INFO row whose
        // fx_a is played. Passing eff.ContainsKey marks fx_a as inPack.
        var sp = BloodFx.Preview(Parse($"1.0\nBLOODFX_TABLE_DEAD_START\n{head("SP_ID")}\nBLOODFX_TABLE_DEAD_END\nBLOODFX_ENTRY_INFO_START\nSP_ID 1 fx_a\nBLOODFX_ENTRY_INFO_END\n"), eff.ContainsKey, eff);
        Assert.Equal("SP_ID", (string?)sp["rowId"]);
        Assert.Equal("fx_a", (string?)sp["play"]![0]!["effect"]);
        Assert.True((bool)sp["play"]![0]!["inPack"]!);
        // No ALIVE table was given, so its lookup entry is null.
        Assert.Null(mp["headRowLookup"]!["ALIVE"]);
    }
}
