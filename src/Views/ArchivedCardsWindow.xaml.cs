/*
 * Shows a kanban's archived cards in a window that loads them from the account server page by
 * page. The user can open, unarchive or delete one card, or switch to a multi-select mode to
 * delete many cards or unarchive them into a chosen board. Server callbacks post list changes and
 * dialogs back through DispatcherUtil.BeginInvoke. MQTT events either drop a card at once or mark
 * the list stale, and a one-minute timer reloads the first page only when it is marked.
 * MultiSelectList holds the shared selection and is kept in step with each card's IsSelected. Long
 * requests set a wait cursor and WindowCanRun false, and most input handlers test the cursor and
 * ignore input while it is set.
 */
using CefSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ViewModel = LorraRex.ViewModel;
using DB = LorraRex.DB;
using DBData = LorraRex.DB.Data;
using Data = LorraRex.Data;
using VM = LorraRex.ViewModel.ArchivedCardsViewModel;
using Packet = LorraRex.Mqtt;
using LorraRex.Util;
using Servers = LorraRex.Api.Account;
using Util = LorraRex.Util;

namespace LorraRex.Views
{
    /// <summary>
    /// ArchivedCardsWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ArchivedCardsWindow : Window
    {
        /// <summary>
        /// Values stored in viewModel.MultiMode: 0 makes multi-select act as delete and 1 as
        /// restore. ImgSelect_MouseLeftButtonUp uses the mode to choose which label the confirm
        /// button shows.
        /// </summary>
        private const int CARD_ARCHIVED_SELECT_DELETE = 0;
        private const int CARD_ARCHIVED_SELECT_RESTORE = 1;

        /// <summary>
        /// Bound as the DataContext. It holds the card list, the search state, the multi-select
        /// flags and the confirm button's label, so most UI changes here are made by setting its
        /// properties.
        /// </summary>
        private ViewModel.ArchivedCardsViewModel viewModel;
        /// <summary>
        /// Every server call sends this id, and incoming MQTT kanban events are compared with it to
        /// decide whether they concern this window.
        /// </summary>
        private long KanbanId { get; set; } = 0;
        /// <summary>
        /// Compared with the room of card-change events, and passed into each card built from the
        /// search response.
        /// </summary>
        private string RoomId { get; set; } = "";
        /// <summary>
        /// Parallel lists: BoardTitles[i] names the board whose id is BoardIds[i]. MultiOK_Click
        /// walks them by the same index up to BoardTitles.Count, so BoardIds must be at least that
        /// long.
        /// </summary>
        private List<string> BoardTitles { get; set; } = null!;
        private List<long> BoardIds { get; set; } = null!;
        /// <summary>
        /// Element that got the last left press on a card border or tag list. A release counts as a
        /// click only on that same element, and every release clears the field.
        /// </summary>
        public object MouseDownObj = null;

        /// <summary>
        /// Highest last-visible index at which the scroll handler has already reacted, so repeated
        /// scroll events at the same bottom row do not ask for the same page again. It starts at -1
        /// so that index 0 qualifies.
        /// </summary>
        private int lastCardIndex = -1;

        private string RoomTitle = "";

        /// <summary>
        /// Set by MQTT kanban events that may change archived content. The timer reloads only while
        /// this is true and clears it first, so many events within one minute lead to a single
        /// reload.
        /// </summary>
        private bool needCheckLogTime = false;

        /// <summary>
        /// Ticks on the UI dispatcher every minute. The constructor starts it and OnClosed stops
        /// and unhooks it.
        /// </summary>
        private DispatcherTimer CheckRefreshTimer = new DispatcherTimer()
        {
            Interval = TimeSpan.FromMinutes(1)
        };

        /// <summary>
        /// Server time returned by the last single unarchive done here. A kanban event for this
        /// kanban marks the list stale only if its serverTime is later. Example: after an unarchive
        /// at 500, an event at 500 is ignored and one at 501 marks the list.
        /// </summary>
        private long LastLogTime = 0;

        /// <summary>
        /// Cards picked in multi-select mode, or the single card chosen from the context menu's
        /// unarchive item. MoveCardsTo and DeleteMultiCards send the ids of these cards. After each
        /// reload, CheckIsSelected swaps in the newly built objects so the list holds the cards now
        /// shown.
        /// </summary>
        private List<DBData::KanbanCardData> MultiSelectList = new List<DBData::KanbanCardData>();

        /// <summary>
        /// Set in OnClosed so that callbacks finishing after the window is gone do not open error
        /// dialogs.
        /// </summary>
        private bool WindowClose = false;

        /// <summary>
        /// viewer marks a read-only user. It is stored after the first load has started, and it
        /// makes the context menu and the More button ignore clicks.
        /// </summary>
        public ArchivedCardsWindow(long kanbanId, string roomId, List<string> boardTitles, List<long> boardIds, string roomTitle, bool viewer)
        {
            LanguageUtil.SetLanguage();

            InitializeComponent();

            this.viewModel = new ViewModel.ArchivedCardsViewModel();
            this.DataContext = this.viewModel;

            KanbanId = kanbanId;
            RoomId = roomId;
            BoardTitles = boardTitles;
            BoardIds = boardIds;
            RoomTitle = roomTitle;
            WindowClose = false;

            // Starts the first page (afterPosition 0). The result arrives asynchronously, and the
            // MQTT handlers and the timer do nothing while ArchivedCardsList is still null.
            LoadArchivedCards(kanbanId, roomId, 0);

            // The event source is a shared singleton. OnClosed removes these handlers; without
            // that, the singleton would keep a reference to this window and keep calling into it.
            Mqtt.Event.MqttEvent.GetInstance().OnKanbanChanged += ArchivedCardsWindow_OnKanbanChanged;
            Mqtt.Event.MqttEvent.GetInstance().OnCardChangeBoardOrArchive += ArchivedCardsWindow_OnCardChangeBoardOrArchive;

            CheckRefreshTimer.Tick += CheckRefreshTimer_Tick;
            CheckRefreshTimer.Start();

            this.viewModel.KanbanViewer = viewer;
        }

        /// <summary>
        /// Sets WindowClose first, so dialogs posted by requests still in flight are skipped. It
        /// then releases the timer and the MQTT handlers before the base close logic runs.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            WindowClose = true;

            CheckRefreshTimer.Stop();
            CheckRefreshTimer.Tick -= CheckRefreshTimer_Tick;

            Mqtt.Event.MqttEvent.GetInstance().OnKanbanChanged -= ArchivedCardsWindow_OnKanbanChanged;
            Mqtt.Event.MqttEvent.GetInstance().OnCardChangeBoardOrArchive -= ArchivedCardsWindow_OnCardChangeBoardOrArchive;
            base.OnClosed(e);
        }

        /// <summary>
        /// Reloads from scratch with afterPosition 0. This replaces any extra pages loaded by
        /// scrolling with the first page only.
        /// </summary>
        private void CheckRefreshTimer_Tick(object sender, EventArgs e)
        {
            if (this.viewModel.ArchivedCardsList is null) return;

            if (!needCheckLogTime) return;
            // Cleared before the request starts, so an event that arrives during the reload marks
            // the list for the next tick.
            needCheckLogTime = false;

            LoadArchivedCards(KanbanId, RoomId, 0);
        }

