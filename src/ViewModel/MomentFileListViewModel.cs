/*
 * Builds the item list for a window that shows a post's files. The incoming items are copied into
 * an observable collection, and each one gets its file size computed and the window's edit flag.
 * The window title is then picked from application resources according to that same flag.
 */
using CommunityToolkit.Mvvm.Input;
using LorraRex.DB.Data;
using LorraRex.Util;
using ResourceConstant = LorraRex.Util.ResourceKeys;
using System.Collections.ObjectModel;
using System.Windows;

namespace LorraRex.ViewModel
{
    internal class MomentFileListViewModel : BindableBase
    {
        private ObservableCollection<PostFileData> fileList;

        private bool canEdit;

        private string windowTitle;

        public MomentFileListViewModel(List<PostFileData> list, bool canEdit)
        {
            AppIcon = AppUtil.GetAppIconName();
            CanEdit = canEdit;
            // CanEdit is assigned first because LoadFileList copies its value onto every item.
            LoadFileList(list);

            // true picks the FILE_DOWNLOAD_TAB resource text as the title, false picks the
            // FILE_LIST text.
            WindowTitle = canEdit ? (Application.Current.Resources[ResourceConstant.FILE_DOWNLOAD_TAB].ToString() ?? "") : (Application.Current.Resources[ResourceConstant.FILE_LIST].ToString() ?? "");
        }

        private void LoadFileList(List<PostFileData> list)
        {
            // The collection is new, but its items are the same objects as in the caller's list,
            // so SetFileSize and the CanEdit assignment change those objects too.
            ObservableCollection<PostFileData> result = new(list);
            foreach (var fileData in result)
            {
                fileData.SetFileSize();
                fileData.CanEdit = CanEdit;
            }
            FileList = result;
        }

        public ObservableCollection<PostFileData> FileList
        {
            get
            {
                return fileList;
            }
            set
            {
                fileList = value;
                OnPropertyChanged(nameof(FileList));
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

        public string WindowTitle
        {
            get
            {
                return windowTitle;
            }
            set
            {
                windowTitle = value;
                OnPropertyChanged(nameof(WindowTitle));
            }
        }

        public string AppIcon { get; set; }
    }
}
