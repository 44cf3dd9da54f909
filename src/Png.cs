using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
// Tiny PNG writer (RGBA 8bpc, no external imaging stack).
internal static class Png {
    /// <summary>
    /// CRC-32 lookup table for the reflected polynomial 0xEDB88320, the checksum PNG chunks carry.
    /// </summary>
    static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n => { uint c = (uint)n; for (int k = 0; k < 8; k++) c = ((c & 1) != 0) ? 0xEDB88320 ^ (c >> 1) : c >> 1; return c; }).ToArray();
    static uint CrcOf(byte[] d, int o, int l) { uint c = 0xFFFFFFFF; for (int i = o; i < o + l; i++) c = Crc[(c ^ d[i]) & 0xFF] ^ (c >> 8); return c ^ 0xFFFFFFFF; }
    // True if the last Encode() call on this thread produced an alpha channel (thread static).
    [ThreadStatic] public static bool LastHadAlpha;
    /// <summary>Writes RGBA as RGBA PNG, or RGB if fully opaque. Alpha sets LastHadAlpha for the caller's material flags.</summary>
    public static byte[] Encode(byte[] rgba, int w, int h) {
        // Alpha bytes are every 4th byte from index 3; the first one below 255 decides RGBA
        // output, otherwise the alpha channel is dropped.
        bool alpha = false; for (int i = 3; i < rgba.Length; i += 4) if (rgba[i] != 255) { alpha = true; break; }
        LastHadAlpha = alpha;
        int bpp = alpha ? 4 : 3;
        // Each scanline gets one leading filter byte, e.g. w=2 in RGB is 2*3+1 = 7 bytes per row.
        byte[] raw = new byte[h * (w * bpp + 1)];
        // Filter type 0 (None): pixel bytes are stored unchanged.
        for (int y = 0; y < h; y++) { int ro = y * (w * bpp + 1); raw[ro] = 0;
            for (int x = 0; x < w; x++) for (int c = 0; c < bpp; c++) raw[ro + 1 + x * bpp + c] = rgba[(y * w + x) * 4 + c]; }
        // leaveOpen keeps ms alive; the zlib stream must be disposed before ToArray so its trailer
        // is flushed.
        byte[] idat; using (var ms = new MemoryStream()) { using (var z = new ZLibStream(ms, CompressionLevel.SmallestSize, true)) z.Write(raw, 0, raw.Length); idat = ms.ToArray(); }
        var o = new MemoryStream();
        // Chunk layout is big-endian length, type, data, then a CRC over type+data only (not the
        // length).
        void Chunk(string t, byte[] d) { var one = new byte[4 + d.Length]; Encoding.ASCII.GetBytes(t).CopyTo(one, 0); d.CopyTo(one, 4);
            var len = BitConverter.GetBytes(d.Length); Array.Reverse(len); o.Write(len, 0, 4); o.Write(one, 0, one.Length);
            var crc = BitConverter.GetBytes(CrcOf(one, 0, one.Length)); Array.Reverse(crc); o.Write(crc, 0, 4); }
        o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
        var ihdr = new byte[13]; var wb = BitConverter.GetBytes(w); Array.Reverse(wb); wb.CopyTo(ihdr, 0); var hb = BitConverter.GetBytes(h); Array.Reverse(hb); hb.CopyTo(ihdr, 4);
        // Bit depth 8; colour type 6 is RGBA and 2 is RGB. The zero bytes left select deflate, no
        // filtering method variants and no interlace.
        ihdr[8] = 8; ihdr[9] = (byte)(alpha ? 6 : 2); Chunk("IHDR", ihdr); Chunk("IDAT", idat); Chunk("IEND", Array.Empty<byte>());
        return o.ToArray();
    }
}