        /// <summary>
        /// Handles only four event types: reply creation, checklist item set, checklist item delete
        /// and card delete. Every other type returns at once.
        /// </summary>
        private void ArchivedCardsWindow_OnKanbanChanged(long kanbanId, long boardId, long cardId, long serverTime, int remoteControlType, JsonObject payloadObjecte)
        {
            if (this.viewModel.ArchivedCardsList is null) return;

            switch (remoteControlType)
            {
                case (int)Packet::MqttMessage.RemoteControlType.TYPE_CREATE_REPLY:
                case (int)Packet::MqttMessage.RemoteControlType.TYPE_SET_CHECKLIST_ITEM:
                case (int)Packet::MqttMessage.RemoteControlType.TYPE_DELETE_CARD_CHECKLIST_ITEM:
                case (int)Packet::MqttMessage.RemoteControlType.TYPE_DELETE_CARD:
                    break;
                default:
                    return;
            }
            // A card delete for this kanban is applied directly by removing the card, with no
            // reload. A delete for another kanban is dropped.
            if (remoteControlType == (int)Packet::MqttMessage.RemoteControlType.TYPE_DELETE_CARD)
            {
                if (kanbanId == this.KanbanId) RemoveCardById(cardId);
                return;
            }

            // A kanbanId of -1 marks the list stale whatever the time. For this kanban, only a
            // serverTime later than LastLogTime marks it. Events for any other kanban leave the
            // flag as it is.
            if (kanbanId == -1)
            {
                needCheckLogTime = true;
            }
            else if (this.KanbanId == kanbanId)
            {
                if (serverTime > LastLogTime) needCheckLogTime = true;
            }
        }

        /// <summary>
        /// Only Unarchive changes are handled, and only when they are for this room and do not come
        /// from the KanbanBoard source. UnarchiveCard broadcasts with that source, so its own
        /// broadcast returns at the first check and the card is not removed twice.
        /// </summary>
        private void ArchivedCardsWindow_OnCardChangeBoardOrArchive(string roomId, long boardId, long cardId, long lastLogTime, Mqtt.Event.MqttEvent.MqttEventFrom from, Mqtt.Event.MqttEvent.MqttCardChangeType changeType, object data)
        {
            if (from == Mqtt.Event.MqttEvent.MqttEventFrom.KanbanBoard) return;

            // String.Equals here is an ordinal, case-sensitive comparison.
            if (!RoomId.Equals(roomId)) return;

            switch (changeType)
            {
                case Mqtt.Event.MqttEvent.MqttCardChangeType.Unarchive:
                    {
                        // The removal is posted so that the bound collection is changed on the UI
                        // thread.
                        Util::DispatcherUtil.BeginInvoke(delegate
                        {
                            RemoveCardById(cardId);
                        });
                        break;
                    }
            }
        }

