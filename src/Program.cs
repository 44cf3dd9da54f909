/*
 * Command-line harness that dispatches on its first argument to work with particle-effect
 * resources (.ypt) and the RPF archives that hold them. It can export to XML, rebuild from XML,
 * pack a three-level nested archive, verify one, import stock files from a game install, and
 * search effect names. Most modes scan an archive's structure, then walk it recursively through
 * Children, using ScanGuard to skip unusable archives and nameless entries. The import and findfx
 * modes call Keys before opening any install archive. Run returns 0 except when import cannot find
 * its .ypt, which returns 3.
 */
using System.Runtime.Loader;
using System.IO.Compression;
using CodeWalker.GameFiles;
using CodeWalker.Utils;

// Round-trip harness for CodeWalker.Core.dll (run under .NET 8).
// Verifies YPT read -> RPF pack -> RPF parse -> decompress -> YPT read.

internal static class YptTool
{
    // Normalize texture properties by reflection (CW 0.9.x SharpDX vs 1.3 Vortice).
    static string Tx(object t)
    {
        // Reads properties by name through reflection, so a property that is missing yields null
        // and prints as empty. The result has the form "WxH Format mips=N".
        var ty = t.GetType();
        object? G(string n) => ty.GetProperty(n)?.GetValue(t);
        return $"{G("Width")}x{G("Height")} {G("Format")} mips={G("Levels")}";
    }

    internal static void Keys(string root, bool gen9)
    {
        // Tries the three-argument LoadFromPath overload first, passing null as its last string.
        // If that overload is absent, it falls back to the two-argument one. The fallback has no
        // gen9 flag, so a gen9 request is refused rather than loaded with the wrong keys.
        var m = typeof(GTA5Keys).GetMethod("LoadFromPath",
            new[] { typeof(string), typeof(bool), typeof(string) });
        if (m != null) { m.Invoke(null, new object?[] { root, gen9, null }); return; }
        var m2 = typeof(GTA5Keys).GetMethod("LoadFromPath",
            new[] { typeof(string), typeof(string) }) ?? throw new MissingMethodException("CodeWalker.GameFiles.GTA5Keys", "LoadFromPath");
        if (gen9) throw new MissingMethodException(
            "this CodeWalker cannot read GTA V Enhanced (gta5_enhanced.exe); use a newer CodeWalker or the legacy GTA5.exe install");
        m2.Invoke(null, new object?[] { root, null });
    }

    internal static (RpfFile top, RpfFile inner, RpfResourceFileEntry ent) Open(string path)
    {
        // Progress messages are dropped and only scan errors are printed.
        var top = new RpfFile(System.IO.Path.GetFullPath(path), System.IO.Path.GetFileName(path));
        top.ScanStructure(s => { }, s => Console.WriteLine("ERR " + s));
        RpfFile? inner = null; RpfResourceFileEntry? ent = null;
        // Depth-first search in which each matching entry overwrites the previous one, so the last
        // .ypt visited wins. If nothing matches, inner and ent come back null.
        void Walk(RpfFile f)
        {
            if (!ScanGuard.Usable(f)) return;
            foreach (var e in f.AllEntries)
            {
                var nm = ScanGuard.Name(e);
                // The extension test is case-sensitive, and only resource entries qualify.
                if (nm != null && nm.EndsWith(".ypt") && e is RpfResourceFileEntry r) { inner = f; ent = r; }
            }
            if (f.Children != null)
                foreach (var c in f.Children) Walk(c);
        }
        Walk(top);
        return (top, inner!, ent!);
    }

    static void Summ(string tag, YptFile y)
    {
        // Every count is read through null-conditional access, so a missing dictionary prints an
        // empty value instead of throwing.
        var p = y.PtfxList;
        Console.WriteLine($"{tag}: effects={p.EffectRuleDictionary?.EffectRules?.data_items?.Length} " +
            $"emitters={p.EmitterRuleDictionary?.EmitterRules?.data_items?.Length} " +
            $"particles={p.ParticleRuleDictionary?.ParticleRules?.data_items?.Length} " +
            $"tex={p.TextureDictionary?.Textures?.data_items?.Length} drawables={p.DrawableDictionary?.Drawables?.data_items?.Length}");
    }

