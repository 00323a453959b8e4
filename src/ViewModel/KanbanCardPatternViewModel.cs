/*
 * Holds bindable editing state for a Kanban card: a cover flag, a color list, an uploaded-file
 * list with a current entry, and a create-mode file list with its own current entry. Scalar and
 * selection setters raise PropertyChanged only when != reports a change. ColorList and UploadList
 * notify on every assignment.
 */
using System.Collections.ObjectModel;
using LorraRex.DB.Data;

namespace LorraRex.ViewModel
{
    class KanbanCardPatternViewModel : BindableBase
    {
        public KanbanCardPatternViewModel() { }

        #region properties

        private bool hasCover = false;
        public bool HasCover
        {
            get => hasCover;
            set
            {
                if (hasCover != value) { hasCover = value; OnPropertyChanged(nameof(HasCover)); }
            }
        }


        /// <summary>
        /// Initialized empty rather than null, so a binding has an empty list before any colors are
        /// loaded.
        /// </summary>
        private ObservableCollection<AppColorData> colorList = new ObservableCollection<AppColorData>();
        public ObservableCollection<AppColorData> ColorList
        {
            get => colorList;
            set { colorList = value; OnPropertyChanged(nameof(ColorList)); }
        }

        private ObservableCollection<KanbanFileData> uploadList = new ObservableCollection<KanbanFileData>();
        public ObservableCollection<KanbanFileData> UploadList
        {
            get => uploadList;
            set
            {
                uploadList = value;
                OnPropertyChanged(nameof(UploadList));
            }
        }

        /// <summary>
        /// Nothing ties this to UploadList, so removing an entry from that list leaves this holding
        /// it until it is set again.
        /// </summary>
        private KanbanFileData currentUploadPath;
        public KanbanFileData CurrentUploadPath
        {
            get => currentUploadPath;
            set
            {
                if (currentUploadPath != value) { currentUploadPath = value; OnPropertyChanged(nameof(CurrentUploadPath)); }
            }
        }

        /// <summary>
        /// Unlike UploadList, assigning the same instance raises no notification, so reassigning
        /// this collection does not make bindings re-read it.
        /// </summary>
        private ObservableCollection<EditPostFile> createModeFileList = new ObservableCollection<EditPostFile>();
        public ObservableCollection<EditPostFile> CreateModeFileList
        {
            get => createModeFileList;
            set
            {
                if (createModeFileList != value) { createModeFileList = value; OnPropertyChanged(nameof(CreateModeFileList)); }
            }
        }
        private EditPostFile currentCreateFilePath;
        public EditPostFile CurrentCreateFilePath
        {
            get => currentCreateFilePath;
            set
            {
                if (currentCreateFilePath != value) { currentCreateFilePath = value; OnPropertyChanged(nameof(CurrentCreateFilePath)); }
            }
        }


        /// <summary>
        /// The two file lists and their current entries are kept apart, so switching this flag
        /// moves no files between them.
        /// </summary>
        private bool createMode = false;
        public bool CreateMode
        {
            get => createMode;
            set
            {
                if (createMode != value) { createMode = value; OnPropertyChanged(nameof(CreateMode)); }
            }
        }

        #endregion
    }
}
