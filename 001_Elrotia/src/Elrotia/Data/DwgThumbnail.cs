/*
 * Extracts the preview image embedded in a drawing file. It checks for the leading "AC" signature,
 * then follows a 32-bit address read at offset 13 to a block that must begin with the 16 Sentinel
 * bytes. From that block it scans the entry table. A code 6 entry is returned as is as PNG;
 * failing that, a code 2 entry is wrapped into a BMP file.
 */
namespace Elrotia.Data;

/// <summary>
/// Превью файла чертежа (.dwg): DWG хранит BMP/PNG во встроенном блоке
/// превью.
/// </summary>
public static class DwgThumbnail {
    private static readonly byte[] Sentinel = {
        0x1F, 0x25, 0x6D, 0x07, 0xD4, 0x36, 0x28, 0x28,
        0x9D, 0x57, 0xCA, 0x3F, 0x9D, 0x44, 0x10, 0x2B
    };

    /// <summary>BMP/PNG-байты встроенного превью DWG; null — превью нет.</summary>
    public static byte[]? Read(string path) {
        try {
            using var fs = new System.IO.FileStream(
                path, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            using var br = new System.IO.BinaryReader(fs);
            if (fs.Length < 32) return null;
            byte[] head = br.ReadBytes(6);
            if (head[0] != (byte)'A' || head[1] != (byte)'C') return null;
            fs.Position = 13;
            long imgAddr = br.ReadUInt32();
            // 21 bytes cover the 16-byte sentinel, a 4-byte value and the 1-byte entry count.
            if (imgAddr <= 0 || imgAddr + 21 > fs.Length) return null;
            fs.Position = imgAddr;
            byte[] sentinel = br.ReadBytes(16);
            for (int i = 0; i < 16; i++)
                if (sentinel[i] != Sentinel[i]) return null;
            br.ReadUInt32();
            int count = br.ReadByte();
            (long a, int s)? png = null, bmp = null;
            for (int i = 0; i < count; i++) {
                byte code = br.ReadByte();
                long ia = br.ReadUInt32();
                int sz = (int)br.ReadUInt32();
                // Entries reaching past the end of the file are skipped, and a later entry with
                // the same code replaces an earlier one.
                if (ia > 0 && sz > 0 && ia + sz <= fs.Length) {
                    if (code == 6) png = (ia, sz);
                    else if (code == 2) bmp = (ia, sz);
                }
            }
            if (png != null) {
                fs.Position = png.Value.a;
                return br.ReadBytes(png.Value.s);
            }
            if (bmp != null) {
                fs.Position = bmp.Value.a;
                byte[] dib = br.ReadBytes(bmp.Value.s);
                if (dib.Length < 40) return null;
                int hdr = BitConverter.ToInt32(dib, 0);
                int bits = BitConverter.ToInt16(dib, 14);
                int colors = BitConverter.ToInt32(dib, 32);
                // Palette size: for 8 bits with colors 0 it is 256 × 4 = 1024 bytes; above 8 bits
                // there is none.
                int pal = bits <= 8
                    ? (colors > 0 ? colors : (1 << bits)) * 4 : 0;
                byte[] file = new byte[14 + dib.Length];
                file[0] = (byte)'B';
                file[1] = (byte)'M';
                BitConverter.GetBytes(file.Length).CopyTo(file, 2);
                // Pixel data offset, for example 14 + 40 + 1024 = 1078.
                BitConverter.GetBytes(14 + hdr + pal).CopyTo(file, 10);
                dib.CopyTo(file, 14);
                return file;
            }
            return null;
        } catch {
            return null;
        }
    }
}