        /// <summary>
        /// Finds the first card with a matching id by linear search and does nothing when there is
        /// none. The card is removed after the loop because removing inside foreach would
        /// invalidate the enumerator. Any exception, including one from a null list, is swallowed.
        /// </summary>
        private void RemoveCardById(long cardId)
        {
            try
            {
                DBData::KanbanCardData tCardData = null;
                foreach (DBData::KanbanCardData tKanbanCardData in this.viewModel.ArchivedCardsList)
                {
                    if (tKanbanCardData.CardId == cardId)
                    {
                        tCardData = tKanbanCardData;
                        break;
                    }
                }
                if (tCardData is not null)
                {
                    this.viewModel.ArchivedCardsList.Remove(tCardData);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// アーカイブされたカード一覧の読み込み
        /// </summary>
        private void LoadArchivedCards(long kanbanId, string roomId, long afterPosition)
        {
            // afterPosition 0 requests the first page and replaces the list. A positive value, the
            // ArchiveTime passed by the scroll handler, appends the new cards to a copy of the
            // current list. The search text is sent only while SearchMode is on, so the same call
            // serves both plain and filtered loading.
            Servers::AccountManager.GetInstance().KanbanLoadmoreArchive(delegate (object data)
            {
                JsonObject resultObject = data as JsonObject;
                try
                {
                    // A status of 1 means success; any other value shows an error, logs and closes
                    // the window. A missing status, or one that is not a number, throws and
                    // reaches the catch, which also closes the window.
                    int status = int.Parse(resultObject[Resource.AUTH_STATUS].ToString());
                    if (status == 1)
                    {
                        ObservableCollection<DBData::KanbanCardData> kanbanCardList = new ObservableCollection<DBData::KanbanCardData>();
                        // A copy is filled off the UI thread so the whole list can be swapped in
                        // with one assignment, instead of changing the bound collection from the
                        // callback.
                        if (afterPosition > 0) kanbanCardList = new ObservableCollection<DBData::KanbanCardData>(this.viewModel.ArchivedCardsList);
                        JsonArray boards = resultObject[Resource.RES_CARDS] as JsonArray;
                        // Each element of the response's cards array becomes one card. A missing
                        // array throws and reaches the catch.
                        for (int j = 0; j < boards.Count; j++)
                        {
                            JsonObject card = boards[j] as JsonObject;
                            DBData::KanbanCardData kanbanCardData = new DBData::KanbanCardData(roomId, card);
                            // A missing board id throws during the conversion and ends the load in
                            // the catch. A missing position falls back to 0.
                            kanbanCardData.BoardId = (long)card[Resource.BOARD_ID];
                            kanbanCardData.Position = Util::CommonUtil.GetDoubleFromJson(card, Resource.POSITION, 0);
                            // Reapplies the selection, so cards picked before a reload stay
                            // checked.
                            CheckIsSelected(kanbanCardData);
                            kanbanCardList.Add(kanbanCardData);
                        }
                        Util::DispatcherUtil.BeginInvoke(delegate
                        {
                            this.viewModel.ArchivedCardsList = kanbanCardList;
                        });
                    }
                    else
                    {
                        // ShowServiceErrorDialog is modal and closes the window itself once
                        // dismissed. The log line records the status, the kanban id and the search
                        // text, if search mode is on.
                        Util::DispatcherUtil.BeginInvoke(delegate
                        {
                            ShowServiceErrorDialog(Resource.SERVER_ERROR_TEXT + status);
                            Util::LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), string.Format(Resource.ERROR_LOG_KANBAN_STATUS, status, KanbanId, this.viewModel.SearchMode ? this.viewModel.SearchText.Trim() : ""));
                            Close();
                        });
                    }
                }
                catch (Exception e)
                {
                    Util::DispatcherUtil.BeginInvoke(delegate
                    {
                        Util::LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), string.Format(Resource.ERROR_LOG_KANBAN_EXCEPTION, e.Message, e.StackTrace, KanbanId, this.viewModel.SearchMode ? this.viewModel.SearchText.Trim() : ""));
                        ShowServiceErrorDialog(Resource.SERVER_ERROR_TEXT);
                        Close();
                    });
                }
            }, delegate (Exception e)
            {
                Util::DispatcherUtil.BeginInvoke(delegate
                {
                    Util::LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), string.Format(Resource.ERROR_LOG_KANBAN_EXCEPTION, e.Message, e.StackTrace, KanbanId, this.viewModel.SearchMode ? this.viewModel.SearchText.Trim() : ""));
                    ShowServiceErrorDialog(Resource.SERVER_ERROR_TEXT);
                    Close();
                });
            }, Data::DataManager.GetInstance().GetAccountId(), Data::DataManager.GetInstance().GetSetting(DB.SettingKeys.Token),
            kanbanId, afterPosition, this.viewModel.SearchMode ? this.viewModel.SearchText.Trim() : "");
        }

        //マルチ選択されているかどうかの判断
        private void CheckIsSelected(DBData::KanbanCardData kanbanCardData)
        {
            // Matches by CardId. On a hit, the fresh object is flagged and replaces the old entry,
            // so MultiSelectList holds the same instances as the bound list and later removals by
            // instance find them. Cards that are not selected are left untouched.
            for (int i = 0; i < MultiSelectList.Count; i++)
            {
                if (MultiSelectList[i].CardId == kanbanCardData.CardId)
                {
                    kanbanCardData.IsSelected = true;
                    MultiSelectList[i] = kanbanCardData;
                    return;
                }
            }
        }

        //サーバーエラー表示
        private void ShowServiceErrorDialog(string errorMsg)
        {
            // Does nothing once the window has closed. The dialog is modal; after it is dismissed,
            // this window closes, so every path that shows a server error also ends the window.
            // Any exception while showing it is swallowed.
            if (WindowClose) return;
            //サーバーエラー表示
            try
            {
                // A non-empty message is shown wrapped in parentheses on the dialog's second line,
                // e.g. "503" is shown as "(503)".
                Window customDialog = new ServerErrorDialog(true)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Sub2 = (errorMsg != "") ? "(" + errorMsg + ")" : ""
                };
                customDialog.Owner = Util::DialogUtil.FindOwnerWindow(this);
                customDialog.ShowDialog();
                Close();
            }
            catch { }
        }

        //他人のカードは編集できなエラー表示
        private void ShowNoEditPermission()
        {
            // Modal notice shown for status 31 by delete, unarchive and multi-delete. Unlike the
            // server error dialog, it leaves this window open.
            Window customDialog = new SingleCustomDialog()
            {
                Title = Application.Current.Resources[Resource.TOOL_NAME].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources[Resource.DIALOG_SINGLE_NO_EDIT_PERMISSION].ToString()
            };
            customDialog.Owner = Util::DialogUtil.FindOwnerWindow(this);
            customDialog.ShowDialog();
        }

        //カスタムバンはエラー表示
        private void ShowCusBan()
        {
            // Modal notice shown for status 311. Its message template is filled with
            // DEF_AGENDA_WINDOW_TITLE as the only argument, and the window stays open afterwards.
            Window customDialog = new SingleCustomDialog()
            {
                Title = Application.Current.Resources[Resource.DIALOG_AUTHORITY_RESTRICTION_TITLE].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = String.Format(Application.Current.Resources[Resource.DIALOG_AUTHORITY_RESTRICTION_MESSAGE].ToString(), Resource.DEF_AGENDA_WINDOW_TITLE)
            };
            customDialog.Owner = Util::DialogUtil.FindOwnerWindow(this);
            customDialog.ShowDialog();
        }

        #region イベント処理
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // All keys are ignored while the wait cursor shows a request is running.
            if (Mouse.OverrideCursor == Cursors.Wait) return;

            if (e.Key == Key.Escape)
            {
                // Escape first leaves multi-select mode, and only a second press closes the
                // window. Ctrl+W closes the window directly.
                if (viewModel.MultiSelect)
                {
                    viewModel.MultiSelect = false;
                }
                else
                {
                    Close();
                }
            }

            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.W)
                {
                    Close();
                }
            }
        }

        private void btnClose_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Records which card was pressed. While busy, the press is marked handled so it does not
        /// reach other handlers.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.OverrideCursor == Cursors.Wait)
            {
                e.Handled = true;
                return;
            }

            MouseDownObj = sender;
        }

        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.OverrideCursor == Cursors.Wait) return;

            // A release with no matching press is ignored. MouseDownObj is cleared either way, so
            // a stale press is never reused.
            if (!(e.ClickCount != 0 && sender != null && sender.Equals(MouseDownObj)))
            {
                MouseDownObj = null;
                return;
            }
            MouseDownObj = null;
            // The sender is cast to Border, so this handler only works on card borders.
            DBData::KanbanCardData ArchiveCard = (sender as Border).DataContext as DBData.KanbanCardData;
            // In multi-select mode, a click on a card toggles its selection instead of opening it.
            // The call passes null for the event arguments, which the toggle does not use.
            if (viewModel.MultiSelect)
            {
                ImgSelect_MouseLeftButtonUp(sender, null);
                return;
            }
            if (ArchiveCard is not null)
            {
                // Opens the card in the KanbanCardWindow instance returned for its id, passing the
                // board lists and the room title along.
                KanbanCardWindow.GetInstance(ArchiveCard.CardId).ShowKanbanCard(KanbanId, ArchiveCard.BoardId, ArchiveCard.CardId, RoomId, BoardTitles, BoardIds, true, RoomTitle, null);
            }
        }

        /// <summary>
        /// The menu is suppressed while busy, in multi-select mode, or for a viewer. Otherwise, a
        /// freshly built menu is attached to the element under the pointer and opened, and the
        /// event is marked handled so no default menu appears.
        /// </summary>
        private void Grid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (Mouse.OverrideCursor == Cursors.Wait || viewModel.MultiSelect || viewModel.KanbanViewer)
            {
                e.Handled = true;
                return;
            }

            FrameworkElement targetElement;
            DependencyObject o = (DependencyObject)e.OriginalSource;
            targetElement = o as FrameworkElement;

            // Borders whose DataContext is not a card keep the default behaviour.
            if (!((sender as Border).DataContext is DBData::KanbanCardData))
            {
                return;
            }

            e.Handled = true;
            DBData::KanbanCardData archivedCard = (DBData::KanbanCardData)(sender as Border).DataContext;
            targetElement.ContextMenu = this.BuildCardMenu(archivedCard);
            targetElement.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Builds the two items for one card. Unarchive reuses the multi-select path: it makes this
        /// card the whole selection and opens the board picker, so MoveCardsTo sends just this id.
        /// Delete runs DeleteCard only from the confirmation dialog's second button.
        /// </summary>
        private ContextMenu BuildCardMenu(DBData::KanbanCardData kanbanCard)
        {
            ContextMenu menu = new ContextMenu();
            MenuItem menuItem = new MenuItem();
            menuItem.Header = Application.Current.Resources[Resource.MENU_UNARCHIVE].ToString();
            menuItem.Click += delegate (object sender1, RoutedEventArgs e1)
            {
                // Clearing first drops any earlier selection, so only this card is moved.
                MultiSelectList.Clear();
                MultiSelectList.Add(kanbanCard);
                MultiOK_Click(null, null);
            };
            menu.Items.Add(menuItem);
            menuItem = new MenuItem();
            menuItem.Header = Application.Current.Resources[Resource.MENU_DELETE].ToString();
            menuItem.Click += delegate (object sender1, RoutedEventArgs e1)
            {
                CustomDialog customDialog = new CustomDialog()
                {
                    DialogMessage = Application.Current.Resources[Resource.DIALOG_DELETE_ARCHIVED_SUB].ToString(),
                    Button1Label = Application.Current.Resources[Resource.BUTTON_CLOSE].ToString(),
                    Button2Label = Application.Current.Resources[Resource.MENU_DELETE].ToString(),
                    WindowTitle = Application.Current.Resources[Resource.TOOL_NAME].ToString(),
                    Button2Click = delegate (object obj, RoutedEventArgs e)
                    {
                        DeleteCard(kanbanCard);
                    },
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize
                };
                customDialog.SetBtnStyle(1);
                customDialog.Owner = Util::DialogUtil.FindOwnerWindow(this);
                customDialog.ShowDialog();
            };
            menu.Items.Add(menuItem);
            return menu;
        }

        #region Single Delete
        /// <summary>
        /// Removes the card before the server answers. Success needs no further step. A non-1
        /// status, an unreadable response or a failed request shows a notice and reloads the first
        /// page, which brings the card back.
        /// </summary>
        private void DeleteCard(DBData::KanbanCardData kanbanCard)
        {
            Util::DispatcherUtil.BeginInvoke(
            delegate
            {
                // Posted to the dispatcher, so the removal runs after the request below has
                // already been started.
                this.viewModel.ArchivedCardsList.Remove(kanbanCard);
            });
            Servers::AccountManager.GetInstance().KanbanDeleteCard(delegate (object data)
            {
                JsonObject resultObject = data as JsonObject;
                try
                {
                    int status = int.Parse(resultObject[Resource.AUTH_STATUS].ToString());
                    if (status != 1)
                    {
                        Util::DispatcherUtil.BeginInvoke(
                        delegate
                        {
                            // Statuses 31 and 311 get their own notices and keep the window open.
                            // Any other code goes through the server error dialog, which closes
                            // the window after it is dismissed.
                            if (status == 31)//他人のカードは編集できなエラー表示
                            {
                                ShowNoEditPermission();
                            }
                            else if (status == 311)//カスタムバンはエラー表示
                            {
                                ShowCusBan();
                            }
                            else
                            {
                                ShowServiceErrorDialog(status.ToString());
                            }
                            LoadArchivedCards(KanbanId, RoomId, 0);
                        });
                    }
                }
                catch (Exception ex)
                {
                    Util::DispatcherUtil.BeginInvoke(
                    delegate
                    {
                        ShowServiceErrorDialog(ex.Message);
                        LoadArchivedCards(KanbanId, RoomId, 0);
                    });
                }
            }, delegate (Exception ee)
            {
                Util::DispatcherUtil.BeginInvoke(
                delegate
                {
                    ShowServiceErrorDialog(ee.Message);
                    LoadArchivedCards(KanbanId, RoomId, 0);
                });
            }, Data::DataManager.GetInstance().GetAccountId(), Data::DataManager.GetInstance().GetSetting(DB.SettingKeys.Token), KanbanId, kanbanCard.CardId);
        }

        #endregion

        #region Single Unarchive
        /// <summary>
        /// Unarchives one card with -1L as the last argument, blocking input while it runs and
        /// removing the card optimistically. On success it stores the server time in LastLogTime
        /// and broadcasts an Unarchive change through the MQTT event hub. Every failure restores
        /// input, shows a notice and reloads the first page.
        /// </summary>
        private void UnarchiveCard(DBData::KanbanCardData kanbanCard)
        {
            // The wait cursor also serves as the busy flag that the input handlers test, and
            // WindowCanRun mirrors it in the view model.
            Mouse.OverrideCursor = Cursors.Wait;
            this.viewModel.WindowCanRun = false;
            Util::DispatcherUtil.BeginInvoke(
            delegate
            {
                this.viewModel.ArchivedCardsList.Remove(kanbanCard);
            });
            Servers::AccountManager.GetInstance().KanbanPutCardUnarchive(delegate (object data)
            {
                JsonObject resultObject = data as JsonObject;
                try
                {
                    int status = int.Parse(resultObject[Resource.AUTH_STATUS].ToString());
                    if (status == 1)
                    {
                        Util::DispatcherUtil.BeginInvoke(
                        delegate
                        {
                            // A missing server time is stored as 0, so any later kanban event for
                            // this kanban counts as newer.
                            long serverTime = (resultObject[Resource.KANBAN_ACTIVITY_SERVER_TIME] == null) ? 0 : (long)resultObject[Resource.KANBAN_ACTIVITY_SERVER_TIME];
                            LastLogTime = serverTime;
                            // The position is read from the nested archived object and defaults to
                            // 0. The board id below is read from the same object directly, so the
                            // response must contain it.
                            JsonObject jsonObjectFromJson = Util::CommonUtil.GetJsonObjectFromJson(resultObject, Resource.STATUS_ARCHIVED);
                            double doubleFromJson = Util::CommonUtil.GetDoubleFromJson(jsonObjectFromJson, Resource.LOAD_POSITION, 0);

                            // Sent with the KanbanBoard source, which this window's own
                            // card-change handler ignores, so the card is not removed a second
                            // time.
                            Mqtt.Event.MqttEvent.GetInstance().DispatchCardChangeBoardOrArchive(RoomId, (long)resultObject[Resource.STATUS_ARCHIVED][Resource.BOARD_ID], kanbanCard.CardId,
                            serverTime, Mqtt.Event.MqttEvent.MqttEventFrom.KanbanBoard, Mqtt.Event.MqttEvent.MqttCardChangeType.Unarchive, doubleFromJson);

                            // The cursor and WindowCanRun are reset only while the wait cursor is
                            // still set, leaving them alone if another path has already cleared
                            // it.
                            if (Mouse.OverrideCursor == Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                                this.viewModel.WindowCanRun = true;
                            }
                        });
                    }
                    else
                    {
                        Util::DispatcherUtil.BeginInvoke(
                        delegate
                        {
                            if (Mouse.OverrideCursor == Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                                this.viewModel.WindowCanRun = true;
                            }
                            if (status == 31)//他人のカードは編集できなエラー表示
                            {
                                ShowNoEditPermission();
                            }
                            else if (status == 311)//カスタムバンはエラー表示
                            {
                                ShowCusBan();
                            }
                            else
                            {
                                ShowServiceErrorDialog(status.ToString());
                            }
                            LoadArchivedCards(KanbanId, RoomId, 0);
                        });
                    }
                }
                catch (Exception ex)
                {
                    Util::DispatcherUtil.BeginInvoke(
                    delegate
                    {
                        if (Mouse.OverrideCursor == Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                            this.viewModel.WindowCanRun = true;
                        }
                        ShowServiceErrorDialog(ex.Message);
                        LoadArchivedCards(KanbanId, RoomId, 0);
                    });
                }
            }, delegate (Exception ee)
            {
                Util::DispatcherUtil.BeginInvoke(
                delegate
                {
                    if (Mouse.OverrideCursor == Cursors.Wait)
                    {
                        Mouse.OverrideCursor = null;
                        this.viewModel.WindowCanRun = true;
                    }
                    ShowServiceErrorDialog(ee.Message);
                    LoadArchivedCards(KanbanId, RoomId, 0);
                });
            }, Data::DataManager.GetInstance().GetAccountId(), Data::DataManager.GetInstance().GetSetting(DB.SettingKeys.Token), KanbanId, kanbanCard.CardId, -1L);
        }
        #endregion

        private void TagList_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same press tracking as for card borders, but presses are also swallowed in
            // multi-select mode, so they do not record a press there.
            if (Mouse.OverrideCursor == Cursors.Wait || viewModel.MultiSelect)
            {
                e.Handled = true;
                return;
            }
            MouseDownObj = sender;
        }

        /// <summary>
        /// Opens the card when press and release hit the same Grid. Any exception, including one
        /// from a sender that is not a Grid, is logged instead of being thrown.
        /// </summary>
        private void TagList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!(e.ClickCount != 0 && sender != null && sender.Equals(MouseDownObj)))
                {
                    MouseDownObj = null;
                    return;
                }
                MouseDownObj = null;
                DBData::KanbanCardData ArchiveCard = (sender as Grid).DataContext as DBData.KanbanCardData;
                if (ArchiveCard is not null)
                {
                    KanbanCardWindow.GetInstance(ArchiveCard.CardId).ShowKanbanCard(KanbanId, ArchiveCard.BoardId, ArchiveCard.CardId, RoomId, BoardTitles, BoardIds, true, RoomTitle, null);
                }
            }
            catch (Exception exception)
            {
                Util::LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), "[TagList_MouseLeftButtonUp] " + exception.Message);
            }
        }

        //スクロール検知→カードを古い順にロード
        private void ArchivedCardScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Runs on every scroll change. It acts only when the last visible row is the last item
            // in the list and lies beyond lastCardIndex.
            int index = GetLastVisibleIndex(sender, listCard);
            if (index == (listCard.Items as CollectionView).Count - 1 &&
                   index > lastCardIndex && (listCard.Items as CollectionView).Count <= index + 1)
            {
                // A further page is requested only when the count divided by 200 leaves 199. For
                // example, 199 or 399 cards request more, while 150 or 200 request nothing. The
                // request passes the last card's ArchiveTime and the room id of the first card.
                if (this.viewModel.ArchivedCardsList.Count % 200 == 199)
                {
                    DBData::KanbanCardData lastCard = this.viewModel.ArchivedCardsList[0];
                    LoadArchivedCards(KanbanId, lastCard.RoomId, this.viewModel.ArchivedCardsList[index].ArchiveTime);
                }
                // Recorded even when no request was made, so the same bottom row is not checked
                // again until the list grows.
                lastCardIndex = index;
            }
        }

        /// <summary>
        /// Walks the items from the end and returns the first one whose container overlaps the
        /// scroll owner. Items with no generated container count as not visible. If no item is
        /// visible, it returns Count - 1, which is -1 for an empty list.
        /// </summary>
        private int GetLastVisibleIndex(object sender, ListView lists)
        {
            int lastVisibleIndex = (lists.Items as CollectionView).Count - 1;
            if ((lists.Items as CollectionView).Count > 0)
            {
                FrameworkElement scrollOwner = (FrameworkElement)sender;
                for (int i = (lists.Items as CollectionView).Count - 1; i >= 0; i--)
                {
                    FrameworkElement item = (FrameworkElement)lists.ItemContainerGenerator.ContainerFromItem(lists.Items[i]);

                    if (IsFullyOrPartiallyVisible(item, scrollOwner))
                    {
                        lastVisibleIndex = i;
                        break;
                    }
                }
            }
            return lastVisibleIndex;
        }
        /// <summary>
        /// Maps the child's bounds into the scroll viewer's coordinates and tests them against the
        /// viewer's own rectangle, so a partly shown row counts as visible. TransformToAncestor
        /// throws if scrollViewer is not an ancestor of child.
        /// </summary>
        protected bool IsFullyOrPartiallyVisible(FrameworkElement child, FrameworkElement scrollViewer)
        {
            if (child == null)
                return false;

            GeneralTransform childTransform = child.TransformToAncestor(scrollViewer);
            Rect childRectangle = childTransform.TransformBounds(new Rect(new Point(0, 0), child.RenderSize));

            Rect result = new Rect(new Point(0, 0), scrollViewer.RenderSize);

            return result.IntersectsWith(childRectangle);
        }

        /// <summary>
        /// Lets the header drag the window with the left button. DragMove throws when the button is
        /// not held at that moment, and that exception is swallowed.
        /// </summary>
        private void gridHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception) { }
        }

        //Delete Archived Card
        private void deletecCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Asks for confirmation, then deletes the card that is the clicked TextBlock's
            // DataContext by re-reading it when the dialog's second button is pressed.
            if ((sender as TextBlock).DataContext is DBData::KanbanCardData kanbanCard && (sender as TextBlock).DataContext is DBData::KanbanCardData archivedCard)
            {
                CustomDialog customDialog = new CustomDialog()
                {
                    DialogMessage = Application.Current.Resources[Resource.DIALOG_DELETE_ARCHIVED_SUB].ToString(),
                    Button1Label = Application.Current.Resources[Resource.BUTTON_CLOSE].ToString(),
                    Button2Label = Application.Current.Resources[Resource.MENU_DELETE].ToString(),
                    WindowTitle = "",
                    Button2Click = delegate (object obj, RoutedEventArgs e1)
                    {
                        DeleteCard((sender as TextBlock).DataContext as DBData::KanbanCardData);
                    },
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize
                };
                customDialog.Owner = Util::DialogUtil.FindOwnerWindow(this);
                customDialog.ShowDialog();
            }
        }

        //Unarchive Card
        private void unarchiveCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Unarchives the TextBlock's card at once, with no confirmation and no board choice.
            if ((sender as TextBlock).DataContext is DBData::KanbanCardData kanbanCard && (sender as TextBlock).DataContext is DBData::KanbanCardData archivedCard)
            {
                UnarchiveCard((sender as TextBlock).DataContext as DBData::KanbanCardData);
            }
        }

        //search
        private void CancelSearch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Blocked only when search mode is off and the window is busy or in multi-select mode.
            // While searching, it always leaves search and reloads the unfiltered first page.
            if (!viewModel.SearchMode && (Mouse.OverrideCursor == Cursors.Wait || viewModel.MultiSelect))
            {
                e.Handled = true;
                return;
            }
            CloseSearch();
            LoadArchivedCards(KanbanId, RoomId, 0);
        }
        /// <summary>
        /// Escape leaves search and reloads unfiltered. Enter with non-blank text requests the
        /// first page filtered by the trimmed text; blank text does nothing. Errors here clear the
        /// cursor and show the server error dialog, without logging the status.
        /// </summary>
        private void SearchText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Mouse.OverrideCursor == Cursors.Wait)
            {
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                CloseSearch();
                LoadArchivedCards(KanbanId, RoomId, 0);

            }
            if (e.Key == Key.Enter)
            {
                if (viewModel.SearchText.Trim() == "")
                {
                    return;
                }
                // Turning SearchMode on before the request means later reloads through
                // LoadArchivedCards, such as the timer or paging, also send this search text.
                OpenSaerch();
                Servers::AccountManager.GetInstance().KanbanLoadmoreArchive(delegate (object data)
                {
                    JsonObject resultObject = data as JsonObject;
                    try
                    {
                        int status = int.Parse(resultObject[Resource.AUTH_STATUS].ToString());
                        if (status == 1)
                        {
                            // Always a new list, since a search result replaces the current cards
                            // rather than extending them.
                            ObservableCollection<DBData::KanbanCardData> kanbanCardList = new ObservableCollection<DBData::KanbanCardData>();
                            JsonArray boards = resultObject[Resource.RES_CARDS] as JsonArray;
                            for (int j = 0; j < boards.Count; j++)
                            {
                                JsonObject card = boards[j] as JsonObject;
                                DBData::KanbanCardData kanbanCardData = new DBData::KanbanCardData(RoomId, card);
                                kanbanCardData.BoardId = (long)card[Resource.BOARD_ID];
                                kanbanCardData.Position = Util::CommonUtil.GetDoubleFromJson(card, Resource.POSITION, 0);
                                CheckIsSelected(kanbanCardData);
                                kanbanCardList.Add(kanbanCardData);
                            }
                            Util::DispatcherUtil.BeginInvoke(
                            delegate
                            {
                                // IsSearching is cleared here, but SearchMode stays on until the
                                // search is cancelled.
                                this.viewModel.ArchivedCardsList = kanbanCardList;
                                this.viewModel.IsSearching = false;
                                if (Mouse.OverrideCursor == Cursors.Wait)
                                {
                                    Mouse.OverrideCursor = null;
                                }
                            });
                        }
                        else
                        {
                            Util::DispatcherUtil.BeginInvoke(
                            delegate
                            {
                                if (Mouse.OverrideCursor == Cursors.Wait)
                                {
                                    Mouse.OverrideCursor = null;
                                }
                                ShowServiceErrorDialog(Resource.SERVER_ERROR_TEXT + status.ToString());
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Util::DispatcherUtil.BeginInvoke(
                        delegate
                        {
                            if (Mouse.OverrideCursor == Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                            }
                            Util::LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), string.Format(Resource.ERROR_LOG_KANBAN_EXCEPTION, ex.Message, ex.StackTrace, KanbanId, (sender as TextBox).Text.Trim()));
                            ShowServiceErrorDialog(Resource.SERVER_ERROR_TEXT);
                        });
                    }
                }, delegate (Exception ex)
                {
                    Util::DispatcherUtil.BeginInvoke(
                    delegate
                    {
                        if (Mouse.OverrideCursor == Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                        }
                        Util::LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), string.Format(Resource.ERROR_LOG_KANBAN_EXCEPTION, ex.Message, ex.StackTrace, KanbanId, this.viewModel.SearchText.Trim()));
                        ShowServiceErrorDialog(Resource.SERVER_ERROR_TEXT);
                    });
                }, Data::DataManager.GetInstance().GetAccountId(), Data::DataManager.GetInstance().GetSetting(DB.SettingKeys.Token),
                KanbanId, 0, this.viewModel.SearchText.Trim());
            }
        }

        //More
        private void More_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ignored while busy, in multi-select mode, or for viewers. Otherwise it opens the
            // More menu on the clicked element and marks the event handled.
            if (Mouse.OverrideCursor == Cursors.Wait || viewModel.MultiSelect || viewModel.KanbanViewer)
            {
                e.Handled = true;
                return;
            }
            FrameworkElement targetElement;
            DependencyObject o = (DependencyObject)e.OriginalSource;
            targetElement = o as FrameworkElement;

            e.Handled = true;
            targetElement.ContextMenu = this.BuildMoreMenu();
            targetElement.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// The first item enters multi-select in delete mode and the second in restore mode, each
        /// setting the confirm button's label. The third asks before deleting every archived card
        /// of the kanban.
        /// </summary>
        private ContextMenu BuildMoreMenu()
        {
            ContextMenu menu = new ContextMenu();
            MenuItem menuItem = new MenuItem();
            menuItem.Header = Application.Current.Resources[Resource.SEARCH_TOOLTIP].ToString();
            menuItem.Click += delegate (object sender, RoutedEventArgs e)
            {
                viewModel.MultiSelect = true;
                viewModel.MultiMode = CARD_ARCHIVED_SELECT_DELETE;
                viewModel.TextBtnOK = Application.Current.Resources[Resource.CARD_ARCHIVE_MULTI_SELECT_DELETE_TT].ToString();
            };
            menu.Items.Add(menuItem);
            menuItem = new MenuItem();
            menuItem.Header = Application.Current.Resources[Resource.GENERAL_UNARCHIVE_LABEL].ToString();
            menuItem.Click += delegate (object sender, RoutedEventArgs e)
            {
                viewModel.MultiSelect = true;
                viewModel.MultiMode = CARD_ARCHIVED_SELECT_RESTORE;
                viewModel.TextBtnOK = Application.Current.Resources[Resource.CARD_ARCHIVE_MULTI_SELECT_RESTORE_TT].ToString();
            };
            menu.Items.Add(menuItem);
            menuItem = new MenuItem();
            menuItem.Header = Application.Current.Resources[Resource.DIALOG_DELETE_ALL].ToString();
            menuItem.Click += delegate (object sender, RoutedEventArgs e)
            {
                CustomDialog customDialog = new CustomDialog()
                {
                    DialogMessage = Application.Current.Resources[Resource.DIALOG_TITLE_DELETE_ARCHIVED_SUB_ALL].ToString(),
                    Button1Label = Application.Current.Resources[Resource.BUTTON_CLOSE].ToString(),
                    Button2Label = Application.Current.Resources[Resource.MENU_DELETE].ToString(),
                    WindowTitle = Application.Current.Resources[Resource.TOOL_NAME].ToString(),
                    Button2Click = delegate (object obj, RoutedEventArgs e1)
                    {
                        DeleteAllCards();
                    },
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize
                };
                customDialog.SetBtnStyle(1);
                customDialog.Owner = Util::DialogUtil.FindOwnerWindow(this);
                customDialog.ShowDialog();
            };
            // While searching, the delete-all item gets another foreground brush but stays
            // enabled.
            if (viewModel.SearchMode)
            {
                menuItem.Foreground = (Brush)Application.Current.Resources[Resource.THEME_BUTTON_3_FOREGROUND];
            }
            menu.Items.Add(menuItem);
            // Runs after all three items are added, so an empty or missing list disables each of
            // them.
            if (viewModel.ArchivedCardsList == null || !(viewModel.ArchivedCardsList.Count > 0))
            {
                foreach (MenuItem item in menu.Items)
                {
                    item.IsEnabled = false;
                }
            }
            return menu;
        }

        //MultiSelect
        private void ImgSelect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Accepts either the card's DockPanel or, through Grid_MouseLeftButtonUp, its Border.
            // Any other sender, or one without a card, is ignored.
            DBData::KanbanCardData kanbanCardData = null;
            if (sender is DockPanel)
            {
                kanbanCardData = (sender as DockPanel).DataContext as DBData.KanbanCardData;
            }
            else if (sender is Border)
            {
                kanbanCardData = (sender as Border).DataContext as DBData.KanbanCardData;
            }
            if (kanbanCardData == null)
            {
                return;
            }
            // IsSelected and MultiSelectList are changed together so that they stay in step.
            if (kanbanCardData.IsSelected)
            {
                kanbanCardData.IsSelected = false;
                MultiSelectList.Remove(kanbanCardData);
            }
            else
            {
                kanbanCardData.IsSelected = true;
                MultiSelectList.Add(kanbanCardData);
            }
            // The label joins the mode's text, the ONE_SPACE_KEY separator, the count and the
            // separator again. For example, three cards give the delete text followed by 3 between
            // two separators. With nothing selected, only the bare text is shown.
            switch (viewModel.MultiMode)
            {
                case CARD_ARCHIVED_SELECT_DELETE:
                    if (MultiSelectList.Count > 0)
                    {
                        viewModel.TextBtnOK = Application.Current.Resources[Resource.CARD_ARCHIVE_MULTI_SELECT_DELETE_TT] + Resource.ONE_SPACE_KEY + MultiSelectList.Count + Resource.ONE_SPACE_KEY;
                    }
                    else
                    {
                        viewModel.TextBtnOK = Application.Current.Resources[Resource.CARD_ARCHIVE_MULTI_SELECT_DELETE_TT].ToString();
                    }
                    break;
                case CARD_ARCHIVED_SELECT_RESTORE:
                    if (MultiSelectList.Count > 0)
                    {
                        viewModel.TextBtnOK = Application.Current.Resources[Resource.CARD_ARCHIVE_MULTI_SELECT_RESTORE_TT] + Resource.ONE_SPACE_KEY + MultiSelectList.Count + Resource.ONE_SPACE_KEY;
                    }
                    else
                    {
                        viewModel.TextBtnOK = Application.Current.Resources[Resource.CARD_ARCHIVE_MULTI_SELECT_RESTORE_TT].ToString();
                    }
                    break;
            }
        }

        //マルチ選択モードキャンセル
        private void MultiCancel_Click(object sender, RoutedEventArgs e)
        {
            // Leaves multi-select mode, empties the selection and clears IsSelected on every shown
            // card, so no check mark remains.
            MultiSelectList.Clear();
            viewModel.MultiSelect = false;
            viewModel.TextBtnOK = "";
            foreach (DBData.KanbanCardData kanban in viewModel.ArchivedCardsList)
            {
                if (kanban.IsSelected)
                {
                    kanban.IsSelected = false;
                }
            }
        }

        //マルチ選択モード確定
        //戻すときの処理
        private void MultiOK_Click(object sender, RoutedEventArgs e)
        {
            // Offers only boards whose id is not 0, keeping titles and ids at matching indexes so
            // the dialog's SelectedIndex maps straight into listBoardIds. Example: titles A, B, C
            // with ids 0, 7, 9 give the choices B, C, and picking index 1 moves the cards to board
            // 9.
            ObservableCollection<string> list = new ObservableCollection<string>();
            List<long> listBoardIds = new List<long>();
            for (int i = 0; i < BoardTitles.Count; i++)
            {
                if (BoardIds[i] != 0)
                {
                    list.Add(BoardTitles[i]);
                    listBoardIds.Add(BoardIds[i]);
                }
            }
            SelectItemDialog customDialog = new SelectItemDialog()
            {
                DialogMessage = "",
                Button1Label = Application.Current.Resources[Resource.BUTTON_CLOSE].ToString(),
                Button2Label = Application.Current.Resources[Resource.UNARCHIVE_ITEM].ToString(),
                Title = Application.Current.Resources[Resource.GENERAL_UNARCHIVE_LABEL].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ListSelectedItem = list,
                ResizeMode = ResizeMode.NoResize
            };
            customDialog.Owner = this;
            customDialog.SetBtnStyle(0, 2);
            // Closing with the first button empties the selection.
            customDialog.Button1Click = delegate (object obj, RoutedEventArgs ex)
            {
                MultiSelectList.Clear();
            };
            customDialog.Button2Click = delegate (object obj, RoutedEventArgs ex)
            {
                MoveCardsTo(listBoardIds[customDialog.SelectedIndex]);
            };
            customDialog.ShowDialog();
        }

        #region  Multi Unarchive/Move
        /// <summary>
        /// Sends the ids of all selected cards and the chosen board id in one unarchive request,
        /// with input blocked meanwhile. On success, those cards are dropped from a copy of the
        /// list and multi-select is left. Failures also leave multi-select and show the server
        /// error dialog, with no reload. Unlike UnarchiveCard, it neither broadcasts a change nor
        /// updates LastLogTime.
        /// </summary>
        private void MoveCardsTo(long boardIds)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            this.viewModel.WindowCanRun = false;
            // Ids are sent as a JSON array in selection order.
            JsonArray kanbanCardIdList = new JsonArray();
            foreach (DBData.KanbanCardData kanban in MultiSelectList)
            {
                kanbanCardIdList.Add(kanban.CardId);
            }
            Servers::AccountManager.GetInstance().KanbanPutCardUnarchive(delegate (object data)
            {
                JsonObject resultObject = data as JsonObject;
                try
                {
                    int status = int.Parse(resultObject[Resource.AUTH_STATUS].ToString());
                    if (status == 1)
                    {
                        Util::DispatcherUtil.BeginInvoke(
                        delegate
                        {
                            if (Mouse.OverrideCursor == Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                                this.viewModel.WindowCanRun = true;
                            }
                            // The copy is built on the UI thread, so it includes any page appended
                            // while the request was running.
                            ObservableCollection<DBData::KanbanCardData> tempList = new ObservableCollection<DBData::KanbanCardData>(this.viewModel.ArchivedCardsList);
                            foreach (DBData::KanbanCardData kanban in MultiSelectList)
                            {
                                tempList.Remove(kanban);
                            }
                            this.viewModel.ArchivedCardsList = tempList;
                            this.viewModel.CancelMultiSelect();
                        });
                    }
                    else
                    {
                        Util::DispatcherUtil.BeginInvoke(
                        delegate
                        {
                            if (Mouse.OverrideCursor == Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                                this.viewModel.WindowCanRun = true;
                            }
                            this.viewModel.CancelMultiSelect();
                            ShowServiceErrorDialog(Resource.SERVER_ERROR_TEXT + status.ToString());
                        });
                    }
                }
                catch (Exception e)
                {
                    Util::DispatcherUtil.BeginInvoke(
                    delegate
                    {
                        if (Mouse.OverrideCursor == Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                            this.viewModel.WindowCanRun = true;
                        }
                        this.viewModel.CancelMultiSelect();
                        Util::LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), string.Format(Resource.ERROR_LOG_KANBAN_UNARCHIVE_MOVE, e.Message, e.StackTrace, KanbanId, string.Join(Resource.ONE_SPACE_KEY, MultiSelectList, boardIds)));
                        ShowServiceErrorDialog(Resource.SERVER_ERROR_TEXT);
                    });
                }
            }, delegate (Exception e)
            {
                Util::DispatcherUtil.BeginInvoke(
                delegate
                {
                    if (Mouse.OverrideCursor == Cursors.Wait)
                    {
                        Mouse.OverrideCursor = null;
                        this.viewModel.WindowCanRun = true;
                    }
                    this.viewModel.CancelMultiSelect();
                    Util::LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), string.Format(Resource.ERROR_LOG_KANBAN_UNARCHIVE_MOVE, e.Message, e.StackTrace, KanbanId, string.Join(Resource.ONE_SPACE_KEY, MultiSelectList), boardIds));
                    ShowServiceErrorDialog(Resource.SERVER_ERROR_TEXT);
                });
            }, Data::DataManager.GetInstance().GetAccountId(), Data::DataManager.GetInstance().GetSetting(DB.SettingKeys.Token), KanbanId,
            kanbanCardIdList, boardIds);
        }
        #endregion

        #region Multi Archived Delete Cards
        /// <summary>
        /// Confirms before DeleteMultiCards deletes every selected card.
        /// </summary>
        private void MultiDelete_Click(object sender, RoutedEventArgs e)
        {
            CustomDialog customDialog = new CustomDialog()
            {
                DialogMessage = Application.Current.Resources[Resource.DIALOG_MULTI_ARCHIVED_CARD_DELETE].ToString(),
                Button1Label = Application.Current.Resources[Resource.BUTTON_CLOSE].ToString(),
                Button2Label = Application.Current.Resources[Resource.MENU_DELETE].ToString(),
                WindowTitle = Application.Current.Resources[Resource.TOOL_NAME].ToString(),
                Button2Click = delegate (object obj, RoutedEventArgs e1)
                {
                    DeleteMultiCards();
                },
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            customDialog.SetBtnStyle(1);
            customDialog.Owner = Util::DialogUtil.FindOwnerWindow(this);
            customDialog.ShowDialog();
        }

        /// <summary>
        /// Deletes all selected archived cards in one request by id. On success, a copy of the list
        /// is taken as soon as the response arrives, the selected cards are removed from it, and it
        /// is swapped in on the UI thread. Every failure path leaves multi-select and reloads the
        /// first page to match the server.
        /// </summary>
        private void DeleteMultiCards()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            this.viewModel.WindowCanRun = false;
            JsonArray kanbanCardIdList = new JsonArray();
            foreach (DBData::KanbanCardData kanban in MultiSelectList)
            {
                kanbanCardIdList.Add(kanban.CardId);
            }
            Servers::AccountManager.GetInstance().DeleteArchivedCards(delegate (object data)
            {
                JsonObject resultObject = data as JsonObject;
                try
                {
                    int status = int.Parse(resultObject[Resource.AUTH_STATUS].ToString());
                    if (status == 1)
                    {
                        ObservableCollection<DBData::KanbanCardData> tempList = new ObservableCollection<DBData::KanbanCardData>(this.viewModel.ArchivedCardsList);
                        foreach (DBData::KanbanCardData kanban in MultiSelectList)
                        {
                            tempList.Remove(kanban);
                        }
                        Util::DispatcherUtil.BeginInvoke(
                        delegate
                        {
                            this.viewModel.CancelMultiSelect();
                            // Multi-select is left before the new list is assigned, and then input
                            // is released.
                            this.viewModel.ArchivedCardsList = tempList;
                            if (Mouse.OverrideCursor == Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                                this.viewModel.WindowCanRun = true;
                            }
                        });
                    }
                    else
                    {
                        Util::DispatcherUtil.BeginInvoke(
                        delegate
                        {
                            if (Mouse.OverrideCursor == Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                                this.viewModel.WindowCanRun = true;
                            }
                            // Statuses 31 and 311 show their notices with the window kept open.
                            // Other codes also get the status number appended to the error text.
                            if (status == 31)//他人のカードは編集できなエラー表示
                            {
                                ShowNoEditPermission();
                            }
                            else if (status == 311)//カスタムバンはエラー表示
                            {
                                ShowCusBan();
                            }
                            else
                            {
                                ShowServiceErrorDialog(Resource.SERVER_ERROR_TEXT + status.ToString());
                            }
                            this.viewModel.CancelMultiSelect();
                            LoadArchivedCards(KanbanId, RoomId, 0);
                        });
                    }
                }
                catch (Exception ex)
                {
                    Util::DispatcherUtil.BeginInvoke(
                    delegate
                    {
                        if (Mouse.OverrideCursor == Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                            this.viewModel.WindowCanRun = true;
                        }
                        this.viewModel.CancelMultiSelect();
                        Util::LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), string.Format(Resource.ERROR_LOG_KANBAN_DELETE, ex.Message, ex.StackTrace, KanbanId));
                        ShowServiceErrorDialog(Resource.SERVER_ERROR_TEXT);
                        LoadArchivedCards(KanbanId, RoomId, 0);
                    });
                }
            }, delegate (Exception ee)
            {
                Util::DispatcherUtil.BeginInvoke(
                delegate
                {
                    if (Mouse.OverrideCursor == Cursors.Wait)
                    {
                        Mouse.OverrideCursor = null;
                        this.viewModel.WindowCanRun = true;
                    }
                    this.viewModel.CancelMultiSelect();
                    Util::LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), string.Format(Resource.ERROR_LOG_KANBAN_DELETE, ee.Message, ee.StackTrace, KanbanId));
                    ShowServiceErrorDialog(Resource.SERVER_ERROR_TEXT);
                    LoadArchivedCards(KanbanId, RoomId, 0);
                });
            }, Data::DataManager.GetInstance().GetAccountId(), Data::DataManager.GetInstance().GetSetting(DB.SettingKeys.Token), KanbanId, kanbanCardIdList);

        }
        #endregion

        #region All Archived Delete
        /// <summary>
        /// Deletes every archived card of this kanban in one request. Success empties the bound
        /// list in place. A non-1 status shows the error and closes the window. An unreadable
        /// response or a failed request logs and shows the error dialog.
        /// </summary>
        private void DeleteAllCards()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            this.viewModel.WindowCanRun = false;
            Servers::AccountManager.GetInstance().DeleteAllArchivedCards(delegate (object data)
            {
                JsonObject resultObject = data as JsonObject;
                try
                {
                    int status = int.Parse(resultObject[Resource.AUTH_STATUS].ToString());
                    if (status == 1)
                    {
                        Util::DispatcherUtil.BeginInvoke(
                        delegate
                        {
                            if (Mouse.OverrideCursor == Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                                this.viewModel.WindowCanRun = true;
                            }
                            // Clear empties the same ObservableCollection instance, so the bound
                            // view updates without a new list being assigned.
                            this.viewModel.ArchivedCardsList.Clear();
                        });
                    }
                    else
                    {
                        Util::DispatcherUtil.BeginInvoke(
                        delegate
                        {
                            if (Mouse.OverrideCursor == Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                                this.viewModel.WindowCanRun = true;
                            }
                            ShowServiceErrorDialog(Resource.SERVER_ERROR_TEXT + status.ToString());
                            Close();
                        });
                    }
                }
                catch (Exception e)
                {
                    Util::DispatcherUtil.BeginInvoke(
                    delegate
                    {
                        if (Mouse.OverrideCursor == Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                            this.viewModel.WindowCanRun = true;
                        }
                        Util::LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), string.Format(Resource.ERROR_LOG_KANBAN_DELETE_ALL, e.Message, e.StackTrace, KanbanId));
                        ShowServiceErrorDialog(Resource.SERVER_ERROR_TEXT);
                    });
                }
            }, delegate (Exception e)
            {
                Util::DispatcherUtil.BeginInvoke(
                delegate
                {
                    if (Mouse.OverrideCursor == Cursors.Wait)
                    {
                        Mouse.OverrideCursor = null;
                        this.viewModel.WindowCanRun = true;
                    }
                    Util::LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), string.Format(Resource.ERROR_LOG_KANBAN_DELETE_ALL, e.Message, e.StackTrace, KanbanId));
                    ShowServiceErrorDialog(Resource.SERVER_ERROR_TEXT);
                });
            }, Data::DataManager.GetInstance().GetAccountId(), Data::DataManager.GetInstance().GetSetting(DB.SettingKeys.Token), KanbanId);
        }
        #endregion
        #endregion

        #region Search Event
        /// <summary>
        /// Resets the search state and the wait cursor. Callers then reload, since
        /// LoadArchivedCards sends the search text only while SearchMode is on.
        /// </summary>
        private void CloseSearch()
        {
            viewModel.SearchMode = false;
            viewModel.IsSearching = false;
            viewModel.SearchText = "";
            if (Mouse.OverrideCursor == Cursors.Wait) Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Sets the wait cursor that the search request's success or failure callback clears.
        /// </summary>
        private void OpenSaerch()
        {
            viewModel.SearchMode = true;
            viewModel.IsSearching = true;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        }
        private void SearchText_KeyUp(object sender, KeyEventArgs e)
        {
            // Runs on every key release while the box is empty, e.g. after Backspace removes the
            // last character. Each such release ends the search and reloads the unfiltered first
            // page.
            if ((sender as TextBox).Text == "")
            {
                CloseSearch();
                LoadArchivedCards(KanbanId, RoomId, 0);
            }
        }
        private void SearchText_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Blocks typing while busy or in multi-select mode, so the search text cannot change
            // while a request is running.
            if (System.Windows.Input.Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait || viewModel.MultiSelect)
            {
                e.Handled = true;
            }
        }
        #endregion
    }
}