    static YptFile LoadYptFile(string f)
    {
        var b = File.ReadAllBytes(f);
        // The resource entry is built from the header of the still-compressed bytes before
        // decompression, because Load needs both the entry and the decompressed data.
        var ent = RpfFile.CreateResourceFileEntry(ref b, 0);
        b = ResourceBuilder.Decompress(b);
        var yf = new YptFile();
        yf.Load(b, ent);
        return yf;
    }

    // Candidate RPF archives: update/*.rpf first, then the root *.rpf,
    // then the dlcpacks folders. Gen8 or Gen9.
    internal static List<(string Path, string RelPath)> Rpfs(string root)
    {
        var res = new List<(string, string)>();
        if (Directory.Exists(System.IO.Path.Combine(root, "update")))
            foreach (var f in Directory.GetFiles(System.IO.Path.Combine(root, "update"), "*.rpf").OrderBy(x => x))
                res.Add((f, System.IO.Path.GetFileName(f)));
        foreach (var f in Directory.GetFiles(root, "*.rpf").OrderBy(x => x))
            res.Add((f, System.IO.Path.GetFileName(f)));
        foreach (var dp in new[] { System.IO.Path.Combine(root, "update", "x64", "dlcpacks"), System.IO.Path.Combine(root, "x64", "dlcpacks") })
            if (Directory.Exists(dp))
                foreach (var f in Directory.GetFiles(dp, "*.rpf", SearchOption.AllDirectories).OrderBy(x => x))
                    res.Add((f, "dlcpacks\\" + System.IO.Path.GetRelativePath(dp, f).Replace('/', '\\')));
        return res;
    }

    // Lower is preferred: update archives before others, patch paths first.
    internal static int PathPriority(string? p)
    {
        // Worked values: "update.rpf\x64\patch\..." gives 0+0=0, "update.rpf\x64\data\..." gives
        // 1, "x64a.rpf\patch\..." gives 10, anything else gives 11, and null gives 99.
        if (p == null) return 99;
        p = p.ToLowerInvariant();
        return (p.StartsWith("update") ? 0 : 10) + (p.Contains("patch") ? 0 : 1);
    }

