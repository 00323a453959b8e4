/*
 * Shows one shared notification list window, keeps it in step with incoming messages, and opens
 * whatever item the user clicks. The window is created lazily by GetInstance and kept in a static
 * field until it is closed; hiding it keeps the instance, its data and its registrations alive.
 * NotificationAction messages from WeakReferenceMessenger insert or remove rows of the view
 * model's NotificationList on the dispatcher, while logout and language-change events close the
 * window outright. A row click either toggles its selection in edit mode or routes by group flag
 * and message type to a chat, a board window, or a chained moment fetch (note, then replies, then
 * refer replies) that holds a modal progress dialog open until one of its callbacks closes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using LorraRex.Api;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using static LorraRex.Util.MessengerUtil;
using LorraRex.Util.NewMvvmAction;
using LorraRex.ViewModel;
using static LorraRex.ViewModel.EditContactWindowViewModel;
using static LorraRex.ViewModel.EditGroupWindowViewModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.Messaging;
using LanguageKey = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views
{
    public partial class NotificationWindow : Window, IRecipient<NotificationAction>
    {
        /// <summary>
        /// Bound as DataContext; holds the rows, edit mode, the selected count and the delete
        /// button state that the handlers below keep in step.
        /// </summary>
        private NotificationViewModel viewModel;
        /// <summary>
        /// The shared window. OnClosed resets it to null so the next GetInstance builds a fresh
        /// window.
        /// </summary>
        private static NotificationWindow instance;
        /// <summary>
        /// Set by ShowProgressDialog and closed from every success and failure callback of the
        /// moment fetches. Those callbacks read it when they run on the dispatcher, not when they
        /// are queued.
        /// </summary>
        private Window progressDialog;

        public NotificationWindow() {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            this.viewModel = new NotificationViewModel();
            this.DataContext = this.viewModel;
            // Registrations are undone only in OnClosed, so a hidden window still receives
            // notification messages and logout or language events.
            RegisterEvent();
        }

        private void RegisterEvent() {
            // Logout and language change both go to the same handler, which closes the window
            // rather than hiding it, so the next use starts from a new instance.
            MqttEvent.GetInstance().OnDoLogout += OnEventCloseInstance;
            MqttEvent.GetInstance().OnChangeLanguage += OnEventCloseInstance;
            WeakReferenceMessenger.Default.Register<NotificationAction>(this);
        }

        private void UnRegisterEvent() {
            MqttEvent.GetInstance().OnDoLogout -= OnEventCloseInstance;
            MqttEvent.GetInstance().OnChangeLanguage -= OnEventCloseInstance;
            WeakReferenceMessenger.Default.Unregister<NotificationAction>(this);
        }

        /// <summary>
        /// Returns the cached window or builds one. If construction throws, the stack trace is
        /// logged and null is returned, and the next call tries to construct again.
        /// </summary>
        public static NotificationWindow GetInstance() {
            if (instance == null) {
                try {
                    instance = new NotificationWindow();
                } catch (Exception e) {
                    LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                }
            }
            return instance;
        }

        /// <summary>
        /// Topmost is raised first so the window comes to the front, then dropped in the deferred
        /// block so it does not stay above other windows afterwards.
        /// </summary>
        public void ShowNotification() {
            Topmost = true;
            // A hidden window reloads its rows before showing, because ReceiveNewMsg skips updates
            // while hidden. An already visible window is only activated, and the unread badge is
            // cleared here directly.
            if (Visibility != Visibility.Visible) {
                viewModel.LoadData();
                Show();
            } else {
                Activate();
                WeakReferenceMessenger.Default.Send(new MainMenuAction() { Type = MainMenuActionType.SetNotiStutas, Param = false });
            }
            // 紀錄最新的已讀時間
            DBManager.GetInstance().SetSetting(SettingKeys.NotificationReadTime, DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString());
            // Queued on the dispatcher so it runs after Show or Activate has been processed; a
            // minimized window is restored before it is focused.
            DispatcherUtil.BeginInvoke(() => {
                if (WindowState == WindowState.Minimized) {
                    WindowState = WindowState.Normal;
                }
                Topmost = false;
                this.Focus();
            }, 0);
        }

        /// <summary>
        /// Handles list updates pushed through the messenger. Both cases patch NotificationList
        /// while it has fewer than 2000 rows and fall back to a full LoadData once it has 2000 or
        /// more.
        /// </summary>
        public void Receive(NotificationAction obj) {
            switch (obj.Type) {
                case NotificationActionType.ReceiveNewMsg:
                    if (Visibility != Visibility.Visible) {
                        return; // 視窗被隱藏時，replay訊息會被一次傳回，因此不需更新資料
                    }
                    // Param is a positional list in the order SyncNewData reads it; index 1 is the
                    // sender, index 4 the global ID and index 5 the message type.
                    if (obj.Param is List<object>) {
                        List<object> list = obj.Param as List<object>;
                        // For types 1, 2, 3 and 200, a row with the same sender and global ID is
                        // dropped first, so a later message for the same item replaces the earlier
                        // row instead of adding a second one.
                        if (list[5] is 1 or 2 or 3 or 200) {
                            if (viewModel.NotificationList.Count < 2000) {
                                var msgList = viewModel.NotificationList.Where(x => x.Sender == list[1].ToString() && x.GlobalID == (long)list[4]).ToList();
                                foreach (NotificationMsgData data in msgList) {
                                    if (data.MsgType is 1 or 2 or 3 or 200) { // 先刪除舊通知，再重新插入，以免錯誤訊息早於原訊息
                                        // Invoke is synchronous, so the old row is gone before
                                        // SyncNewData queues the new insert with BeginInvoke. The
                                        // break stops after the first matching row of these types.
                                        DispatcherUtil.Invoke(() => {
                                            viewModel.NotificationList.Remove(data);
                                        });
                                        break;
                                    }
                                }
                                SyncNewData(list);
                            } else {
                                viewModel.LoadData();
                            }
                        } else {
                            SyncNewData(list);
                        }
                    }
                    break;
                case NotificationActionType.DeleteMsg:
                    // Param must be a boxed long global ID. Every row sharing that ID is removed,
                    // and unlike ReceiveNewMsg this case runs even while the window is hidden.
                    if (obj.Param is long globalId) {
                        if (viewModel.NotificationList.Count < 2000) {
                            // The filter runs inside the dispatcher call, so it sees the list as
                            // it is when the removal actually runs. Any exception there is
                            // swallowed and leaves the list as it was.
                            DispatcherUtil.BeginInvoke(() => {
                                try {
                                    var msgList = viewModel.NotificationList.Where(x => x.GlobalID == globalId).ToList();
                                    foreach (NotificationMsgData data in msgList) {
                                        viewModel.NotificationList.Remove(data);
                                    }
                                } catch (Exception) {
                                }  
                            }, 0);
                        } else {
                            viewModel.LoadData();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Unboxing requires exact types: slots 0, 2, 4 and 6 must hold boxed longs and slots 5 and
        /// 9 boxed ints, otherwise the cast throws. Slots 3 and 7 go through Convert.ToBoolean, and
        /// slots 1 and 8 must be non-null for ToString.
        /// </summary>
        private void SyncNewData(List<object> list) {
            NotificationMsgData message = new((long)list[0], list[1].ToString(), (long)list[2], Convert.ToBoolean(list[3]), (long)list[4], (int)list[5], (long)list[6], Convert.ToBoolean(list[7]), list[8].ToString(), (int)list[9]);
            DispatcherUtil.BeginInvoke(() => {
                viewModel.ServerTimeChange = !viewModel.ServerTimeChange;
                // New rows go in at index 0, so the list stays newest first without a full sort.
                viewModel.NotificationList.Insert(0, message);
                if (viewModel.NotificationList[0].ID > (long)list[0]) { // 時間相同插在一起，不重排
                    viewModel.MemberSort();
                }
                // If the user is already looking at this window, the main menu's unread badge is
                // cleared immediately.
                if (this.IsActive) { // Notification視窗被focus到，取消未讀訊息數量
                    WeakReferenceMessenger.Default.Send(new MainMenuAction() { Type = MainMenuActionType.SetNotiStutas, Param = false });
                }
            }, 0);
        }

        /// <summary>
        /// Any failure while creating or showing the error dialog is swallowed, so the fetch
        /// callbacks that call this cannot throw from the dispatcher.
        /// </summary>
        private void ShowServiceErrorDialog() {
            try {
                Window customDialog = new ServerErrorDialog(true) { WindowStartupLocation = WindowStartupLocation.CenterOwner };
                customDialog.Owner = DialogUtil.FindOwnerWindow(this);
                customDialog.ShowDialog();
            } catch {}
        }

        /// <summary>
        /// Hides rather than closes, keeping the instance and its registrations. Edit mode is reset
        /// so the next showing starts in normal mode.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e) {
            viewModel.SetEditMode(false);
            Hide();
        }

        /// <summary>
        /// Undoes RegisterEvent, disposes the view model and clears the static field, in that
        /// order, before the base close logic runs.
        /// </summary>
        protected override void OnClosed(EventArgs e) {
            UnRegisterEvent();
            viewModel.Dispose();
            instance = null;
            base.OnClosed(e);
        }

        /// <summary>
        /// Escape first leaves edit mode and only a second Escape hides the window; in normal mode
        /// Escape is not marked handled. Because the Ctrl branch comes first, function keys pressed
        /// with Ctrl held are ignored.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape) {
                if (viewModel.EditMode) {
                    viewModel.SetEditMode(false);
                    e.Handled = true;
                } else {
                    Hide();
                }
            } else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) {
                if (e.Key == Key.W) {
                    e.Handled = true;
                    Hide();
                }
            } else if (e.Key == Key.F1) {
                e.Handled = true;
                // Opens a modal settings window owned by the window that DialogUtil finds for this
                // one.
                SettingWindow customDialog = new SettingWindow(12) { WindowStartupLocation = WindowStartupLocation.CenterOwner };
                customDialog.Owner = DialogUtil.FindOwnerWindow(this);
                customDialog.ShowDialog();
            } else if (e.Key == Key.F2) {
                e.Handled = true;
                MqttEvent.GetInstance().DispatchShowMoment(null); // 心情
            } else if (e.Key == Key.F3) {
                e.Handled = true;
                MqttEvent.GetInstance().DispatchShowMe();
            } else if (e.Key == Key.F4) {
                e.Handled = true;
                MqttEvent.GetInstance().DispatchShowSaveBox(); // 收藏匣
            } else if (e.Key == Key.F5) {
                e.Handled = true;
                MqttEvent.GetInstance().DispatchShowKanban(); // 看板
            }
        }

        /// <summary>
        /// The sender is the row's Grid, whose DataContext is the clicked item. In edit mode a
        /// click only toggles selection; otherwise it opens the item and marks it read.
        /// </summary>
        private void Notification_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            NotificationMsgData NotiMsg = (sender as Grid).DataContext as NotificationMsgData;
            if (viewModel.EditMode) {
                // SelectedCount and the delete button follow each toggle. For example, checking
                // two rows gives a count of 2; unchecking both returns it to 0 and disables
                // delete.
                NotiMsg.IsChecked = !NotiMsg.IsChecked;
                if (NotiMsg.IsChecked) {
                    viewModel.SelectedCount++;
                } else {
                    viewModel.SelectedCount--;
                }
                if (viewModel.SelectedCount > 0) {
                    viewModel.BtnDeleteEnabled = true;
                } else {
                    viewModel.BtnDeleteEnabled = false;
                }
            } else {
                // A group ID of -1 shows the missing-message dialog and returns before the row is
                // marked read.
                if (NotiMsg.GroupID == -1) {
                    ShowNoMsg();
                } else if (NotiMsg.IsGroup) {
                    // Types 905 and 908 carry a JSON content with a board ID (and for 905 a post
                    // ID). These are cast straight to long, so a missing key throws out of the
                    // click handler.
                    if (NotiMsg.MsgType == 905) {
                        JsonObject content = CommonUtil.GetJsonObjectFromString(NotiMsg.Content);
                        KanbanCardWindow.GetInstance((long)content[MessageKey.BoardID]).ShowKanbanCard((long)content[MessageKey.PostID], (long)content[MessageKey.BoardID], NotiMsg.GroupID.ToString(), null, NotiMsg.DisplayNameBackend, null,  true);
                    } else if (NotiMsg.MsgType == 908) {
                        JsonObject content = CommonUtil.GetJsonObjectFromString(NotiMsg.Content);
                        KanbanBoardWindow.GetInstance(content[MessageKey.BoardID].ToString()).LoadBoardPostDetail(content[MessageKey.BoardID].ToString(), CommonUtil.GetStringFromJson(content, MessageKey.PostDisplayName, ""), -1);
                    } else {
                        // The other types are routed by MsgType using the group's info. Any type
                        // not listed in the switch opens nothing but still falls through to the
                        // read marking below.
                        GroupInfo group = DataManager.GetInstance().GetGroupInfo(NotiMsg.GroupID);
                        switch (NotiMsg.MsgType) {
                            case 0:
                            case 1:
                            case 2:
                            case 3:
                            case 200:
                            case 400:
                            case 401:
                                // For types 400 and 401 an empty Content means the message is
                                // gone. The missing-message dialog is shown and the row stays
                                // unread.
                                if ((NotiMsg.MsgType == 400 || NotiMsg.MsgType == 401) && NotiMsg.Content == "") {
                                    ShowNoMsg();
                                    return;
                                }
                                // When GetChatWindow yields null, a CompoundChatRoom set to scroll
                                // to the message's global ID is handed to the main menu. Otherwise
                                // the open chat is told to scroll to the item itself. Type 401
                                // uses the variants that also open the reminder.
                                ChatWindow chatWindow = DataManager.GetInstance().GetChatWindow(null, group);
                                if (chatWindow == null) {
                                    CompoundChatRoom compoundChatRoom = null;
                                    compoundChatRoom = new CompoundChatRoom(CompoundChatRoom.ChatType.Group, null, group);
                                    compoundChatRoom.ScrollToMessage = NotiMsg.GlobalID;
                                    if (NotiMsg.MsgType == 401) {
                                        WeakReferenceMessenger.Default.Send(new MainMenuAction() { Type = MainMenuActionType.SelectionChangeAndOpenReminder, Param = compoundChatRoom });
                                    } else {
                                        WeakReferenceMessenger.Default.Send(new MainMenuAction() { Type = MainMenuActionType.SearchSelectionChange, Param = compoundChatRoom });
                                    }
                                } else {
                                    if (NotiMsg.MsgType == 401) {
                                        WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction() { Type = MainChatViewModel.MainChatActionType.ScrollToMessageAndOpenReminder, Param = NotiMsg });
                                    } else {
                                        WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction() { Type = MainChatViewModel.MainChatActionType.ScrollToMessage, Param = NotiMsg });
                                    }
                                }
                                break;
                            case 4:
                            case 5:
                            case 6:
                                WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.GoChat, Param = group });
                                break;
                        }
                    }
                    // Reached by every group path that does not return early, including 905 and
                    // 908. It clears the flag on the bound row and persists the read state by row
                    // ID.
                    NotiMsg.Unread = false;
                    DBManager.GetInstance().UpdateNotificationMsgRead(NotiMsg.ID);
                } else {
                    if (NotiMsg.MsgType == 905) {
                        JsonObject content = CommonUtil.GetJsonObjectFromString(NotiMsg.Content);
                        // For a contact notification the card window is opened through a deferred
                        // dispatcher call rather than inline, unlike the group branch.
                        DispatcherUtil.BeginInvoke(() => {
                            KanbanCardWindow.GetInstance((long)content[MessageKey.BoardID]).ShowKanbanCard((long)content[MessageKey.PostID], (long)content[MessageKey.BoardID], NotiMsg.GroupID.ToString(), null, NotiMsg.DisplayNameBackend, null, true);
                        }, 0);       
                    } else if (NotiMsg.MsgType == 908) {
                        JsonObject content = CommonUtil.GetJsonObjectFromString(NotiMsg.Content);
                        KanbanBoardWindow.GetInstance(content[MessageKey.BoardID].ToString()).LoadBoardPostDetail(content[MessageKey.BoardID].ToString(), CommonUtil.GetStringFromJson(content, MessageKey.PostDisplayName, ""), -1);
                    } else {
                        // Starts from the sender's contact; for types 400 and 401 sent by the
                        // current account it is replaced below by the contact of the chat room
                        // named by GroupID.
                        Contact contact = DataManager.GetInstance().GetContact(NotiMsg.Sender, false);
                        switch (NotiMsg.MsgType) {
                            case 0:
                            case 1:
                            case 2:
                            case 3:
                            case 200:
                            case 400:
                            case 401:
                                if (NotiMsg.MsgType == 400 || NotiMsg.MsgType == 401) {
                                    if (NotiMsg.Content == "") {
                                        ShowNoMsg();
                                        return;
                                    }
                                    if (NotiMsg.Sender == DataManager.GetInstance().GetAccount()) {
                                        ChatRoom chatRoom = DataManager.GetInstance().GetChatRoomByID(NotiMsg.GroupID);
                                        // If that room or its contact cannot be found, nothing is
                                        // opened and the row stays unread.
                                        if (chatRoom == null || chatRoom.Contact == null) {
                                            return;
                                        }
                                        contact = chatRoom.Contact;
                                    }
                                }
                                ChatWindow chatWindow = DataManager.GetInstance().GetChatWindow(contact, null);
                                if (chatWindow == null) {
                                    CompoundChatRoom compoundChatRoom = null;
                                    // GetOrCreateChatRoom is keyed by the contact's account name,
                                    // so this path needs contact to be non-null.
                                    compoundChatRoom = new CompoundChatRoom(CompoundChatRoom.ChatType.Contact, DataManager.GetInstance().GetOrCreateChatRoom(contact.AccountName), null);
                                    compoundChatRoom.ScrollToMessage = NotiMsg.GlobalID;
                                    if (NotiMsg.MsgType == 401) {
                                        WeakReferenceMessenger.Default.Send(new MainMenuAction() { Type = MainMenuActionType.SelectionChangeAndOpenReminder, Param = compoundChatRoom });
                                    } else {
                                        WeakReferenceMessenger.Default.Send(new MainMenuAction() { Type = MainMenuActionType.SearchSelectionChange, Param = compoundChatRoom });
                                    }
                                } else {
                                    if (NotiMsg.MsgType == 401) {
                                        WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction() { Type = MainChatViewModel.MainChatActionType.ScrollToMessageAndOpenReminder, Param = NotiMsg });
                                    } else {
                                        WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction() { Type = MainChatViewModel.MainChatActionType.ScrollToMessage, Param = NotiMsg });
                                    }
                                }
                                break;
                            case 4:
                            case 5:
                            case 6:
                                WeakReferenceMessenger.Default.Send(new EditContactWindowAction() { Type = EditContactWindowActionType.GoChat, Param = contact });
                                break;
                            case 703:
                            case 704:
                            case 705:
                            case 706:
                            case 707:
                            case 708:
                                // The content JSON supplies the room and the note, reply and refer
                                // reply IDs, defaulting to empty and 0. Parse failures are
                                // swallowed and the row is still marked read.
                                try {
                                    JsonObject jsonObject = CommonUtil.GetJsonObjectFromString(NotiMsg.Content);
                                    String roomId = CommonUtil.GetStringFromJson(jsonObject, MessageKey.RoomId, "");
                                    long noteId = CommonUtil.GetLongFromJson(jsonObject, MessageKey.NoteId, 0);
                                    long replyId = CommonUtil.GetLongFromJson(jsonObject, MessageKey.ReplyId, 0);
                                    long referReplyId = CommonUtil.GetLongFromJson(jsonObject, MessageKey.ReferReplyId, 0);
                                    GetMomentDetail(noteId, replyId, referReplyId, roomId);
                                } catch (Exception) { }
                                break;
                        }
                    }
                    // On the moment path this runs only after the modal progress dialog has
                    // closed, because ShowDialog blocks the handler until then.
                    NotiMsg.Unread = false;
                    DBManager.GetInstance().UpdateNotificationMsgRead(NotiMsg.ID);
                }
            }
        }

        /// <summary>
        /// The request is queued on the thread pool before ShowProgressDialog blocks on ShowDialog;
        /// in the reverse order the request would not start until the dialog closed. Every callback
        /// posts back with BeginInvoke, and the dialog's nested message loop runs those posts.
        /// </summary>
        private void GetMomentDetail(long noteId, long replyId, long referReplyId, String roomId) {
            ThreadPool.QueueUserWorkItem(o => {
                AccountManager.GetInstance().GetNote((object data) => {
                    try {
                        JsonObject jObject = data as JsonObject;
                        // A status of 1 leads to building the view, 800 to the deleted-post dialog
                        // and any other value to the service error dialog. A missing status makes
                        // the cast throw and lands in the catch below.
                        int status = (int)jObject[MessageKey.Status];
                        if (status == 1) {
                            JsonObject momentObj = CommonUtil.GetJsonObjectFromJson(jObject, MessageKey.Note);
                            // Even on success, an account without moments enabled sees the no-post
                            // dialog. The text is chosen by whether the notification's room ID is
                            // a moment room.
                            if (!ConstantUtil.EnableMoment(DataManager.GetInstance().GetAccount())) {
                                DispatcherUtil.BeginInvoke(() => {
                                    if (progressDialog != null) {
                                        progressDialog.Close();
                                    }
                                    if (CommonUtil.IsMomentRoomId(roomId)) {
                                        ShowNoPostDialog(true);
                                    } else {
                                        ShowNoPostDialog(false);
                                    }
                                }, 0);
                                return;
                            }
                            // The post itself is always entry 0, so index 0 opens the detail at
                            // the post.
                            var momentDetailList = new System.Collections.ObjectModel.ObservableCollection<MomentDetailData>();
                            MomentData momentData = new MomentData(momentObj);
                            momentDetailList.Add(new MomentDetailData(momentData));
                            // With no reply ID, all the replies embedded in the note are laid out
                            // here. Each valid reply is followed by its valid refer replies when
                            // ShowReply is set, and the view opens at the post.
                            if (replyId == 0) {
                                JsonArray jArray = momentObj[MessageKey.Replies] as JsonArray;
                                for (int i = 0; i < jArray.Count; i++) {
                                    JsonObject replyJObject = jArray[i] as JsonObject;
                                    MomentReplyData replyData = new MomentReplyData(replyJObject, momentData.RoomId);
                                    if (replyData.IsValid) {
                                        MomentDetailData momentDetail = new MomentDetailData(replyData, momentData.RoomId);
                                        momentDetailList.Add(momentDetail);
                                        if (replyJObject[MessageKey.Refers] != null && momentDetail.ShowReply) {
                                            MomentDetailData lastMomentDetail = null;
                                            JsonArray referReplies = replyJObject[MessageKey.Refers] as JsonArray;
                                            for (int j = 0; j < referReplies.Count; j++) {
                                                JsonObject referReplyJObject = referReplies[j] as JsonObject;
                                                MomentReplyData referReplyData = new MomentReplyData(referReplyJObject, momentData.RoomId);
                                                if (referReplyData.IsValid) {
                                                    referReplyData.ReferReplyId = replyData.ReplyId;
                                                    lastMomentDetail = new MomentDetailData(referReplyData, momentData.RoomId);
                                                    momentDetailList.Add(lastMomentDetail);
                                                }
                                            }
                                            // The last shown refer reply carries the count of
                                            // older ones not returned. For example, a ReferCount
                                            // of 5 with 2 refers returned shows 3 older.
                                            if (lastMomentDetail != null && replyData.ReferCount > referReplies.Count) {
                                                lastMomentDetail.SetOlderCountText(replyData.ReferCount - referReplies.Count);
                                            }
                                        }
                                    }
                                }
                                DispatcherUtil.BeginInvoke(() => {
                                    if (progressDialog != null) {
                                        progressDialog.Close();
                                    }
                                    MomentDetailWindow.GetInstance().LoadMomentDetail(momentDetailList, 0, false);
                                }, 0);
                            } else {
                                // A reply target needs a server fetch of replies around it, and
                                // that fetch continues the chain.
                                GetReplies(momentDetailList, momentData.RoomId, noteId, replyId, referReplyId);
                            }
                        } else if (status == 800) {
                            DispatcherUtil.BeginInvoke(() => {
                                if (progressDialog != null) {
                                    progressDialog.Close();
                                }
                                // 點進來的貼文被刪除了
                                if (CommonUtil.IsMomentRoomId(roomId)) {
                                    ShowNoPostDialog(true);
                                } else {
                                    ShowNoPostDialog(false);
                                }
                            }, 0);
                        } else {
                            DispatcherUtil.BeginInvoke(() => {
                                if (progressDialog != null) {
                                    progressDialog.Close();
                                }
                                ShowServiceErrorDialog();;
                            }, 0);
                        }
                    } catch (Exception) {
                        DispatcherUtil.BeginInvoke(() => {
                            if (progressDialog != null) {
                                progressDialog.Close();
                            }
                            ShowServiceErrorDialog();;
                        }, 0);
                    }
                }, (Exception e) => {
                    DispatcherUtil.BeginInvoke(() => {
                        if (progressDialog != null) {
                            progressDialog.Close();
                        }
                        ShowServiceErrorDialog();;
                    }, 0);
                }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), noteId);
            });
            ShowProgressDialog();
        }

        /// <summary>
        /// Fetches replies around the anchor, which is the refer reply ID when it is set and the
        /// reply ID otherwise. index records where the detail window should open and stays 0, at
        /// the post, if the target is not found.
        /// </summary>
        private void GetReplies(System.Collections.ObjectModel.ObservableCollection<MomentDetailData> momentDetailList, String roomId, long noteId, long replyId, long referReplyId) {
            AccountManager.GetInstance().GetMidReplyList((object data) => {
                try {
                    JsonObject jObject = data as JsonObject;
                    int status = (int)jObject[MessageKey.Status];
                    if (status == 1) {
                        int index = 0;
                        JsonArray replies = jObject[MessageKey.Replies] as JsonArray;
                        for (int i = 0; i < replies.Count; i++) {
                            JsonObject replyJObject = replies[i] as JsonObject;
                            MomentReplyData replyData = new MomentReplyData(replyJObject, roomId);
                            if (replyData.IsValid) {
                                MomentDetailData momentDetail = new MomentDetailData(replyData, roomId);
                                // The count is checked before Add, so only the first valid reply,
                                // the one right after the post, receives the newer-count text from
                                // the response.
                                if (momentDetailList.Count == 1) {
                                    // 只有原貼文
                                    momentDetail.SetNewerCountText(CommonUtil.GetIntFromJson(jObject, MessageKey.NewFromReplyIdCnt, 0));
                                }
                                momentDetailList.Add(momentDetail);
                                // Without a refer target, the row matching replyId becomes the
                                // open position and its refer replies follow it as usual.
                                if (referReplyId == 0) {
                                    if (replyData.ReplyId == replyId) {
                                        index = momentDetailList.Count - 1;
                                    }
                                    if (momentDetail.ShowReply) {
                                        AddRefferReplies(momentDetailList, replyJObject, replyData, roomId);
                                    }
                                } else {
                                    // With a refer target, the matching reply gets the open
                                    // position and its refer replies are skipped here, because
                                    // GetReferReplies inserts them right after it.
                                    if (replyData.ReplyId == referReplyId) {
                                        index = momentDetailList.Count - 1;
                                    } else if (momentDetail.ShowReply) {
                                        AddRefferReplies(momentDetailList, replyJObject, replyData, roomId);
                                    }
                                }
                            }
                        }
                        if (referReplyId == 0) {
                            DispatcherUtil.BeginInvoke(() => {
                                if (progressDialog != null) {
                                    progressDialog.Close();
                                }
                                MomentDetailWindow.GetInstance().LoadMomentDetail(momentDetailList, index, false);
                            }, 0);
                        } else {
                            // index is passed on as the parent row's position, which is where the
                            // refer replies are spliced in.
                            GetReferReplies(momentDetailList, roomId, noteId, replyId, referReplyId, index);
                        }
                    } else {
                        DispatcherUtil.BeginInvoke(() => {
                            if (progressDialog != null) {
                                progressDialog.Close();
                            }
                            ShowServiceErrorDialog();;
                        }, 0);
                    }
                } catch (Exception) {
                    DispatcherUtil.BeginInvoke(() => {
                        if (progressDialog != null) {
                            progressDialog.Close();
                        }
                        ShowServiceErrorDialog();;
                    }, 0);
                }
            }, (Exception e) => {
                DispatcherUtil.BeginInvoke(() => {
                    if (progressDialog != null) {
                        progressDialog.Close();
                    }
                    ShowServiceErrorDialog();;
                }, 0);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), noteId, 1, referReplyId == 0 ? replyId : referReplyId);
        }

        /// <summary>
        /// Appends a reply's embedded refer replies right after it, tagging each with the parent's
        /// ReplyId. The last valid one shows how many older refers the parent has beyond those
        /// returned; with no valid refer nothing is tagged.
        /// </summary>
        private void AddRefferReplies(System.Collections.ObjectModel.ObservableCollection<MomentDetailData> momentDetailList, JsonObject jObject, MomentReplyData replyData, String roomId) {
            if (jObject[MessageKey.Refers] != null) {
                MomentDetailData lastMomentDetail = null;
                JsonArray referReplies = jObject[MessageKey.Refers] as JsonArray;
                for (int j = 0; j < referReplies.Count; j++) {
                    JsonObject referReplyJObject = referReplies[j] as JsonObject;
                    MomentReplyData referReplyData = new MomentReplyData(referReplyJObject, roomId);
                    if (referReplyData.IsValid) {
                        referReplyData.ReferReplyId = replyData.ReplyId;
                        lastMomentDetail = new MomentDetailData(referReplyData, roomId);
                        momentDetailList.Add(lastMomentDetail);
                    }
                }
                if (lastMomentDetail != null && replyData.ReferCount > referReplies.Count) {
                    lastMomentDetail.SetOlderCountText(replyData.ReferCount - referReplies.Count);
                }
            }
        }

        /// <summary>
        /// Inserts the fetched refer replies directly after the parent row, in response order. For
        /// a parent at index 3 they go to 4, 5 and so on, pushing later replies down.
        /// </summary>
        private void GetReferReplies(System.Collections.ObjectModel.ObservableCollection<MomentDetailData> momentDetailList, String roomId, long noteId, long replyId, long referReplyId, int referReplyIndex) {
            AccountManager.GetInstance().GetReferReplyList((object data) => {
                try {
                    JsonObject jObject = data as JsonObject;
                    int status = (int)jObject[MessageKey.Status];
                    if (status == 1) {
                        int index = 0;
                        int position = referReplyIndex + 1;
                        bool first = true;
                        MomentDetailData lastMomentDetail = null;
                        JsonArray replies = jObject[MessageKey.Replies] as JsonArray;
                        for (int i = 0; i < replies.Count; i++) {
                            JsonObject replyJObject = replies[i] as JsonObject;
                            MomentReplyData replyData = new MomentReplyData(replyJObject, roomId);
                            if (replyData.IsValid) {
                                replyData.ReferReplyId = referReplyId;
                                lastMomentDetail = new MomentDetailData(replyData, roomId);
                                if (first) {
                                    // The first inserted refer reply shows the newer count and the
                                    // last one the older count, both read from the response's
                                    // counters.
                                    lastMomentDetail.SetNewerCountText(CommonUtil.GetIntFromJson(jObject, MessageKey.NewFromReplyIdCnt, 0));
                                    first = false;
                                }
                                momentDetailList.Insert(position, lastMomentDetail);
                                position++;
                            }
                            if (replyData.ReplyId == replyId) {
                                index = position;
                            }
                        }
                        // If no refer reply was valid, no older-count text is set.
                        if (lastMomentDetail != null) {
                            lastMomentDetail.SetOlderCountText(CommonUtil.GetIntFromJson(jObject, MessageKey.OldFromReplyIdCnt, 0));
                        }
                        DispatcherUtil.BeginInvoke(() => {
                            if (progressDialog != null) {
                                progressDialog.Close();
                            }
                            MomentDetailWindow.GetInstance().LoadMomentDetail(momentDetailList, index, false);
                        }, 0);
                    } else {
                        DispatcherUtil.BeginInvoke(() => {
                            if (progressDialog != null) {
                                progressDialog.Close();
                            }
                            ShowServiceErrorDialog();;
                        }, 0);
                    }
                } catch (Exception) {
                    DispatcherUtil.BeginInvoke(() => {
                        if (progressDialog != null) {
                            progressDialog.Close();
                        }
                        ShowServiceErrorDialog();;
                    }, 0);
                }
            }, (Exception e) => {
                DispatcherUtil.BeginInvoke(() => {
                    if (progressDialog != null) {
                        progressDialog.Close();
                    }
                    ShowServiceErrorDialog();;
                }, 0);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), noteId, replyId, 1, referReplyId);
        }

        /// <summary>
        /// DragMove throws when the left button is no longer pressed. The exception is logged
        /// instead of escaping the handler.
        /// </summary>
        private void gridMain_MouseDown(object sender, MouseButtonEventArgs e) {
            try {
                if (e.ChangedButton == MouseButton.Left) this.DragMove();
            } catch (Exception ex) {
                LogUtil.GetInstance().Debug(typeof(MainWindow), ex.StackTrace);
            }
        }

        /// <summary>
        /// Every activation of this window clears the main menu's unread badge, including the one
        /// that Show causes.
        /// </summary>
        private void Notification_Activated(object sender, EventArgs e) {
            WeakReferenceMessenger.Default.Send(new MainMenuAction() { Type = MainMenuActionType.SetNotiStutas, Param = false });
        }

        /// <summary>
        /// Modal, so the caller blocks here. The field is set before ShowDialog so that callbacks
        /// run from the dialog's message loop can close it.
        /// </summary>
        private void ShowProgressDialog() {
            progressDialog = new ProgressDialog();
            progressDialog.Owner = DialogUtil.FindOwnerWindow(this);
            progressDialog.ShowDialog();
        }

        /// <summary>
        /// is_moment chooses between the deleted-moment text and the general no-post text.
        /// </summary>
        private void ShowNoPostDialog(bool is_moment) {
            Window customDialog = new SingleCustomDialog() { 
                Title = "", 
                WindowStartupLocation = WindowStartupLocation.CenterOwner, 
                Text = is_moment ? (string)Application.Current.Resources[LanguageKey.MsgMomentIsDeleted] : (string)Application.Current.Resources[LanguageKey.NoPostDialogText]
            };
            customDialog.Owner = DialogUtil.FindOwnerWindow(this);
            customDialog.ShowDialog();
        }

        private void ShowNoMsg() {
            Window customDialog = new SingleCustomDialog() { Title = "", WindowStartupLocation = WindowStartupLocation.CenterOwner, Text = (string)Application.Current.Resources[LanguageKey.ChatMessageNoExist] };
            customDialog.Owner = DialogUtil.FindOwnerWindow(this);
            customDialog.ShowDialog();
        }

        /// <summary>
        /// Closing, not hiding, so OnClosed unregisters the events and clears the shared instance.
        /// </summary>
        private void OnEventCloseInstance() {
            if (instance != null) {
                instance.Close();
            }
        }

        /// <summary>
        /// EditMode is set directly as well as through SetEditMode; the click and key handlers read
        /// the property to choose their behaviour.
        /// </summary>
        private void BtnEdit_Click(object sender, RoutedEventArgs e) {
            viewModel.EditMode = true;
            viewModel.SetEditMode(true);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) {
            viewModel.SetEditMode(false);
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e) {
            // When every row counts as selected, one bulk delete clears the store and the list.
            // Otherwise each checked row is deleted by ID.
            if (viewModel.SelectedCount == viewModel.NotificationList.Count) {
                DBManager.GetInstance().DeleteAllNotificationMsg();
                viewModel.NotificationList.Clear();
            } else {
                var notificationList = viewModel.NotificationList;
                // Walks backward so RemoveAt does not shift rows not yet visited. With rows 1 and
                // 3 of 5 checked, 3 is removed before 1.
                for (int i = notificationList.Count - 1; i >= 0; i--) {
                    if (notificationList[i].IsChecked) {
                        DBManager.GetInstance().DeleteNotificationMsgById(notificationList[i].ID);
                        notificationList.RemoveAt(i);
                    }
                }
                viewModel.NotificationList = notificationList;
            }
            // Plays the window's close-alert storyboard after deleting, then leaves edit mode.
            Storyboard storyboard = (Storyboard)FindResource("CloseAlertMessage");
            storyboard.Begin();
            viewModel.SetEditMode(false);
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e) {
            foreach (var notification in viewModel.NotificationList) {
                notification.IsChecked = true;
            }
            viewModel.BtnDeleteEnabled = true;
            // Setting the count to the full list size makes the next delete take the delete-all
            // path.
            viewModel.SelectedCount = viewModel.NotificationList.Count;
        }

        /// <summary>
        /// The menu is suppressed in edit mode and when the event source is not a FrameworkElement.
        /// It is otherwise built on first opening and kept on the element, so later openings reuse
        /// it.
        /// </summary>
        private void Notification_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
            FrameworkElement element = e.Source as FrameworkElement;
            if (element == null || viewModel.EditMode) {
                e.Handled = true;
                return;
            }
            if (element.ContextMenu != null) {
                element.ContextMenu.IsOpen = true;
            } else {
                NotificationMsgData notiData = (sender as Grid).DataContext as NotificationMsgData;

                ContextMenu contextMenu = new ContextMenu();

                MenuItem deleteItem = new MenuItem();
                // The handler captures the row's item when the menu is built. It deletes that item
                // from the store and the list, then plays the same storyboard as the bulk delete.
                deleteItem.Click += (a, eventArgs) => {
                    DBManager.GetInstance().DeleteNotificationMsgById(notiData.ID);
                    viewModel.NotificationList.Remove(notiData);
                    Storyboard sb = (Storyboard)FindResource("CloseAlertMessage");
                    sb.Begin();
                };
                deleteItem.Header = ((string)Application.Current.Resources[LanguageKey.ChatMessageNoExist]).ToString();
                contextMenu.Items.Add(deleteItem);

                element.ContextMenu = contextMenu;
                element.ContextMenu.IsOpen = true;
            }
        }
    }
}
