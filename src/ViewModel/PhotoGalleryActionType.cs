/*
 * Photo gallery actions: 0 sets the current index, 1 signals a gallery-mode change.
 */
namespace LorraRex.ViewModel
{
    public enum PhotoGalleryActionType
    {
        SetCurrentIndex = 0,
        OnGalleryModeChanged,
    }
}
