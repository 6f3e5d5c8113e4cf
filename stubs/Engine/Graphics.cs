// Stand-in for the Unity engine's textures, sprites and render textures: real pixels in memory,
// Graphics.Blit and ReadPixels copying them; no GPU. The host may set the graphics device to Null.
using System;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum TextureWrapMode { Repeat, Clamp }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    public class Texture : Object
    {
        internal Color[] pixels;
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(colors, row * blockWidth, pixels, (y + row) * width + x, blockWidth);
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        /// <summary>
        /// Copies the source area of RenderTexture.active to (destX, destY).
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture active = RenderTexture.active;
            for (int row = 0; row < (int)source.height; row++)
                Array.Copy(active.pixels, ((int)source.y + row) * active.width + (int)source.x, pixels,
                    (destY + row) * width + destX, (int)source.width);
        }

        /// <summary>
        /// Uploads to the GPU in the engine; the stand-in keeps its pixels in memory, so nothing is left to do.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height) { }
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new(width, height);

        public static void ReleaseTemporary(RenderTexture temporary) => Destroy(temporary);
    }

    public static class Graphics
    {
        /// <summary>
        /// Draws the source over the whole destination, nearest pixel.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] =
                        source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new() { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit, name = texture.name };
    }

    public sealed class Material : Object
    {
        public Texture mainTexture { get; set; }
    }
}
