/*
 * Draws and caches the hunt area sprite for the map pin: a disc in the given color and alpha, with
 * an opaque border and a one-pixel fade to transparent.
 */
using UnityEngine;

namespace ReignOfKings
{
    internal static class HuntMapRing
    {
        private const int Size = 256;
        private const float BorderFraction = 0.025f;
        private static Sprite _sprite;
        private static Color _color;

        internal static Sprite Get(Color color)
        {
            if (_sprite != null && _color == color) return _sprite;
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color opaque = new Color(color.r, color.g, color.b, 1f);
            Color inner = new Color(color.r, color.g, color.b, color.a);
            Color outside = new Color(color.r, color.g, color.b, 0f);
            float center = Size * 0.5f;
            // With Size 256, center is 128 and feather is max(2, 6.4) = 6.4, so pixels out to
            // 121.6 keep the color's alpha, those from 121.6 to 128 are opaque, and those from 128
            // to 129 fade out.
            float feather = Mathf.Max(2f, Size * BorderFraction);
            Color[] pixels = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // The 0.5 offsets measure from pixel centers.
                    float dx = x + 0.5f - center;
                    float dy = y + 0.5f - center;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    Color c = outside;
                    if (d <= center - feather) c = inner;
                    else if (d <= center) c = opaque;
                    else if (d <= center + 1f) c = Color.Lerp(opaque, outside, d - center);
                    pixels[y * Size + x] = c;
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            // Only the latest color's sprite is kept; a new color destroys the old sprite and its
            // texture.
            if (_sprite != null)
            {
                Object.Destroy(_sprite.texture);
                Object.Destroy(_sprite);
            }
            _sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
            _sprite.name = "RoK_HuntArea";
            _color = color;
            return _sprite;
        }
    }
}
