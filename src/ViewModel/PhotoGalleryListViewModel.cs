/*
 * Holds one room's photo gallery for binding: the room, its id, a display text and the observable
 * list of photo panels. Reset and Dispose drop the room and id and swap in an empty list.
 */
using System.Collections.ObjectModel;
using LorraRex.DB.Data;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// The photo gallery of a room: its photos in rows of four.
    /// </summary>
    public class PhotoGalleryListViewModel : BindableBase
    {
        private ObservableCollection<PhotoPanelData> photoPanelGallery = new ObservableCollection<PhotoPanelData>();
        private string roomDisplayText = "";

        public CompoundChatRoom ChatRoom { get; set; }

        public bool IsGroup { get; set; }

        public long ChatroomId { get; set; }

        public string RoomDisplayText { get => roomDisplayText; set => SetProperty(ref roomDisplayText, value); }

        public ObservableCollection<PhotoPanelData> PhotoPanelGallery { get => photoPanelGallery; set => SetProperty(ref photoPanelGallery, value); }

        public void Reset()
        {
            ChatRoom = null;
            ChatroomId = 0;
            // A new list is assigned through the property rather than cleared in place, so the
            // change goes through SetProperty. RoomDisplayText and IsGroup keep their values.
            PhotoPanelGallery = new ObservableCollection<PhotoPanelData>();
        }

        public void Dispose()
        {
            // Dispose only calls Reset and frees nothing else.
            Reset();
        }
    }
}
