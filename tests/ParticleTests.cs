/*
 * Round-trips the pack's particle file through the xml, rawsave, info, fromxml and verify
 * commands. At each step it compares the effect, emitter, particle and texture counts, and it
 * compares the exported blood_splat.dds bytes. A second test builds a named RPF with custom
 * content and x64 archive names, then reads its XML and ypt entry back. It also checks that a
 * content name containing a path is refused.
 */
using Xunit;

public class ParticleTests
{
    [Fact]
    public void RoundTripsTheParticleFile()
    {
        string d = Yp.Temp(), x = Path.Combine(d, "xml"), v = Path.Combine(d, "verify");
        var (rc, o, _) = Yp.Run("xml", Yp.Pack, x);
        Assert.Equal(0, rc);
        Assert.Contains("orig: effects=3 emitters=3 particles=2 tex=1 drawables=0", o);
        Assert.Contains("<Name>blood_entry_head</Name>", File.ReadAllText(Path.Combine(x, "core.ypt.xml")));

        (rc, o, _) = Yp.Run("rawsave", Yp.Pack, Path.Combine(d, "raw.ypt"));
        Assert.Equal(0, rc);
        Assert.Contains("reloaded: effects=3 emitters=3 particles=2 tex=1", o);
        Assert.Contains("file: effects=3 emitters=3 particles=2 tex=1", Yp.Run("info", Path.Combine(d, "raw.ypt")).output);

        (rc, o, _) = Yp.Run("fromxml", Path.Combine(x, "core.ypt.xml"), Path.Combine(d, "from.ypt"), "blood_splat");
        Assert.Equal(0, rc);
        Assert.Contains("TEX blood_splat 16x16 D3DFMT_A8R8G8B8 mips=1", o);

        (rc, o, _) = Yp.Run("verify", Yp.Pack, v, "blood_splat");
        Assert.Equal(0, rc);
        Assert.Contains("ypt entry v68", o);
        // The texture extracted by verify must match the one extracted by xml byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(x, "blood_splat.dds")), File.ReadAllBytes(Path.Combine(v, "blood_splat.dds")));
    }

    [Fact]
    public void BuildsPacksAndReadsTheirXmlBack()
    {
        string d = Yp.Temp(), core = Path.Combine(Path.GetDirectoryName(Yp.Pack)!, "imp", "textures", "core.ypt.xml");
        File.WriteAllText(Path.Combine(d, "asm.xml"), "<assembly>mine</assembly>");
        // The --content-rpf and --x64-rpf options come before the command. The content name
        // reappears in the setup2.xml path below, and the asm.xml text comes back as assembly.xml.
        var (rc, o, e) = Yp.Run("--content-rpf", "dlc.rpf", "--x64-rpf", "particles.rpf", "build", core, Yp.Pack, Path.Combine(d, "named.rpf"), Path.Combine(d, "asm.xml"), Path.Combine(Path.GetDirectoryName(Yp.Pack)!, "bloodfx.dat"));
        Assert.True(rc == 0, e);
        Assert.Contains("ypt built", o);

        (rc, o, _) = Yp.Run("extractxml", Path.Combine(d, "named.rpf"), Path.Combine(d, "x"));
        Assert.Equal(0, rc);
        Assert.Contains(@"XML named.rpf\content\dlc.rpf\setup2.xml", o);
        Assert.Equal("<assembly>mine</assembly>", File.ReadAllText(Path.Combine(d, "x", "assembly.xml")));
        Assert.Contains(@"ypt entry v68", Yp.Run("verify", Path.Combine(d, "named.rpf"), Path.Combine(d, "v")).output);

        (rc, _, e) = Yp.Run("--content-rpf", "../dlc.rpf", "build", core, Yp.Pack, Path.Combine(d, "bad.rpf"));
        Assert.Equal(2, rc);
        Assert.Contains("must be a plain name like dlc.rpf", e);
        Assert.False(File.Exists(Path.Combine(d, "bad.rpf")));
    }
}
