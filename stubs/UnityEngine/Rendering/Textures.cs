// Stand-in for the Unity engine: textures and sprites (pixels kept in memory; PNG files decoded by LoadImage).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public partial class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public partial class Texture2D : Texture
    {
        private Color[] _pixels;
        private bool _readable = true;

        // A blank texture (an asset loaded from a placeholder bundle) is one pixel.
        private Texture2D() : this(1, 1, TextureFormat.RGBA32, false, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            // The format, mip chain and linear flags are ignored: every texture keeps one full
            // Color per pixel and has no mip levels, unlike Unity, where the format decides what
            // is stored.
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        private void CheckReadable()
        {
            if (!_readable)
            {
                throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                _pixels[y * width + x] = color;
            }
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != _pixels.Length)
            {
                Debug.LogError("Texture2D.SetPixels: " + colors.Length + " colours for " + _pixels.Length + " pixels.");
                return;
            }
            Array.Copy(colors, _pixels, colors.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors.Length != _pixels.Length)
            {
                Debug.LogError("Texture2D.SetPixels32: " + colors.Length + " colours for " + _pixels.Length + " pixels.");
                return;
            }
            for (int i = 0; i < colors.Length; i++)
            {
                _pixels[i] = colors[i];
            }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            // Nothing is uploaded here and updateMipmaps has no effect, whereas Unity copies the
            // pixels to the GPU; only makeNoLongerReadable changes state, and after it every pixel
            // read or write throws.
            if (makeNoLongerReadable)
            {
                _readable = false;
            }
        }

        // Decodes an 8-bit, non-interlaced PNG (grey, grey+alpha, RGB, RGBA) into the texture, resizing it; false for anything else.
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            Color[] pixels;
            int w, h;
            try
            {
                if (!DecodePng(data, out w, out h, out pixels))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            width = w;
            height = h;
            _pixels = pixels;
            _readable = !markNonReadable;
            return true;
        }

        private static bool DecodePng(byte[] data, out int w, out int h, out Color[] pixels)
        {
            w = h = 0;
            pixels = null;
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 8)
            {
                return false;
            }
            for (int i = 0; i < 8; i++)
            {
                if (data[i] != signature[i])
                {
                    return false;
                }
            }
            int colorType = -1;
            MemoryStream idat = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int length = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (type == "IHDR")
                {
                    w = (data[body] << 24) | (data[body + 1] << 16) | (data[body + 2] << 8) | data[body + 3];
                    h = (data[body + 4] << 24) | (data[body + 5] << 16) | (data[body + 6] << 8) | data[body + 7];
                    colorType = data[body + 9];
                    if (data[body + 8] != 8 || data[body + 12] != 0)
                    {
                        return false;
                    }
                }
                else if (type == "IDAT")
                {
                    idat.Write(data, body, length);
                }
                else if (type == "IEND")
                {
                    break;
                }
                pos = body + length + 4;
            }
            int channels = colorType switch { 0 => 1, 4 => 2, 2 => 3, 6 => 4, _ => 0 };
            if (channels == 0 || w <= 0 || h <= 0)
            {
                return false;
            }
            idat.Position = 0;
            MemoryStream raw = new MemoryStream();
            using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                z.CopyTo(raw);
            }
            byte[] bytes = raw.ToArray();
            int stride = w * channels;
            if (bytes.Length < h * (stride + 1))
            {
                return false;
            }
            byte[] previous = new byte[stride];
            byte[] line = new byte[stride];
            pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                int filter = bytes[y * (stride + 1)];
                Array.Copy(bytes, y * (stride + 1) + 1, line, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int left = i >= channels ? line[i - channels] : 0;
                    int up = previous[i];
                    int upLeft = i >= channels ? previous[i - channels] : 0;
                    int add = filter switch
                    {
                        1 => left,
                        2 => up,
                        3 => (left + up) / 2,
                        4 => Paeth(left, up, upLeft),
                        _ => 0
                    };
                    line[i] = (byte)(line[i] + add);
                }
                // PNG rows run top-down; texture rows run bottom-up.
                int row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    int o = x * channels;
                    byte r = line[o], g, b, a = 255;
                    if (channels <= 2)
                    {
                        g = b = r;
                        if (channels == 2)
                        {
                            a = line[o + 1];
                        }
                    }
                    else
                    {
                        g = line[o + 1];
                        b = line[o + 2];
                        if (channels == 4)
                        {
                            a = line[o + 3];
                        }
                    }
                    pixels[row + x] = new Color32(r, g, b, a);
                }
                byte[] swap = previous;
                previous = line;
                line = swap;
            }
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null)
            {
                return null;
            }
            // Pivot and pixelsPerUnit are dropped and only the texture and rect are kept, whereas
            // a Unity sprite keeps both and reports them through its pivot and pixelsPerUnit
            // properties.
            return new Sprite
            {
                texture = texture,
                rect = rect
            };
        }
    }
}
