// Stand-in for the engine's textures and images (UnityEngine.dll): Texture2D and RenderTexture
// hold real pixels (bottom row first, as the engine's are), Blit, GL.Clear and ReadPixels copy
// them, ImageConversion decodes PNG/JPEG with StbImageSharp and encodes with StbImageWriteSharp,
// and Sprite.Create gives a sprite's rect, border, uv and vertices.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9, ARGBFloat = 11 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public class Texture : Object
    {
        internal int m_width, m_height;
        internal Color[] m_pixels;

        /// <summary>
        /// The setter throws for every texture in this stub, RenderTexture included, unlike Unity,
        /// where a RenderTexture's width and height may be set before it is created.
        /// </summary>
        public virtual int width { get => m_width; set => throw new NotImplementedException(); }
        public virtual int height { get => m_height; set => throw new NotImplementedException(); }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        internal Color[] Pixels => m_pixels ?? (m_pixels = new Color[m_width * m_height]);
        internal virtual bool HasAlpha => true;
        internal virtual bool IsFloat => false;

        /// <summary>What the format keeps of a colour: 8-bit ones clamp, ones without alpha are opaque.</summary>
        internal Color Store(Color c)
        {
            if (!IsFloat) c = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), Mathf.Clamp01(c.a));
            if (!HasAlpha) c.a = 1f;
            return c;
        }

        /// <summary>
        /// Mirror and MirrorOnce clamp here, as Clamp does, unlike Unity, which mirrors the texture
        /// at its edges.
        /// </summary>
        static int Wrap(int i, int n, TextureWrapMode mode)
        {
            if (mode == TextureWrapMode.Repeat) return (i % n + n) % n;
            return i < 0 ? 0 : i >= n ? n - 1 : i;
        }

        internal Color Texel(int x, int y) =>
            m_width == 0 || m_height == 0 ? Color.clear : Pixels[Wrap(y, m_height, wrapMode) * m_width + Wrap(x, m_width, wrapMode)];

        /// <summary>Point sampling at a 0..1 texture coordinate.</summary>
        internal Color Sample(float u, float v) => Texel(Mathf.FloorToInt(u * m_width), Mathf.FloorToInt(v * m_height));

        internal void Fill(Color c)
        {
            c = Store(c);
            var p = Pixels;
            for (int i = 0; i < p.Length; i++) p[i] = c;
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain and linear are ignored, so no mipmap levels are kept, unlike Unity, which
        /// builds them when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false) =>
            Reinitialize(width, height, textureFormat, mipChain);

        internal override bool HasAlpha => format != TextureFormat.RGB24 && format != TextureFormat.RGB565;
        internal override bool IsFloat => format == TextureFormat.RGBAHalf || format == TextureFormat.RGBAFloat;

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            m_width = width;
            m_height = height;
            this.format = format;
            m_pixels = new Color[width * height];
            return true;
        }

        public Color GetPixel(int x, int y) => Texel(x, y);

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_width && y < m_height) Pixels[y * m_width + x] = Store(color);
        }

        public Color[] GetPixels() => (Color[])Pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < m_width * m_height)
                throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < m_width * m_height; i++) Pixels[i] = Store(colors[i]);
        }

        /// <summary>
        /// An empty body in this stub: SetPixel and SetPixels already change the array that Blit,
        /// ReadPixels and the encoders read, whereas Unity needs Apply to upload the changes to the
        /// GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Copies a rect of the active render target (bottom-left origin) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var src = RenderTexture.active;
            if (src == null) return; // the screen: it holds no pixels here
            int sx = Mathf.RoundToInt(source.x), sy = Mathf.RoundToInt(source.y);
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            if (sx < 0 || sy < 0 || sx + w > src.width || sy + h > src.height)
                Debug.LogError("Trying to read pixel out of bounds");
            var from = src.Pixels;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= src.width || fy >= src.height || tx < 0 || ty < 0 || tx >= m_width || ty >= m_height) continue;
                    Pixels[ty * m_width + tx] = Store(from[fy * src.width + fx]);
                }
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_free = new List<RenderTexture>();

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            m_width = width;
            m_height = height;
            this.depth = depth;
            this.format = format;
        }

        internal override bool IsFloat => format == RenderTextureFormat.ARGBHalf || format == RenderTextureFormat.ARGBFloat || format == RenderTextureFormat.DefaultHDR;

        public static RenderTexture active { get; set; }

        /// <summary>Allocates the pixels; a texture used before Create is created on first use.</summary>
        public bool Create() { _ = Pixels; return true; }
        /// <summary>Frees the pixels: their content is lost.</summary>
        public void Release() => m_pixels = null;

        /// <summary>
        /// A released temporary stays in the pool until a request with the same size, depth and
        /// format takes it, unlike Unity, which frees pooled textures that go unused for a few
        /// frames.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            s_free.RemoveAll(t => t == null);
            var rt = s_free.Find(t => t.m_width == width && t.m_height == height && t.depth == depthBuffer && t.format == format);
            if (rt == null) return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
            s_free.Remove(rt);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !s_free.Contains(temp)) s_free.Add(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>Fills dest with source sampled at uv * scale + offset; dest becomes active.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            RenderTexture.active = dest;
            if (dest == null || source == null) return;
            var to = dest.Pixels;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x, v = (y + 0.5f) / dest.height * scale.y + offset.y;
                    // Each texel takes the nearest source texel whatever the source's filterMode,
                    // unlike Unity, which blends neighbouring texels for a Bilinear or Trilinear
                    // source.
                    to[y * dest.width + x] = dest.Store(source.Sample(u, v));
                }
        }
    }

    public static class GL
    {
        /// <summary>Clears the active render target (nothing when the screen is the target).</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            if (clearColor && RenderTexture.active != null) RenderTexture.active.Fill(backgroundColor);
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (to ARGB32) or JPEG (to RGB24) into the texture, resizing it; false for anything else.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null || data.Length < 4) return false;
            bool png = data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47;
            bool jpg = data[0] == 0xFF && data[1] == 0xD8;
            // On failure the texture is left as it was, unlike Unity, which turns it into a small
            // question-mark image; markNonReadable is ignored.
            if (!png && !jpg) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Data == null) return false;
            tex.Reinitialize(image.Width, image.Height, jpg ? TextureFormat.RGB24 : TextureFormat.ARGB32, false);
            var p = tex.Pixels;
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    p[y * image.Width + x] = tex.Store(new Color(image.Data[i] / 255f, image.Data[i + 1] / 255f, image.Data[i + 2] / 255f, image.Data[i + 3] / 255f));
                }
            return true;
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => Encode(tex, false, Mathf.Clamp(quality, 1, 100));
        public static byte[] EncodeToPNG(this Texture2D tex) => Encode(tex, tex.HasAlpha, 0);

        static byte[] Encode(Texture2D tex, bool alpha, int jpegQuality)
        {
            int w = tex.width, h = tex.height, n = alpha ? 4 : 3;
            var data = new byte[w * h * n];
            var p = tex.Pixels;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color c = p[(h - 1 - y) * w + x];
                    int i = (y * w + x) * n;
                    data[i] = Byte(c.r); data[i + 1] = Byte(c.g); data[i + 2] = Byte(c.b);
                    if (alpha) data[i + 3] = Byte(c.a);
                }
            var comps = alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue;
            using (var stream = new MemoryStream())
            {
                var writer = new ImageWriter();
                if (jpegQuality > 0) writer.WriteJpg(data, w, h, comps, stream, jpegQuality);
                else writer.WritePng(data, w, h, comps, stream);
                return stream.ToArray();
            }
        }

        static byte Byte(float v) => (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
    }

    public enum SpritePackingRotation { None = 0, FlipHorizontal = 1, FlipVertical = 2, Rotate180 = 3, Any = 15 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>The pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        /// <summary>Left, bottom, right, top, in pixels.</summary>
        public Vector4 border { get; private set; }
        /// <summary>
        /// Always false here, and packingRotation is always None, unlike Unity, where a sprite
        /// packed into an atlas reports true and its packing rotation.
        /// </summary>
        public bool packed => false;
        public SpritePackingRotation packingRotation => SpritePackingRotation.None;

        /// <summary>The mesh's corners on the texture, 0 to 1.</summary>
        public Vector2[] uv
        {
            get
            {
                float w = texture.width, h = texture.height;
                return Corners(p => new Vector2((rect.x + p.x) / w, (rect.y + p.y) / h));
            }
        }

        /// <summary>The mesh's corners in units, around the pivot.</summary>
        public Vector2[] vertices => Corners(p => (p - pivot) / pixelsPerUnit);

        /// <summary>
        /// Every sprite gets the rect's four corners whatever meshType is, unlike Unity, whose
        /// Tight mesh follows the sprite's opaque outline.
        /// </summary>
        Vector2[] Corners(Func<Vector2, Vector2> f) => new[]
        {
            f(new Vector2(0f, 0f)), f(new Vector2(0f, rect.height)), f(new Vector2(rect.width, rect.height)), f(new Vector2(rect.width, 0f)),
        };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default(Vector4), bool generateFallbackPhysicsShape = false)
        {
            if (texture == null) return null;
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height || rect.width <= 0 || rect.height <= 0)
            {
                Debug.LogError("Could not create sprite: the rect lies outside the texture");
                return null;
            }
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f, border = border,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            };
        }
    }
}
