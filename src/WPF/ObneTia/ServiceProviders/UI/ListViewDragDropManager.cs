/*
 * Adds drag reordering to a ListView by hooking its mouse and drag events when it is set as
 * ListView. A left press records the item under the mouse and whether that point may start a drag.
 * The first move beyond the system drag distance starts DoDragDrop with the item and shows a
 * DragAdorner, which is removed when the blocking call returns. DragOver accepts data of ItemType
 * and moves the adorner, and DragLeave hides it. Drop works out the old and new index and hands
 * them to ProcessDrop, or moves the item itself. The press handler leaves canInitiateDrag,
 * indexToDrag, dragStartPoint and itemOffset for the move and drag handlers.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace WPF.ObneTia.ServiceProviders.UI
{
    /// <summary>
    /// Lets the user reorder the items of a ListView by dragging them, and drop items dragged from another ListView.
    /// The ListView's ItemsSource must be an ObservableCollection of ItemType. A drop raises ProcessDrop; with no
    /// handler the item is moved (or inserted) in the ItemsSource.
    /// </summary>
    public class ListViewDragDropManager<ItemType> where ItemType : class
    {
        private ListView listView;
        private bool canInitiateDrag;
        /// <summary>
        /// Index of the pressed item, -1 when the press missed every item.
        /// </summary>
        private int indexToDrag = -1;
        /// <summary>
        /// Where the press was, in list coordinates; each move is measured from it.
        /// </summary>
        private Point dragStartPoint;
        /// <summary>
        /// The press point inside the item, so the adorner keeps that grab point under the mouse.
        /// </summary>
        private Point itemOffset;
        private DragAdorner dragAdorner;

        public ListViewDragDropManager(ListView listView)
        {
            ListView = listView;
        }

        /// <summary>The ListView managed; null releases it.</summary>
        public ListView ListView
        {
            get => listView;
            set
            {
                // The old list is unhooked first, so a replaced list no longer starts drags here.
                if (listView != null)
                {
                    listView.PreviewMouseLeftButtonDown -= ListView_PreviewMouseLeftButtonDown;
                    listView.PreviewMouseMove -= ListView_PreviewMouseMove;
                    listView.DragOver -= ListView_DragOver;
                    listView.DragLeave -= ListView_DragLeave;
                    listView.Drop -= ListView_Drop;
                }
                listView = value;
                if (listView != null)
                {
                    // Without AllowDrop the list gets no DragOver or Drop.
                    listView.AllowDrop = true;
                    listView.PreviewMouseLeftButtonDown += ListView_PreviewMouseLeftButtonDown;
                    listView.PreviewMouseMove += ListView_PreviewMouseMove;
                    listView.DragOver += ListView_DragOver;
                    listView.DragLeave += ListView_DragLeave;
                    listView.Drop += ListView_Drop;
                }
            }
        }

        public bool ShowDragAdorner { get; set; } = true;

        public double DragAdornerOpacity { get; set; } = 0.7;

        public bool IsDragInProgress { get; private set; }

        /// <summary>When above 0, a drag starts only within this many pixels from an item's top.</summary>
        public int ClickZone { get; set; }

        /// <summary>With ZoneWidth and ZoneHeight above 0: an area of each item (left, top, width, height) that stays
        /// clickable, where no drag starts.</summary>
        public int ClickZoneX { get; set; }

        public int ClickZoneY { get; set; }

        public int ZoneWidth { get; set; }

        public int ZoneHeight { get; set; }

        /// <summary>When true, the last item can't be dragged.</summary>
        public bool DisableLastItem { get; set; }

        /// <summary>
        /// With no handler, Drop moves the item itself; a handler must do the move and set Effects.
        /// </summary>
        public event EventHandler<ProcessDropEventArgs<ItemType>> ProcessDrop;

        private void ListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Reset on each press, so a press that fails a check below leaves no drag pending.
            canInitiateDrag = false;
            indexToDrag = IndexUnder(e.GetPosition);
            // With DisableLastItem and 5 items, a press on index 4 never starts a drag.
            if (indexToDrag < 0 || (DisableLastItem && indexToDrag == listView.Items.Count - 1))
            {
                return;
            }
            var item = (ListViewItem)listView.ItemContainerGenerator.ContainerFromIndex(indexToDrag);
            Point inItem = e.GetPosition(item);
            // With ClickZone 20, a press 30 pixels below the item's top starts nothing.
            if (ClickZone > 0 && inItem.Y > ClickZone)
            {
                return;
            }
            // ClickZoneX 0, ClickZoneY 0, ZoneWidth 30 and ZoneHeight 30 keep the item's top left
            // 30 by 30 square clickable.
            if (ZoneWidth > 0 && ZoneHeight > 0 && new Rect(ClickZoneX, ClickZoneY, ZoneWidth, ZoneHeight).Contains(inItem))
            {
                return;
            }
            dragStartPoint = e.GetPosition(listView);
            itemOffset = inItem;
            canInitiateDrag = true;
        }

        private void ListView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Runs only after a press that passed the checks, while the left button is held and no
            // drag is running.
            if (!canInitiateDrag || IsDragInProgress || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            Vector moved = e.GetPosition(listView) - dragStartPoint;
            // The move is ignored only while both axes stay under the system minimum. With
            // minimums of 4, moving 2 right and 1 down does nothing, and 5 right starts the drag.
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            // Cleared before the checks, so one press starts at most one drag.
            canInitiateDrag = false;
            // The list may have changed since the press; a stale index, or an item not of
            // ItemType, ends it here.
            if (indexToDrag < 0 || indexToDrag >= listView.Items.Count || listView.Items[indexToDrag] is not ItemType dataItem)
            {
                return;
            }

            var item = (ListViewItem)listView.ItemContainerGenerator.ContainerFromIndex(indexToDrag);
            if (ShowDragAdorner && item != null)
            {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(listView);
                if (layer != null)
                {
                    dragAdorner = new DragAdorner(listView, item, DragAdornerOpacity);
                    layer.Add(dragAdorner);
                }
            }

            IsDragInProgress = true;
            // DoDragDrop blocks until the drop or the cancel, so the finally runs after the whole
            // drag, this list's Drop included, and removes the adorner.
            try
            {
                DragDrop.DoDragDrop(listView, new DataObject(typeof(ItemType), dataItem), DragDropEffects.Move | DragDropEffects.None);
            }
            finally
            {
                IsDragInProgress = false;
                RemoveAdorner();
            }
        }

        private void ListView_DragOver(object sender, DragEventArgs e)
        {
            // Any data holding an ItemType is accepted, including items dragged from another list.
            e.Effects = e.Data.GetDataPresent(typeof(ItemType)) ? DragDropEffects.Move : DragDropEffects.None;
            // Only the list that started the drag has an adorner; a list taking an item from
            // elsewhere shows none.
            if (dragAdorner != null)
            {
                Point position = e.GetPosition(listView);
                dragAdorner.Visibility = Visibility.Visible;
                // With the mouse at (100, 50) and the press 10, 5 inside the item, the picture's
                // corner goes to (90, 45).
                dragAdorner.SetPosition(position.X - itemOffset.X, position.Y - itemOffset.Y);
            }
        }

        private void ListView_DragLeave(object sender, DragEventArgs e)
        {
            if (dragAdorner != null)
            {
                dragAdorner.Visibility = Visibility.Collapsed;
            }
        }

        private void ListView_Drop(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            // Without an ObservableCollection<ItemType> as ItemsSource, or an ItemType in the
            // data, the drop has no effect.
            if (listView.ItemsSource is not ObservableCollection<ItemType> itemsSource || e.Data.GetData(typeof(ItemType)) is not ItemType dataItem)
            {
                return;
            }

            // -1 means the item came from another list.
            int oldIndex = itemsSource.IndexOf(dataItem);
            int newIndex = IndexUnder(e.GetPosition);
            if (newIndex < 0)
            {
                // A drop below every item sends a moved item to the end and appends a new one.
                // With 4 items, old index 1 becomes 3, and an outside item goes to 4.
                newIndex = oldIndex < 0 ? itemsSource.Count : itemsSource.Count - 1;
            }
            // Dropping an item on its own place does nothing and raises no ProcessDrop.
            if (oldIndex == newIndex)
            {
                return;
            }

            var args = new ProcessDropEventArgs<ItemType>(itemsSource, dataItem, oldIndex, newIndex, e.AllowedEffects);
            if (ProcessDrop != null)
            {
                ProcessDrop(this, args);
            }
            else
            {
                if (oldIndex > -1)
                {
                    itemsSource.Move(oldIndex, newIndex);
                }
                else
                {
                    itemsSource.Insert(newIndex, dataItem);
                }
                args.Effects = DragDropEffects.Move;
            }
            // The handler's Effects, or Move from the default path, goes back to the drag source.
            e.Effects = args.Effects;
        }

        /// <summary>The index of the item under the mouse, or -1.</summary>
        private int IndexUnder(Func<IInputElement, Point> getPosition)
        {
            // Items with no generated container, such as virtualized ones off screen, are skipped.
            for (int i = 0; i < listView.Items.Count; i++)
            {
                // getPosition is the event's GetPosition, giving the mouse relative to each item,
                // so each test is against that item's own size.
                if (listView.ItemContainerGenerator.ContainerFromIndex(i) is ListViewItem item
                    && new Rect(item.RenderSize).Contains(getPosition(item)))
                {
                    return i;
                }
            }
            return -1;
        }

        private void RemoveAdorner()
        {
            if (dragAdorner != null)
            {
                (VisualTreeHelper.GetParent(dragAdorner) as AdornerLayer)?.Remove(dragAdorner);
                // Cleared so the next drag starts without an adorner until it makes its own.
                dragAdorner = null;
            }
        }
    }
}
