/*
 * Draws a 64x64 procedural icon: a 4-pixel purple frame, a wavy dark-green band near the bottom,
 * and a 5x7 bitmap glyph in light lavender, scaled to 6-pixel cells.
 */
using UnityEngine;

namespace FenmeNia.TerrainAdjuster.Utilities;

internal static class RestoreIcon
{
    internal static Sprite Create()
    {
        Texture2D texture = new(64, 64, TextureFormat.RGBA32, false);
        texture.name = "FenmeNia_Restore_Original_R";
        texture.wrapMode = TextureWrapMode.Clamp;
        Color[] pixels = new Color[64 * 64];
        string[] glyph = { "11110", "10001", "10001", "11110", "10100", "10010", "10001" };
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                Color pixel = x < 4 || x >= 60 || y < 4 || y >= 60 ? new Color(.62f, .2f, 1f, 1f)
                    : y < 19f + 4f * Mathf.Sin(x * .13f) ? new Color(.13f, .21f, .17f, 1f)
                    : new Color(.06f, .08f, .12f, 1f);
                // Each glyph cell is 6 px, and rows count down from y=52, so the glyph's first row
                // is at the top; for example, x=23, y=50 maps to column 1, row 0.
                int column = (x - 17) / 6, row = (52 - y) / 6;
                // The bounds check keeps column within 0 to 4 and row non-negative before
                // indexing.
                if (x >= 17 && x < 47 && y > 10 && y <= 52 && row < 7 && glyph[row][column] == '1')
                    pixel = new Color(.94f, .9f, 1f, 1f);
                pixels[y * 64 + x] = pixel;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 64);
    }
}
