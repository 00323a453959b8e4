using System.Collections.ObjectModel;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// One line of the board search's suggestions; SearchDataType says which kind (label, member, title...).
    /// </summary>
    public class KanbanSearchData
    {
        public KanbanSearchData(int searchDataType, string searchTitle, string displayText)
        {
            SearchDataType = searchDataType;
            SearchTitle = searchTitle ?? "";
            DisplayText = displayText ?? "";
        }

        public int SearchDataType { get; set; }
        public string SearchTitle { get; set; }
        public string DisplayText { get; set; }
        public ObservableCollection<KanbanCardTag> LabelList { get; set; } = new ObservableCollection<KanbanCardTag>();
    }
}
