// Part of the engine stand-in: writes a valid all-black PNG of a given size, which is what a
// screenshot or an encoded texture gives here, where nothing is rendered.
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    static class BlankPng
    {
        internal static byte[] Make(int w, int h)
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                byte[] row = new byte[1 + w * 3];
                for (int y = 0; y < h; y++) z.Write(row, 0, row.Length);
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new MemoryStream();
            WriteInt(ihdr, w); WriteInt(ihdr, h);
            // The header asks for 8-bit RGB with no alpha channel (colour type 2). Each row is a
            // zero filter byte followed by zero samples, so every pixel is opaque black, whatever
            // the texture holds.
            ihdr.Write(new byte[] { 8, 2, 0, 0, 0 });
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void WriteInt(Stream s, int v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

        static void Chunk(Stream s, string type, byte[] data)
        {
            WriteInt(s, data.Length);
            byte[] t = Encoding.ASCII.GetBytes(type);
            s.Write(t); s.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (byte[] part in new[] { t, data })
                foreach (byte b in part)
                {
                    crc ^= b;
                    for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            WriteInt(s, (int)~crc);
        }
    }
}
