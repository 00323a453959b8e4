using System.Collections.ObjectModel;
using System.Windows;

namespace WPF.ObneTia.ServiceProviders.UI
{
    /// <summary>
    /// Tells the handler of ListViewDragDropManager.ProcessDrop what was dropped where: OldIndex is -1 for an item
    /// dragged in from another list. The handler moves the item and sets Effects.
    /// </summary>
    public class ProcessDropEventArgs<ItemType> : EventArgs where ItemType : class
    {
        internal ProcessDropEventArgs(ObservableCollection<ItemType> itemsSource, ItemType dataItem, int oldIndex, int newIndex, DragDropEffects allowedEffects)
        {
            ItemsSource = itemsSource;
            DataItem = dataItem;
            OldIndex = oldIndex;
            NewIndex = newIndex;
            AllowedEffects = allowedEffects;
        }

        public ObservableCollection<ItemType> ItemsSource { get; }

        public ItemType DataItem { get; }

        public int OldIndex { get; }

        public int NewIndex { get; }

        public DragDropEffects AllowedEffects { get; }

        public DragDropEffects Effects { get; set; } = DragDropEffects.None;
    }
}
