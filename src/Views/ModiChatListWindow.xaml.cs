/*
 * A modal window lets the user pick chat rooms from a collection handed in by the caller, then
 * either bulk-delete them or bulk-mark them read, depending on the mode passed to the constructor.
 * Row clicks and the select-all button flip each room's IsSelected flag and keep the view model's
 * SelectCount in step. OK asks for confirmation, and on Yes it queues background work and opens a
 * modal progress dialog. Deletion is sent as a MainMenuAction, and the window waits for the MQTT
 * finish-delete event to close the progress dialog, record the result in Count and close itself.
 * Read marking runs SendReadMessage on a pool thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Util.NewMvvmAction;
using LorraRex.ViewModel;

namespace LorraRex.Views
{
    public partial class ModiChatListWindow : Window
    {
        /// <summary>
        /// The enum value is cast to int and passed to the view model as its WorkType, which
        /// btnOK_Click compares against EDIT to choose between the delete and read branches.
        /// </summary>
        public enum MODI_CHATLIST_TYPE
        {
            EDIT = 0,      // チャットルーム一括削除
            READ = 1,      // 一括既読
        }

        /// <summary>
        /// Stays 0 unless a delete finishes: 1 when the finish event reports success, -1 when it
        /// reports failure. It is public, so the creator of the window can read it after the window
        /// closes.
        /// </summary>
        public int Count { get; set; } = 0;

        ModiChatListWindowViewModel viewModel;
        /// <summary>
        /// Non-null only while the progress dialog is open. Window_KeyDown checks it to ignore Ctrl
        /// shortcuts during processing.
        /// </summary>
        private Window progressDialog = null;
        /// <summary>
        /// Guards btnSelectAll_Click against re-entry while a select-all pass is still running.
        /// </summary>
        private bool buzy = false; // 重複処理抑制

        public ModiChatListWindow(MODI_CHATLIST_TYPE type, ObservableCollection<CompoundChatRoom> chatList)
        {
            // Runs before InitializeComponent, so it takes effect before the XAML is loaded.
            LanguageUtil.SetLanguage();
            InitializeComponent();
            this.viewModel = new ModiChatListWindowViewModel((int)type);
            this.DataContext = this.viewModel;
            // The window works on the caller's collection itself, so selection changes are visible
            // to the caller; Window_Closed clears them again for that reason.
            this.viewModel.ChatList = chatList;
            // Both calls come after ChatList is assigned.
            this.viewModel.SetDescriptions();
            this.viewModel.SetSort();

            RegisterHandler();
        }

        private void RegisterHandler()
        {
            // Subscribes to a singleton event, which keeps this window referenced until
            // UnregisterHandler runs in Window_Closed.
            MqttEvent.GetInstance().OnFinishDeleteRooms += new MqttEvent.FinishDeleteRoomsHandler(OnFinishDeleteRooms);
        }

        private void UnregisterHandler()
        {
            // A new delegate built from the same method still removes the earlier one, because
            // delegate equality compares target and method.
            MqttEvent.GetInstance().OnFinishDeleteRooms -= new MqttEvent.FinishDeleteRoomsHandler(OnFinishDeleteRooms);
        }

        // トーク削除終了
        private void OnFinishDeleteRooms(bool done)
        {
            // The event may be raised off the window's thread, so all UI work (closing dialogs,
            // setting Count, closing the window) goes through DispatcherUtil.BeginInvoke.
            DispatcherUtil.BeginInvoke(() =>
            {
                // 処理中画面を閉じる
                CloseProgressDialog();
                if (done)
                {
                    Count = 1;
                }
                else
                {
                    Count = -1;
                }
                LogUtil.GetInstance().Debug(typeof(ModiChatListWindow), "トーク削除終了 - result = " + done);

                // チャット編集画面を閉じる
                this.Close();
            });
        }

        #region XamlEvents

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Close this window
            this.Close();
        }


        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // 選択数取得
            List<CompoundChatRoom> rooms = new List<CompoundChatRoom>();
            // Selection is read from IsSelected on the full collection, not the filtered view, so
            // rooms hidden by the search text but still checked are included.
            foreach (CompoundChatRoom c in this.viewModel.ChatList)
            {
                if (c.IsSelected)
                {
                    rooms.Add(c);
                }
            }
            // Nothing selected means no dialog and no action.
            if (rooms.Count <= 0)
            {
                return;
            }

            // 削除確認画面
            if (this.viewModel.WorkType == (int)MODI_CHATLIST_TYPE.EDIT)
            {
                CustomDialog dialog = new CustomDialog();
                dialog.DialogMessage = Application.Current.Resources["Chatlist_Delete_Confirm"].ToString();
                dialog.Button1Label = Application.Current.Resources["Common_Cancel"].ToString();
                dialog.Button2Label = Application.Current.Resources["Common_BulkDelete"].ToString();
                // Runs when the user confirms. The rooms list is captured by the closure and later
                // handed on as the action's Param.
                dialog.Button2Click = (obj, ea) =>
                {
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        // Joining the current thread with a timeout blocks this pool thread for
                        // one second. This gives ShowProgressDialog, which is called right after
                        // queuing, time to open before the delete request goes out.
                        Thread.CurrentThread.Join(1000);
                        WeakReferenceMessenger.Default.Send<MainMenuAction>(
                            new MainMenuAction { Type = MainMenuActionType.DeleteChatFromModiWindow, Param = rooms });
                    });

                    // 処理中画面を開く
                    ShowProgressDialog();
                };
                dialog.SetBtnStyle(1);
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dialog.ResizeMode = ResizeMode.NoResize;
                dialog.Owner = DialogUtil.FindOwnerWindow(this);
                dialog.ShowDialog();
            }
            else
            {
                // 一括既読処理
                CustomDialog dialog = new CustomDialog();
                dialog.DialogMessage = Application.Current.Resources["Chatlist_SendRead_Confirm"].ToString();
                dialog.Button1Label = Application.Current.Resources["Common_No"].ToString();
                dialog.Button2Label = Application.Current.Resources["Common_Yes"].ToString();
                dialog.Button2Click = (obj, ea) =>
                {
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        // The same one-second pause as the delete branch, before SendReadMessage
                        // runs on this pool thread.
                        Thread.CurrentThread.Join(1000);
                        SendReadMessage(rooms);
                    });

                    // 処理中画面を開く
                    ShowProgressDialog();
                };
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dialog.ResizeMode = ResizeMode.NoResize;
                dialog.Owner = DialogUtil.FindOwnerWindow(this);
                dialog.ShowDialog();
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // 検索部分でEnterを押したら検索文字をクリアしてもう一度検索させる
                IInputElement element = FocusManager.GetFocusedElement(this);
                // Enter in a focused search box that holds text only clears the search. Enter
                // anywhere else, including an empty search box, closes the window.
                if (element != null && element.IsKeyboardFocused && element is TextBox textBox && textBox.Text != "")
                {
                    viewModel.SearchText = "";
                }
                else
                {
                    // Close
                    btnClose_Click(sender, e);
                }
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // 処理中画面が開いてたらキー操作無効
                if (progressDialog != null)
                {
                    return;
                }

                if (e.Key == Key.B)
                {
                    // Close
                    btnClose_Click(sender, e);
                }
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException when the left button is not actually
            // pressed, so the exception is swallowed.
            try
            {
                // Draggable
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception)
            {
                // Unable to drag? Don't panick
            }
        }

        // 検索欄クリア Xボタンクリックイベント
        private void SearchText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            viewModel.SearchText = "";
        }
        #endregion

        #region OtherEvents
        private void Window_Closed(object sender, EventArgs e)
        {
            UnregisterHandler();
            // Clears the selection on the caller's shared collection, so the next window opened on
            // it starts with nothing checked.
            foreach (CompoundChatRoom room in viewModel.ChatList)
            {
                room.IsSelected = false;
            }
        }

        // 全選択
        private void btnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.buzy)
                {
                    return;
                }
                this.buzy = true;
                // With search text, only the items the filtered default view currently shows are
                // toggled. Rooms that are filtered out keep their state.
                if (viewModel.SearchText != "")
                {
                    //検索ボックスが空ではない時
                    bool isFilteredTargetSelected = true;//表示が全てチェックが入っているか
                    // This is the same default view the list is bound to, so enumerating it yields
                    // only the rows that pass the current filter.
                    CollectionView collectionView = (CollectionView)CollectionViewSource.GetDefaultView(viewModel.ChatList);
                    foreach (var item in collectionView)
                    {
                        CompoundChatRoom room = item as CompoundChatRoom;
                        if (!room.IsSelected)//フィルタリングされたアイテムの中にチェックされていないアイテムがあるか
                        {
                            isFilteredTargetSelected = false;
                            break;
                        }
                    }
                    // Example: 4 rows visible, 3 checked, so all 4 become checked. If all 4 were
                    // already checked, all 4 are unchecked instead.
                    if (!isFilteredTargetSelected)//全員チェックされているわけではなかった時
                    {
                        foreach (var item in collectionView)
                        {
                            CompoundChatRoom room = item as CompoundChatRoom;
                            room.IsSelected = true;
                        }
                    }
                    else//全てチェックが入っていた時は全て解除
                    {
                        foreach (var item in collectionView)
                        {
                            CompoundChatRoom room = item as CompoundChatRoom;
                            room.IsSelected = false;
                        }
                    }

                    // Recounted over the whole collection, because hidden rooms may still be
                    // selected.
                    this.viewModel.SelectCount = this.viewModel.ChatList.Count(row => row.IsSelected);
                }
                else
                {
                    // Example: 5 rooms with SelectCount 3 selects all and sets 5. Only when
                    // SelectCount equals 5 does it clear everything. This relies on SelectCount
                    // being kept accurate by row clicks.
                    if (viewModel.SelectCount == viewModel.ChatList.Count)
                    {
                        // 全解除
                        foreach (CompoundChatRoom room in viewModel.ChatList)
                        {
                            room.IsSelected = false;
                        }
                        viewModel.SelectCount = 0;
                    }
                    else
                    {
                        // 全選択
                        foreach (CompoundChatRoom room in viewModel.ChatList)
                        {
                            room.IsSelected = true;
                        }
                        viewModel.SelectCount = viewModel.ChatList.Count;
                    }
                }
            }
            catch
            {
                // On any failure, the selection and count are reset to empty, so the displayed
                // state stays consistent.
                this.buzy = false;
                if (this.viewModel.ChatList == null)
                {
                    this.Close();
                }
                foreach (CompoundChatRoom room in this.viewModel.ChatList)
                {
                    room.IsSelected = false;
                }
                this.viewModel.SelectCount = 0;
            }
            this.buzy = false;
        }
        // 1行クリック
        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // クリックしたCompoundChatRoom
            CompoundChatRoom d = (sender as Grid).DataContext as CompoundChatRoom;
            // The count is adjusted from the state before the toggle: a selected row lowers
            // SelectCount by one, an unselected row raises it by one.
            if (d.IsSelected)
            {
                viewModel.SelectCount--;
            }
            else
            {
                viewModel.SelectCount++;
            }
            d.IsSelected = !d.IsSelected;
        }
        #endregion

        private void ShowProgressDialog()
        {
            // The check prevents a second progress dialog. ShowDialog blocks the caller until
            // CloseProgressDialog closes it.
            if (this.progressDialog == null)
            {
                this.progressDialog = new ProgressDialog();
                this.progressDialog.Owner = this;
                this.progressDialog.ShowDialog();
            }
        }

        private void CloseProgressDialog()
        {
            if (this.progressDialog != null)
            {
                this.progressDialog.Close();
                // Resetting to null re-enables the Ctrl shortcuts in Window_KeyDown and lets a
                // later ShowProgressDialog open a new dialog.
                this.progressDialog = null;
            }
        }

        // 既読送信
        void SendReadMessage(List<CompoundChatRoom> roomList)
        {
            // 継続タスクなので止まらないように最後にメッセージを送る
            string account = DataManager.GetInstance().GetAccount();
            // These collect one-to-one account names and group IDs that were actually processed.
            // Skipped rooms are left out of the final MainMenuAction.
            List<string> readList = new List<string>();
            List<long> readGroupList = new List<long>();

            foreach (CompoundChatRoom c in roomList)
            {
                // A room takes the one-to-one path only when it is not a group and has both a
                // ChatRoom and a Contact. Otherwise it is treated as a group if GroupInfo is set,
                // and ignored if not.
                if (c.Type != LorraRex.DB.Data.CompoundChatRoom.CHATROOM_GROUP && c.ChatRoom != null && c.ChatRoom.Contact != null)
                {
                    //メッセージIDはなし
                    if (c.ChatRoom.Contact.IsSecretBase())
                    {
                        continue;
                    }

                    Message message = DBManager.GetInstance().GetLastUnreadMessage(c.ChatRoom.ID);  // 一番最後の未読メッセージ
                    // The read time is the later of the last unread message's server time and now.
                    // Example: last unread at 1000 with now at 5000 gives 5000. With no unread
                    // message, 0 is compared, so the result is now.
                    long receiveTime = (message == null) ? 0 : message.ServerTime;
                    long sendTime = TimeUtil.GetCurrentMilliseconds();
                    if (sendTime > receiveTime)
                    {
                        receiveTime = sendTime;
                    }
                    SyncManager.GetInstance().UpdateBurnTime(c.ChatRoom.AccountName, c.ChatRoom.AccountName, receiveTime);
                    DBManager.GetInstance().UpdateSelfMessageRead(c.ChatRoom.AccountName, receiveTime);
                    //既読送信
                    if (!c.ChatRoom.Contact.NoRead)
                    {
                        JsonObject msg = new JsonObject {
                            ["userId"] = account,
                            ["nickname"] = DataManager.GetInstance().GetSetting(SettingKeys.Nickname),
                            ["type"] = (int)LorraRex.Util.Constants.ReadStatus.READ,
                            ["messageType"] = LorraRex.Util.Constants.MessageType.ONE_TO_ONE_CHAT_READ,
                            ["timestamp"] = receiveTime,
                            ["to"] = c.ChatRoom.AccountName,
                            ["date"] = TimeUtil.GetCurrentMilliseconds(),
                            ["uuid"] = DataManager.GetInstance().GetSetting(SettingKeys.UUID)
                        };
                        // The notice is keyed by the "user/" path plus the peer account name,
                        // together with the read time and the serialized JSON.
                        ReadManager.GetInstance().SetRead($@"user/{c.ChatRoom.AccountName}", receiveTime, msg.ToRelaxedJson());
                    }
                    readList.Add(c.ChatRoom.AccountName);
                }
                else if (c.GroupInfo != null)
                {
                    // Groups with an Invite relation are skipped entirely and are not added to
                    // readGroupList.
                    if (c.GroupInfo.Relation == (int)LorraRex.Util.ConstantUtil.GroupRelation.Invite)
                    {
                        continue;   // 招待中はスキップ
                    }

                    GroupMessage message = DBManager.GetInstance().GetLastUnreadGroupMessage(c.GroupInfo);  // 一番最後の未読メッセージ
                    long receiveTime = (message == null) ? 0 : message.ServerTime;
                    long sendTime = TimeUtil.GetCurrentMilliseconds();
                    if (sendTime > receiveTime)
                    {
                        receiveTime = sendTime;
                    }
                    DBManager.GetInstance().UpdateGroupBurnTime(c.GroupInfo.ID, receiveTime, true);
                    // This user name is used both for marking own messages read and as the
                    // notice's userId.
                    string userId = CommonUtil.GetMyUserName(c.GroupInfo.ID);
                    DBManager.GetInstance().UpdateSelfGroupMessageRead(c.GroupInfo.ID, receiveTime, userId);
                    if (!c.GroupInfo.NoRead)
                    {
                        // Control message
                        string nickname = (c.GroupInfo.GroupType == (int)LorraRex.Util.ConstantUtil.GroupType.GROUP) ? userId : DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                        JsonObject msg = new JsonObject {
                            ["userId"] = userId,
                            ["nickname"] = nickname,
                            ["type"] = (int)LorraRex.Util.Constants.ReadStatus.READ,
                            ["messageType"] = LorraRex.Util.Constants.MessageType.GROUP_READ,
                            ["timestamp"] = receiveTime,
                            ["to"] = "",
                            ["date"] = TimeUtil.GetCurrentMilliseconds(),
                            ["uuid"] = DataManager.GetInstance().GetSetting(SettingKeys.UUID)
                        };
                        // The path prefix depends on GroupType: "groupchat/" for GROUP, "group/"
                        // otherwise.
                        string apiUrl = (c.GroupInfo.GroupType == (int)LorraRex.Util.ConstantUtil.GroupType.GROUP) ? $@"groupchat/{c.GroupInfo.ID}" : $@"group/{c.GroupInfo.ID}";
                        // The extra argument is true when the group has 100 or more members.
                        ReadManager.GetInstance().SetRead(apiUrl, receiveTime, msg.ToRelaxedJson(), c.GroupInfo.MemberCount >= 100);
                    }
                    readGroupList.Add(c.GroupInfo.ID);
                }
            }

            //チャットリストの室の既読を反映させる
            WeakReferenceMessenger.Default.Send<MainMenuAction>(
                new MainMenuAction { Type = MainMenuActionType.ReadChatroomsMessage, Param = readList, Param2 = readGroupList });

        }

        #region Window_Closing親ウィンドウ透過しないように
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Owner is dereferenced without a check, so the window must be shown with an Owner
            // set.
            this.Owner.Activate();
            this.Owner.Focus();
        }
        #endregion
    }
}
