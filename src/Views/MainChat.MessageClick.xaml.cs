/*
 * Handles clicks inside the chat view: clicks on a pinned message or a chat message, which either
 * scroll the list or open related content. Chat message clicks are sorted by message type. Each
 * type opens a post, album, kanban card or board, a group call prompt or a map, or scrolls to a
 * quoted message. Posts and shared cards are fetched through AccountManager callbacks with the
 * account id and stored token, while a wait cursor is shown. Each success, status-800 and error
 * branch of those callbacks dispatches its cursor and dialog work through DispatcherUtil and then
 * shows a detail window or one of the modal notice dialogs below.
 */
using CefSharp;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.ViewModel;
using LorraRex.Util;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static LorraRex.ViewModel.MainChatViewModel;
using System.Media;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.UI.Notifications;
using System.Diagnostics;
using System.Windows.Media;
using GeneralStringKeys = LorraRex.Util.ResourceKeys;
using GroupChatStringKeys = LorraRex.Util.ResourceKeys;
using KanbanStringKeys = LorraRex.Util.ResourceKeys;
using AlbumStringKeys = LorraRex.Util.ResourceKeys;
using MomentStringKeys = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views
{
    public partial class MainChat : UserControl, IDisposable, IRecipient<MainChatAction>
    {
        /// <summary>
        /// Resolves which pinned entry was clicked by walking up the visual tree from the element
        /// actually hit, because the event source may be any nested element inside the item
        /// template.
        /// </summary>
        private void Pin_Click(object sender, MouseButtonEventArgs e)
        {
            DependencyObject dependencyObject = (DependencyObject)e.OriginalSource;
            while (dependencyObject != null && !(dependencyObject is ListViewItem))
            {
                dependencyObject = VisualTreeHelper.GetParent(dependencyObject);
            }
            // The click landed outside any ListViewItem, for example on the list's empty area, so
            // there is no pinned item to act on.
            if (dependencyObject == null) return;

            // Maps the container back to its bound data item so the view model receives the
            // message itself, not the UI element.
            object data = listPinMessage.ItemContainerGenerator.ItemFromContainer(dependencyObject);

            // Only Message and GroupMessage items are passed on; any other bound type is ignored
            // without feedback.
            if (data is Message || data is GroupMessage)
            {
                viewModel.ScrollToPin((BaseMessage)data);
            }
        }

        private void PinFold_Click(object sender, MouseButtonEventArgs e)
        {
            viewModel.ScrollToPinFold();
        }

        /// <summary>
        /// Shared click handler for message bubbles whose template root is a Grid, Border or Label;
        /// the message is taken from the sender's DataContext and routed by its MsgType.
        /// </summary>
        private void Message_click(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it from bubbling to parent elements, so an outer
            // handler does not react to the same click.
            e.Handled = true;

            if (e.RightButton == MouseButtonState.Pressed)
            {
            }
            else
            {
                BaseMessage baseMessage = null;
                if (sender is Grid)
                {
                    baseMessage = (sender as Grid).DataContext as BaseMessage;
                }
                else if (sender is Border)
                {
                    baseMessage = (sender as Border).DataContext as BaseMessage;
                }
                else if (sender is Label)
                {
                    baseMessage = (sender as Label).DataContext as BaseMessage;
                }

                // A sender of another element type, or one whose DataContext is not a BaseMessage,
                // ends here with no action.
                if (baseMessage == null)
                {
                    return;
                }

                // The branch work is queued on the dispatcher, so it runs after this handler has
                // returned.
                DispatcherUtil.InvokeAsync(new Action(() =>
                {
                    LastClickedObject = null;
                    // StartMsg is kept only when the same message is clicked again; clicking a
                    // different message clears it.
                    if (StartMsg != baseMessage)
                    {
                        StartMsg = null;
                    }

                    // A new-comment notification opens its post with the default note type, so a
                    // status-800 reply shows the post-deleted notice.
                    if (baseMessage.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_NEW_COMMENT)
                    {
                        GetPostDetail(baseMessage.NoteId);
                    }
                    else if (baseMessage.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_KANBAN_NEW_COMMENT
                        || baseMessage.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_KANBAN_MOVE_BOARD
                        || baseMessage.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_KANBAN_NEW_CARD
                        || baseMessage.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_KANBAN_DELEGATE
                        || baseMessage.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_KANBAN_EDIT_EXPIRE_DATE)
                    {
                        // For kanban notifications, missing ids fall back to -1 for the kanban and
                        // 0 for the card instead of throwing, and the card window opens for the
                        // current room with the final flag true.
                        JsonObject msgObject = CommonUtil.GetJsonObjectFromString(baseMessage.OriMsg);
                        long kanbanId = CommonUtil.GetLongFromJson(msgObject, LorraRex.Util.Constants.KeyKBID, -1);
                        long cardId = CommonUtil.GetLongFromJson(msgObject, LorraRex.Util.Constants.KeyCardId, 0);
                        ShowKanbanCardWindow(viewModel.GetCurrentRoomId(), kanbanId, cardId, null, viewModel.RoomDisplayText, true);
                    }
                    else if (baseMessage.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_KANBAN_SHARE_CARD)
                    {
                        try
                        {
                            // The wait cursor doubles as a re-entry guard: a second click while a
                            // card fetch is pending returns without starting another request.
                            if (Mouse.OverrideCursor == Cursors.Wait)
                            {
                                return;
                            }
                            Mouse.OverrideCursor = Cursors.Wait;
                            JsonObject obj = CommonUtil.GetJsonObjectFromString(baseMessage.OriMsg);
                            // These explicit casts and the RoomId lookup throw when a key is
                            // missing or not a number; the catch below then only clears the wait
                            // cursor.
                            long kanbanId = (long)obj[LorraRex.Util.Constants.KeyKBID];
                            long cardId = (long)obj[LorraRex.Util.Constants.KeyCardId];
                            string roodId = obj[LorraRex.Util.MessageKey.RoomId].ToString();
                            string title = CommonUtil.GetStringFromJson(obj, LorraRex.DB.Data.KanbanKeys.TITLE, "");

                            // The title passed on may be replaced by the other participant's
                            // display name for a two-user room; see GetKanbanTitle.
                            GetKanbanCardDetail(kanbanId, 
                                cardId, 
                                roodId, 
                                GetKanbanTitle(roodId, title));

                        }
                        catch (Exception ex)
                        {
                            Mouse.OverrideCursor = null;
                        }
                    }
                    else if (baseMessage.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_SHARE_POST
                        || baseMessage.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_NEW_POST
                        || baseMessage.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_CREATE_NOTE
                        || baseMessage.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_ADD_ALBUM_PHOTO
                        || baseMessage.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE_ALBUM_PHOTO
                        || baseMessage.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_CHANGE_ALBUM_NAME)
                    {
                        // The note type from the message is passed so that, if the server reports
                        // the note gone, the dialog matches a post or an album.
                        GetPostDetail(baseMessage.NoteId, baseMessage.GetNoteType());
                    }
                    else if (baseMessage.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_GROUP_CALL && baseMessage.IsCall)
                    {
                        // Group call messages open the call prompt only when IsCall is set;
                        // otherwise the click falls through to no branch and does nothing.
                        ShowGroupCallDialog();
                    }
                    else if (baseMessage.MsgType == MsgType.Text && baseMessage.IsLocation)
                    {
                        // Latitude and longitude are read from an object nested under
                        // LAT_LONG_KEY, escaped, and placed in a maps address at zoom level 15.
                        // UseShellExecute hands it to the system's default handler.
                        JsonObject jsonObject = CommonUtil.GetJsonObjectFromString(baseMessage.OriMsg);
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = string.Format("https://www.google.com/maps/@{0},{1},15z", Uri.EscapeDataString(jsonObject[LorraRex.Util.ConstantUtil.LAT_LONG_KEY][LorraRex.Util.ConstantUtil.KEY_MSG_LATITUDE].ToString()), Uri.EscapeDataString(jsonObject[LorraRex.Util.ConstantUtil.LAT_LONG_KEY][LorraRex.Util.ConstantUtil.KEY_MSG_LONGITUDE].ToString())),
                            UseShellExecute = true
                        };
                        Process.Start(startInfo);
                    }
                    else if (baseMessage.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_KANBAN_MOVE_ALL_CARDS)
                    {
                        try
                        {
                            // Unlike the other kanban branches, this one reads the board id from
                            // Msg rather than OriMsg and parses it as an int. Any parse or lookup
                            // failure is swallowed, so the click silently does nothing.
                            JsonObject obj = CommonUtil.GetJsonObjectFromString(baseMessage.Msg);
                            int kanbanId = int.Parse(obj[LorraRex.Util.Constants.KeyKBID].ToString());
                            ShowKanbanBoardWindow(viewModel.GetCurrentRoomId(true), viewModel.RoomDisplayText, kanbanId);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        // Plain messages act only when they quote another message; a QuoteGlobalId
                        // of zero or less means there is nothing to scroll to.
                        if (baseMessage.QuoteGlobalId <= 0)
                        {
                            return;
                        }
                        viewModel.ScrollToQuote(baseMessage);
                    }
                }));
            }
        }

        /// <summary>
        /// Picks the title for a shared card's window. For a room id made of user ids joined by
        /// '-', it returns the other participant's contact display name. Otherwise it returns the
        /// supplied kanban title.
        /// </summary>
        private string GetKanbanTitle(string roomId, string kanbanTitle)
        {
            string result = kanbanTitle;

            if (roomId.Contains(LorraRex.Util.Constants.MINUS))
            {
                bool find = false;
                // Example: account 12 and room "12-34" give find true and foundUserId 34. Room
                // "12-12" leaves foundUserId at -1, so the supplied title is kept. A non-numeric
                // segment makes long.Parse throw to the caller.
                string[] users = roomId.Split('-');
                long foundUserId = -1;
                foreach (var user in users)
                {
                    long userId = long.Parse(user);
                    if (userId == DataManager.GetInstance().GetAccountId())
                    {
                        find = true;
                    }
                    else
                    {
                        // With more than two segments, the last id that is not the account's own
                        // wins.
                        foundUserId = userId;
                    }
                }

                // Both conditions are needed: the account must be a member of the room, and some
                // other member must exist.
                if (find && foundUserId > -1)
                {
                    var contactData = DBManager.GetInstance().GetContactByUserId(foundUserId);
                    // No contact row for that user keeps the supplied title.
                    if (contactData != null)
                    {
                        result = contactData.GetDisplayName();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Fetches a note by id and opens it as a moment detail or an album. noteType is used only
        /// to choose the notice when the server answers status 800; the type actually shown comes
        /// from the server's note.
        /// </summary>
        private void GetPostDetail(long noteId, string noteType = "post")
        {
            // The wait cursor is cleared in each branch below that shows a dialog or window.
            Mouse.OverrideCursor = Cursors.Wait;
            AccountManager.GetInstance().GetNote(
                (data) =>
                {
                    try
                    {
                        JsonObject dataObject = data as JsonObject;
                        int result = (int)dataObject[LorraRex.Util.Constants.STATUS];
                        if (result == 1)
                        {
                            JsonObject noteObject = dataObject[LorraRex.Util.MessageKey.Note] as JsonObject;
                            // A missing note type is treated as a post.
                            string type = CommonUtil.GetStringFromJson(noteObject, LorraRex.DB.DbConsts.KEY_NOTE_TYPE, LorraRex.Util.ConstantUtil.NOTE_TYPE_POST);
                            
                            // Viewer status is worked out from the note's own room id and passed
                            // to the detail window.
                            bool viewer = CommonUtil.CheckSelfIsViewer(CommonUtil.GetStringFromJson(noteObject, LorraRex.Util.MessageKey.RoomId, ""));
                                
                            switch (type)
                            {
                                case LorraRex.Util.ConstantUtil.NOTE_TYPE_POST:
                                    {
                                        string roomId = noteObject[LorraRex.Util.MessageKey.RoomId].ToString();
                                        // Notes in a moment room are refused with the post-deleted
                                        // notice when moments are disabled for the current
                                        // account.
                                        if(CommonUtil.IsMomentRoomId(roomId) && ConstantUtil.EnableMoment(DataManager.GetInstance().GetAccount()) == false)
                                        {
                                            DispatcherUtil.BeginInvoke(new Action(() =>
                                            {
                                                Mouse.OverrideCursor = null;
                                                ShowNoPostDialog();
                                            }));

                                            return;
                                        }

                                        // The list is built in display order: the post first, then
                                        // each valid reply, each followed directly by the valid
                                        // replies that refer to it.
                                        ObservableCollection<MomentDetailData> momentDetailList = new ObservableCollection<MomentDetailData>();
                                        MomentData momentData = new MomentData(noteObject);

                                        momentDetailList.Add(new MomentDetailData(momentData));

                                        JsonArray jsonArray = CommonUtil.GetJArrayFromJson(noteObject, LorraRex.Util.MessageKey.Replies);

                                        for (int i = 0; i < jsonArray.Count; ++i)
                                        {
                                            JsonObject jsonObject = jsonArray[i] as JsonObject;
                                            
                                            MomentReplyData replyData = new MomentReplyData(jsonObject, roomId);
                                            // Invalid replies are skipped, together with any
                                            // replies that refer to them.
                                            if(replyData.IsValid)
                                            {
                                                MomentDetailData replyDetailData = new MomentDetailData(replyData, roomId);
                                                momentDetailList.Add(replyDetailData);

                                                // Referring replies are added only when the reply
                                                // has a Refers entry and ShowReply is set on its
                                                // detail item.
                                                if (jsonObject[LorraRex.Util.MessageKey.Refers] != null && replyDetailData.ShowReply)
                                                {
                                                    MomentDetailData referReplyDetailData = null;

                                                    JsonArray referReplyArray = CommonUtil.GetJArrayFromJson(jsonObject, LorraRex.Util.MessageKey.Refers);
                                                    for (int j = 0; j < referReplyArray.Count; j++)
                                                    {
                                                        JsonObject referReplyObject = referReplyArray[j] as JsonObject;

                                                        MomentReplyData referReplyData = new MomentReplyData(referReplyObject, roomId);

                                                        if (referReplyData.IsValid)
                                                        {
                                                            // Each referring reply is tagged with its parent
                                                            // reply's id so the window can link it to that
                                                            // parent.
                                                            referReplyData.ReferReplyId = replyData.ReplyId;

                                                            referReplyDetailData = new MomentDetailData(referReplyData, roomId);

                                                            momentDetailList.Add(referReplyDetailData);
                                                        }
                                                    }

                                                    // When the server holds more referring replies than
                                                    // it sent, the last valid one added gets an
                                                    // older-count label. Example: ReferCount 5 with 2
                                                    // sent shows 3 older.
                                                    if (referReplyDetailData != null && replyData.ReferCount > referReplyArray.Count)
                                                    {
                                                        referReplyDetailData.SetOlderCountText(replyData.ReferCount - referReplyArray.Count);
                                                    }
                                                }
                                            }
                                        }

                                        DispatcherUtil.BeginInvoke(new Action(() =>
                                        {
                                            Mouse.OverrideCursor = null;
                                            // Index 0 selects the post itself, the first entry in
                                            // the list.
                                            MomentDetailWindow.GetInstance().LoadMomentDetail(momentDetailList, 0, viewer);
                                        }));
                                    }
                                    break;

                                case LorraRex.Util.ConstantUtil.NOTE_TYPE_ALBUM:
                                    {
                                        DispatcherUtil.BeginInvoke(new Action(() =>
                                        {
                                            // Albums are built from the same note object and shown
                                            // with the current room's display text.
                                            AlbumWindow.GetInstance().SetAlbumData(new MomentData(noteObject), viewModel.RoomDisplayText);
                                            Mouse.OverrideCursor = null;
                                        }));
                                    }
                                    break;

                                default:
                                    break;
                            }
                        }
                        else if(result == 800)
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                Mouse.OverrideCursor = null;
                                if (noteType == LorraRex.Util.ConstantUtil.NOTE_TYPE_POST)
                                {
                                    ShowNoPostDialog();
                                }
                                else if(noteType == LorraRex.Util.ConstantUtil.NOTE_TYPE_ALBUM)
                                {
                                    ShowAlbumDeletedDialog();
                                }
                            }));
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                Mouse.OverrideCursor = null;
                                ShowServiceErrorDialog();
                            }));
                        }
                    }
                    catch (Exception e)
                    {
                        // Malformed responses, such as a missing status or a non-object note, land
                        // here and show the generic service error.
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            Mouse.OverrideCursor = null;
                            ShowServiceErrorDialog();
                        }));
                    }
                },
                (e) =>
                {
                    // The failure callback of the request shows the same generic error.
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        Mouse.OverrideCursor = null;
                        ShowServiceErrorDialog();
                    }));
                },
                DataManager.GetInstance().GetAccountId(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                noteId
            );
        }

        /// <summary>
        /// Fetches a shared card and opens it only if the account may see it and it is not deleted.
        /// The caller has already set the wait cursor.
        /// </summary>
        private void GetKanbanCardDetail(long kanbanId, 
            long cardId, 
            string roomId, 
            string kanbanTitle)
        {
            AccountManager.GetInstance().KanbanGetCardDetail(
                (data) =>
                {
                    JsonObject dataObject = data as JsonObject;
                    try
                    {
                        // The status is parsed from its string form, so both numeric and string
                        // values are accepted.
                        int result = int.Parse(dataObject[LorraRex.Util.Constants.STATUS].ToString());
                        if (result == 1)
                        {
                            JsonObject card = CommonUtil.GetJsonObjectFromJson(dataObject, LorraRex.Util.MessageKey.CONTENT);
                            // Missing fields default to values that do not block viewing: kanban
                            // role 1, card role 2, deleted 2.
                            int kanbanRole = CommonUtil.GetIntFromJson(card, LorraRex.Util.Constants.KANBAN_ROLE, 1);
                            int cardRole = CommonUtil.GetIntFromJson(card, LorraRex.Util.Constants.CARD_ROLE, 2);
                            int deleted = CommonUtil.GetIntFromJson(card, LorraRex.Util.Constants.DELETED, 2);
                            // Viewing is refused only when both the kanban role and the card role
                            // are 0; either one alone is enough to proceed.
                            if (cardRole == 0 && kanbanRole == 0)
                            {
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    Mouse.OverrideCursor = null;
                                    ShowCantViewCardDialog();
                                }));
                            }
                            else if (deleted == 1)
                            {
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    Mouse.OverrideCursor = null;
                                    ShowCardDeletedDialog();
                                }));
                            }
                            else
                            {
                                // The fetched card JSON is passed in, with the final flag false,
                                // unlike the notification path in Message_click, which passes null
                                // and true.
                                ShowKanbanCardWindow(roomId, kanbanId, cardId, card, kanbanTitle, false);
                            }
                        }
                        else if (result == 800)
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                Mouse.OverrideCursor = null;
                                ShowCardDeletedDialog();
                            }));
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                Mouse.OverrideCursor = null;
                                ShowServiceErrorDialog();
                            }));
                        }
                    }
                    catch (Exception e)
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            Mouse.OverrideCursor = null;
                            ShowServiceErrorDialog();
                        }));
                    }
                },
                (e) =>
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        Mouse.OverrideCursor = null;
                        ShowServiceErrorDialog();
                    }));
                },
                DataManager.GetInstance().GetAccountId(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                kanbanId,
                cardId
            );
        }

        /// <summary>
        /// Modal notice that an album was deleted, centred on the window that hosts this control.
        /// </summary>
        private void ShowAlbumDeletedDialog()
        {
            var window = new SingleCustomDialog()
            {
                Title = Application.Current.Resources[GeneralStringKeys.Notice_Title].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources[AlbumStringKeys.Any_Album_Deleted].ToString(),
            };

            window.Owner = DialogUtil.FindOwnerWindow(this);
            window.ShowDialog();
        }

        /// <summary>
        /// Modal notice that a post was deleted. It is also used when moments are disabled for the
        /// account.
        /// </summary>
        private void ShowNoPostDialog()
        {
            var window = new SingleCustomDialog()
            {
                Title = Application.Current.Resources[GeneralStringKeys.Notice_Title].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources[MomentStringKeys.Any_Post_Deleted].ToString(),
            };

            window.Owner = DialogUtil.FindOwnerWindow(this);
            window.ShowDialog();
        }

        /// <summary>
        /// Modal notice that a card was deleted, used for both the deleted flag and status 800.
        /// </summary>
        private void ShowCardDeletedDialog()
        {
            var window = new SingleCustomDialog()
            {
                Title = Application.Current.Resources[GeneralStringKeys.Notice_Title].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources[KanbanStringKeys.Message_Deleted_Card].ToString(),
            };

            window.Owner = DialogUtil.FindOwnerWindow(this);
            window.ShowDialog();
        }

        /// <summary>
        /// Modal notice that the account lacks permission to view the card.
        /// </summary>
        private void ShowCantViewCardDialog()
        {
            var window = new SingleCustomDialog()
            {
                Title = Application.Current.Resources[GeneralStringKeys.Notice_Title].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources[KanbanStringKeys.Need_KanbanCard_Permission].ToString(),
            };

            window.Owner = DialogUtil.FindOwnerWindow(this);
            window.ShowDialog();
        }

        /// <summary>
        /// Asks the user to confirm a group call in the last room. It is shown only when that room
        /// has group info and the view model allows calling; otherwise the click does nothing.
        /// </summary>
        private void ShowGroupCallDialog()
        {
            if (viewModel.GetLastroom() != null && viewModel.GetLastroom().GroupInfo != null && viewModel.CanCall)
            {
                // The group info is captured now, so the call request carries the group that was
                // current when the dialog opened.
                var groupInfo = viewModel.GetLastroom().GroupInfo;
                string msg = string.Format(Application.Current.Resources[GroupChatStringKeys.Start_GroupCallDialog_Message].ToString(), groupInfo.GroupName);
                CustomDialog window = new CustomDialog
                {
                    DialogMessage = msg,
                    Button1Label = Application.Current.Resources[GeneralStringKeys.CANCEL].ToString(),
                    Button2Label = Application.Current.Resources[GroupChatStringKeys.CALL_BTN].ToString(),
                    Button2Click = (obj, e) =>
                    {
                        // Confirming sends a GroupCall request through the default weak-reference
                        // messenger to whichever recipient handles MainMenuAction. Cancel has no
                        // handler here.
                        WeakReferenceMessenger.Default.Send(new LorraRex.Util.NewMvvmAction.MainMenuAction {
                            Type = LorraRex.Util.NewMvvmAction.MainMenuActionType.GroupCall,
                            Param = groupInfo
                        });
                    },
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize
                };

                // Owning the dialog to the host window keeps it centred over and modal to that
                // window.
                window.Owner = DialogUtil.FindOwnerWindow(this);
                window.ShowDialog();
            }
        }
    }
}
