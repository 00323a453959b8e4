using System.Collections.ObjectModel;
using LorraRex.DB.Data;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// One panel of the album window: up to four photos (AlbumWindowViewModel.MakeAlbumPanel fills them).
    /// </summary>
    public class AlbumPanelData
    {
        public AlbumPanelData(ObservableCollection<PostFileData> photoFile)
        {
            PhotoFile = photoFile;
        }

        public ObservableCollection<PostFileData> PhotoFile { get; }
    }
}
