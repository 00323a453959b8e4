/*
 * Shows one kanban card's details and replies in a window, and keeps at most one window per card
 * id through GetInstance until the window closes. Callers open the window with one of the
 * ShowKanbanCard overloads. These set the room, kanban and board ids on the view model, load the
 * card details and board names, and then show and focus the window. Server pushes arrive through
 * MqttEvent handlers, and at-sign messages arrive through the messenger; both are registered in
 * the constructor and removed on close. While Edited is above zero, incoming changes only set
 * DataChangeBetweenEdited instead of reloading. A deleted reply leaves the list at once and is
 * restored if the server call fails.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using Microsoft.Win32;
using LorraRex.Api.Account;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Util;
using LorraRex.Mqtt.Event;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.ViewModel;
using log4net;
using System.Collections.Concurrent;
using NReco.VideoInfo;
using System.Data.SQLite;
using System.Drawing;
using NReco.VideoConverter;
using GiphyDotNet.Model.Results;
using System.Windows.Documents;

namespace LorraRex.Views;

public partial class KanbanCardWindow : Window, IDisposable, IRecipient<MyAtSignAction>
{
  /// <summary>
  /// The maximum number of Kanban (칸반) files allowed to be attached.
  /// </summary>
  private const int KanbanMaxFileCount = 10;

  /// <summary>
  /// The maximum number of errors (API call failures or unexpected exceptions)
  /// that the application will tolerate before displaying an error message and closing the window.
  /// </summary>
  private const int MaxApiErrorTime = 3;
  /// <summary>
  /// Bound as the DataContext in the constructor; holds the card, kanban and board ids and the
  /// detail message list that the handlers below read.
  /// </summary>
  private KanbanCardViewModel viewModel;
  /// <summary>
  /// Set by ShowKanbanCard, and it must be set before room-scoped notifications arrive, because the
  /// card-change handler calls Equals on it.
  /// </summary>
  private string RoomId;
  /// <summary>
  /// While this is not null, Ctrl and function-key shortcuts are ignored; a 411 change for this
  /// card closes it before closing the window.
  /// </summary>
  private Window progressDialog;

  /// <summary>
  /// Grid whose CheckListItemData title is being edited; Escape ends that edit before any other and
  /// then clears this field.
  /// </summary>
  private Grid NowGrid;
  /// <summary>
  /// Returns the cached window for cardId, or creates and caches one when the id is absent or maps
  /// to null. OnClosed removes the entry, so the next request after closing builds a new window.
  /// </summary>
  public static KanbanCardWindow GetInstance(long cardId)
  {
    if (!instanceMap.ContainsKey(cardId) || instanceMap[cardId] == null)
    {
      KanbanCardWindow window = new KanbanCardWindow(cardId);
      instanceMap.Add(cardId, window);
    }
    return instanceMap[cardId];
  }

  /// <summary>
  /// Parallel to BoardIds: BoardTitles[i] is the title of BoardIds[i]. SetInListTitle relies on
  /// this pairing, and the NewBoard case appends to both lists together.
  /// </summary>
  private List<string> BoardTitles = new List<string>();
  private List<long> BoardIds = new List<long>();
  private bool needLoadMoreLog = false;
  private bool isLoadingLog = false;

  private List<EditPostFile> UploadFileList = new List<EditPostFile>();
  private int UploadIndex = 0;
  private List<string> FileObjectIds = new List<string>();
  private bool needCheckLogTime = false;
  private Popup EditPopup = null;
  /// <summary>
  /// Counts failures of GetKanbanData; callers reset it to 0 before a fresh fetch so that the retry
  /// limit applies per load.
  /// </summary>
  private int ApiErrorTime = 0;
  /// <summary>
  /// Handlers treat a value above zero as an edit in progress and postpone reloads while it lasts.
  /// </summary>
  private int Edited = -1;
  /// <summary>
  /// Records that a server change was skipped because an edit was in progress.
  /// </summary>
  private bool DataChangeBetweenEdited = false;
  private string ReplySelect = "";

  /// <summary>
  /// Gets or sets the current kanban data.
  /// </summary>
  public KanbanData CurrentKanban = null;

  private Google.Apis.Calendar.v3.CalendarService GCalendarService = null;
  private int startIndex = -1;
  private System.Windows.Point startPoint = default(System.Windows.Point);
  /// <summary>
  /// Sets the language first, then gives the right column 180 for the "ko" language and 152
  /// otherwise. The member list is tied to at-sign type 1 and this card id, the same pair that
  /// CheckIsForSelf accepts.
  /// </summary>
  public KanbanCardWindow(long cardId)
  {
    LanguageUtil.SetLanguage();
    InitializeComponent();
    viewModel = new KanbanCardViewModel();
    DataContext = viewModel;
    viewModel.CardId = cardId;
    if (LanguageUtil.GetLanguage() == "ko")
    {
      viewModel.RightColumnWidth = 180;
    }
    else
    {
      viewModel.RightColumnWidth = 152;
    }
    RegisterEvent();
    memberLists.SetAtSignTypeAndOwnerID(1, cardId);
  }

  /// <summary>
  /// Logout shares the language-change handler. Each subscription here has a matching removal in
  /// UnRegisterEvent; adding one without the other leaves the MqttEvent instance holding a
  /// reference to this window.
  /// </summary>
  private void RegisterEvent()
  {
    MqttEvent.GetInstance().OnCardChangeBoardOrArchive += KanbanCardWindow_OnCardChangeBoardOrArchive;
    MqttEvent.GetInstance().OnKanbanChanged += KanbanBoardWindow_OnKanbanChanged;
    MqttEvent.GetInstance().OnChangeLanguage += KanbanCardWindow_OnChangeLanguage;
    MqttEvent.GetInstance().OnDoLogout += KanbanCardWindow_OnChangeLanguage;
    WeakReferenceMessenger.Default.Register<MyAtSignAction>(this);
  }

  private void UnRegisterEvent()
  {
    MqttEvent.GetInstance().OnCardChangeBoardOrArchive -= KanbanCardWindow_OnCardChangeBoardOrArchive;
    MqttEvent.GetInstance().OnKanbanChanged -= KanbanBoardWindow_OnKanbanChanged;
    MqttEvent.GetInstance().OnChangeLanguage -= KanbanCardWindow_OnChangeLanguage;
    MqttEvent.GetInstance().OnDoLogout -= KanbanCardWindow_OnChangeLanguage;
    WeakReferenceMessenger.Default.Unregister<MyAtSignAction>(this);
  }

  /// <summary>
  /// Used when the caller already has the board list. It stores the ids and titles, sets the list
  /// title from them and loads the card before Show. The deferred block runs after Show, restores a
  /// minimized window and clears Topmost.
  /// </summary>
  public void ShowKanbanCard(long kanbanId, long boardId, long cardId, string roomId, List<string> boardTitles, List<long> boardIds, bool isArchived, string title, KanbanData kanbanData = null)
  {
    viewModel.IsArchived = isArchived;
    this.RoomId = roomId;
    this.BoardTitles = boardTitles;
    this.BoardIds = boardIds;
    viewModel.KanbanId = kanbanId;
    viewModel.BoardId = boardId;
    this.BoardTitles = boardTitles;
    CurrentKanban = kanbanData;
    SetTitle(title);
    SetInListTitle();

    LoadKanbanCard(kanbanId, cardId, roomId, -1, true);
    Show();
    DispatcherUtil.BeginInvoke(() =>
    {
      // 카드 목록보기에서 카드 열기 하는경우 No ImageView이슈 있어서 방어코드 추가
      if (WindowState == WindowState.Minimized) { WindowState = WindowState.Normal; }
      Topmost = false;
      Focus();
    });
  }

  /// <summary>
  /// Opens from a detail object that was already fetched, or loads from scratch when that object is
  /// null. A missing auth field counts as 2. Auth 2 fetches the board data; auth 0 with checkAuth
  /// shows the window, calls ShowNoViewPermission and closes; any other value only displays the
  /// details.
  /// </summary>
  public void ShowKanbanCard(long kanbanId, long cardId, string roomId, JsonObject cardDetailObject, string title, KanbanData kanbanData = null, bool checkAuth = true)
  {
    this.RoomId = roomId;
    viewModel.KanbanId = kanbanId;
    viewModel.BoardId = -1;
    CurrentKanban = kanbanData;
    SetTitle(title);
    if (cardDetailObject != null)
    {
      SetKanbanDetailView(cardDetailObject);
      int auth = cardDetailObject["auth"] == null ? 2 : (int)cardDetailObject["auth"];
      viewModel.Auth = auth;
      if (auth == 2)
      {
        ApiErrorTime = 0;
        GetKanbanData(roomId);
      }
      else if (checkAuth && auth == 0)
      {
        Show();
        DispatcherUtil.BeginInvoke(() =>
        {
          ShowNoViewPermission();
          Close();
        });

      }
    }
    else
    {
      // With kanbanId -1 the card is not loaded here; GetKanbanData loads it once the server
      // supplies the kanban id.
      if (kanbanId != -1)
      {
        LoadKanbanCard(kanbanId, cardId, roomId, -1, true);
      }
      ApiErrorTime = 0;
      GetKanbanData(roomId);
    }
    Show();
    DispatcherUtil.BeginInvoke(() =>
    {
      // 카드 목록보기에서 카드 열기 하는경우 No ImageView이슈 있어서 방어코드 추가
      if (WindowState == WindowState.Minimized) { WindowState = WindowState.Normal; }
      Topmost = false;
      Focus();
    });
  }

  /// <summary>
  /// Handles three cases. A kanbanId of -1 always reloads. A change to this card reloads only if
  /// serverTime is newer than the first message's LastLogTime, and type 411 closes the window
  /// instead. Type 408 for this kanban and board reloads under the same time check. In every case
  /// an edit in progress only sets DataChangeBetweenEdited. Example: with LastLogTime 100, a
  /// serverTime of 100 is ignored and 101 reloads.
  /// </summary>
  private void KanbanBoardWindow_OnKanbanChanged(long kanbanId, long boardId, long cardId, long serverTime, int remoteControlType, JsonObject payloadObject)
  {
    // 카드에 피드백이 생겼을때, 이미 로드를 한 상태이고 서버 시간이 현재 カード 최초 시간보다 이후라면 세부 정보를 한번 더 로드
    if (kanbanId == -1)
    {
      if (Edited > 0)
      {
        DataChangeBetweenEdited = true;
      }
      else
        LoadKanbanCard(viewModel.KanbanId, viewModel.CardId, RoomId, -1, true);
    }
    else if (cardId != 0 && cardId == viewModel.CardId)
    {
      if (viewModel.KanbanCardDetailMessages != null && viewModel.KanbanCardDetailMessages.Count > 0 && serverTime > viewModel.KanbanCardDetailMessages[0].LastLogTime)
      {
        if (remoteControlType == 411)
        {
          if (progressDialog != null) { progressDialog.Close(); }
          Close();
        }
        else
        {
          // 在编辑状态下不刷新数据，但确保数据最新
          if (Edited > 0)
          {
            DataChangeBetweenEdited = true;
          }
          else
          {
            LoadKanbanCard(viewModel.KanbanId, viewModel.CardId, RoomId, -1, true);
          }
        }
      }
    }
    else if (remoteControlType == 408 && boardId != 0 && boardId == viewModel.BoardId && kanbanId != 0 && kanbanId == viewModel.KanbanId)
    {
      if (viewModel.KanbanCardDetailMessages != null && viewModel.KanbanCardDetailMessages.Count > 0 && serverTime > viewModel.KanbanCardDetailMessages[0].LastLogTime)
      {
        if (Edited > 0)
        {
          DataChangeBetweenEdited = true;
          return;
        }
        LoadKanbanCard(viewModel.KanbanId, viewModel.CardId, RoomId, -1, true);
      }
    }
  }

  /// <summary>
  /// Sets Title
  /// </summary>
  /// <param name="title">Title to be setted</param>
  private void SetTitle(string title)
  {
    // An empty title uses the STR_SAVE_BOX resource. Any other value, null included, is formatted
    // together with the kanban board label.
    if (title == "")
    {
      viewModel.WindowTitle = Application.Current.Resources["STR_SAVE_BOX"].ToString();
      Title = viewModel.WindowTitle;
    }
    else
    {
      viewModel.WindowTitle = string.Format(Properties.Resources.STR_KANBAN_BOARD_WITH_TEXT, Application.Current.Resources["STR_KANBAN_BOARD"].ToString(), title);
      Title = viewModel.WindowTitle;
    }
  }

  /// <summary>
  /// 此方法是针对移入归档的事件。
  /// </summary>
  /// <param name="roomId">所处聊天室ID</param>
  /// <param name="boardId">看板ID</param>
  /// <param name="cardId">카드ID</param>
  /// <param name="lastLogTime">服务器时间</param>
  /// <param name="from">表示事件的来源（来自MqttEventFrom的具体事件标识符）</param>
  /// <param name="changeType">カード状态变更类型</param>
  /// <param name="data">额外数据：在Kanban看板主窗口中使用时表示子窗口；在显示聊天室窗口中使用时表示看板标题</param>
  private void KanbanCardWindow_OnCardChangeBoardOrArchive(string roomId, long boardId, long cardId, long lastLogTime, MqttEvent.MqttEventFrom from, MqttEvent.MqttCardChangeType changeType, object data)
  {
    // Ignores events raised by other KanbanCard windows and events for other rooms. When details
    // are loaded, it raises LastLogTime to the event time, so OnKanbanChanged then skips events
    // whose serverTime is not later than that. Without loaded details, the changeType checks below
    // decide whether the event applies.
    if (from == MqttEvent.MqttEventFrom.KanbanCard)
    {
      return; // 修改自己窗口发的通知，已经分开写了不需要通知，owner为KanbanCardView.xaml
    }
    if (!this.RoomId.Equals(roomId))
    {
      return; // 排除其它聊天室的通知
    }

    if (viewModel.KanbanCardDetailMessages != null && viewModel.KanbanCardDetailMessages.Count > 0)
    {
      viewModel.KanbanCardDetailMessages[0].LastLogTime = Math.Max(viewModel.KanbanCardDetailMessages[0].LastLogTime, lastLogTime);
    }
    else
    {
      // 基本都经过前一个判断返回了，这个条件里变相用changeType 判断是哪个动作
      if (changeType < MqttEvent.MqttCardChangeType.NewBoard && cardId != viewModel.CardId)
      {
        return;
      }

      if (changeType == MqttEvent.MqttCardChangeType.NewBoard && roomId != this.RoomId)
      {
        return;
      }
    }

    switch (changeType)
    {
      case MqttEvent.MqttCardChangeType.Archive:
        {
          // 移入归档
          viewModel.BoardId = boardId;
          SetInListTitle();
        }
        break;
      case MqttEvent.MqttCardChangeType.Unarchive:
        {
          // 从归档移除
          if (!viewModel.IsArchived)
          {
            // Reuses the archive click handler with a null sender and null args, so that handler
            // must not dereference either one.
            EditArchive_MouseLeftButtonDown(null, null);
          }
        }
        break;
      case MqttEvent.MqttCardChangeType.Board:
        {
          // 移动当前卡片的看板
          if (viewModel.IsArchived)
          {
            viewModel.BoardId = boardId;
            EditArchive_MouseLeftButtonDown(null, null); // 如果当前是归档状态，将目录列表刷新
          }
        }
        break;
      case MqttEvent.MqttCardChangeType.NewBoard:
        {
          // 添加新的目录
          BoardIds.Add(boardId);
          // Here data carries the new board's title; a non-string value gives a null title but
          // keeps the two lists the same length.
          BoardTitles.Add(data as string);
        }
        break;
    }
  }

  /// <summary>
  /// Disposes the member list, unsubscribes, saves the draft and drops the cache entry, so
  /// GetInstance creates a fresh window next time. A failure in Remove is swallowed so that
  /// base.OnClosed still runs.
  /// </summary>
  protected override void OnClosed(EventArgs e)
  {
    memberLists.Dispose();
    UnRegisterEvent();
    viewModel.SaveDraft();
    CurrentKanban = null;
    try
    {
      instanceMap.Remove(viewModel.CardId);
    }
    catch (Exception)
    {
    }

    base.OnClosed(e);
  }

  ~KanbanCardWindow()
  {
    UnRegisterEvent();
  }

  /// <summary>
  /// Acts only on messages for this card. AtSignHandle needs Param to be a Contact, since the cast
  /// throws for any other type. AtSignClose only hides the at-sign list.
  /// </summary>
  public void Receive(MyAtSignAction obj)
  {
    if (!CheckIsForSelf(obj))
    {
      return;
    }
    switch (obj.Type)
    {
      case MyAtSignActionType.AtSignHandle:
        Contact member = (Contact)obj.Param;
        AtSignTextHandle(member);
        break;
      case MyAtSignActionType.AtSignClose:
        viewModel.UseAtSign = false;
        break;
    }
  }

  /// <summary>
  /// 检查是否是发给自己的通知
  /// </summary>
  private bool CheckIsForSelf(MyAtSignAction obj)
  {
    bool result = false;
    try
    {
      // Type 1 and the card id are the same pair that the constructor passes to
      // SetAtSignTypeAndOwnerID.
      result = obj.AtSignType == 1 && obj.OwnerID == viewModel.CardId;
    }
    catch (Exception)
    {
    }
    return result;
  }

  private void AtSignTextHandle(Contact contact)
  {
    string useText = editReply.Text;
    useText = useText.Substring(0, useText.LastIndexOf('@') + 1) + contact.GetDisplayNameForOther() + " ";

    editReply.Text = useText;
    viewModel.UseAtSign = false;
    editReply.Focus();
    editReply.Select(useText.Length, 0);

  }

  /// <summary>
  /// Fetches the kanban and rebuilds the board id and title lists from it. A status other than 1, a
  /// parse error and a request error each add one to ApiErrorTime. Below MaxApiErrorTime the call
  /// retries on a pool thread after 1 s, or 2 s for request errors; at the limit it shows an error
  /// and closes. Example: with a limit of 3, two failures retry and the third closes the window.
  /// </summary>
  private void GetKanbanData(string roomId)
  {
    AccountManager.GetInstance().KanbanGetInfo(delegate (object data)
    {
      JsonObject jsonObj = data as JsonObject;
      try
      {
        int status = int.Parse(jsonObj["status"].ToString());
        if (status == 1)
        {
          KanbanData result = new KanbanData(CommonUtil.GetJsonObjectFromJson(jsonObj, "result"));
          // 확실히 하기 위해영 (콘텐츠페이지 허브모멘트에서 오픈하는 경우, 칸반KanbanId가 -1로 들어와서 상세정보 조회시 Id체크에 실패)
          if (viewModel.KanbanId == -1)
          {
            viewModel.KanbanId = result.KanbanId;
            LoadKanbanCard(viewModel.KanbanId, viewModel.CardId, RoomId, -1, true);
          }
          List<long> boardIds = new List<long>();
          List<string> boardTitles = new List<string>();
          foreach (KanbanBoardData boardData in result.Boards)
          {
            boardIds.Add(boardData.BoardId);
            boardTitles.Add(boardData.Title);
          }
          // New lists are assigned instead of clearing the old ones, so lists handed in through
          // ShowKanbanCard are not changed by this refresh.
          this.BoardIds = boardIds;
          this.BoardTitles = boardTitles;
          SetInListTitle();
        }
        else
        {
          ApiErrorTime++;
          if (ApiErrorTime >= MaxApiErrorTime)
          {
            DispatcherUtil.BeginInvoke(() =>
            {
              ShowServiceErrorDialog(Properties.Resources.STR_ERROR_MSG1 + status.ToString());
              Close();
            });
          }
          else
          {
            ThreadPool.QueueUserWorkItem((o) =>
            {
              // Joining the current thread with a timeout blocks it for that long, which gives the
              // pause before the retry.
              Thread.CurrentThread.Join(1000);
              GetKanbanData(roomId);
            });
          }
        }
      }
      catch (Exception e)
      {
        ApiErrorTime++;
        if (ApiErrorTime >= MaxApiErrorTime)
        {
          DispatcherUtil.BeginInvoke(() =>
          {
            LogUtil.GetInstance().Error(typeof(KanbanCardWindow), "(Analyzing) FAILURE cause by " + e.Message + " roomId:" + roomId);
            ShowServiceErrorDialog(Properties.Resources.STR_ERROR_MSG1);
            Close();
          });
        }
        else
        {
          ThreadPool.QueueUserWorkItem((o) =>
          {
            Thread.CurrentThread.Join(1000);
            GetKanbanData(roomId);
          });
        }
      }
    }, delegate (Exception e)
    {
      ApiErrorTime++;
      if (ApiErrorTime >= MaxApiErrorTime)
      {
        DispatcherUtil.BeginInvoke(() =>
        {
          LogUtil.GetInstance().Error(typeof(KanbanCardWindow), "(Responding) FAILURE cause by " + e.Message + " roomId:" + roomId);
          ShowServiceErrorDialog(Properties.Resources.STR_ERROR_MSG1);
          Close();
        });
      }
      else
      {
        ThreadPool.QueueUserWorkItem((o) =>
        {
          Thread.CurrentThread.Join(2000);
          GetKanbanData(roomId);
        });
      }
    }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), roomId);
  }

  /// <summary>
  /// An archived card shows the archive label; otherwise the title of the board whose id equals
  /// BoardId. If no board matches, TitleTxt keeps its previous value.
  /// </summary>
  private void SetInListTitle()
  {
    if (viewModel.IsArchived)
    {
      viewModel.TitleTxt = Application.Current.Resources["STR_ARCHIVE"].ToString();
    }
    else
    {
      for (int i = 0; i < BoardIds.Count; i++)
      {
        if (BoardIds[i] == viewModel.BoardId)
        {
          viewModel.TitleTxt = BoardTitles[i];
          break;
        }
      }
    }
  }

  /// <summary>
  /// Performs application-defined tasks associated with freeing,
  /// releasing, or resetting unmanaged resources.
  /// </summary>
  public void Dispose()
  {
    GC.Collect();
    GC.WaitForPendingFinalizers();
    GC.Collect();
    GC.WaitForFullGCComplete();
  }

  /// <summary>
  /// Escape first hides the at-sign list. Next it ends the first active edit on the first detail
  /// item, checking the checklist title, card title, content and new item in that order. It closes
  /// the window only when nothing was being edited. Ctrl+W closes, and F1 to F5 open settings or
  /// dispatch show events; these shortcuts are ignored while progressDialog is open, but Escape is
  /// not.
  /// </summary>
  private void Window_KeyDown(object sender, KeyEventArgs e)
  {
    if (e.Key == Key.Escape)
    {
      if (viewModel.UseAtSign)
      {
        viewModel.UseAtSign = false;
      }
      else
      {
        if (viewModel.KanbanCardDetailMessages.Count > 0)
        {
          KanbanCardDetailData orignData = viewModel.KanbanCardDetailMessages[0];
          if (orignData.DataType == 0)
          {
            if (NowGrid != null)
            {
              // NowGrid must carry a CheckListItemData as its DataContext, because the as-cast is
              // dereferenced without a null check.
              if ((NowGrid.DataContext as CheckListItemData).IsEditingTitle)
              {
                (NowGrid.DataContext as CheckListItemData).IsEditingTitle = false;
                CheckRefreshDataAndFalseEdited(0);
                NowGrid = null;
                return;
              }
            }
            if (orignData.IsEditingTitle)
            {
              orignData.IsEditingTitle = false;
              CheckRefreshDataAndFalseEdited(0);
              return;
            }
            if (orignData.IsEditingContent)
            {
              orignData.IsEditingContent = false;
              CheckRefreshDataAndFalseEdited(0);
              return;
            }
            if (orignData.IsAddNewItem)
            {
              orignData.IsAddNewItem = false;
              CheckRefreshDataAndFalseEdited(0);
              return;
            }
          }
        }
        btnClose_Click(sender, e); //소유자 미설정시 마지막창 남음
      }
    }
    else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
    {
      if (progressDialog != null) { return; }
      if (e.Key == Key.W)
      {
        e.Handled = true;
        btnClose_Click(null, null);
      }
    }
    else
    {
      if (progressDialog != null) { return; }
      if (e.Key == Key.F1)
      {
        e.Handled = true;
        SettingWindow setting = new SettingWindow(12) 
        { 
          WindowStartupLocation = WindowStartupLocation.CenterOwner, 
          Owner = DialogUtil.FindOwnerWindow(this) 
        };
        setting.ShowDialog();
      }
      else if (e.Key == Key.F2)
      {
        e.Handled = true;
        MqttEvent.GetInstance().DispatchShowMoment(null);
      }
      else if (e.Key == Key.F3)
      {
        e.Handled = true;
        MqttEvent.GetInstance().DispatchShowMe();
      }
      else if (e.Key == Key.F4)
      {
        e.Handled = true;
        MqttEvent.GetInstance().DispatchShowSaveBox();
      }
      else if (e.Key == Key.F5)
      {
        e.Handled = true;
        MqttEvent.GetInstance().DispatchShowKanban();
      }
    }
  }

  private void btnClose_Click(object sender, RoutedEventArgs e)
  {
    Close();
  }

  /// <summary>
  /// Walks up from the clicked element to its ListViewItem and maps that container to its data
  /// item. A reply (DataType 1) is removed from the list at once and then deleted on the server;
  /// DeleteKanbanReply restores it if the call fails.
  /// </summary>
  private void DeleteReply_Click(object sender, RoutedEventArgs e)
  {
    if (viewModel.KanbanId == -1)
    {
      return; // 스레드에 아직 업데이트중
    }
    
    DependencyObject GetDependencyObjectFromVisualTree(DependencyObject? source)
    {
      while (source != null && source is not ListViewItem)
        source = VisualTreeHelper.GetParent(source);
      return source;
    }

    if (GetDependencyObjectFromVisualTree(e.OriginalSource as DependencyObject) is not { } dependencyObject)
    {
      return;
    }
    
    DependencyObject itemsControl = dependencyObject;
    
    if (listCardDetail.ItemContainerGenerator.ItemFromContainer(itemsControl) is KanbanCardDetailData)
    {
      KanbanCardDetailData item = (KanbanCardDetailData)listCardDetail.ItemContainerGenerator.ItemFromContainer(itemsControl);
      if (item.DataType == 1)
      {
        // The index is read before Remove so that a failed delete can put the item back in its old
        // place.
        int replyIndex = FindReplyIndex(item);
        viewModel.KanbanCardDetailMessages.Remove(item);
        DeleteKanbanReply(viewModel.KanbanId, item.ReplyId, item, replyIndex);
      }
    }
  }
  /// <summary>
  /// Matches reply entries by ReplyId instead of by reference; returns -1 when no reply matches.
  /// </summary>
  private int FindReplyIndex(KanbanCardDetailData item)
  {
    int result = -1;
    for (int i = 0; i < viewModel.KanbanCardDetailMessages.Count; i++)
    {
      if (viewModel.KanbanCardDetailMessages[i].DataType == 1 &&
          viewModel.KanbanCardDetailMessages[i].ReplyId == item.ReplyId)
      {
        result = i;
        break;
      }
    }
    return result;
  }

  /// <summary>
  /// Status 1 needs no UI work, because the item is already gone. On any failure the item is
  /// reinserted at replyIndex if the list is still long enough, and otherwise the card is reloaded.
  /// After that, status 31 and 311 each get their own dialog and every other status gets a generic
  /// error with the code.
  /// </summary>
  private void DeleteKanbanReply(long kanbanId, long replyId, KanbanCardDetailData item, int replyIndex)
  {
    AccountManager.GetInstance().KanbanDeleteReply(delegate (object data)
    {
      JsonObject jsonObject = data as JsonObject;
      try
      {
        int status = int.Parse(jsonObject["status"].ToString());
        if (status != 1)
        {
          DispatcherUtil.BeginInvoke(() =>
          {
            // Insert accepts an index equal to Count and appends there, which is why the check
            // uses >= rather than >.
            if (viewModel.KanbanCardDetailMessages.Count >= replyIndex)
            {
              viewModel.KanbanCardDetailMessages.Insert(replyIndex, item);
            }
            else
            {
              LoadKanbanCard(kanbanId, viewModel.CardId, RoomId, -1, true);
            }

            if (status == 31)
            {
              ShowNoEditPermission();
            }
            else if (status == 311)
            {
              ShowCusBan();
            }
            else
            {
              ShowServiceErrorDialog(Properties.Resources.STR_ERROR_MSG1 + status.ToString());
            }
          });
        }
      }
      catch (Exception e)
      {
        DispatcherUtil.BeginInvoke(() =>
        {
          if (viewModel.KanbanCardDetailMessages.Count >= replyIndex)
          {
            viewModel.KanbanCardDetailMessages.Insert(replyIndex, item);
          }
          else
          {
            LoadKanbanCard(kanbanId, viewModel.CardId, RoomId, -1, true);
          }
          LogUtil.GetInstance().Error(typeof(KanbanBoardWindow), "(Analyzing)FAILURE cause by " + e.Message + " kanbanId:" + kanbanId + " replyId:" + replyId);
          ShowServiceErrorDialog(Properties.Resources.STR_ERROR_MSG1);
        });
      }
    }, delegate (Exception e)
    {
      DispatcherUtil.BeginInvoke(() =>
      {
        if (viewModel.KanbanCardDetailMessages.Count >= replyIndex)
        {
          viewModel.KanbanCardDetailMessages.Insert(replyIndex, item);
        }
        else
        {
          LoadKanbanCard(kanbanId, viewModel.CardId, RoomId, -1, true);
        }
        LogUtil.GetInstance().Error(typeof(KanbanBoardWindow), "(Responding) FAILURE cause by " + e.Message + " kanbanId:" + kanbanId + " replyId:" + replyId);
        ShowServiceErrorDialog(Properties.Resources.STR_ERROR_MSG1);
      });
    }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), kanbanId, replyId);
  }

  /// <summary>
  /// Sends the text in the reply box as a new reply. Nothing is sent while the kanban id is
  /// unknown, when the box is empty or when no details are loaded. Text over 5000 characters is cut
  /// to its first 5000; for example, 5200 characters send 5000. The box and viewModel.Reply are
  /// cleared before the request starts.
  /// </summary>
  private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
  {
    if (viewModel.KanbanId == -1)
    {
      return; // 스레드에 아직 업데이트중
    }

    if (editReply.Text.Length == 0)
    {
      return;
    }

    if (viewModel.KanbanCardDetailMessages == null || viewModel.KanbanCardDetailMessages.Count == 0)
    {
      return;
    }

    string comment = editReply.Text;
    if (comment.Length > 5000)
    {
      comment = comment.Substring(0, 5000);
    }

    editReply.Text = "";
    viewModel.Reply = "";
    CreateKanbanReply(viewModel.KanbanId, viewModel.CardId, comment);
  }
}
