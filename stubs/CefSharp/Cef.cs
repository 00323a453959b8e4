// Stands in for CefSharp.Cef (CefSharp, which can't be had here): only Initialize, which the start calls.
// No browser engine to start: it loads nothing and reports success, so the browser stand-in can be made.
using CefSharp.Wpf;

namespace CefSharp
{
    public static class Cef
    {
        public static bool Initialize(CefSettings settings)
        {
            return true;
        }
    }
}
