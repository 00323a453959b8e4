// Stands in for CefSharp.IFrame (CefSharp, which can't be had here).
namespace CefSharp
{
    public interface IFrame
    {
    }
}
