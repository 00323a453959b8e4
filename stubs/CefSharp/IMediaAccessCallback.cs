// Stands in for CefSharp.IMediaAccessCallback (CefSharp, which can't be had here).
namespace CefSharp
{
    public interface IMediaAccessCallback
    {
        void Continue(MediaAccessPermissionType allowedPermissions);

        void Cancel();
    }
}