    public static int Run(string[] a)
    {
        // No argument count is checked, so each mode indexes a[] directly.
        if (a[0] == "xml")
        {
            var (top, inner, ent) = Open(a[1]);
            // Extracts the .ypt from its containing archive, loads it, prints counts, and writes
            // XML into the a[2] folder.
            var b = inner.ExtractFile(ent);
            var yf = new YptFile();
            yf.Load(b, ent);
            Summ("orig", yf);
            Directory.CreateDirectory(a[2]);
            File.WriteAllText(System.IO.Path.Combine(a[2], "core.ypt.xml"), YptXml.GetXml(yf, a[2]));
        }
        else if (a[0] == "rawsave")
        {
            // load orig ypt from rpf, save, write raw bytes
            var (top, inner, ent) = Open(a[1]);
            var yf = new YptFile();
            yf.Load(inner.ExtractFile(ent), ent);
            // The saved bytes are reloaded through LoadYptFile, the same header-parse and
            // decompress path used for standalone files, which checks that Save output is
            // readable.
            var outb = yf.Save();
            File.WriteAllBytes(a[2], outb);
            Console.WriteLine($"orig entry size {ent.FileSize} saved {outb.Length}");
            var yf2 = LoadYptFile(a[2]);
            Summ("reloaded", yf2);
        }
        else if (a[0] == "fromxml")
        {
            // The XML file's own directory is handed to GetYpt together with the XML text. The
            // name is then set to core.ypt before saving.
            var yf = XmlYpt.GetYpt(File.ReadAllText(a[1]), System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(a[1]))!);
            yf.Name = "core.ypt";
            var outb = yf.Save();
            File.WriteAllBytes(a[2], outb);
            Console.WriteLine($"saved {outb.Length}");
            var yf2 = LoadYptFile(a[2]);
            Summ("reloaded", yf2);
            foreach (var t in yf2.PtfxList.TextureDictionary.Textures.data_items)
                if (a.Length > 3 && a.Skip(3).Contains(t.Name))
                {
                    File.WriteAllBytes("/tmp/chk_" + t.Name + ".dds", DDSIO.GetDDSFile(t));
                    Console.WriteLine("TEX " + t.Name + " " + Tx(t));
                }
        }
        else if (a[0] == "build")
        {
            // build <core.xml> <orig.rpf> <out.rpf> [assembly.xml] [bloodfx.dat]
            var yf = XmlYpt.GetYpt(File.ReadAllText(a[1]), System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(a[1]))!);
            yf.Name = "core.ypt";
            var ypt = yf.Save();
            // Bytes 4 to 7 of the built resource are printed as its version.
            Console.WriteLine($"ypt built {ypt.Length} bytes, version {BitConverter.ToUInt32(ypt, 4)}");
            var top = Open(a[2]).top;
            // Returns the bytes of the last file entry whose name matches exactly, or null if
            // there is none.
            byte[] Get(string name) { byte[]? res = null; void Walk(RpfFile f) { if (!ScanGuard.Usable(f)) return; foreach (var e in f.AllEntries) { var nm = ScanGuard.Name(e); if (e is RpfFileEntry fe && nm == name) res = f.ExtractFile(fe); } if (f.Children != null) foreach (var c in f.Children) Walk(c); } Walk(top); return res!; }
            var assembly = a.Length > 4 ? File.ReadAllBytes(a[4]) : Get("assembly.xml");
            var content = Get("content.xml");
            var setup2 = Get("setup2.xml");
            // RpfFile.CreateNew needs real file paths: pack into a temp dir, copy out
            var tmp = System.IO.Path.GetFullPath(a[3]) + ".tmpdir";
            Directory.CreateDirectory(tmp);
            // Deletes any stale file so CreateNew starts from an empty archive. The returned path
            // itself is not used.
            string Mk(string name) { var p = System.IO.Path.Combine(tmp, name); if (File.Exists(p)) File.Delete(p); return p; }
            // Builds the archive innermost first: l3 holds core.ypt, l2 embeds l3 under x64, and
            // l1 embeds l2 under content. Each level is read back as bytes only after its files
            // are added.
            Mk("l3.rpf"); RpfFile.CreateFile(RpfFile.CreateNew(tmp, "l3.rpf").Root, "core.ypt", ypt);
            var l3 = File.ReadAllBytes(System.IO.Path.Combine(tmp, "l3.rpf"));
            Mk("l2.rpf"); var l2f = RpfFile.CreateNew(tmp, "l2.rpf");
            RpfFile.CreateFile(l2f.Root, "content.xml", content);
            RpfFile.CreateFile(l2f.Root, "setup2.xml", setup2);
            RpfFile.CreateFile(RpfFile.CreateDirectory(l2f.Root, "x64"), Boot.X64Rpf, l3);
            var l2 = File.ReadAllBytes(System.IO.Path.Combine(tmp, "l2.rpf"));
            Mk("l1.rpf"); var l1f = RpfFile.CreateNew(tmp, "l1.rpf");
            RpfFile.CreateFile(l1f.Root, "assembly.xml", assembly);
            var c1 = RpfFile.CreateDirectory(l1f.Root, "content");
            RpfFile.CreateFile(c1, Boot.ContentRpf, l2);
            // The optional sixth argument adds bloodfx.dat next to the embedded content archive.
            if (a.Length > 5) RpfFile.CreateFile(c1, "bloodfx.dat", File.ReadAllBytes(a[5]));
            // Overwrites the output, then removes the scratch archives and folder.
            File.Copy(System.IO.Path.Combine(tmp, "l1.rpf"), a[3], true);
            foreach (var f in new[] { "l1.rpf", "l2.rpf", "l3.rpf" }) File.Delete(System.IO.Path.Combine(tmp, f));
            Directory.Delete(tmp, true);
            Console.WriteLine("wrote " + a[3] + " " + new FileInfo(a[3]).Length);
        }
        else if (a[0] == "verify")
        {
            var (top, inner, ent) = Open(a[1]);
            var yf = new YptFile();
            yf.Load(inner.ExtractFile(ent), ent);
            Summ("in-rpf ypt", yf);
            Console.WriteLine($"ypt entry v{ent.Version} size={ent.FileSize}");
            Directory.CreateDirectory(a[2]);
            // Texture names come from a[3] onward. Each listed texture is written into a[2] as DDS
            // next to the XML dump.
            foreach (var t in yf.PtfxList.TextureDictionary.Textures.data_items)
                if (a.Skip(3).Contains(t.Name))
                {
                    File.WriteAllBytes(System.IO.Path.Combine(a[2], t.Name + ".dds"), DDSIO.GetDDSFile(t));
                    Console.WriteLine("TEX " + t.Name + " " + Tx(t));
                }
            File.WriteAllText(System.IO.Path.Combine(a[2], "core.ypt.xml"), YptXml.GetXml(yf, ""));
        }
        else if (a[0] == "import")
        {
            var root = a[1];
            // Gen9 is chosen only when the enhanced executable exists and GTA5.exe does not, so an
            // install with both uses the legacy keys.
            var gen9 = File.Exists(System.IO.Path.Combine(root, "gta5_enhanced.exe")) && !File.Exists(System.IO.Path.Combine(root, "GTA5.exe"));
            Keys(root, gen9);
            Console.WriteLine("keys from " + (gen9 ? "gta5_enhanced.exe" : "GTA5.exe"));
            // Dlcpacks archives are skipped unless a[3] names a path inside that exact archive.
            // For example, "dlcpacks\pack\dlc.rpf\x64\core.ypt" starts with
            // "dlcpacks\pack\dlc.rpf\" and so selects only that archive. Both sides are lowercased
            // before comparing.
            var pickInDlc = a.Length > 3 && a[3].ToLowerInvariant().StartsWith("dlcpacks");
            var found = new List<(string? Rpf, RpfFile? File, RpfFileEntry? Entry)>();
            foreach (var (p, rel) in Rpfs(root))
            {
                if (!File.Exists(p)) continue;
                if (rel.StartsWith("dlcpacks") && !(pickInDlc && a[3].ToLowerInvariant().StartsWith(rel.ToLowerInvariant() + "\\"))) continue;
                var f = new RpfFile(p, rel);
                // An archive that fails to scan is reported and skipped, and the search continues.
                try { f.ScanStructure(s => { }, s => Console.WriteLine("ERR " + s)); }
                catch (Exception ex) { Console.WriteLine("ERR " + rel + " " + ex.Message); continue; }
                void Walk(RpfFile x)
                {
                    if (!ScanGuard.Usable(x)) return;
                    foreach (var e in x.AllEntries)
                    {
                        var nm = ScanGuard.Name(e);
                        var pth = ScanGuard.PathOf(e);
                        if (nm == null || pth == null) continue;
                        if (e is not RpfFileEntry ef) continue;
                        // Collects every core.ypt and bloodfx.dat, plus any entry whose path
                        // equals a[3] ignoring case. The list mode prints each find and exits at
                        // 220.
                        if (nm == "core.ypt" || nm == "bloodfx.dat" ||
                            (a.Length > 3 && pth.ToLowerInvariant() == a[3].ToLowerInvariant()))
                        {
                            found.Add((pth, x, ef));
                            if (a.Length > 3 && a[3] == "list") Console.WriteLine($"FOUND {pth} {ef.FileSize}");
                        }
                    }
                    if (x.Children != null) foreach (var c in x.Children) Walk(c);
                }
                Walk(f);
            }
            if (a.Length > 3 && a[3] == "list") return 0;
            Directory.CreateDirectory(a[2]);
            // Without a[3], the default patch path is used. The chosen .ypt must match pick
            // exactly after lowercasing.
            string? pick = a.Length > 3 ? a[3].ToLowerInvariant() : "update.rpf\\x64\\patch\\data\\effects\\ptfx.rpf\\core.ypt";
            var ypt = found.Where(x => x.Rpf != null && x.Entry != null && x.Entry.NameLower != null && x.Entry.NameLower.EndsWith(".ypt") &&
                (x.Rpf.ToLowerInvariant() == pick)
                ).FirstOrDefault();
            // When several copies exist, the lowest PathPriority wins. Ties keep scan order,
            // because OrderBy is stable.
            var bfx = found.Where(x => x.Rpf != null && x.Entry != null && x.Entry.NameLower == "bloodfx.dat")
                .OrderBy(x => PathPriority(x.Rpf)).FirstOrDefault();
            if (ypt.File == null) { Console.WriteLine("ERR core.ypt not found: " + pick); return 3; }
            var yf = new YptFile();
            yf.Load(ypt.File.ExtractFile(ypt.Entry!), (RpfResourceFileEntry)ypt.Entry!);
            Summ("stock " + ypt.Rpf, yf);
            var tdir = System.IO.Path.Combine(a[2], "textures");
            Directory.CreateDirectory(tdir);
            // The XML and the files GetXml writes into the folder it is given go into a textures
            // subfolder, while bloodfx.dat goes into a[2] itself.
            File.WriteAllText(System.IO.Path.Combine(tdir, "core.ypt.xml"), YptXml.GetXml(yf, tdir));
            if (bfx.File != null)
            {
                var b = bfx.File.ExtractFile(bfx.Entry!);
                File.WriteAllBytes(System.IO.Path.Combine(a[2], "bloodfx.dat"), b);
                Console.WriteLine("bloodfx.dat <- " + bfx.Rpf);
            }
            Console.WriteLine("IMPORT OK " + a[2]);
        }
        else if (a[0] == "shell")
        {
            // Builds a minimal RPF:
            // root/assembly.xml + root/content/{content.xml, setup2.xml}.
            var outp = a[1];
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(outp))!;
            var name = System.IO.Path.GetFileName(outp);
            // The old output is removed so CreateNew writes a fresh archive. Arguments a[2] to
            // a[4] supply assembly.xml, content.xml and setup2.xml.
            if (File.Exists(outp)) File.Delete(outp);
            var rpf = RpfFile.CreateNew(dir, name);
            RpfFile.CreateFile(rpf.Root, "assembly.xml", File.ReadAllBytes(a[2]));
            var content = RpfFile.CreateDirectory(rpf.Root, "content");
            RpfFile.CreateFile(content, "content.xml", File.ReadAllBytes(a[3]));
            RpfFile.CreateFile(content, "setup2.xml", File.ReadAllBytes(a[4]));
            Console.WriteLine("wrote " + outp);
        }
        else if (a[0] == "extractxml")
        {
            var (top, _, _) = Open(a[1]);
            Directory.CreateDirectory(a[2]);
            void Walk(RpfFile f)
            {
                if (!ScanGuard.Usable(f)) return;
                foreach (var e in f.AllEntries)
                {
                    var nm = ScanGuard.Name(e);
                    var pth = ScanGuard.PathOf(e);
                    if (nm == null || pth == null) continue;
                    if (e is not RpfFileEntry fe) continue;
                    // Files are written by bare name, so copies from different folders overwrite
                    // each other and the last one visited is kept.
                    if (nm == "assembly.xml" || nm == "content.xml" || nm == "setup2.xml")
                    {
                        File.WriteAllBytes(System.IO.Path.Combine(a[2], nm), f.ExtractFile(fe));
                        Console.WriteLine("XML " + pth);
                    }
                }
                if (f.Children != null) foreach (var c in f.Children) Walk(c);
            }
            Walk(top);
        }
        else if (a[0] == "findfx")
        {
            var root = a[1];
            // Effect names are given comma-separated and must match exactly.
            var want = new HashSet<string>(a[2].Split(','));
            // Keys are always requested without gen9 here. Unlike import, this mode scans every
            // dlcpacks archive.
            Keys(root, false);
            foreach (var (p, rel) in Rpfs(root))
            {
                var f = new RpfFile(p, rel);
                // Archives that fail to scan are skipped without any message.
                try { f.ScanStructure(s => { }, s => { }); } catch { continue; }
                void Walk(RpfFile x)
                {
                    if (!ScanGuard.Usable(x)) return;
                    foreach (var e in x.AllEntries)
                    {
                        var nm = ScanGuard.Name(e);
                        var pth = ScanGuard.PathOf(e);
                        if (nm == null || pth == null) continue;
                        if (e is not RpfResourceFileEntry re || !nm.EndsWith(".ypt")) continue;
                        // A .ypt that fails to load is reported, and the walk moves on to the next
                        // entry.
                        try
                        {
                            var yf = new YptFile();
                            yf.Load(x.ExtractFile(re), re);
                            var names = yf.PtfxList?.EffectRuleDictionary?.EffectRules?.data_items?
                                .Select(r => (string)r.Name!).ToList() ?? new List<string>();
                            var hits = names.Where(n => want.Contains(n)).ToList();
                            if (hits.Count > 0)
                                Console.WriteLine($"HIT {pth} effects={names.Count} :: {string.Join(",", hits)}");
                        }
                        catch (Exception ex) { Console.WriteLine("ERR " + pth + " " + ex.Message); }
                    }
                    if (x.Children != null) foreach (var c in x.Children) Walk(c);
                }
                Walk(f);
            }
            Console.WriteLine("FINDFX DONE");
        }
        else if (a[0] == "info")
        {
            // Prints counts for a standalone .ypt file on disk.
            Summ("file", LoadYptFile(a[1]));
        }
        // An unknown mode falls through to here and also returns 0.
        return 0;
    }
}
