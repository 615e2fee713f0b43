/*
 * Converts System.Drawing images to base64 text in a chosen format, and converts base64 text back
 * into a WPF image source.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Elderen.ApplicationControl.RalleMex.Extensions
{
    public static class ImageExtensions
    {
        public static string ToBase64String(this Image image, ImageFormat imageFormat)
        {
            using (var stream = new MemoryStream())
            {
                // The encoded file is buffered in memory and then converted whole; base64 takes
                // four characters for every three bytes.
                image.Save(stream, imageFormat);
                stream.Position = 0;
                var imageBytes = stream.ToArray();
                stream.Close();
                return Convert.ToBase64String(imageBytes);
            }
        }

        public static ImageSource FromBase64String(this string encodedString)
        {
            // Invalid base64 makes Convert throw a FormatException before any image is built.
            var imageBytes = Convert.FromBase64String(encodedString);

            var imageSource = new BitmapImage();
            imageSource.BeginInit();
            imageSource.StreamSource = new MemoryStream(imageBytes);
            imageSource.EndInit();

            return imageSource;
        }
    }
}
