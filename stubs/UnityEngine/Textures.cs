// Stand-in for the engine's textures (not the real engine): Texture, Texture2D and RenderTexture
// keep their pixels on the CPU as Color[] rows, bottom row first; Graphics.Blit copies pixels
// between them; ImageConversion.LoadImage decodes PNG with StbImageSharp; Sprite holds a texture.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum RenderTextureReadWrite
    {
        sRGB = 2
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public class Texture : Object
    {
        internal Color[] pixels = new Color[0];
        internal int pixelWidth;
        internal int pixelHeight;

        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;

        public int width
        {
            get { return pixelWidth; }
        }

        public int height
        {
            get { return pixelHeight; }
        }

        internal void Allocate(int w, int h)
        {
            pixelWidth = w;
            pixelHeight = h;
            pixels = new Color[w * h];
        }

        internal override void OnCloned(Object original)
        {
            pixels = (Color[])pixels.Clone();
        }

        /// <summary>Bilinear sample at normalised coordinates, pixel centres at (i + 0.5) / size,
        /// clamped at the edges.</summary>
        internal Color Sample(float u, float v)
        {
            // Sampling always blends the four nearest pixels and clamps at the edges, so
            // filterMode and wrapMode change nothing here, while Unity's Blit and GetPixelBilinear
            // follow them.
            float fx = u * pixelWidth - 0.5f;
            float fy = v * pixelHeight - 0.5f;
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            float tx = fx - x0;
            float ty = fy - y0;
            Color c00 = At(x0, y0), c10 = At(x0 + 1, y0), c01 = At(x0, y0 + 1), c11 = At(x0 + 1, y0 + 1);
            return Color.Lerp(Color.Lerp(c00, c10, tx), Color.Lerp(c01, c11, tx), ty);
        }

        private Color At(int x, int y)
        {
            x = Mathf.Clamp(x, 0, pixelWidth - 1);
            y = Mathf.Clamp(y, 0, pixelHeight - 1);
            return pixels[y * pixelWidth + x];
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // mipChain is ignored and only one level is kept, where Unity allocates a mipmap chain
            // when it is true.
            format = textureFormat;
            Allocate(width, height);
        }

        public Color GetPixelBilinear(float u, float v)
        {
            return Sample(u, v);
        }

        public void SetPixels(Color[] colors)
        {
            // Any length other than width*height throws, whereas Unity, as the message says, also
            // accepts a longer array.
            if (colors.Length != pixels.Length)
                throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color32[] GetPixels32()
        {
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
                result[i] = pixels[i];
            return result;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length)
                throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = colors[i];
        }

        /// <summary>Copies a rect of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            // Unity reads from the screen when no RenderTexture is active; this stub throws
            // instead.
            if (from == null)
                throw new InvalidOperationException("ReadPixels needs an active RenderTexture");
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    int dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height || dx >= pixelWidth || dy >= pixelHeight)
                        continue;
                    pixels[dy * pixelWidth + dx] = from.pixels[sy * from.width + sx];
                }
            }
        }

        // Pixels are already on the CPU; there is no GPU copy to upload.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        internal void LoadRgba(int w, int h, byte[] rgba)
        {
            Allocate(w, h);
            format = TextureFormat.RGBA32;
            // Image rows come top first; texture rows are stored bottom first.
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++)
                {
                    int i = row + x * 4;
                    pixels[y * w + x] = new Color32(rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]);
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> temporaries = new List<RenderTexture>();

        public static RenderTexture active;

        public RenderTextureFormat format;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.format = format;
            Allocate(width, height);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // A new texture is made on every call. Unity pools temporaries and may hand back one
            // released earlier, and its ReleaseTemporary returns the texture to that pool rather
            // than destroying it at once.
            var texture = new RenderTexture(width, height, depthBuffer, format);
            temporaries.Add(texture);
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temporaries.Remove(temp))
                Destroy(temp);
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            Blit(source, dest, Vector2.one, Vector2.zero);
        }

        /// <summary>Each destination pixel at uv samples the source at uv * scale + offset.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // RenderTexture.active is left as it was, while Unity's Blit leaves dest as the active
            // render target.
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x;
                    float v = (y + 0.5f) / dest.height * scale.y + offset.y;
                    dest.pixels[y * dest.width + x] = source.Sample(u, v);
                }
            }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG (or another format StbImageSharp reads) into the texture, which
        /// takes the image's size and the RGBA32 format.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.LoadRgba(image.Width, image.Height, image.Data);
            return true;
        }
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>Left, bottom, right and top border sizes in pixels (for sliced images).</summary>
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            Sprite sprite = Create(texture, rect, pivot, pixelsPerUnit);
            sprite.border = border;
            return sprite;
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null)
                throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rect lies outside the texture");
            // pivot is given as a fraction of the rect; the sprite keeps it in pixels.
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                name = texture.name
            };
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }
    }
}
