using System.Windows;
using System.Windows.Interop;

namespace LorraRex
{
    /// <summary>
    /// The screen a window is on, with its areas in WPF units (System.Windows.Forms.Screen gives device pixels).
    /// </summary>
    public class WpfScreen
    {
        private readonly System.Windows.Forms.Screen screen;
        private readonly double scaleX;
        private readonly double scaleY;

        private WpfScreen(System.Windows.Forms.Screen screen, double scaleX, double scaleY)
        {
            this.screen = screen;
            this.scaleX = scaleX;
            this.scaleY = scaleY;
        }

        public static WpfScreen GetScreenFrom(Window window)
        {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            System.Windows.Forms.Screen screen = handle != IntPtr.Zero
                ? System.Windows.Forms.Screen.FromHandle(handle)
                : System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)window.Left, (int)window.Top));
            double scaleX = 1;
            double scaleY = 1;
            PresentationSource source = PresentationSource.FromVisual(window);
            if (source?.CompositionTarget != null)
            {
                scaleX = source.CompositionTarget.TransformToDevice.M11;
                scaleY = source.CompositionTarget.TransformToDevice.M22;
            }
            return new WpfScreen(screen, scaleX, scaleY);
        }

        public bool IsPrimary
        {
            get { return screen.Primary; }
        }

        public Rect WorkingArea
        {
            get { return ToRect(screen.WorkingArea); }
        }

        private Rect ToRect(System.Drawing.Rectangle rectangle)
        {
            return new Rect(rectangle.X / scaleX, rectangle.Y / scaleY, rectangle.Width / scaleX, rectangle.Height / scaleY);
        }
    }
}
