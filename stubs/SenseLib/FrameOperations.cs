// Stand-in for SenseLib.Utils.FrameOperations (the real sensor library cannot be had): work on raw
// pixel arrays, written from what the program's files call.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using SenseLib.DataFrames.Kinect;

namespace SenseLib.Utils.FrameOperations
{
    /// <summary>Color = Bgra32, Gray = 16-bit, GrayRange = 8-bit body index.</summary>
    public enum ColorTypes
    {
        Color, Gray, GrayRange
    }

    public static class Decompress
    {
        internal static int BytesPerPixel(ColorTypes type)
        {
            return type == ColorTypes.Color ? 4 : type == ColorTypes.Gray ? 2 : 1;
        }

        /// <summary>
        /// A compressed image is its width and height (two little-endian ints), then its raw pixels
        /// in zlib form. Returns the raw pixels and sets the sizes from the data.
        /// </summary>
        public static byte[] DecompressImage(byte[] data, ref int width, ref int height, ColorTypes type)
        {
            width = BitConverter.ToInt32(data, 0);
            height = BitConverter.ToInt32(data, 4);
            var pixels = new byte[width * height * BytesPerPixel(type)];
            using (var zlib = new ZLibStream(new MemoryStream(data, 8, data.Length - 8), CompressionMode.Decompress))
            {
                zlib.ReadExactly(pixels);
            }
            return pixels;
        }
    }

    public static class Transform
    {
        // Kinect v2 joint pairs joined by a bone.
        private static readonly int[,] bones =
        {
            { 0, 1 }, { 1, 20 }, { 20, 2 }, { 2, 3 }, { 20, 4 }, { 4, 5 }, { 5, 6 }, { 6, 7 }, { 7, 21 }, { 6, 22 },
            { 20, 8 }, { 8, 9 }, { 9, 10 }, { 10, 11 }, { 11, 23 }, { 10, 24 }, { 0, 12 }, { 12, 13 }, { 13, 14 },
            { 14, 15 }, { 0, 16 }, { 16, 17 }, { 17, 18 }, { 18, 19 }
        };
        private const int Head = 3;

        // 3 x 5 glyphs, rows top to bottom; characters not listed are left blank.
        private static readonly Dictionary<char, string> glyphs = new Dictionary<char, string>
        {
            { '0', "111101101101111" }, { '1', "010110010010111" }, { '2', "111001111100111" }, { '3', "111001111001111" },
            { '4', "101101111001001" }, { '5', "111100111001111" }, { '6', "111100111101111" }, { '7', "111001001001001" },
            { '8', "111101111101111" }, { '9', "111101111001111" }, { 'P', "111101111100100" }, { 'e', "010101111100011" },
            { 'r', "000011100100100" }, { 's', "011100010001110" }, { 'o', "000010101101010" }, { 'n', "000110101101101" },
            { 'f', "011100110100100" }, { 'a', "000011101101011" }, { 'm', "000101111101101" }, { '-', "000000111000000" },
            { ':', "000010000010000" }, { '.', "000000000000010" }
        };

        public static byte[] FlipLR(byte[] data, int width, int height, ColorTypes type)
        {
            int bpp = Decompress.BytesPerPixel(type);
            var result = new byte[data.Length];
            for (int y = 0; y < height; y++)
            {
                int row = y * width * bpp;
                for (int x = 0; x < width; x++)
                {
                    Buffer.BlockCopy(data, row + x * bpp, result, row + (width - 1 - x) * bpp, bpp);
                }
            }
            return result;
        }

        /// <summary>Gamma on 16-bit gray: out = 65535 * (in / 65535) ^ gamma.</summary>
        public static byte[] GammaCorrection(byte[] data, int width, int height, double gamma)
        {
            var table = new ushort[65536];
            for (int v = 0; v < table.Length; v++)
            {
                table[v] = (ushort)Math.Round(65535 * Math.Pow(v / 65535.0, gamma));
            }
            var result = new byte[data.Length];
            for (int i = 0; i + 1 < width * height * 2; i += 2)
            {
                BitConverter.TryWriteBytes(result.AsSpan(i, 2), table[BitConverter.ToUInt16(data, i)]);
            }
            return result;
        }

        /// <summary>A copy of the colour image with the tracked bodies' bones drawn on it.</summary>
        public static byte[] SkeletonToColor(KinectFrame frame, ColorTypes type, bool drawJoints, int thickness)
        {
            var image = (byte[])frame.ColorImage.Clone();
            DrawSkeletons(image, frame, frame.WidthColor, frame.HeightColor, type, drawJoints, thickness);
            return image;
        }

        /// <summary>A copy of a depth, infrared or body image with the tracked bodies' bones drawn on it.</summary>
        public static byte[] SkeletonToGray(byte[] data, KinectFrame frame, ColorTypes type, bool drawJoints, int thickness)
        {
            var image = (byte[])data.Clone();
            DrawSkeletons(image, frame, frame.WidthGray, frame.HeightGray, type, drawJoints, thickness);
            return image;
        }

