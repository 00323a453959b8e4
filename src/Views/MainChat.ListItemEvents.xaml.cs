/*
 * Handles the mouse, keyboard and menu events of the chat message list and the note panel, plus a
 * few group updates pushed to the open room. Drag selection across messages is spread over several
 * handlers. ListViewItem_PreviewMouseDown sets the StartMsg anchor and clears every IsDrawSelected
 * flag, ListViewItem_MouseEnter marks the range between the anchor and the hovered item, and
 * ListViewItem_PreviewMouseUp clears StartMsg and LastClickedObject. TextBox_PreviewMouseDown and
 * TextBox_MouseLeave capture the mouse on the list so a drag that starts inside a message's text
 * can reach other items. Ctrl+C then copies the marked block, and every selection handler does
 * nothing while viewModel.ShowCheck is true.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.Util;
using LorraRex.ViewModel;

namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for MainChat.xaml
    /// </summary>
    public partial class MainChat : UserControl, IDisposable, IRecipient<MainChatViewModel.MainChatAction>
    {
        /// <summary>
        /// Builds the context menu for a note whose upload failed, with one to three items.
        /// Re-upload and skip appear only when the note's CanReUpload and CanSkipUpload return
        /// true, and cancel is always added last. Each click handler captures the same postData
        /// instance, so changes made by one item are seen by the others.
        /// </summary>
        private ContextMenu BuildFailedPostMenu(LorraRex.DB.Data.PostData postData)
        {
            ContextMenu menu = new ContextMenu();
            MenuItem item;
            if (postData.CanReUpload())
            {
                item = new MenuItem();
                item.Header = Application.Current.Resources["Note_ReUpload"].ToString();
                item.Click += (sender1, e1) =>
                {
                    // The status is reset to 0 in the database and on the in-memory object before
                    // the note is queued again, so both copies agree when UploadNoteUtil picks it
                    // up.
                    LorraRex.DB.DBManager.GetInstance().UpdateNoteStatus(postData.LocalNoteId, 0);
                    postData.Status = 0;
                    UploadNoteUtil.GetInstance().Add(postData);
                };
                menu.Items.Add(item);
            }
            if (postData.CanSkipUpload())
            {
                item = new MenuItem();
                item.Header = Application.Current.Resources["Note_SkipUpload"].ToString();
                item.Click += (sender1, e1) =>
                {
                    // Unlike re-upload, only the in-memory status is reset here, and the note goes
                    // straight to DoCreateNote instead of the upload queue.
                    postData.Status = 0;
                    UploadNoteUtil.GetInstance().DoCreateNote(postData);
                };
                menu.Items.Add(item);
            }
            // The cancel entry has no condition, so even a note that allows neither re-upload nor
            // skip gets a one-item menu.
            item = new MenuItem();
            item.Header = Application.Current.Resources["Note_CancelUpload"].ToString();
            item.Click += (sender1, e1) =>
            {
                ShowConfirmCancelUploadDialog(postData, false);
            };
            menu.Items.Add(item);
            return menu;
        }

        /// <summary>
        /// Flips the visibility of the note type filter, and the three NoteType handlers below
        /// close it again.
        /// </summary>
        private void NoteFilterButton_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ShowNoteFilter = !viewModel.ShowNoteFilter;
        }

        /// <summary>
        /// The three NoteType handlers differ only in the constant they apply. Posts are cleared
        /// only when the type actually changes, so picking the current type again keeps the shown
        /// list while GetRoomNoteList is still called for the current room with -1.
        /// </summary>
        private void NoteTypeAll_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.CurrentNoteType != ConstantUtil.NOTE_TYPE_ALL)
            {
                viewModel.PostMessages.Clear();
            }
            viewModel.CurrentNoteType = ConstantUtil.NOTE_TYPE_ALL;
            viewModel.ShowNoteFilter = false;
            viewModel.GetRoomNoteList(viewModel.GetCurrentRoomId(), -1);
        }
        private void NoteTypePost_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.CurrentNoteType != ConstantUtil.NOTE_TYPE_POST)
            {
                viewModel.PostMessages.Clear();
            }
            viewModel.CurrentNoteType = ConstantUtil.NOTE_TYPE_POST;
            viewModel.ShowNoteFilter = false;
            viewModel.GetRoomNoteList(viewModel.GetCurrentRoomId(), -1);
        }
        private void NoteTypeAlbum_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.CurrentNoteType != ConstantUtil.NOTE_TYPE_ALBUM)
            {
                viewModel.PostMessages.Clear();
            }
            viewModel.CurrentNoteType = ConstantUtil.NOTE_TYPE_ALBUM;
            viewModel.ShowNoteFilter = false;
            viewModel.GetRoomNoteList(viewModel.GetCurrentRoomId(), -1);
        }

        /// <summary>
        /// Starts a drag selection. Nothing happens in check mode, and only a pressed left button
        /// sets the anchor.
        /// </summary>
        private void ListViewItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.ShowCheck)
            {
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                System.Windows.Controls.ListViewItem listViewItem = sender as System.Windows.Controls.ListViewItem;
                LorraRex.DB.Data.BaseMessage data = listViewItem.DataContext as LorraRex.DB.Data.BaseMessage;
                // StartMsg is the anchor that ListViewItem_MouseEnter uses as one end of the
                // marked range, until PreviewMouseUp clears it.
                StartMsg = data;

                // 清除輸入框反紅出來的文字
                TextBox tb = FindTextBox<TextBox>(sender as System.Windows.Controls.ListViewItem);
                if (tb != null)
                {
                    tb.Select(0, 0);
                }

                // Clearing every row means a new press always starts from an empty selection. Any
                // exception here is swallowed, which can leave some rows still marked.
                try
                {
                    // 清除重選前的反藍
                    for (int i = 0; i < viewModel.Messages.Count; i++)
                    {
                        viewModel.Messages[i].IsDrawSelected = false;
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Ends the drag. With StartMsg null, MouseEnter stops extending the range, and with
        /// LastClickedObject null, TextBox_MouseLeave stops capturing the mouse. The marks already
        /// drawn stay set for Ctrl+C.
        /// </summary>
        private void ListViewItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            LastClickedObject = null;
            StartMsg = null;
        }

        /// <summary>
        /// Redraws the selection in one pass over Messages each time the pointer enters an item
        /// while the left button is held. The first row that is either end (anchor or hovered item)
        /// turns on markMode. Each row after it is marked until the other end is reached, and that
        /// row is marked too. Every later row is then cleared, so the range works in either drag
        /// direction. Example: with rows A,B,C,D,E, StartMsg D and the pointer on B, B through D
        /// end up marked and A and E end up cleared.
        /// </summary>
        private void ListViewItem_MouseEnter(object sender, MouseEventArgs e)
        {
            if (viewModel.ShowCheck)
            {
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed && StartMsg != null)
            {
                try
                {
                    System.Windows.Controls.ListViewItem listViewItem = sender as System.Windows.Controls.ListViewItem;
                    LorraRex.DB.Data.BaseMessage currentMsg = listViewItem.DataContext as LorraRex.DB.Data.BaseMessage;
                    bool markMode = false;
                    bool stopMarkMode = false;
                    for (int i = 0; i < viewModel.Messages.Count; i++)
                    {
                        // When the pointer returns to the anchor item, every row is unmarked. A
                        // drag within one message is left to its own text selection.
                        if (currentMsg == StartMsg)
                        {
                            viewModel.Messages[i].IsDrawSelected = false;
                        }
                        else if (stopMarkMode)
                        {
                            viewModel.Messages[i].IsDrawSelected = false;
                        }
                        else if (markMode)
                        {
                            if (viewModel.Messages[i] == currentMsg || viewModel.Messages[i] == StartMsg)
                            {
                                stopMarkMode = true;
                            }
                            viewModel.Messages[i].IsDrawSelected = true;
                        }
                        else
                        {
                            // The first endpoint found starts marking and is marked itself. Rows
                            // before it stay cleared.
                            if (viewModel.Messages[i] == currentMsg || viewModel.Messages[i] == StartMsg)
                            {
                                markMode = true;
                                viewModel.Messages[i].IsDrawSelected = true;
                            }
                            else
                            {
                                viewModel.Messages[i].IsDrawSelected = false;
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    LogUtil.GetInstance().Info(typeof(MainChat), "ListViewItem_MouseEnter ERROR" + ex.ToString());
                }
            }

        }

        /// <summary>
        /// Records which message text box a left press started in, but only when the press lands
        /// inside a ListViewItem.
        /// </summary>
        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.ShowCheck)
            {
                return;
            }
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DependencyObject dep = (DependencyObject)e.OriginalSource;
                // Clicks on RichTextBox content report a Run, Hyperlink, Paragraph or FlowDocument
                // as the source. These are content elements outside the visual tree, and
                // VisualTreeHelper.GetParent throws for them. So the walk uses LogicalTreeHelper
                // for them and the visual tree for everything else, up to the RichTextBox.
                if (dep is System.Windows.Documents.Run || dep is System.Windows.Documents.Hyperlink || dep is System.Windows.Documents.FlowDocument || dep is System.Windows.Documents.Paragraph)
                {
                    while (!(dep == null || dep is System.Windows.Controls.RichTextBox)) //當到最上層時結束
                    {
                        if (dep is System.Windows.Documents.Run || dep is Hyperlink || dep is System.Windows.Documents.FlowDocument || dep is System.Windows.Documents.Paragraph)
                        {
                            dep = LogicalTreeHelper.GetParent(dep);
                        }
                        else
                        {
                            dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
                        }
                    }
                }
                // The walk goes on from there to the enclosing ListViewItem, using the same parent
                // rule. If it reaches the top of the tree without finding one, dep is null and
                // nothing is recorded.
                while (!(dep == null || dep is System.Windows.Controls.ListViewItem)) //當到最上層時結束
                {
                    if (dep is System.Windows.Documents.Run || dep is Hyperlink || dep is System.Windows.Documents.FlowDocument || dep is System.Windows.Documents.Paragraph)
                    {
                        dep = LogicalTreeHelper.GetParent(dep);
                    }
                    else
                    {
                        dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
                    }
                }
                if (dep == null)
                {
                    return;
                }
                LastClickedObject = sender as System.Windows.UIElement;
            }
        }

        private void TextBox_MouseLeave(object sender, MouseEventArgs e)
        {
            if (viewModel.ShowCheck)
            {
                return;
            }
            // The mouse is captured on the list only when the drag started in this same text box,
            // the button is still down and an anchor exists. SubTree capture lets the list's items
            // keep getting mouse events, so MouseEnter can extend the selection past the box's
            // edge.
            if (e.LeftButton == MouseButtonState.Pressed && StartMsg != null && LastClickedObject != null && LastClickedObject == sender)
            {
                Mouse.Capture(listMessage, CaptureMode.SubTree);
            }
        }

        private void listMessage_KeyDown(object sender, KeyEventArgs e)
        {
            if (viewModel.ShowCheck)
            {
                return;
            }
            // The modifier test uses equality, so Control alone must be held. Ctrl+Shift+C or
            // Ctrl+Alt+C does not copy.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.C)
            {
                CheckMultiCopy();
            }
        }

        /// <summary>
        /// Collects the marked messages in list order and hands them to CopyToClipboard. It returns
        /// true only when at least one was copied. The scan stops at the first unmarked row after a
        /// marked one, so only the first contiguous block counts. For example, marks on rows 2, 3
        /// and 5 copy rows 2 and 3. Marked rows whose type CanCopy rejects are skipped but do not
        /// end the block. An exception makes the method return false.
        /// </summary>
        private bool CheckMultiCopy()
        {
            bool ret = false;
            try
            {
                bool showSelected = false;

                List<LorraRex.DB.Data.BaseMessage> CopyData = new List<LorraRex.DB.Data.BaseMessage>();
                for (int i = 0; i < viewModel.Messages.Count; i++)
                {
                    if (viewModel.Messages[i].IsDrawSelected)
                    {
                        showSelected = true;
                        if (CommonUtil.CanCopy(viewModel.Messages[i].MsgType))
                        {
                            CopyData.Add(viewModel.Messages[i]);
                        }
                    }
                    else
                    {
                        if (showSelected)
                        {
                            break;
                        }
                    }
                }

                if (CopyData.Count > 0)
                {
                    CopyToClipboard(CopyData);
                    ret = true;
                }
            }
            catch (Exception ex)
            {
            }
            return ret;
        }

        /// <summary>
        /// Clears every draw mark unless the given message is itself marked, and forceUnselectAll
        /// skips that check and always clears.
        /// </summary>
        private void CheckUnselectAll(LorraRex.DB.Data.BaseMessage message, bool forceUnselectAll = false)
        {
            try
            {
                bool isItemSelected = false;
                if (!forceUnselectAll)
                {
                    // An album media item is not a list row of its own. Its state is taken from
                    // the AlbumMedia row whose UniqueId equals the item's AlbumId. If no such row
                    // exists, isItemSelected stays false and everything is cleared.
                    if (message is LorraRex.DB.Data.AlbumMediaData)
                    {
                        for (int i = 0; i < viewModel.Messages.Count; i++)
                        {
                            if (viewModel.Messages[i].MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.AlbumMedia))
                            {
                                if (viewModel.Messages[i].UniqueId == (message as LorraRex.DB.Data.AlbumMediaData).AlbumId)
                                {
                                    isItemSelected = viewModel.Messages[i].IsDrawSelected;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        isItemSelected = message.IsDrawSelected;
                    }
                }

                if (!isItemSelected)
                {
                    for (int i = 0; i < viewModel.Messages.Count; i++)
                    {
                        viewModel.Messages[i].IsDrawSelected = false;
                    }
                }

            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Setting the field to null after closing means a second call does nothing.
        /// </summary>
        private void CloseProgressDialog()
        {
            if(progressDialog != null)
            {
                progressDialog.Close();
                progressDialog = null;
            }
        }

        /// <summary>
        /// Reacts to a member position change only when the open room is the group with this id.
        /// </summary>
        private void OnChangeGroupPos(long groupId, string accountName, int pos, string fromAccount)
        {
            LorraRex.DB.Data.CompoundChatRoom room = viewModel.GetLastroom();
            if (room == null || room.GroupInfo == null || room.GroupInfo.ID != groupId)
            {
                return;
            }

            // It acts when pos is 11 or when the change concerns the signed-in account. The block
            // flag is reset to false and then recomputed by SetBlockSendMessage. If sending ends
            // up blocked, the draft text and its mentions are discarded.
            if (pos == 11 || accountName == LorraRex.Data.DataManager.GetInstance().GetAccount())
            {
                viewModel.BlockSendMessage = false;
                viewModel.SetBlockSendMessage();
                if (viewModel.BlockSendMessage)
                {
                    textBoxChatRoom.Text = "";
                    MentionList.Clear();
                }
            }
        }

        public bool GetPostFieldState()
        {
            return viewModel.ShowPostField;
        }

        /// <summary>
        /// Handles group events for the open room only, and other groups' events are ignored. The
        /// work is queued on the UI thread with BeginInvoke because it writes view-model text and
        /// reads application resources.
        /// </summary>
        void OnGroupChange(Mqtt.Event.MqttEvent.MqttEventFrom from, Mqtt.Event.MqttEvent.MqttActionType action, long groupId)
        {
            LorraRex.DB.Data.CompoundChatRoom room = viewModel.GetLastroom();
            if(room == null || room.GroupInfo == null || room.GroupInfo.ID != groupId)
            {
                return;
            }
 
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
               // Only DisbandTime is handled, and every other action type falls through with no
               // effect. The timestamp is read from room.GroupInfo when the queued action runs,
               // not when the event arrived.
               switch (action)
               {
                   case LorraRex.Mqtt.Event.MqttEvent.MqttActionType.DisbandTime:
                       // ConvertTimeFromUtc rejects a Local-kind value, so forcing Utc kind keeps
                       // the call valid whatever kind LongToUTC returns. For example, 16:30 UTC
                       // shown in a UTC+8 zone becomes 00:30 of the next day. The same formatted
                       // string fills both the expiry text and the hint.
                       string newDisbandTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(TimeUtil.LongToUTC(room.GroupInfo.DisbandTimestamp), DateTimeKind.Utc), TimeZoneInfo.Local).ToString("yyyy/MM/dd HH:mm");
                       viewModel.DisbandText = string.Format(Application.Current.Resources["ChatRoom_ExpiredDateString"].ToString(), newDisbandTime);
                       viewModel.DisbandHint = string.Format(Application.Current.Resources["ChatRoom_InGroupDisbandDateString"].ToString(), newDisbandTime);
                       break;
               }
            }), 0);

        }

        /// <summary>
        /// A double left click quotes the message in the input box. The event is marked handled so
        /// nothing further reacts to it.
        /// </summary>
        void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.ShowCheck)
            {
                return;
            }
            if (e.ChangedButton == MouseButton.Left)
            {
                e.Handled = true;
                try
                {
                    System.Windows.Controls.ListViewItem listViewItem = sender as System.Windows.Controls.ListViewItem;
                    LorraRex.DB.Data.BaseMessage data = listViewItem.DataContext as LorraRex.DB.Data.BaseMessage;

                    // For text messages, if any TextBox holds keyboard focus, the click is left
                    // alone and no quote is made, so double-click text selection still works.
                    if (data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.Text))
                    {
                        if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox)
                        {
                            return;
                        }
                    }

                    if (data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.Text) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.Image) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.Video) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.File) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.Location) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.Sticker) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.SoundFile) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.GivePoint) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.VoiceCallTime) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.ExchangeCredits) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.ExchangePoints) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.AddContact) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.KickOut) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.DisbandTime) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.Band) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.ExchangeGifts) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.NoteShare) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.HeartTransfer) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.AlbumInviteShare) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.AlbumTextShare) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.CountdownPostShare) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.EventShare) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.GroupVoiceCallTime) ||
                        data.MsgType == ((int)LorraRex.DB.Data.BaseMessage.EMsgType.AlbumShare))
                    {
                        // Only messages with a positive GlobalID can be quoted. Focus then moves
                        // to the input box so the reply can be typed at once. Any exception in
                        // this handler is dropped without a trace.
                        if (data.GlobalID > 0)
                        {
                            viewModel.SetUseQuote(data);
                            textBoxChatRoom.Focus();
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Shows a modal information dialog that matches the room's identity badge. Any value other
        /// than the three cases does nothing.
        /// </summary>
        private void IdentityIcon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            switch (viewModel.IsTalleraOfficial)
            {
                case ConstantUtil.IDENTITY_ICON.CommonOfficial:
                    DispatcherUtil.Invoke(new Action(() =>
                    {
                        CustomDialogWithImage alertDialog = new CustomDialogWithImage
                        {
                            ImagePath = ConstantUtil.PATH_IMAGE_GOLDEN,
                            DialogMessage = Application.Current.Resources["Chatroom_Tips4_Text1"].ToString(),
                            Button2Label = Application.Current.Resources["Btn_Confirm"].ToString(),
                            DialogTitle = Application.Current.Resources["Chatroom_Tips4_Title2"].ToString(),
                            CancelBtnVisibility = false,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            ResizeMode = ResizeMode.NoResize
                        };
                        alertDialog.Owner = DialogUtil.FindOwnerWindow(this);
                        alertDialog.ShowDialog();
                    }));
                    break;
                case ConstantUtil.IDENTITY_ICON.TalleraOfficial:
                    DispatcherUtil.Invoke(new Action(() =>
                    {
                        CustomDialogWithImage alertDialog = new CustomDialogWithImage
                        {
                            ImagePath = ConstantUtil.PATH_IMAGE_BI,
                            DialogMessage = Application.Current.Resources["Chatroom_Tips4_Title2"].ToString(),
                            Button2Label = Application.Current.Resources["Btn_Confirm"].ToString(),
                            DialogTitle = Application.Current.Resources["Chatroom_Tips4_Title3"].ToString(),
                            CancelBtnVisibility = false,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            ResizeMode = ResizeMode.NoResize
                        };
                        alertDialog.Owner = DialogUtil.FindOwnerWindow(this);
                        alertDialog.ShowDialog();
                    }));
                    break;
                case ConstantUtil.IDENTITY_ICON.IllegalAlert:
                    string winTitle = Application.Current.Resources["Chatroom_Tips4_Title2"].ToString();
                    LorraRex.DB.Data.CompoundChatRoom room = viewModel.GetLastroom();
                    // A group room gets a different title from a one-to-one room for the
                    // illegal-account warning.
                    if (room.GroupInfo != null)
                    {
                        winTitle = Application.Current.Resources["Chatroom_Tips4_Title3"].ToString();
                    }
                    DispatcherUtil.Invoke(new Action(() =>
                    {
                        CustomDialog alertDialog = new CustomDialog
                        {
                            DialogMessage = Application.Current.Resources["Chatroom_Tips4_Title5"].ToString(),
                            Button2Label = Application.Current.Resources["Btn_Confirm"].ToString(),
                            DialogTitle = winTitle,
                            CancelBtnVisibility = false,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            ResizeMode = ResizeMode.NoResize
                        };
                        alertDialog.SetBtnStyle(2);
                        alertDialog.Owner = DialogUtil.FindOwnerWindow(this);
                        alertDialog.ShowDialog();
                    }));
                    break;
            }
        }

        /// <summary>
        /// Hides the phishing warning for this room from now on. The key is the contact's account
        /// name in a one-to-one room or the group id as text in a group. When neither gives a key,
        /// the banner is only closed.
        /// </summary>
        private void DoNotShow_Phishing(object sender, MouseButtonEventArgs e)
        {
            LorraRex.DB.Data.CompoundChatRoom room = viewModel.GetLastroom();
            string acc = "";
            if (room.ChatRoom != null && room.ChatRoom.Contact != null)
            {
                acc = room.ChatRoom.Contact != null ? room.ChatRoom.Contact.AccountName : "";
            }
            else if (room.GroupInfo != null)
            {
                acc = room.GroupInfo.ID.ToString();
            }

            if (acc == "")
            {
                ClosePhishingAlert(null, null);
                return;
            }

            string timestamp = TimeUtil.GetCurrentMilliseconds().ToString();
            // The current time in milliseconds is stored both as a setting under the key and as
            // the illegal-alert time for it, and then the banner is closed.
            DataManager.GetInstance().SetSetting(acc, TimeUtil.GetCurrentMilliseconds().ToString());
            DataManager.GetInstance().SetIllegalAlert(acc, timestamp);
            ClosePhishingAlert(null, null);
        }

        /// <summary>
        /// Stopping the ShowPhishingAlert storyboard ends its animations, so the banner goes back
        /// to its values outside the animation. FindResource throws if the storyboard resource
        /// cannot be found.
        /// </summary>
        private void ClosePhishingAlert(object sender, MouseButtonEventArgs e)
        {
            Storyboard story = (Storyboard)FindResource("ShowPhishingAlert");
            story.Stop();
        }

        /// <summary>
        /// Adds a shared post to the system calendar. The event is marked handled before the button
        /// check, so even a right click does not reach parent elements.
        /// </summary>
        private void AddCalendar_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (e.RightButton == MouseButtonState.Pressed)
            {
                return;
            }

            // The handler is wired to Grid, Border and Label elements, and the message comes from
            // the sender's DataContext. Any other sender, or a context that is not a BaseMessage,
            // ends the handler.
            LorraRex.DB.Data.BaseMessage message = null;
            if (sender is Grid)
            {
                message = ((Grid)sender).DataContext as LorraRex.DB.Data.BaseMessage;
            }
            else if (sender is Border)
            {
                message = ((Border)sender).DataContext as LorraRex.DB.Data.BaseMessage;
            }
            else if (sender is Label)
            {
                message = ((Label)sender).DataContext as LorraRex.DB.Data.BaseMessage;
            }
            if (message == null)
            {
                return;
            }

            try
            {
                // The calendar time is the action-time field of the message's original JSON. Parse
                // errors here are swallowed, and then no calendar entry is attempted.
                JsonObject obj = CommonUtil.GetJsonObjectFromString(message.OriMsg);
                long expireTime = CommonUtil.GetLongFromJson(obj, LorraRex.DB.Data.BaseMessage.TAG_ACTIONTIME);

                // AddToCalendar runs on a thread-pool thread, and its result is shown as a toast
                // back on the UI thread. Success shows the added text, and failure shows the
                // cancel label.
                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(delegate (object o)
                {
                    // 在執行緒中執行工作
                    bool ret = CommonUtil.AddToCalendar(message.SharePostContent, expireTime);
                    if (ret)
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            Mqtt.Event.MqttEvent.GetInstance().DispatchShowAnime(typeof(MainWindow), Application.Current.Resources["Calendar_AddSuccess_Text"].ToString());
                        }), 0);
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            Mqtt.Event.MqttEvent.GetInstance().DispatchShowAnime(typeof(MainWindow), Application.Current.Resources["Btn_Cancel"].ToString());
                        }), 0);
                    }
                }));
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Any mouse button on the full-screen sticker stops its animation first and then hides the
        /// overlay.
        /// </summary>
        private void FullScreenSticker_MouseDown(object sender, MouseButtonEventArgs e)
        {
            StopStickerAnimation();
            viewModel.FullScreenStickerVisibility = false;
        }

        /// <summary>
        /// Sets up the search date picker so no day after today in the current month can be chosen,
        /// and DisplayDateEnd keeps the picker from moving past the month's last day. For example,
        /// on the 10th of a 30-day month, days 11 to 30 are blacked out and the 30th is the last
        /// displayable date.
        /// </summary>
        private void CalSearchDateIni()
        {
            DateTime now = DateTime.Now;
            int year = now.Year;
            int month = now.Month;
            int DaysInThisMonth = DateTime.DaysInMonth(year, month);

            DateTime DisplayEndDate = new DateTime(year, month, DaysInThisMonth);
            // On the month's last day, tomorrow falls after DisplayEndDate, so there is nothing to
            // black out and no range is added.
            if (now.Day != DaysInThisMonth)
            {
                CalSearchDate.BlackoutDates.Add(new System.Windows.Controls.CalendarDateRange(now.AddDays(1), DisplayEndDate));
            }
            CalSearchDate.DisplayDateEnd = DisplayEndDate;

            // The selection is cleared and the view moves to the current month only after
            // displayScheduleChange is set to true.
            displayScheduleChange = true;
            CalSearchDate.SelectedDate = null;
            CalSearchDate.DisplayDate = DateTime.Now;
        }
    }
}
