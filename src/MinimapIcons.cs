using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Icon sprites drawn in code, as UIKit draws its shapes: white bodies with a baked ink rim, so an
    /// Image's colour tints the body and the rim stays dark. Built once, on first use.
    /// </summary>
    public static class MinimapIcons
    {
        const int Size = 64;
        const float Rim = 0.07f;

        static Sprite s_Bomb;
        static Sprite s_Tank;

        /// <summary>A round bomb with its fuse and spark (the HUD's bomb pips and the minimap).</summary>
        public static Sprite Bomb => s_Bomb != null ? s_Bomb : (s_Bomb = Draw("Bomb Icon", BombShape));

        /// <summary>A tank dot with a nose pointing up (+Z on the map); rotate it by the tank's yaw.</summary>
        public static Sprite Tank => s_Tank != null ? s_Tank : (s_Tank = Draw("Tank Icon", TankShape));

        /// <summary>Signed distance (negative inside), in icon units 0..1, and whether the spot is the spark.</summary>
        delegate float Shape(Vector2 p, out bool spark);

        static float BombShape(Vector2 p, out bool spark)
        {
            float body = Circle(p, new Vector2(0.44f, 0.42f), 0.3f);
            float neck = Circle(p, new Vector2(0.65f, 0.63f), 0.1f);
            float flash = Circle(p, new Vector2(0.82f, 0.82f), 0.09f);
            spark = flash < 0f;
            return Mathf.Min(Mathf.Min(body, neck), flash);
        }

        static float TankShape(Vector2 p, out bool spark)
        {
            spark = false;
            // The nose: a box from the centre up to near the top edge.
            Vector2 q = new Vector2(Mathf.Abs(p.x - 0.5f) - 0.1f, Mathf.Abs(p.y - 0.74f) - 0.2f);
            float nose = Mathf.Min(Mathf.Max(q.x, q.y), 0f) + new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude;
            return Mathf.Min(Circle(p, new Vector2(0.5f, 0.45f), 0.33f), nose);
        }

        static float Circle(Vector2 p, Vector2 c, float r)
        {
            return (p - c).magnitude - r;
        }

        static Sprite Draw(string name, Shape shape)
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[Size * Size];
            var spark = new Color(1f, 0.86f, 0.35f, 1f);
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float d = shape(new Vector2((x + 0.5f) / Size, (y + 0.5f) / Size), out bool isSpark);
                    // One pixel of anti-aliasing on the outer edge and on the rim's inner edge.
                    float alpha = Mathf.Clamp01(0.5f - d * Size);
                    float inner = Mathf.Clamp01(0.5f - (d + Rim) * Size);
                    Color c = Color.Lerp(UIKit.Ink, isSpark ? spark : Color.white, inner);
                    c.a = alpha;
                    pixels[y * Size + x] = c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            return sprite;
        }
    }
}
