// Stand-in for UnityEngine's Texture and Texture2D (Unity does not run here): a pixel array in memory, nothing uploaded.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        R8 = 63
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public class Texture : Object
    {
        protected int m_Width;
        protected int m_Height;

        public virtual int width { get { return m_Width; } set { m_Width = value; } }
        public virtual int height { get { return m_Height; } set { m_Height = value; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public Vector2 texelSize => new Vector2(m_Width > 0 ? 1f / m_Width : 0f, m_Height > 0 ? 1f / m_Height : 0f);
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// Pixels are kept as Color32 whatever format says. A format without alpha or with fewer
        /// bits still keeps the full value here, while Unity stores the data in the chosen format.
        /// </summary>
        private Color32[] m_Pixels;
        private static Texture2D s_White;
        private static Texture2D s_Black;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0)
            {
                throw new ArgumentException("Texture dimensions must not be negative.");
            }
            m_Width = width;
            m_Height = height;
            format = textureFormat;
            m_Pixels = new Color32[width * height];
        }

        public TextureFormat format { get; private set; }
        public bool isReadable => true;

        public static Texture2D whiteTexture => s_White ??= Filled(Color.white);
        public static Texture2D blackTexture => s_Black ??= Filled(Color.black);

        private static Texture2D Filled(Color color)
        {
            var tex = new Texture2D(4, 4);
            tex.SetPixels(new Color[] { color, color, color, color, color, color, color, color, color, color, color, color, color, color, color, color });
            return tex;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height)
            {
                m_Pixels[y * m_Width + x] = color;
            }
        }

        // Outside the texture the coordinates clamp or repeat as wrapMode says.
        public Color GetPixel(int x, int y)
        {
            if (m_Width == 0 || m_Height == 0)
            {
                return Color.clear;
            }
            if (wrapMode == TextureWrapMode.Clamp)
            {
                x = Mathf.Clamp(x, 0, m_Width - 1);
                y = Mathf.Clamp(y, 0, m_Height - 1);
            }
            else
            {
                x = ((x % m_Width) + m_Width) % m_Width;
                y = ((y % m_Height) + m_Height) % m_Height;
            }
            return m_Pixels[y * m_Width + x];
        }

        /// <summary>
        /// This stub does no blending, unlike Unity, which interpolates the four nearest texels. It
        /// returns the texel under floor(u*width), floor(v*height): u = 0.6 on a width of 4 gives
        /// 2.4, floored to texel 2.
        /// </summary>
        public Color GetPixelBilinear(float u, float v)
        {
            return GetPixel(Mathf.FloorToInt(u * m_Width), Mathf.FloorToInt(v * m_Height));
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int i = 0; i < colors.Length; i++)
            {
                m_Pixels[i] = colors[i];
            }
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++)
                {
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
                }
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            Array.Copy(colors, m_Pixels, colors.Length);
        }

        public Color[] GetPixels()
        {
            var result = new Color[m_Pixels.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = m_Pixels[i];
            }
            return result;
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])m_Pixels.Clone();
        }

        public bool Reinitialize(int width, int height)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = new Color32[width * height];
            return true;
        }

        // Reads from the screen, which is a blank (opaque black) frame here: nothing is rendered.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            int xMin = Mathf.Max(0, Mathf.FloorToInt(source.xMin));
            int yMin = Mathf.Max(0, Mathf.FloorToInt(source.yMin));
            int xMax = Mathf.Min(Screen.width, Mathf.CeilToInt(source.xMax));
            int yMax = Mathf.Min(Screen.height, Mathf.CeilToInt(source.yMax));
            var black = new Color32(0, 0, 0, 255);
            for (int y = Mathf.Max(0, destY); y < Mathf.Min(m_Height, destY + yMax - yMin); y++)
            {
                int x0 = Mathf.Max(0, destX);
                Array.Fill(m_Pixels, black, y * m_Width + x0, Mathf.Max(0, Mathf.Min(m_Width, destX + xMax - xMin) - x0));
            }
        }

        public void Apply()
        {
        }

        /// <summary>
        /// Here makeNoLongerReadable is ignored, so the pixels and isReadable stay as they were,
        /// while Unity drops the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
        }
    }
}
