// Stands in for CefSharp.JavascriptResponse (CefSharp, which can't be had here).
// With no browser engine a script never runs: Success stays false and Result null.
namespace CefSharp
{
    public class JavascriptResponse
    {
        public bool Success { get; set; }

        public object Result { get; set; }
    }
}
