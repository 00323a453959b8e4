// Stands in for CefSharp.IWebBrowser (CefSharp, which can't be had here).
namespace CefSharp
{
    public interface IWebBrowser
    {
    }
}
