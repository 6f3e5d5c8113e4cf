/*
 * Draws a 64x64 procedural icon: a dark disc of radius 30 with teal wavy stripes and an orange
 * cross on top.
 */
using UnityEngine;

namespace FenmeNia.TerrainAdjuster.Utilities;

internal static class DevelopmentIcon
{
    internal static Sprite Create()
    {
        Texture2D texture = new(64, 64, TextureFormat.RGBA32, false);
        texture.name = "FenmeNia_OriginalDevelopmentIcon";
        Color[] pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                float dx = x - 31.5f, dy = y - 31.5f;
                bool plate = dx * dx + dy * dy < 30f * 30f;
                Color pixel = plate ? new Color(0.035f, 0.11f, 0.13f, 1f) : Color.clear;
                // A stripe appears where the sine-shifted row modulo 10 is below 2, giving 2-pixel
                // bands every 10 rows.
                float wave = y - 6f * Mathf.Sin(x * 0.09f);
                if (plate && x > 9 && x < 54 && y > 10 && y < 54 && Mathf.Repeat(wave, 10f) < 2f)
                    pixel = new Color(0.30f, 0.88f, 0.68f, 1f);
                // Checked after the stripes, so the cross is drawn over them.
                if (plate && ((x >= 29 && x <= 33 && y > 12 && y < 52) || (x > 23 && x < 40 && y > 34 && y < 40)))
                    pixel = new Color(1f, 0.72f, 0.25f, 1f);
                pixels[y * 64 + x] = pixel;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 64f);
    }
}
