// Stand-in for Unity's PNG codec behind ImageConversion/EncodeToPNG: 8-bit RGB/RGBA/grey PNGs, real pixels.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class Png
    {
        static uint[] _crc;
        static uint Crc(byte[] b, int off, int n)
        {
            if (_crc == null)
            {
                _crc = new uint[256];
                for (uint i = 0; i < 256; i++) { uint c = i; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; _crc[i] = c; }
            }
            uint r = 0xFFFFFFFFu;
            for (int i = off; i < off + n; i++) r = _crc[(r ^ b[i]) & 0xFF] ^ (r >> 8);
            return r ^ 0xFFFFFFFFu;
        }
        static void Be(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static int Be(byte[] b, int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];

        static void Chunk(Stream s, string type, byte[] data)
        {
            var buf = new byte[data.Length + 4];
            for (int i = 0; i < 4; i++) buf[i] = (byte)type[i];
            Array.Copy(data, 0, buf, 4, data.Length);
            Be(s, (uint)data.Length);
            s.Write(buf, 0, buf.Length);
            Be(s, Crc(buf, 0, buf.Length));
        }

        public static byte[] Encode(Texture tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
                for (int y = h - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    for (int x = 0; x < w; x++) { var c = tex.pixels[y * w + x]; z.WriteByte(c.r); z.WriteByte(c.g); z.WriteByte(c.b); z.WriteByte(c.a); }
                }
            var o = new MemoryStream();
            o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var hdr = new MemoryStream();
            Be(hdr, (uint)w); Be(hdr, (uint)h);
            hdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(o, "IHDR", hdr.ToArray());
            Chunk(o, "IDAT", raw.ToArray());
            Chunk(o, "IEND", new byte[0]);
            return o.ToArray();
        }

        // Fills tex (resized) from PNG bytes; false for anything it can't read.
        public static bool Decode(Texture2D tex, byte[] data)
        {
            try
            {
                if (data == null || data.Length < 33 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
                int w = 0, h = 0, depth = 0, ctype = 0, p = 8;
                var idat = new MemoryStream();
                while (p + 8 <= data.Length)
                {
                    int len = Be(data, p);
                    string type = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                    if (type == "IHDR") { w = Be(data, p + 8); h = Be(data, p + 12); depth = data[p + 16]; ctype = data[p + 17]; if (data[p + 20] != 0) return false; }
                    else if (type == "IDAT") idat.Write(data, p + 8, len);
                    else if (type == "IEND") break;
                    p += 12 + len;
                }
                // Colour types 0, 2, 4 and 6 are grey, RGB, grey with alpha and RGBA. Palette
                // images and any depth other than 8 are rejected here, and interlaced ones
                // earlier, though Unity's LoadImage reads them all.
                int bpp = ctype switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
                if (depth != 8 || bpp == 0) return false;
                idat.Position = 0;
                var pix = new MemoryStream();
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(pix);
                byte[] d = pix.ToArray();
                int stride = w * bpp;
                var prev = new byte[stride];
                var cur = new byte[stride];
                tex.Reinitialize(w, h);
                for (int y = 0, q = 0; y < h; y++)
                {
                    int f = d[q++];
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0, x = d[q++];
                        int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                        cur[i] = (byte)(x + f switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 });
                    }
                    for (int i = 0; i < w; i++)
                    {
                        int o = i * bpp;
                        tex.pixels[(h - 1 - y) * w + i] = bpp switch
                        {
                            1 => new Color32(cur[o], cur[o], cur[o], 255),
                            2 => new Color32(cur[o], cur[o], cur[o], cur[o + 1]),
                            3 => new Color32(cur[o], cur[o + 1], cur[o + 2], 255),
                            _ => new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]),
                        };
                    }
                    (prev, cur) = (cur, prev);
                }
                return true;
            }
            catch { return false; }
        }
    }
}
