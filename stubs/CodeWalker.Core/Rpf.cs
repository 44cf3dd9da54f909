// Stand-in for CodeWalker.Core's RPF archives, keys and crypto. The archive layout is the stand-in's own, unencrypted:
// "SRPF", encryption, table size, a table of the directory tree, then each stored file at a 512-byte block
// (FileOffset counts blocks from the archive's StartPos). Resources are stored as their RSC7 bytes, anything else raw;
// a nested .rpf is stored raw and read in place as a child archive. It decrypts nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CodeWalker.GameFiles
{
    public enum RpfEncryption : uint { NONE = 0, NG = 267386879, AES = 268435449, OPEN = 1313165391 }

    public abstract class RpfEntry
    {
        public RpfFile File { get; set; }
        public string Name { get; set; }
        public string NameLower { get; set; }
        public string Path { get; set; }
        public string GetShortNameLower() { int i = NameLower.LastIndexOf('.'); return i < 0 ? NameLower : NameLower.Substring(0, i); }
    }

    public class RpfDirectoryEntry : RpfEntry
    {
        public List<RpfFileEntry> Files = new List<RpfFileEntry>();
        internal List<RpfDirectoryEntry> Directories = new List<RpfDirectoryEntry>();
    }

    public abstract class RpfFileEntry : RpfEntry
    {
        public uint FileOffset { get; set; }
        public uint FileSize { get; set; }
        public bool IsEncrypted { get; set; }
        internal byte[] Stored;   // bytes not yet written to the archive file
        internal uint StoredLength => this is RpfBinaryFileEntry b && FileSize == 0 ? b.FileUncompressedSize : FileSize;
    }

    public class RpfBinaryFileEntry : RpfFileEntry { public uint FileUncompressedSize { get; set; } }

    public class RpfResourceFileEntry : RpfFileEntry
    {
        public int Version { get; internal set; }
        public int SystemSize { get; internal set; }
        public int GraphicsSize { get; internal set; }
    }

    public class RpfFile
    {
        const uint MAGIC = 0x46505253; // "SRPF"
        internal string Name, FilePath;
        public string Path { get; set; }
        public long StartPos { get; set; }
        public RpfEncryption Encryption { get; set; } = RpfEncryption.OPEN;
        public bool IsAESEncrypted { get; set; }
        public List<RpfEntry> AllEntries { get; set; }
        public List<RpfFile> Children { get; set; }
        public RpfDirectoryEntry Root { get; set; }
        public string LastError { get; set; }
        public Exception LastException { get; set; }
        RpfFile Parent; RpfBinaryFileEntry ParentEntry;

        public RpfFile(string fpath, string relpath)
        {
            FilePath = fpath; Name = System.IO.Path.GetFileName(relpath); Path = relpath.ToLowerInvariant();
        }
        public RpfFile(string name, string path, long filesize) { Name = name; Path = path.ToLowerInvariant(); }

        public string GetPhysicalFilePath() => Parent?.GetPhysicalFilePath() ?? FilePath;

        public void ScanStructure(Action<string> updateStatus, Action<string> errorLog)
        {
            try
            {
                updateStatus?.Invoke("Scanning " + Path + "...");
                using var fs = System.IO.File.OpenRead(GetPhysicalFilePath());
                fs.Position = StartPos;
                var r = new BinaryReader(fs);
                if (r.ReadUInt32() != MAGIC) throw new InvalidDataException(Path + " is not an archive");
                Encryption = (RpfEncryption)r.ReadUInt32();
                r.ReadInt32();
                AllEntries = new List<RpfEntry>(); Children = new List<RpfFile>();
                Root = ReadDir(r, Path, "");
                foreach (var e in AllEntries.OfType<RpfBinaryFileEntry>().Where(e => e.NameLower.EndsWith(".rpf")))
                {
                    var c = new RpfFile(e.Name, e.Path, e.FileUncompressedSize) { Parent = this, ParentEntry = e, StartPos = StartPos + e.FileOffset * 512L };
                    c.ScanStructure(updateStatus, errorLog);
                    Children.Add(c);
                }
            }
            catch (Exception ex)
            {
                LastException = ex; LastError = ex.ToString();
                errorLog?.Invoke(Path + ": " + ex.Message);
            }
        }

        RpfDirectoryEntry ReadDir(BinaryReader r, string path, string name)
        {
            var d = new RpfDirectoryEntry { File = this, Name = name, NameLower = name.ToLowerInvariant(), Path = path };
            AllEntries.Add(d);
            int nf = r.ReadInt32();
            for (int i = 0; i < nf; i++)
            {
                string n = r.ReadString();
                RpfFileEntry f = r.ReadByte() == 1 ? new RpfResourceFileEntry() : new RpfBinaryFileEntry();
                f.File = this; f.Name = n; f.NameLower = n.ToLowerInvariant(); f.Path = path + "\\" + f.NameLower;
                f.FileOffset = r.ReadUInt32(); f.FileSize = r.ReadUInt32();
                uint size = r.ReadUInt32();
                if (f is RpfBinaryFileEntry b) b.FileUncompressedSize = size;
                if (f is RpfResourceFileEntry re) { re.Version = r.ReadInt32(); re.SystemSize = r.ReadInt32(); re.GraphicsSize = r.ReadInt32(); }
                d.Files.Add(f); AllEntries.Add(f);
            }
            int nd = r.ReadInt32();
            for (int i = 0; i < nd; i++) { string n = r.ReadString(); d.Directories.Add(ReadDir(r, path + "\\" + n.ToLowerInvariant(), n)); }
            return d;
        }

        internal byte[] ReadStored(RpfFileEntry e)
        {
            if (e.Stored != null) return e.Stored;
            using var fs = System.IO.File.OpenRead(GetPhysicalFilePath());
            fs.Position = StartPos + e.FileOffset * 512L;
            var b = new byte[e.StoredLength];
            fs.ReadExactly(b);
            return b;
        }

        public byte[] ExtractFile(RpfFileEntry entry)
        {
            try
            {
                var b = ReadStored(entry);
                return entry is RpfResourceFileEntry ? ResourceBuilder.Decompress(b) : b;
            }
            catch (Exception ex) { LastException = ex; LastError = ex.ToString(); return null; }
        }

        /// <summary>
        /// Leaves data untouched and only copies the header words into the entry. CodeWalker's
        /// version trims the 16-byte RSC7 header from data through the ref argument; here
        /// ResourceBuilder.Decompress skips that header instead.
        /// </summary>
        public static RpfResourceFileEntry CreateResourceFileEntry(ref byte[] data, uint ver)
        {
            var e = new RpfResourceFileEntry { Version = (int)ver, FileSize = (uint)data.Length };
            if (data.Length >= 16 && BitConverter.ToUInt32(data, 0) == ResourceBuilder.RSC7)
            {
                e.Version = (int)BitConverter.ToUInt32(data, 4);
                e.SystemSize = (int)BitConverter.ToUInt32(data, 8);
                e.GraphicsSize = (int)BitConverter.ToUInt32(data, 12);
            }
            return e;
        }

        public static RpfFile CreateNew(string gtafolder, string relpath, RpfEncryption encryption = RpfEncryption.OPEN)
        {
            string fpath = System.IO.Path.Combine(gtafolder, relpath);
            if (!Directory.Exists(gtafolder)) throw new DirectoryNotFoundException(gtafolder);
            if (System.IO.File.Exists(fpath)) throw new IOException("file already exists: " + fpath);
            var f = new RpfFile(fpath, relpath) { Encryption = encryption };
            f.Init();
            f.Write();
            return f;
        }

        public static RpfFile CreateNew(RpfDirectoryEntry dir, string name, RpfEncryption encryption = RpfEncryption.OPEN)
        {
            var parent = dir.File;
            var e = (RpfBinaryFileEntry)CreateFile(dir, name, Array.Empty<byte>());
            var f = new RpfFile(name, e.Path, 0) { Encryption = encryption, Parent = parent, ParentEntry = e };
            f.Init();
            parent.Children.Add(f);
            f.Write();
            return f;
        }

        void Init()
        {
            AllEntries = new List<RpfEntry>(); Children = new List<RpfFile>();
            Root = new RpfDirectoryEntry { File = this, Name = "", NameLower = "", Path = Path };
            AllEntries.Add(Root);
        }

        public static RpfDirectoryEntry CreateDirectory(RpfDirectoryEntry dir, string name)
        {
            var d = new RpfDirectoryEntry { File = dir.File, Name = name, NameLower = name.ToLowerInvariant(), Path = dir.Path + "\\" + name.ToLowerInvariant() };
            dir.Directories.Add(d); dir.File.AllEntries.Add(d);
            dir.File.Write();
            return d;
        }

        public static RpfFileEntry CreateFile(RpfDirectoryEntry dir, string name, byte[] data, bool overwrite = true)
        {
            var f = dir.File;
            var old = dir.Files.FirstOrDefault(x => x.NameLower == name.ToLowerInvariant());
            if (old != null)
            {
                if (!overwrite) throw new IOException("file already exists: " + old.Path);
                dir.Files.Remove(old); f.AllEntries.Remove(old);
            }
            RpfFileEntry e;
            if (data.Length >= 16 && BitConverter.ToUInt32(data, 0) == ResourceBuilder.RSC7) e = CreateResourceFileEntry(ref data, 0);
            else e = new RpfBinaryFileEntry { FileUncompressedSize = (uint)data.Length };
            e.File = f; e.Name = name; e.NameLower = name.ToLowerInvariant(); e.Path = dir.Path + "\\" + e.NameLower; e.Stored = data;
            dir.Files.Add(e); f.AllEntries.Add(e);
            f.Write();
            return e;
        }

        // Writes the whole archive through: the table, then every stored file at its block.
        void Write()
        {
            var files = AllEntries.OfType<RpfFileEntry>().ToList();
            var data = files.ToDictionary(e => e, ReadStored);
            byte[] Table()
            {
                var ms = new MemoryStream(); var w = new BinaryWriter(ms);
                void Dir(RpfDirectoryEntry d)
                {
                    w.Write(d.Files.Count);
                    foreach (var e in d.Files)
                    {
                        w.Write(e.Name); w.Write((byte)(e is RpfResourceFileEntry ? 1 : 0));
                        w.Write(e.FileOffset); w.Write(e.FileSize); w.Write(e is RpfBinaryFileEntry b ? b.FileUncompressedSize : (uint)data[e].Length);
                        if (e is RpfResourceFileEntry re) { w.Write(re.Version); w.Write(re.SystemSize); w.Write(re.GraphicsSize); }
                    }
                    w.Write(d.Directories.Count);
                    foreach (var s in d.Directories) { w.Write(s.Name); Dir(s); }
                }
                Dir(Root);
                return ms.ToArray();
            }
            long pos = 12 + Table().Length;
            foreach (var e in files)
            {
                pos = (pos + 511) / 512 * 512;
                e.FileOffset = (uint)(pos / 512);
                e.FileSize = e is RpfResourceFileEntry ? (uint)data[e].Length : 0;
                pos += data[e].Length;
            }
            var table = Table();
            var o = new MemoryStream(); var ow = new BinaryWriter(o);
            ow.Write(MAGIC); ow.Write((uint)Encryption); ow.Write(table.Length); ow.Write(table);
            foreach (var e in files) { o.SetLength(e.FileOffset * 512L); o.Position = o.Length; o.Write(data[e]); }
            var bytes = o.ToArray();
            foreach (var e in files) e.Stored = data[e];
            for (int i = 0; i < Children.Count; i++) Children[i].StartPos = StartPos + Children[i].ParentEntry.FileOffset * 512L;
            if (Parent == null) System.IO.File.WriteAllBytes(FilePath, bytes);
            else
            {
                ParentEntry.Stored = bytes; ParentEntry.FileUncompressedSize = (uint)bytes.Length;
                Parent.Write();
            }
        }
    }

    public static class GTA5Keys
    {
        // The stand-in has no keys to read: it only checks that the install's executable is there.
        public static void LoadFromPath(string path = ".\\Keys", bool gen9 = false, string key = null)
        {
            string exe = gen9 ? "gta5_enhanced.exe" : "GTA5.exe";
            if (!Directory.Exists(path) || !Directory.EnumerateFiles(path).Any(f => string.Equals(System.IO.Path.GetFileName(f), exe, StringComparison.OrdinalIgnoreCase)))
                throw new FileNotFoundException("could not load the keys: no " + exe + " in " + path);
        }
    }

    public class GTACrypto
    {
        static Exception None() => new NotSupportedException("the CodeWalker.Core stand-in decrypts nothing");
        /// <summary>
        /// Every method here throws NotSupportedException, unlike CodeWalker's GTACrypto, which
        /// decrypts with the keys that GTA5Keys loads.
        /// </summary>
        public static byte[] DecryptAES(byte[] data) => throw None();
        public static byte[] DecryptNG(byte[] data, string name, uint length) => throw None();
        public static byte[] DecryptNG(byte[] data, byte[] key) => throw None();
    }
}
