using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorraRex.Bean
{
    /// <summary>
    /// Makes the picture shown for a screen share source: a snapshot of the source's area of the screen.
    /// </summary>
    public class GroupCallScreenShareThumbnailProvider
    {
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public ImageSource CreateThumbnail(GroupCallScreenShareSource source)
        {
            if (source == null || source.Width <= 0 || source.Height <= 0)
            {
                return null;
            }
            try
            {
                using (var bitmap = new System.Drawing.Bitmap(source.Width, source.Height))
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                    {
                        graphics.CopyFromScreen(source.X, source.Y, 0, 0, bitmap.Size);
                    }
                    IntPtr hBitmap = bitmap.GetHbitmap();
                    try
                    {
                        BitmapSource image = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                        image.Freeze();
                        return image;
                    }
                    finally
                    {
                        DeleteObject(hBitmap);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
