// Stand-in for UnityEngine assets: Texture/Texture2D (pixels kept in memory), RenderTexture, Sprite, Font, Material, Shader, Mesh, ScriptableObject, Resources, ColorUtility, Graphics.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// Keeps texture pixels as arrays in memory, so Texture2D, RenderTexture and Graphics.Blit read
    /// and write real colours with no graphics device. Blit samples a Texture2D bilinearly or
    /// copies a RenderTexture by nearest pixel, and ReadPixels copies back from
    /// RenderTexture.active. Png turns those arrays into files and back, flipping the row order.
    /// Materials and property blocks keep properties in dictionaries, and Resources serves only
    /// what the host registers or what it makes up on request.
    /// </summary>
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    public partial class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width { get { return m_width; } set { m_width = value; } }
        public virtual int height { get { return m_height; } set { m_height = value; } }
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// U and V share one wrapMode here, so setting wrapModeU also changes V, unlike Unity,
        /// which keeps the two axes apart.
        /// </summary>
        public TextureWrapMode wrapModeU { get { return wrapMode; } set { wrapMode = value; } }
        public TextureWrapMode wrapModeV { get { return wrapMode; } set { wrapMode = value; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        /// <summary>
        /// Always 1 in this stub, even when a mip chain was asked for, unlike Unity, which counts
        /// the mip levels.
        /// </summary>
        public int mipmapCount => 1;
        public Vector2 texelSize => new Vector2(m_width > 0 ? 1f / m_width : 0, m_height > 0 ? 1f / m_height : 0);
        /// <summary>
        /// Always a zero pointer in this stub, unlike Unity, which returns the graphics API's
        /// texture handle.
        /// </summary>
        public IntPtr GetNativeTexturePtr() => IntPtr.Zero;
    }

    public sealed partial class Texture2D : Texture
    {
        Color32[] m_pixels;
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;
        /// <summary>
        /// Always true in this stub, even after Apply with makeNoLongerReadable, which in Unity
        /// makes the texture unreadable.
        /// </summary>
        public bool isReadable => true;
        public bool alphaIsTransparency { get; set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = Math.Max(1, width); m_height = Math.Max(1, height);
            format = textureFormat;
            // a new texture's pixels are undefined in the engine; grey is what it shows
            m_pixels = new Color32[m_width * m_height];
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = new Color32(205, 205, 205, 255);
        }

        static Texture2D s_white, s_black, s_clear, s_gray, s_normal;
        static Texture2D Solid(string name, Color c) { var t = new Texture2D(4, 4) { name = name, hideFlags = HideFlags.HideAndDontSave }; var px = new Color[16]; for (int i = 0; i < 16; i++) px[i] = c; t.SetPixels(px); t.Apply(); return t; }
        public static Texture2D whiteTexture => Object.IsAlive(s_white) ? s_white : (s_white = Solid("UnityWhite", Color.white));
        public static Texture2D blackTexture => Object.IsAlive(s_black) ? s_black : (s_black = Solid("UnityBlack", Color.black));
        public static Texture2D redTexture => Solid("UnityRed", Color.red);
        public static Texture2D grayTexture => Object.IsAlive(s_gray) ? s_gray : (s_gray = Solid("UnityGrey", Color.gray));
        public static Texture2D linearGrayTexture => grayTexture;
        public static Texture2D normalTexture => Object.IsAlive(s_normal) ? s_normal : (s_normal = Solid("UnityNormalMap", new Color(0.5f, 0.5f, 1f, 0.5f)));
        internal static Texture2D clearTexture => Object.IsAlive(s_clear) ? s_clear : (s_clear = Solid("UnityClear", Color.clear));

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % m_width) + m_width) % m_width; y = ((y % m_height) + m_height) % m_height; }
            else { x = Math.Max(0, Math.Min(m_width - 1, x)); y = Math.Max(0, Math.Min(m_height - 1, y)); }
            return y * m_width + x;
        }

        public Color GetPixel(int x, int y) => m_pixels[Index(x, y)];
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            m_pixels[y * m_width + x] = color;
        }
        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * m_width - 0.5f, fy = v * m_height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx), b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }
        public Color[] GetPixels() { var r = new Color[m_pixels.Length]; for (int i = 0; i < r.Length; i++) r[i] = m_pixels[i]; return r; }
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = GetPixel(x + i, y + j);
            return r;
        }
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public Color32[] GetPixels32(int miplevel) => GetPixels32();
        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_width, m_height, colors);
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel) => SetPixels(x, y, blockWidth, blockHeight, colors);
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < m_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, m_pixels, m_pixels.Length);
        }
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        /// <summary>
        /// Does nothing in this stub, since reads and writes share one pixel array; in Unity, pixel
        /// changes reach the GPU only after Apply.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int w, int h) { m_width = Math.Max(1, w); m_height = Math.Max(1, h); m_pixels = new Color32[m_width * m_height]; return true; }
        public bool Reinitialize(int w, int h, TextureFormat f, bool mip) { format = f; return Reinitialize(w, h); }
        public bool Resize(int w, int h) => Reinitialize(w, h);
        public bool Resize(int w, int h, TextureFormat f, bool mip) => Reinitialize(w, h, f, mip);
        /// <summary>
        /// Always four bytes per pixel in RGBA order here, whatever the format, unlike Unity, which
        /// returns data in the texture's own format.
        /// </summary>
        public byte[] GetRawTextureData()
        {
            var b = new byte[m_pixels.Length * 4];
            for (int i = 0; i < m_pixels.Length; i++) { b[i * 4] = m_pixels[i].r; b[i * 4 + 1] = m_pixels[i].g; b[i * 4 + 2] = m_pixels[i].b; b[i * 4 + 3] = m_pixels[i].a; }
            return b;
        }
        /// <summary>
        /// Data too short for the texture fills only the leading pixels, unlike Unity, which throws
        /// when not enough data is given.
        /// </summary>
        public void LoadRawTextureData(byte[] data)
        {
            for (int i = 0; i < m_pixels.Length && i * 4 + 3 < data.Length; i++) m_pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }

        /// <summary>Reads pixels from the active render target (RenderTexture.active) into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, false);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    // With no active render texture the pixels read as black, unlike Unity, which
                    // then reads from the screen.
                    Color c = rt != null ? rt.Read((int)source.x + i, (int)source.y + j) : Color.black;
                    SetPixel(destX + i, destY + j, c);
                }
        }

        /// <summary>Decodes PNG (8-bit RGB/RGBA/grey, non-interlaced) data into this texture; other data (e.g. JPEG) is not decodable here and returns false.</summary>
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        /// <summary>
        /// markNonReadable is ignored, so the texture stays readable, unlike Unity.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 8) return false;
            if (!Png.TryDecode(data, out int w, out int h, out Color32[] px)) return false;
            m_width = w; m_height = h; m_pixels = px;
            return true;
        }
        public byte[] EncodeToPNG() => Png.Encode(m_width, m_height, m_pixels);
        /// <summary>
        /// Returns PNG bytes in this stub, and the quality argument is ignored.
        /// </summary>
        public byte[] EncodeToJPG() => EncodeToPNG();
        public byte[] EncodeToJPG(int quality) => EncodeToPNG();
    }

    public static partial class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodeToPNG();
        public static byte[] EncodeToJPG(this Texture2D tex) => tex.EncodeToPNG();
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => tex.EncodeToPNG();
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.LoadImage(data);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.LoadImage(data, markNonReadable);
    }

    // Minimal PNG codec for Texture2D (rows stored bottom-up in the texture, top-down in the file).
    internal static class Png
    {
        static readonly uint[] s_crc = MakeCrc();
        static uint[] MakeCrc() { var t = new uint[256]; for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; } return t; }
        static uint Crc(byte[] b, int off, int len) { uint c = 0xFFFFFFFFu; for (int i = off; i < off + len; i++) c = s_crc[(c ^ b[i]) & 0xFF] ^ (c >> 8); return c ^ 0xFFFFFFFFu; }
        static void BE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static void Chunk(Stream s, string type, byte[] data)
        {
            BE(s, (uint)data.Length);
            var buf = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) buf[i] = (byte)type[i];
            Array.Copy(data, 0, buf, 4, data.Length);
            s.Write(buf, 0, buf.Length);
            BE(s, Crc(buf, 0, buf.Length));
        }
        internal static byte[] Encode(int w, int h, Color32[] px)
        {
            var ms = new MemoryStream();
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream();
            BE(ihdr, (uint)w); BE(ihdr, (uint)h);
            ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(ms, "IHDR", ihdr.ToArray());
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { Color32 c = px[y * w + x]; raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) { raw.Position = 0; raw.CopyTo(zs); }
            Chunk(ms, "IDAT", z.ToArray());
            Chunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }
        static uint RBE(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
        internal static bool TryDecode(byte[] d, out int w, out int h, out Color32[] px)
        {
            w = h = 0; px = null;
            if (d.Length < 33 || d[0] != 137 || d[1] != 80 || d[2] != 78 || d[3] != 71) return false;
            int pos = 8, bitDepth = 0, colorType = 0, interlace = 0;
            var idat = new MemoryStream();
            while (pos + 8 <= d.Length)
            {
                int len = (int)RBE(d, pos); string type = System.Text.Encoding.ASCII.GetString(d, pos + 4, 4);
                int data = pos + 8;
                if (data + len > d.Length) return false;
                if (type == "IHDR") { w = (int)RBE(d, data); h = (int)RBE(d, data + 4); bitDepth = d[data + 8]; colorType = d[data + 9]; interlace = d[data + 12]; }
                else if (type == "IDAT") idat.Write(d, data, len);
                else if (type == "IEND") break;
                pos = data + len + 4;
            }
            if (w <= 0 || h <= 0 || bitDepth != 8 || interlace != 0) return false;
            int bpp = colorType == 6 ? 4 : colorType == 2 ? 3 : colorType == 4 ? 2 : colorType == 0 ? 1 : 0;
            if (bpp == 0) return false;
            byte[] raw;
            try { idat.Position = 0; var o = new MemoryStream(); using (var zs = new ZLibStream(idat, CompressionMode.Decompress)) zs.CopyTo(o); raw = o.ToArray(); }
            catch { return false; }
            int stride = w * bpp;
            if (raw.Length < h * (stride + 1)) return false;
            var prev = new byte[stride]; var cur = new byte[stride];
            px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int add = f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : f == 4 ? Paeth(a, b, c) : 0;
                    cur[i] = (byte)(cur[i] + add);
                }
                int row = h - 1 - y;
                for (int x = 0; x < w; x++)
                {
                    int o = x * bpp;
                    Color32 col = bpp == 4 ? new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3])
                        : bpp == 3 ? new Color32(cur[o], cur[o + 1], cur[o + 2], 255)
                        : bpp == 2 ? new Color32(cur[o], cur[o], cur[o], cur[o + 1])
                        : new Color32(cur[o], cur[o], cur[o], 255);
                    px[row * w + x] = col;
                }
                var t = prev; prev = cur; cur = t;
            }
            return true;
        }
        static int Paeth(int a, int b, int c) { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); return pa <= pb && pa <= pc ? a : pb <= pc ? b : c; }
    }

    public partial struct RenderTextureDescriptor
    {
        public int width, height, depthBufferBits, msaaSamples;
        public RenderTextureFormat colorFormat;
        public RenderTextureDescriptor(int width, int height) { this.width = width; this.height = height; depthBufferBits = 0; msaaSamples = 1; colorFormat = RenderTextureFormat.ARGB32; }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) { this.width = width; this.height = height; this.depthBufferBits = depthBufferBits; msaaSamples = 1; this.colorFormat = colorFormat; }
    }

    public partial class RenderTexture : Texture
    {
        Color[] m_pixels;
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool isCreated { get; private set; }
        public RenderTextureDescriptor descriptor => new RenderTextureDescriptor(m_width, m_height, format, depth);

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { m_width = Math.Max(1, width); m_height = Math.Max(1, height); this.depth = depth; this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat) { }
        public RenderTexture(RenderTexture other) : this(other.width, other.height, other.depth, other.format) { }

        public bool Create() { isCreated = true; if (m_pixels == null) m_pixels = new Color[m_width * m_height]; return true; }
        public void Release() { isCreated = false; m_pixels = null; }
        public bool IsCreated() => isCreated;
        public void DiscardContents() { }
        public void MarkRestoreExpected() { }

        internal Color Read(int x, int y)
        {
            if (m_pixels == null || x < 0 || y < 0 || x >= m_width || y >= m_height) return Color.black;
            return m_pixels[y * m_width + x];
        }
        internal void Fill(Func<float, float, Color> sample)
        {
            Create();
            for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) m_pixels[y * m_width + x] = sample((x + 0.5f) / m_width, (y + 0.5f) / m_height);
        }
        internal void Clear(Color c) { Create(); for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = c; }
        /// <summary>Nearest-pixel copy of src (scaled and offset in UV), black outside it or where src holds no pixels.</summary>
        internal void CopyFrom(RenderTexture src, Vector2 scale, Vector2 offset)
        {
            Create();
            Color[] sp = src.m_pixels;
            Color black = Color.black;
            int sw = src.m_width, sh = src.m_height;
            for (int y = 0; y < m_height; y++)
            {
                int sy = (int)((((y + 0.5f) / m_height) * scale.y + offset.y) * sh);
                for (int x = 0; x < m_width; x++)
                {
                    int sx = (int)((((x + 0.5f) / m_width) * scale.x + offset.x) * sw);
                    m_pixels[y * m_width + x] = sp != null && sx >= 0 && sy >= 0 && sx < sw && sy < sh ? sp[sy * sw + sx] : black;
                }
            }
        }

        static readonly List<RenderTexture> s_pool = new List<RenderTexture>();
        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => GetTemporary(width, height, depthBuffer, format, readWrite, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            for (int i = 0; i < s_pool.Count; i++)
            {
                RenderTexture r = s_pool[i];
                // Reuse matches width and height only, so a pooled texture may come back with
                // another depth or format, unlike Unity, which matches all requested settings.
                if (Object.IsAlive(r) && r.width == width && r.height == height) { s_pool.RemoveAt(i); r.antiAliasing = antiAliasing; return r; }
            }
            var rt = new RenderTexture(width, height, depthBuffer, format) { antiAliasing = antiAliasing, name = "TempBuffer" };
            rt.Create();
            return rt;
        }
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => GetTemporary(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat);
        /// <summary>
        /// Released textures stay in the pool and are never destroyed, unlike Unity, which frees
        /// ones left unused for a few frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (Object.IsAlive(temp) && !s_pool.Contains(temp)) s_pool.Add(temp); }
    }

    public static partial class Graphics
    {
        /// <summary>Copies source into dest (scaled), or to the screen when dest is null (a no-op).</summary>
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest == null) return;
            if (source is Texture2D t2) dest.Fill((u, v) => t2.GetPixelBilinear(u * scale.x + offset.x, v * scale.y + offset.y));
            else if (source is RenderTexture rt) dest.CopyFrom(rt, scale, offset);
        }
        /// <summary>
        /// The material and pass are ignored in this stub, so no shader runs and the copy is plain.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Blit(source, dest);
        /// <summary>
        /// This call and the DrawTexture and DrawMesh calls below draw nothing in this stub.
        /// </summary>
        public static void Blit(Texture source, Material mat) { }
        public static void DrawTexture(Rect screenRect, Texture texture) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { }
        /// <summary>
        /// Copies only between two Texture2D objects in this stub; a pair with a RenderTexture does
        /// nothing, unlike Unity.
        /// </summary>
        public static void CopyTexture(Texture src, Texture dst) { if (src is Texture2D a && dst is Texture2D b) b.SetPixels32(a.GetPixels32()); }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        /// <summary>
        /// Centred at zero whatever the pivot, unlike Unity, where the pivot moves the bounds off
        /// the origin.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public Texture2D associatedAlphaSplitTexture => null;
        public bool packed => false;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name };
        }
    }

    public sealed partial class Font : Object
    {
        public string[] fontNames { get; set; } = new string[0];
        public int fontSize { get; private set; }
        public bool dynamic => true;
        /// <summary>
        /// Comes from the font size, not font metrics: size 20 gives 23, and size 0 counts as 13,
        /// giving 14.
        /// </summary>
        public int lineHeight => Math.Max(1, (fontSize > 0 ? fontSize : 13) * 115 / 100);
        public Material material { get; set; }
        internal string m_path;

        public Font() { }
        public Font(string name) { this.name = Path.GetFileNameWithoutExtension(name ?? ""); m_path = name; fontNames = new[] { this.name }; }

        static readonly string[] s_osFonts = { "Arial", "Segoe UI", "Times New Roman", "Courier New", "DejaVu Sans", "Liberation Sans" };
        /// <summary>
        /// A fixed list in this stub, not the machine's installed fonts; GetPathsToOSFonts is
        /// always empty.
        /// </summary>
        public static string[] GetOSInstalledFontNames() => (string[])s_osFonts.Clone();
        public static string[] GetPathsToOSFonts() => new string[0];
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => CreateDynamicFontFromOSFont(new[] { fontname }, size);
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            string n = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial";
            return new Font { name = n, fontNames = fontnames ?? new string[0], fontSize = size };
        }
        /// <summary>
        /// Always true in this stub, whatever glyphs the font holds.
        /// </summary>
        public bool HasCharacter(char c) => true;
        public void RequestCharactersInTexture(string characters) { }
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        public int renderQueue { get; set; } = 2000;
        public bool isSupported => true;
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_shaders)
            {
                // Any non-empty name yields a shader, unlike Unity, which returns null for a
                // shader it cannot find.
                if (!s_shaders.TryGetValue(name, out Shader s) || !IsAlive(s)) s_shaders[name] = s = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
                return s;
            }
        }
        public static int PropertyToID(string name)
        {
            lock (s_ids) { if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1; return id; }
        }
        public static void SetGlobalFloat(string name, float value) { }
        public static void SetGlobalColor(string name, Color value) { }
        public static void SetGlobalVector(string name, Vector4 value) { }
        public static void SetGlobalTexture(string name, Texture value) { }
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        readonly HashSet<string> m_keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public int passCount => 1;
        public string[] shaderKeywords { get { var a = new string[m_keywords.Count]; m_keywords.CopyTo(a); return a; } set { m_keywords.Clear(); if (value != null) foreach (string k in value) m_keywords.Add(k); } }

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source.m_props) m_props[kv.Key] = kv.Value;
            foreach (string k in source.m_keywords) m_keywords.Add(k);
            mainTextureOffset = source.mainTextureOffset; mainTextureScale = source.mainTextureScale;
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        T Get<T>(string n, T def) => m_props.TryGetValue(n, out object v) && v is T t ? t : def;
        /// <summary>
        /// Id-based calls store under a separate "#id" key, so a value set by name is not seen
        /// through PropertyToID of that name, and the other way round, unlike Unity, where both
        /// reach one property.
        /// </summary>
        static string N(int id) => "#" + id;
        /// <summary>
        /// Apart from _Color and _MainTex, only properties already set count, unlike Unity, which
        /// asks the shader.
        /// </summary>
        public bool HasProperty(string n) => m_props.ContainsKey(n) || n == "_Color" || n == "_MainTex";
        public bool HasProperty(int id) => m_props.ContainsKey(N(id));
        public void SetColor(string n, Color v) => m_props[n] = v;
        public void SetColor(int id, Color v) => m_props[N(id)] = v;
        public Color GetColor(string n) => Get(n, n == "_Color" ? Color.white : Color.clear);
        public Color GetColor(int id) => Get(N(id), Color.clear);
        public void SetFloat(string n, float v) => m_props[n] = v;
        public void SetFloat(int id, float v) => m_props[N(id)] = v;
        public float GetFloat(string n) => Get(n, 0f);
        public float GetFloat(int id) => Get(N(id), 0f);
        public void SetInt(string n, int v) => m_props[n] = (float)v;
        public int GetInt(string n) => (int)Get(n, 0f);
        public void SetVector(string n, Vector4 v) => m_props[n] = v;
        public void SetVector(int id, Vector4 v) => m_props[N(id)] = v;
        public Vector4 GetVector(string n) => Get(n, Vector4.zero);
        public void SetTexture(string n, Texture v) => m_props[n] = v;
        public void SetTexture(int id, Texture v) => m_props[N(id)] = v;
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public Texture GetTexture(int id) => Get<Texture>(N(id), null);
        public void SetTextureOffset(string n, Vector2 v) { if (n == "_MainTex") mainTextureOffset = v; }
        public void SetTextureScale(string n, Vector2 v) { if (n == "_MainTex") mainTextureScale = v; }
        public void EnableKeyword(string k) => m_keywords.Add(k);
        public void DisableKeyword(string k) => m_keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => m_keywords.Contains(k);
        public void CopyPropertiesFromMaterial(Material mat) { if (mat != null) foreach (var kv in mat.m_props) m_props[kv.Key] = kv.Value; }
        public bool SetPass(int pass) => true;
    }

    public sealed partial class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        public bool isEmpty => m_props.Count == 0;
        public void Clear() => m_props.Clear();
        public void SetColor(string n, Color v) => m_props[n] = v;
        public void SetColor(int id, Color v) => m_props["#" + id] = v;
        public Color GetColor(string n) => m_props.TryGetValue(n, out object v) && v is Color c ? c : Color.clear;
        public void SetFloat(string n, float v) => m_props[n] = v;
        public void SetFloat(int id, float v) => m_props["#" + id] = v;
        public float GetFloat(string n) => m_props.TryGetValue(n, out object v) && v is float f ? f : 0f;
        public void SetVector(string n, Vector4 v) => m_props[n] = v;
        public void SetTexture(string n, Texture v) => m_props[n] = v;
        internal void CopyFrom(MaterialPropertyBlock o) { m_props.Clear(); foreach (var kv in o.m_props) m_props[kv.Key] = kv.Value; }
    }

    public sealed partial class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public int vertexCount => vertices?.Length ?? 0;
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public Mesh() { }
        public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; triangles = new int[0]; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// The submesh is ignored, so one list serves all submeshes, and bounds are not recomputed,
        /// unlike Unity, which recalculates them when triangles are assigned.
        /// </summary>
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        /// <summary>
        /// UVs for any channel but 0 are dropped in this stub.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u.ToArray(); }
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public int[] GetTriangles(int submesh) => triangles;
        public void RecalculateBounds()
        {
            if (vertices == null || vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Every normal points up in this stub, unlike Unity, which derives them from the
        /// triangles; RecalculateTangents does nothing.
        /// </summary>
        public void RecalculateNormals() { normals = new Vector3[vertexCount]; for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.up; }
        public void RecalculateTangents() { }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public partial class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType(className, false);
                if (t != null && typeof(ScriptableObject).IsAssignableFrom(t)) return CreateInstance(t);
            }
            return null;
        }
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            var m = type.GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            var e = type.GetMethod("OnEnable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { m?.Invoke(so, null); e?.Invoke(so, null); }
            catch (System.Reflection.TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            return so;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public void SetDirty() { }
    }

    public partial class TextAsset : Object
    {
        readonly byte[] m_bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_bytes = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { m_bytes = bytes ?? new byte[0]; }
        public string text => System.Text.Encoding.UTF8.GetString(m_bytes);
        public byte[] bytes => m_bytes;
        public override string ToString() => text;
    }

    public static partial class Resources
    {
        static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();
        static readonly Dictionary<string, Object> s_loaded = new Dictionary<string, Object>();

        /// <summary>Host hook: makes an object loadable by Resources.Load(path).</summary>
        public static void Register(string path, Object asset) { lock (s_loaded) s_loaded[path] = asset; }

        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        /// <summary>
        /// For these types any path yields an object, made on first request, and a Texture2D path
        /// always yields the white texture, unlike Unity, which finds nothing under an unknown
        /// built-in path.
        /// </summary>
        public static Object GetBuiltinResource(Type type, string path)
        {
            lock (s_builtin)
            {
                string key = type.FullName + "|" + path;
                if (s_builtin.TryGetValue(key, out Object o) && Object.IsAlive(o)) return o;
                if (type == typeof(Font)) o = new Font(path) { name = Path.GetFileNameWithoutExtension(path) };
                else if (type == typeof(Shader)) o = Shader.Find(path);
                else if (type == typeof(Mesh)) o = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
                else if (type == typeof(Material)) o = new Material(Shader.Find("Standard")) { name = Path.GetFileNameWithoutExtension(path) };
                else if (type == typeof(Texture2D)) o = Texture2D.whiteTexture;
                else return null;
                o.hideFlags = HideFlags.NotEditable;
                s_builtin[key] = o;
                return o;
            }
        }
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        /// <summary>
        /// Only objects given to Register can be found, unlike Unity, which loads from the
        /// project's Resources folders.
        /// </summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            lock (s_loaded) return s_loaded.TryGetValue(path, out Object o) && Object.IsAlive(o) && systemTypeInstance.IsInstanceOfType(o) ? o : null;
        }
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var l = new List<T>();
            lock (s_loaded) foreach (var kv in s_loaded) if ((kv.Key == path || kv.Key.StartsWith(path.TrimEnd('/') + "/")) && kv.Value is T t && Object.IsAlive(t)) l.Add(t);
            return l.ToArray();
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var l = new List<T>();
            foreach (Object o in Object.FindAll(typeof(T), true, false)) if (o is T t) l.Add(t);
            return l.ToArray();
        }
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindAll(type, true, false).ToArray();
        /// <summary>
        /// Unloads nothing in this stub.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }

    public static partial class ColorUtility
    {
        static readonly Dictionary<string, Color> s_named = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", Color.red }, { "cyan", Color.cyan }, { "blue", Color.blue }, { "darkblue", new Color(0, 0, 0.545f) }, { "lightblue", new Color(0.678f, 0.847f, 0.902f) },
            { "purple", new Color(0.502f, 0, 0.502f) }, { "yellow", new Color(1, 1, 0) }, { "lime", new Color(0, 1, 0) }, { "fuchsia", Color.magenta }, { "magenta", Color.magenta },
            { "white", Color.white }, { "silver", new Color(0.753f, 0.753f, 0.753f) }, { "grey", new Color(0.502f, 0.502f, 0.502f) }, { "gray", new Color(0.502f, 0.502f, 0.502f) },
            { "black", Color.black }, { "orange", new Color(1, 0.647f, 0) }, { "brown", new Color(0.647f, 0.165f, 0.165f) }, { "maroon", new Color(0.502f, 0, 0) },
            { "green", new Color(0, 0.502f, 0) }, { "olive", new Color(0.502f, 0.502f, 0) }, { "navy", new Color(0, 0, 0.502f) }, { "teal", new Color(0, 0.502f, 0.502f) },
            { "aqua", Color.cyan }, { "clear", Color.clear },
        };
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = Color.black;
            if (string.IsNullOrEmpty(htmlString)) return false;
            string s = htmlString.Trim();
            if (s[0] != '#') return s_named.TryGetValue(s, out color);
            string h = s.Substring(1);
            if (h.Length == 3 || h.Length == 4) { var sb = new System.Text.StringBuilder(); foreach (char c in h) sb.Append(c).Append(c); h = sb.ToString(); }
            if (h.Length != 6 && h.Length != 8) return false;
            if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
        static string Hex(float f) => ((Color32)new Color(f, 0, 0, 0)).r.ToString("X2");
        public static string ToHtmlStringRGB(Color color) => Hex(color.r) + Hex(color.g) + Hex(color.b);
        public static string ToHtmlStringRGBA(Color color) => Hex(color.r) + Hex(color.g) + Hex(color.b) + Hex(color.a);
    }

    public static partial class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
        public static ColorSpace desiredColorSpace => activeColorSpace;
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static float lodBias { get; set; } = 1f;
        public static int masterTextureLimit { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; }
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
        /// <summary>
        /// Always level 0 here, SetQualityLevel is ignored, and the only level is named Default.
        /// </summary>
        public static int GetQualityLevel() => 0;
        public static void SetQualityLevel(int index) { }
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { }
        public static string[] names => new[] { "Default" };
    }
    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }

    public static partial class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
        /// <summary>
        /// Gives the machine name, unlike Unity, which derives an identifier from the hardware.
        /// </summary>
        public static string deviceUniqueIdentifier => Environment.MachineName;
        public static string deviceName => Environment.MachineName;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int systemMemorySize => 8192;
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => "CPU";
        public static bool supportsComputeShaders => false;
        /// <summary>
        /// Every format counts as supported in this stub.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
        public static bool SupportsTextureFormat(TextureFormat format) => true;
        public static int maxTextureSize => 16384;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, PlayStation3 = 3, Null = 4, Xbox360 = 6, OpenGLES2 = 8, OpenGLES3 = 11, PlayStationVita = 12, PlayStation4 = 13, XboxOne = 14, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Switch = 22, XboxOneD3D12 = 23, GameCoreXboxOne = 24, GameCoreXboxSeries = 25, PlayStation5 = 26 }
    public enum LightShadowResolution { FromQualitySettings = -1, Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
}
