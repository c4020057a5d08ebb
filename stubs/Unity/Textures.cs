// Stand-in for the engine's textures: Texture, Texture2D (a CPU copy for scripts and a GPU copy for
// rendering, joined by Apply), RenderTexture (with temporaries and the active target) and Graphics.Blit.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Textures keep their pixels as Color32 arrays. Texture2D holds a script-side copy and a
    /// rendering-side copy that Apply joins, and RenderTexture, temporaries and Blit work on the
    /// rendering-side array in managed code.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Texture : Object
    {
        [SerializeField] internal int m_width, m_height;
        // What rendering sees; null while a render texture is not created.
        [SerializeField] internal Color32[] m_gpu;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public int anisoLevel = 1;

        public int width => m_width;
        public int height => m_height;
        public virtual Rendering.TextureDimension dimension => Rendering.TextureDimension.Tex2D;

        internal virtual Color32[] Gpu => m_gpu;

        /// <summary>
        /// Mirror and MirrorOnce clamp here, unlike Unity, which mirrors the coordinates.
        /// </summary>
        private int Wrap(int i, int n) => wrapMode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Mathf.Clamp(i, 0, n - 1);
        private Color Texel(Color32[] px, int x, int y) => px[Wrap(y, m_height) * m_width + Wrap(x, m_width)];

        /// <summary>The colour a shader reads at (u, v), honouring filterMode and wrapMode.</summary>
        internal Color Sample(float u, float v)
        {
            var px = Gpu;
            if (filterMode == FilterMode.Point)
                return Texel(px, Mathf.FloorToInt(u * m_width), Mathf.FloorToInt(v * m_height));
            float fx = u * m_width - 0.5f, fy = v * m_height - 0.5f;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            var bottom = Color.Lerp(Texel(px, x0, y0), Texel(px, x0 + 1, y0), tx);
            var top = Color.Lerp(Texel(px, x0, y0 + 1), Texel(px, x0 + 1, y0 + 1), tx);
            return Color.Lerp(bottom, top, ty);
        }

        internal override Object CloneAsset()
        {
            var copy = (Texture)base.CloneAsset();
            copy.m_gpu = (Color32[])m_gpu?.Clone();
            return copy;
        }
    }

    public class Texture2D : Texture
    {
        // What scripts read and write; null once the texture is no longer readable.
        [SerializeField] private Color32[] m_cpu;
        public TextureFormat format;

        private static Texture2D s_white, s_black;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width;
            m_height = height;
            format = textureFormat;
            m_cpu = new Color32[width * height];
            m_gpu = new Color32[width * height];
        }

        public static Texture2D whiteTexture => s_white != null ? s_white : s_white = Filled("white", Color.white);
        public static Texture2D blackTexture => s_black != null ? s_black : s_black = Filled("black", Color.clear);
        private static Texture2D Filled(string name, Color c)
        {
            var t = new Texture2D(4, 4) { name = name };
            Array.Fill(t.m_cpu, (Color32)c);
            t.Apply();
            return t;
        }

        public bool isReadable => m_cpu != null;
        private Color32[] Cpu => m_cpu ?? throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        private Color32 Store(Color32 c)
        {
            if (format == TextureFormat.RGB24) c.a = 255;
            return c;
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped here, unlike Unity, which clamps or repeats
        /// them by wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => Cpu[Mathf.Clamp(y, 0, m_height - 1) * m_width + Mathf.Clamp(x, 0, m_width - 1)];
        public Color[] GetPixels() => Array.ConvertAll(Cpu, c => (Color)c);
        public Color32[] GetPixels32() => (Color32[])Cpu.Clone();

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_width && y < m_height) Cpu[y * m_width + x] = Store(color);
        }
        public void SetPixels(Color[] colors) => SetPixels32(Array.ConvertAll(colors, c => (Color32)c));
        public void SetPixels32(Color32[] colors)
        {
            var cpu = Cpu;
            if (colors == null || colors.Length != cpu.Length) throw new UnityException("SetPixels32 called with invalid number of pixels in the array");
            for (int i = 0; i < cpu.Length; i++) cpu[i] = Store(colors[i]);
        }

        /// <summary>Uploads the script-side pixels to what rendering sees.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            m_gpu = (Color32[])Cpu.Clone();
            if (makeNoLongerReadable) m_cpu = null;
        }

        /// <summary>Copies pixels of RenderTexture.active into the script-side pixels (bottom-left origin).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var cpu = Cpu;
            var rt = RenderTexture.active;
            // With no active render texture this stub reads nothing, unlike Unity, which then
            // reads from the screen.
            if (rt == null) return;
            var src = rt.Gpu;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height || dx < 0 || dy < 0 || dx >= m_width || dy >= m_height) continue;
                    cpu[dy * m_width + dx] = Store(src[sy * rt.width + sx]);
                }
        }

        internal override Object CloneAsset()
        {
            var copy = (Texture2D)base.CloneAsset();
            copy.m_cpu = (Color32[])m_cpu?.Clone();
            return copy;
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> s_free = new List<RenderTexture>();
        public static RenderTexture active;
        public int depth;
        public RenderTextureFormat format;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_width = width;
            m_height = height;
            this.depth = depth;
            this.format = format;
        }
        /// <summary>Same size and format as the other; its contents are not copied.</summary>
        public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.width, textureToCopy.height, textureToCopy.depth, textureToCopy.format) { }

        public bool Create()
        {
            m_gpu ??= new Color32[m_width * m_height];
            return true;
        }
        public bool IsCreated() => m_gpu != null;
        public void Release() => m_gpu = null;
        // Rendering into or reading from a texture that is not created creates it, as the engine does.
        internal override Color32[] Gpu { get { Create(); return m_gpu; } }

        /// <summary>
        /// readWrite is ignored here, and a released temporary stays pooled until destroyed, unlike
        /// Unity, which applies the colour space and frees temporaries left unused for a few
        /// frames.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            s_free.RemoveAll(t => t == null);
            var rt = s_free.Find(t => t.width == width && t.height == height && t.depth == depthBuffer && t.format == format);
            if (rt != null) s_free.Remove(rt);
            else rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !s_free.Contains(temp)) s_free.Add(temp);
        }

        internal override void DestroyNow()
        {
            m_gpu = null;
            s_free.Remove(this);
            base.DestroyNow();
        }
    }

    public static class Graphics
    {
        /// <summary>Draws source over the whole of dest, scaled with the source's filter mode.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest draws nothing here, and dest is not made RenderTexture.active
            // afterwards, unlike Unity, which blits to the screen for null and leaves dest active.
            if (dest == null) return;
            var dst = dest.Gpu;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dst[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }
}
