// Stands in for CefSharp.IBrowser (CefSharp, which can't be had here).
namespace CefSharp
{
    public interface IBrowser
    {
    }
}
