// Stands in for CefSharp.BindingOptions (CefSharp, which can't be had here).
namespace CefSharp
{
    public class BindingOptions
    {
        public static BindingOptions DefaultBinder { get; } = new BindingOptions();
    }
}
