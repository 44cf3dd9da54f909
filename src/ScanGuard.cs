using CodeWalker.GameFiles;
// Null- and exception-safe accessors for CodeWalker RPF files and entries; a corrupt RPF can throw on any read.
internal static class ScanGuard {
    /// <summary>
    /// Usable only when entries were loaded and no exception was recorded while opening.
    /// </summary>
    public static bool Usable(RpfFile f) => f != null && f.AllEntries != null && f.LastException == null;
    /// <summary>
    /// Empty names come back as null, so callers test a single case.
    /// </summary>
    public static string Name(RpfEntry e) { if (e == null) return null; try { string n = e.NameLower; return string.IsNullOrEmpty(n) ? null : n; } catch { return null; } }
    public static string PathOf(RpfEntry e) { if (e == null) return null; try { return string.IsNullOrEmpty(e.Path) ? null : e.Path; } catch { return null; } }
}
