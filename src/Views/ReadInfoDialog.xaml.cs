/*
 * Builds and shows the read and unread list for one message, along with feedback rows and avatars.
 * The constructor creates the view model, shows zero-count titles, subscribes to the
 * thumbnail-loaded event and then runs LoadReadInfo. LoadReadInfo takes one of three paths:
 * one-to-one chat, anonymous group or ordinary group. Each path appends ReadInfoData rows and
 * raises read and unread counters passed by ref, and both group paths also tally feedback values
 * and store a changed record through CheckFeedbackRecordChange. SetThumbBmp resolves each avatar,
 * thumbnails not yet on disk are queued with LoadImageUtil, and ReadInfoDialog_OnThumbLoaded
 * refreshes the matching rows on the dispatcher once they arrive.
 */
using LorraRex.Api.Account;
using LorraRex.Component;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;

namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for ReadInfoDialog.xaml
    /// </summary>
    public partial class ReadInfoDialog : Window
    {
        /// <summary>
        /// A group whose GroupType equals this value goes through SetAnonymousGroupReadInfos; a
        /// group of any other type goes through SetGroupReadInfos.
        /// </summary>
        private const int GroupTypeAnonymous = 1;
        /// <summary>
        /// A feedback with this value is left out of the feedback tally, as is any negative value.
        /// </summary>
        private const int FeedbackValueClose = 4;
        /// <summary>
        /// Together with MessageTypeVideo, this is one of the two HashType values for which the
        /// developer debug string shows "L" in its H(...) part.
        /// </summary>
        private const int MessageTypeImage = 9;
        private const int MessageTypeVideo = 10;

        /// <summary>
        /// Created once in the constructor and bound as DataContext, so every list and title update
        /// made later goes through this one instance.
        /// </summary>
        private ReadInfoDialogViewModel viewModel;

        public ReadInfoDialog(BaseMessage message)
        {
            InitializeComponent();
            // The order matters: the view model is bound before the titles are set so they
            // display. RegisterMessenger runs before LoadReadInfo, which queues thumbnail
            // downloads at its end, so the handler is attached before any download can finish.
            viewModel = new ReadInfoDialogViewModel();
            DataContext = viewModel;
            // Both titles start with a count of 0 and are replaced by LoadReadInfo with the real
            // counts; each resource is a format string with one placeholder.
            viewModel.TitleReadMember = string.Format(Application.Current.Resources[StringConstant.ReadMemberBeforeAnyCount].ToString(), 0);
            viewModel.TitleUnreadMember = string.Format(Application.Current.Resources[StringConstant.UnreadMemberBeforeAnyCount].ToString(), 0);
            RegisterMessenger();
            LoadReadInfo(message);
        }

        protected override void OnClosed(EventArgs e)
        {
            // The singleton MqttEvent holds a delegate to this window, so without this unsubscribe
            // a closed dialog would stay referenced and keep receiving thumbnail events.
            UnregisterMessenger();
            base.OnClosed(e);
        }

        /// <summary>
        /// Subscribes only the thumbnail event; the Deactivated handler is not attached in this
        /// method.
        /// </summary>
        private new void RegisterMessenger()
        {
            MqttEvent.GetInstance().OnThumbLoaded += ReadInfoDialog_OnThumbLoaded;
        }


        /// <summary>
        /// Unregister message relevant functions.
        /// </summary>
        private new void UnregisterMessenger()
        {
            // Deactivated is detached before the thumbnail event so that deactivation during
            // closing does not queue another close through Window_Deactivated.
            Deactivated -= Window_Deactivated;
            MqttEvent.GetInstance().OnThumbLoaded -= ReadInfoDialog_OnThumbLoaded;
        }

        /// <summary>
        /// imagePathMap lists local thumbnail paths that have become available. For each path, the
        /// first row whose contact has that ThumbPath and whose ThumbBmp is not already that path
        /// is refreshed, and then the scan moves on to the next path.
        /// </summary>
        private void ReadInfoDialog_OnThumbLoaded(List<string> imagePathMap)
        {
            // Skips the dispatch while the list has not been built yet; the same test is repeated
            // inside the dispatched action before the list is used.
            if (viewModel.ReadInfoDataList == null)
            {
                return;
            }
            DispatcherUtil.BeginInvoke(() =>
            {
                if (viewModel.ReadInfoDataList == null)
                {
                    return;
                }
                foreach (string path in imagePathMap)
                {
                    // The Count > i test in the condition below keeps the index in range on the
                    // last pass, where i equals Count.
                    for (int i = 0; i <= viewModel.ReadInfoDataList.Count; i++)
                    {
                        if (viewModel.ReadInfoDataList.Count > i && viewModel.ReadInfoDataList[i].GetContact().ThumbPath != null && viewModel.ReadInfoDataList[i].GetContact().ThumbPath.Equals(path) && !viewModel.ReadInfoDataList[i].GetContact().ThumbBmp.Equals(path))
                        {
                            // Now that the file exists, SetThumbBmp sets ThumbBmp to ThumbPath,
                            // and SetContactView pushes the updated contact into the row so the
                            // view shows the picture.
                            SetThumbBmp(viewModel.ReadInfoDataList[i].GetContact());
                            viewModel.ReadInfoDataList[i].SetContactView(viewModel.ReadInfoDataList[i].GetContact());
                            break;
                        }
                    }
                }

            });
        }

        /// <summary>
        /// Collects rows into a local list and counts into locals, sorts the rows, and only then
        /// assigns them to the view model. Because the view model is assigned in one step, the
        /// bound list and the titles change together once loading has finished.
        /// </summary>
        private void LoadReadInfo(BaseMessage message)
        {
            // An AlbumMediaData decides by its own IsGroup flag; any other message counts as a
            // group message only if it is a GroupMessage.
            bool isGroup = message is AlbumMediaData ? (message as AlbumMediaData).IsGroup : message is GroupMessage;
            int readCount = 0;
            int unReadCount = 0;
            List<string> loadPathList = new();
            List<ReadInfoData> readInfoDatas = new();
            ObservableCollection<FeedbackMessage> feedbackMessages = DBManager.GetInstance().GetFeedbackMessagesByFeedbackGlobalId(message.GlobalID, isGroup, true);
            if (isGroup)
            {
                // The room is the album's ChatRoomID or the group message's GroupID; the group
                // info comes from DataManager's cache.
                long currentChatRoomID = message is AlbumMediaData ? (message as AlbumMediaData).ChatRoomID : (message as GroupMessage).GroupID;
                GroupInfo? groupInfo = DataManager.GetInstance().GetGroupInfo(currentChatRoomID);
                // If no group info is found, no rows are added and both counts stay 0.
                if (groupInfo != null)
                {
                    if (groupInfo.GroupType == GroupTypeAnonymous)
                    {
                        SetAnonymousGroupReadInfos(groupInfo, readInfoDatas, feedbackMessages, message, loadPathList, ref readCount, ref unReadCount);
                    }
                    else
                    {
                        SetGroupReadInfos(groupInfo, readInfoDatas, feedbackMessages, message, loadPathList, ref readCount, ref unReadCount);
                    }
                }
            }
            else
            {
                // One-to-one chat: every feedback becomes a read row. The own account gets a
                // Contact built from local settings, and any other owner gets one from
                // GetOrCreateContact.
                bool hasMyFeedback = false;
                bool hasTargetFeedback = false;
                foreach (FeedbackMessage feedbackMessage in feedbackMessages)
                {
                    if (feedbackMessage.Owner.Equals(DataManager.GetInstance().GetAccount()))
                    {
                        string myURLPhoto = DBManager.GetInstance().GetSetting(SettingKeys.PortraitKey);
                        Contact myContact = new(0, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.CustomId), DataManager.GetInstance().GetSetting(SettingKeys.Nickname),
                            "", false, false, "", "", false, "", DataManager.GetInstance().GetSetting(SettingKeys.Nickname), myURLPhoto, 0,
                            false, false, false, 0, 0, false, "", 0, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetTextBubbleColor());
                        SetThumbBmp(myContact);
                        ReadInfoData readInfoData = new(myContact, feedbackMessage, true);
                        readInfoDatas.Add(readInfoData);
                        hasMyFeedback = true;
                        readCount++;
                    }
                    else
                    {
                        Contact friendContact = DataManager.GetInstance().GetOrCreateContact(feedbackMessage.Owner, feedbackMessage.Owner, 0);
                        SetThumbBmp(friendContact);
                        ReadInfoData readInfoData = new(friendContact, feedbackMessage, true);
                        readInfoDatas.Add(readInfoData);
                        hasTargetFeedback = true;
                        readCount++;
                    }
                }
                // The own account is always listed as read even without feedback. For example,
                // with no feedback and a peer ReadCount of 0, the list is me (read) plus the peer
                // (unread), so the counts are 1 read and 1 unread.
                if (!hasMyFeedback)
                {
                    // set first value
                    string myURLPhoto = DBManager.GetInstance().GetSetting(SettingKeys.PortraitKey);
                    Contact myContact = new(0, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.CustomId), DataManager.GetInstance().GetSetting(SettingKeys.Nickname),
                        "", false, false, "", "", false, "", DataManager.GetInstance().GetSetting(SettingKeys.Nickname), myURLPhoto, 0,
                        false, false, false, 0, 0, false, "", 0, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetTextBubbleColor());
                    SetThumbBmp(myContact);
                    ReadInfoData readInfoData = new(myContact, null, true);
                    readInfoDatas.Add(readInfoData);
                    readCount++;
                }
                // The peer row is added only when the chat room is found and its contact is not
                // IsSecretBase; otherwise the list holds just the own row.
                if (!hasTargetFeedback)
                {
                    // set second value
                    ChatRoom? chatRoom = DBManager.GetInstance().GetChatRoomByID(message.ChatRoomID);
                    if (chatRoom != null)
                    {
                        Contact friendContact = DataManager.GetInstance().GetOrCreateContact(chatRoom.AccountName, chatRoom.AccountName, 0);
                        if (!friendContact.IsSecretBase())
                        {
                            SetThumbBmp(friendContact);
                            // The peer's read state comes only from message.ReadCount being
                            // positive, and the same test chooses which counter is incremented.
                            ReadInfoData readInfoData = new(friendContact, null, (message.ReadCount > 0));
                            readInfoDatas.Add(readInfoData);
                            if (message.ReadCount > 0)
                            {
                                readCount++;
                            }
                            else
                            {
                                unReadCount++;
                            }
                        }
                    }
                }
            }
            // Rows with a non-empty FeedbackImg come first, and each of the two parts is ordered
            // by NameForDisplay using string CompareTo. For example, rows Ann (no feedback), Bob
            // (feedback) and Cy (feedback) sort to Bob, Cy, Ann.
            readInfoDatas.Sort(delegate (ReadInfoData x, ReadInfoData y)
            {
                bool isXHasFeedback = x.FeedbackImg != "";
                bool isYHasFeedback = y.FeedbackImg != "";
                if (isXHasFeedback && isYHasFeedback)
                {
                    return x.NameForDisplay.CompareTo(y.NameForDisplay);
                }
                else if (isXHasFeedback)
                {
                    return -1;
                }
                else if (isYHasFeedback)
                {
                    return 1;
                }
                else
                {
                    return x.NameForDisplay.CompareTo(y.NameForDisplay);
                }
            });
            // The bound collection is replaced as a whole rather than filled item by item.
            viewModel.ReadInfoDataList = new ObservableCollection<ReadInfoData>(readInfoDatas);
            viewModel.TitleReadMember = string.Format(Application.Current.Resources[StringConstant.ReadMemberBeforeAnyCount].ToString(), readCount);
            viewModel.TitleUnreadMember = string.Format(Application.Current.Resources[StringConstant.UnreadMemberBeforeAnyCount].ToString(), unReadCount);
            // Only accounts in the developer list see a debug line with the hash marker and the
            // message's GlobalID.
            if (ConstantUtil.IsInDeveloperList(DataManager.GetInstance().GetAccount()))
            {
                var hashValue = (message.HashType == MessageTypeImage || message.HashType == MessageTypeVideo) ? "L" : "";
                viewModel.DebugInfo = string.Format("H({0}),GfID({1})", hashValue, message.GlobalID.ToString());
            }
            // Downloads are queued only after the rows are in the view model, so the thumbnail
            // handler can find the rows they belong to.
            if (loadPathList.Count > 0)
            {
                LoadImageUtil.GetInstance().Add(loadPathList);
            }
        }

        /// <summary>
        /// Works in two phases. First, each feedback from a listed member becomes a row with a
        /// placeholder anonymous contact, and its value is tallied. Then the MemberList JSON is
        /// parsed: members who gave feedback get their placeholder contact replaced with member
        /// data, and every other member is added as a row whose read state comes from the group
        /// read times.
        /// </summary>
        private void SetAnonymousGroupReadInfos(GroupInfo groupInfo, List<ReadInfoData> readInfoDatas, ObservableCollection<FeedbackMessage> feedbackMessages, BaseMessage message, List<string> loadPathList, ref int readCount, ref int unreadCount)
        {
            Dictionary<string, ReadInfoData> readInfoMap = new();
            List<string> loadMemberList = new();
            // Maps each username to a read time for the group, as used by CheckMsgIsRead against
            // the message's ServerTime.
            Dictionary<string, long> userReadList = DBManager.GetInstance().GetGroupRead(groupInfo.ID, message.ServerTime);
            string myUserName = CommonUtil.GetMyUserName(groupInfo.ID, false);
            // The keys are ordered by IntegerDecreaseComparer, and that order sets the order of
            // entries in the JSON record that CheckFeedbackRecordChange compares as a string.
            SortedDictionary<int, int> feedbackRecordMap = new(new IntegerDecreaseComparer());
            foreach (FeedbackMessage feedbackMessage in feedbackMessages)
            {
                // Membership is a substring test on the raw MemberList text, with the owner
                // wrapped in UserJoinSplit; feedback from owners not found there gets no row and
                // is not counted.
                if (groupInfo.MemberList.Contains(StringConstant.UserJoinSplit + feedbackMessage.Owner + StringConstant.UserJoinSplit))
                {
                    Contact contact = new(0, feedbackMessage.Owner, "", Application.Current.Resources[StringConstant.AnonymousName].ToString(), "", false, false, "", "", false, "", "");
                    SetThumbBmp(contact);
                    ReadInfoData readInfoData = new(contact, feedbackMessage, true);
                    readInfoDatas.Add(readInfoData);
                    loadMemberList.Add(feedbackMessage.Owner);
                    // A second feedback from the same owner would make Dictionary.Add throw here,
                    // which is outside the try block below.
                    readInfoMap.Add(contact.AccountName, readInfoData);
                    readCount++;
                    // Example: feedback values 2, 2, 0, 4 and -1 give a tally of {2: 2, 0: 1},
                    // because 4 is FeedbackValueClose and negative values are dropped.
                    if (feedbackMessage.FeedbackValue >= 0 && feedbackMessage.FeedbackValue != FeedbackValueClose)
                    {
                        if (feedbackRecordMap.ContainsKey(feedbackMessage.FeedbackValue))
                        {
                            feedbackRecordMap[feedbackMessage.FeedbackValue]++;
                        }
                        else
                        {
                            feedbackRecordMap.Add(feedbackMessage.FeedbackValue, 1);
                        }
                    }
                }
            }
            // Runs before member parsing, so the feedback record is updated even if parsing fails
            // later.
            CheckFeedbackRecordChange(message, feedbackRecordMap);
            // Any exception while parsing members ends the loop silently; the rows and counts
            // added before it are kept.
            try
            {
                JsonArray memberArray = CommonUtil.GetJArray(groupInfo.MemberList);
                for (int i = 0; i < memberArray.Count; i++)
                {
                    JsonObject info = memberArray[i] as JsonObject;
                    string username = info[StringConstant.UserName].ToString();
                    // The nickname falls back to the username when the member entry has no
                    // nickname field.
                    string nickname = info[StringConstant.Nickname] == null ? username : CommonUtil.GetStringFromJson(info, StringConstant.Nickname, "");
                    string customUid = info[StringConstant.UserName] == null ? "" : info[StringConstant.UserName].ToString();
                    long memberPhotoCount = info[StringConstant.GroupUserPhotoCount] == null ? 0 : (long)info[StringConstant.GroupUserPhotoCount];
                    string anonymousId = CommonUtil.GetStringFromJson(info, StringConstant.UserName, "");
                    // A member who gave feedback keeps the row made in the first phase, but the
                    // placeholder contact is replaced with one built from the member entry.
                    if (loadMemberList.Contains(username))
                    {
                        ReadInfoData readInfoData = readInfoMap[username];
                        if (readInfoData != null && readInfoData.GetContact() != null)
                        {
                            var contactUpdatedWithoutPhotoKey = new Contact(0, username, anonymousId, nickname, "", false, false, "", "", false, "", "", customUid, 0, false, false, true, 0, 0, false, "", 0, memberPhotoCount);
                            readInfoData.SetContact(contactUpdatedWithoutPhotoKey);
                            // If a photo key exists but no local thumbnail does, ThumbBmp is set
                            // to the remote URL made from the S3 domain, the user folder and the
                            // key. Otherwise SetThumbBmp runs, and the path is queued for download
                            // if that still leaves ThumbBmp empty.
                            if (!ProfileHandler.IsEmptyPhotoKey(contactUpdatedWithoutPhotoKey.PhotoKey) && !File.Exists(contactUpdatedWithoutPhotoKey.ThumbPath))
                            {
                                contactUpdatedWithoutPhotoKey.ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + contactUpdatedWithoutPhotoKey.PhotoKey;
                            }
                            else
                            {
                                SetThumbBmp(contactUpdatedWithoutPhotoKey);
                                if (contactUpdatedWithoutPhotoKey.ThumbBmp.Length == 0 && !ProfileHandler.IsEmptyPhotoKey(contactUpdatedWithoutPhotoKey.PhotoKey))
                                {
                                    loadPathList.Add(contactUpdatedWithoutPhotoKey.ThumbPath);
                                }
                            }
                            readInfoData.SetContactView(contactUpdatedWithoutPhotoKey);
                        }
                        // Removing the username means a repeated entry for the same username later
                        // in the array falls to the else branch and gets a new row.
                        loadMemberList.Remove(username);
                        readInfoMap.Remove(username);
                    }
                    else
                    {
                        Contact contact = new(0, username, anonymousId, nickname, "", false, false, "", "", false, "", "", customUid, 0, false, false, true, 0, 0, false, "", 0, memberPhotoCount);
                        if (!ProfileHandler.IsEmptyPhotoKey(contact.PhotoKey) && !File.Exists(contact.ThumbPath))
                        {
                            contact.ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + contact.PhotoKey;
                        }
                        else
                        {
                            SetThumbBmp(contact);
                            if (contact.ThumbBmp.Length == 0 && !ProfileHandler.IsEmptyPhotoKey(contact.PhotoKey))
                            {
                                loadPathList.Add(contact.ThumbPath);
                            }
                        }
                        // The own anonymous identity is always read; anyone else is read only if
                        // their group read time reaches the message's ServerTime.
                        bool isRead = username.Equals(CommonUtil.GetMyUserName(groupInfo, true)) || CheckMsgIsRead(userReadList, message.ServerTime, username);
                        ReadInfoData readInfoData = new(contact, null, isRead);
                        readInfoDatas.Add(readInfoData);
                        if (isRead)
                        {
                            readCount++;
                        }
                        else
                        {
                            unreadCount++;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // do nothing
            }

        }

        /// <summary>
        /// Same two-phase flow as the anonymous case, with real contacts. The own feedback is
        /// counted without the membership test, while other owners must appear in MemberList. In
        /// the member pass, members who gave feedback are skipped, the own account is added as
        /// read, and every other member is added with a read state from CheckMsgIsRead.
        /// </summary>
        private void SetGroupReadInfos(GroupInfo groupInfo, List<ReadInfoData> readInfoDatas, ObservableCollection<FeedbackMessage> feedbackMessages, BaseMessage message, List<string> loadPathList, ref int readCount, ref int unreadCount)
        {
            SortedDictionary<int, int> feedbackRecordMap = new(new IntegerDecreaseComparer());
            List<string> loadMemberList = new();
            Dictionary<string, long> userReadList = DBManager.GetInstance().GetGroupRead(groupInfo.ID, message.ServerTime);
            foreach (FeedbackMessage feedbackMessage in feedbackMessages)
            {
                if (feedbackMessage.Owner.Equals(DataManager.GetInstance().GetAccount()))
                {
                    string myURLPhoto = DBManager.GetInstance().GetSetting(SettingKeys.PortraitKey);
                    Contact myContact = new(0, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.CustomId), DataManager.GetInstance().GetSetting(SettingKeys.Nickname),
                        "", false, false, "", "", false, "", DataManager.GetInstance().GetSetting(SettingKeys.Nickname), myURLPhoto, 0,
                        false, false, false, 0, 0, false, "", 0, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetTextBubbleColor());
                    SetThumbBmp(myContact);
                    ReadInfoData readInfoData = new(myContact, feedbackMessage, true);
                    readInfoDatas.Add(readInfoData);
                    loadMemberList.Add(feedbackMessage.Owner);
                    readCount++;
                    if (feedbackMessage.FeedbackValue >= 0 && feedbackMessage.FeedbackValue != FeedbackValueClose)
                    {
                        if (feedbackRecordMap.ContainsKey(feedbackMessage.FeedbackValue))
                        {
                            feedbackRecordMap[feedbackMessage.FeedbackValue]++;
                        }
                        else
                        {
                            feedbackRecordMap.Add(feedbackMessage.FeedbackValue, 1);
                        }
                    }
                }
                else
                {
                    if (groupInfo.MemberList.Contains(StringConstant.UserJoinSplit + feedbackMessage.Owner + StringConstant.UserJoinSplit))
                    {
                        // Other owners use the shared cached contact from GetOrCreateContact, not
                        // a contact built from the member entry.
                        Contact contact = DataManager.GetInstance().GetOrCreateContact(feedbackMessage.Owner, feedbackMessage.Owner, 0);
                        SetThumbBmp(contact);
                        ReadInfoData readInfoData = new(contact, feedbackMessage, true);
                        readInfoDatas.Add(readInfoData);
                        loadMemberList.Add(feedbackMessage.Owner);
                        readCount++;
                        if (feedbackMessage.FeedbackValue >= 0 && feedbackMessage.FeedbackValue != FeedbackValueClose)
                        {
                            if (feedbackRecordMap.ContainsKey(feedbackMessage.FeedbackValue))
                            {
                                feedbackRecordMap[feedbackMessage.FeedbackValue]++;
                            }
                            else
                            {
                                feedbackRecordMap.Add(feedbackMessage.FeedbackValue, 1);
                            }
                        }
                    }
                }
            }
            CheckFeedbackRecordChange(message, feedbackRecordMap);
            try
            {
                JsonArray memberArray = CommonUtil.GetJArray(groupInfo.MemberList);
                for (int i = 0; i < memberArray.Count; i++)
                {
                    JsonObject info = memberArray[i] as JsonObject;
                    string username = info[StringConstant.UserName].ToString();
                    // Members who already have a feedback row are skipped; removing them from the
                    // list means a repeated entry for the same username would be added as a new
                    // row.
                    if (loadMemberList.Contains(username))
                    {
                        loadMemberList.Remove(username);
                        continue;
                    }
                    else if (username.Equals(DataManager.GetInstance().GetAccount()))
                    {
                        string myURLPhoto = DBManager.GetInstance().GetSetting(SettingKeys.PortraitKey);
                        Contact myContact = new(0, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.CustomId), DataManager.GetInstance().GetSetting(SettingKeys.Nickname),
                            "", false, false, "", "", false, "", DataManager.GetInstance().GetSetting(SettingKeys.Nickname), myURLPhoto, 0,
                            false, false, false, 0, 0, false, "", 0, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetTextBubbleColor());
                        SetThumbBmp(myContact);
                        ReadInfoData myReadInfoData = new(myContact, null, true);
                        readInfoDatas.Add(myReadInfoData);
                        readCount++;
                        continue;
                    }
                    string nickname = info[StringConstant.Nickname] == null ? username : CommonUtil.GetStringFromJson(info, StringConstant.Nickname, "");
                    string customUid = info[StringConstant.UserName] == null ? "" : info[StringConstant.UserName].ToString();
                    long memberPhotoCount = info[StringConstant.GroupUserPhotoCount] == null ? 0 : (long)info[StringConstant.GroupUserPhotoCount];
                    string anonymousId = CommonUtil.GetStringFromJson(info, StringConstant.UserName, "");
                    // The shown name comes from DataManager.GetDisplayName, using the member's
                    // nickname as input.
                    Contact contact = new(0, username, anonymousId, nickname, "", false, false, "", "", false, "", DataManager.GetInstance().GetDisplayName(username, nickname), customUid, 0, false, false, true, 0, 0, false, "", 0, memberPhotoCount);
                    if (!ProfileHandler.IsEmptyPhotoKey(contact.PhotoKey) && !File.Exists(contact.ThumbPath))
                    {
                        contact.ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + contact.PhotoKey;
                    }
                    else
                    {
                        SetThumbBmp(contact);
                        if (contact.ThumbBmp.Length == 0 && !ProfileHandler.IsEmptyPhotoKey(contact.PhotoKey))
                        {
                            loadPathList.Add(contact.ThumbPath);
                        }
                    }
                    // Every other member's read state depends only on the group read time list.
                    bool isRead = CheckMsgIsRead(userReadList, message.ServerTime, username);
                    ReadInfoData readInfoData = new(contact, null, isRead);
                    readInfoDatas.Add(readInfoData);
                    if (isRead)
                    {
                        readCount++;
                    }
                    else
                    {
                        unreadCount++;
                    }
                }
            }
            catch (Exception)
            {
                // do nothing
            }
        }

        /// <summary>
        /// Serializes the tally as {Version: 1, FeedbackRecord: [{Feedback: value, FeedbackCount:
        /// count}, ...]} in the map's order and compares the string with message.FeedbackRecord.
        /// The database, the message and its view change only when the strings differ, and only for
        /// a GroupMessage or a group album. An empty tally yields a record with an empty array,
        /// which still replaces a stored record that differs from it. Any exception leaves
        /// everything unchanged.
        /// </summary>
        private void CheckFeedbackRecordChange(BaseMessage message, SortedDictionary<int, int> recordMap)
        {
            try
            {
                JsonArray feedbackRecordListJson = new();
                foreach (KeyValuePair<int, int> kvp in recordMap)
                {
                    var item = new JsonObject
                    {
                        [StringConstant.Feedback] = kvp.Key,
                        [StringConstant.FeedbackCount] = kvp.Value
                    };
                    feedbackRecordListJson.Add(item);
                }
                var feedbackRecordJson = new JsonObject
                {
                    [StringConstant.Version] = 1,
                    [StringConstant.FeedbackRecord] = feedbackRecordListJson
                };
                string feedbackRecord = feedbackRecordJson.ToString();
                // A plain string comparison, so the same counts in a different order or format
                // also count as a change.
                if (message.FeedbackRecord != feedbackRecord)
                {
                    if (message is GroupMessage)
                    {
                        // The database is written before the in-memory field and the view; the
                        // second argument is false for a group message and true for an album item.
                        DBManager.GetInstance().UpdateGroupMessageFeedbackRecord(message.ID, false, feedbackRecord);
                        message.FeedbackRecord = feedbackRecord;
                        (message as GroupMessage).SetFeedbackView(feedbackRecord);
                    }
                    else if (message is AlbumMediaData && (message as AlbumMediaData).IsGroup)
                    {
                        DBManager.GetInstance().UpdateGroupMessageFeedbackRecord(message.ID, true, feedbackRecord);
                        message.FeedbackRecord = feedbackRecord;
                        (message as AlbumMediaData).SetFeedbackView();
                    }
                }
            }
            catch (Exception)
            {
                // do nothing
            }
        }

        /// <summary>
        /// A user is read when their stored read time is at least serverTime; a user missing from
        /// the list is unread. For example, with a read time of 1000, a message with ServerTime
        /// 1000 is read and one with 1001 is unread.
        /// </summary>
        private bool CheckMsgIsRead(Dictionary<string, long> groupReadList, long serverTime, string userName)
        {
            bool isRead = false;
            try
            {
                if (groupReadList.ContainsKey(userName))
                {
                    isRead = groupReadList[userName] >= serverTime;
                }
            }
            catch (Exception)
            {
                // do nothing
            }
            return isRead;
        }

        /// <summary>
        /// Sets the fallback initial and background color and then chooses ThumbBmp. ThumbPath is
        /// used when it starts with GifMark or LocalMark or exists on disk. Otherwise ThumbBmp
        /// becomes the bot default resource for bot accounts and an empty string for anyone else.
        /// Callers treat an empty ThumbBmp as the signal to queue a download.
        /// </summary>
        private void SetThumbBmp(Contact contact)
        {
            // Math.Min keeps Substring in range, so an empty DisplayName gives an empty initial
            // instead of throwing.
            contact.DefaultThumbText = contact.DisplayName.Substring(0, Math.Min(contact.DisplayName.Length, 1));
            // The color is derived from the account name, so the same account always gets the same
            // fallback color.
            System.Drawing.Color myColor = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(contact.AccountName));
            // Converts the System.Drawing color into the WPF media color the binding uses.
            contact.DefaultThumbColor = System.Windows.Media.Color.FromArgb(myColor.A, myColor.R, myColor.G, myColor.B);
            bool isEmptyThumb = contact.ThumbPath == null || (!contact.ThumbPath.StartsWith(StringConstant.GifMark) && !contact.ThumbPath.StartsWith(StringConstant.LocalMark) && !File.Exists(contact.ThumbPath));
            if (isEmptyThumb)
            {
                if (contact != null && contact.IsBotAccount())
                {
                    contact.ThumbBmp = Application.Current.Resources[StringConstant.BotGrayDefault].ToString();
                }
                else
                {
                    contact.ThumbBmp = "";
                }
            }
            else
            {
                contact.ThumbBmp = contact.ThumbPath;
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the dialog through the same path as the Cancel button.
            if (e.Key == Key.Escape)
            {
                ButtonCancel_Click(null, null);
            }
        }

        private void FilterUnread_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Switches the view model to the unread filter; clicking it while that filter is
            // already selected changes nothing.
            if (viewModel.IsFilterRead)
            {
                viewModel.IsFilterRead = false;
            }
        }

        private void FilterRead_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Switches the view model to the read filter; clicking it while that filter is already
            // selected changes nothing.
            if (!viewModel.IsFilterRead)
            {
                viewModel.IsFilterRead = true;
            }
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            // The handler is detached before Close so the deactivation caused by closing does not
            // run Window_Deactivated.
            Deactivated -= Window_Deactivated;
            Close();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // The panel becomes visible only after the window's content has first rendered.
            readInfoPanel.Visibility = Visibility.Visible;
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Detaching first means a focus loss closes the dialog only once. The close is queued
            // on the dispatcher instead of being run inside the Deactivated event.
            Deactivated -= Window_Deactivated;
            DispatcherUtil.BeginInvoke(() =>
            {
                ButtonCancel_Click(null, null);
            });
        }
    }
}
