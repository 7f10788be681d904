// Stand-in for UnityEngine's Texture, Texture2D, RenderTexture and Sprite (no Unity here): pixels kept in memory.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            name = "";
            base.width = width;
            base.height = height;
            format = textureFormat;
            m_Pixels = new Color[width * height];
        }
        public TextureFormat format { get; }
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels: array size does not match the texture.");
            Array.Copy(colors, m_Pixels, colors.Length);
        }
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color; }
        /// <summary>
        /// Out-of-range coordinates are always clamped here and wrapMode is ignored; Unity clamps
        /// or repeats them by the texture's wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_Pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void Apply() { }
        /// <summary>
        /// Both arguments are ignored here, so pixels stay readable after makeNoLongerReadable;
        /// Unity drops the CPU copy then, and later reads fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        internal override Object ShallowCopy()
        {
            var t = (Texture2D)base.ShallowCopy();
            t.m_Pixels = (Color[])m_Pixels.Clone();
            return t;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { name = ""; base.width = width; base.height = height; this.depth = depth; }
        public int depth { get; set; }
        /// <summary>
        /// Always true in this stub; Unity's Create can fail and return false.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        // pivot is given normalised (0..1) and kept in pixels, as Unity does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null) return null;
            return new Sprite
            {
                name = "", texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size),
                pixelsPerUnit = pixelsPerUnit, border = border,
            };
        }
    }
}
