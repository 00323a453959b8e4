// Stands in for CefSharp.FrameLoadEndEventArgs (CefSharp, which can't be had here).
namespace CefSharp
{
    public class FrameLoadEndEventArgs : EventArgs
    {
    }
}
