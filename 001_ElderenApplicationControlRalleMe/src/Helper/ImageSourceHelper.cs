/*
 * Lets XAML feed an Image a base64 text through the attached EncodedImage property. Each non-blank
 * new value is converted by the FromBase64String extension and assigned to the Image's Source.
 */
using System.Windows;
using System.Windows.Controls;
using Elderen.ApplicationControl.RalleMex.Extensions;

namespace Elderen.ApplicationControl.RalleMex.Helper
{
    public class ImageSourceHelper : DependencyObject
    {
        public static readonly DependencyProperty EncodedImageProperty =
            DependencyProperty.RegisterAttached("EncodedImage", typeof(string), typeof(ImageSourceHelper),
                new PropertyMetadata(null, OnEncodedImagePropertyChanged));

        public static string GetEncodedImage(DependencyObject obj)
        {
            return (string)obj.GetValue(EncodedImageProperty);
        }

        public static void SetEncodedImage(DependencyObject obj, string value)
        {
            obj.SetValue(EncodedImageProperty, value);
        }

        /// <summary>
        /// Non-Image targets, null values and whitespace-only values are ignored, so clearing the
        /// property leaves the previous Source in place.
        /// </summary>
        private static void OnEncodedImagePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var image = sender as Image;
            if (!(e.NewValue is string encodedImage))
                return;
            if (image == null || string.IsNullOrWhiteSpace(encodedImage)) { return; }

            image.Source = encodedImage.FromBase64String();
        }
    }
}
