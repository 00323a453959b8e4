/*
 * Two moment-photo actions, 0 and 1: set the current index or report a gallery-mode change.
 */
namespace LorraRex.ViewModel
{
    public enum MomentPhotoActionType
    {
        SetCurrentIndex = 0,
        OnGalleryModeChanged,
    }
}
