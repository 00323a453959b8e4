/*
 * Shows one room's kanban (its boards and their cards) and keeps the open view in step with push
 * events from the MqttEvent singleton. GetInstance keeps one window per room id in a static map;
 * the constructor subscribes to the events and starts a one-minute timer, and OnClosed undoes both
 * and drops the map entry. Event handlers first filter by room id or kanban id. They then either
 * edit cards in the view model's board list on the dispatcher, or queue board ids in
 * needRefreshBoardList. LoadBoardPostDetail is the entry point: it resets per-room state, shows or
 * activates the window and then calls GetKanbanData; both AddToCard overloads call it first and
 * then record the content to add.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.DependencyInjection;
using LorraRex.Util;
using LorraRex.ViewModel;
using MenuItem = System.Windows.Controls.MenuItem;
using System.Windows.Input;
using LorraRex.Const;
using System.Text.Json;
using LorraRex.DB;
using System.Windows.Documents;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using static LorraRex.ViewModel.KanbanBoardViewModel;
using LorraRex.Mqtt.Event;
using WPF.ObneTia.ServiceProviders.UI;
using System.Net.Http;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Model;
using ThreadingTimer = System.Threading.Timer;
using TimersTimer = System.Timers.Timer;
using System.Threading;
using System.Windows.Media.Effects;
using System.Collections.ObjectModel;
using DrawingSize = System.Drawing.Size;
using DrawingBrushes = System.Drawing.Brushes;
using KanbanResources = LorraRex.Util.ResourceKeys;


namespace LorraRex.Views;

/// <summary>
/// Interaction logic for KanbanBoardWindow.xaml
/// </summary>
public partial class KanbanBoardWindow : Window
{
    private const int MAX_ERROR_COUNT = 10;

    private KanbanBoardViewModel viewModel;

    private List<ListViewDragDropManager<KanbanCardData>> dragMgr;

    private ListViewDragDropManager<KanbanBoardData> boardDragMgr;

    private List<System.Windows.Controls.ListView> listViews;

    /// <summary>
    /// Null until a kanban has been loaded for the room; every event handler that needs the kanban
    /// id or log times checks it first, and LoadBoardPostDetail sets it back to null before
    /// reloading.
    /// </summary>
    private KanbanData CurrentKanbanData;

    private Window progressDialog;

    private Window dialog;

    private KanbanBoardData CurrentNewCardBoard;

    private KanbanActivityWindow activityWindow;

    private List<string> ListOfAddToCardText;

    private List<string> ListOfAddToCardPath;

    private List<string> ListOfAddToCardDefaultName;

    /// <summary>
    /// Win32 message id for the horizontal mouse wheel (0x020E).
    /// </summary>
    private const int WM_MOUSEHWHEEL = 526;

    private string AddToCardText = "";

    private string AddToCardPath = "";

    private string AddToCardDefaultName = "";

    private bool IsAddToCard = false;

    /// <summary>
    /// False until the first LoadBoardPostDetail call shows the window; after that, later calls use
    /// Activate instead of Show.
    /// </summary>
    private bool IsShow = false;

    private bool needCheckLogTime = false;

    private bool hasInialized = false;

    private long lastTriggerHScrollTime = 0;

    private long lastTriggerVScrollTime = 0;

    private object MouseDownObj = null;

    /// <summary>
    /// Zero means no filter; LoadBoardPostDetail treats any other value like a room change and
    /// clears the loaded boards before reloading.
    /// </summary>
    private int FilterType = 0;

    private List<string> FilterList = new List<string>();

    private bool WindowStatus = false;

    private int errorCount = 0;

    private bool IsClosed = false;

    /// <summary>
    /// Board ids queued by KanbanBoardWindow_OnKanbanChanged; each id is added at most once because
    /// every add is guarded by Contains.
    /// </summary>
    private List<long> needRefreshBoardList = new List<long>();

    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread; it is started in the constructor and stopped
    /// in OnClosed.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer CheckRefreshTimer = new System.Windows.Threading.DispatcherTimer() { Interval = TimeSpan.FromMinutes(1) };

    private bool IsMultiAddToCard = false;

    private bool SearchResult = false;

    private int OneTimeLoadLimit = 25;

    /// <summary>
    /// Returns the window stored for roomId, creating and registering a new one when the room has
    /// no window yet, so repeated calls for one room share a window.
    /// </summary>
    public static KanbanBoardWindow GetInstance(string roomId)
    {
        if (!instanceMap.ContainsKey(roomId) || instanceMap[roomId] == null)
        {
            var window = new KanbanBoardWindow();

            instanceMap.Add(roomId, window);
        }

        return instanceMap[roomId];
    }

    public KanbanBoardWindow()
    {
        // Runs before InitializeComponent, so the XAML is built only after the language has been
        // set.
        LanguageUtil.SetLanguage();

        this.InitializeComponent();

        this.viewModel = new KanbanBoardViewModel();

        this.DataContext = viewModel;

        gridContent.MouseDown += MainGrid_MouseDown;

        // MqttEvent is a process-wide singleton, so each subscription here is matched by an
        // unsubscription in OnClosed; a handler left attached would keep the closed window
        // reachable and still running.
        MqttEvent.GetInstance().OnKanbanFavoriteChange += KanbanBoardWindow_OnKanbanFavoriteChange;

        MqttEvent.GetInstance().OnCardDataChange += KanbanBoardWindow_OnCardDataChange;

        MqttEvent.GetInstance().OnCardChangeBoardOrArchive += KanbanBoardWindow_OnCardChangeBoardOrArchive;

        MqttEvent.GetInstance().OnKanbanChanged += KanbanBoardWindow_OnKanbanChanged;

        MqttEvent.GetInstance().OnKanbanReadLog += KanbanBoardWindow_OnKanbanReadLog;

        MqttEvent.GetInstance().OnKanbanBoardArchiveAll += KanbanBoardWindow_OnArchiveAllCards;

        MqttEvent.GetInstance().OnKanbanCardCreated += KanbanBoardWindow_OnKanbanCardCreated;

        MqttEvent.GetInstance().OnChangeLanguage += KanbanBoardWindow_OnChangeLanguage;

        // Logout is routed to the same handler as a language change.
        MqttEvent.GetInstance().OnDoLogout += KanbanBoardWindow_OnChangeLanguage;

        CheckRefreshTimer.Tick += CheckRefreshTimer_Tick;
        CheckRefreshTimer.Start();
    }

    /// <summary>
    /// Tears down what the constructor set up and removes this room from the instance map, so the
    /// next GetInstance for the room builds a fresh window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        if (activityWindow != null)
        {
            activityWindow.Close();
        }

        gridContent.MouseDown -= MainGrid_MouseDown;
        MqttEvent.GetInstance().OnKanbanFavoriteChange -= KanbanBoardWindow_OnKanbanFavoriteChange;

        MqttEvent.GetInstance().OnCardDataChange -= KanbanBoardWindow_OnCardDataChange;

        MqttEvent.GetInstance().OnCardChangeBoardOrArchive -= KanbanBoardWindow_OnCardChangeBoardOrArchive;

        MqttEvent.GetInstance().OnKanbanChanged -= KanbanBoardWindow_OnKanbanChanged;
        MqttEvent.GetInstance().OnKanbanReadLog -= KanbanBoardWindow_OnKanbanReadLog;

        MqttEvent.GetInstance().OnKanbanBoardArchiveAll -= KanbanBoardWindow_OnArchiveAllCards;

        MqttEvent.GetInstance().OnKanbanCardCreated -= KanbanBoardWindow_OnKanbanCardCreated;

        MqttEvent.GetInstance().OnChangeLanguage -= KanbanBoardWindow_OnChangeLanguage;

        MqttEvent.GetInstance().OnDoLogout -= KanbanBoardWindow_OnChangeLanguage;

        CheckRefreshTimer.Stop();
        CheckRefreshTimer.Tick -= CheckRefreshTimer_Tick;

        // Failures while removing the map entry are ignored so that the rest of the close still
        // completes.
        try
        {
            instanceMap.Remove(RoomId);
        }
        catch (Exception)
        {
        }

        try
        {
            Mouse.OverrideCursor = null;
        }
        catch (Exception)
        {
        }

        WindowStatus = true;

        base.OnClosed(e);
    }

    ~KanbanBoardWindow()
    {
    }

    /// <summary>
    /// Applies a read-log time only to the kanban currently loaded, then clears the unread flag on
    /// the UI thread.
    /// </summary>
    private void KanbanBoardWindow_OnKanbanReadLog(long kanbanId, long readTime)
    {
        if (CurrentKanbanData != null && CurrentKanbanData.KanbanId == kanbanId)
        {
            CurrentKanbanData.ReadLogTime = readTime;

            DispatcherUtil.BeginInvoke(() =>
            {
                viewModel.HasUnreadKanban = false;
            });
        }
    }

    private List<string> hasViewdList = new List<string>();

    /// <summary>
    /// A kanbanId of -1 only sets needCheckLogTime. Otherwise the change is queued only when it
    /// belongs to the loaded kanban and is newer than its LastLogTime, so events the window already
    /// reflects are dropped.
    /// </summary>
    private void KanbanBoardWindow_OnKanbanChanged(long kanbanId, long boardId, long cardId, long serverTime, int remoteControlType, JsonObject payloadObject)
    {
        if (kanbanId == -1)
        {
            needCheckLogTime = true;
        }
        else
        {
            if (CurrentKanbanData != null && CurrentKanbanData.KanbanId == kanbanId && serverTime > CurrentKanbanData.LastLogTime)
            {
                // For type 427 the payload's srcId and tgtId (each 0 when absent) are queued
                // instead of boardId; for example srcId 5 and tgtId 9 add 5 and 9 unless they are
                // already listed.
                if (remoteControlType == 427)
                {
                    long the_boardId = CommonUtil.GetLongFromJson(payloadObject, "srcId", 0);
                    if (!needRefreshBoardList.Contains(the_boardId))
                    {
                        needRefreshBoardList.Add(the_boardId);
                    }

                    long the_boardId1 = CommonUtil.GetLongFromJson(payloadObject, "tgtId", 0);
                    if (!needRefreshBoardList.Contains(the_boardId1))
                    {
                        needRefreshBoardList.Add(the_boardId1);
                    }
                }
                else
                {
                    if (!needRefreshBoardList.Contains(boardId))
                    {
                        needRefreshBoardList.Add(boardId);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Starts empty, so the first LoadBoardPostDetail always takes the room-changed branch.
    /// </summary>
    string RoomId = "";

    /// <summary>
    /// Updates the favorite flag only when the window is shown with a kanban loaded, the change
    /// came from this user, and it is for this room.
    /// </summary>
    private void KanbanBoardWindow_OnKanbanFavoriteChange(String roomId, bool favorite, bool isFromMe)
    {
        if (!(IsShow && CurrentKanbanData != null))
        {
            return;
        }
        if (!isFromMe)
        {
            return;
        }
        if (!roomId.Equals(RoomId))
        {
            return;
        }

        DispatcherUtil.BeginInvoke(() =>
        {
            CurrentKanbanData.Favorite = favorite;
            viewModel.Favorite = CurrentKanbanData.Favorite;
        });
    }

    /// <summary>
    /// Applies a single field change to a card already loaded in memory. Events raised from the
    /// KanbanBoard source are skipped, and so are events for other rooms. The board is found first,
    /// then the card, and both loops stop at the first match.
    /// </summary>
    private void KanbanBoardWindow_OnCardDataChange(String roomId, long boardId, long cardId, long lastLogTime, MqttEvent.MqttEventFrom from, MqttEvent.MqttCardChangeType changeType, object data)
    {
        if (from == MqttEvent.MqttEventFrom.KanbanBoard)
        {
            return;
        }
        if (!RoomId.Equals(roomId))
        {
            return;
        }

        try
        {
            if (CurrentKanbanData != null)
            {
                // Math.Max keeps LastLogTime from moving backwards when events arrive out of
                // order.
                CurrentKanbanData.LastLogTime = Math.Max(CurrentKanbanData.LastLogTime, lastLogTime);
            }

            for (var i = 0; i < viewModel.KanbanBoardList.Count; i++)
            {
                if (viewModel.KanbanBoardList[i].BoardId == boardId)
                {
                    KanbanBoardData board = viewModel.KanbanBoardList[i];

                    for (int j = 0; j < board.BoardCardList.Count; j++)
                    {
                        if (board.BoardCardList[j].CardId == cardId)
                        {
                            // The runtime type of data depends on changeType; a cast that does not
                            // match throws and is swallowed by the catch below, which leaves the
                            // card unchanged.
                            switch (changeType)
                            {
                                case MqttEvent.MqttCardChangeType.Title:
                                    board.BoardCardList[j].Title = data.ToString();
                                    break;
                                case MqttEvent.MqttCardChangeType.Content:
                                    board.BoardCardList[j].DisplayContent = data.ToString();
                                    break;
                                case MqttEvent.MqttCardChangeType.File:
                                    board.BoardCardList[j].Files = (data as JsonArray);
                                    board.BoardCardList[j].FileCount = (data as JsonArray).Count;
                                    break;
                                case MqttEvent.MqttCardChangeType.Expire:
                                    // An expire value of 0 means no deadline and shows an empty
                                    // time. A card counts as expired once expire is positive and
                                    // not later than the current time in milliseconds.
                                    long expire = (long)data;
                                    board.BoardCardList[j].Expire = expire;
                                    string displayTime = (expire == 0) ? "" : MessageDateTimeConverter.GetKanbanCardExpireWithTimeString(expire);
                                    board.BoardCardList[j].IsExpired = (expire > 0 && expire <= TimeUtil.GetCurrentMilliseconds()) ? true : false;
                                    board.BoardCardList[j].DisplayExpireTime = displayTime;
                                    break;
                                case MqttEvent.MqttCardChangeType.CoverObject:
                                    board.BoardCardList[j].CoverObject = data.ToString();
                                    board.BoardCardList[j].SetFilesView();
                                    break;
                                case MqttEvent.MqttCardChangeType.Delegate:
                                    board.BoardCardList[j].DelegateList = (data as System.Collections.ObjectModel.ObservableCollection<KanbanDelegateData>);
                                    board.BoardCardList[j].SetDelegateView();
                                    break;
                                case MqttEvent.MqttCardChangeType.Tag:
                                    board.BoardCardList[j].TagList = (data as System.Collections.ObjectModel.ObservableCollection<KanbanCardTag>);
                                    board.BoardCardList[j].TagCount = board.BoardCardList[j].TagList.Count;
                                    break;
                                case MqttEvent.MqttCardChangeType.AddOrRemoveCheckList:
                                    // Here data is the new total only, so the text keeps the
                                    // existing checked count; for example 2 checked and a data
                                    // value of 6 give "2/6".
                                    board.BoardCardList[j].TotalCheckListCount = (int)data;
                                    board.BoardCardList[j].CheckListCountText = board.BoardCardList[j].CheckedCheckListCount + "/" + ((int)data);
                                    break;
                                case MqttEvent.MqttCardChangeType.CheckCheckList:
                                    // data is [total, checked]; for example [5, 2] gives "2/5".
                                    board.BoardCardList[j].TotalCheckListCount = ((List<int>)data)[0];
                                    board.BoardCardList[j].CheckedCheckListCount = ((List<int>)data)[1];
                                    board.BoardCardList[j].CheckListCountText = ((List<int>)data)[1] + "/" + ((List<int>)data)[0];
                                    break;
                            }
                            break;
                        }
                    }

                    break;
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Handles a card being archived, unarchived, moved to another board or copied, for events from
    /// other sources in this room. The loop records the source board, the card's index and the
    /// target board while it walks the list. After each board it checks whether it has enough to
    /// act; it acts once and then breaks.
    /// </summary>
    private void KanbanBoardWindow_OnCardChangeBoardOrArchive(String roomId, long boardId, long cardId, long lastLogTime, MqttEvent.MqttEventFrom from, MqttEvent.MqttCardChangeType changeType, object data)
    {
        if (from == MqttEvent.MqttEventFrom.KanbanBoard)
        {
            return;
        }
        if (!RoomId.Equals(roomId))
        {
            return;
        }

        if (CurrentKanbanData != null)
        {
            CurrentKanbanData.LastLogTime = Math.Max(CurrentKanbanData.LastLogTime, lastLogTime);
        }


        long targetBoardId = -1;

        int cardIndex = -1;

        KanbanBoardData boardData = null;

        KanbanBoardData targetBoardData = null;

        // For a move, the event's boardId is the target, and the source board id is the first '|'
        // field of data; for example data "12|…" with boardId 40 moves the card from board 12 to
        // board 40.
        if (changeType == MqttEvent.MqttCardChangeType.Board)
        {
            targetBoardId = boardId;

            boardId = long.Parse((data as string).Split('|')[0]);
        }

        foreach (KanbanBoardData boardData1 in viewModel.KanbanBoardList)
        {
            if (boardData1.BoardId == boardId)
            {

                // A copy does not need the card's index, because the whole board is reloaded.
                if (changeType != MqttEvent.MqttCardChangeType.CopyCard)
                {
                    for (int j = 0; j < boardData1.BoardCardList.Count; j++)
                    {
                        if (boardData1.BoardCardList[j].CardId == cardId)
                        {
                            cardIndex = j;

                            break;
                        }
                    }
                }

                boardData = boardData1;
            }
            else
            {
                if (boardData1.BoardId == targetBoardId)
                {
                    targetBoardData = boardData1;
                }
            }

            if (changeType == MqttEvent.MqttCardChangeType.Archive && boardData != null)
            {
                if (cardIndex >= 0)
                {
                    RemoveCardForCardChange(boardData, cardIndex);
                }
                break;
            }
            else if (changeType == MqttEvent.MqttCardChangeType.Unarchive && boardData != null)
            {
                AddCardForCardChange(boardData, (data as KanbanCardData));
                break;
            }
            else if (changeType == MqttEvent.MqttCardChangeType.Board && boardData != null && targetBoardData != null && cardIndex > -1)
            {
                // The target gets the same card object before it is removed from the source; both
                // steps are queued on the dispatcher in this order.
                AddCardForCardChange(targetBoardData, boardData.BoardCardList[cardIndex]);
                RemoveCardForCardChange(boardData, cardIndex);
                break;
            }
            else if (changeType == MqttEvent.MqttCardChangeType.CopyCard && boardData != null)
            {
                RefreshKanbanCards(CurrentKanbanData.KanbanId, boardData);
                break;
            }
        }
    }

    /// <summary>
    /// A new card in the loaded kanban reloads only the board that received it.
    /// </summary>
    private void KanbanBoardWindow_OnKanbanCardCreated(long kanbanId, long boardId)
    {
        if (CurrentKanbanData == null || CurrentKanbanData.KanbanId != kanbanId)
        {
            return;
        }

        foreach (KanbanBoardData boardData in viewModel.KanbanBoardList)
        {
            if (boardData.BoardId == boardId)
            {
                RefreshKanbanCards(CurrentKanbanData.KanbanId, boardData);
                break;
            }
        }
    }

    /// <summary>
    /// Archives every card of the matching board in this room, stopping at the first match.
    /// </summary>
    private void KanbanBoardWindow_OnArchiveAllCards(String roomId, long boardId)
    {
        if (!RoomId.Equals(roomId))
        {
            return;
        }

        foreach (KanbanBoardData boardData in viewModel.KanbanBoardList)
        {
            if (boardData.BoardId == boardId)
            {
                ArchiveAllCard(boardData);
                break;
            }
        }
    }

    /// <summary>
    /// Runs on the UI thread. When the loaded list holds a non-zero multiple of 200 cards, removal
    /// also moves ScrollCardIndex and LastCardIndex back by one. If ScrollCardIndex then points at
    /// the last loaded card, more cards are fetched from that card's Position; for example, with
    /// 400 loaded and ScrollCardIndex 399, the removal leaves 399 cards and index 398, which
    /// triggers the fetch.
    /// </summary>
    private void RemoveCardForCardChange(KanbanBoardData board, int cardIndex)
    {
        DispatcherUtil.BeginInvoke(() =>
        {
            if (board.BoardCardList.Count > 0 && board.BoardCardList.Count % 200 == 0)
            {
                if (board.LastCardIndex > 0)
                {
                    board.BoardCardList.RemoveAt(cardIndex);

                    board.ScrollCardIndex--;

                    board.LastCardIndex--;

                    if (board.ScrollCardIndex == board.BoardCardList.Count - 1)
                    {
                        KanbanCardData lastCard = board.BoardCardList[0];

                        GetMoreKanbanCard(board, board.BoardCardList[board.ScrollCardIndex].Position);

                        board.LastCardIndex = board.BoardCardList.Count - 1;
                    }
                }
            }
            else
            {
                board.BoardCardList.RemoveAt(cardIndex);
                board.LastCardIndex--;
            }

            // ListCard200 is trimmed at the same index only when it is long enough to have one.
            if (board.ListCard200.Count > cardIndex)
            {
                board.ListCard200.RemoveAt(cardIndex);
            }

            board.AmountOfCards--;
        });
    }

    /// <summary>
    /// Runs on the UI thread. When the loaded list holds a non-zero multiple of 200 cards, only the
    /// card count grows. Otherwise the card goes to ListCard200 while that list is ahead of the
    /// shown list, or it is appended when every card is already shown. For example, AmountOfCards
    /// 30 with 30 shown appends the card, while 25 shown out of 30 does not.
    /// </summary>
    private void AddCardForCardChange(KanbanBoardData board, KanbanCardData card)
    {
        DispatcherUtil.BeginInvoke(() =>
        {
            if (board.BoardCardList.Count > 0 && board.BoardCardList.Count % 200 == 0)
            {
                //do nothing
            }
            else
            {
                if (board.ListCard200.Count > 0 && board.BoardCardList.Count < board.ListCard200.Count)
                {
                    board.ListCard200.Add(card);
                }
                else if (board.AmountOfCards <= board.BoardCardList.Count)
                {
                    board.BoardCardList.Add(card);

                    board.LastCardIndex = board.BoardCardList.Count - 1;
                }
                card.BoardId = board.BoardId;
            }

            board.AmountOfCards++;
        });
    }

    /// <summary>
    /// LoadBoardPostDetail resets AddToCardText, AddToCardPath and IsAddToCard, so the pending
    /// content must be set after calling it, as done here.
    /// </summary>
    public void AddToCard(string roomId, string roomTitle, string text, string filePath = "", string defaultName = "")
    {
        LoadBoardPostDetail(roomId, roomTitle);

        AddToCardText = text;

        AddToCardPath = filePath;

        AddToCardDefaultName = defaultName;

        IsAddToCard = true;
    }

    /// <summary>
    /// The list form keeps the three lists in place of the single strings and also sets
    /// IsMultiAddToCard.
    /// </summary>
    public void AddToCard(string roomId, string roomTitle, List<string> text, List<string> filePath, List<string> defaultName)
    {
        LoadBoardPostDetail(roomId, roomTitle);

        ListOfAddToCardText = text;

        ListOfAddToCardPath = filePath;

        ListOfAddToCardDefaultName = defaultName;

        IsAddToCard = true;

        IsMultiAddToCard = true;
    }

    /// <summary>
    /// Loads the kanban of roomId into this window, optionally for one board; the default boardId
    /// of -1 is passed through to GetKanbanData.
    /// </summary>
    public void LoadBoardPostDetail(string roomId, string roomTitle, int boardId = -1)
    {
        // When switching rooms or leaving a filtered view, the old boards are cleared with a
        // synchronous Invoke, so their cards are gone before any new data is loaded.
        if (!RoomId.Equals(roomId) || FilterType != 0)
        {
            DispatcherUtil.Invoke(() =>
            {
                if (viewModel.KanbanBoardList != null)
                {
                    for (var i = 0; i < viewModel.KanbanBoardList.Count; i++)
                    {
                        KanbanBoardData item = viewModel.KanbanBoardList[i];
                        item.Title = "";
                        item.BoardCardList.Clear();
                        item.ListCard200.Clear();
                        viewModel.KanbanBackground = "";
                        viewModel.KanbanSearchList.Clear();
                    }
                }
            });
        }

        // RoomId must be assigned before SetSelfIsViewer, which parses RoomId rather than its
        // argument.
        RoomId = roomId;

        viewModel.RoomTitle = roomTitle;

        // The localized Kanban resource is a format string whose placeholder receives the room
        // title.
        Title = string.Format(System.Windows.Application.Current.Resources[KanbanResources.Kanban].ToString(), roomTitle);
        viewModel.TitleTxt = Title;

        CurrentKanbanData = null;

        AddToCardText = "";

        AddToCardPath = "";

        IsAddToCard = false;

        // Topmost is switched on here and back off in the queued dispatcher call below, which
        // brings the window in front of others without keeping it on top.
        Topmost = true;

        FilterType = 0;

        FilterList.Clear();

        SetSelfIsViewer(RoomId);

        if (IsShow)
        {
            Activate();
        }
        else
        {
            Show();
        }

        IsShow = true;

        DispatcherUtil.BeginInvoke(() =>
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal; // a minimised board comes back when its icon is clicked, so it can be brought to the front
            }

            Topmost = false;

            Focus();
        });

        // The error count is reset for each new load before GetKanbanData is called.
        errorCount = 0;

        GetKanbanData(roomId, boardId);
    }

    /// <summary>
    /// A room id containing '-' is read as two numeric user ids, and the current account is a
    /// viewer when it is neither of them; for example "12-34" with account 56 gives true. Any other
    /// id is parsed as a group id, and the account is a viewer when no local group info exists for
    /// it. A non-numeric part throws FormatException.
    /// </summary>
    private void SetSelfIsViewer(string roomId)
    {
        if (roomId.Contains("-"))
        {
            long user1 = long.Parse(RoomId.Split('-')[0]);

            long user2 = long.Parse(RoomId.Split('-')[1]);

            long uid = DataManager.GetInstance().GetAccountId();

            viewModel.IsKanbanViewer = uid != user1 && uid != user2;
        }
        else
        {
            GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(long.Parse(roomId));

            viewModel.IsKanbanViewer = (groupInfo == null) ? true : false;
        }
    }

    private bool showArchivedWindow = false;

}
