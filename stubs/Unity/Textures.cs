// Stand-in for UnityEngine (Unity engine): Texture/Texture2D pixel store, ImageConversion (StbImageSharp decode, small PNG encoder), TextAsset. Not the engine; see README.
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    // RGBA32 pixels, rows bottom-up as Unity keeps them (index = y * width + x, y = 0 the bottom row).
    // The pixel array is replaced, never changed in place, so memberwise clones stay independent.
    public class Texture2D : Texture
    {
        private Color32[] m_pixels;
        private int m_width, m_height;
        private bool m_readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// Only the size and format are kept: mipChain and linear are ignored, so there is only
        /// ever level 0, whereas Unity builds a mip chain when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            format = textureFormat;
            Resize(width, height);
        }

        public override int width { get => m_width; set => throw new NotSupportedException("Texture2D width is read-only"); }
        public override int height { get => m_height; set => throw new NotSupportedException("Texture2D height is read-only"); }
        public TextureFormat format { get; private set; }

        internal void Resize(int w, int h) { m_width = w; m_height = h; m_pixels = new Color32[w * h]; }

        private void CheckReadable()
        {
            if (!m_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])m_pixels.Clone(); }

        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            CheckReadable();
            // Unity writes the given mip level; in this stub any level other than 0 is silently
            // dropped.
            if (miplevel != 0) return;
            if (colors == null || colors.Length != m_pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available");
            m_pixels = (Color32[])colors.Clone();
        }

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            CheckReadable();
            if (mipLevel != 0) return;
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, sourceDataStartIndex, data.Length - sourceDataStartIndex));
            SetRaw(bytes, "SetPixelData");
        }

        public void LoadRawTextureData(byte[] data) => SetRaw(data, "LoadRawTextureData");

        /// <summary>
        /// Every format is read as four bytes per pixel in RGBA32 order, while Unity reads raw data
        /// in the texture's own format.
        /// </summary>
        private void SetRaw(ReadOnlySpan<byte> bytes, string what)
        {
            if (bytes.Length < m_pixels.Length * 4) throw new ArgumentException(what + ": not enough data provided (will result in overread).");
            m_pixels = MemoryMarshal.Cast<byte, Color32>(bytes.Slice(0, m_pixels.Length * 4)).ToArray();
        }

        /// <summary>
        /// Unity uploads the pixels to the GPU and rebuilds mipmaps here; this stub only honours
        /// makeNoLongerReadable.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) m_readable = false; }
        /// <summary>
        /// Unity compresses the texture and changes its format; here nothing changes beyond the
        /// readability check.
        /// </summary>
        public void Compress(bool highQuality) { CheckReadable(); }

        private static Texture2D s_white, s_black;
        public static Texture2D whiteTexture => s_white ? s_white : s_white = Solid("UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture => s_black ? s_black : s_black = Solid("UnityBlack", new Color32(0, 0, 0, 0));
        private static Texture2D Solid(string n, Color32 c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            var p = new Color32[16];
            Array.Fill(p, c);
            t.m_pixels = p;
            return t;
        }

        internal Color32[] RawPixels => m_pixels;
        internal void SetDecoded(int w, int h, Color32[] px, bool readable) { m_width = w; m_height = h; m_pixels = px; m_readable = readable; format = TextureFormat.RGBA32; }
    }

    public static class ImageConversion
    {
        // Decodes PNG/JPG/… into the texture (resized to the image), rows flipped to Unity's bottom-up order.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            int w = img.Width, h = img.Height;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            tex.SetDecoded(w, h, px, !markNonReadable);
            return true;
        }

        // A plain RGBA8 PNG: filter 0 on every row, zlib-deflated (works on unreadable textures too, for the host).
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            Color32[] px = tex.RawPixels;
            var raw = new byte[h * (1 + w * 4)];
            int o = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++) { var c = px[y * w + x]; raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a; }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BE(ihdr, 0, (uint)w); BE(ihdr, 4, (uint)h);
            ihdr[8] = 8; ihdr[9] = 6; // 8-bit RGBA, deflate, no filter set choice, no interlace
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void BE(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BE(head, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head); s.Write(data);
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < 8; i++) crc = Crc(crc, head[i]);
            foreach (byte b in data) crc = Crc(crc, b);
            var tail = new byte[4];
            BE(tail, 0, crc ^ 0xFFFFFFFFu);
            s.Write(tail);
        }

        private static uint Crc(uint c, byte b)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }
    }

    public class TextAsset : Object
    {
        private byte[] m_bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes, string name) { m_bytes = bytes; this.name = name; }
        public byte[] bytes => (byte[])m_bytes.Clone();
        public string text => new UTF8Encoding(false).GetString(m_bytes).TrimStart('\uFEFF');
    }
}
