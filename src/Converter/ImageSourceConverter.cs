/*
 * Turns a bound string into an image source: strings starting with ConstClass.AvatorURLHead are
 * passed through unchanged, existing local files are loaded into a frozen BitmapImage, and
 * everything else, including load errors, yields null.
 */
using LetChatDB;
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace LorraRex.Converter
{
    public class ImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                string path = value as string;
                if (path != null && path.StartsWith(ConstClass.AvatorURLHead))
                {
                    return path;
                }
                if (path != null && path != string.Empty && File.Exists(path))
                {
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file isn't kept open
                    // after loading.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    // UriKind.Absolute makes a relative path throw, and the catch turns that into
                    // null.
                    img.UriSource = new Uri(path, UriKind.Absolute);
                    img.EndInit();
                    // Freezing makes the bitmap read-only and usable from threads other than the
                    // one that created it.
                    img.Freeze();
                    if (img != null)
                        return img;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
