/*
 * Handles dragging kanban cards between and within board columns, and dragging whole board
 * columns. InitDragDropManager first releases the old managers, then builds one manager for the
 * board list plus one card manager and one ListView per column, stored in parallel lists so the
 * same index names the same column. On a drop, dragMgr_ProcessDrop places the card in its target
 * list, works out a new numeric position from its neighbours and sends it with ModifyCardPosition,
 * while OnListViewDrop removes the card from the source column. DragOver handlers scroll lists
 * near their edges, at most once per 500 ms, and RefresgSingleBoardCard reloads one column from
 * the server with the active filters.
 */
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using WPF.ObneTia.Controls.Utilities;
using WPF.ObneTia.ServiceProviders.UI;

using LorraRex.ViewModel;
namespace LorraRex.Views
{
    /// <summary>
    /// KanbanBoardWindow.xaml 的互動邏輯
    /// </summary>
    public partial class KanbanBoardWindow : Window
    {
        //────────────────────────────────────────────────────────────────

        ////若變更卡片區域內容，則局部更新(一次只會改一個卡片)
        private void RefresgSingleBoardCard(long kanbanId, long boardId, double afterPosition)
        {
            // The three values below are filled from FilterList and sent with the filter mode, so
            // the reloaded column matches what the filtered board shows.
            JsonArray label = new JsonArray();
            JsonArray assgin = new JsonArray();
            string subtitle = "";

            foreach (string tagItem in FilterList)
            {
                // The first character of a tag is parsed as the filter type, giving -1 and no
                // matching case when it is not a number; the value starts at index 2, so the
                // character at index 1 is skipped.
                int Type = CommonUtil.ParseToInt(tagItem.Substring(0, 1), -1);
                string TagValue = tagItem.Substring(2);

                // A Subtitle tag overwrites subtitle, so only the last one counts. Label values
                // are parsed to int, 0 on failure, into assgin. Owner values go into label as
                // strings. Any other type is ignored.
                switch (Type)
                {
                    case (int)KanbanFilterType.Subtitle:
                        subtitle = TagValue;
                        break;
                    case (int)KanbanFilterType.Label:
                        assgin.Add(CommonUtil.ParseToInt(TagValue, 0));
                        break;
                    case (int)KanbanFilterType.Owner:
                        label.Add(TagValue);
                        break;
                }
            }

            // The first callback receives the server JSON and the second receives an error; every
            // failure path logs and then reloads the whole room with GetKanbanData(RoomId, -1) on
            // a pool thread.
            AccountManager.GetInstance().SearchKanbanCard(data =>
            {
                // The response is dropped if the window has switched to another kanban, or closed
                // its data, while the request was running, so a late reply cannot overwrite
                // another board.
                if (CurrentKanbanData == null || CurrentKanbanData.KanbanId != kanbanId)
                {
                    return;
                }

                JsonObject boardCardObject = data as JsonObject;

                try
                {
                    // Only status 1 counts as success. A missing or non-numeric status throws and
                    // lands in the catch below, which also forces a full reload.
                    int status = int.Parse(boardCardObject["status"].ToString());

                    if (status == 1)
                    {
                        JsonArray boardCardArray = boardCardObject["info"] as JsonArray;

                        // The bound collections are changed on the UI thread through the
                        // dispatcher, because this callback may run on another thread.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            // This linear search finds the column whose BoardId matches the
                            // requested boardId.
                            int CurrentBoardIndex = -1;
                           
                            for (int i = 0; i < CurrentKanbanData.Boards.Count; i++)
                            {
                                if (CurrentKanbanData.Boards[i].BoardId == boardId)
                                {
                                    CurrentBoardIndex = i;
                                    break;
                                }
                            }

                            // The existing collection is cleared and refilled in place rather than
                            // replaced, so views bound to it see the new cards.
                            CurrentKanbanData.Boards[CurrentBoardIndex].BoardCardList.Clear();
                            var TmpBordCard = CurrentKanbanData.Boards[CurrentBoardIndex].BoardCardList;

                            foreach (JsonObject boardCardItem in boardCardArray)
                            {
                                // Each card is built from its JSON with the room id and tagged
                                // with the reloaded column's id.
                                KanbanCardData tmpCardData = new KanbanCardData(RoomId, boardCardItem);
                                tmpCardData.BoardId = boardId;
                                TmpBordCard.Add(tmpCardData);
                            }

                            CurrentKanbanData.Boards[CurrentBoardIndex].BoardCardList = TmpBordCard; //為了觸發TriggerBoardListCard200事件
                            if (boardCardObject["total_amount"] != null)
                            {
                                // When total_amount is absent, the previous AmountOfCards is kept.
                                CurrentKanbanData.Boards[CurrentBoardIndex].AmountOfCards = int.Parse(boardCardObject["total_amount"].ToString()); // 因為可能有搜尋功能干擾，所以total_amount的數量應該要跟頁面上的卡片數量一樣
                            }
                            // This marks the column's cards as loaded.
                            CurrentKanbanData.Boards[CurrentBoardIndex].HasLoadCards = true;
                        });
                    }
                    else
                    {
                        ThreadPool.QueueUserWorkItem((o) =>
                        {
                            LogUtil.GetInstance().Error(GetType(), $"RemoteError by reload one card: Code={status}");
                            GetKanbanData(RoomId, -1);
                        });
                    }
                }
                catch (Exception e)
                {
                    // Parse or cast failures on the response come here and trigger the same full
                    // reload as a bad status.
                    ThreadPool.QueueUserWorkItem((o) =>
                    {
                        LogUtil.GetInstance().Error(GetType(), $"[ReloadCard Error] ,Message={e.Message} ,KanbanId={kanbanId} ,BoardId={boardId} ,afterPosition={afterPosition} ,FilterType={FilterType}");
                        GetKanbanData(RoomId, -1);
                    });
                }
            }, e =>
            {
                ThreadPool.QueueUserWorkItem((o) =>
                {
                    LogUtil.GetInstance().Error(GetType(), $"[ReloadCard Error] ,Message={e.Message} ,KanbanId={kanbanId} ,BoardId={boardId} ,afterPosition={afterPosition} ,FilterType={FilterType}");
                    GetKanbanData(RoomId, -1);
                });
            }, DataManager.GetInstance().GetAccount(), kanbanId, boardId, afterPosition, viewModel.FilterMode == KanbanBoardViewModel.EnumFilterMode.Union ? FILTER_MODE_OR : FILTER_MODE_AND, subtitle, label, assgin);
        }
        //────────────────────────────────────────────────────────────────
        private void MainGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove lets the window be dragged by its grid with the left button. WPF's
                // DragMove throws when the left button is no longer down, and the catch swallows
                // that.
                if (e.ChangedButton == MouseButton.Left) this.DragMove();
            }
            catch (Exception) { }
        }

        //────────────────────────────────────────────────────────────────

        private void InitDragDropManager(ObservableCollection<KanbanBoardData> kanbanBoardList)
        {
            // In viewer mode no drag managers are created, so columns and cards cannot be dragged.
            if (viewModel.IsKanbanViewer) return;
            DispatcherUtil.BeginInvoke(() =>
            {
                try
                {
                    LogUtil.GetInstance().Debug(GetType(), "初始化KanbanBoard卡片拖拉管理資源");

                    // Old managers and handlers are removed first, so a rebuild never leaves two
                    // handlers on the same list.
                    ReleaseDropManager();

                    LogUtil.GetInstance().Debug(GetType(), "開始初始化拖拉管理資源");

                    // Both measurements are taken from the first column's container and used as
                    // the board manager's click zones.
                    int TitleAreaHeight = GetTitleHeight();
                    List<int> ClickArea = GetClickbleWidth();

                    boardDragMgr = new ListViewDragDropManager<KanbanBoardData>(listBoard);
                    boardDragMgr.ShowDragAdorner = true;                    
                    boardDragMgr.ClickZone = TitleAreaHeight;
                    // ClickArea holds, in order, X offset, width, Y offset and height of the first
                    // column's logo image.
                    boardDragMgr.ClickZoneX = ClickArea == null ? 0 : ClickArea[0];
                    boardDragMgr.ZoneWidth = ClickArea == null ? 0 : ClickArea[1];
                    boardDragMgr.ClickZoneY = ClickArea == null ? 0 : ClickArea[2];
                    boardDragMgr.ZoneHeight = ClickArea == null ? 0 : ClickArea[3];
                    boardDragMgr.DisableLastItem = true;
                    boardDragMgr.ProcessDrop += new EventHandler<ProcessDropEventArgs<KanbanBoardData>>(boardDragMgr_ProcessDrop);
                    listBoard.DragEnter += new DragEventHandler(OnBoardListViewDragEnter);
                    listBoard.DragOver += new DragEventHandler(OnBoardListViewDragOver);

                    // dragMgr and listViews are filled together, one entry per real column, so
                    // index i in both refers to the same column.
                    if (dragMgr == null)
                    {
                        dragMgr = new List<ListViewDragDropManager<KanbanCardData>>();
                    }
                    else
                    {
                        dragMgr.Clear();
                    }

                    if (listViews == null)
                    {
                        listViews = new List<ListView>();
                    }
                    else
                    {
                        listViews.Clear();
                    }

                    for (int i = 0; i < kanbanBoardList.Count; ++i)
                    {
                        // Containers may not be generated yet. A null container throws on the next
                        // line, and the catch then schedules a retry.
                        ListViewItem item = (ListViewItem)listBoard.ItemContainerGenerator.ContainerFromIndex(i);

                        // The "new board" placeholder column refuses drops and gets no manager, so
                        // it takes no index in dragMgr or listViews.
                        if ((item.DataContext as KanbanBoardData).NewBoard) //Ignore 新增欄位
                        {
                            item.AllowDrop = false;
                            continue;
                        }

                        ContentPresenter myContentPresenter = FindVisualChild<ContentPresenter>(item);

                        DataTemplate myDataTemplate = myContentPresenter.ContentTemplate;
                        // The card ListView is looked up by the name "listCards" inside the
                        // column's data template.
                        ListView myListView = (ListView)myDataTemplate.FindName("listCards", myContentPresenter);
                        listViews.Add(myListView);
                        dragMgr.Add(new ListViewDragDropManager<KanbanCardData>(myListView));
                        dragMgr[dragMgr.Count - 1].ListView = myListView;
                        dragMgr[dragMgr.Count - 1].ShowDragAdorner = true;
                        dragMgr[dragMgr.Count - 1].ProcessDrop += new EventHandler<ProcessDropEventArgs<KanbanCardData>>(dragMgr_ProcessDrop);

                        myListView.DragEnter += new DragEventHandler(OnListViewDragEnter);
                        myListView.Drop += new DragEventHandler(OnListViewDrop);
                        myListView.DragOver += new DragEventHandler(OnListViewDragOver);

                    }

                    AddHorizontalWheelHook();
                }
                catch (Exception)
                {
                    // If WindowStatus is true, retrying stops. Otherwise the whole setup is run
                    // again after about 300 ms, repeating until it succeeds.
                    if (WindowStatus)
                    {
                        return;
                    }

                    ThreadPool.QueueUserWorkItem((o) => {
                        // Join on the current thread with a timeout blocks this pool thread for
                        // 300 ms, acting as a delay.
                        Thread.CurrentThread.Join(300);
                        InitDragDropManager(kanbanBoardList);
                    });
                }

            });
        }
        //─────────────────────────────────────────────────────────────────
        private void ReleaseDropManager()
        {
            try
            {
                if (boardDragMgr != null)
                {
                    // Each manager and list has its handlers removed and its ListView link cut
                    // before the references are dropped, so no handler keeps firing.
                    boardDragMgr.ProcessDrop -= boardDragMgr_ProcessDrop;
                    boardDragMgr.ListView = null;
                    listBoard.DragEnter -= OnBoardListViewDragEnter;
                    listBoard.DragOver -= OnBoardListViewDragOver;
                    boardDragMgr = null;
                }

                if (dragMgr != null)
                {
                    for (int i = 0; i < dragMgr.Count; i++)
                    {
                        if (dragMgr[i] != null)
                        {
                            dragMgr[i].ProcessDrop -= dragMgr_ProcessDrop;
                            dragMgr[i].ListView = null;
                            dragMgr[i] = null;
                        }
                    }

                    dragMgr = null;
                }

                if (listViews != null)
                {
                    for (int i = 0; i < listViews.Count; i++)
                    {
                        if (listViews[i] != null)
                        {
                            listViews[i].DragEnter -= OnListViewDragEnter;
                            listViews[i].Drop -= OnListViewDrop;
                            listViews[i].DragOver -= OnListViewDragOver;
                        }
                    }

                    listViews = null;
                }
            }
            catch (Exception) { }
        }
        //─────────────────────────────────────────────────────────────────
        private List<int> GetClickbleWidth()
        {
            // The result is an empty list when there are no columns or when measuring fails,
            // because exceptions are swallowed.
            List<int> ClickArea = new List<int>();

            try
            {
                if (listBoard.Items.Count > 0)
                {
                    ListViewItem item = (ListViewItem)listBoard.ItemContainerGenerator.ContainerFromIndex(0);

                    ContentPresenter myContentPresenter = FindVisualChild<ContentPresenter>(item);

                    DataTemplate myDataTemplate = myContentPresenter.ContentTemplate;
                    Image myImage = (Image)myDataTemplate.FindName("imgLogo", myContentPresenter);

                    // The point comes from MouseUtilities for the first column's item and its
                    // "imgLogo" image. Its absolute X and Y, with the image's size, form the click
                    // area.
                    Point position2 = MouseUtilities.GetMousePosition(item, myImage);

                    ClickArea.Add((int)Math.Abs(position2.X));
                    ClickArea.Add((int)Math.Abs(myImage.Width));
                    ClickArea.Add((int)Math.Abs(position2.Y));
                    ClickArea.Add((int)Math.Abs(myImage.Height));
                }
            }
            catch (Exception) { }

            return ClickArea;
        }
        //─────────────────────────────────────────────────────────────────
        private int GetTitleHeight()
        {
            // The title height is the absolute Y that MouseUtilities gives for the first column's
            // card list against its item. It stays 0 when there are no columns or measuring fails.
            int TitleHeight = 0;

            try
            {
                if (listBoard.Items.Count > 0)
                {
                    ListViewItem item = (ListViewItem)listBoard.ItemContainerGenerator.ContainerFromIndex(0);
                    ContentPresenter myContentPresenter = FindVisualChild<ContentPresenter>(item);

                    DataTemplate myDataTemplate = myContentPresenter.ContentTemplate;
                    ListView myListView = (ListView)myDataTemplate.FindName("listCards", myContentPresenter);

                    Point position2 = MouseUtilities.GetMousePosition(item, myListView);
                    TitleHeight = (int)Math.Abs(position2.Y);
                }
            }
            catch { }

            return TitleHeight;
        }
        //─────────────────────────────────────────────────────────────────
        private void OnListViewDragOver(object sender, DragEventArgs e)
        {
            ListView senderList = sender as ListView;

            if (senderList == null)
            {
                return;
            }

            Point mousePoint = MouseUtilities.GetMousePosition(senderList);

            // Edge scrolling starts when the pointer is within 50 px of the bottom edge (here) or
            // of the top edge (below).
            if (mousePoint.Y > senderList.ActualHeight - 50)
            {
                // Scrolling is throttled to once per 500 ms. With last = 1000 and now = 1300, 1500
                // > 1300 and 1000 < 1300, so the scroll is skipped; at now = 1600 it runs. A last
                // time later than now does not throttle.
                if ((lastTriggerVScrollTime + 500) > TimeUtil.GetCurrentMilliseconds() && lastTriggerVScrollTime < TimeUtil.GetCurrentMilliseconds())
                {
                    return;
                }
                lastTriggerVScrollTime = TimeUtil.GetCurrentMilliseconds();

                ScrollViewer scrollView = FindScrollViewer(senderList);
                // This is -1 when the list is empty or no item is visible, and then nothing
                // scrolls.
                int lastVisibleIndex = GetLastVisibleIndex(scrollView, senderList);

                if (lastVisibleIndex == -1)
                {
                    return;
                }

                lastVisibleIndex += 1; //往下抓一張(以求最後一張可見)
                // The next item is brought into view, clamped to the last index. With 10 items and
                // item 9 visible, 10 is clamped to 9.
                lastVisibleIndex = lastVisibleIndex >= senderList.Items.Count ? senderList.Items.Count - 1 : lastVisibleIndex;
                senderList.ScrollIntoView(senderList.Items[lastVisibleIndex]);
            }
            else if (mousePoint.Y < 50)
            {
                if ((lastTriggerVScrollTime + 500) > TimeUtil.GetCurrentMilliseconds() && lastTriggerVScrollTime < TimeUtil.GetCurrentMilliseconds())
                {
                    return;
                }
                lastTriggerVScrollTime = TimeUtil.GetCurrentMilliseconds();

                ScrollViewer scrollView = FindScrollViewer(senderList);
                int firstVisibleIndex = GetFirstVisibleIndex(scrollView, senderList);

                if (firstVisibleIndex == -1)
                {
                    return;
                }

                firstVisibleIndex -= 1; //往上抓一張(以求第一張可見)
                // The previous item is brought into view, clamped to 0.
                firstVisibleIndex = firstVisibleIndex >= 0 ? firstVisibleIndex : 0;
                senderList.ScrollIntoView(senderList.Items[firstVisibleIndex]);
            }

            // Leaving Handled false lets the drag-drop manager keep processing the same DragOver.
            e.Handled = false;
        }
        //─────────────────────────────────────────────────────────────────
        private void OnBoardListViewDragOver(object sender, DragEventArgs e)
        {
            Point mousePoint = MouseUtilities.GetMousePosition(listBoard);

            // Horizontal version for columns: a 50 px band at the right or left edge of listBoard,
            // with its own 500 ms throttle on lastTriggerHScrollTime.
            if (mousePoint.X > listBoard.ActualWidth - 50)
            {
                if ((lastTriggerHScrollTime + 500) > TimeUtil.GetCurrentMilliseconds() && lastTriggerHScrollTime < TimeUtil.GetCurrentMilliseconds())
                {
                    return;
                }
                lastTriggerHScrollTime = TimeUtil.GetCurrentMilliseconds();

                ScrollViewer scrollView = FindScrollViewer(listBoard);
                int lastVisibleIndex = GetLastVisibleIndex(scrollView, listBoard);

                // If no column is visible, -1 becomes 0 here, so the first column is scrolled into
                // view.
                lastVisibleIndex += 1; //往下抓一張(以求最後一張可見)
                lastVisibleIndex = lastVisibleIndex >= listBoard.Items.Count ? listBoard.Items.Count - 1 : lastVisibleIndex;
                listBoard.ScrollIntoView(listBoard.Items[lastVisibleIndex]);
            }
            else if (mousePoint.X < 50)
            {
                if ((lastTriggerHScrollTime + 500) > TimeUtil.GetCurrentMilliseconds() && lastTriggerHScrollTime < TimeUtil.GetCurrentMilliseconds())
                {
                    return;
                }
                lastTriggerHScrollTime = TimeUtil.GetCurrentMilliseconds();

                ScrollViewer scrollView = FindScrollViewer(listBoard);
                int firstVisibleIndex = GetFirstVisibleIndex(scrollView, listBoard);

                firstVisibleIndex -= 1; //往上抓一張(以求第一張可見)
                firstVisibleIndex = firstVisibleIndex >= 0 ? firstVisibleIndex : 0;
                listBoard.ScrollIntoView(listBoard.Items[firstVisibleIndex]);
            }

            e.Handled = false;
        }
        //─────────────────────────────────────────────────────────────────
        private ScrollViewer FindScrollViewer(DependencyObject d)
        {
            // This is a depth-first search that returns d itself if it is a ScrollViewer, else the
            // first ScrollViewer found among its descendants, else null.
            if (d is ScrollViewer) return d as ScrollViewer;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                ScrollViewer sub = FindScrollViewer(VisualTreeHelper.GetChild(d, i));
                if (sub != null) return sub;
            }

            return null;
        }
        //─────────────────────────────────────────────────────────────────
        private int GetFirstVisibleIndex(object sender, ListView lists)
        {
            // This returns the index of the first container that is at least partly visible inside
            // the given scroll viewer, or -1. The sender must be a FrameworkElement.
            int empty = -1;
            if (lists.Items.Count > 0)
            {
                FrameworkElement tmpScrollViewer = (FrameworkElement)sender;

                for (int i = 0; i < lists.Items.Count; i++)
                {
                    FrameworkElement ListItem = (FrameworkElement)lists.ItemContainerGenerator.ContainerFromItem(lists.Items[i]);

                    if (IsFullyOrPartiallyVisible(ListItem, tmpScrollViewer))
                    {
                        empty = i;
                        break;
                    }
                }
            }

            return empty;
        }
        //─────────────────────────────────────────────────────────────────
        public static T FindVisualChild<T>(DependencyObject depObj) where T : DependencyObject
        {
            // This is a depth-first search. Each child is tested before its subtree is searched,
            // and the first match of type T is returned. It returns null for a null root or when
            // nothing matches.
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        return (T)child;
                    }

                    T childItem = FindVisualChild<T>(child);
                    if (childItem != null) return childItem;
                }
            }
            return null;
        }
        //─────────────────────────────────────────────────────────────────
        private void OnListViewDragEnter(object sender, DragEventArgs e)
        {
            // Card lists always accept a drag as a move.
            e.Effects = DragDropEffects.Move;
        }
        //─────────────────────────────────────────────────────────────────
        private void OnListViewDrop(object sender, DragEventArgs e)
        {
            // This runs on the target list. It finds the target column by its ListView and the
            // source column as the manager with a drag in progress, then removes the card from the
            // source column.
            if (e.Effects == DragDropEffects.None) return;
            int targetIndex = FindSenderIndex(sender);
            int sourceIndex = FindSourceIndex();

            // Equal indexes mean a reorder inside one list, which dragMgr_ProcessDrop handles with
            // Move, so nothing is removed here.
            if (targetIndex == -1 || sourceIndex == -1 || targetIndex == sourceIndex)
            {
                return;
            }

            KanbanCardData task = e.Data.GetData(typeof(KanbanCardData)) as KanbanCardData;

            DispatcherUtil.BeginInvoke(() => {
                // The card is removed from both the full list and ListCard200 of the source
                // column. The indexes from dragMgr and listViews are used as indexes into
                // KanbanBoardList.
                viewModel.KanbanBoardList[sourceIndex].BoardCardList.Remove(task);
                viewModel.KanbanBoardList[sourceIndex].ListCard200.Remove(task);
            });
        }
        private int FindSourceIndex()
        {
            int index = -1;

            for (int i = 0; i < dragMgr.Count; i++)
            {

                // The source is the first card manager whose IsDragInProgress is still true during
                // the drop.
                if (dragMgr[i].IsDragInProgress)
                {
                    index = i;
                    break;
                }
            }

            return index;
        }
        private int FindSenderIndex(object sender)
        {
            int index = -1;

            for (int i = 0; i < listViews.Count; i++)
            {
                if (listViews[i] == sender)
                {
                    index = i;
                    break;
                }
            }

            return index;
        }
        #region DragDrop Manager事件

        private void dragMgr_ProcessDrop(object sender, ProcessDropEventArgs<KanbanCardData> e)
        {
            // When OldIndex is negative the card came from another list. For example, OldIndex -1
            // and NewIndex 3 give New = 3 and Old = -1.
            int NewHighlightIndex = Math.Max(e.OldIndex, e.NewIndex);
            int OldHighlightIndex = Math.Min(e.OldIndex, e.NewIndex);
            
            if (OldHighlightIndex < 0) //跨看板轉移
            {
                KanbanCardData myTask = e.DataItem;
                
                // When the target column is empty, the card is appended and given position 65535,
                // and -1 is sent as the position to ModifyCardPosition.
                if (e.ItemsSource.Count == 0)
                {
                    e.ItemsSource.Add(e.DataItem);

                    try
                    {
                        ListViewDragDropManager<KanbanCardData> Lists = sender as ListViewDragDropManager<KanbanCardData>;
                        KanbanBoardData CurrentBoard = (Lists.ListView).DataContext as KanbanBoardData;

                        if (CurrentBoard != null)
                        {
                            // RecountCardAmount runs before BoardId is changed, so it receives the
                            // old column id and then the new one.
                            RecountCardAmount(myTask.BoardId, CurrentBoard.BoardId);

                            myTask.Position = 65535;
                            myTask.BoardId = CurrentBoard.BoardId;

                            ModifyCardPosition(CurrentKanbanData.KanbanId, CurrentBoard.BoardId, myTask.CardId, -1);
                        }
                    }
                    catch (Exception) { }
                }
                else
                {
                    // A drop past the end is clamped to the last card, so the card is inserted
                    // before it.
                    if (NewHighlightIndex > e.ItemsSource.Count - 1)
                    {
                        NewHighlightIndex = e.ItemsSource.Count - 1;
                    }

                    KanbanCardData OldHighlight = e.ItemsSource[NewHighlightIndex];
                    double position = 0;

                    // The new position falls halfway between the card above and the card at the
                    // drop index. With positions 100 and 200, it is 200 - (200 - 100) / 2 = 150.
                    // At index 0 it is half the first card's position.
                    if (NewHighlightIndex == 0)
                    {
                        position = OldHighlight.Position / 2;
                    }
                    else
                    {
                        KanbanCardData tmpCard = e.ItemsSource[NewHighlightIndex - 1];
                        position = OldHighlight.Position - ((OldHighlight.Position - tmpCard.Position) / 2);
                    }

                    e.ItemsSource.Insert(NewHighlightIndex, e.DataItem);
                    ListViewDragDropManager<KanbanCardData> Lists = sender as ListViewDragDropManager<KanbanCardData>;
                    KanbanBoardData CurrentBoard = (Lists.ListView).DataContext as KanbanBoardData;

                    // ListCard200 gets the card only when it already holds cards.
                    if (CurrentBoard.ListCard200.Count > 0)
                    {
                        CurrentBoard.ListCard200.Insert(NewHighlightIndex, e.DataItem);
                    }
                        
                    RecountCardAmount(myTask.BoardId, OldHighlight.BoardId);

                    myTask.Position = position;
                    myTask.BoardId = OldHighlight.BoardId;
                    ModifyCardPosition(CurrentKanbanData.KanbanId, OldHighlight.BoardId, myTask.CardId, position);
                }
            }
            else
            {
                // This is a reorder within one list. Positions are computed from the neighbours at
                // their indexes before the move.
                if (e.ItemsSource[OldHighlightIndex] == null || e.ItemsSource[NewHighlightIndex] == null)
                {
                    return;
                }

                KanbanCardData DraggCard = e.ItemsSource[e.OldIndex];
                KanbanCardData DropCardHighlight = e.ItemsSource[e.NewIndex];

                double position = 0;

                // Moving to the top gives half the first card's position. Moving to the bottom
                // adds 65535 to the last card's position. Moving up takes the midpoint with the
                // card above the target, and moving down takes the midpoint with the card below
                // it.
                if (e.NewIndex == 0)
                {
                    position = DropCardHighlight.Position / 2;
                }
                else if (e.NewIndex == (e.ItemsSource.Count - 1))
                {
                    position = DropCardHighlight.Position + 65535;
                }
                else if (e.OldIndex > e.NewIndex)
                {
                    KanbanCardData tmpCard = e.ItemsSource[e.NewIndex - 1];
                    position = DropCardHighlight.Position - ((DropCardHighlight.Position - tmpCard.Position) / 2);
                }
                else
                {
                    KanbanCardData tmpCard = e.ItemsSource[e.NewIndex + 1];
                    // With positions [100,200,300,400] and a move from 0 to 2, the card below has
                    // 400 and the target has 300, giving 350. After Move the list is
                    // [200,300,350,400].
                    position = tmpCard.Position - ((tmpCard.Position - DropCardHighlight.Position) / 2);
                }
                
                // The move happens only after the position is computed, because the neighbour
                // lookups above depend on the original indexes.
                e.ItemsSource.Move(e.OldIndex, e.NewIndex);

                DraggCard.Position = position;

                ModifyCardPosition(CurrentKanbanData.KanbanId, DraggCard.BoardId, DraggCard.CardId, position);
            }

            // This tells the drag source that the drop completed as a move.
            e.Effects = DragDropEffects.Move;
        }
        private void OnBoardListViewDragEnter(object sender, DragEventArgs e)
        {
            // Column drags are always accepted as a move.
            e.Effects = DragDropEffects.Move;
        }
        #endregion
    }
}
