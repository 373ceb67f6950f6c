// Stand-in for the Unity engine's textures and images (Texture, Texture2D, RenderTexture, Sprite,
// ImageConversion, ScreenCapture, Graphics.Blit), written from how the mod calls them. A texture is a
// plain width × height array of colours; LoadImage reads a PNG's size from its IHDR chunk (the pixels
// stay blank) and CaptureScreenshot writes a blank PNG, since the stand-in has no renderer. Not Unity's code.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// Texture2D and RenderTexture both keep their colours in the inherited pixel array, row by row
    /// from the bottom, which Blit and ReadPixels copy between; ImageConversion sizes textures from
    /// PNG headers and encodes pixel arrays back into PNG files for ScreenCapture.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        internal Color[] pixels = new Color[0];

        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = new Color[newWidth * newHeight];
        }

        internal override Object CloneAsset()
        {
            var copy = (Texture)base.CloneAsset();
            copy.pixels = (Color[])pixels.Clone();
            return copy;
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { Resize(width, height); }
        /// <summary>
        /// The format, mip chain and linear flags are ignored in this stub: every texture is a
        /// plain colour array, unlike Unity, which allocates the texture in the given format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height) { }

        public Color GetPixel(int x, int y) => pixels[Wrap(y, height) * width + Wrap(x, width)];
        public void SetPixel(int x, int y, Color color)
        {
            // Coordinates outside the texture are dropped in this stub, unlike Unity, where
            // SetPixel clamps or repeats them according to the wrap mode.
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++) block[j * blockWidth + i] = GetPixel(x + i, y + j);
            }
            return block;
        }

        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));

        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            Color bottom = Color.LerpUnclamped(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            Color top = Color.LerpUnclamped(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.LerpUnclamped(bottom, top, ty);
        }

        /// <summary>Copies the given block of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            if (from == null) return;
            for (int j = 0; j < (int)source.height; j++)
            {
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j;
                    if (sx < from.width && sy < from.height) SetPixel(destX + i, destY + j, from.pixels[sy * from.width + sx]);
                }
            }
        }

        /// <summary>
        /// Apply does nothing in this stub, since pixels are read straight from the array; in Unity
        /// it uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data);

        private int Wrap(int value, int size)
        {
            if (wrapMode == TextureWrapMode.Repeat) return ((value % size) + size) % size;
            return Mathf.Clamp(value, 0, size - 1);
        }
    }

    public class RenderTexture : Texture
    {
        internal RenderTexture(int width, int height, int depth) { Resize(width, height); }

        public static RenderTexture active { get; set; }
        /// <summary>
        /// Each call makes a new texture and ignores the depth buffer, where Unity reuses textures
        /// from a pool; ReleaseTemporary here destroys the texture rather than returning it to a
        /// pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the destination (nearest pixel when the sizes differ).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width, sy = y * source.height / dest.height;
                    dest.pixels[y * dest.width + x] = source.pixels[sy * source.width + sx];
                }
            }
        }
    }

    public class Sprite : Object
    {
        private Vector2 normalizedPivot;

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }

        /// <summary>The sprite's box in its own units (pixels / pixelsPerUnit), around its pivot.</summary>
        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size / pixelsPerUnit;
                return new Bounds(Vector2.Scale(new Vector2(0.5f, 0.5f) - normalizedPivot, size), size);
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, normalizedPivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>Sizes the texture from the PNG's IHDR chunk (pixels stay blank); false for data that isn't a PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG data is accepted in this stub, so a JPG that Unity would load gives false
            // here.
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < Signature.Length; i++) if (data[i] != Signature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = ReadInt(data, 16), h = ReadInt(data, 20);
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }

        private static int ReadInt(byte[] data, int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];

        /// <summary>Encodes RGBA pixels (bottom row first, as textures hold them) as a PNG file.</summary>
        internal static byte[] EncodePng(int width, int height, Color[] pixels)
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[y * width + x];
                    raw.Write(new[] { c.r, c.g, c.b, c.a }, 0, 4);
                }
            }
            var zlib = new MemoryStream();
            using (var z = new ZLibStream(zlib, CompressionLevel.Optimal, true)) raw.WriteTo(z);

            var png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);
            var header = new byte[13];
            WriteInt(header, 0, width);
            WriteInt(header, 4, height);
            header[8] = 8;
            header[9] = 6;
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", zlib.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteInt(byte[] into, int at, int value)
        {
            into[at] = (byte)(value >> 24);
            into[at + 1] = (byte)(value >> 16);
            into[at + 2] = (byte)(value >> 8);
            into[at + 3] = (byte)value;
        }

        private static void WriteChunk(Stream png, string type, byte[] body)
        {
            var chunk = new byte[8 + body.Length];
            WriteInt(chunk, 0, body.Length);
            for (int i = 0; i < 4; i++) chunk[4 + i] = (byte)type[i];
            body.CopyTo(chunk, 8);
            png.Write(chunk, 0, chunk.Length);
            var crc = new byte[4];
            WriteInt(crc, 0, (int)Crc32(chunk, 4, chunk.Length - 4));
            png.Write(crc, 0, 4);
        }

        private static uint Crc32(byte[] data, int offset, int count)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a blank PNG of the screen's size at the path (the stand-in has no rendered image).</summary>
        public static void CaptureScreenshot(string filename) =>
            File.WriteAllBytes(filename, ImageConversion.EncodePng(Screen.width, Screen.height, new Color[Screen.width * Screen.height]));
    }
}
