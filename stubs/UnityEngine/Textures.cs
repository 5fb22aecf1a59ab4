// Stand-in for the Unity engine (UnityEngine), not the engine: only what the game calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    // Pixels are stored row by row from the bottom row up (Unity's texture order), Width * Height long.
    public class Texture : Object
    {
        internal int Width, Height;
        internal Color[] Pixels;
        internal Texture(int width, int height)
        {
            Width = Math.Max(0, width); Height = Math.Max(0, height);
            Pixels = Fill(Width * Height, new Color(0f, 0f, 0f, 1f));
        }
        public int anisoLevel { get; set; } = 1;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal static Color[] Fill(int count, Color c) { var p = new Color[count]; Array.Fill(p, c); return p; }
        internal Color PixelAt(int x, int y) => Pixels != null && x >= 0 && y >= 0 && x < Width && y < Height ? Pixels[y * Width + x] : new Color(0f, 0f, 0f, 1f);
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        internal TextureFormat Format;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { Format = textureFormat; }

        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "White texture", Pixels = Fill(16, Color.white) };

        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        }

        /// <summary>
        /// Unity's Apply uploads the CPU-side pixels to the GPU; in this stub both overloads do
        /// nothing, because ReadPixels, Blit and EncodeToPNG all read the Pixels array directly.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>
        /// When no RenderTexture is active, Unity reads from the screen; this stub writes opaque
        /// black into the covered area instead.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Texture src = RenderTexture.active;
            int sx = (int)MathF.Round(source.x), sy = (int)MathF.Round(source.y), w = (int)MathF.Round(source.width), h = (int)MathF.Round(source.height);
            for (int y = 0; y < h; y++)
            {
                int ty = destY + y; if (ty < 0 || ty >= Height) continue;
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x; if (tx < 0 || tx >= Width) continue;
                    Pixels[ty * Width + tx] = src != null ? src.PixelAt(sx + x, sy + y) : new Color(0f, 0f, 0f, 1f);
                }
            }
        }

        public byte[] EncodeToPNG() => Png.Encode(Width, Height, Pixels, Format == TextureFormat.RGBA32);
    }

    public class RenderTexture : Texture
    {
        internal RenderTexture(int width, int height) : base(width, height) { }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Unity hands out pooled textures and reuses released ones; here each call allocates a new
        /// all-black texture, the depthBuffer argument is ignored, and ReleaseTemporary does
        /// nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height) { name = "TempBuffer" };
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Unity copies on the GPU using the source's filtering; this stub takes the nearest pixel
        /// at each pixel centre and ignores filterMode. Example: from a 4-pixel-wide source into a
        /// 2-pixel-wide destination, it takes source columns (0.5*4/2)=1 and (1.5*4/2)=3. A null or
        /// empty source fills the destination with opaque black.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            int w = dest.Width, h = dest.Height;
            if (dest.Pixels == null || dest.Pixels.Length != w * h) dest.Pixels = new Color[w * h];
            bool has = source != null && source.Pixels != null && source.Width > 0 && source.Height > 0;
            for (int y = 0; y < h; y++)
            {
                int sy = has ? Math.Min(source.Height - 1, (int)((y + 0.5f) * source.Height / h)) : 0;
                for (int x = 0; x < w; x++)
                {
                    int sx = has ? Math.Min(source.Width - 1, (int)((x + 0.5f) * source.Width / w)) : 0;
                    dest.Pixels[y * w + x] = has ? source.Pixels[sy * source.Width + sx] : new Color(0f, 0f, 0f, 1f);
                }
            }
        }
    }

    public static class ScreenCapture
    {
        static byte[] cached; static int cachedW = -1, cachedH = -1;

        /// <summary>
        /// Unity saves the rendered screen at the end of the frame; this stub writes a PNG at once.
        /// The PNG is opaque black at the screen size (at least 1×1), encoded once per size and
        /// then reused.
        /// </summary>
        public static void CaptureScreenshot(string filename)
        {
            int w = Math.Max(1, Screen.width), h = Math.Max(1, Screen.height);
            if (cached == null || cachedW != w || cachedH != h) { cached = Png.Encode(w, h, Texture.Fill(w * h, new Color(0f, 0f, 0f, 1f)), false); cachedW = w; cachedH = h; }
            File.WriteAllBytes(Path.GetFullPath(filename), cached);
        }

        /// <summary>
        /// Unity returns the rendered frame; here the texture has the screen's size but is all
        /// opaque black.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Math.Max(1, Screen.width), Math.Max(1, Screen.height), TextureFormat.RGBA32, false) { name = "Screenshot" };
    }

    public static class Resources
    {
        /// <summary>
        /// Unity loads any asset type from built Resources folders. This stub loads only Texture2D
        /// (any other T gives null) from a .png file under Application.ResourcesPath. A file the
        /// PNG decoder rejects, such as an interlaced one, also gives null.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            if (path == null || !typeof(T).IsAssignableFrom(typeof(Texture2D))) return null;
            string root = Application.ResourcesPath;
            if (string.IsNullOrEmpty(root)) return null;
            string file = root + "/" + path + ".png";
            if (!File.Exists(file)) return null;
            Texture2D t = Png.Decode(File.ReadAllBytes(file));
            if (t == null) return null;
            t.name = Path.GetFileName(path);
            return (T)(Object)t;
        }
    }

    internal static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static uint[] crcTable;

        internal static uint Crc32(byte[] data, int offset, int count, uint crc = 0xFFFFFFFFu)
        {
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
                crcTable = t;
            }
            for (int i = 0; i < count; i++) crc = crcTable[(crc ^ data[offset + i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        static byte ToByte(float v) => (byte)MathF.Round((v < 0f ? 0f : v > 1f ? 1f : v) * 255f);

        internal static byte[] Encode(int width, int height, Color[] pixels, bool alpha)
        {
            int ch = alpha ? 4 : 3, stride = width * ch + 1;
            var raw = new byte[stride * height];
            for (int row = 0; row < height; row++)
            {
                int y = height - 1 - row, o = row * stride;
                raw[o++] = 0;
                for (int x = 0; x < width; x++)
                {
                    Color c = pixels[y * width + x];
                    raw[o++] = ToByte(c.r); raw[o++] = ToByte(c.g); raw[o++] = ToByte(c.b);
                    if (alpha) raw[o++] = ToByte(c.a);
                }
            }
            byte[] z;
            using (var ms = new MemoryStream())
            {
                using (var zs = new ZLibStream(ms, CompressionLevel.Fastest, true)) zs.Write(raw, 0, raw.Length);
                z = ms.ToArray();
            }
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, (uint)width); BigEndian(ihdr, 4, (uint)height);
            ihdr[8] = 8; ihdr[9] = (byte)(alpha ? 6 : 2);
            using var png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z); Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void BigEndian(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static uint ReadBE(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8); s.Write(data, 0, data.Length);
            uint crc = Crc32(head, 4, 4); crc = Crc32(data, 0, data.Length, crc) ^ 0xFFFFFFFFu;
            var tail = new byte[4]; BigEndian(tail, 0, crc); s.Write(tail, 0, 4);
        }

        // Non-interlaced PNG: greyscale, RGB, palette, grey+alpha, RGBA; bit depth 8 (also 1/2/4 for grey/palette, 16 read as high byte).
        internal static Texture2D Decode(byte[] data)
        {
            if (data == null || data.Length < 8) return null;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return null;
            int width = 0, height = 0, depth = 0, type = -1, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            int p = 8;
            while (p + 8 <= data.Length)
            {
                int len = (int)ReadBE(data, p);
                string kind = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                int body = p + 8;
                if (len < 0 || body + len > data.Length) return null;
                if (kind == "IHDR") { width = (int)ReadBE(data, body); height = (int)ReadBE(data, body + 4); depth = data[body + 8]; type = data[body + 9]; interlace = data[body + 12]; }
                else if (kind == "PLTE") palette = data.AsSpan(body, len).ToArray();
                else if (kind == "tRNS") trns = data.AsSpan(body, len).ToArray();
                else if (kind == "IDAT") idat.Write(data, body, len);
                else if (kind == "IEND") break;
                p = body + len + 4;
            }
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0 || width <= 0 || height <= 0 || interlace != 0) return null;
            if (depth != 8 && !(depth == 16 && type != 3) && !(depth < 8 && (type == 0 || type == 3) && (depth == 1 || depth == 2 || depth == 4))) return null;
            if (type == 3 && palette == null) return null;

            byte[] raw;
            try
            {
                idat.Position = 0;
                using var zs = new ZLibStream(idat, CompressionMode.Decompress);
                using var outMs = new MemoryStream();
                zs.CopyTo(outMs);
                raw = outMs.ToArray();
            }
            catch (InvalidDataException) { return null; }

            int bitsPerPixel = channels * depth, bpp = Math.Max(1, bitsPerPixel / 8), stride = (width * bitsPerPixel + 7) / 8;
            if (raw.Length < (stride + 1) * height) return null;
            var prev = new byte[stride]; var cur = new byte[stride];
            var pixels = new Color[width * height];
            bool hasAlpha = type == 4 || type == 6 || trns != null;
            int maxV = (1 << Math.Min(depth, 8)) - 1;
            for (int row = 0; row < height; row++)
            {
                int o = row * (stride + 1), filter = raw[o];
                Array.Copy(raw, o + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int add = filter switch { 0 => 0, 1 => a, 2 => b, 3 => (a + b) >> 1, 4 => Paeth(a, b, c), _ => -1 };
                    if (add < 0) return null;
                    cur[i] = (byte)(cur[i] + add);
                }
                int y = height - 1 - row;
                for (int x = 0; x < width; x++)
                {
                    Color col;
                    if (depth < 8)
                    {
                        int bit = x * depth, v = (cur[bit >> 3] >> (8 - depth - (bit & 7))) & maxV;
                        col = type == 3 ? PaletteColor(palette, trns, v) : GreyColor(v, maxV, trns, depth);
                    }
                    else
                    {
                        int step = depth / 8, i0 = x * channels * step;
                        int S(int k) => cur[i0 + k * step];
                        int Full(int k) => step == 2 ? cur[i0 + k * 2] << 8 | cur[i0 + k * 2 + 1] : cur[i0 + k];
                        switch (type)
                        {
                            case 0: col = GreyColor(Full(0), step == 2 ? 65535 : 255, trns, depth); break;
                            case 2:
                                col = new Color(S(0) / 255f, S(1) / 255f, S(2) / 255f, 1f);
                                if (trns != null && trns.Length >= 6 && Full(0) == (trns[0] << 8 | trns[1]) && Full(1) == (trns[2] << 8 | trns[3]) && Full(2) == (trns[4] << 8 | trns[5])) col.a = 0f;
                                break;
                            case 3: col = PaletteColor(palette, trns, S(0)); break;
                            case 4: col = new Color(S(0) / 255f, S(0) / 255f, S(0) / 255f, S(1) / 255f); break;
                            default: col = new Color(S(0) / 255f, S(1) / 255f, S(2) / 255f, S(3) / 255f); break;
                        }
                    }
                    pixels[y * width + x] = col;
                }
                (prev, cur) = (cur, prev);
            }
            return new Texture2D(width, height, hasAlpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, false) { Pixels = pixels };
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static Color PaletteColor(byte[] palette, byte[] trns, int i)
        {
            if (i * 3 + 2 >= palette.Length) return new Color(0f, 0f, 0f, 1f);
            float a = trns != null && i < trns.Length ? trns[i] / 255f : 1f;
            return new Color(palette[i * 3] / 255f, palette[i * 3 + 1] / 255f, palette[i * 3 + 2] / 255f, a);
        }

        static Color GreyColor(int v, int max, byte[] trns, int depth)
        {
            float g = (float)v / max;
            float a = trns != null && trns.Length >= 2 && v == (trns[0] << 8 | trns[1]) ? 0f : 1f;
            return new Color(g, g, g, a);
        }
    }
}
