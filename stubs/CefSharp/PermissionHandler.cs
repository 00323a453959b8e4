// Stands in for CefSharp.Handler.PermissionHandler (CefSharp, which can't be had here).
// With no browser engine no page asks for media access, so nothing calls it.
namespace CefSharp.Handler
{
    public class PermissionHandler
    {
        protected virtual bool OnRequestMediaAccessPermission(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string requestingOrigin, MediaAccessPermissionType requestedPermissions, IMediaAccessCallback callback)
        {
            return false;
        }
    }
}
