/*
 * Builds the display data for a shared kanban card in a group chat by parsing the raw JSON text
 * held in OriMsg. The single method fills the card title and the sender id. It fills up to six
 * participant slots (account name, display name, avatar path) from the card's recordMessages
 * array, plus an overflow count text and an expiry caption. Each slot's avatar comes from the
 * signed-in account's own settings, a cached local file, or a remote URL while a background
 * download is queued. Any exception is swallowed, so properties set before a failure keep their
 * new values.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using System;
using System.Buffers.Text;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace LorraRex.DB.Data
{
    public partial class GroupMessage : BaseMessage
    {
        /// <summary>
        /// Writes only into properties of this partial GroupMessage and returns nothing, so OriMsg
        /// must already hold the card's JSON when it runs. Slot properties beyond the array length
        /// are not touched here and keep whatever values they had before.
        /// </summary>
        private void SetShareKanbanCardView()
        {
            // In an anonymous group nothing is filled at all, so no sender, participants or expiry
            // text are set.
            if (IsAnonymousGroup())
            { }
            else
            {
                // A single try covers the whole parse, so a bad field anywhere stops the remaining
                // steps without undoing the assignments already made.
                try
                {
                    // title and senderId fall back to empty strings when absent, per the defaults
                    // passed here.
                    JsonObject message = CommonUtil.GetJsonObjectFromString(OriMsg);
                    string title = CommonUtil.GetStringFromJson(message, "title", "");
                    string userid = CommonUtil.GetStringFromJson(message, "senderId", "");

                    // The raw sender id, not a resolved display name, is what goes into
                    // NewCommentTitle2.
                    NewCommentTitle2 = userid;
                    SharePostContent = title;
                    // Each element is read as an object with a name key and an optional
                    // senderProfileImage key; only the first six elements are ever read.
                    JsonArray recordMessagesArr = CommonUtil.GetJArrayFromJson(message, "recordMessages");

                    // Slot one, index 0; the blocks that follow repeat the same steps for indexes
                    // 1 through 5, each guarded by the array length, so a list of three entries
                    // fills slots one to three only.
                    if (recordMessagesArr.Count > 0)
                    { //CreatorName1 姓名 DisplayName1 暱稱 ThumbPath1 大頭貼位置
                        JsonObject recordMessage = recordMessagesArr[0] as JsonObject;
                        CreatorName1 = CommonUtil.GetStringFromJson(recordMessage, "name", "");
                        // The entry's name is compared with string.Equals, which is
                        // case-sensitive, against the signed-in account. A match takes the avatar
                        // and nickname from local data and skips both the contact lookup and the
                        // entry's photo key.
                        if (CreatorName1.Equals(DataManager.GetInstance().GetAccount()))
                        {
                            ThumbPath1 = DataManager.GetInstance().GetSelfThumbPath();
                            // For the signed-in user the stored nickname setting is shown, not the
                            // account name held in CreatorName1.
                            DisplayName1 = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                        }
                        else
                        {
                            // For other users a known contact supplies the display name; otherwise
                            // the raw name from the record is used.
                            Contact creatorContact = DataManager.GetInstance().GetContact(CreatorName1);
                            if(creatorContact == null)
                            {
                                // Both branches of this conditional yield the record's name text,
                                // so an unknown user is shown by the same string already stored in
                                // CreatorName1.
                                DisplayName1 = recordMessage["name"] == null ? CreatorName1 : CommonUtil.GetStringFromJson(recordMessage, "name", "");
                            }
                            else
                            {
                                DisplayName1 = creatorContact.GetDisplayName();
                            }
                            // When senderProfileImage is absent, ThumbPath1 is not assigned in
                            // this branch and keeps its earlier value.
                            if (recordMessage["senderProfileImage"] != null)
                            {
                                string photoKey = recordMessage["senderProfileImage"].ToString();
                                // Keys that ProfileHandler reports as empty start neither a file
                                // check nor a download, leaving ThumbPath1 as it was.
                                if (!ProfileHandler.IsEmptyPhotoKey(photoKey))
                                {
                                    // Cached avatars are looked up under the data folder in
                                    // "_Files", then a subfolder per account name, with the file
                                    // named by photo key plus ".jpg". For account "amy" and key
                                    // "k1", Path.Combine on Windows gives the folder text followed
                                    // by "/_Files\amy\k1.jpg".
                                    string filePath1 = DataManager.GetInstance().GetFolder() + @"/_Files\" + CreatorName1;
                                    string path1 = Path.Combine(filePath1, photoKey + ".jpg");
                                    // A file already on disk is used directly, so no download is
                                    // queued for it.
                                    if (File.Exists(path1))
                                    {
                                        ThumbPath1 = path1;
                                    }
                                    else
                                    {
                                        // Otherwise a download is queued for this account and key.
                                        // Meanwhile the avatar points at the remote URL made by
                                        // inserting the photo key into the format string from
                                        // GetBotS3Domain, so a picture can show before the cache
                                        // file exists.
                                        HeadPortraitUtil.GetInstance().AddDownloadTask(CreatorName1, photoKey);
                                        ThumbPath1 = string.Format(ServerConstant.GetBotS3Domain(), photoKey);
                                    }
                                }
                            }
                        }
                    }
                    // Slot two, index 1, resolved exactly as slot one.
                    if (recordMessagesArr.Count >1)
                    { //CreatorName2 姓名 DisplayName2 暱稱 ThumbPath2 大頭貼位置
                        JsonObject recordMessage = recordMessagesArr[1] as JsonObject;
                        CreatorName2 = CommonUtil.GetStringFromJson(recordMessage, "name", "");
                        if (CreatorName2.Equals(DataManager.GetInstance().GetAccount()))
                        {
                            ThumbPath2 = DataManager.GetInstance().GetSelfThumbPath();
                            DisplayName2 = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                        }
                        else
                        {
                            Contact creatorContact = DataManager.GetInstance().GetContact(CreatorName2);
                            if (creatorContact == null)
                            {
                                DisplayName2 = recordMessage["name"] == null ? CreatorName2 : CommonUtil.GetStringFromJson(recordMessage, "name", "");
                            }
                            else
                            {
                                DisplayName2 = creatorContact.GetDisplayName();
                            }
                            if (recordMessage["senderProfileImage"] != null)
                            {
                                string photoKey = recordMessage["senderProfileImage"].ToString();
                                if (!ProfileHandler.IsEmptyPhotoKey(photoKey))
                                {
                                    string filePath1 = DataManager.GetInstance().GetFolder() + @"/_Files\" + CreatorName2;
                                    string path1 = Path.Combine(filePath1, photoKey + ".jpg");
                                    if (File.Exists(path1))
                                    {
                                        ThumbPath2 = path1;
                                    }
                                    else
                                    {
                                        HeadPortraitUtil.GetInstance().AddDownloadTask(CreatorName2, photoKey);
                                        ThumbPath2 = string.Format(ServerConstant.GetBotS3Domain(), photoKey);
                                    }
                                }
                            }
                        }
                    }
                    // Slot three, index 2, filled only when at least three entries exist.
                    if (recordMessagesArr.Count > 2)
                    { //CreatorName3 姓名 DisplayName3 暱稱 ThumbPath3 大頭貼位置
                        JsonObject recordMessage = recordMessagesArr[2] as JsonObject;
                        CreatorName3 = CommonUtil.GetStringFromJson(recordMessage, "name", "");
                        if (CreatorName3.Equals(DataManager.GetInstance().GetAccount()))
                        {
                            ThumbPath3 = DataManager.GetInstance().GetSelfThumbPath();
                            DisplayName3 = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                        }
                        else
                        {
                            Contact creatorContact = DataManager.GetInstance().GetContact(CreatorName3);
                            if (creatorContact == null)
                            {
                                DisplayName3 = recordMessage["name"] == null ? CreatorName3 : CommonUtil.GetStringFromJson(recordMessage, "name", "");
                            }
                            else
                            {
                                DisplayName3 = creatorContact.GetDisplayName();
                            }
                            if (recordMessage["senderProfileImage"] != null)
                            {
                                string photoKey = recordMessage["senderProfileImage"].ToString();
                                if (!ProfileHandler.IsEmptyPhotoKey(photoKey))
                                {
                                    string filePath1 = DataManager.GetInstance().GetFolder() + @"/_Files\" + CreatorName3;
                                    string path1 = Path.Combine(filePath1, photoKey + ".jpg");
                                    if (File.Exists(path1))
                                    {
                                        ThumbPath3 = path1;
                                    }
                                    else
                                    {
                                        HeadPortraitUtil.GetInstance().AddDownloadTask(CreatorName3, photoKey);
                                        ThumbPath3 = string.Format(ServerConstant.GetBotS3Domain(), photoKey);
                                    }
                                }
                            }
                        }
                    }
                    // Slot four, index 3, filled only when at least four entries exist.
                    if (recordMessagesArr.Count > 3)
                    { //CreatorName4 姓名 DisplayName4 暱稱 ThumbPath4 大頭貼位置
                        JsonObject recordMessage = recordMessagesArr[3] as JsonObject;
                        CreatorName4 = CommonUtil.GetStringFromJson(recordMessage, "name", "");
                        if (CreatorName4.Equals(DataManager.GetInstance().GetAccount()))
                        {
                            ThumbPath4 = DataManager.GetInstance().GetSelfThumbPath();
                            DisplayName4 = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                        }
                        else
                        {
                            Contact creatorContact = DataManager.GetInstance().GetContact(CreatorName4);
                            if (creatorContact == null)
                            {
                                DisplayName4 = recordMessage["name"] == null ? CreatorName4 : CommonUtil.GetStringFromJson(recordMessage, "name", "");
                            }
                            else
                            {
                                DisplayName4 = creatorContact.GetDisplayName();
                            }
                            if (recordMessage["senderProfileImage"] != null)
                            {
                                string photoKey = recordMessage["senderProfileImage"].ToString();
                                if (!ProfileHandler.IsEmptyPhotoKey(photoKey))
                                {
                                    string filePath1 = DataManager.GetInstance().GetFolder() + @"/_Files\" + CreatorName4;
                                    string path1 = Path.Combine(filePath1, photoKey + ".jpg");
                                    if (File.Exists(path1))
                                    {
                                        ThumbPath4 = path1;
                                    }
                                    else
                                    {
                                        HeadPortraitUtil.GetInstance().AddDownloadTask(CreatorName4, photoKey);
                                        ThumbPath4 = string.Format(ServerConstant.GetBotS3Domain(), photoKey);
                                    }
                                }
                            }
                        }
                    }
                    // Slot five, index 4, is the last slot guarded by a greater-than check.
                    if (recordMessagesArr.Count > 4)
                    { //CreatorName5 姓名 DisplayName5 暱稱 ThumbPath5 大頭貼位置
                        JsonObject recordMessage = recordMessagesArr[4] as JsonObject;
                        CreatorName5 = CommonUtil.GetStringFromJson(recordMessage, "name", "");
                        if (CreatorName5.Equals(DataManager.GetInstance().GetAccount()))
                        {
                            ThumbPath5 = DataManager.GetInstance().GetSelfThumbPath();
                            DisplayName5 = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                        }
                        else
                        {
                            Contact creatorContact = DataManager.GetInstance().GetContact(CreatorName5);
                            if (creatorContact == null)
                            {
                                DisplayName5 = recordMessage["name"] == null ? CreatorName5 : CommonUtil.GetStringFromJson(recordMessage, "name", "");
                            }
                            else
                            {
                                DisplayName5 = creatorContact.GetDisplayName();
                            }
                            if (recordMessage["senderProfileImage"] != null)
                            {
                                string photoKey = recordMessage["senderProfileImage"].ToString();
                                if (!ProfileHandler.IsEmptyPhotoKey(photoKey))
                                {
                                    string filePath1 = DataManager.GetInstance().GetFolder() + @"/_Files\" + CreatorName5;
                                    string path1 = Path.Combine(filePath1, photoKey + ".jpg");
                                    if (File.Exists(path1))
                                    {
                                        ThumbPath5 = path1;
                                    }
                                    else
                                    {
                                        HeadPortraitUtil.GetInstance().AddDownloadTask(CreatorName5, photoKey);
                                        ThumbPath5 = string.Format(ServerConstant.GetBotS3Domain(), photoKey);
                                    }
                                }
                            }
                        }
                    }
                    // Slot six uses equality rather than greater-than, so it is filled only when
                    // the array has exactly six entries. With seven or more entries the sixth slot
                    // is left untouched, and the overflow text below is set instead.
                    if (recordMessagesArr.Count == 6)
                    { //CreatorName6 姓名 DisplayName6 暱稱 ThumbPath6 大頭貼位置
                        JsonObject recordMessage = recordMessagesArr[5] as JsonObject;
                        CreatorName6 = CommonUtil.GetStringFromJson(recordMessage, "name", "");
                        if (CreatorName6.Equals(DataManager.GetInstance().GetAccount()))
                        {
                            ThumbPath6 = DataManager.GetInstance().GetSelfThumbPath();
                            DisplayName6 = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                        }
                        else
                        {
                            Contact creatorContact = DataManager.GetInstance().GetContact(CreatorName6);
                            if (creatorContact == null)
                            {
                                DisplayName6 = recordMessage["name"] == null ? CreatorName6 : CommonUtil.GetStringFromJson(recordMessage, "name", "");
                            }
                            else
                            {
                                DisplayName6 = creatorContact.GetDisplayName();
                            }
                            if (recordMessage["senderProfileImage"] != null)
                            {
                                string photoKey = recordMessage["senderProfileImage"].ToString();
                                if (!ProfileHandler.IsEmptyPhotoKey(photoKey))
                                {
                                    string filePath1 = DataManager.GetInstance().GetFolder() + @"/_Files\" + CreatorName6;
                                    string path1 = Path.Combine(filePath1, photoKey + ".jpg");
                                    if (File.Exists(path1))
                                    {
                                        ThumbPath6 = path1;
                                    }
                                    else
                                    {
                                        HeadPortraitUtil.GetInstance().AddDownloadTask(CreatorName6, photoKey);
                                        ThumbPath6 = string.Format(ServerConstant.GetBotS3Domain(), photoKey);
                                    }
                                }
                            }
                        }
                    }
                    // MoreCountText counts the entries past six. With eight entries, slots one to
                    // five are filled and the text is "+2". With six or fewer entries the text is
                    // not assigned here and keeps its prior value.
                    if (recordMessagesArr.Count > 6)
                    {
                        MoreCountText = "+" + (recordMessagesArr.Count - 6).ToString();
                    }
                    // The explicit cast reads the allowance node as a long. A missing or
                    // non-numeric allowance throws, the empty catch below drops the exception, and
                    // NewCommentTitle3 stays unset while every earlier property keeps its new
                    // value.
                    long allowance = (long)message["allowance"];
                    // The caption is the expiry string derived from the allowance, a space, and
                    // the "KanbanCard" resource text from the running application's resources. If
                    // that resource key is missing, the indexer yields null and ToString throws,
                    // which the same silent catch absorbs.
                    NewCommentTitle3 = MessageDateTimeConverter.GetKanbanCardExpireString(allowance) + " " + System.Windows.Application.Current.Resources["KanbanCard"].ToString();
                    
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
