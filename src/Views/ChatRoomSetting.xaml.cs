/*
 * Runs the settings window for a single chat room: the nickname and remark editors, tag membership
 * toggles, the message auto-delete timer, a custom wallpaper and history export. The static
 * instance and show fields keep at most one window open at a time; GetInstance replaces an
 * existing window, and OnClosed clears the fields again. Edits go to the server through
 * AccountManager callbacks, and on success are written to the local database and announced through
 * MqttEvent. Events that this window raised itself, tagged ChatromSetting, are ignored when they
 * come back, so that only edits made elsewhere update the open window. Every subscription made in
 * RegisterEvent is undone in UnregisterEvent when the window closes.
 */
using CefSharp;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for ChatRoomSetting.xaml
    /// </summary>
    public partial class ChatRoomSetting : Window,
        IRecipient<LorraRex.ViewModel.EditContactWindowViewModel.EditContactWindowAction>,
        IRecipient<AnonymousEditData.AnonymousDataFeeback>
    {
        private ThumbDatas Thumbs = new ThumbDatas();
        private ChatRoomSettingViewModel viewModel = null;
        private Window progressDialog;
        /// <summary>
        /// The single open settings window, or null when none is open; OnClosed resets it, so
        /// GetInstance creates a fresh window after a close.
        /// </summary>
        private static ChatRoomSetting instance = null;
        /// <summary>
        /// True once Show has been called on the current instance, so a later ShowWindow activates
        /// the window instead of calling Show again.
        /// </summary>
        private static bool show = false;

        /// <summary>
        /// Preset auto-delete times in milliseconds, matching the menu in BuildSelfMsgServiveMenu:
        /// 0, 12 hours (43,200,000), 1 day, 7 days, 15 days and 30 days. The 30-day entry uses a
        /// long literal because 2,592,000,000 does not fit in an int, while the 15-day value of
        /// 1,296,000,000 still does. Any stored value not in this list is treated as a custom time.
        /// </summary>
        private List<long> SelfMsgServiveList = new List<long> { 0L, 12 * 3600 * 1000, 24 * 3600 * 1000, 7 * 24 * 3600 * 1000, 15 * 24 * 3600 * 1000, 30L * 24 * 3600 * 1000, -1L };
        /// <summary>
        /// Set to 3 when the chat room's Type is 2 and to 0 otherwise; GetSyncDeleteCharoomName
        /// uses it to pick the sync name prefix.
        /// </summary>
        private int CompoundContactType = 0;

        /// <summary>
        /// Builds the window for one chat room by copying the contact's thumbnail, name, read, mute
        /// and auto-delete settings into a fresh view model, then subscribing to events and filling
        /// the two editors.
        /// </summary>
        public ChatRoomSetting(ChatRoom chatRoom)
        {
            if (chatRoom == null || chatRoom.Contact == null)
            {
                instance.Close();
                return;
            }

            InitializeComponent();

            CompoundContactType = ((chatRoom.Type == 2) ? 3 : 0);

            viewModel = new ChatRoomSettingViewModel(chatRoom);
            DataContext = viewModel;

            // GroupThumb has to be set before SetThumbPic runs, because SetThumbPic reads it to
            // decide how to load the picture.
            viewModel.GroupThumb = viewModel.ContactInfo.ThumbPath;
            viewModel.GroupName = viewModel.ContactInfo.GetDisplayName();
            DataContext = viewModel;

            viewModel.ThumbBmp = SetThumbPic();

            // SendRead is the inverse of the contact's NoRead flag.
            viewModel.SendRead = !viewModel.ContactInfo.NoRead;
            // 不接收通知
            viewModel.NoNotification = viewModel.ContactInfo.Mute;

            viewModel.PaintBackground();

            viewModel.MsgServiveValue = viewModel.ContactInfo.MsgDeleteSec;
            // A delete time outside the presets is shown as custom: SelfMsgServiveValue becomes -1
            // and the display text is built from the raw value. For example, 3,600,000 (one hour)
            // is not in the list, so it is shown by name as a custom time, while 43,200,000
            // selects the 12-hour preset and leaves the text empty.
            if (!SelfMsgServiveList.Contains(viewModel.ContactInfo.MsgDeleteSec))
            {
                viewModel.SelfMsgServiveValue = -1L;
                viewModel.MsgDeleteTimeDisplay = MessageDateTimeConverter.GetCustomTimeName(viewModel.ContactInfo.MsgDeleteSec);
            }
            else
            {
                viewModel.SelfMsgServiveValue = viewModel.ContactInfo.MsgDeleteSec;
                viewModel.MsgDeleteTimeDisplay = "";
            }

            // Subscriptions come before the editors are filled, so a nickname or remark change
            // raised while the window opens still reaches it.
            RegisterEvent();
            SetFriendData();
            SetNoteData();
        }

        /// <summary>
        /// Hooks nickname, remark, language-change and logout events on the MqttEvent singleton.
        /// The singleton holds delegates to this window until UnregisterEvent removes them.
        /// </summary>
        private void RegisterEvent()
        {
            MqttEvent.GetInstance().OnNickNameChange += OnNickNameChange;
            MqttEvent.GetInstance().OnRemarkChange += OnRemarkChange;
            MqttEvent.GetInstance().OnChangeLanguage += OnEventCloseInstance;
            MqttEvent.GetInstance().OnDoLogout += OnEventCloseInstance;

            // RegisterAll subscribes this window to both message types it implements IRecipient
            // for: EditContactWindowAction and AnonymousDataFeeback.
            WeakReferenceMessenger.Default.RegisterAll(this);
        }

        /// <summary>
        /// Must mirror RegisterEvent exactly. A handler left attached would keep the closed window
        /// reachable from the singleton and still fire its handlers.
        /// </summary>
        private void UnregisterEvent()
        {
            MqttEvent.GetInstance().OnNickNameChange -= OnNickNameChange;
            MqttEvent.GetInstance().OnRemarkChange -= OnRemarkChange;
            MqttEvent.GetInstance().OnChangeLanguage -= OnEventCloseInstance;
            MqttEvent.GetInstance().OnDoLogout -= OnEventCloseInstance;

            WeakReferenceMessenger.Default.UnregisterAll(this);
        }

        /// <summary>
        /// Always builds a new window for the given chat room. An already open window is closed
        /// first, and its OnClosed runs before the new window is assigned. show is reset so the
        /// first ShowWindow on the new window calls Show.
        /// </summary>
        public static ChatRoomSetting GetInstance(ChatRoom chatRoom)
        {
            if (instance == null)
            {
                instance = new ChatRoomSetting(chatRoom);
                show = false;
            }
            else
            {
                instance.Close();
                instance = new ChatRoomSetting(chatRoom);
                show = false;
            }

            return instance;
        }

        public static void CloseInstance()
        {
            if (instance != null)
            {
                instance.Close();
            }
        }

        /// <summary>
        /// Sets Topmost briefly to pull the window in front. The deferred step then restores a
        /// minimized window, clears Topmost so the window does not stay above others, and gives it
        /// focus.
        /// </summary>
        public void ShowWindow()
        {
            Topmost = true;

            if (show)
            {
                Activate();
            }
            else
            {
                Show();
            }

            DispatcherUtil.BeginInvoke(() =>
            {
                if (this.WindowState == System.Windows.WindowState.Minimized)
                {
                    this.WindowState = System.Windows.WindowState.Normal;
                }
                Topmost = false;
                Focus();
            }, 0);

            show = true;
        }

        /// <summary>
        /// Cleans up in order: deletes the temporary thumbnail files, disposes both editors, drops
        /// both sets of subscriptions, and clears the static fields so GetInstance starts fresh.
        /// base.OnClosed runs last.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            DealWithLocalThumbs();
            FriendData.Dispose();
            NoteData.Dispose();
            UnregisterEvent();
            viewModel.UnregisterEvent();
            show = false;
            instance = null;
            base.OnClosed(e);
        }

        #region Person Data
        /// <summary>
        /// Sets up the nickname editor. Bot and secret-base contacts get SetCanEdit(false, false),
        /// all others get SetCanEdit(false, true). The OK handler sends the edited name to the
        /// server and applies it locally only when the server reports status 1.
        /// </summary>
        private void SetFriendData()
        {
            if (viewModel.ChatRoomInfo.Contact.IsBotAccount() || viewModel.ChatRoomInfo.Contact.IsSecretBase())
            {
                FriendData.SetCanEdit(false, false);
            }
            else
            {
                FriendData.SetCanEdit(false, true);
            }
            FriendData.SetBasicInfo(viewModel.ContactInfo);
            FriendData.SetContent(viewModel.ContactInfo.GetDisplayName());
            SetNameByFriend();

            FriendData.OkHandler += delegate (object? m, EventArgs n)
            {
                // Reloads the contact through CheckDBContact before the request, so the edit is
                // based on the stored record rather than on the view model's older copy.
                viewModel.ContactInfo = DataManager.GetInstance().CheckDBContact(viewModel.ContactInfo);
                // Passes the new name with a null remark and -1 for the remaining three settings;
                // SetNoteData makes the same call with the name and remark swapped.
                AccountManager.GetInstance().EditContactPersonalSetting(data =>
                {
                    JsonObject resultObj = data as JsonObject;
                    int status = (int)resultObj["status"];


                    // Only status 1 is treated as success. Any other status puts the editor back
                    // to the current display name without saving anything.
                    if (status == 1)
                    {
                        // Invoke waits for the UI update to finish before the database write, so
                        // the display name is already updated when the database and the name map
                        // are changed.
                        DispatcherUtil.Invoke(() =>
                        {
                            viewModel.ContactInfo.EditDisplayName = FriendData.GetControlContent();
                            viewModel.ContactInfo.NameForDisplay = viewModel.ContactInfo.GetDisplayName();
                            FriendData.SetContent(FriendData.GetControlContent());
                            SetNameByFriend();
                        });
                        DBManager.GetInstance().UpdateEditDisplayName(viewModel.ContactInfo, FriendData.GetControlContent());
                        DataManager.GetInstance().AddToEditDisplayNameMap(viewModel.ContactInfo.AccountName, viewModel.ContactInfo.EditDisplayName);
                        // The ChatromSetting source tag makes this window's own OnNickNameChange
                        // ignore the event, while other listeners apply the new name.
                        MqttEvent.GetInstance().DispatchNickNameChange(MqttEvent.MqttEventFrom.ChatromSetting, viewModel.ContactInfo);
                    }
                    else
                    {
                        FriendData.SetContent(viewModel.ContactInfo.GetDisplayName());
                    }
                }, e =>
                {
                    // A failed request restores the normal cursor, logs the account and the
                    // attempted name, shows the service error, and closes the settings window.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                        }
                        LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"Exception1: {e.Message}, editContactSettingAction: {viewModel.ContactInfo.AccountName} - {FriendData.GetControlContent()}");
                        ShowServiceErrorDialog(Resources["strErrorService"].ToString());
                        instance.Close();
                    }, 0);
                    // Runs right away on the callback's thread, not inside the deferred block, and
                    // puts the editor back to the last saved name.
                    FriendData.SetContent(viewModel.ContactInfo.GetDisplayName());
                }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), viewModel.ContactInfo.AccountName, FriendData.GetControlContent(), null, -1, -1, -1);
            };
        }

        /// <summary>
        /// Sets up the remark editor with the same request pattern as the nickname editor. Here the
        /// name argument is null and the remark text is sent instead.
        /// </summary>
        private void SetNoteData()
        {
            NoteData.SetBasicInfo(viewModel.ContactInfo);
            NoteData.SetCanEdit(false, true);
            NoteData.SetContent(viewModel.ContactInfo.Remark);
            NoteData.OkHandler += delegate (object? m, EventArgs n)
            {
                try
                {
                    viewModel.ContactInfo = DataManager.GetInstance().CheckDBContact(viewModel.ContactInfo);
                    AccountManager.GetInstance().EditContactPersonalSetting(data =>
                    {
                        JsonObject resultObj = data as JsonObject;
                        int status = (int)resultObj["status"];
                        // On status 1 the remark is saved to the database and to the contact
                        // cache, and the change is announced before the view model and editor are
                        // updated. Any other status leaves everything as it was, with no message.
                        if (status == 1)
                        {
                            // The text is read once and captured, so the deferred UI update shows
                            // the same value that was saved.
                            string Note = NoteData.GetControlContent();
                            DBManager.GetInstance().UpdateRemark(viewModel.ContactInfo, Note);
                            DataManager.GetInstance().SetContact(viewModel.ContactInfo.AccountName, viewModel.ContactInfo);

                            MqttEvent.GetInstance().DispatchRemarkChange(MqttEvent.MqttEventFrom.ChatromSetting, viewModel.ContactInfo);
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                viewModel.ContactInfo.Remark = Note;
                                NoteData.SetContent(Note);
                            }, 0);
                        }
                    }, e =>
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            Mouse.OverrideCursor = null;
                            ShowServiceErrorDialog("");
                        }, 0);
                    }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), viewModel.ContactInfo.AccountName, null, NoteData.GetControlContent(), -1, -1, -1);
                }
                catch (Exception)
                {
                    // Catches exceptions thrown while the request is being set up, for example
                    // from CheckDBContact, and reports them the same way as a failed request.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        Mouse.OverrideCursor = null;
                        ShowServiceErrorDialog("");
                    }, 0);
                }
            };
        }

        /// <summary>
        /// Only the GoChat action is handled: it closes the settings window, and every other action
        /// type is ignored.
        /// </summary>
        public void Receive(EditContactWindowViewModel.EditContactWindowAction action)
        {
            switch (action.Type)
            {
                case EditContactWindowViewModel.EditContactWindowActionType.GoChat:
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        instance.Close();
                    }, 0);
                    break;
            }
        }
        #endregion

        #region Self Methods
        /// <summary>
        /// Escape closes the window unless a TextBox has keyboard focus, so Escape inside a text
        /// field does not close it. Ctrl+W always closes it.
        /// </summary>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                var focusControl = System.Windows.Input.FocusManager.GetFocusedElement(this);
                if (focusControl != null)
                {
                    if (focusControl.IsKeyboardFocused && focusControl is TextBox)
                    {
                        return;
                    }
                }
                instance.Close();
            }
            else
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    if (e.Key == Key.W)
                    {
                        instance.Close();
                    }
                }
            }
        }

        /// <summary>
        /// After closing, disposes both editors, tells AnonymousMemberList to dispose through the
        /// messenger, then runs two blocking garbage collections with a finalizer wait in between.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            FriendData.Dispose();
            NoteData.Dispose();
            WeakReferenceMessenger.Default.Send(new AnonymousMemberList.AnonymousMemberListAction { Type = AnonymousMemberList.AnonymousMemberListActionType.Dispose });

            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForFullGCComplete();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            instance.Close();
        }

        /// <summary>
        /// An Apirequest feedback whose Param is the int 38 shows the nickname-duplicate notice.
        /// Any other Apirequest feedback, including a null or non-int Param, shows the generic
        /// service error.
        /// </summary>
        public void Receive(AnonymousEditData.AnonymousDataFeeback obj)
        {
            switch (obj.Type)
            {
                case AnonymousEditData.AnonymousDataFeebackType.Apirequest:
                    if (obj.Param != null && obj.Param is int && (int)obj.Param == 38)
                    {
                        ShowNicknameDuplicate();
                    }
                    else
                    {
                        ShowServiceErrorDialog("");
                    }
                    break;
            }
        }

        /// <summary>
        /// Deletes the original and compressed image files held by the nickname editor's thumbnail,
        /// each only if it exists.
        /// </summary>
        private void DealWithLocalThumbs()
        {
            if (File.Exists(FriendData.GetThumb().OriImgPath))
            {
                File.Delete(FriendData.GetThumb().OriImgPath);
            }

            if (File.Exists(FriendData.GetThumb().CompressImgPath))
            {
                File.Delete(FriendData.GetThumb().CompressImgPath);
            }
        }

        /// <summary>
        /// Shows a modal notice about a duplicate nickname, owned by the window DialogUtil finds
        /// for this one.
        /// </summary>
        private void ShowNicknameDuplicate()
        {
            Window dialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["strMsgBoxNotificationTitle"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["strMsgBoxPreFriendNicknameDuplicateInfo"].ToString()
            };

            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog().GetValueOrDefault();
        }

        /// <summary>
        /// ShowDialog blocks until the progress dialog closes; the reference is kept in
        /// progressDialog.
        /// </summary>
        private void ShowProgressDialog()
        {
            progressDialog = new ProgressDialog
            {
                Owner = this
            };
            progressDialog.ShowDialog();
        }
        #endregion

        /// <summary>
        /// Picks the avatar source from GroupThumb. A value starting with "pack:" is loaded as an
        /// application resource; an existing file path is read from disk; anything else, including
        /// null, gets an image generated by ImageUtil.getPhotoL from the display name and account
        /// name. Loaded images are cached in DataManager under the GroupThumb string and reused on
        /// later calls.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage SetThumbPic()
        {
            if (viewModel.GroupThumb != null && viewModel.GroupThumb.StartsWith("pack:"))
            {
                var imgBmp = DataManager.GetInstance().GetImage(viewModel.GroupThumb);
                if (imgBmp != null)
                {
                    return imgBmp;
                }
                else
                {
                    imgBmp = new System.Windows.Media.Imaging.BitmapImage();
                    try
                    {
                        imgBmp.BeginInit();
                        // With OnLoad the image data is read completely during EndInit, so nothing
                        // stays tied to the source after loading.
                        imgBmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        imgBmp.UriSource = new Uri("pack://application:,,,/" + viewModel.GroupThumb);
                        imgBmp.EndInit();
                        DataManager.GetInstance().AddImage(viewModel.GroupThumb, imgBmp);
                    }
                    catch (Exception ex)
                    {

                    }
                    return imgBmp;
                }

            }
            else if (viewModel.GroupThumb != null && File.Exists(viewModel.GroupThumb))
            {
                var imgBmp = DataManager.GetInstance().GetImage(viewModel.GroupThumb);
                if (imgBmp != null)
                {
                    return imgBmp;
                }
                else
                {
                    imgBmp = new System.Windows.Media.Imaging.BitmapImage();
                    try
                    {
                        // The stream is disposed right after EndInit; this only works because
                        // OnLoad has already read all of the data into memory.
                        using (FileStream stream = File.OpenRead(viewModel.GroupThumb))
                        {
                            imgBmp.BeginInit();
                            imgBmp.StreamSource = stream;
                            imgBmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            imgBmp.EndInit();
                        }
                        DataManager.GetInstance().AddImage(viewModel.GroupThumb, imgBmp);
                    }
                    catch (Exception ex)
                    {
                        // A file that fails to decode is deleted so it is not tried again, and the
                        // generated placeholder is returned instead.
                        DeleteFile(viewModel.GroupThumb);
                        return ImageUtil.getPhotoL(viewModel.ContactInfo.GetDisplayName(), viewModel.ChatRoomInfo.AccountName);
                    }
                    return imgBmp;
                }

            }
            else
            {
                return ImageUtil.getPhotoL(viewModel.ContactInfo.GetDisplayName(), viewModel.ChatRoomInfo.AccountName);
            }
        }

        /// <summary>
        /// Deletes a file and ignores any exception from File.Delete.
        /// </summary>
        private void DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Left-button presses on the grid drag the window. DragMove throws if the left button is
        /// no longer pressed, and that exception is swallowed here.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();

            }
            catch (Exception ex)
            {

            }
        }

        #region 自訂義時間
        /// <summary>
        /// Splits milliseconds into whole days, hours and minutes, dropping any leftover seconds.
        /// Example: 93,900,000 gives day 1 (86,400,000), leaving 7,500,000, which gives hour 2
        /// (7,200,000), leaving 300,000, which gives min 5. For -1 all three come out as 0, because
        /// integer division truncates toward zero.
        /// </summary>
        private void CustomTimeTrans(long customTime, out int day, out int hour, out int min)
        {
            day = (int)(customTime / (1000 * 24 * 3600));
            // The long casts keep day * 86,400,000 from overflowing int for large day counts.
            customTime -= (long)day * 1000 * 24 * 3600;
            hour = (int)(customTime / (1000 * 3600));
            customTime -= (long)hour * 1000 * 3600;
            min = (int)(customTime / (1000 * 60));
        }
        #endregion

        /// <summary>
        /// Adds the contact to the clicked tag. The wait cursor works as a busy flag: a click while
        /// another tag request is running is marked handled and dropped.
        /// </summary>
        private void Select_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
            {
                e.Handled = true;
                return;
            }
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            // The clicked Image's DataContext must be a TagData; any other value leaves tagData
            // null.
            var tagData = (sender as Image).DataContext as TagData;
            tagData.IsSelected = true;

            List<long> accountIds = new List<long>();
            List<int> kinds = new List<int>();

            accountIds.Add(viewModel.ContactInfo.UserId);
            kinds.Add(1);

            // The selection and member count are changed before the request is sent, so the UI
            // updates at once. On a non-1 status only IsSelected is set back.
            tagData.MemberCount++;

            // accountIds and kinds are parallel lists with one entry each: the contact's UserId
            // paired with kind 1.
            AccountManager.GetInstance().AddTagContact((data) =>
            {
                try
                {
                    JsonObject resultObj = data as JsonObject;
                    int status = int.Parse(resultObj["status"].ToString());
                    if (status == 1)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                            }
                            // The local tag membership is synced with the new count and a flag of
                            // 1 (0 on removal). If that sync fails, the user is asked to retry and
                            // the window closes.
                            if (!DBManager.GetInstance().SyncTagMember(tagData.TagId, tagData.TagName, viewModel.ContactInfo, tagData.MemberCount, 1))
                            {
                                ShowServiceErrorDialog(Resources["strErrorRetry"].ToString());
                                instance.Close();
                            }
                            else
                            {
                                MqttEvent.GetInstance().DispatchTagChange(MqttEvent.MqttEventFrom.ChatromSetting, tagData, viewModel.ContactInfo, true);
                            }
                        }, 0);
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                            }
                            LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"ErrorAddTagContact, Status: {status}, {tagData.TagId}, {viewModel.ContactInfo.UserId}");
                            ShowServiceErrorDialog($"{Resources["strErrorService"].ToString()}{status}");
                            tagData.IsSelected = false;
                        }, 0);
                    }
                }
                catch (Exception ex)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                        }
                        LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"Exception3: {ex.Message}, {tagData.TagId}, {viewModel.ContactInfo.UserId}");
                        ShowServiceErrorDialog(Resources["strErrorService"].ToString());
                        instance.Close();
                    }, 0);
                }
            }, error =>
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                    {
                        Mouse.OverrideCursor = null;
                    }
                    LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"Exception4: {error.Message}, {tagData.TagId}, {viewModel.ContactInfo.UserId}");
                    ShowServiceErrorDialog(Resources["strErrorService"].ToString());
                    instance.Close();
                }, 0);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), tagData.TagId, accountIds, kinds);
        }

        /// <summary>
        /// Removes the contact from the clicked tag, using the same busy-cursor guard and
        /// change-first pattern as Select_MouseLeftButtonDown.
        /// </summary>
        private void UnSelect_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
            {
                e.Handled = true;
                return;
            }
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            var tagData = (sender as Image).DataContext as TagData;
            // A tag with no members is left alone: the cursor is reset and nothing is changed or
            // sent.
            if(tagData.MemberCount <= 0)
            {
                Mouse.OverrideCursor = null;
                return;
            }
            tagData.IsSelected = false;

            List<long> accountIds = new List<long>();
            List<int> kinds = new List<int>();

            accountIds.Add(viewModel.ContactInfo.UserId);
            kinds.Add(1);

            tagData.MemberCount--;

            AccountManager.GetInstance().DeleteTagContact((data) =>
            {
                try
                {
                    JsonObject resultObj = data as JsonObject;
                    int status =  int.Parse(resultObj["status"].ToString());
                    // Both status 1 and status 800 are treated as success for a removal.
                    if (status == 1 || status == 800)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                            }
                            if (!DBManager.GetInstance().SyncTagMember(tagData.TagId, tagData.TagName, viewModel.ContactInfo, tagData.MemberCount, 0))
                            {
                                ShowServiceErrorDialog(Resources["strErrorRetry"].ToString() + status.ToString());
                                instance.Close();
                            }
                            else
                            {
                                MqttEvent.GetInstance().DispatchTagChange(MqttEvent.MqttEventFrom.ChatromSetting, tagData, viewModel.ContactInfo, false);
                            }
                        }, 0);
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                            }
                            LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"ErrorDeleteTagContact, Status: {status}, {tagData.TagId}, {viewModel.ContactInfo.UserId}");
                            ShowServiceErrorDialog(Resources["strErrorService"].ToString() + status.ToString());
                            tagData.IsSelected = true;
                        }, 0);
                    }
                }
                catch (Exception ex)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                        }
                        LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"Exception5: {ex.Message}, {tagData.TagId}, {viewModel.ContactInfo.UserId}");
                        ShowServiceErrorDialog(Resources["strErrorService"].ToString());
                        instance.Close();
                    }, 0);
                }
            }, error =>
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                    {
                        Mouse.OverrideCursor = null;
                    }
                    LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"Exceptionv6: {error.Message}, {tagData.TagId}, {viewModel.ContactInfo.UserId}");
                    ShowServiceErrorDialog(Resources["strErrorService"].ToString());
                    instance.Close();
                }, 0);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), tagData.TagId, accountIds, kinds);
        }

        /// <summary>
        /// Opens the tag creation dialog for this contact as a modal window.
        /// </summary>
        private void CreateTag_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new CreateTagWindow(viewModel.ContactInfo, null, true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = DialogUtil.FindOwnerWindow(this),
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// A non-empty message is shown in parentheses under the error, so "x" becomes "(x)";
        /// otherwise the second line is left blank.
        /// </summary>
        private void ShowServiceErrorDialog(string Msg = "")
        {
            Window dialog = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Sub2 = Msg != "" ? "(" + Msg + ")" : ""
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Builds a new auto-delete menu on every click and opens it on the clicked element.
        /// </summary>
        private void ImgSelfMsgServive_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement item = e.Source as FrameworkElement;
            item.ContextMenu = BuildSelfMsgServiveMenu();
            item.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Items follow the order of SelfMsgServiveList. Every timed item and the custom item go
        /// through ShowConfirmMsgServiveDialog first.
        /// </summary>
        private ContextMenu BuildSelfMsgServiveMenu()
        {
            ContextMenu cm = new ContextMenu();

            MenuItem menuItem = new MenuItem();
            menuItem.Header = Application.Current.Resources["strService_SelfCare"].ToString();
            menuItem.Click += delegate (object subsender, RoutedEventArgs sube)
            {
                // Choosing 0 applies at once, without the confirmation dialog.
                SetSelfMsgServive(0L);
            };
            cm.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = "12 " + Application.Current.Resources["strService_HourAfterRead"].ToString();
            menuItem.Click += delegate (object subsender, RoutedEventArgs sube)
            {
                ShowConfirmMsgServiveDialog(12 * 3600 * 1000);
            };
            cm.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = "1 " + Application.Current.Resources["strService_DayAfterRead"].ToString();
            menuItem.Click += delegate (object subsender, RoutedEventArgs sube)
            {
                ShowConfirmMsgServiveDialog(24 * 3600 * 1000);
            };
            cm.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = "1 " + Application.Current.Resources["strService_WeekAfterRead"].ToString();
            menuItem.Click += delegate (object subsender, RoutedEventArgs sube)
            {
                ShowConfirmMsgServiveDialog(7 * 24 * 3600 * 1000);
            };
            cm.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = "15 " + Application.Current.Resources["strService_DayAfterRead"].ToString();
            menuItem.Click += delegate (object subsender, RoutedEventArgs sube)
            {
                ShowConfirmMsgServiveDialog(15 * 24 * 3600 * 1000);
            };
            cm.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = "30 " + Application.Current.Resources["strService_DayAfterRead"].ToString();
            menuItem.Click += delegate (object subsender, RoutedEventArgs sube)
            {
                ShowConfirmMsgServiveDialog(30L * 24 * 3600 * 1000);
            };
            cm.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = Application.Current.Resources["strService_CustomTime"].ToString();
            menuItem.Click += delegate (object subsender, RoutedEventArgs sube)
            {
                // IntList is read after TimeDialog returns true, so the chosen time in
                // milliseconds comes back through its first element.
                var IntList = new List<long> { 0 };
                int Day = 0, Hour = 0, Min = 0;
                // The dialog is pre-filled with the current time only when the current setting is
                // custom (-1); otherwise it starts at 0 days, 0 hours and 0 minutes.
                if (viewModel.SelfMsgServiveValue == -1)
                {
                    CustomTimeTrans(viewModel.ContactInfo.MsgDeleteSec, out Day, out Hour, out Min);
                }
                // The 5-minute value passed here, 300,000 ms, matches the lower bound that
                // DoDeleteMessages accepts.
                TimeDialog customTime = new TimeDialog(IntList, Day, Hour, Min, 5 * 60 * 1000)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };
                customTime.Owner = DialogUtil.FindOwnerWindow(this);
                if (customTime.ShowDialog().GetValueOrDefault())
                {
                    ShowConfirmMsgServiveDialog(IntList[0]);
                }
            };
            cm.Items.Add(menuItem);
            return cm;
        }

        /// <summary>
        /// Applies an auto-delete time to the stored messages. A due date of at least 300,000 ms
        /// and below 40 × 365 days (1,261,440,000,000 ms) marks older messages and reloads the
        /// chat. Anything else, including 0 and -1, only dispatches a due-date change with false
        /// and -1.
        /// </summary>
        private void DoDeleteMessages(long chatroomId, long duedate)
        {
            if (duedate >= 5 * 60 * 1000 && duedate < 40L * 365 * 24 * 3600 * 1000)
            {
                // The cutoff is the current time minus the due date. With a 12-hour setting, refId
                // is now minus 43,200,000, and the same cutoff is passed to the sync manager.
                long refId = TimeUtil.GetCurrentMilliseconds() - duedate;

                // Returns the file-bearing messages affected by the new due date; their files are
                // handled on a thread-pool thread so the UI is not blocked.
                var fileMsgList = DBManager.GetInstance().UpdateMessageDuedate(chatroomId, duedate, refId);

                var syncDelName = GetSyncDeleteCharoomName();

                SyncManager.GetInstance().SetSyncDeletedChatroom(syncDelName, refId);

                if (fileMsgList.Count > 0)
                {
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        foreach (var file in fileMsgList)
                        {
                            CommonUtil.CheckDeleteFiles(file);
                        }
                    });
                }

                // Reloads the messages and raises the chat-loaded event so open views pick up the
                // change.
                MqttEvent.GetInstance().DispatchReloadMessages(viewModel.ChatRoomInfo.ID, false);
                MqttEvent.GetInstance().DispatchChatRoomLoaded(0, viewModel.ChatRoomInfo.ID);
            }
            else
            {
                MqttEvent.GetInstance().DispatchSendDuedateChange(false, -1, viewModel.ContactInfo.AccountName);
            }
        }

        /// <summary>
        /// Builds the sync name for the chat room. Type 0 uses the pair prefix with the account
        /// name minus its first 12 characters for secret-base contacts, and the one-chat prefix
        /// otherwise; type 3 always uses the one-chat prefix. Any exception, such as Substring on a
        /// shorter name, falls back to the base prefix.
        /// </summary>
        private string GetSyncDeleteCharoomName()
        {
            var chatroomName = LorraRex.Util.Common.CHATROOM_PREFIX_BASE;
            try
            {
                if (CompoundContactType == 0)
                {
                    if (viewModel.ContactInfo.IsSecretBase())
                    {
                        chatroomName = LorraRex.Util.Common.CHATROOM_PREFIX_PAIR + viewModel.ChatRoomInfo.AccountName.Substring(12);
                    }
                    else
                    {
                        chatroomName = LorraRex.Util.Common.CHATROOM_PREFIX_ONECHAT + viewModel.ChatRoomInfo.AccountName;
                    }
                }
                else if (CompoundContactType == 3)
                {
                    chatroomName = LorraRex.Util.Common.CHATROOM_PREFIX_ONECHAT + viewModel.ChatRoomInfo.AccountName;
                }
            }
            catch (Exception) { }

            return chatroomName;
        }

        /// <summary>
        /// Does nothing when the time is already set; otherwise it asks for confirmation, and only
        /// the second button's handler applies the new time.
        /// </summary>
        private void ShowConfirmMsgServiveDialog(long serviveTime)
        {
            if (viewModel.ContactInfo.MsgDeleteSec == serviveTime) return;
            {
                var deleteRoomDialog = new CustomDialog
                {
                    DialogMessage = Application.Current.Resources["strService_SelfCare"].ToString(),
                    Button1Label = Application.Current.Resources["strConferenceOK"].ToString(),
                    Button2Label = Application.Current.Resources["strMenuMuteChat"].ToString(),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize

                };
                deleteRoomDialog.Owner = this;
                deleteRoomDialog.Button2Click = (obj, ev) =>
                {
                    SetSelfMsgServive(serviveTime);
                };
                deleteRoomDialog.ShowDialog();
            }

        }

        /// <summary>
        /// Stores the new time in the database first. The view model and messages change only if
        /// that write succeeds; a failed write puts the selection back to the stored value and
        /// shows the service error.
        /// </summary>
        private void SetSelfMsgServive(long serviveTime)
        {
            if (viewModel.ContactInfo.MsgDeleteSec == serviveTime) return;
            if (DBManager.GetInstance().SetContactMsgDeleteTime(viewModel.ContactInfo.ID, serviveTime))
            {
                viewModel.MsgDeleteTimeDisplay = "";
                viewModel.ContactInfo.MsgDeleteSec = serviveTime;
                // Same preset-or-custom rule as in the constructor: an unlisted value shows -1 and
                // a readable name.
                if (!SelfMsgServiveList.Contains(serviveTime))
                {
                    viewModel.SelfMsgServiveValue = -1L;
                    viewModel.MsgDeleteTimeDisplay = MessageDateTimeConverter.GetCustomTimeName(serviveTime);
                }
                else
                {
                    viewModel.SelfMsgServiveValue = serviveTime;
                }
                // Runs after the local value is updated, so the deletion uses the time that was
                // just saved.
                DoDeleteMessages(viewModel.ChatRoomInfo.ID, serviveTime);
            }
            else
            {
                viewModel.MsgDeleteTimeDisplay = "";
                viewModel.SelfMsgServiveValue = viewModel.ContactInfo.MsgDeleteSec;
                ShowServiceErrorDialog("");
            }
        }

        /// <summary>
        /// Lets the user choose a wallpaper for this chat. customBackground starts with one entry,
        /// the current custom path or an empty string, so the custom branch is taken unless the
        /// dialog removes that entry.
        /// </summary>
        private void SelfWallPaper_Click(object sender, MouseButtonEventArgs e)
        {
            var selectedBackground = new List<int>();
            var customBackground = new List<string>();
            // Only paths longer than two characters count as an existing custom wallpaper.
            if (viewModel.SelfChatWallPaperPath.Length > 2)
            {
                customBackground.Add(viewModel.SelfChatWallPaperPath);
            }
            else
            {
                customBackground.Add("");
            }
            BackgroundDialog backgroundDialog = new BackgroundDialog(selectedBackground, customBackground, Application.Current.Resources["strMenuSelfWallpaper"].ToString(), true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            backgroundDialog.Owner = DialogUtil.FindOwnerWindow(this);
            var DialogOk = false;
            try
            {
                // If ShowDialog returns null, Value throws; the catch leaves DialogOk false, so
                // nothing changes.
                DialogOk = backgroundDialog.ShowDialog().Value;
            }
            catch
            {
            }

            if (DialogOk && (selectedBackground.Count > 0 || customBackground.Count > 0))
            {
                string backgroundFilePath = "";
                if (customBackground.Count > 0)
                {
                    try
                    {
                        // Custom images are copied into a per-account folder under
                        // image\background, overwriting a file of the same name.
                        backgroundFilePath = DataManager.GetInstance().GetFolder() + "\\image\\background\\" + viewModel.ChatRoomInfo.AccountName;
                        if (!Directory.Exists(backgroundFilePath))
                        {
                            Directory.CreateDirectory(backgroundFilePath);
                        }
                        backgroundFilePath = backgroundFilePath + "\\" + Path.GetFileName(customBackground[0]);
                        File.Copy(customBackground[0], backgroundFilePath, true);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(MainChat), "Exception:" + ex.Message);
                        // If the copy fails, the method logs and returns before any setting is
                        // changed.
                        return;
                    }
                }
                else
                {
                    // A preset is stored as its index in text form; the Default preset is stored
                    // as an empty string.
                    backgroundFilePath = selectedBackground[0].ToString();
                    if (backgroundFilePath == ((int)BackgroundDialog.Backgound.Default).ToString())
                    {
                        backgroundFilePath = "";
                    }
                }

                // The chosen value is saved on the chat room and in the database before it is
                // announced.
                viewModel.ChatRoomInfo.BackgroundFileName = backgroundFilePath;
                DBManager.GetInstance().UpdateChatRoomBackground(0, viewModel.ChatRoomInfo.AccountName, backgroundFilePath);

                if (customBackground.Count > 0)
                {
                    MqttEvent.GetInstance().DispatchSetSelfBG(-1L, viewModel.ChatRoomInfo.AccountName, backgroundFilePath);
                    
                    CommonUtil.DeleteFolderFile(Path.GetDirectoryName(backgroundFilePath), backgroundFilePath);
                }
                else
                {
                    if(backgroundFilePath == ((int)BackgroundDialog.Backgound.Default).ToString() || backgroundFilePath == "")
                    {
                        MqttEvent.GetInstance().DispatchSetSelfBG(-1L, viewModel.ChatRoomInfo.AccountName, "");
                    }
                    else
                    {
                        string bgPath = "";
                        try
                        {
                            // NumberStyles.None allows digits only, with no sign or whitespace. A
                            // failed parse or an index outside BG_LIST leaves bgPath empty, and
                            // that empty path is still dispatched.
                            bgPath = ConstantUtil.PATH_PREFIX_BACKGROUND + ConstantUtil.BG_LIST[int.Parse(backgroundFilePath, System.Globalization.NumberStyles.None)] + ".jpg";
                        }
                        catch
                        {
                        }
                        MqttEvent.GetInstance().DispatchSetSelfBG(-1L, viewModel.ChatRoomInfo.AccountName, bgPath);
                    }
                }

                // Repaints with the newly saved background.
                viewModel.PaintBackground();
            }
        }

        /// <summary>
        /// When the contact's DisplayName differs from what GetDisplayName returns, shows
        /// DisplayName through the strSettingNameByFriend format; otherwise clears the line.
        /// </summary>
        private void SetNameByFriend()
        {
            string newEditDisplayName = viewModel.ContactInfo.DisplayName;
            if (newEditDisplayName != viewModel.ContactInfo.GetDisplayName())
            {
                viewModel.NameByFriend = string.Format(Application.Current.Resources["strSettingNameByFriend"].ToString(), newEditDisplayName);
            }
            else
            {
                viewModel.NameByFriend = "";
            }
        }

        /// <summary>
        /// Opens the history export dialog for this chat room as a modal window.
        /// </summary>
        private void ExportHistory_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ExportHistoryDialog(0, viewModel.ChatRoomInfo.ID, viewModel.ChatRoomInfo.Contact.GetDisplayName())
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Applies nickname changes made elsewhere to the open window, for this contact only.
        /// </summary>
        private void OnNickNameChange(MqttEvent.MqttEventFrom from, Contact contact)
        {
            if (from == MqttEvent.MqttEventFrom.ChatromSetting) return;

            if (contact.AccountName == viewModel.ContactInfo.AccountName)
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    viewModel.ContactInfo.EditDisplayName = contact.EditDisplayName;
                    viewModel.ContactInfo.NameForDisplay = viewModel.ContactInfo.GetDisplayName();
                    // The editor's basic info is refreshed only when the contact has no thumbnail
                    // path.
                    if (viewModel.ContactInfo.ThumbPath == "")
                    {
                        FriendData.SetBasicInfo(viewModel.ContactInfo);
                    }
                    FriendData.SetContent(viewModel.ContactInfo.GetDisplayName());
                    SetNameByFriend();
                }, 0);
            }
        }

        /// <summary>
        /// Applies remark changes made elsewhere for this contact.
        /// </summary>
        private void OnRemarkChange(MqttEvent.MqttEventFrom from, Contact contact)
        {
            if (from == MqttEvent.MqttEventFrom.ChatromSetting) return;

            if (contact.AccountName == viewModel.ContactInfo.AccountName)
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    // Checked again when the deferred update runs, because the OK handlers can
                    // replace viewModel.ContactInfo between queuing and running.
                    if (viewModel.ContactInfo.AccountName == contact.AccountName)
                    {
                        viewModel.ContactInfo.Remark = contact.Remark;
                        NoteData.SetContent(viewModel.ContactInfo.Remark);
                    }
                }, 0);
            }
        }

        /// <summary>
        /// Used for both the language-change and logout events: either one closes the settings
        /// window.
        /// </summary>
        private void OnEventCloseInstance()
        {
            CloseInstance();
        }
    }
}
