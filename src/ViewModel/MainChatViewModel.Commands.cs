/*
 * Carries out the chat view's commands: file, video, sticker, contact and text sending,
 * burn-after-read and schedule settings, quoting, blocking, adding a stranger, calls and reports.
 * Most senders first require a selected room (or broadcast mode) and call CheckBlocked, which
 * turns a blocked contact or group into a view action and stops the command. The work then goes
 * one of three ways: broadcast mode sends to lastBroadcastTag and reloads the broadcast list; a
 * positive ScheduleTime hands the content to SendScheduleMsg; otherwise SendMessageManager sends
 * to the contact or the group. Uploads run on the thread pool with a new CompoundChatRoom built
 * from lastRoom on the calling thread, so queued work keeps the room chosen at that moment even if
 * lastRoom is later replaced. Feedback to the view goes through HandleMainchatAction or
 * WeakReferenceMessenger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using Microsoft.Win32;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// The command targets of the chat view (send video, file, sticker, contact; burn and schedule; block, add, call).
    /// </summary>
    public partial class MainChatViewModel
    {
        /// <summary>
        /// A blocked contact is checked before a blocked group; true tells the caller to stop,
        /// after the view has been told which block applies.
        /// </summary>
        private bool CheckBlocked()
        {
            if (BlockedContact)
            {
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.BlockedContact });
                return true;
            }
            if (BlockedGroup)
            {
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.BlockedGroup });
                return true;
            }
            return false;
        }

        private void SendVideo(object value)
        {
            // A room is needed unless in broadcast mode, where lastBroadcastTag is the target.
            if ((lastRoom == null && !IsBroadcast) || CheckBlocked())
            {
                return;
            }
            // Choosing an attachment drops a pending quote or edit.
            UseQuote = false;
            UseEdit = false;
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // Only the listed video extensions and a single file can be picked.
            openFileDialog.Filter = "Video Files|*.mp4;*.mov;*.avi;*.wmv;*.mkv;*.m4v";
            openFileDialog.Multiselect = false;
            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }
            string path = openFileDialog.FileName;
            if (IsBroadcast)
            {
                // The tag is read before queueing, so the worker uses the tag current now; the
                // list reload follows the upload on the same worker.
                TagData tagData = lastBroadcastTag;
                ThreadPool.QueueUserWorkItem(o =>
                {
                    handleBroadcastSelectedVideo(path, tagData);
                    LoadBrocastMessage(tagData);
                });
            }
            else if (ScheduleTime > 0)
            {
                // Scheduled videos are handed over on the calling thread with the file path as
                // content.
                CompoundChatRoom chatRoom = new CompoundChatRoom(lastRoom.Type, lastRoom.ChatRoom, lastRoom.GroupInfo);
                SendScheduleMsg(path, chatRoom, ScheduleTime, Constants.MessageType.VIDEO, ScheduleDetail);
            }
            else
            {
                CompoundChatRoom chatRoom = new CompoundChatRoom(lastRoom.Type, lastRoom.ChatRoom, lastRoom.GroupInfo);
                ThreadPool.QueueUserWorkItem(o =>
                {
                    // The room copy built above is what the worker sends to.
                    handleSelectedVideo(path, chatRoom);
                });
            }
        }

        public void SendFile(object value)
        {
            if ((lastRoom == null && !IsBroadcast) || CheckBlocked())
            {
                return;
            }
            UseQuote = false;
            UseEdit = false;
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // Several files only for a normal send; broadcast and schedule use fileList[0] alone.
            openFileDialog.Multiselect = !IsBroadcast && ScheduleTime <= 0;
            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }
            List<string> fileList = new List<string>(openFileDialog.FileNames);
            if (IsBroadcast)
            {
                TagData tagData = lastBroadcastTag;
                ThreadPool.QueueUserWorkItem(o =>
                {
                    // A failed broadcast upload reports a count of 1.
                    if (!handleBroadcastSelectedFile(fileList[0], tagData))
                    {
                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ShowUploadFileError, Param = 1 });
                    }
                    LoadBrocastMessage(tagData);
                });
            }
            else if (ScheduleTime > 0)
            {
                CompoundChatRoom chatRoom = new CompoundChatRoom(lastRoom.Type, lastRoom.ChatRoom, lastRoom.GroupInfo);
                SendScheduleMsg(fileList[0], chatRoom, ScheduleTime, Constants.MessageType.FILE_LINK, ScheduleDetail);
            }
            else
            {
                CompoundChatRoom chatRoom = new CompoundChatRoom(lastRoom.Type, lastRoom.ChatRoom, lastRoom.GroupInfo);
                ThreadPool.QueueUserWorkItem(o =>
                {
                    // Failures are counted over all files and shown once: 3 files with 1 rejected
                    // give ShowUploadFileError with Param 1.
                    int failCount = 0;
                    foreach (string path in fileList)
                    {
                        if (!handleSelectedFile(path, chatRoom))
                        {
                            failCount++;
                        }
                    }
                    if (failCount > 0)
                    {
                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ShowUploadFileError, Param = failCount });
                    }
                });
            }
        }

        public void SendSticker(object value)
        {
            if ((lastRoom == null && !IsBroadcast) || CheckBlocked())
            {
                return;
            }
            // The dialog's choice is sent through SendStickerMessage.
            HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ShowStickerDialog });
        }

        private void SetBurnAfterRead(object value)
        {
            // Burn-after-read needs a real room; broadcast mode alone is not enough.
            if (lastRoom == null || CheckBlocked())
            {
                return;
            }
            // The selection index arrives as the command parameter; null or non-numeric values
            // leave 0, which GetSelectionText shows as empty text.
            int selection = 0;
            if (value != null)
            {
                int.TryParse(value.ToString(), out selection);
            }
            // The view is switched first, then the time is stored.
            SwitchBurnAfterRead(selection);
            SaveBurnSetting(selection);
        }

        private void SaveBurnSetting(int selection)
        {
            // The time is written to the in-memory contact or group and to the database, contact
            // first; a room with neither is not saved.
            long burnTime = GetSelectedTime(selection);
            // lastRoom is read once into a local and checked for null again, since this method is
            // called with a selection alone.
            CompoundChatRoom room = lastRoom;
            if (room == null)
            {
                return;
            }
            if (room.ChatRoom != null && room.ChatRoom.Contact != null)
            {
                Contact contact = room.ChatRoom.Contact;
                contact.ReadToDeleteMillisecond = burnTime;
                DBManager.GetInstance().UpdateContactReadToDeleteMillescond(contact.ID, burnTime);
            }
            else if (room.GroupInfo != null)
            {
                room.GroupInfo.ReadToDeleteMillisecond = burnTime;
                DBManager.GetInstance().UpdateGroupReadToDeleteMillescond(room.GroupInfo.ID, burnTime);
            }
        }

        private string GetSelectionText(int selection)
        {
            // Selection 0 gives empty text; any other selection is shown as the text of its time.
            return selection == 0 ? "" : GetTimeText(GetSelectedTime(selection));
        }

        private void SetSchedule(object value)
        {
            if (lastRoom == null && !IsBroadcast)
            {
                return;
            }
            if (CheckBlocked())
            {
                return;
            }
            // Broadcast, secret base and bot chats refuse scheduling with a dialog.
            if (IsBroadcast || IsSecretBase || IsBotAccount)
            {
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ShowCantScheduleDialog });
                return;
            }
            // The command toggles: with a schedule set it clears it to 0 instead of opening the
            // dialog.
            if (ScheduleTime > 0)
            {
                SetScheduleTime(0L);
                return;
            }
            HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ShowScheduleDialog });
        }

        private void OnDrop(object value)
        {
            string[] files = null;
            // Takes either a drag event carrying a file drop or a plain array of paths.
            if (value is DragEventArgs dragEvent && dragEvent.Data.GetDataPresent(DataFormats.FileDrop))
            {
                files = dragEvent.Data.GetData(DataFormats.FileDrop) as string[];
            }
            else if (value is string[] paths)
            {
                files = paths;
            }
            if (files == null || files.Length == 0 || (lastRoom == null && !IsBroadcast) || CheckBlocked())
            {
                return;
            }
            TagData tagData = lastBroadcastTag;
            // A null room tells the worker it is in broadcast mode.
            CompoundChatRoom chatRoom = lastRoom == null ? null : new CompoundChatRoom(lastRoom.Type, lastRoom.ChatRoom, lastRoom.GroupInfo);
            ThreadPool.QueueUserWorkItem(o =>
            {
                foreach (string path in files)
                {
                    // Paths that no longer exist are skipped without notice.
                    if (!File.Exists(path))
                    {
                        continue;
                    }
                    // The extension is lowercased before it is compared with the five image
                    // extension constants.
                    string ext = Path.GetExtension(path).ToLower();
                    bool isImage = ext == ConstantUtil.IMAGE_EXTENSION1 || ext == ConstantUtil.IMAGE_EXTENSION2 || ext == ConstantUtil.IMAGE_EXTENSION3
                        || ext == ConstantUtil.IMAGE_EXTENSION4 || ext == ConstantUtil.IMAGE_EXTENSION5;
                    // Broadcast: images and other files go to the tag through their own handlers.
                    if (chatRoom == null)
                    {
                        if (isImage)
                        {
                            handleBroadcastSelectedImage(path, true, tagData);
                        }
                        else
                        {
                            handleBroadcastSelectedFile(path, tagData);
                        }
                    }
                    else if (!(isImage && handleSelectedImage(path, false, chatRoom)))
                    {
                        // In a room an image is tried as an image first; if handleSelectedImage
                        // returns false, or it is not an image, the file is sent as a plain file.
                        handleSelectedFile(path, chatRoom);
                    }
                }
                // The broadcast list is reloaded once, after all files.
                if (chatRoom == null)
                {
                    LoadBrocastMessage(tagData);
                }
            });
        }

        /// <summary>
        /// Returns whether @-mention input was active, so a caller can tell whether there was
        /// anything to cancel.
        /// </summary>
        public bool CancelAtSign()
        {
            bool wasUsing = UseAtSign;
            UseAtSign = false;
            return wasUsing;
        }

        /// <summary>
        /// Command form; the parameter and the result are ignored.
        /// </summary>
        private void CancelAtSign(object value)
        {
            CancelAtSign();
        }

        private void SendContact(object value)
        {
            if ((lastRoom == null && !IsBroadcast) || CheckBlocked())
            {
                return;
            }
            // The dialog's choice is sent through SendContactMessage.
            HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ShowSendContactDialog });
        }

        private void SendContactMessage(CompoundChatRoom room, string name)
        {
            // A scheduled contact card goes with CONTACT_INFO as its int type and skips the steps
            // below, hasUnsended included.
            string json = MqttMessage.CreateJsonContact(name);
            if (ScheduleTime > 0)
            {
                SendScheduleMsg(json, room, ScheduleTime, (int)MqttMessage.MessageType.CONTACT_INFO, ScheduleDetail);
                return;
            }
            // The room type must match the part it uses; a mismatched room sends nothing, yet
            // hasUnsended is still cleared.
            if (room.Type == ConstantUtil.ROOM_TYPE_CONTACT && room.ChatRoom != null)
            {
                SendMessageManager.SendMessage(json, room.ChatRoom.Contact, MqttMessage.MessageType.CONTACT_INFO, 0, "");
            }
            else if (room.Type == ConstantUtil.ROOM_TYPE_GROUP && room.GroupInfo != null)
            {
                SendMessageManager.SendGroupMessage(json, room.GroupInfo, MqttMessage.MessageType.CONTACT_INFO, 0, "");
            }
            hasUnsended = false;
        }

        private void SendStickerMessage(CompoundChatRoom room, string stickerId, string productId, string name)
        {
            string json = MqttMessage.CreateJsonSticker(productId, stickerId, name);
            if (ScheduleTime > 0)
            {
                // A scheduled sticker returns before the quote and edit are cancelled.
                SendScheduleMsg(json, room, ScheduleTime, (int)MqttMessage.MessageType.STICKER, ScheduleDetail);
                return;
            }
            if (room.Type == ConstantUtil.ROOM_TYPE_CONTACT && room.ChatRoom != null)
            {
                SendMessageManager.SendMessage(json, room.ChatRoom.Contact, MqttMessage.MessageType.STICKER, 0, "");
            }
            else if (room.Type == ConstantUtil.ROOM_TYPE_GROUP && room.GroupInfo != null)
            {
                SendMessageManager.SendGroupMessage(json, room.GroupInfo, MqttMessage.MessageType.STICKER, 0, "");
            }
            // Unlike a contact card, a sent sticker also ends the pending quote and edit.
            CancelQuote();
            CancelEdit();
            hasUnsended = false;
        }

        /// <summary>
        /// The text lines of the input box, as the view hands them on: each text starts with ConstantUtil.MSG_TAG (a pasted image's file with ConstantUtil.IMG_TAG);
        /// with a quote the first three lines are the quoted account, content and global id, with an edit the first
        /// line is the id of the edited message.
        /// </summary>
        public void SendMessages(List<string> msgList, List<Contact> mentionList)
        {
            if (lastRoom == null || msgList == null || msgList.Count == 0 || CheckBlocked())
            {
                return;
            }
            // The room is copied once so every line of this call goes to the same room.
            CompoundChatRoom room = new CompoundChatRoom(lastRoom.Type, lastRoom.ChatRoom, lastRoom.GroupInfo);
            int index = 0;
            string quoteAccount = "";
            string quoteContent = "";
            // -1 means no quote; a quote id that fails to parse becomes 0, as TryParse sets its
            // output to 0 on failure.
            long quoteGlobalId = -1;
            long editId = 0;
            // A quote needs at least four lines (three header lines and one body line) and wins
            // over an edit; with fewer lines the quote header is ignored and every line is read as
            // body.
            if (UseQuote && msgList.Count >= 4)
            {
                quoteAccount = msgList[0].Substring(ConstantUtil.MSG_TAG.Length);
                quoteContent = msgList[1];
                long.TryParse(msgList[2], out quoteGlobalId);
                index = 3;
            }
            else if (UseEdit && msgList.Count >= 2)
            {
                long.TryParse(msgList[0].Substring(ConstantUtil.MSG_TAG.Length), out editId);
                index = 1;
            }
            // Mentions travel as account names; a non-empty array selects the mention form of the
            // message.
            JsonArray mentionArray = new JsonArray();
            if (mentionList != null)
            {
                foreach (Contact contact in mentionList)
                {
                    mentionArray.Add(contact.AccountName);
                }
            }
            for (int i = index; i < msgList.Count; i++)
            {
                // Pasted images are sent at once, even when a schedule is set.
                if (msgList[i].StartsWith(ConstantUtil.IMG_TAG))
                {
                    // a pasted image the view saved to a file
                    handleSelectedImage(msgList[i].Substring(ConstantUtil.IMG_TAG.Length), true, room);
                    continue;
                }
                if (!msgList[i].StartsWith(ConstantUtil.MSG_TAG))
                {
                    continue;
                }
                string text = msgList[i].Substring(ConstantUtil.MSG_TAG.Length);
                // Lines that are empty or whitespace after the tag are not sent.
                if (text.Trim().Length == 0)
                {
                    continue;
                }
                // A scheduled line carries only its text; quote, edit and mentions are not part of
                // it.
                if (ScheduleTime > 0)
                {
                    SendScheduleMsg(text, room, ScheduleTime, Constants.MessageType.TEXT, ScheduleDetail);
                    continue;
                }
                string json = mentionArray.Count > 0
                    ? MqttMessage.CreateJsonMessageWithMention(text, mentionArray, quoteAccount, quoteContent, quoteGlobalId, false, TextFontSize)
                    : MqttMessage.CreateJsonMessage(text, quoteAccount, quoteContent, quoteGlobalId, false, TextFontSize);
                // A group is checked before a contact.
                if (room.Type == ConstantUtil.ROOM_TYPE_GROUP && room.GroupInfo != null)
                {
                    if (editId > 0)
                    {
                        SendMessageManager.SendGroupMessage(json, room.GroupInfo, MqttMessage.MessageType.EDIT, editId);
                    }
                    else
                    {
                        SendMessageManager.SendGroupMessage(json, room.GroupInfo, MqttMessage.MessageType.MSG);
                    }
                }
                else if (room.ChatRoom != null && room.ChatRoom.Contact != null)
                {
                    if (editId > 0)
                    {
                        SendMessageManager.SendMessage(json, room.ChatRoom.Contact, MqttMessage.MessageType.EDIT, editId);
                    }
                    else
                    {
                        SendMessageManager.SendMessage(json, room.ChatRoom.Contact, MqttMessage.MessageType.MSG);
                    }
                }
                // Quote and edit apply only to the first text line sent: with an edit and two text
                // lines, the first line edits editId and the second goes as a new MSG.
                quoteAccount = "";
                quoteContent = "";
                quoteGlobalId = -1;
                editId = 0;
            }
            // The font size goes back to 14 for the next message.
            TextFontSize = 14;
            hasUnsended = false;
        }

        /// <summary>
        /// ShowCheckType values the view compares with (1 delete, 3/4/6 save, 5 copy are the view's own numbers).
        /// </summary>
        public const int SHARE = 2;
        public const int CALENDAR_SHARE = 7;
        public const int CALENDAR_RESERVE = 8;
        public const int CALENDAR_CREATE = 9;

        /// <summary>
        /// The message of the html editor before it is sent: its html as Msg, the editor's code as Content.
        /// </summary>
        public BaseMessage GenerateMsgFromTextBox(string text, string code)
        {
            // The message is only built here, not sent; ServerTime is the local clock and Owner
            // the own user name.
            return new BaseMessage
            {
                Msg = text,
                Content = code,
                Owner = GetMyUserName(),
                MsgType = (int)MqttMessage.MessageType.MSG,
                ServerTime = TimeUtil.GetCurrentMilliseconds(),
            };
        }

        /// <summary>
        /// Sends the html editor's message to the room, with its mentions.
        /// </summary>
        public void AddMsg(BaseMessage message)
        {
            // Unlike SendMessages, the quote comes from the view's quote state rather than from
            // header lines, the mention form is always used, and a pending edit is not applied but
            // cancelled after sending.
            if (message == null || lastRoom == null || CheckBlocked())
            {
                return;
            }
            CompoundChatRoom room = new CompoundChatRoom(lastRoom.Type, lastRoom.ChatRoom, lastRoom.GroupInfo);
            // Missing quote parts become empty strings; without a quote the id is -1.
            string quoteAccount = UseQuote ? UseQuoteAccount ?? "" : "";
            string quoteContent = UseQuote ? UseQuoteContent ?? "" : "";
            long quoteGlobalId = UseQuote ? QuoteGlobalId : -1;
            JsonArray mentionArray = new JsonArray();
            if (message.MsgUserList != null)
            {
                foreach (Contact contact in message.MsgUserList)
                {
                    mentionArray.Add(contact.AccountName);
                }
            }
            string json = MqttMessage.CreateJsonMessageWithMention(message.Msg, mentionArray, quoteAccount, quoteContent, quoteGlobalId, false, TextFontSize, true);
            if (room.Type == ConstantUtil.ROOM_TYPE_GROUP && room.GroupInfo != null)
            {
                SendMessageManager.SendGroupMessage(json, room.GroupInfo, MqttMessage.MessageType.MSG);
            }
            else if (room.ChatRoom != null && room.ChatRoom.Contact != null)
            {
                SendMessageManager.SendMessage(json, room.ChatRoom.Contact, MqttMessage.MessageType.MSG);
            }
            CancelQuote();
            CancelEdit();
            hasUnsended = false;
        }

        /// <summary>
        /// Sends a reaction (agree, heart, comment...) to a message of the room.
        /// </summary>
        public void SendFeedbackMessage(BaseMessage msg, FeedbackMessage feedback)
        {
            if (msg == null || feedback == null || lastRoom == null || CheckBlocked())
            {
                return;
            }
            // A reaction refers to its message by GlobalID; a group is checked before a contact.
            string json = MqttMessage.CreateLocalFeedbackMessage(msg.GlobalID, feedback.FeedbackType, feedback.FeedbackValue, feedback.FeedbackComment);
            if (lastRoom.GroupInfo != null)
            {
                SendMessageManager.SendGroupMessage(json, lastRoom.GroupInfo, MqttMessage.MessageType.FEEDBACK_MSG);
            }
            else if (lastRoom.ChatRoom != null && lastRoom.ChatRoom.Contact != null)
            {
                SendMessageManager.SendMessage(json, lastRoom.ChatRoom.Contact, MqttMessage.MessageType.FEEDBACK_MSG);
            }
        }

        public void SendBroadcastMessages(List<string> msgList)
        {
            // Needs broadcast mode and a tag; unlike the room senders there is no block check.
            if (!IsBroadcast || lastBroadcastTag == null || msgList == null)
            {
                return;
            }
            // The lines use the same tags as SendMessages, without quote or edit headers; each
            // non-blank text line is sent as a separate broadcast message.
            foreach (string line in msgList)
            {
                if (line.StartsWith(ConstantUtil.IMG_TAG))
                {
                    handleBroadcastSelectedImage(line.Substring(ConstantUtil.IMG_TAG.Length), true, lastBroadcastTag);
                    continue;
                }
                if (!line.StartsWith(ConstantUtil.MSG_TAG))
                {
                    continue;
                }
                string text = line.Substring(ConstantUtil.MSG_TAG.Length);
                if (text.Trim().Length > 0)
                {
                    SendBroadcastMessage(MqttMessage.CreateJsonMessage(text, "", "", -1, false, TextFontSize), lastBroadcastTag, MqttMessage.MessageType.MSG);
                }
            }
            TextFontSize = 14;
        }

        public void SetUseQuote(BaseMessage msg)
        {
            // Only a message with a positive GlobalID can be quoted, since that id is what the
            // reply points to.
            if (msg == null || msg.GlobalID <= 0 || CheckBlocked())
            {
                return;
            }
            SetUseQuoteView(msg);
        }

        private void SetUseQuoteView(BaseMessage quoteMsg)
        {
            string owner = quoteMsg.Owner;
            string title = owner;
            // In a group of GroupType 1 the quote shows the anonymous name; elsewhere it shows the
            // contact's display name, or the raw owner when the contact is unknown.
            if (lastRoom != null && lastRoom.GroupInfo != null && lastRoom.GroupInfo.GroupType == 1)
            {
                title = GetAnonymousDisplayName(lastRoom.GroupInfo, owner);
            }
            else
            {
                Contact contact = DataManager.GetInstance().GetContact(owner, false);
                if (contact != null)
                {
                    title = contact.GetDisplayName();
                }
            }
            UseQuoteAccount = owner;
            QuoteGlobalId = quoteMsg.GlobalID;
            UseQuoteTitle = title;
            // Text messages quote their text; other messages quote their file name.
            UseQuoteContent = quoteMsg.IsTexted || quoteMsg.IsMessage ? quoteMsg.Msg : quoteMsg.FileName ?? "";
            UseQuoteGifUrl = quoteMsg.GifUrl ?? "";
            UseQuoteImageData = quoteMsg.ImageData;
            UseQuoteFileIcon = quoteMsg.IsFile ? quoteMsg.FileName ?? "" : "";
            // Quote and edit exclude each other; UseQuote is set last, after every quote field is
            // filled.
            UseEdit = false;
            ShowStickerHint = false;
            UseQuote = true;
        }

        private void UnblockContact(object value)
        {
            // isBusy is set before the request so repeated clicks do not send more block requests.
            if (lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.Contact != null && !isBusy)
            {
                isBusy = true;
                BlockOrUnblock(lastRoom.ChatRoom.Contact, null, false);
            }
        }

        private void BlockStranger(object value)
        {
            if (lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.Contact != null && !isBusy)
            {
                isBusy = true;
                BlockOrUnblock(lastRoom.ChatRoom.Contact, null, true);
            }
        }

        public void AddStranger(object value)
        {
            if (lastRoom == null || lastRoom.ChatRoom == null || lastRoom.ChatRoom.Contact == null)
            {
                return;
            }
            Contact contact = lastRoom.ChatRoom.Contact;
            // as the contact card adds (EditContactWindowViewModel.GoChat): a bot through AddFriend (type 0), a person
            // through an invitation from the chat room with the captcha answer the verify window hands back
            AccountManager.OnRequestSuccessHandler onSuccess = (data) =>
            {
                // A missing or non-numeric result field falls into the catch and is shown as a
                // service error.
                try
                {
                    JsonObject response = data as JsonObject;
                    int result = (int)response[AccountManager.RequestField.result.ToString()];
                    // On result 1 the contact becomes a friend in the database, in memory and in
                    // DataManager; IsStranger is then cleared on the UI thread and the new contact
                    // is announced.
                    if (result == 1)
                    {
                        DBManager.GetInstance().UpdateContactStatusAndBlock(contact.AccountName, 1, false);
                        DBManager.GetInstance().UpdateNewContact(contact.AccountName, true);
                        contact.Friend = true;
                        contact.Block = false;
                        DataManager.GetInstance().RefreshContact(contact.AccountName);
                        DispatcherUtil.BeginInvoke(() => { IsStranger = false; });
                        WeakReferenceMessenger.Default.Send(new MainMenuAddGroupViewModel.MainMenuAddGroupAction { Type = MainMenuAddGroupViewModel.MainMenuAddGroupActionType.AddContact, Param = contact });
                    }
                    else if (result == 802)
                    {
                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.FriendOverLimit });
                    }
                    else if (result == 16)
                    {
                        // Result 16 asks for the captcha; the view passes its answer back as value
                        // on the next AddStranger call.
                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ShowHCaptchaVerify });
                    }
                    else
                    {
                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
                    }
                }
                catch (Exception)
                {
                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
                }
            };
            AccountManager.OnRequestFailHandler onFail = (e) =>
            {
                LogUtil.GetInstance().Debug(typeof(MainChatViewModel), "AddStranger error : " + e.Message);
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
            };
            if (contact.IsBotAccount())
            {
                // A bot is added by own account id; a person is invited by own account name, with
                // an empty captcha answer when value is not a string.
                AccountManager.GetInstance().AddFriend(onSuccess, onFail, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), contact.AccountName, 0);
            }
            else
            {
                AccountManager.GetInstance().InviteFriendV4(onSuccess, onFail, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), contact.AccountName, ConstantUtil.SEARCH_FROM_CHATROOM, value as string ?? "");
            }
        }

        private void Call(object value)
        {
            // CanCall gates the command; a contact gets a voice call, a group gets a group call.
            if (lastRoom == null || !CanCall || CheckBlocked())
            {
                return;
            }
            if (lastRoom.ChatRoom != null && lastRoom.ChatRoom.Contact != null)
            {
                WeakReferenceMessenger.Default.Send(new MainMenuAction { Type = MainMenuActionType.Call, Param = lastRoom.ChatRoom.Contact });
            }
            else if (lastRoom.GroupInfo != null)
            {
                WeakReferenceMessenger.Default.Send(new MainMenuAction { Type = MainMenuActionType.GroupCall, Param = lastRoom.GroupInfo });
            }
        }

        private void VideoCall(object value)
        {
            if (lastRoom == null || !CanVideoCall || CheckBlocked())
            {
                return;
            }
            // A video call exists only for contacts; in a group this does nothing.
            if (lastRoom.ChatRoom != null && lastRoom.ChatRoom.Contact != null)
            {
                WeakReferenceMessenger.Default.Send(new MainMenuAction { Type = MainMenuActionType.VideoCall, Param = lastRoom.ChatRoom.Contact });
            }
        }

        private void ShowKanban(object value)
        {
            // No block check applies to the board.
            if (lastRoom != null && CanKanban)
            {
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ShowKanban });
            }
        }

        public void ReportIllegal(int illegalType)
        {
            if (lastRoom == null)
            {
                return;
            }
            // Report type 2 for a group (its ID), 1 for a contact (its UserId); 0 is sent as the
            // id when neither is set.
            int reportType = lastRoom.GroupInfo != null ? 2 : 1;
            long reportId = lastRoom.GroupInfo != null ? lastRoom.GroupInfo.ID : (lastRoom.ChatRoom?.Contact?.UserId ?? 0);
            AccountManager.GetInstance().ReportIllegal((data) =>
            {
                JsonObject response = data as JsonObject;
                // A missing result reads as 0, so it is shown as a service error, as is every
                // value other than 1.
                int result = CommonUtil.GetIntFromJson(response, AccountManager.RequestField.result.ToString(), 0);
                HandleMainchatAction.Execute(new MainChatAction() { Type = result == 1 ? MainChatActionType.ReportSuccess : MainChatActionType.ServiceError });
            }, (e) =>
            {
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), reportType, reportId, illegalType, "", "");
        }

        private void warnDialog(string text)
        {
            // The box is shown through the dispatcher so worker threads can call this.
            DispatcherUtil.BeginInvoke(() =>
            {
                MessageBox.Show(text);
            });
        }
    }
}
