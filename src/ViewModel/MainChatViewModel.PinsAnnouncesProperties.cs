/*
 * Loads pinned messages and broadcast history for the open chat, and downloads announcement
 * attachments for messages of type 104 in the background. It also holds the bindable properties
 * that the chat view reads, each raising a change notification only when the value differs. The
 * loaders replace whole collections rather than editing them, so the view rebinds once per load.
 * The two announcement checkers follow the same route for the group and one-to-one cases: build a
 * save path under the image folder, download, try to decode the file as an image, rewrite the
 * stored row's type and content, then re-dispatch the row so listeners refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Model;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using DBManager = LorraRex.DB.DBManager;
using LangKey = LorraRex.Util.ResourceKeys;


namespace LorraRex.ViewModel;
public partial class MainChatViewModel : BindableBase, IDisposable, IRecipient<MainMenuAction>, IRecipient<MainChatViewModel.MainChatAction>, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
{
    private void LoadPinMessages(GroupInfo groupInfo)
    {
        // The pin list, count and title are all taken from this one query result, so the three
        // bound values always describe the same snapshot. An empty result gives a count of "0" and
        // an empty title.
        ObservableCollection<BaseMessage> pinMessages = DBManager.GetInstance().GetGroupPinMessages(groupInfo);
        string pinTitle = "";
        if (pinMessages.Count > 0)
        {
            pinTitle = pinMessages[0].Msg;
        }
        // PinMessages is set before PinCount and PinTitle, and each setter raises its own change
        // event in that order.
        PinMessages = pinMessages;
        PinCount = pinMessages.Count.ToString();
        PinTitle = pinTitle;
        // With five or more pins, the fifth entry's ServerTime and TrTime go to the delete call on
        // a thread-pool thread, so the UI thread does not wait on the database. With fewer than
        // five pins, nothing is deleted.
        if (pinMessages.Count >= 5)
        {
            ThreadPool.QueueUserWorkItem(o => DBManager.GetInstance().DeleteOlderGroupPinMessages(groupInfo, pinMessages[4].ServerTime, pinMessages[4].TrTime));
        }
    }

    private void LoadPinMessages(Contact contact)
    {
        // Same flow as the group overload, but the query and the pruning call are keyed by the
        // contact.
        ObservableCollection<BaseMessage> pinMessages = DBManager.GetInstance().GetPinMessages(contact);
        string pinTitle = "";
        if (pinMessages.Count > 0)
        {
            pinTitle = pinMessages[0].Msg;
        }
        PinMessages = pinMessages;
        PinCount = pinMessages.Count.ToString();
        PinTitle = pinTitle;
        if (pinMessages.Count >= 5)
        {
            ThreadPool.QueueUserWorkItem(o => DBManager.GetInstance().DeleteOlderPinMessages(contact, pinMessages[4].ServerTime, pinMessages[4].TrTime));
        }
    }

    private void LoadBrocastMessage(TagData tagData)
    {
        // UnsentMsg is cleared before the list is swapped, so nothing staged for the previous room
        // carries over to the broadcast view.
        UnsentMsg = null;
        // The whole Messages collection is replaced, with 1000 passed as the second argument to
        // the query.
        Messages =  DBManager.GetInstance().GetBroadcastMessages(tagData.TagId, 1000);
        if (Messages.Count > 0)
        {
            // Scrolls to the last item in the list. An empty result skips this step, because
            // indexing Count - 1 would fail.
            HandleMainchatAction.Execute(new MainChatAction { Type = MainChatActionType.ScrollItemIntoView, Param = Messages[Messages.Count - 1] });
        }
    }

    /// <summary>
    /// 訊息要查看是否有未下載的公告檔，有的話用背景下載
    /// </summary>
    private void CheckUnkonwGroupAnnounces(ObservableCollection<BaseMessage> observableCollection, long groupId)
    {
        // Any exception thrown while building paths or starting downloads is caught by the outer
        // handler, which logs the stack trace and ends the pass. Messages after the failing one
        // are then not checked.
        try
        {
            //建立檔案暫存資料夾
            string imageDir = DataManager.GetInstance().GetFolder() + Constants.IMAGE_POST_FIX;
            if (!Directory.Exists(imageDir)) Directory.CreateDirectory(imageDir);

            // The loop walks the Messages property, not the observableCollection argument, and
            // re-reads Count on each pass.
            for (int i = 0; i < Messages.Count; i++)
            {
                if (Messages.Count <= i)
                {
                    break;
                }
                BaseMessage msg = Messages[i];
                if (msg.MsgType == 104)
                {
                    // The group message is read again from the database by ID to get OriMsg, which
                    // holds the attachment JSON.
                    GroupMessage message = DBManager.GetInstance().GetGroupMessageByID(msg.ID);
                    JsonObject msgOBJ = CommonUtil.GetJsonObjectFromString(message.OriMsg);

                    // The file name comes from the attachment name, and the extension comes from
                    // the original file name. For example, a name of "abc" with a file name of
                    // "photo.jpg" gives "abc.jpg" inside imageDir.
                    string savePath = Path.Combine(imageDir, Path.ChangeExtension(CommonUtil.GetStringFromJson(msgOBJ, MqttMessage.KEY_ATTACH_NAME, ""), Path.GetExtension(CommonUtil.GetStringFromJson(msgOBJ, MqttMessage.KEY_ATTACH_FILENAME, ""))));
                    // A path that resolves outside the image folder, for example one built from a
                    // name containing "..", is skipped and never downloaded.
                    if (!IsPathInsideFolder(imageDir, savePath))
                    {
                        continue;
                    }
                    FileManager downloadFileManager = new FileManager();
                    //取得 url
                    string url = CommonUtil.GetStringFromJson(msgOBJ, MqttMessage.KEY_ATTACH_NAME, "");
                    // The attachment name serves as both the download key and the base of the
                    // saved file name. The three handlers run on success, on download failure and
                    // on FTP-location failure, and only the first touches the database.
                    downloadFileManager.DownloadAnnonceFile(url, savePath, new OnCompleteHandler(downloadData =>
                    {
                        //下載完嘗試生成縮圖，如果生成失敗，把檔名和length塞進去
                        try
                        {
                            //嘗試生成縮圖，成功就convert
                            BitmapImage testBitmapImage = new BitmapImage();
                            // With CacheOption OnLoad, the file is read and decoded during
                            // EndInit, so a file that is not a valid image throws here and goes to
                            // the catch below. Freeze lets the decoded result be used from any
                            // thread.
                            testBitmapImage.BeginInit();
                            testBitmapImage.UriSource = new Uri(savePath);
                            testBitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                            testBitmapImage.EndInit();
                            testBitmapImage.Freeze();
                            // A file that decodes is treated as an image, and the row's type
                            // changes from 104 to 102.
                            DBManager.GetInstance().UpdateGroupAnnounceMsgTypeById(msg.ID, 102);
                        }
                        catch (Exception)
                        {
                            // A file that does not decode is recorded as a file message. Its byte
                            // length from disk and its original file name are packed into new
                            // content, and the type becomes 105.
                            FileInfo info = new FileInfo(savePath);
                            long fileLength = info.Length;
                            // The key is checked first, so an absent file name becomes an empty
                            // string.
                            string attachName = msgOBJ[MqttMessage.KEY_ATTACH_FILENAME] != null
                                ? CommonUtil.GetStringFromJson(msgOBJ, MqttMessage.KEY_ATTACH_FILENAME, "")
                                : "";
                            string local = MqttMessage.CreateLocalFileMessage(attachName, savePath, "", CommonUtil.GetStringFromJson(msgOBJ, MqttMessage.KEY_ATTACH_NAME, ""), fileLength, "", 0, "", "");
                            DBManager.GetInstance().UpdateGroupAnnounceContentAndType(msg.ID, local, 105);
                        }
                        // The row is fetched again after the update, so the dispatched group
                        // message carries the new type and content, whichever branch ran.
                        MqttEvent.GetInstance().DispatchNewGroupMessage(groupId, DBManager.GetInstance().GetGroupMessageByID(msg.ID));
                    }), new OnCompleteHandler(data =>
                    {
                        LogUtil.GetInstance().Debug(typeof(MainChatViewModel), "下載公告失敗:" + CommonUtil.GetStringFromJson(msgOBJ, MqttMessage.KEY_ATTACH_NAME, ""));
                    }), new OnCompleteHandler(data =>
                    {
                        LogUtil.GetInstance().Debug(typeof(MainChatViewModel), "取得FTP位置失敗:" + CommonUtil.GetStringFromJson(msgOBJ, MqttMessage.KEY_ATTACH_NAME, ""));
                    }), null);
                }
            }
        }
        catch (Exception e)
        {
            LogUtil.GetInstance().Debug(typeof(MainChatViewModel), e.StackTrace);
        }
    }

    private void CheckUnkonwAnnounces(ObservableCollection<BaseMessage> messages, string account)
    {
        try
        {
            //建立檔案暫存資料夾
            string imageDir = DataManager.GetInstance().GetFolder() + Constants.IMAGE_POST_FIX;
            if (!Directory.Exists(imageDir)) Directory.CreateDirectory(imageDir);
            // This version reads OriMsg straight from each item in Messages instead of re-reading
            // the row from the database.
            foreach (BaseMessage msg in Messages)
            {
                if (msg.MsgType == 104)
                {
                    JsonObject msgOBJ = CommonUtil.GetJsonObjectFromString(msg.OriMsg);
                    // The path is built and checked the same way as in the group version, using
                    // the attachment name plus the extension of the original file name.
                    string savePath = Path.Combine(imageDir, Path.ChangeExtension(CommonUtil.GetStringFromJson(msgOBJ, MqttMessage.KEY_ATTACH_NAME, ""), Path.GetExtension(CommonUtil.GetStringFromJson(msgOBJ, MqttMessage.KEY_ATTACH_FILENAME, ""))));
                    if (!IsPathInsideFolder(imageDir, savePath))
                    {
                        continue;
                    }
                    FileManager downloadFileManager = new FileManager();
                    //取得 url
                    string url = CommonUtil.GetStringFromJson(msgOBJ, MqttMessage.KEY_ATTACH_NAME, "");
                    downloadFileManager.DownloadAnnonceFile(url, savePath, new OnCompleteHandler(downloadData =>
                    {
                        //下載完嘗試生成縮圖，如果生成失敗，把檔名和length塞進去
                        try
                        {
                            //嘗試生成縮圖，成功就convert
                            BitmapImage testBitmapImage = new BitmapImage();
                            testBitmapImage.BeginInit();
                            testBitmapImage.UriSource = new Uri(savePath);
                            testBitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                            testBitmapImage.EndInit();
                            testBitmapImage.Freeze();
                            // A file that decodes is treated as an image, and the announce row's
                            // type changes from 104 to 102.
                            DBManager.GetInstance().UpdateAnnounceMsgTypeByID(msg.ID, 102);
                        }
                        catch (Exception)
                        {
                            FileInfo info = new FileInfo(savePath);
                            long fileLength = info.Length;
                            string attachName = msgOBJ[MqttMessage.KEY_ATTACH_FILENAME] != null
                                ? CommonUtil.GetStringFromJson(msgOBJ, MqttMessage.KEY_ATTACH_FILENAME, "")
                                : "";
                            string local = MqttMessage.CreateLocalFileMessage(attachName, savePath, "", CommonUtil.GetStringFromJson(msgOBJ, MqttMessage.KEY_ATTACH_NAME, ""), fileLength, "", 0, "", "");
                            // A file that does not decode gets file-message content with its
                            // length on disk, and the row's type becomes 105.
                            DBManager.GetInstance().UpdateAnnounceContentAndType(msg.ID, local, 105);
                        }
                        // The announce is re-read by ID after the update and dispatched under the
                        // account passed in, so listeners receive the updated row.
                        MqttEvent.GetInstance().DispatchNewAnnounce(account, DBManager.GetInstance().GetAnnounceByID(msg.ID));
                    }), new OnCompleteHandler(data =>
                    {
                        LogUtil.GetInstance().Debug(typeof(MainChatViewModel), "下載公告失敗:" + CommonUtil.GetStringFromJson(msgOBJ, MqttMessage.KEY_ATTACH_NAME, ""));
                    }), new OnCompleteHandler(data =>
                    {
                        LogUtil.GetInstance().Debug(typeof(MainChatViewModel), "取得FTP位置失敗:" + CommonUtil.GetStringFromJson(msgOBJ, MqttMessage.KEY_ATTACH_NAME, ""));
                    }), null);
                }
            }
        }
        catch (Exception e)
        {
            LogUtil.GetInstance().Debug(typeof(MainChatViewModel), e.StackTrace);
        }
    }

    private static bool IsPathInsideFolder(string folder, string path)
    {
        // Both paths are made absolute, which resolves any "." and ".." segments before they are
        // compared.
        string root = Path.GetFullPath(folder);
        // A trailing separator is added to the root so that a sibling folder with a longer name
        // does not pass. For example, "C:\data\img" becomes "C:\data\img\", so
        // "C:\data\img2\a.png" fails the check while "C:\data\img\a.png" passes.
        if (!root.EndsWith(Path.DirectorySeparatorChar) && !root.EndsWith(Path.AltDirectorySeparatorChar))
        {
            root += Path.DirectorySeparatorChar;
        }
        // Case is ignored in the comparison, and "C:\data\img\..\x.png" resolves to
        // "C:\data\x.png", which fails the check.
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    public ObservableCollection<BaseMessage> Messages
    {
        get => messages;
        set
        {
            // The check compares references, so assigning the same collection raises nothing.
            // Changes to the items are reported by the collection itself, not by this property.
            if (messages != value)
            {
                messages = value;
                OnPropertyChanged();
            }
        }
    }
    public ObservableCollection<BaseMessage> PinMessages
    {
        get => pinMessages;
        set
        {
            if (pinMessages != value)
            {
                pinMessages = value;
                OnPropertyChanged();
            }
        }
    }
    public ObservableCollection<PostData> PostMessages
    {
        get => postMessages;
        set
        {
            if (postMessages != value)
            {
                postMessages = value;
                OnPropertyChanged();
            }
        }
    }
    /// <summary>
    /// The pin count is held as a string, filled from Count.ToString() by both LoadPinMessages
    /// overloads.
    /// </summary>
    public string PinCount
    {
        get => pinCount;
        set
        {
            if (pinCount != value)
            {
                // PinTitle holds the Msg text of the first pin returned, or an empty string when
                // there are no pins.
                pinCount = value ; 
                        
                OnPropertyChanged();
            }
        }
    }
    public string PinTitle
    {
        get => pinTitle;
        set
        {
            if (pinTitle != value)
            {
                pinTitle = value ; 
                        
                OnPropertyChanged();
            }
        }
    }
    public bool IsPinExpand
    {
        get => isPinExpand;
        set
        {
            if (isPinExpand != value)
            {
                isPinExpand = value;
                OnPropertyChanged();
            }
        }
    }
    public bool ShowChatContent
    {
        get => showChatContent;
        set
        {
            if (showChatContent != value)
            {
                showChatContent = value;
                OnPropertyChanged();
            }
        }
    }
    public bool ShowChatEmpty
    {
        get => showChatEmpty;
        set
        {
            if (showChatEmpty != value)
            {
                showChatEmpty = value;
                OnPropertyChanged();
            }
        }
    }

    public bool ShowInSingleChatWindow
    {
        get => showInSingleChatWindow;
        set
        {
            if (showInSingleChatWindow != value)
            {
                showInSingleChatWindow = value;
                OnPropertyChanged();
            }
        }
    }
    public bool CanCall
    {
        get => canCall;
        set
        {
            if (canCall != value)
            {
                canCall = value;
                OnPropertyChanged();
            }
        }
    }

    public bool CanVideoCall
    {
        get => canVideoCall;
        set
        {
            if (canVideoCall != value)
            {
                canVideoCall = value;
                OnPropertyChanged();
            }
        }
    }

    public bool CanKanban
    {
        get => canKanban;
        set
        {
            if (canKanban != value)
            {
                canKanban = value;
                OnPropertyChanged();
            }
        }
    }

    public bool CanPost
    {
        get => canPost;
        set
        {
            if (canPost != value)
            {
                canPost = value;
                OnPropertyChanged();
            }
        }
    }

    public bool CanCreatePost
    {
        get => canCreatePost;
        set
        {
            if (canCreatePost != value)
            {
                canCreatePost = value;
                OnPropertyChanged();
            }
        }
    }
    public bool CanAlbum
    {
        get => canAlbum;
        set
        {
            if (canAlbum != value)
            {
                canAlbum = value;
                OnPropertyChanged();
            }
        }
    }

    public int ChatSelectionIndex
    {
        get => chatSelectionIndex;
        set
        {
            if (chatSelectionIndex != value)
            {
                chatSelectionIndex = value;

                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// 左上行事曆數字
    /// </summary>
    public string HintScheduleCount
    {
        get => hintScheduleCount;
        set
        {
            if (hintScheduleCount != value)
            {
                hintScheduleCount = value;

                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// 左上行事曆數字
    /// </summary>
    public string ScheduleCount
    {
        get => scheduleCount;
        set
        {
            if (scheduleCount != value)
            {
                scheduleCount = value;
                // The formatted text is set before this property raises its own change event, so
                // listeners to ScheduleCount see an up-to-date HintScheduleCount. The resource
                // string is the format, and scheduleCount fills its first placeholder.
                HintScheduleCount = string.Format(Application.Current.Resources[@LangKey.quantity_string_twenty_scheduler].ToString(), scheduleCount);
                OnPropertyChanged();
            }
        }
    }

    public string DuedateText
    {
        get => duedateText;
        set
        {
            if (duedateText != value)
            {
                duedateText = value;

                OnPropertyChanged();
            }
        }
    }

    public string DuedateHint
    {
        get => duedateHint;
        set
        {
            if (duedateHint != value)
            {
                duedateHint = value;

                OnPropertyChanged();
            }
        }
    }

    public string DisbandText
    {
        get => disbandText;
        set
        {
            if (disbandText != value)
            {
                disbandText = value;

                OnPropertyChanged();
            }
        }
    }

    public string DisbandHint
    {
        get => disbandHint;
        set
        {
            if (disbandHint != value)
            {
                disbandHint = value;

                OnPropertyChanged();
            }
        }
    }


    public bool HasUnreadKanban
    {
        get => hasUnreadKanban;
        set
        {
            if (hasUnreadKanban != value)
            {
                hasUnreadKanban = value;
                OnPropertyChanged();
            }
        }
    }

    public bool HasUnreadPost
    {
        get => hasUnreadPost;
        set
        {
            if (hasUnreadPost!= value)
            {
                hasUnreadPost = value;
                OnPropertyChanged();
            }
        }
    }

    public bool ShowBackToMessage
    {
        get => showBackToMessage;
        set
        {
            if (showBackToMessage != value)
            {
                showBackToMessage = value;
                OnPropertyChanged();
            }
        }
    }

    private void SetThumbPath(String path, string displayText, string seedText, string isGroupText)
    {
        // RoomThumbPath is assigned last, so anything reacting to its change sees the display,
        // seed and group texts already set.
        RoomDisplayText = displayText;
        RoomSeedText = seedText;
        RoomIsGroup = isGroupText;
        RoomThumbPath = path;
    }

    private void SwitchBurnAfterRead(int selection)
    {
        // The duration is looked up from the same selection index that drives the flag, icon, name
        // and color below, so all of them stay consistent.
        this.burnAfterReadTime = this.GetSelectedTime(selection);
        // Selection 0 turns burn-after-read off, and any other index turns it on.
        this.burnAfterRead = selection != 0;
        if (this.burnAfterRead)
        {
            // Whenever burn-after-read is switched on, 0 is passed to SetScheduleTime.
            SetScheduleTime(0L);
        }

        // For example, selection 0 gives an empty icon and an empty color. Selection 2 gives the
        // duration from GetSelectedTime(2) and takes the icon and color from the application
        // resources.
        BurnAfterReadIcon = this.burnAfterRead ? Application.Current.Resources[@LangKey.burn_after_read_on].ToString() : "";
        BurnTimeName = GetSelectionText(selection);
        BurnTimeColor = selection == 0 ? "" : Application.Current.Resources[@LangKey.burn_time_color].ToString();
    }
}