        /// <summary>Writes prefix + tracking id beside each tracked body's head; mirrored for an image already flipped.</summary>
        public static byte[] TextToColor(byte[] data, KinectFrame frame, string prefix, bool mirrored, double scale, bool background)
        {
            return BodyText(data, frame, frame.WidthColor, frame.HeightColor, ColorTypes.Color, prefix, mirrored, scale, background);
        }

        public static byte[] TextToGray(byte[] data, KinectFrame frame, string prefix, bool mirrored, double scale, bool background)
        {
            return BodyText(data, frame, frame.WidthGray, frame.HeightGray, ColorTypes.Gray, prefix, mirrored, scale, background);
        }

        /// <summary>Draws text with its top left corner at (x, y), each glyph pixel a size x size square.</summary>
        internal static void DrawText(byte[] image, int width, int height, ColorTypes type, string text, int x, int y, int size, bool background)
        {
            if (background)
            {
                for (int py = y - size; py < y + 6 * size; py++)
                    for (int px = x - size; px < x + 4 * size * text.Length; px++)
                        SetPixel(image, width, height, type, px, py, false);
            }
            foreach (char c in text)
            {
                if (glyphs.TryGetValue(c, out var glyph))
                {
                    for (int i = 0; i < 15; i++)
                    {
                        if (glyph[i] == '1') Square(image, width, height, type, x + (i % 3) * size, y + (i / 3) * size, size);
                    }
                }
                x += 4 * size;
            }
        }

        private static byte[] BodyText(byte[] data, KinectFrame frame, int width, int height, ColorTypes type, string prefix, bool mirrored, double scale, bool background)
        {
            var image = (byte[])data.Clone();
            int size = Math.Max(1, (int)Math.Round(scale * height / 100));
            foreach (var body in frame.BodyFrame)
            {
                var joints = body.skeletonData.jointsRaw;
                if (joints == null) continue;
                var (u, v) = Project(joints[Head], width, height, type);
                if (mirrored) u = width - 1 - u;
                DrawText(image, width, height, type, prefix + body.trackingId, u + 4 * size, v - 8 * size, size, background);
            }
            return image;
        }

        private static void DrawSkeletons(byte[] image, KinectFrame frame, int width, int height, ColorTypes type, bool drawJoints, int thickness)
        {
            foreach (var body in frame.BodyFrame)
            {
                var joints = body.skeletonData.jointsRaw;
                if (joints == null) continue;
                for (int b = 0; b < bones.GetLength(0); b++)
                {
                    var (x0, y0) = Project(joints[bones[b, 0]], width, height, type);
                    var (x1, y1) = Project(joints[bones[b, 1]], width, height, type);
                    Line(image, width, height, type, x0, y0, x1, y1, thickness);
                }
                if (drawJoints)
                {
                    foreach (var joint in joints)
                    {
                        var (x, y) = Project(joint, width, height, type);
                        Square(image, width, height, type, x - thickness, y - thickness, 3 * thickness);
                    }
                }
            }
        }

        /// <summary>Camera space (metres) to pixels, with the Kinect v2 colour or depth camera's focal length scaled to the image.</summary>
        private static (int, int) Project(Joint joint, int width, int height, ColorTypes type)
        {
            double focal = type == ColorTypes.Color ? 1081.4 * width / KinectFrame.FullWidthColor : 365.5 * width / KinectFrame.FullWidthGray;
            double z = Math.Max(joint.z, 0.1);
            return ((int)Math.Round(width / 2.0 + focal * joint.x / z), (int)Math.Round(height / 2.0 - focal * joint.y / z));
        }

        private static void Line(byte[] image, int width, int height, ColorTypes type, int x0, int y0, int x1, int y1, int thickness)
        {
            int steps = Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0));
            for (int s = 0; s <= steps; s++)
            {
                int x = steps == 0 ? x0 : x0 + (x1 - x0) * s / steps;
                int y = steps == 0 ? y0 : y0 + (y1 - y0) * s / steps;
                Square(image, width, height, type, x - thickness / 2, y - thickness / 2, Math.Max(1, thickness));
            }
        }

        private static void Square(byte[] image, int width, int height, ColorTypes type, int x, int y, int size)
        {
            for (int py = y; py < y + size; py++)
                for (int px = x; px < x + size; px++)
                    SetPixel(image, width, height, type, px, py, true);
        }

        /// <summary>Sets a pixel to white (bright) or black, skipping pixels outside the image.</summary>
        private static void SetPixel(byte[] image, int width, int height, ColorTypes type, int x, int y, bool bright)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            int bpp = Decompress.BytesPerPixel(type);
            int i = (y * width + x) * bpp;
            for (int k = 0; k < bpp; k++) image[i + k] = bright || (type == ColorTypes.Color && k == 3) ? (byte)255 : (byte)0;
        }
    }

#if WPF
    public static class Convert
    {
        public static System.Windows.Media.Imaging.BitmapSource BytesToBitmap(byte[] data, int width, int height, System.Windows.Media.PixelFormat format)
        {
            return System.Windows.Media.Imaging.BitmapSource.Create(width, height, 96, 96, format, null, data, width * ((format.BitsPerPixel + 7) / 8));
        }
    }
#endif
}
