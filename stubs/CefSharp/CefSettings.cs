// Stands in for CefSharp.Wpf.CefSettings (CefSharp, which can't be had here): the settings the start hands to
// Cef.Initialize; the start sets none of them, so it has no members.
namespace CefSharp.Wpf
{
    public class CefSettings
    {
    }
}
