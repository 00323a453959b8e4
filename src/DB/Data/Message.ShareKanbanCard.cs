/*
 * Builds the view of a shared board card from the JSON in OriMsg: its title, creation text, due
 * string, and up to six checkers, each with an account, a display name and an avatar path. A
 * checker other than the user gets the cached .jpg under the data folder's Avatar directory when
 * it exists. Otherwise a download is queued and a URL from the bot storage domain is shown
 * meanwhile. GetAvatarCachePath builds that cached path and rejects any account or key whose
 * resolved file would fall outside that account's own folder. Checkers past the sixth are only
 * counted.
 */
using System;
using LorraRex.Data;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using Message = LorraRex.DB.Data.Message;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using LorraRex.Views;
using CefSharp;

namespace LorraRex.DB.Data
{
	public partial class Message : BaseMessage
	{
        /// <summary>
        /// Returns Avatar\account\key.jpg under the data folder, or null in three cases: the
        /// resolved account folder is the Avatar root itself, it lies outside the root, or the key
        /// moves the file out of the account folder.
        /// </summary>
        private static string GetAvatarCachePath(string account, string photoKey)
        {
            string avatarRoot = Path.GetFullPath(DataManager.GetInstance().GetFolder() + "\\Avatar\\");
            string dir = DataManager.GetInstance().GetFolder() + "\\Avatar\\" + account;
            string filePath = Path.Combine(dir, photoKey + ".jpg");
            // Trailing separators are trimmed and exactly one is appended, so the prefix test
            // matches whole folder names. For example, Avatar\abc\x.jpg does not start with
            // Avatar\ab\.
            string accountDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(filePath);
            // An empty account resolves to the Avatar root, so its length is not greater and null
            // is returned. An account of .. resolves above the root and fails the prefix test. The
            // comparisons ignore case, as Windows paths do.
            if (accountDir.Length <= avatarRoot.Length
                || !accountDir.StartsWith(avatarRoot, StringComparison.OrdinalIgnoreCase)
                || !fullPath.StartsWith(accountDir, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // The path is returned unresolved; it names the same file whose resolved form was just
            // checked.
            return filePath;
        }

        /// <summary>
        /// Fields set before a failure stay set, because the empty catch at the end swallows any
        /// parse or conversion error.
        /// </summary>
        private void SetShareKanbanCardView()
        {
            try
            {
                // Here OriMsg, not Msg, holds the card JSON. created_at is shown exactly as given,
                // with no date parsing.
                JsonObject oriJson = CommonUtil.GetJsonObjectFromString(OriMsg);
                string title = CommonUtil.GetStringFromJson(oriJson, "title", "");
                string createdAt = CommonUtil.GetStringFromJson(oriJson, "created_at", "");
                NewCommentTitle2 = createdAt;
                SharePostContent = title;
                // Each of the first six entries fills one numbered group of CreatorName,
                // DisplayName and ThumbPath. Slots past the array's length keep whatever values
                // they already had.
                JsonArray checkerarray = CommonUtil.GetJArrayFromJson(oriJson, "checkers");
                if (checkerarray.Count > 0)
                {
                    JsonObject checker = checkerarray[0] as JsonObject;
                    this.CreatorName1 = CommonUtil.GetStringFromJson(checker, "account", "");
                    // The user's own entry takes the self thumbnail and the nickname, and ignores
                    // the photo key entirely.
                    if (this.CreatorName1.Equals(DataManager.GetInstance().GetAccount()))
                    {
                        this.ThumbPath1 = DataManager.GetInstance().GetSelfThumbPath();
                        this.DisplayName1 = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                    } else 
                    {
                        Contact contact = DataManager.GetInstance().GetContact(this.CreatorName1, false);
                        if (contact == null) {
                            // With no contact, the JSON's display_name is used when the key is
                            // present; otherwise the account is shown.
                            this.DisplayName1 = (checker["display_name"] == null) ? this.CreatorName1 : CommonUtil.GetStringFromJson(checker, "display_name", "");
                        } else {
                            this.DisplayName1 = contact.GetDisplayName();
                        }
                        // A missing photo_object_key leaves ThumbPath1 untouched. So does an empty
                        // key, or a path that GetAvatarCachePath rejects.
                        if (checker["photo_object_key"] != null)
                        {
                            // ToString on the JSON node gives a string value without quotes; a
                            // non-string value is used in its JSON text form.
                            string items = checker["photo_object_key"].ToString();
                            string filePath = ProfileHandler.IsEmptyPhotoKey(items) ? null : GetAvatarCachePath(CreatorName1, items);
                            if (filePath != null)
                            {
                                if (File.Exists(filePath))
                                {
                                    this.ThumbPath1 = filePath;
                                }
                                else
                                {
                                    // A download for this account and key is queued, and meanwhile
                                    // the remote URL built from the key is shown. Once a file
                                    // exists at the cached path, a later call takes the
                                    // File.Exists branch instead.
                                    HeadPortraitUtil.GetInstance().AddDownloadTask(CreatorName1, items, false, false);
                                    this.ThumbPath1 = string.Format(ServerConstant.GetBotS3Domain(), items);
                                }
                            }
                        }
                    }
                }

                // Second checker, at index 1: the same steps as the first, written into the 2
                // fields.
                if (checkerarray.Count > 1)
                {
                    JsonObject checker = checkerarray[1] as JsonObject;
                    this.CreatorName2 = CommonUtil.GetStringFromJson(checker, "account", "");
                    if (this.CreatorName2.Equals(DataManager.GetInstance().GetAccount()))
                    {
                        this.ThumbPath2 = DataManager.GetInstance().GetSelfThumbPath();
                        this.DisplayName2 = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                    }
                    else
                    {
                        Contact contact = DataManager.GetInstance().GetContact(this.CreatorName2, false);
                        if (contact == null)
                        {
                            this.DisplayName2 = (checker["display_name"] == null) ? this.CreatorName2 : CommonUtil.GetStringFromJson(checker, "display_name", "");
                        }
                        else
                        {
                            this.DisplayName2 = contact.GetDisplayName();
                        }
                        if (checker["photo_object_key"] != null)
                        {
                            string items = checker["photo_object_key"].ToString();
                            // An empty key skips GetAvatarCachePath, so neither a download nor a
                            // path is produced.
                            string filePath = ProfileHandler.IsEmptyPhotoKey(items) ? null : GetAvatarCachePath(CreatorName2, items);
                            if (filePath != null)
                            {
                                if (File.Exists(filePath))
                                {
                                    this.ThumbPath2 = filePath;
                                }
                                else
                                {
                                    HeadPortraitUtil.GetInstance().AddDownloadTask(CreatorName2, items, false, false);
                                    this.ThumbPath2 = string.Format(ServerConstant.GetBotS3Domain(), items);
                                }
                            }
                        }
                    }
                }

                // Third checker, at index 2, written into the 3 fields.
                if (checkerarray.Count > 2)
                {
                    JsonObject checker = checkerarray[2] as JsonObject;
                    this.CreatorName3 = CommonUtil.GetStringFromJson(checker, "account", "");
                    if (this.CreatorName3.Equals(DataManager.GetInstance().GetAccount()))
                    {
                        this.ThumbPath3 = DataManager.GetInstance().GetSelfThumbPath();
                        this.DisplayName3 = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                    }
                    else
                    {
                        Contact contact = DataManager.GetInstance().GetContact(this.CreatorName3, false);
                        if (contact == null)
                        {
                            this.DisplayName3 = (checker["display_name"] == null) ? this.CreatorName3 : CommonUtil.GetStringFromJson(checker, "display_name", "");
                        }
                        else
                        {
                            this.DisplayName3 = contact.GetDisplayName();
                        }
                        if (checker["photo_object_key"] != null)
                        {
                            string items = checker["photo_object_key"].ToString();
                            // An empty account makes GetAvatarCachePath return null, so no
                            // download is queued for it.
                            string filePath = ProfileHandler.IsEmptyPhotoKey(items) ? null : GetAvatarCachePath(CreatorName3, items);
                            if (filePath != null)
                            {
                                if (File.Exists(filePath))
                                {
                                    this.ThumbPath3 = filePath;
                                }
                                else
                                {
                                    HeadPortraitUtil.GetInstance().AddDownloadTask(CreatorName3, items, false, false);
                                    this.ThumbPath3 = string.Format(ServerConstant.GetBotS3Domain(), items);
                                }
                            }
                        }
                    }
                }

                // Fourth checker, at index 3, written into the 4 fields.
                if (checkerarray.Count > 3)
                {
                    JsonObject checker = checkerarray[3] as JsonObject;
                    // A missing account becomes an empty string before the self comparison.
                    this.CreatorName4 = CommonUtil.GetStringFromJson(checker, "account", "");
                    if (this.CreatorName4.Equals(DataManager.GetInstance().GetAccount()))
                    {
                        this.ThumbPath4 = DataManager.GetInstance().GetSelfThumbPath();
                        this.DisplayName4 = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                    }
                    else
                    {
                        Contact contact = DataManager.GetInstance().GetContact(this.CreatorName4, false);
                        if (contact == null)
                        {
                            this.DisplayName4 = (checker["display_name"] == null) ? this.CreatorName4 : CommonUtil.GetStringFromJson(checker, "display_name", "");
                        }
                        else
                        {
                            this.DisplayName4 = contact.GetDisplayName();
                        }
                        if (checker["photo_object_key"] != null)
                        {
                            string items = checker["photo_object_key"].ToString();
                            string filePath = ProfileHandler.IsEmptyPhotoKey(items) ? null : GetAvatarCachePath(CreatorName4, items);
                            if (filePath != null)
                            {
                                if (File.Exists(filePath))
                                {
                                    this.ThumbPath4 = filePath;
                                }
                                else
                                {
                                    HeadPortraitUtil.GetInstance().AddDownloadTask(CreatorName4, items, false, false);
                                    this.ThumbPath4 = string.Format(ServerConstant.GetBotS3Domain(), items);
                                }
                            }
                        }
                    }
                }

                // Fifth checker, at index 4, written into the 5 fields.
                if (checkerarray.Count > 4)
                {
                    JsonObject checker = checkerarray[4] as JsonObject;
                    this.CreatorName5 = CommonUtil.GetStringFromJson(checker, "account", "");
                    if (this.CreatorName5.Equals(DataManager.GetInstance().GetAccount()))
                    {
                        this.ThumbPath5 = DataManager.GetInstance().GetSelfThumbPath();
                        this.DisplayName5 = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                    }
                    else
                    {
                        Contact contact = DataManager.GetInstance().GetContact(this.CreatorName5, false);
                        if (contact == null)
                        {
                            this.DisplayName5 = (checker["display_name"] == null) ? this.CreatorName5 : CommonUtil.GetStringFromJson(checker, "display_name", "");
                        }
                        else
                        {
                            this.DisplayName5 = contact.GetDisplayName();
                        }
                        if (checker["photo_object_key"] != null)
                        {
                            string items = checker["photo_object_key"].ToString();
                            string filePath = ProfileHandler.IsEmptyPhotoKey(items) ? null : GetAvatarCachePath(CreatorName5, items);
                            if (filePath != null)
                            {
                                if (File.Exists(filePath))
                                {
                                    this.ThumbPath5 = filePath;
                                }
                                else
                                {
                                    // The download is queued again each time this view is built
                                    // while the cached file is still absent.
                                    HeadPortraitUtil.GetInstance().AddDownloadTask(CreatorName5, items, false, false);
                                    this.ThumbPath5 = string.Format(ServerConstant.GetBotS3Domain(), items);
                                }
                            }
                        }
                    }
                }

                // Sixth checker, at index 5, and the last slot with its own fields.
                if (checkerarray.Count > 5)
                {
                    JsonObject checker = checkerarray[5] as JsonObject;
                    this.CreatorName6 = CommonUtil.GetStringFromJson(checker, "account", "");
                    if (this.CreatorName6.Equals(DataManager.GetInstance().GetAccount()))
                    {
                        this.ThumbPath6 = DataManager.GetInstance().GetSelfThumbPath();
                        this.DisplayName6 = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                    }
                    else
                    {
                        Contact contact = DataManager.GetInstance().GetContact(this.CreatorName6, false);
                        if (contact == null)
                        {
                            this.DisplayName6 = (checker["display_name"] == null) ? this.CreatorName6 : CommonUtil.GetStringFromJson(checker, "display_name", "");
                        }
                        else
                        {
                            this.DisplayName6 = contact.GetDisplayName();
                        }
                        if (checker["photo_object_key"] != null)
                        {
                            string items = checker["photo_object_key"].ToString();
                            string filePath = ProfileHandler.IsEmptyPhotoKey(items) ? null : GetAvatarCachePath(CreatorName6, items);
                            if (filePath != null)
                            {
                                if (File.Exists(filePath))
                                {
                                    this.ThumbPath6 = filePath;
                                }
                                else
                                {
                                    HeadPortraitUtil.GetInstance().AddDownloadTask(CreatorName6, items, false, false);
                                    this.ThumbPath6 = string.Format(ServerConstant.GetBotS3Domain(), items);
                                }
                            }
                        }
                    }
                }

                // Beyond six checkers only a count is kept: with eight, MoreCountText becomes +2.
                // With six or fewer it is not touched.
                if (checkerarray.Count > 6)
                {
                    this.MoreCountText = "+" + (checkerarray.Count - 6).ToString();
                }

                // The explicit cast throws when expired_at is missing or not a number. The catch
                // swallows that, leaving NewCommentTitle3 unset while the checkers are already
                // filled.
                long expiredAt = (long)oriJson["expired_at"];
                // The due string is followed by a space and the ContextMessage.Normal resource
                // text.
                NewCommentTitle3 = MessageDateTimeConverter.GetKanbanCardExpireString(expiredAt) + " " + Application.Current.Resources["ContextMessage.Normal"].ToString();
            }
            catch (Exception)
            {

            }
        }
    }
}
