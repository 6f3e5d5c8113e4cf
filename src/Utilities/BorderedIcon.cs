/*
 * Makes a copy of a sprite surrounded by a solid pink border. The source texture is blitted to a
 * temporary render texture so its pixels can be read back, the sprite's rect is copied out, and
 * the copy is drawn centred on a larger filled texture.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace FenmeNia.TerrainAdjuster.Utilities;

internal static class BorderedIcon
{
    internal static Sprite Create(Sprite source)
    {
        // Without a graphics device nothing can be rendered, so the source is returned unchanged.
        if (!source || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return source;
        Rect area = source.textureRect;
        int width = Mathf.RoundToInt(area.width), height = Mathf.RoundToInt(area.height);
        RenderTexture buffer = RenderTexture.GetTemporary(source.texture.width, source.texture.height, 0,
            RenderTextureFormat.ARGB32);
        RenderTexture previous = RenderTexture.active;
        Texture2D copy = null;
        try
        {
            Graphics.Blit(source.texture, buffer);
            RenderTexture.active = buffer;
            copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
            copy.ReadPixels(area, 0, 0);
            copy.Apply();
            // The border is 6% of the shorter side and at least 3 px; a 64x64 icon gets
            // round(3.84) = 4 px, which gives a 72x72 texture.
            int border = Mathf.Max(3, Mathf.RoundToInt(Mathf.Min(width, height) * .06f));
            Texture2D texture = new(width + border * 2, height + border * 2, TextureFormat.RGBA32, false);
            texture.name = "FenmeNia_SuperFlat_RuntimeBorder";
            texture.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[texture.width * texture.height];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color(1f, 0f, .75f, 1f);
            texture.SetPixels(pixels);
            texture.SetPixels(border, border, width, height, copy.GetPixels());
            // Passing true frees the CPU-side copy and makes the texture non-readable.
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f),
                source.pixelsPerUnit);
        }
        finally
        {
            // Restores the previous render target and releases the temporaries even when an
            // exception is thrown.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(buffer);
            if (copy) Object.Destroy(copy);
        }
    }
}
