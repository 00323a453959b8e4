// Stands in for CefSharp's JavaScript binding settings (CefSharp, which can't be had here).
namespace CefSharp
{
    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }
}
