/*
 * Shows a scrolling feed of posts, either the public feed or one person's posts, and handles the
 * actions on each post: paging, likes, replies, sharing, editing, deleting, opening attached files
 * and turning links in the text into hyperlinks. Loading goes through LoadPublicPosts. It picks
 * GetPublicNotes or GetPersonalNotes from PersonalTargetId, and the response callback hands the
 * notes array as JSON text to LoadPostMessages on the UI thread, which replaces or extends
 * viewModel.MomentList. The fields isBusy, NeedLoadMore and PersonalTargetId are shared by these
 * steps and by PostScrollChanged, which asks for the next page using the last note's id. Per-post
 * requests such as like, reply list and delete are queued on the thread pool before
 * ShowProgressDialog opens a modal dialog, and their callbacks close that dialog through
 * DispatcherUtil. Event handlers added to the MqttEvent singleton in the constructor are removed
 * in OnClosed.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using TextBox = System.Windows.Controls.TextBox;

namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for MomentWindow.xaml
    /// </summary>
    public partial class MomentWindow : Window
    {
        /// <summary>
        /// Bound as the window's DataContext. Its MomentList is the collection the post list shows;
        /// LoadPostMessages either swaps in a new collection or appends to the current one.
        /// </summary>
        MomentViewModel viewModel;
        /// <summary>
        /// Assigned by ShowProgressDialog and read by Window_KeyDown and by the request callbacks,
        /// which close it on the UI thread once a reply or failure arrives.
        /// </summary>
        Window progressDialog;

        /// <summary>
        /// True from the moment LoadPublicPosts sends a request until its callback runs on the UI
        /// thread. PostScrollChanged checks it so that scrolling does not send a second page
        /// request while one is still pending.
        /// </summary>
        bool isBusy = false;
        /// <summary>
        /// Cleared when a page comes back empty or holds no valid note, which stops further paging.
        /// Any later load that adds at least one note sets it true again, including a fresh reload
        /// from the first page.
        /// </summary>
        bool NeedLoadMore = true;
        /// <summary>
        /// Selects which feed is loaded: 0 means the public feed, and any other value is the user
        /// id whose own posts are requested. The constructor, LoadPersonalTarget, the thumb
        /// handlers and BackToPublic_MouseDown change it.
        /// </summary>
        long PersonalTargetId = 0; //0: public

        /// <summary>
        /// With a null contact the window opens on the public feed. Otherwise PersonalTargetId is
        /// set before the first request, so that request is already the personal one. OnDoLogout is
        /// wired to the same handler as OnChangeLanguage, so both close the window.
        /// </summary>
        public MomentWindow(Contact targetContact = null)
        {
            // Runs ahead of InitializeComponent, so the language is chosen before any XAML in this
            // window is loaded.
            LanguageUtil.SetLanguage();
            InitializeComponent();

            viewModel = new MomentViewModel();
            DataContext = viewModel;

            // Lets the user drag the window by pressing the left button anywhere on the main grid.
            gridMain.MouseDown += MainGrid_MouseDown;

            // Each of these handlers is removed again in OnClosed. Until then the MqttEvent
            // singleton holds a reference to this window.
            MqttEvent.GetInstance().OnRemoveMoment += MomentWindow_OnRemoveMoment;
            MqttEvent.GetInstance().OnCreateNewPost += MomentWindow_OnCreateNewPost;
            MqttEvent.GetInstance().OnEditPost += MomentWindow_OnCreateEditPost;
            MqttEvent.GetInstance().OnChangeLanguage += MomentWindow_OnChangeLanguage;
            MqttEvent.GetInstance().OnDoLogout += MomentWindow_OnChangeLanguage;

            // Forces a blocking full collection on the UI thread before the window finishes
            // building, so window creation waits for it.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForFullGCComplete();

            // Fills the avatar fields of the view model before the first page is requested.
            SetThumb();

            if (targetContact != null)
            {
                PersonalTargetId = targetContact.UserId;
                SetPesonalView(targetContact.UserId, targetContact.GetDisplayName());
            }

            // -1 asks for the first page. LoadPostMessages treats any queryId above -1 as "load
            // more" and appends instead of replacing.
            LoadPublicPosts(-1);
        }

        /// <summary>
        /// Lets an already open window switch to another contact's posts. A null contact is
        /// ignored. The current target is not compared, so the same contact still triggers a
        /// reload.
        /// </summary>
        public void LoadPersonalTarget(Contact targetContact)
        {
            if (targetContact != null)
            {
                PersonalTargetId = targetContact.UserId;
                SetPesonalView(targetContact.UserId, targetContact.GetDisplayName());
                // Clears the old posts right away so the previous feed does not stay on screen
                // while the new request is pending.
                if (viewModel.MomentList != null && viewModel.MomentList.Count > 0)
                {
                    viewModel.MomentList.Clear();
                }

                LoadPublicPosts(-1);
            }
        }

        /// <summary>
        /// Reacts only to rooms that CommonUtil.IsMomentRoomId accepts. Instead of updating the one
        /// edited note, it reloads the first page, which replaces the whole list.
        /// </summary>
        private void MomentWindow_OnCreateEditPost(string roomId, long noteId)
        {
            if (CommonUtil.IsMomentRoomId(roomId))
            {
                // The reload is posted through DispatcherUtil because it touches the cursor and
                // the view model, which belong to the UI thread.
                DispatcherUtil.BeginInvoke(() =>
                {
                    LoadPublicPosts(-1);
                }, 0);
            }
        }

        /// <summary>
        /// Only roomId is looked at. Any new post in a moment room reloads the feed from the first
        /// page.
        /// </summary>
        private void MomentWindow_OnCreateNewPost(string roomId, bool sendMessage, string postMessage)
        {
            if (CommonUtil.IsMomentRoomId(roomId))
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    LoadPublicPosts(-1);
                }, 0);
            }
        }

        /// <summary>
        /// Removes the post from the list on the UI thread. ObservableCollection.Remove matches by
        /// the default equality of MomentData, so nothing changes if no item in the list compares
        /// equal to momentData. The try covers only the checks and the posting, not the dispatched
        /// removal.
        /// </summary>
        private void MomentWindow_OnRemoveMoment(MomentData momentData)
        {
            try
            {
                if (viewModel != null && viewModel.MomentList != null && momentData != null && CommonUtil.IsMomentRoomId(momentData.RoomId))
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        viewModel.MomentList.Remove(momentData);
                    }, 0);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Undoes each subscription added in the constructor, in the same set, so the singleton no
        /// longer calls into the closed window. It then disposes the view model and queues a full
        /// collection after the close finishes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            gridMain.MouseDown -= MainGrid_MouseDown;

            MqttEvent.GetInstance().OnRemoveMoment -= MomentWindow_OnRemoveMoment;
            MqttEvent.GetInstance().OnCreateNewPost -= MomentWindow_OnCreateNewPost;
            MqttEvent.GetInstance().OnEditPost -= MomentWindow_OnCreateEditPost;
            MqttEvent.GetInstance().OnChangeLanguage -= MomentWindow_OnChangeLanguage;
            MqttEvent.GetInstance().OnDoLogout -= MomentWindow_OnChangeLanguage;

            viewModel.Dispose();

            DispatcherUtil.BeginInvoke(() =>
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForFullGCComplete();
            }, 0);
            base.OnClosed(e);
        }

        ~MomentWindow()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForFullGCComplete();
        }

        /// <summary>
        /// DragMove is only valid while the left button is down, so other buttons are ignored. Any
        /// exception it throws, for example when the press ends first, is swallowed.
        /// </summary>
        private void MainGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove(); // Drag the window
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Walks the items from the last one backwards and returns the first index whose container
        /// overlaps the viewport. The result defaults to Count - 1, so if no container is found
        /// visible (containers not generated return null) it still reports the last index, and an
        /// empty list gives -1. Example: 10 items with items 3 to 5 on screen gives 9, 8, 7, 6 not
        /// visible and 5 visible, so it returns 5.
        /// </summary>
        private int GetLastVisibleIndex(object sender, ListView lists)
        {
            int lastVisibleIndex = lists.Items.Count - 1;
            if (lists.Items.Count > 0)
            {
                // sender is the element raising the scroll event, and its render area is used as
                // the viewport.
                FrameworkElement list = (FrameworkElement)sender;
                for (int i = lists.Items.Count - 1; i >= 0; i--)
                {
                    FrameworkElement itemListBlock = (FrameworkElement)lists.ItemContainerGenerator.ContainerFromItem(lists.Items[i]);
                    if (IsFullyOrPartiallyVisible(itemListBlock, list))
                    {
                        lastVisibleIndex = i;
                        break;
                    }
                }
            }
            return lastVisibleIndex;
        }

        /// <summary>
        /// Maps the child's render rectangle into the scroll viewer's coordinates and tests it
        /// against the viewer's own rectangle, so a child showing even one pixel counts as visible.
        /// A null child (no generated container) counts as not visible. TransformToAncestor throws
        /// if scrollViewer is not an ancestor of child.
        /// </summary>
        private bool IsFullyOrPartiallyVisible(FrameworkElement child, FrameworkElement scrollViewer)
        {
            if (child == null)
            {
                return false;
            }

            GeneralTransform childTransform = child.TransformToAncestor(scrollViewer);
            Rect childBounds = childTransform.TransformBounds(new Rect(new Point(0, 0), child.RenderSize));
            Rect scrollViewerBounds = new Rect(new Point(0, 0), scrollViewer.RenderSize);

            return scrollViewerBounds.IntersectsWith(childBounds);
        }

        /// <summary>
        /// Shows a modal error dialog centred on this window. Any exception, such as this window
        /// already closing, is swallowed so a failed request cannot crash the caller.
        /// </summary>
        private void ShowServiceErrorDialog()
        {
            try
            {
                Window serverErrorDialog = new ServerErrorDialog(true)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                serverErrorDialog.Owner = this;
                serverErrorDialog.ShowDialog();
            }
            catch { }
        }


        /// <summary>
        /// Escape is tested first, so it closes the window whatever else is open. Ctrl+W closes
        /// only while progressDialog is null. For other keys, while progressDialog is non-null
        /// every key is marked handled and ignored. Otherwise F1 opens the settings window and F3,
        /// F4 and F5 raise the matching MqttEvent dispatches.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (progressDialog != null)
                {
                    return;
                }
                else if (e.Key == Key.W)
                {
                    Close();
                }
            }
            else
            {
                if (progressDialog != null)
                {
                    e.Handled = true;
                }
                else if (e.Key == Key.F1)
                {
                    e.Handled = true;
                    // The settings window is modal and owned by whatever
                    // DialogUtil.FindOwnerWindow returns for this window. The argument 12 is
                    // passed as it stands.
                    Window settingWindow = new SettingWindow(12)
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Owner = DialogUtil.FindOwnerWindow(this)
                    };
                    settingWindow.ShowDialog();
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

        /// <summary>
        /// Fills the default avatar: the first character of the nickname as text, or an empty
        /// string for an empty nickname (for example "Ann" gives "A"), and a colour derived from
        /// the account through CommonUtil.GetTxtNum. A picture path is used only when a portrait
        /// key exists and its PNG is already in the account folder. Otherwise a download is queued
        /// and ThumbBmp stays empty.
        /// </summary>
        private void SetThumb()
        {
            viewModel.DefaultThumbText = DataManager.GetInstance().GetSetting(SettingKeys.Nickname).Substring(0, Math.Min(DataManager.GetInstance().GetSetting(SettingKeys.Nickname).Length, 1));
            System.Drawing.Color avatarColor = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(DataManager.GetInstance().GetAccount()));

            // Converts the System.Drawing colour channel by channel into the WPF colour type that
            // the view model exposes.
            viewModel.DefaultThumbColor = Color.FromArgb(avatarColor.A, avatarColor.R, avatarColor.G, avatarColor.B);
            string portraitKey = DataManager.GetInstance().GetSetting(SettingKeys.PortraitKey);

            if (!Mqtt.Handler.ProfileHandler.IsEmptyPhotoKey(portraitKey))
            {
                // The local portrait lives in <data folder>\<account>\<portrait key>.png.
                string localAppFolder = DataManager.GetInstance().GetFolder() + "\\" + DataManager.GetInstance().GetAccount();
                string localPhotoPath = Path.Combine(localAppFolder, portraitKey + ".png");

                if (!File.Exists(localPhotoPath))
                {
                    // The download is queued without waiting. This call leaves ThumbBmp empty, so
                    // the default letter avatar shows for now.
                    HeadPortraitUtil.GetInstance().AddDownloadTask(DataManager.GetInstance().GetAccount(), portraitKey, false);
                    viewModel.ThumbBmp = "";
                }
                else
                {
                    viewModel.ThumbBmp = localPhotoPath;
                }
            }
            else
            {
                viewModel.ThumbBmp = "";
            }
        }

        /// <summary>
        /// Despite its name this loads either feed. It sets isBusy and the wait cursor before
        /// sending. Every response path clears both again on the UI thread. queryId is -1 for the
        /// first page, or the NoteId of the last shown post when paging.
        /// </summary>
        private void LoadPublicPosts(long queryId)
        {
            isBusy = true;
            Mouse.OverrideCursor = Cursors.Wait;
            if (PersonalTargetId == 0)
            {
                GetPublicNotes(queryId);
            }
            else
            {
                GetPersonalNotes(PersonalTargetId, queryId);
            }
        }

        /// <summary>
        /// Sends the personal-feed request with the account id, the token, the target user and the
        /// paging id. On success it reads the status field. A value of 1 takes the notes array,
        /// turns it into JSON text and hands it to LoadPostMessages on the UI thread. Any other
        /// status, a missing field or any exception while reading ends in the service error dialog.
        /// Every branch also resets isBusy and the cursor.
        /// </summary>
        private void GetPersonalNotes(long personalTargetId, long queryId)
        {
            AccountManager.GetInstance().GetPersonalNotes(new AccountManager.OnRequestSuccessHandler((data) =>
            {
                try
                {
                    JsonObject jsonObject = data as JsonObject;
                    // If the response has no status field, the conversion to int throws and the
                    // catch branch shows the error dialog.
                    int status = (int)jsonObject[Writer.ro9grkz0("", "", 1, 6)];

                    if (status == 1)
                    {
                        // The array is turned back into text so that LoadPostMessages can parse it
                        // on the UI thread. A missing array makes ToString throw, which lands in
                        // the catch branch.
                        string notes = (jsonObject[Writer.ro9grkz0("", "", 1, 5)] as JsonArray).ToString();

                        DispatcherUtil.BeginInvoke(() =>
                        {
                            // queryId > -1 marks a paging request, so its notes are appended
                            // instead of replacing the list.
                            LoadPostMessages(notes, queryId > -1);
                            isBusy = false;
                            Mouse.OverrideCursor = null;
                        }, 0);
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            isBusy = false;
                            Mouse.OverrideCursor = null;
                            ShowServiceErrorDialog();
                        }, 0);
                    }
                }
                catch (Exception)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        isBusy = false;
                        Mouse.OverrideCursor = null;
                        ShowServiceErrorDialog();
                    }, 0);
                }
            }), new AccountManager.OnRequestFailHandler((e) =>
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    isBusy = false;
                    Mouse.OverrideCursor = null;
                    ShowServiceErrorDialog();
                }, 0);
            }), DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), personalTargetId, queryId);
        }

        /// <summary>
        /// Same flow as GetPersonalNotes without a target user. After a successful load it also
        /// forces a full collection on the UI thread.
        /// </summary>
        private void GetPublicNotes(long queryId)
        {
            AccountManager.GetInstance().GetPublicNotes(new AccountManager.OnRequestSuccessHandler((data) =>
            {
                try
                {
                    JsonObject jsonObject = data as JsonObject;
                    int status = (int)jsonObject[Writer.ro9grkz0("", "", 1, 6)];

                    if (status == 1)
                    {
                        string notes = (jsonObject[Writer.ro9grkz0("", "", 1, 5)] as JsonArray).ToString();

                        DispatcherUtil.BeginInvoke(() =>
                        {
                            LoadPostMessages(notes, queryId > -1);
                            isBusy = false;
                            Mouse.OverrideCursor = null;

                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            GC.Collect();
                            GC.WaitForFullGCComplete();
                        }, 0);
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            isBusy = false;
                            Mouse.OverrideCursor = null;
                            ShowServiceErrorDialog();
                        }, 0);
                    }
                }
                catch (Exception)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        isBusy = false;
                        Mouse.OverrideCursor = null;
                        ShowServiceErrorDialog();
                    }, 0);
                }
            }), new AccountManager.OnRequestFailHandler((e) =>
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    isBusy = false;
                    Mouse.OverrideCursor = null;
                    ShowServiceErrorDialog();
                }, 0);
            }), DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), queryId);
        }
        /// <summary>
        /// An empty notes string stops paging and clears the list unless this is a paging request.
        /// Otherwise the JSON array is parsed and each valid MomentData is added, either to the
        /// current collection (paging) or to a new one that replaces it. Example: a first page with
        /// 20 valid notes replaces the list with 20 items and keeps NeedLoadMore true; a next page
        /// whose notes are all invalid appends nothing and sets NeedLoadMore false, so paging
        /// stops.
        /// </summary>
        private void LoadPostMessages(string notes, Boolean loadMore)
        {
            if (notes == string.Empty)
            {
                NeedLoadMore = false;

                if(!loadMore)
                {
                    viewModel.MomentList.Clear();
                }
            }
            else
            {
                try
                {
                    ObservableCollection<MomentData> momentList;

                    // Paging appends into the existing collection so the items already shown and
                    // the scroll position stay. A fresh load builds a new collection instead.
                    if (loadMore && viewModel != null && viewModel.MomentList != null)
                    {
                        momentList = viewModel.MomentList;
                    } else
                    {
                        momentList = new ObservableCollection<MomentData>();
                    }

                    Boolean isNoteAdded = false;

                    JsonArray jsonArray = JsonNode.Parse(notes) as JsonArray;
                    for (int i = 0; i < jsonArray.Count; i++)
                    {
                        JsonObject json = jsonArray[i] as JsonObject;
                        var momentData = new MomentData(json);
                        // Notes that MomentData reports as invalid are dropped. They do not count
                        // toward isNoteAdded.
                        if (momentData.IsValid)
                        {
                            isNoteAdded = true;
                            momentList.Add(momentData);
                        }
                    }

                    // A parse error before this point is swallowed by the catch below. The list
                    // and NeedLoadMore then stay as they were.
                    viewModel.MomentList = momentList;
                    NeedLoadMore = isNoteAdded;
                }
                catch (Exception)
                {
                }
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Passing null opens the create window for a new post rather than editing one.
        /// </summary>
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ShowCreateMomentDialog(null);
        }

        /// <summary>
        /// Runs on every scroll change. It loads the next page only when paging is still wanted, no
        /// request is pending, the last item is the last one visible and the list has more than one
        /// item. Example: 20 items with index 19 visible calls LoadPublicPosts with item 19's
        /// NoteId as the paging id. A list of exactly one item never pages.
        /// </summary>
        private void PostScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (NeedLoadMore && !isBusy)
            {
                int lastIndex = GetLastVisibleIndex(sender, listPosts);
                if (lastIndex == listPosts.Items.Count - 1 && listPosts.Items.Count > 1)
                {
                    var momentData = listPosts.Items[listPosts.Items.Count - 1] as MomentData;
                    if (momentData != null)
                    {
                        LoadPublicPosts(momentData.NoteId);
                    }
                }
            }
        }

        /// <summary>
        /// The menu is built fresh for the clicked post on each click and opened on the left button
        /// instead of the usual right click. The event is marked handled in both branches so the
        /// click does not reach parent elements.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            MomentData momentData = ((FrameworkElement)(sender as Image)).DataContext as MomentData;
            if (momentData == null)
            {
                e.Handled = true;
                return;
            }
            else
            {
                e.Handled = true;
                (sender as Image).ContextMenu = BuildMomentMenu(momentData);
                (sender as Image).ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Holds two entries, edit and delete, whose click handlers capture this post. The edit
        /// label comes from one of two resource keys, chosen by whether the post's room id is a
        /// moment room id.
        /// </summary>
        private ContextMenu BuildMomentMenu(MomentData momentData)
        {
            ContextMenu menu = new System.Windows.Controls.ContextMenu();

            var item = new MenuItem();
            item.Header = (CommonUtil.IsMomentRoomId(momentData.RoomId) ? Application.Current.Resources["MainWindow_MenuItem_EditPost"] : Application.Current.Resources["MainWindow_MenuItem_EditMoment"]).ToString();
            item.Click += (sender1, e1) =>
            {
                ShowCreateMomentDialog(momentData);
            };
            menu.Items.Add(item);

            item = new MenuItem();
            item.Header = Application.Current.Resources["Dialog_Button_Delete"].ToString();
            item.Click += (sender1, e1) =>
            {
                ShowDeleteMomentDialog(momentData);
            };
            menu.Items.Add(item);

            return menu;
        }

        /// <summary>
        /// The Border's Tag holds the image's position as text. A missing or non-numeric Tag throws
        /// and is swallowed. The photo dialog gets a copy of the image list together with the
        /// post's zip password. It is opened through the dispatcher so the mouse event completes
        /// first.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var index = int.Parse((sender as Border).Tag.ToString());
                MomentData momentData = ((FrameworkElement)(sender as Border)).DataContext as MomentData;
                // Only the upper bound is checked before the index is used.
                if (momentData != null && momentData.ImageList.Count > index)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        MomentPhotoDialog.GetInstance().ShowWindow(index, new List<BaseFileData>(momentData.ImageList), momentData.ZipPassword);
                    }, 0);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same Tag convention as the image handler. The index picks the attached file that
        /// OpenFile should fetch or open.
        /// </summary>
        private void File_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var index = int.Parse((sender as Border).Tag.ToString());
                MomentData momentData = ((FrameworkElement)(sender as Border)).DataContext as MomentData;
                if (momentData != null && momentData.FileList.Count > index)
                {
                    OpenFile(momentData.FileList[index], momentData.ZipPassword);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Opens the full file list of the post. The list is copied, so the dialog cannot change
        /// the post's own list.
        /// </summary>
        private void FileMore_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MomentData momentData = ((FrameworkElement)(sender as Image)).DataContext as MomentData;
            if (momentData == null)
            {
                return;
            }

            ShowFileListDialog(new List<PostFileData>(momentData.FileList), momentData.ZipPassword);
        }

        /// <summary>
        /// Loads the post's replies and opens them in the detail window.
        /// </summary>
        private void CommentBtn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MomentData momentData = ((FrameworkElement)(sender as StackPanel)).DataContext as MomentData;
            if (momentData == null)
            {
                return;
            }

            GetReplyList(momentData);
        }

        /// <summary>
        /// Builds the share payload from the post and lets the user pick contacts to forward it to.
        /// </summary>
        private void ShareBtn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MomentData momentData = ((FrameworkElement)(sender as StackPanel)).DataContext as MomentData;
            if (momentData == null)
            {
                return;
            }
            var msg = CreateSharePostMessage(momentData);
            ShowForwardContactDialog(msg);
        }

        /// <summary>
        /// Toggles the like. The request sent depends on the local IsLiked flag, and the flag
        /// changes only after the server answers with status 1.
        /// </summary>
        private void LikeBtn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MomentData momentData = ((FrameworkElement)(sender as StackPanel)).DataContext as MomentData;
            if (momentData == null)
            {
                return;
            }

            if(momentData.IsLiked) 
            {
                DeleteLike(momentData);
            } else
            {
                PostLike(momentData);
            }
        }

        /// <summary>
        /// Takes one of three paths. If a save path was recorded for this ObjectId and that file
        /// still exists, its folder is opened. If a non-empty local copy exists, the user picks a
        /// save location, and that location is recorded and opened. Otherwise the user first picks
        /// a location, then the file is downloaded as a zip on a worker thread, copied or extracted
        /// to the local path, copied to the chosen path, recorded and opened.
        /// </summary>
        private void OpenFile(PostFileData postFileData, string zipPassword)
        {
            string savePath = DataManager.GetInstance().GetCacheFilePath(postFileData.ObjectId);
            if (savePath != "" && File.Exists(savePath))
            {
                OpenFileUtil.OpenFileDirectory(savePath);
            }
            else
            {
                string filePath = DataManager.GetInstance().GetPostFilePath(postFileData.ObjectId, postFileData.FileName);

                if (File.Exists(filePath) && new FileInfo(filePath).Length > 0L)
                {
                    savePath = OpenFileUtil.SaveFileAs(filePath, postFileData.FileName, true);
                    // SaveFileAs reports no usable path as "", "No" or "Cancel". In any of those
                    // cases nothing is recorded or opened.
                    if(savePath != "" && savePath != "No" && savePath != "Cancel")
                    {
                        DataManager.GetInstance().SetCacheFilePath(postFileData.ObjectId, savePath);
                        OpenFileUtil.OpenFileDirectory(savePath);
                    }
                }
                else
                {
                    // Here the location is asked for before any download, so cancelling costs no
                    // network traffic.
                    savePath = OpenFileUtil.SaveFileAs("", postFileData.FileName, false);
                    if (savePath == "" || savePath == "No" || savePath == "Cancel")
                    {
                        return;
                    }
                    else
                    {
                        // A leftover local file, such as a zero-length one that failed the check
                        // above, is removed so the new download replaces it. A failed delete is
                        // ignored.
                        if (File.Exists(filePath))
                        {
                            try
                            {
                                File.Delete(filePath);
                            }
                            catch (Exception) { }
                        }

                        string zipPath = ZipUtil.GetTempPath("ZipFile");
                        if (!Directory.Exists(zipPath))
                        {
                          Directory.CreateDirectory(zipPath);
                        }
                        // The download target is a temp zip named after the ObjectId. Any existing
                        // one is deleted first so old content cannot be reused.
                        string vZipPath = Path.Combine(zipPath, postFileData.ObjectId + ".zip");
                        if (File.Exists(vZipPath))
                        {
                            try
                            {
                                File.Delete(vZipPath);
                            }
                            catch (Exception) { }
                        }

                        // The download runs on a worker thread. ShowProgressDialog below then
                        // blocks this handler until one of the three callbacks closes the dialog.
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            FileManager fileManager = new FileManager();
                            // The download address is the note domain followed by the creator id
                            // and a slash. The first handler is the success path. The second and
                            // third are handled the same way: close the progress dialog and show
                            // the service error dialog.
                            fileManager.DownloadFileEx(
                                ServerConstant.GetPresistenceNoteDomain() + postFileData.CreatorId.ToString() + "/",
                                DataManager.GetInstance().GetAccount(),
                                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                                postFileData.ObjectId,
                                vZipPath,
                                new OnCompleteHandler((data) =>
                                {
                                    try
                                    {
                                        // An empty password means the downloaded zip is the file
                                        // itself, so it is copied as it is. Otherwise the entry is
                                        // extracted with the password. Either way the local copy
                                        // is then copied to the user's chosen path.
                                        if(zipPassword.Equals(string.Empty))
                                        {
                                            File.Copy(vZipPath, filePath, true);
                                            File.Copy(filePath, savePath, true);
                                        } else
                                        {
                                            ZipUtil.ExtractFromZip(vZipPath, filePath, zipPassword);
                                            File.Copy(filePath, savePath, true);
                                        }

                                        // Recording the save path lets the next click on this file
                                        // take the first, quickest path.
                                        DataManager.GetInstance().SetCacheFilePath(postFileData.ObjectId, savePath);
                                        OpenFileUtil.OpenFileDirectory(savePath);
                                    }
                                    catch (Exception ex) { LogUtil.GetInstance().Debug(typeof(MomentWindow), "Action_DownFile Exception:" + ex.Message); }

                                    // The progress dialog is closed even when the copy or
                                    // extraction failed. That failure is only logged, and no error
                                    // dialog is shown.
                                    DispatcherUtil.BeginInvoke(() =>
                                    {
                                        if (progressDialog != null)
                                        {
                                            progressDialog.Close();
                                        }
                                    }, 0);
                                }),
                                new OnCompleteHandler((data) =>
                                {
                                    DispatcherUtil.BeginInvoke(() =>
                                    {
                                        if (progressDialog != null)
                                        {
                                            progressDialog.Close();
                                        }
                                        ShowServiceErrorDialog();
                                    }, 0);
                                }),
                                new OnCompleteHandler((data) =>
                                {
                                    DispatcherUtil.BeginInvoke(() =>
                                    {
                                        if (progressDialog != null)
                                        {
                                            progressDialog.Close();
                                        }
                                        ShowServiceErrorDialog();
                                    }, 0);
                                })
                            );
                        });

                        ShowProgressDialog();
                    }
                }
            }
        }

        /// <summary>
        /// Opens the modal progress dialog and returns only after it is closed. Callers queue their
        /// background work first. The field is assigned before ShowDialog starts its message loop,
        /// so callbacks posted to the UI thread find this dialog to close.
        /// </summary>
        private void ShowProgressDialog()
        {
            progressDialog = new ProgressDialog()
            {
                Owner = DialogUtil.FindOwnerWindow(this)
            };
            progressDialog.ShowDialog();
        }

        /// <summary>
        /// A post with no likes opens nothing and sends no request.
        /// </summary>
        private void LikeCount_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MomentData momentData = ((FrameworkElement)(sender as StackPanel)).DataContext as MomentData;
            if (momentData == null || momentData.LikeCount == 0)
            {
                return;
            }

            GetLikeList(momentData);
        }

        /// <summary>
        /// Does the same as the comment button: fetches the replies and shows the detail window.
        /// </summary>
        private void CommentCount_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MomentData momentData = ((FrameworkElement)(sender as StackPanel)).DataContext as MomentData;
            if (momentData == null)
            {
                return;
            }

            GetReplyList(momentData);
        }

        /// <summary>
        /// Builds the JSON text that is forwarded as a shared post: note id, sender, display name,
        /// content, like count, total attachment count and the first image and first file. The
        /// display name is the user's own nickname when the creator is this account, otherwise the
        /// name DataManager resolves. Example: 2 images and 1 file give fileCount 3, but only one
        /// image and one file are embedded.
        /// </summary>
        private string CreateSharePostMessage(MomentData momentData)
        {
            JsonObject jsonObject = new JsonObject
            {
                { "noteId", momentData.NoteId },
                { "sender", momentData.CreatorName},
            };

            if (momentData.CreatorName.Equals(DataManager.GetInstance().GetAccount()))
            {
                jsonObject.Add("senderName", DataManager.GetInstance().GetSetting(SettingKeys.Nickname));
            }
            else
            {
                jsonObject.Add("senderName", DataManager.GetInstance().GetDisplayName(momentData.CreatorName, momentData.CreatorDisplayName));
            }

            jsonObject.Add("content", momentData.Msg);
            jsonObject.Add("like_count", momentData.LikeCount);
            jsonObject.Add("fileCount", (momentData.ImageList.Count + momentData.FileList.Count));
            AddNoteFileAndImage(jsonObject, momentData.ImageList, momentData.FileList);

            return jsonObject.ToString();
        }

        /// <summary>
        /// Embeds only the first image and the first file, each with name, key, creator id and
        /// size. A thumbnail entry is added only when that item's ThumbObjId is non-empty. An empty
        /// list adds no key at all.
        /// </summary>
        private void AddNoteFileAndImage(JsonObject jsonObject, List<PostFileData> imageList, List<PostFileData> fileList)
        {
            if (imageList.Count > 0)
            {
                JsonObject jsonImage = new JsonObject()
                {
                    { "fileName", imageList[0].FileName },
                    { "fileKey", imageList[0].ObjectId }
                };

                if(imageList[0].ThumbObjId.Length > 0)
                {
                    jsonImage.Add("thumbnail", imageList[0].ObjectId);
                }

                jsonImage.Add("UserId", imageList[0].CreatorId);
                jsonImage.Add("fileSize", imageList[0].Size);

                jsonObject.Add("image", jsonImage);
            }

            if (fileList.Count > 0)
            {
                JsonObject jsonFile = new JsonObject()
                {
                    { "fileName", fileList[0].FileName },
                    { "fileKey", fileList[0].ObjectId }
                };

                if (fileList[0].ThumbObjId.Length > 0)
                {
                    jsonFile.Add("thumbnail", fileList[0].ObjectId);
                }

                jsonFile.Add("UserId", fileList[0].CreatorId);
                jsonFile.Add("fileSize", fileList[0].Size);

                jsonObject.Add("file", jsonFile);
            }
        }

        /// <summary>
        /// Sends the unlike request from a worker thread while the progress dialog blocks the UI.
        /// On status 1 it clears IsLiked, lowers the count by one and broadcasts the new count so
        /// other views can update. Any other status just closes the dialog without an error
        /// message.
        /// </summary>
        private void DeleteLike(MomentData momentData)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                AccountManager.GetInstance().DeleteLike(new AccountManager.OnRequestSuccessHandler((data) =>
                {
                    try
                    {
                        JsonObject jsonObject = data as JsonObject;
                        int status = (int)jsonObject[Writer.ro9grkz0("", "", 1, 6)];

                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (status == 1)
                            {
                                momentData.IsLiked = false;
                                int likeCount = momentData.LikeCount - 1;
                                // The count never drops below zero. Example: a stale local count
                                // of 0 gives -1, which is stored as 0.
                                momentData.LikeCount = likeCount < 0 ? 0 : likeCount;
                                MqttEvent.GetInstance().DispatchPostLikeCount(momentData.RoomId, momentData.NoteId, momentData.LikeCount);
                            }

                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }
                        }, 0);
                    }
                    catch (Exception)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }

                            ShowServiceErrorDialog();
                        }, 0);
                    }
                }), new AccountManager.OnRequestFailHandler((e) =>
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }

                        ShowServiceErrorDialog();
                    }, 0);
                }), DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), momentData.NoteId);
            });

            ShowProgressDialog();
        }
        /// <summary>
        /// Mirrors DeleteLike. On status 1 it sets IsLiked, adds one to the count with no upper
        /// limit, and broadcasts the new count.
        /// </summary>
        private void PostLike(MomentData momentData)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                AccountManager.GetInstance().PostLike(new AccountManager.OnRequestSuccessHandler((data) =>
                {
                    try
                    {
                        JsonObject jsonObject = data as JsonObject;
                        int status = (int)jsonObject[Writer.ro9grkz0("", "", 1, 6)];

                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (status == 1)
                            {
                                momentData.IsLiked = true;
                                momentData.LikeCount += 1;
                                MqttEvent.GetInstance().DispatchPostLikeCount(momentData.RoomId, momentData.NoteId, momentData.LikeCount);
                            }

                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }
                        }, 0);
                    }
                    catch (Exception)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }

                            ShowServiceErrorDialog();
                        }, 0);
                    }
                }), new AccountManager.OnRequestFailHandler((e) =>
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }

                        ShowServiceErrorDialog();
                    }, 0);
                }), DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), momentData.NoteId);
            });

            ShowProgressDialog();
        }

        /// <summary>
        /// Fetches the users who liked the post and keeps those that SimpleUserData reports as
        /// valid. The post's count is replaced by the like_count from the response (0 if absent)
        /// when the two differ. The list dialog opens after the progress dialog closes. A status
        /// other than 1 closes the progress dialog without any message.
        /// </summary>
        private void GetLikeList(MomentData momentData)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                AccountManager.GetInstance().GetLikeList(new AccountManager.OnRequestSuccessHandler((data) =>
                {
                    try
                    {
                        JsonObject jsonObject = data as JsonObject;
                        int status = (int)jsonObject[Writer.ro9grkz0("", "", 1, 6)];

                        if (status == 1)
                        {
                            // The collection is filled on the callback thread and only handed to
                            // the UI thread once complete.
                            ObservableCollection<SimpleUserData> likeList = new ObservableCollection<SimpleUserData>();

                            JsonArray likes = jsonObject[Writer.ro9grkz0("", "", 1, 5)] as JsonArray;
                            for (int i = 0; i < likes.Count; i++)
                            {
                                JsonObject json = likes[i] as JsonObject;
                                var simpleUser = new SimpleUserData(json);

                                if (simpleUser.IsValid)
                                {
                                    likeList.Add(simpleUser);
                                }
                            }

                            int likeCount = CommonUtil.GetIntFromJson(jsonObject, "like_count", 0);

                            DispatcherUtil.BeginInvoke(() =>
                            {
                                if(!momentData.LikeCount.Equals(likeCount))
                                {
                                    momentData.LikeCount = likeCount;
                                }

                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }

                                ShowLikeListDialog(momentData, likeList);
                            }, 0);
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }
                            }, 0);
                        }
                    }
                    catch (Exception)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }

                            ShowServiceErrorDialog();
                        }, 0);
                    }
                }), new AccountManager.OnRequestFailHandler((e) =>
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }

                        ShowServiceErrorDialog();
                    }, 0);
                }), DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), momentData.NoteId, -1);
            });

            ShowProgressDialog();
        }

        /// <summary>
        /// Builds a flat list for the detail window. The post itself comes first, then each valid
        /// reply. A reply's nested replies follow right after it, but only when the reply has that
        /// field and its ShowReply is true. Each nested entry gets the parent's ReplyId as
        /// ReferReplyId so the view can link it back to the parent.
        /// </summary>
        private void GetReplyList(MomentData momentData)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                AccountManager.GetInstance().GetReplyList(new AccountManager.OnRequestSuccessHandler((data) =>
                {
                    try
                    {
                        JsonObject jsonObject = data as JsonObject;
                        int status = (int)jsonObject[Writer.ro9grkz0("", "", 1, 6)];

                        if (status == 1)
                        {
                            ObservableCollection<MomentDetailData> momentDetailList = new ObservableCollection<MomentDetailData>();
                            // The first entry wraps the post itself, so the detail window always
                            // has the post at its head even when there are no replies.
                            momentDetailList.Add(new MomentDetailData(momentData));

                            JsonArray details = jsonObject[Writer.ro9grkz0("", "", 1, 7)] as JsonArray;
                            for (int i = 0; i < details.Count; i++)
                            {
                                JsonObject json = details[i] as JsonObject;
                                var reply = new MomentReplyData(json, momentData.RoomId);

                                if (reply.IsValid)
                                {
                                    var moment = new MomentDetailData(reply, momentData.RoomId);
                                    momentDetailList.Add(moment);

                                    if (json[Writer.ro9grkz0("", "", 2, 12)] != null && moment.ShowReply)
                                    {
                                        MomentDetailData replyMoment = null;
                                        JsonArray replyReplies = json[Writer.ro9grkz0("", "", 2, 12)] as JsonArray;

                                        for (int j = 0; j < replyReplies.Count; j++)
                                        {
                                            JsonObject replyJson = replyReplies[j] as JsonObject;
                                            var replyReply = new MomentReplyData(replyJson, momentData.RoomId);

                                            if (replyReply.IsValid)
                                            {
                                                replyReply.ReferReplyId = reply.ReplyId;
                                                replyMoment = new MomentDetailData(replyReply, momentData.RoomId);
                                                momentDetailList.Add(replyMoment);
                                            }
                                        }

                                        // When the server returned fewer nested replies than the
                                        // parent's ReferCount, the last nested entry shows how
                                        // many are not shown. Example: ReferCount 7 with 3
                                        // returned gives 4.
                                        if(replyMoment != null && reply.ReferCount > replyReplies.Count)
                                        {
                                            replyMoment.SetOlderCountText(reply.ReferCount - replyReplies.Count);
                                        }
                                    }
                                }
                            }

                            DispatcherUtil.BeginInvoke(() =>
                            {
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }

                                ShowMomentDetailDialog(momentDetailList);
                            }, 0);
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }
                            }, 0);
                        }
                    }
                    catch (Exception)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }

                            ShowServiceErrorDialog();
                        }, 0);
                    }
                }), new AccountManager.OnRequestFailHandler((e) =>
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }

                        ShowServiceErrorDialog();
                    }, 0);
                }), DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), momentData.NoteId, -1);
            });

            ShowProgressDialog();
        }

        /// <summary>
        /// Sends the delete request from a worker thread while the progress dialog blocks the UI.
        /// Unlike the like requests, a status other than 1 shows the error dialog.
        /// </summary>
        public void DeleteMoment(MomentData momentData)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                AccountManager.GetInstance().DeleteNote(new AccountManager.OnRequestSuccessHandler((data) =>
                {
                    try
                    {
                        JsonObject jsonObject = data as JsonObject;
                        int status = (int)jsonObject[Writer.ro9grkz0("", "", 1, 6)];

                        if (status == 1)
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                // The item is removed here first, and then the removal is
                                // broadcast. This window's own OnRemoveMoment handler may then try
                                // to remove it again, which changes nothing because the item is
                                // already gone.
                                viewModel.MomentList.Remove(momentData);
                                MqttEvent.GetInstance().DispatchRemoveMoment(momentData);

                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }
                            }, 0);
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }

                                ShowServiceErrorDialog();
                            }, 0);
                        }
                    }
                    catch (Exception)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }

                            ShowServiceErrorDialog();
                        }, 0);
                    }
                }), new AccountManager.OnRequestFailHandler((e) =>
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }

                        ShowServiceErrorDialog();
                    }, 0);
                }), DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), momentData.NoteId);
            });

            ShowProgressDialog();
        }

        private void ShowLikeListDialog(MomentData momentData, ObservableCollection<SimpleUserData> likeList)
        {
            LikeListDialog dialog = new LikeListDialog(momentData, likeList)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = DialogUtil.FindOwnerWindow(this)
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// banList starts empty and is read after the modal forward dialog returns. If the dialog
        /// added any entries, an information dialog shows their count. Its first button opens
        /// BanGroupListWindow without closing that dialog, because Button1Close is false.
        /// </summary>
        private void ShowForwardContactDialog(string sharePostMessage)
        {
            List<CompoundContact> banList = new List<CompoundContact>();
            Window forwardWindow = new ForwardContactDialog(sharePostMessage, banList)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = DialogUtil.FindOwnerWindow(this)
            };
            forwardWindow.ShowDialog();

            if(banList != null && banList.Count > 0)
            {
                CustomDialog dialog = new CustomDialog()
                {
                    Title = Application.Current.Resources["Dialog_Title_Information"].ToString(),
                    DialogMessage = string.Format(Application.Current.Resources["Dialog_Text_MsgBan"].ToString(), banList.Count),
                    Button1Label = Application.Current.Resources["Dialog_Button_Detail"].ToString(),
                    Button2Label = Application.Current.Resources["Dialog_Button_Cancel"].ToString(),
                    Button1Close = false,
                    Button1Click = (obj, e) =>
                    {
                        Window banGroupListWindow = new BanGroupListWindow(banList);
                        banGroupListWindow.Owner = DialogUtil.FindOwnerWindow(this);
                        banGroupListWindow.ShowDialog();
                    },
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize,
                    Owner = DialogUtil.FindOwnerWindow(this)
                };
                dialog.ShowDialog();
            }
        }


        /// <summary>
        /// The dialog works on the copied list passed in. The false argument is passed as it
        /// stands.
        /// </summary>
        private void ShowFileListDialog(List<PostFileData> fileList, string zipPassword)
        {
            Window Dialog = new MomentFileListDialog(fileList, false, zipPassword)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = DialogUtil.FindOwnerWindow(this)
            };
            Dialog.ShowDialog();
        }

        /// <summary>
        /// The detail window is a shared instance, so each call loads new content into the same
        /// window.
        /// </summary>
        private void ShowMomentDetailDialog(ObservableCollection<MomentDetailData> momentDetailList)
        {
            MomentDetailWindow.GetInstance().LoadMomentDetail(momentDetailList);
        }

        /// <summary>
        /// Opens the create or edit window without blocking, centred on the screen and not owned by
        /// this window. A null post means a new post. It is created through the dispatcher so the
        /// triggering mouse event finishes first.
        /// </summary>
        private void ShowCreateMomentDialog(MomentData momentData)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                Window dialog = new CreateMomentWindow(momentData)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                dialog.Show();
            }, 0);
        }

        /// <summary>
        /// Asks for confirmation. Only the second button (Delete) calls DeleteMoment, and the first
        /// button simply closes the dialog.
        /// </summary>
        private void ShowDeleteMomentDialog(MomentData momentData)
        {
            CustomDialog dialog = new CustomDialog()
            {
                WindowTitle = Application.Current.Resources["Dialog_Button_Delete"].ToString(),
                DialogMessage = Application.Current.Resources["Dialog_Text_NeedDeleteMoment"].ToString(),
                Button1Label = Application.Current.Resources["Dialog_Button_Cancel"].ToString(),
                Button2Label = Application.Current.Resources["Dialog_Button_Delete"].ToString(),
                Button2Click = (obj, e) =>
                {
                    DeleteMoment(momentData);
                },
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Owner = DialogUtil.FindOwnerWindow(this)
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Measures how wide and tall the text would draw in the text box's font, at one pixel per
        /// device-independent unit. The brush has no effect on the size. SetMomentShowMore uses it
        /// to fit the last shown line.
        /// </summary>
        private Size MeasureString(string candidate, TextBox textBlock)
        {
            var formattedText = new FormattedText(
                candidate,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
                textBlock.FontSize,
                Brushes.Black,
                new NumberSubstitution(),
                1);

            return new Size(formattedText.Width, formattedText.Height);
        }

        /// <summary>
        /// Same measurement but always bold. It is used for the "more" label, which is drawn bold
        /// next to the truncated line.
        /// </summary>
        private Size MeasureBoldString(string candidate, TextBox textBlock)
        {
            var formattedText = new FormattedText(
                candidate,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(textBlock.FontFamily, textBlock.FontStyle, FontWeights.Bold, textBlock.FontStretch),
                textBlock.FontSize,
                Brushes.Black,
                new NumberSubstitution(),
                1);

            return new Size(formattedText.Width, formattedText.Height);
        }

        /// <summary>
        /// Runs when a post's text box is bound to another post. Without ShowMore the URL check is
        /// forced even on a collapsed box, so a box that showed links for the previous post is
        /// checked again. With ShowMore, a text of at most five lines is shown whole and the flag
        /// is cleared, and longer text is truncated by SetMomentShowMore. LineCount depends on the
        /// box having been laid out.
        /// </summary>
        private void TextBox_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            MomentData momentData = ((FrameworkElement)textBox).DataContext as MomentData;
            if (momentData == null || !momentData.ShowMore)
            {
                CheckUrlLink(textBox, true);
            }
            else
            {
                if (textBox.LineCount <= 5)
                {
                    CheckUrlLink(textBox, true);
                    momentData.ShowMore = false;
                }
                else
                {
                    SetMomentShowMore(momentData, textBox);
                }
            }
        }

        /// <summary>
        /// Same decision as on a data context change, but the URL check is not forced, so a box
        /// already collapsed behind its rich text box is left as it is.
        /// </summary>
        private void TextBox_Loaded(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            MomentData momentData = ((FrameworkElement)textBox).DataContext as MomentData;
            if (momentData == null || !momentData.ShowMore)
            {
                CheckUrlLink(textBox);
            }
            else
            {
                if (textBox.LineCount <= 5)
                {
                    CheckUrlLink(textBox);
                    momentData.ShowMore = false;
                }
                else
                {
                    SetMomentShowMore(momentData, textBox);
                }
            }
        }

        private void CheckUrlLink(TextBox textBox, bool forceCheck = false)
        {
            // Unless forced, a collapsed text box is skipped because its rich text box already
            // shows this content.
            if (!forceCheck && textBox.Visibility == Visibility.Collapsed)
            {
                return;
            }

            string txt = textBox.Text;

            RichTextBox richTextBox = null;
            Grid parent = ((FrameworkElement)textBox).Parent as Grid;

            // Matches a scheme, "://", a host with at least one dotted part and an optional path
            // that does not end on trailing punctuation such as a full stop or a comma.
            var regex = new Regex(@"(http|ftp|https|mailto):\/\/[\w\-_]+(\.[\w-]+)+([\w\-\.,@?^=%&;:/~\+#]*[\w\-\@?^=%&;/~\+#])?", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            Match match = regex.Match(txt);
            int matchCount = 0;
            // The loop only tests whether at least one match exists, so matchCount ends as 0 or 1.
            while (match.Success)
            {
                matchCount++;
                break;
            }

            if (matchCount == 0)
            {
                if (textBox.Visibility == Visibility.Collapsed)
                {
                    for (int i = parent.Children.Count - 1; i >= 0; i--)
                    {
                        if (parent.Children[i] is RichTextBox)
                        {
                            richTextBox = parent.Children[i] as RichTextBox;

                            break;
                        }
                    }

                    if (richTextBox != null)
                    {
                        richTextBox.Visibility = Visibility.Collapsed;
                    }

                    textBox.Visibility = Visibility.Visible;
                }
            }
            else
            {
                FlowDocument doc = new FlowDocument();

                int lastIndex = 0;
                match = regex.Match(txt);

                Paragraph paragraph = new Paragraph();
                doc.Blocks.Add(paragraph);
                while (match.Success)
                {
                    // Group 0 is the whole match and always has one capture on success. The loop
                    // therefore handles the whole match and breaks before the inner groups.
                    for (int i = 0; i < match.Groups.Count; i++)
                    {
                        if (match.Groups[i].Captures.Count > 0)
                        {
                            CaptureCollection cc = match.Groups[i].Captures;
                            for (int j = 0; j < cc.Count; j++)
                            {
                                Capture c = cc[j];
                                // preText is the plain text between the end of the previous link
                                // and this one. It is added only when it is non-empty.
                                string preText = txt.Substring(lastIndex, c.Index - lastIndex);
                                if (preText.Length > 0)
                                {
                                    Run run = new Run(preText);
                                    paragraph.Inlines.Add(run);
                                }

                                string linkText = c.ToString();
                                // Web links become hyperlinks to the text itself, mail addresses
                                // get a "mailto:" prefix, and anything else stays plain text.
                                if (CommonUtil.IsValidUrl(linkText))
                                {
                                    Run run = new Run(linkText);
                                    Hyperlink hyperlink = new Hyperlink(run) { NavigateUri = new Uri(linkText) };
                                    hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
                                    paragraph.Inlines.Add(hyperlink);
                                }
                                else if (CommonUtil.IsMailUrl(linkText))
                                {
                                    Run run = new Run(linkText);
                                    Hyperlink hyperlink = new Hyperlink(run) { NavigateUri = new Uri("mailto:" + linkText) };
                                    hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
                                    paragraph.Inlines.Add(hyperlink);
                                }
                                else
                                {
                                    Run run = new Run(linkText);
                                    paragraph.Inlines.Add(run);
                                }
                                // Moves past this link so the next slice of plain text starts
                                // right after it.
                                lastIndex = c.Index + linkText.Length;
                            }
                            break;
                        }
                    }
                    match = match.NextMatch();
                }

                // Adds whatever text follows the last link.
                if (matchCount > 0 && lastIndex < txt.Length)
                {
                    string preText = txt.Substring(lastIndex, txt.Length - lastIndex);
                    Run run = new Run(preText);
                    paragraph.Inlines.Add(run);
                }

                // The last RichTextBox among the Grid's children receives the document. If there
                // is none, the text box stays visible and the document is dropped.
                for (int i = parent.Children.Count - 1; i >= 0; i--)
                {
                    if (parent.Children[i] is RichTextBox)
                    {
                        richTextBox = parent.Children[i] as RichTextBox;
                        break;
                    }
                }

                if (richTextBox != null)
                {
                    richTextBox.Document = doc;

                    textBox.Visibility = Visibility.Collapsed;
                    richTextBox.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Starts the link through the shell only when it is a mailto link or CommonUtil.IsValidUrl
        /// accepts it. A failure to start is only logged.
        /// </summary>
        void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                if (e.Uri.AbsoluteUri.ToString().StartsWith("mailto:") || CommonUtil.IsValidUrl(e.Uri.AbsoluteUri))
                {
                    Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
                    {
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex) { LogUtil.GetInstance().Debug(typeof(MainChat), Writer.ro9grkz0("", "", 4, 25) + ex.Message); }
        }

        private void SetMomentShowMore(MomentData momentData, TextBox textBox)
        {
            string momentMsg = "";
            for (int i = 0; i < textBox.LineCount; i++)
            {
                if (i >= 4)
                {
                    string str = textBox.GetLineText(i);
                    if (str.EndsWith(Writer.ro9grkz0("", "", 1, 2)))
                    {
                        str = str.Substring(0, str.Length - 2);
                    }
                    if (str.EndsWith(Writer.ro9grkz0("", "", 1, 1)))
                    {
                        str = str.Substring(0, str.Length - 1);
                    }
                    var lastLineWidth = MeasureString(str, textBox);
                    var moreTxtWidth = MeasureBoldString(Application.Current.Resources["GroupList_MomentMoreText"].ToString(), textBox);
                    if (lastLineWidth.Width + moreTxtWidth.Width > textBox.ActualWidth)
                    {
                        int idx = 1;
                        string testStr = str;
                        while (lastLineWidth.Width + 4 + moreTxtWidth.Width > textBox.ActualWidth)
                        {
                            // Stops when there is nothing left to remove. The last testStr tried
                            // is then the empty string.
                            if (str.Length - idx < 0)
                            {
                                break;
                            }
                            testStr = str.Substring(0, str.Length - idx);
                            lastLineWidth = MeasureString(testStr, textBox);
                            idx++;
                        }
                        momentMsg += testStr;
                        // The label's left margin is the kept line's width plus the same 4-unit
                        // gap, so the label sits just after the text.
                        momentData.MoreBtnMargin = new Thickness(lastLineWidth.Width + 4, 0, 0, 0);
                        momentData.ShowMore = true;
                    }
                    else
                    {
                        momentMsg += str;
                        momentData.MoreBtnMargin = new Thickness(lastLineWidth.Width + 4, 0, 0, 0);
                        momentData.ShowMore = true;
                    }

                    break;
                }
                else
                {
                    momentMsg += textBox.GetLineText(i);
                }
            }
            // Replacing the text fires TextChanged. With ShowMore now true, TextBox_TextChanged
            // skips the URL check on the cut text.
            textBox.Text = momentMsg;
        }

        /// <summary>
        /// Expands a truncated post. It clears ShowMore, then sets Msg to empty and back, so the
        /// bound value changes twice and the text box gets the full message again even though the
        /// final value is the same. The URL check then runs on the full text through TextChanged.
        /// </summary>
        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MomentData momentData = ((FrameworkElement)(sender as TextBlock)).DataContext as MomentData;
            if (momentData == null || !momentData.ShowMore)
            {
                return;
            }

            momentData.ShowMore = false;
            var msg = momentData.Msg;
            momentData.Msg = "";
            momentData.Msg = msg;
        }

        /// <summary>
        /// The URL check is skipped while the text is cut for "more", so a shortened link is not
        /// turned into a hyperlink.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            MomentData momentData = ((FrameworkElement)textBox).DataContext as MomentData;
            if (momentData == null || !momentData.ShowMore)
            {
                CheckUrlLink(textBox);
            }
        }

        /// <summary>
        /// Switches to the user's own posts unless they are already shown. No display name is
        /// passed, so PersonalDisplayName becomes empty.
        /// </summary>
        private void SelfThumb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!PersonalTargetId.Equals(DataManager.GetInstance().GetAccountId()))
            {
                PersonalTargetId = DataManager.GetInstance().GetAccountId();
                SetPesonalView(PersonalTargetId);

                if (viewModel.MomentList != null && viewModel.MomentList.Count > 0)
                {
                    viewModel.MomentList.Clear();
                }

                LoadPublicPosts(-1);
            }
        }

        /// <summary>
        /// Switches to the clicked post's creator and clears the list before loading their first
        /// page. Clicking a post by the creator already shown does nothing.
        /// </summary>
        private void FriendThumb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MomentData momentData = ((FrameworkElement)(sender as Border)).DataContext as MomentData;
            if (momentData != null && !PersonalTargetId.Equals(momentData.CreatorId))
            {
                PersonalTargetId = momentData.CreatorId;
                SetPesonalView(momentData.CreatorId, momentData.CreatorDisplayName);

                if (viewModel.MomentList != null && viewModel.MomentList.Count > 0)
                {
                    viewModel.MomentList.Clear();
                }

                LoadPublicPosts(-1);
            }
        }

        /// <summary>
        /// Returns to the public feed with id 0 and an empty display name. It does nothing when the
        /// public feed is already shown.
        /// </summary>
        private void BackToPublic_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (PersonalTargetId != 0)
            {
                PersonalTargetId = 0;
                SetPesonalView(PersonalTargetId);

                if (viewModel.MomentList != null && viewModel.MomentList.Count > 0)
                {
                    viewModel.MomentList.Clear();
                }

                LoadPublicPosts(-1);
            }
        }

        /// <summary>
        /// IsPersonal is true for any target other than 0. The display name is stored in both
        /// cases, and callers pass an empty name for the public feed and for the user's own posts.
        /// </summary>
        private void SetPesonalView(long targetId, string creatorDisplayName = "")
        {
            if (targetId == 0)
            {
                viewModel.IsPersonal = false;
                viewModel.PersonalDisplayName = creatorDisplayName;
            } else
            {
                viewModel.IsPersonal = true;
                viewModel.PersonalDisplayName = creatorDisplayName;
            }
        }

        /// <summary>
        /// Writes the image's Tag, the post, the event arguments and the error to the debug log.
        /// Any exception while building that text, such as a missing post or error, is swallowed.
        /// </summary>
        private void Image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            try
            {
                LogUtil.GetInstance().Debug(typeof(MomentWindow), Writer.ro9grkz0("", "", 3, 24) + (sender as Image).Tag?.ToString() + Writer.ro9grkz0("", "", 2, 9) + ((sender as Image).DataContext as MomentData).ToString() + Writer.ro9grkz0("", "", 2, 15) + e?.ToString() + Writer.ro9grkz0("", "", 1, 3) + e.ErrorException.Message + Writer.ro9grkz0("", "", 1, 3) + e.ErrorException?.ToString());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Marks the post so its view can react to the failed link preview image.
        /// </summary>
        private void PreviewUrlImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            MomentData momentData = ((FrameworkElement)(sender as Image)).DataContext as MomentData;
            if (momentData != null)
            {
                momentData.PreviewUrlImageFailed = true;
            }
        }

        /// <summary>
        /// Opens the preview's URL through the shell only when CommonUtil.IsValidUrl accepts it. A
        /// failure to start is only logged.
        /// </summary>
        private void PreviewUrl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MomentData momentData = ((FrameworkElement)(sender as Border)).DataContext as MomentData;
            if (momentData != null && momentData.ParseLinkData != null)
            {
                try
                {
                    string linkUrl = momentData.ParseLinkData.PreviewUrl;

                    if (CommonUtil.IsValidUrl(linkUrl))
                    {
                        Process.Start(new ProcessStartInfo(new Uri(linkUrl).AbsoluteUri)
                        {
                            UseShellExecute = true
                        });
                    }
                }
                catch (Exception ex) { LogUtil.GetInstance().Debug(typeof(MainChat), Writer.ro9grkz0("", "", 4, 25) + ex.Message); }
            }
        }

        /// <summary>
        /// Used for both language change and logout. It simply closes the window, and OnClosed then
        /// removes the MqttEvent handlers.
        /// </summary>
        private void MomentWindow_OnChangeLanguage()
        {
            btnClose_Click(null, null);
        }
    }
}
