/*
 * Prepares images for a list window. The incoming items are copied into an observable collection,
 * and each one gets its photo URL built from the zip password and the moment type, plus the
 * window's edit flag.
 */
using CommunityToolkit.Mvvm.Input;
using LorraRex.DB.Data;
using LorraRex.Util;
using System.Collections.ObjectModel;

namespace LorraRex.ViewModel
{
    internal class MomentImageListViewModel : BindableBase
    {
        private ObservableCollection<PostFileData> imageList;

        private bool canEdit;

        public string MomentType { get; set; } = "";

        public MomentImageListViewModel(List<PostFileData> list, string zipPassword, bool canEdit, string momentType)
        {
            AppIcon = AppUtil.GetAppIconName();
            CanEdit = canEdit;
            // CanEdit and MomentType are set before LoadImageList, which reads both for every
            // item; in the other order every item would get the defaults false and "".
            MomentType = momentType;
            LoadImageList(list, zipPassword);
        }

        private void LoadImageList(List<PostFileData> list, string zipPassword)
        {
            // Items are shared with the caller's list, so the URL and the flag are written onto
            // the caller's objects.
            ObservableCollection<PostFileData> result = new(list);
            foreach (var fileData in result)
            {
                fileData.SetPhotoUrl(zipPassword, MomentType);
                fileData.CanEdit = CanEdit;
            }
            ImageList = result;
        }

        public ObservableCollection<PostFileData> ImageList
        {
            get
            {
                return imageList;
            }
            set
            {
                imageList = value;
                OnPropertyChanged(nameof(ImageList));
            }
        }

        public bool CanEdit
        {
            get
            {
                return canEdit;
            }
            set
            {
                canEdit = value;
                OnPropertyChanged(nameof(CanEdit));
            }
        }

        public string AppIcon { get; set; }
    }
}
