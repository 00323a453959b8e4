/*
 * A WPF dialog lists the users who liked a moment through LikeListViewModel, and lets the user
 * open a contact card for a liker or unblock a blocked one. When the last row scrolls into view,
 * it asks AccountManager for the next page of likes, using the last item's NoteId and ServerTime
 * as the cursor, and appends the results through the view model. The isBusy and NeedLoadMore flags
 * allow one page request at a time and stop paging after an empty page. Network callbacks post
 * their UI work through DispatcherUtil.BeginInvoke, and the window listens for
 * EditContactWindowAction messages from construction until it closes.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using LorraRex.ViewModel;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorraRex.Views
{
    public partial class LikeListDialog : Window
        , IRecipient<EditContactWindowViewModel.EditContactWindowAction>
    {
        /// <summary>
        /// Created in the constructor from the moment and its first likes; LoadMoreLikes appends
        /// later pages to it.
        /// </summary>
        LikeListViewModel viewModel;

        /// <summary>
        /// Set at the start of LoadMoreLikes and cleared on the UI thread by every completion path,
        /// so repeated ScrollChanged events while a page is loading start no second request.
        /// </summary>
        private bool isBusy = false;
        /// <summary>
        /// Cleared only when a successful page yields no valid users, and never set again for this
        /// window; non-success statuses and errors leave it unchanged, so a later scroll tries
        /// again.
        /// </summary>
        private bool NeedLoadMore = true;

        public LikeListDialog(MomentData momentData, ObservableCollection<SimpleUserData> likeList)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new LikeListViewModel(momentData, likeList);
            DataContext = viewModel;
            // From here until OnClosed, every EditContactWindowAction sent on the default
            // messenger reaches Receive.
            WeakReferenceMessenger.Default.Register<EditContactWindowViewModel.EditContactWindowAction>(this);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unregistering here means a closed dialog no longer gets GoChat messages and Close is
            // not called on it again.
            WeakReferenceMessenger.Default.Unregister<EditContactWindowViewModel.EditContactWindowAction>(this);
            base.OnClosed(e);
        }

        /// <summary>
        /// Only GoChat is handled, by posting Close through DispatcherUtil.BeginInvoke instead of
        /// closing inside Receive; every other action type is ignored.
        /// </summary>
        public void Receive(EditContactWindowViewModel.EditContactWindowAction obj)
        {
            switch (obj.Type)
            {
                case EditContactWindowViewModel.EditContactWindowActionType.GoChat:
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        Close();
                    }), 0);
                    break;
                default:
                    break;
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The row's Grid has the liker's SimpleUserData as its DataContext, and a click on the
        /// current account's own row does nothing. A known contact is first updated from the like
        /// data; an unknown user gets a Contact built in memory from that data. A blocked contact
        /// gets an unblock prompt, and any other contact gets a contact card at the mouse position.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Contact contact;
            // The null check also covers a row whose DataContext is not a SimpleUserData.
            var simpleUser = (sender as Grid).DataContext as SimpleUserData;
            if (simpleUser == null || simpleUser.UserName.Equals(DataManager.GetInstance().GetAccount()))
            {
                return;
            }

            contact = DataManager.GetInstance().GetContact(simpleUser.UserName, false);
            if (contact != null)
            {
                //update displayname
                if (simpleUser.DisplayName.Length > 0 && !contact.DisplayName.Equals(simpleUser.DisplayName))
                {
                    contact.DisplayName = simpleUser.DisplayName;
                    DBManager.GetInstance().UpdateDisplayName(contact, simpleUser.DisplayName);
                }

                //update photokey
                if (!ProfileHandler.IsSamePhotoKey(contact.PhotoKey, simpleUser.PhotoKey))
                {
                    contact.PhotoKey = simpleUser.PhotoKey;
                    DBManager.GetInstance().UpdatePhotoKey(contact, simpleUser.PhotoKey);
                    // Delete the thumb photo first, then download the new one
                    HeadPortraitUtil.GetInstance().DeleteThumb(contact.AccountName);
                    HeadPortraitUtil.GetInstance().AddDownloadTask(contact.AccountName, simpleUser.PhotoKey, false, false);
                }
            }
            else
            {
                //not exist
                contact = new Contact(0, simpleUser.UserName, simpleUser.CustomId,
                    simpleUser.DisplayName, "", false, false, "", "", false, "",
                    simpleUser.UserDisplayName, simpleUser.PhotoKey, 0, false, false, false,
                    0, Constants.CONTACT_STATUS_UNDEFINED, false, "", 0, simpleUser.UserId, 0, false, "", (int)Constants.CONTACT_TYPE.NORMAL,
                    -1, 0, 0, 0, 0);
            }

            if (contact.Block)
            {
                CustomDialog dialog = new CustomDialog
                {
                    Title = string.Format(Application.Current.Resources["profile_unblock_name"].ToString(), contact.NameForDisplay),
                    WindowTitle = string.Format(Application.Current.Resources["profile_unblock_name"].ToString(), contact.NameForDisplay),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    DialogMessage = string.Format(Application.Current.Resources["profile_unblock_confirm_name"].ToString(), contact.NameForDisplay),
                    Button1Label = Application.Current.Resources["Cancel"].ToString(),
                    Button2Label = Application.Current.Resources["profile_unblock_btn"].ToString(),
                    Button2Click = (obj, ee) =>
                    {
                        // A positive UserId means the server id is already known and the unblock
                        // request can go out at once; otherwise the id is first fetched by account
                        // name.
                        if (contact.UserId > 0)
                        {
                            DoUnblockContact(contact);
                        }
                        else
                        {
                            GetUserIdAndUnBlock(contact);
                        }
                    },
                    ResizeMode = System.Windows.ResizeMode.NoResize
                };

                // The prompt is modal and owned by the window that DialogUtil resolves, and
                // CenterOwner positions it relative to that owner.
                dialog.Owner = DialogUtil.FindOwnerWindow(this);
                dialog.ShowDialog();
            }
            else
            {
                // PointToScreen gives device pixels; ShowEditContactWindow converts them back to
                // WPF units.
                ShowEditContactWindow(contact, PointToScreen(Mouse.GetPosition(this)));
            }
        }

        private void ShowEditContactWindow(Contact contact, Point position)
        {
            // The current account and contacts for which IsSecretBase is true never get a contact
            // card.
            if (contact.AccountName == DataManager.GetInstance().GetAccount() || contact.IsSecretBase()) return;

            // EditContactWindow is a shared instance; if SetContact rejects the contact, the
            // instance is closed instead of being shown.
            var editWin = EditContactWindow.GetInstance();
            editWin.WindowStartupLocation = WindowStartupLocation.Manual;
            var source = PresentationSource.FromVisual(this);
            // TransformToDevice's M11 and M22 are the horizontal and vertical DPI scale factors.
            // At 150% scaling, a click at screen X 600 gives M11 = 1.5 and Left = 400
            // device-independent units.
            var dpiScaleX = source.CompositionTarget.TransformToDevice.M11;
            var dpiScaleY = source.CompositionTarget.TransformToDevice.M22;
            editWin.Left = position.X / dpiScaleX;
            editWin.Top = position.Y / dpiScaleY;
            if (editWin.SetContact(contact, nameof(ResourceKeys.BChat), false, null))
            {
                editWin.ShowWindow();
            }
            else
            {
                EditContactWindow.CloseInstance();
            }
        }

        private void LikeListScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Paging is checked on every scroll change but proceeds only while more pages may
            // exist and no request is running.
            if(NeedLoadMore && !isBusy)
            {
                int lasetIndex = GetLastVisibleIndex(sender, listLikes);
                // Paging starts when the last visible index equals the last item's index. For
                // example, with 20 items and row 19 visible, item 19 becomes the cursor. A list of
                // zero or one item never pages, and if no row is found visible,
                // GetLastVisibleIndex returns Count - 1, which also passes this test.
                if (lasetIndex == listLikes.Items.Count - 1 && listLikes.Items.Count > 1)
                {
                    // The last item's NoteId and ServerTime are passed to GetLikeList as the point
                    // from which the next page continues.
                    SimpleUserData userData = listLikes.Items[listLikes.Items.Count - 1] as SimpleUserData;
                    if(userData != null)
                    {
                        LoadMoreLikes(userData);
                    }
                }
            }
        }

        private void LoadMoreLikes(SimpleUserData simpleUserData)
        {
            // The wait cursor set here is cleared again on each success, failure and exception
            // path below.
            isBusy = true;
            Mouse.OverrideCursor = Cursors.Wait;
            AccountManager.GetInstance().GetLikeList(data =>
            {
                try
                {
                    JsonObject response = data as JsonObject;
                    // Any exception while reading the response, such as a missing Status or list
                    // key, goes to the catch below, which shows the service error dialog.
                    int status = (int)response[JsonKeys.Status];
                    if (status == (int)Constants.HttpResponseCode.SUCCESS)
                    {
                        List<SimpleUserData> likeList = new List<SimpleUserData>();
                        JsonArray notelikelist = response[JsonKeys.NoteLikeList] as JsonArray;
                        for (int i = 0; i < notelikelist.Count; i++)
                        {
                            JsonObject json = notelikelist[i] as JsonObject;
                            SimpleUserData simpleUser = new SimpleUserData(json);
                            // Entries that do not form a valid SimpleUserData are dropped, so they
                            // neither reach the list nor count toward the page size.
                            if (simpleUser.IsValid)
                            {
                                likeList.Add(simpleUser);
                            }
                        }
                        // The page is parsed on the callback's thread, but the cursor, view model
                        // and flags change only inside this dispatched action.
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            Mouse.OverrideCursor = null;
                            viewModel.AddLikeList(likeList);
                            // A page in which no entry is valid counts as empty: likeList.Count is
                            // 0, so NeedLoadMore becomes false and scrolling stops requesting.
                            NeedLoadMore = likeList.Count > 0;
                            isBusy = false;
                        }), 0);
                    }
                    else
                    {
                        // A non-success status clears the cursor and busy flag without showing a
                        // dialog.
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            Mouse.OverrideCursor = null;
                            isBusy = false;
                        }), 0);
                    }
                }
                catch (Exception)
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        Mouse.OverrideCursor = null;
                        ShowServiceErrorDialog();
                        isBusy = false;
                    }), 0);
                }

            }, error =>
            {
                // A transport-level error resets the same state as the exception path and shows
                // the service error dialog.
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    Mouse.OverrideCursor = null;
                    ShowServiceErrorDialog();
                    isBusy = false;
                }), 0);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), simpleUserData.NoteId, simpleUserData.ServerTime);
        }

        /// <summary>
        /// Returns the index of the last item that is visible in the view.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="lists"></param>
        /// <returns></returns>
        private int GetLastVisibleIndex(object sender, ListView lists)
        {
            // This is the fallback when no container is found visible, and it is -1 for an empty
            // list.
            int lastVisibleItemIndex = lists.Items.Count - 1;
            if (lists.Items.Count > 0)
            {
                var scrollViewer = (FrameworkElement)sender;
                // The scan runs from the end, so the first visible container found is the lowest
                // one on screen.
                for (int i = lists.Items.Count - 1; i >= 0; i--)
                {
                    // ContainerFromItem returns null for a row that has no generated container,
                    // such as one virtualized away, and IsFullyOrPartiallyVisible treats null as
                    // not visible.
                    FrameworkElement itemContainer = (FrameworkElement)lists.ItemContainerGenerator.ContainerFromItem(lists.Items[i]);
                    if (IsFullyOrPartiallyVisible(itemContainer, scrollViewer))
                    {
                        lastVisibleItemIndex = i;
                        break;
                    }
                }
            }
            return lastVisibleItemIndex;
        }

        private bool IsFullyOrPartiallyVisible(FrameworkElement child, FrameworkElement scrollViewer)
        {
            if (child == null) return false;
            // The scroll viewer passed as sender must be a visual ancestor of the row for
            // TransformToAncestor to succeed.
            GeneralTransform childTransform = child.TransformToAncestor(scrollViewer);
            Rect childBoundsRelativeToScrollViewer = childTransform.TransformBounds(new Rect(new Point(0, 0), child.RenderSize));
            Rect scrollViewerBounds = new Rect(new Point(0, 0), scrollViewer.RenderSize);
            // IntersectsWith is true for any overlap, so a row cut off at the bottom edge still
            // counts as visible.
            return scrollViewerBounds.IntersectsWith(childBoundsRelativeToScrollViewer);
        }

        private void ShowServiceErrorDialog()
        {
            // Each failure path opens this as a modal dialog owned by this window and centered on
            // it.
            Window serverErrorWin = new ServerErrorDialog(true);
            serverErrorWin.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            serverErrorWin.Owner = this;
            serverErrorWin.ShowDialog();
        }

        private void gridHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException if the left button is no longer down,
                // and the catch ignores that case.
                if (e.ChangedButton == MouseButton.Left)
                    DragMove();
            }
            catch (Exception)
            {
                return;
            }
        }

        private void DoUnblockContact(Contact contact)
        {
            // The block API takes an array of ids; here it holds only this contact's UserId.
            JsonArray blockcontactlist = new JsonArray { contact.UserId };
            AccountManager.GetInstance().BlockOrUnBlock(data =>
            {
                JsonObject response = data as JsonObject;
                try
                {
                    int status = int.Parse(response[JsonKeys.Status].ToString());
                    
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        // On success, the block flag is cleared in the database before
                        // RefreshContact runs and the block change is sent through MqttEvent; any
                        // other status shows the error dialog.
                        if (status == (int)Constants.HttpResponseCode.SUCCESS)
                        {
                            DBManager.GetInstance().UpdateContactStatusAndBlock(contact.AccountName, contact.Status, false);
                            contact.Block = false;
                            DataManager.GetInstance().RefreshContact(contact.AccountName);
                            MqttEvent.GetInstance().DispatchContactBlockChange(contact.AccountName);
                        }
                        else
                        {
                            ShowServiceErrorDialog();
                        }
                    }), 0);
                }
                catch (Exception)
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        ShowServiceErrorDialog();
                    }), 0);
                }
            }, error =>
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    ShowServiceErrorDialog();
                }), 0);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), blockcontactlist, contact.IsBotAccount() ? JsonKeys.BotId : JsonKeys.UserId, false);
        }

        private void GetUserIdAndUnBlock(Contact contact)
        {
            // A name that fails IsInvalidGetProfileName's check shows the error dialog without any
            // request being sent.
            if(CommonUtil.IsInvalidGetProfileName(contact.AccountName))
            {
                ShowServiceErrorDialog();
                return;
            }
            List<string> namelist = new List<string>();
            namelist.Add(contact.AccountName);
            AccountManager.GetInstance().GetProfileByUserName(data =>
            {
                JsonObject response = data as JsonObject;
                // The status is parsed on the callback's thread, and only the following UI work is
                // dispatched.
                int status = int.Parse(response[JsonKeys.Status].ToString());
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    if (status == (int)Constants.HttpResponseCode.SUCCESS)
                    {
                        JsonArray contactlist = response[JsonKeys.ContactList] as JsonArray;
                        // A successful response with no contacts cannot supply a user id, so it is
                        // reported as a service error.
                        if (contactlist.Count == 0)
                        {
                            ShowServiceErrorDialog();
                            return;
                        }

                        // The first returned contact's UserId is stored on the contact and through
                        // DBManager before DoUnblockContact runs. A later unblock of the same
                        // contact then takes the direct path.
                        JsonObject contact_json = contactlist[0] as JsonObject;
                        var useridstring = (long)contact_json[JsonKeys.UserId];
                        contact.UserId = useridstring;
                        DBManager.GetInstance().UpdateUserId(contact.AccountName, useridstring);
                        DoUnblockContact(contact);
                    }
                    else
                    {
                        ShowServiceErrorDialog();
                    }
                }), 0);
            }, error =>
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    ShowServiceErrorDialog();

                }), 0);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), namelist);
        }
    }
}
