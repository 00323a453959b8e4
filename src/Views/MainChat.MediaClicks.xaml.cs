/*
 * Handles mouse clicks on contact, voice and video items in the chat message list. Each handler
 * finds the clicked message (a Message or GroupMessage, plus a BroadcastMessage for video) and
 * parses its Msg JSON payload. A voice click plays a local file, or queues a download and polls
 * for it on a worker thread. A video click either cancels the user's own send in progress, or
 * opens, downloads, cancels or marks expired the attached file. Both media paths share a 30-day
 * window after ServerTime, the DataManager, DownloadUtil and DBManager singletons, and the
 * free-space check before a video download.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using LorraRex.ViewModel;
using LorraRex.Util;
using System.Text.Json.Nodes;
using LorraRex.DB.Data;
using LorraRex.Api.Account;
using LorraRex.DB;
using System.IO;
using LorraRex.Data;
using System.Threading;
using LorraRex.Api;
using CefSharp;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows.Threading;
using LorraRex.Util.NewMvvmAction;
namespace LorraRex.Views;

public partial class MainChat : UserControl, System.IDisposable, IRecipient<MainChatViewModel.MainChatAction>
{
    /// <summary>
    /// this method show pop up warning "cannot download, free space is not enough" with title translated in your language
    /// </summary>
    /// <returns></returns>
    private bool ShowFreeSpaceDialog()
    {
        // 524288000 bytes is 500 MiB (500 × 1024 × 1024), measured on the data folder's volume. A
        // true return means free space is low and the caller must not start the download.
        if (FileManager.GetTotalFreeSpace(LorraRex.Data.DataManager.GetInstance().GetFolder()) < 524288000L)
        {
            Window dialog = new SingleCustomDialog()
            {
                Title = Application.Current.Resources[Constants.FreeSpaceNotEnough].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = string.Format(Application.Current.Resources[Constants.FreeSpaceNotEnoughContent].ToString(), LorraRex.Data.DataManager.GetInstance().GetFolder()[0] + ":")
            };
            // ShowDialog is modal, so the caller's download decision waits until the user closes
            // the warning.
            dialog?.ShowDialog();
            return true;
        }
        return false;
    }

    /// <summary>
    /// this method open contact card
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ContactInfo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The click may land on an element nested deep inside the item template, so the handler
        // walks up the visual tree until it reaches the ListViewItem that hosts the message.
        DependencyObject originalSource = (DependencyObject)e.OriginalSource;

        while ((originalSource != null) && !(originalSource is ListViewItem))
        {
            originalSource = VisualTreeHelper.GetParent(originalSource);
        }

        // A null here means the click was not inside any list item, so there is nothing to open.
        if (originalSource == null)
            return;
        string contact_user_name = "";
        // ItemFromContainer maps the ListViewItem back to its bound data item. Only Message and
        // GroupMessage carry a contact payload here, so any other item leaves the name empty and
        // the handler returns.
        if (this.listMessage.ItemContainerGenerator.ItemFromContainer(originalSource) is Message)
        {
            Message msg = (Message)this.listMessage.ItemContainerGenerator.ItemFromContainer(originalSource);
            JsonObject obj = CommonUtil.GetJsonObjectFromString(msg.Msg);
            // The contact payload is the JSON in Msg, and its user-name field identifies the
            // contact to show.
            contact_user_name = obj[JsonKeys.JK_USER_NAME].ToString();
        }
        else if (this.listMessage.ItemContainerGenerator.ItemFromContainer(originalSource) is GroupMessage)
        {
            GroupMessage msg = (GroupMessage)this.listMessage.ItemContainerGenerator.ItemFromContainer(originalSource);
            JsonObject obj = CommonUtil.GetJsonObjectFromString(msg.Msg);
            contact_user_name = obj[JsonKeys.JK_USER_NAME].ToString();
        }
        if (contact_user_name.Length == 0)
        {
            return;
        }
        if (contact_user_name == String.Empty)
        {
            return;
        }
        // The handler opens a card only for a contact that DataManager can resolve, and a null
        // result ends the click without any action.
        Contact? contact = DataManager.GetInstance().GetContact(contact_user_name, false);
        if (contact == null)
        {
            return;
        }
        // Param2 is the cursor position converted to screen coordinates, and Param3 tags the
        // request with Constants.CONTACT_INFO.
        WeakReferenceMessenger.Default.Send<MainMenuAction>(new MainMenuAction() { Type = MainMenuActionType.ShowContactCard, Param = contact, Param2 = this.PointToScreen(Mouse.GetPosition(this)), Param3 = Constants.CONTACT_INFO });
    }

    /// <summary>
    /// Plays a voice message clicked in the list. If the clip is not yet on disk, this downloads it
    /// or reports an error when the message is too old.
    /// </summary>
    private void Voice_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DependencyObject originalSource = (DependencyObject)e.OriginalSource;

        while ((originalSource != null) && !(originalSource is ListViewItem))
        {
            originalSource = VisualTreeHelper.GetParent(originalSource);
        }

        if (originalSource == null)
            return;

        if (this.listMessage.ItemContainerGenerator.ItemFromContainer(originalSource) is Message)
        {
            Message message = (Message)this.listMessage.ItemContainerGenerator.ItemFromContainer(originalSource);
            JsonObject obj = CommonUtil.GetJsonObjectFromString(message.Msg);
            long duration = CommonUtil.GetLongFromJson(obj, JsonKeys.JK_DURATION, 0);
            // A missing or empty local-path field makes File.Exists return false, so such messages
            // take the download route.
            if (!File.Exists(CommonUtil.GetStringFromJson(obj, JsonKeys.JK_LOCAL_PATH, "")))
            {
                // 30L * 24 * 60 * 60 * 1000 is 30 days in milliseconds. For example, a message
                // sent 31 days ago is older than the cutoff and raises VoiceError instead of a
                // download.
                if (message.ServerTime < TimeUtil.GetCurrentMilliseconds() - 30L * 24 * 60 * 60 * 1000)
                {
                    WeakReferenceMessenger.Default.Send<MainChatViewModel.MainChatAction>(new MainChatViewModel.MainChatAction() { Type = MainChatViewModel.MainChatActionType.VoiceError });
                }
                else
                {
                    // The download is only queued here. CheckPlayVoice then waits for the file
                    // path to appear and plays the clip once it does.
                    DownloadUtil.GetInstance().Add(message, FileType.Voice, CommonUtil.GetStringFromJson(obj, JsonKeys.JK_FILE_ID, ""), "", -1);
                    CheckPlayVoice(message, duration);
                }
            }
            else
            {
                // The file is already local, so playback starts at once with the duration from the
                // payload (0 if absent).
                PlayVoice(message, CommonUtil.GetStringFromJson(obj, JsonKeys.JK_LOCAL_PATH, ""), duration);
            }
        }
        else if (this.listMessage.ItemContainerGenerator.ItemFromContainer(originalSource) is GroupMessage)
        {
            // Mirrors the Message branch for group messages, using the same 30-day cutoff and
            // download-then-poll flow.
            GroupMessage message = (GroupMessage)this.listMessage.ItemContainerGenerator.ItemFromContainer(originalSource);
            JsonObject obj = CommonUtil.GetJsonObjectFromString(message.Msg);
            long duration = CommonUtil.GetLongFromJson(obj, JsonKeys.JK_DURATION, 0);
            if (!File.Exists(CommonUtil.GetStringFromJson(obj, JsonKeys.JK_LOCAL_PATH, "")))
            {
                if (message.ServerTime < TimeUtil.GetCurrentMilliseconds() - 30L * 24 * 60 * 60 * 1000)
                {
                    WeakReferenceMessenger.Default.Send<MainChatViewModel.MainChatAction>(new MainChatViewModel.MainChatAction() { Type = MainChatViewModel.MainChatActionType.VoiceError });
                }
                else
                {
                    DownloadUtil.GetInstance().Add(message, FileType.Voice, CommonUtil.GetStringFromJson(obj, JsonKeys.JK_FILE_ID, ""), "", -1);
                    CheckPlayVoice(message, duration);
                }
            }
            else
            {
                PlayVoice(message, CommonUtil.GetStringFromJson(obj, JsonKeys.JK_LOCAL_PATH, ""), duration);
            }
        }
    }

    /// <summary>
    /// this method check if file exist and start play voice
    /// </summary>
    /// <param name="message"></param>
    /// <param name="duration"></param>
    private void CheckPlayVoice(BaseMessage message, long duration)
    {
        // The wait cursor is set on the UI thread before the work is queued. Both the success and
        // exception paths clear it on the dispatcher.
        Mouse.OverrideCursor = Cursors.Wait;
        ThreadPool.QueueUserWorkItem((o) =>
        {
            try
            {
                // The loop polls up to 10 times, 300 ms apart, so it waits about 3 seconds in
                // total for GetFilePath to return a non-empty path.
                int count = 0;
                string voicePath = "";
                while (count < 10)
                {
                    // A thread that joins itself with a timeout can never complete the join, so
                    // this call just blocks the pool thread for 300 ms.
                    Thread.CurrentThread.Join(300);
                    voicePath = GetFilePath(message);
                    if (voicePath.Length > 0)
                    {
                        break;
                    }
                    count++;
                }
                // If polling found no path, the message is reloaded from the database and checked
                // once more, in case the stored record carries the path.
                if (voicePath.Length == 0)
                {
                    if (message is Message)
                    {
                        // The reloaded copy replaces the captured message, so PlayVoice later
                        // receives the database version.
                        message = DBManager.GetInstance().GetMessageByID(message.ID);
                        voicePath = GetFilePath(message);
                    }
                    else if (message is GroupMessage)
                    {
                        message = DBManager.GetInstance().GetGroupMessageByID(message.ID);
                        voicePath = GetFilePath(message);
                    }
                }
                // Cursor changes, playback and dialogs touch WPF objects, so the result is
                // marshalled back to the dispatcher thread.
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    Mouse.OverrideCursor = null;
                    if (voicePath.Length > 0)
                    {
                        PlayVoice(message, voicePath, duration);
                    }
                    else
                    {
                        ShowVoiceErrorDialog();
                    }
                }));
            }
            catch (Exception)
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    Mouse.OverrideCursor = null;
                    ShowVoiceErrorDialog();
                }));
            }
        });
    }

    /// <summary>
    /// this method open media file in exchange chat
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Video_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The clicked Grid's DataContext is the bound message, which can be a Message, a
        // GroupMessage or a BroadcastMessage.
        object dataContext = (sender as Grid).DataContext;
        if (dataContext is Message)
        {
            Message message = dataContext as Message;
            JsonObject obj = CommonUtil.GetJsonObjectFromString(message.Msg);
            // The click means cancel only when all three conditions hold: the message is the
            // user's own, it was sent from this device's UUID, and it is still sending. Every
            // other case goes to open or download.
            if (message.Owner == this.viewModel.GetMyUserName() && message.FromUUID.Equals(DataManager.GetInstance().GetSetting(SettingKeys.UUID)) && message.IsSending)
            {
                //try to cancel
                if (DataManager.GetInstance().GetConvertList().ContainsKey(message))
                {
                    DataManager.GetInstance().GetConvertList()[message]?.Cancel();
                }
                else
                {
                    UploadUtil.GetInstance().Cancel(message);
                    DataManager.GetInstance().GetShowWarnList().Add(message);
                    // After the upload is cancelled, status 404 and progress 0 are set in memory
                    // and the warning is raised. The status is also written to the database, so it
                    // survives a reload.
                    message.Status = 404;
                    message.Progress = 0;
                    message.NotifyShowWarning();
                    DBManager.GetInstance().UpdateMessageStatusById(message.ID, 404);
                }
            }
            else
            {
                //try to open file
                if (File.Exists(CommonUtil.GetStringFromJson(obj, JsonKeys.JK_LOCAL_PATH, "")))
                {
                    OpenFileUtil.OpenFile(CommonUtil.GetStringFromJson(obj, JsonKeys.JK_LOCAL_PATH, ""));
                }
                else
                {
                    // A message with status 404, as set by the cancel path above, takes no action
                    // when its file is missing.
                    if (message.Status == 404)
                    {

                    }
                    else if (!message.Downloading && (obj[JsonKeys.JK_EXPIRED] == null || (int)obj[JsonKeys.JK_EXPIRED] != 1))
                    {
                        // If ServerTime plus 30 days is already past, the file counts as expired.
                        // Writing expired = 1 into the stored JSON sends later clicks to the
                        // expired-flag branch instead of this one.
                        if (message.ServerTime + 30L * 24 * 60 * 60 * 1000 < TimeUtil.GetCurrentMilliseconds())
                        {
                            message.IsExpired = true;
                            message.SetExpiredView();
                            obj[JsonKeys.JK_EXPIRED] = 1;
                            DBManager.GetInstance().UpdateMessageById(message.ID, obj.ToRelaxedJson());
                        }
                        else
                        {
                            // ShowFreeSpaceDialog returns true when space is low, and in that case
                            // nothing is queued.
                            if (!ShowFreeSpaceDialog())
                            {
                                // Downloading is set before queueing, so a second click while the
                                // transfer runs reaches the cancel branch below.
                                message.Downloading = true;
                                // The Video subfolder of the data folder is created if needed
                                // before the download is queued.
                                if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "/Video"))
                                {
                                    Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "/Video");
                                }
                                DownloadUtil.GetInstance().Add(message, FileType.Video, obj[JsonKeys.JK_FILE_ID].ToString(), "", -1);
                            }
                        }
                    }
                    else if (CommonUtil.GetIntFromJson(obj, JsonKeys.JK_EXPIRED, 0) == 1 && !message.IsExpired)
                    {
                        message.IsExpired = true;
                        message.SetExpiredView();
                    }
                    else if (message.Downloading)
                    {
                        DownloadUtil.GetInstance().Cancel(message, obj[JsonKeys.JK_FILE_ID].ToString());
                        message.Downloading = false;
                        message.Progress = 0;
                    }
                }

            }
        }
        else if (dataContext is GroupMessage)
        {
            GroupMessage message = dataContext as GroupMessage;
            JsonObject obj = CommonUtil.GetJsonObjectFromString(message.Msg);
            // The group-message path follows the same cancel, open, download and expiry rules, but
            // uses the group-message database calls.
            if (message.Owner == this.viewModel.GetMyUserName() && message.FromUUID.Equals(DataManager.GetInstance().GetSetting(SettingKeys.UUID)) && message.IsSending)
            {
                //try to cancel
                if (DataManager.GetInstance().GetConvertList().ContainsKey(message))
                {
                    DataManager.GetInstance().GetConvertList()[message]?.Cancel();
                }
                else
                {
                    UploadUtil.GetInstance().Cancel(message);
                    DataManager.GetInstance().GetShowWarnList().Add(message);
                    message.Status = 404;
                    message.Progress = 0;
                    message.NotifyShowWarning();
                    DBManager.GetInstance().UpdateGroupMessageStatusById(message.ID, 404);
                }
            }
            else
            {
                //try to open file
                if (File.Exists(CommonUtil.GetStringFromJson(obj, JsonKeys.JK_LOCAL_PATH, "")))
                {
                    OpenFileUtil.OpenFile(CommonUtil.GetStringFromJson(obj, JsonKeys.JK_LOCAL_PATH, ""));
                }
                else
                {
                    if (message.Status == 404)
                    {

                    }
                    else if (!message.Downloading && (obj[JsonKeys.JK_EXPIRED] == null || (int)obj[JsonKeys.JK_EXPIRED] != 1))
                    {
                        if (message.ServerTime + 30L * 24 * 60 * 60 * 1000 < TimeUtil.GetCurrentMilliseconds())
                        {
                            message.IsExpired = true;
                            message.SetExpiredView();
                            obj[JsonKeys.JK_EXPIRED] = 1;
                            DBManager.GetInstance().UpdateGroupMessageById(message.ID, obj.ToRelaxedJson());
                        }
                        else
                        {
                            if (!ShowFreeSpaceDialog())
                            {
                                message.Downloading = true;
                                if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "/Video"))
                                {
                                    Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "/Video");
                                }
                                DownloadUtil.GetInstance().Add(message, FileType.Video, obj[JsonKeys.JK_FILE_ID].ToString(), "", -1);
                            }
                        }
                    }
                    else if (CommonUtil.GetIntFromJson(obj, JsonKeys.JK_EXPIRED, 0) == 1 && !message.IsExpired)
                    {
                        message.IsExpired = true;
                        message.SetExpiredView();
                    }
                    else if (message.Downloading)
                    {
                        DownloadUtil.GetInstance().Cancel(message, obj[JsonKeys.JK_FILE_ID].ToString());
                        message.Downloading = false;
                        message.Progress = 0;
                    }
                }
            }
        }
        else if (dataContext is BroadcastMessage)
        {
            // A broadcast message has no cancel-while-sending branch, so a click can only open,
            // download, cancel a download or mark the item expired.
            BroadcastMessage message = dataContext as BroadcastMessage;
            JsonObject obj = CommonUtil.GetJsonObjectFromString(message.Msg);
            string media_file = CommonUtil.GetStringFromJson(obj, JsonKeys.JK_LOCAL_PATH, "");
            if (File.Exists(media_file))
            {
                OpenFileUtil.OpenFile(media_file);
            }
            else
            {
                if (message.Status == 404)
                {

                }
                else if (!message.Downloading && (obj[JsonKeys.JK_EXPIRED] == null || (int)obj[JsonKeys.JK_EXPIRED] != 1))
                {
                    // This uses the same 30-day expiry rule as the other message types, based on
                    // ServerTime in milliseconds.
                    if (message.ServerTime + 30L * 24 * 60 * 60 * 1000 < TimeUtil.GetCurrentMilliseconds())
                    {
                        message.IsExpired = true;
                        message.SetExpiredView();
                        obj[JsonKeys.JK_EXPIRED] = 1;
                        DBManager.GetInstance().UpdateGroupMessageById(message.ID, obj.ToRelaxedJson());
                    }
                    else
                    {
                        // The free-space check and the Video folder creation both run before the
                        // download is queued, as in the other branches.
                        if (!ShowFreeSpaceDialog())
                        {
                            message.Downloading = true;
                            if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "/Video"))
                            {
                                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "/Video");
                            }
                            DownloadUtil.GetInstance().Add(message, FileType.Video, obj[JsonKeys.JK_FILE_ID].ToString(), "", -1);
                        }
                    }
                }
                else if (CommonUtil.GetIntFromJson(obj, JsonKeys.JK_EXPIRED, 0) == 1 && !message.IsExpired)
                {
                    message.IsExpired = true;
                    message.SetExpiredView();
                }
                else if (message.Downloading)
                {
                    DownloadUtil.GetInstance().Cancel(message, obj[JsonKeys.JK_FILE_ID].ToString());
                    message.Downloading = false;
                    message.Progress = 0;
                }
            }
        }
    }
}
