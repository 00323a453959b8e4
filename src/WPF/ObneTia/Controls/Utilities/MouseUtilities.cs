using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace WPF.ObneTia.Controls.Utilities
{
    public class MouseUtilities
    {
        // Struct representing a point.
        [StructLayout(LayoutKind.Sequential)]
        private struct Win32Point { public int X; public int Y; };

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(ref Win32Point pt);
        [DllImport("user32.dll")]
        private static extern bool ScreenToClient(System.IntPtr hwnd, ref Win32Point pt);
        /// <summary>       
        /// Gets the current mouse coordinates in respect to the specified visual.        
        /// </summary>       
        /// <param name="relativeTo">The visual that the coordinates will be relative to.</param>      
        /// <returns>Point relative to the specified visual.</returns>         
        public static Point GetMousePosition(System.Windows.Media.Visual relativeTo)
        {
            Win32Point mouse = new Win32Point();
            GetCursorPos(ref mouse);
            return relativeTo.PointFromScreen(new System.Windows.Point((double)mouse.X, (double)mouse.Y));
        }
        /// <summary>
        /// 获取当前鼠标在整个屏幕中的位置
        /// </summary>
        public static Point GetMousePosition()
        {
            Win32Point mouse = new Win32Point();
            GetCursorPos(ref mouse);
            return new System.Windows.Point((double)mouse.X, (double)mouse.Y);
        }
        /// <summary>
        /// 获取当前鼠标在其他visual中的位置
        /// </summary>
        public static Point GetMousePosition(Visual relativeFrom, Visual relativeTo)
        {
            Win32Point mouse = new Win32Point();
            GetCursorPos(ref mouse);
            var point1 = relativeFrom.PointFromScreen(new System.Windows.Point((double)mouse.X, (double)mouse.Y));//获取相对于当前窗体坐标
            var point2 = relativeTo.PointFromScreen(new System.Windows.Point((double)mouse.X, (double)mouse.Y));//相对于当前窗体，和用户使用的窗体的偏移量
            var pointOffset = new Point(point2.X - point1.X, point2.Y - point1.Y);
            return pointOffset;
        }
    }
}
