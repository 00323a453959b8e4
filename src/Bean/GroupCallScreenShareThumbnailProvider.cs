using System;
using System.Windows.Media;
using SelraNor;

namespace LorraRex.Bean
{
    /// <summary>
    /// Makes the picture shown for a screen share source: a snapshot of the source's area of the screen.
    /// </summary>
    public class GroupCallScreenShareThumbnailProvider
    {
        public ImageSource CreateThumbnail(GroupCallScreenShareSource source)
        {
            if (source == null || source.Width <= 0 || source.Height <= 0)
            {
                return null;
            }
            try
            {
                return MaskWindow.CaptureScreen(source.X, source.Y, source.Width, source.Height);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
