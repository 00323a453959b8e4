// Stands in for CefSharp.MediaAccessPermissionType (CefSharp, which can't be had here).
// Flag values picked here: one bit a kind of capture.
namespace CefSharp
{
    [Flags]
    public enum MediaAccessPermissionType
    {
        None = 0,
        AudioCapture = 1,
        VideoCapture = 2,
        DesktopAudioCapture = 4,
        DesktopVideoCapture = 8,
    }
}
