/*
 * Builds one board label from its JSON object and lets bound views follow changes to its color and
 * selection. TagId, Title and pos are read once and raise no change events.
 */
using LorraRex.Util;
using System.ComponentModel;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// A label of a board that cards carry.
    /// </summary>
    public class KanbanCardTag : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propName)
        {
            // The null-conditional call skips raising the event when no view has subscribed yet,
            // which is always the case during construction.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        public KanbanCardTag(JsonObject jsonObject, bool isSelected)
        {
            TagId = CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.TAG_ID, 0);
            Title = CommonUtil.GetStringFromJson(jsonObject, KanbanKeys.TITLE, "");
            // Goes through the Color setter, but nothing can have subscribed inside the
            // constructor, so no event reaches a view.
            Color = CommonUtil.GetIntFromJson(jsonObject, KanbanKeys.COLOR, 0);
            pos = CommonUtil.GetIntFromJson(jsonObject, KanbanKeys.POSITION, 0);
            // Assigns the field rather than IsSelected, so construction never raises a selection
            // change event.
            this.isSelected = isSelected;
        }

        public long TagId { get; set; }
        public string Title { get; set; }
        public int pos { get; set; }

        private int color;
        public int Color
        {
            get { return color; }
            set { if (color != value) { color = value; NotifyPropertyChanged(nameof(Color)); } }
        }

        private bool isSelected;
        public bool IsSelected
        {
            get { return isSelected; }
            set { if (isSelected != value) { isSelected = value; NotifyPropertyChanged(nameof(IsSelected)); } }
        }
    }
}
