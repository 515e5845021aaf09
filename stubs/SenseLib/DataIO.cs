// Stand-in for SenseLib's image savers (the real sensor library cannot be had); windows target only,
// through WPF's encoders.
#if WPF
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SenseLib.Utils.DataIO
{
    public static class DataIO
    {
        public static void SavePng(string path, byte[] data, int width, int height, PixelFormat format)
        {
            Save(path, new PngBitmapEncoder(), FrameOperations.Convert.BytesToBitmap(data, width, height, format));
        }

        public static void SaveJpeg(string path, byte[] data, int width, int height, PixelFormat format, int quality)
        {
            BitmapSource image = FrameOperations.Convert.BytesToBitmap(data, width, height, format);
            if (format == PixelFormats.Bgra32)
            {
                image = new FormatConvertedBitmap(image, PixelFormats.Bgr24, null, 0);
            }
            Save(path, new JpegBitmapEncoder { QualityLevel = quality }, image);
        }

        private static void Save(string path, BitmapEncoder encoder, BitmapSource image)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var stream = File.Create(path))
            {
                encoder.Save(stream);
            }
        }
    }
}
#endif
