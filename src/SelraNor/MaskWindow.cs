/*
 * Lets the user pick a rectangle of the screen and returns that part of a still image taken as the
 * mask opens. The constructor grabs the virtual screen through GDI+ before the window shows and
 * paints it under a half-dark shade. The mouse handlers build region in window units, and
 * UpdateShade cuts region out of the shade and frames it. Take converts region to snapshot pixels,
 * crops the snapshot and hands the image to the owning ScreenCaputre. Esc, a right click, the
 * optional timer or an unusable crop go through Cancel instead, and End marks the window finished
 * before the owner is told.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SelraNor
{
    /// <summary>
    /// The window ScreenCaputre lays over the whole screen: a snapshot of the screen, darkened outside the region
    /// being dragged. Left button drag takes the region; Esc or the right button cancels.
    /// </summary>
    internal class MaskWindow : Window
    {
        /// <summary>
        /// Frees the GDI bitmap that Bitmap.GetHbitmap creates in CaptureScreen, since GetHbitmap
        /// leaves that handle for the caller to delete.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Gets OnScreenCaputred or OnScreenCaputreCancelled when the mask ends, and each of those
        /// clears the owner's mask field and shows its hidden window again.
        /// </summary>
        private readonly ScreenCaputre owner;
        /// <summary>
        /// Treated as device pixels: OnMouseLeftButtonUp divides it by PixelScale to get window
        /// units.
        /// </summary>
        private readonly Size? defaultSize;
        /// <summary>
        /// Used both as the background and as the source Take crops, so the result shows the screen
        /// as it was when the mask opened, not as it is now.
        /// </summary>
        private readonly BitmapSource snapshot;
        private readonly Canvas canvas = new Canvas();
        /// <summary>
        /// Alpha 0x80 makes the black about half opaque. Hit testing is off so the mouse lands on
        /// the canvas beneath the shade and the frame.
        /// </summary>
        private readonly Path shade = new Path { Fill = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)), IsHitTestVisible = false };
        private readonly Rectangle frame = new Rectangle { Stroke = Brushes.DeepSkyBlue, StrokeThickness = 2, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        private readonly DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Null when no drag is under way, so moves and button-ups that did not start with a left
        /// press here change nothing.
        /// </summary>
        private Point? startPoint;
        /// <summary>
        /// Rect.Empty means nothing is selected, which hides the frame and keeps Enter from taking.
        /// </summary>
        private Rect region = Rect.Empty;
        /// <summary>
        /// Set by End, so any later Cancel returns without notifying the owner again.
        /// </summary>
        private bool finished = false;

        public MaskWindow(ScreenCaputre owner, int timeOutSeconds, Size? defaultSize)
        {
            this.owner = owner;
            this.defaultSize = defaultSize;
            // Taken before the window is shown, so the mask itself is not in the image.
            snapshot = TakeSnapshot();

            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            Cursor = Cursors.Cross;
            // Covers all monitors in WPF units. Left and Top are negative when a monitor lies left
            // of or above the primary one.
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;

            // Stretch.Fill maps the pixel snapshot onto the window. For example, a 3840-pixel-wide
            // snapshot fills 1920 units at 200 percent scaling, which is the ratio PixelScale
            // reports.
            canvas.Background = new ImageBrush(snapshot) { Stretch = Stretch.Fill };
            canvas.Children.Add(shade);
            canvas.Children.Add(frame);
            Content = canvas;
            UpdateShade();

            // Zero or a negative value starts no timer, so the mask waits with no time-out.
            if (timeOutSeconds > 0)
            {
                timer.Interval = TimeSpan.FromSeconds(timeOutSeconds);
                timer.Tick += (s, e) => Cancel();
                timer.Start();
            }
        }

        private static BitmapSource TakeSnapshot()
        {
            // Gives the bounds of all monitors in pixels, possibly with a negative origin.
            System.Drawing.Rectangle bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
            return CaptureScreen(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
        }

        // The screen's area in device pixels, as a frozen image.
        internal static BitmapSource CaptureScreen(int x, int y, int width, int height)
        {
            using (var bitmap = new System.Drawing.Bitmap(width, height))
            {
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    // Copies from screen position (x, y) into the bitmap's top-left corner, so
                    // bitmap pixel (0, 0) is screen pixel (x, y).
                    graphics.CopyFromScreen(x, y, 0, 0, bitmap.Size);
                }
                // WPF copies the pixels out of the HBITMAP, so the finally block can delete it
                // right after the copy is made.
                IntPtr hBitmap = bitmap.GetHbitmap();
                try
                {
                    BitmapSource source = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Read-only after this, so one instance can serve as the brush image and as
                    // the CroppedBitmap source.
                    source.Freeze();
                    return source;
                }
                finally
                {
                    DeleteObject(hBitmap);
                }
            }
        }

        // device pixels of the snapshot per unit of this window
        private double PixelScale
        {
            // Before layout ActualWidth is 0, so the scale falls back to 1. A 3840-pixel snapshot
            // in a window 1920 units wide gives 2.
            get { return ActualWidth > 0 ? snapshot.PixelWidth / ActualWidth : 1; }
        }

        private void UpdateShade()
        {
            // Uses the Width and Height set in the constructor, which are already known on the
            // first call, before ActualWidth is.
            Geometry all = new RectangleGeometry(new Rect(0, 0, Width, Height));
            // Exclude subtracts region from the full rectangle, leaving a hole through which the
            // undimmed snapshot shows.
            shade.Data = region.IsEmpty ? all : new CombinedGeometry(GeometryCombineMode.Exclude, all, new RectangleGeometry(region));
            if (region.IsEmpty)
            {
                frame.Visibility = Visibility.Collapsed;
                return;
            }
            frame.Visibility = Visibility.Visible;
            Canvas.SetLeft(frame, region.X);
            Canvas.SetTop(frame, region.Y);
            frame.Width = region.Width;
            frame.Height = region.Height;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // A new press discards any earlier region. Capturing the mouse keeps move and
            // button-up events coming here even if the pointer leaves the window.
            startPoint = e.GetPosition(canvas);
            region = Rect.Empty;
            CaptureMouse();
            UpdateShade();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (startPoint == null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            // A Rect built from two points orders its corners itself, so dragging up or to the
            // left still gives a positive width and height.
            region = new Rect(startPoint.Value, e.GetPosition(canvas));
            UpdateShade();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Released first, so capture ends on every path out of this handler, including the
            // early returns.
            ReleaseMouseCapture();
            if (startPoint == null)
            {
                return;
            }
            Point end = e.GetPosition(canvas);
            region = new Rect(startPoint.Value, end);
            // A drag shorter than the system drag distance in either direction counts as a plain
            // click. With a positive defaultSize, region then becomes that many pixels anchored at
            // the click and running right and down. For example, 800 by 600 pixels at PixelScale 2
            // gives 400 by 300 units.
            if ((region.Width < SystemParameters.MinimumHorizontalDragDistance || region.Height < SystemParameters.MinimumVerticalDragDistance)
                && defaultSize.HasValue && defaultSize.Value.Width > 0 && defaultSize.Value.Height > 0)
            {
                region = new Rect(startPoint.Value, new Size(defaultSize.Value.Width / PixelScale, defaultSize.Value.Height / PixelScale));
            }
            startPoint = null;
            // Clips region to the window, so a default size hanging past the edge is cut back. No
            // overlap turns region into Rect.Empty.
            region.Intersect(new Rect(0, 0, ActualWidth, ActualHeight));
            // A click without a default size, or a region clipped below one unit, leaves the mask
            // open with no selection for another try.
            if (region.IsEmpty || region.Width < 1 || region.Height < 1)
            {
                region = Rect.Empty;
                UpdateShade();
                return;
            }
            Take();
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            Cancel();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Escape)
            {
                Cancel();
            }
            else if (e.Key == Key.Enter && !region.IsEmpty)
            {
                // region is non-empty only while a drag is under way, because a finished drag is
                // either taken or reset. Enter therefore takes the rectangle dragged so far.
                Take();
            }
        }

        private void Take()
        {
            // Converts window units to snapshot pixels by rounding, then clamps the origin to zero
            // and the size to what remains of the snapshot. For example, region (10.3, 20, 100,
            // 50) at scale 2 gives x 21, y 40, width 200 and height 100.
            double scale = PixelScale;
            int x = Math.Max(0, (int)Math.Round(region.X * scale));
            int y = Math.Max(0, (int)Math.Round(region.Y * scale));
            int width = Math.Min(snapshot.PixelWidth - x, (int)Math.Round(region.Width * scale));
            int height = Math.Min(snapshot.PixelHeight - y, (int)Math.Round(region.Height * scale));
            // A rectangle that rounds or clamps to nothing cancels instead of producing an empty
            // image.
            if (width < 1 || height < 1)
            {
                Cancel();
                return;
            }
            var cropped = new CroppedBitmap(snapshot, new Int32Rect(x, y, width, height));
            // Frozen before being handed to the owner, so receivers get a read-only image.
            cropped.Freeze();
            // Runs first, so the timer is stopped and the window closed before the owner's
            // handlers run.
            End();
            owner.OnScreenCaputred(cropped);
        }

        private void Cancel()
        {
            if (finished)
            {
                return;
            }
            End();
            owner.OnScreenCaputreCancelled();
        }

        private void End()
        {
            // finished is set and the timer stopped before Close, so any Cancel that follows ends
            // at its early return.
            finished = true;
            timer.Stop();
            Close();
        }
    }
}
