/*
 * Holds the title, the list of Kanban card detail records and the app icon name for a Kanban
 * activity view.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;

namespace LorraRex.ViewModel
{
    class KanbanActivityViewModel : BindableBase
    {
        string titleTxt;
        ObservableCollection<LorraRex.DB.Data.KanbanCardDetailData> kanbanLogs;

        public KanbanActivityViewModel()
        {
            // AppIcon is set once here, and its auto-property raises no change, so later
            // assignments are not seen by bindings.
            AppIcon = LorraRex.Util.AppUtil.GetAppIconName();
        }

        public string TitleTxt
        {
            get => titleTxt;
            set
            {
                if (titleTxt != value)
                {
                    titleTxt = value;
                    OnPropertyChanged(nameof(TitleTxt));
                }
            }
        }

        public ObservableCollection<LorraRex.DB.Data.KanbanCardDetailData> KanbanLogs
        {
            get => kanbanLogs;
            set
            {
               // Unlike TitleTxt, this setter raises KanbanLogs even when the same collection is
               // assigned again.
               kanbanLogs = value;
                OnPropertyChanged(nameof(KanbanLogs));
            }
        }

        public string AppIcon { get; set; }
    }
}
