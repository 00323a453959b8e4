/*
 * Fills the display fields of a group chat message: the sender's name and avatar path
 * (RefreshThumb), plus the extra fields for shared contact cards, shared board cards, posts and
 * quoted replies (SetMsgTypeTemplate). An avatar path is built as app folder + thumbnail folder +
 * account name, joined with photo key + PNG, and an empty string means no image. Messages from the
 * signed-in account read the Nickname and PortraitKey settings instead of a contact record. For a
 * non-friend sender in a non-anonymous group, CheckGroupContact first copies the group member's
 * name, photo key and user id into the contact and the database.
 */
using LorraRex.Data;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using System;
using System.IO;
using System.Windows;

namespace LorraRex.DB.Data
{
    public partial class GroupMessage : BaseMessage
    {
        public long GroupID { get; set; }

        public override string DisplayUserName { get; set; }




        /// <summary>
        /// Fills the Contact* fields of a shared contact card, not the sender fields. There are
        /// three cases: the signed-in account (read from settings), a known contact (its name and
        /// photo), or an unknown account.
        /// </summary>
        private void setContactThumb(string account)
        {
            if (account != DataManager.GetInstance().GetAccount())
            {
                Contact contact = DataManager.GetInstance().GetContact(account);
                if (contact != null)
                {
                    ContactDisplayText = contact.GetDisplayName();
                    ContactSeedText = account;
                    ContactIsGroup = Constants.No;
                    // A null or empty PhotoKey means the contact has no photo. Bots then fall back
                    // to the logo resource, and people get no thumbnail.
                    if (contact.PhotoKey == null || contact.PhotoKey == "")
                    {
                        if (contact.IsBotAccount())
                        {
                            ContactThumb = Application.Current.Resources[ResourceKeys.LogoIcon].ToString();
                        }
                        else
                        {
                            ContactThumb = "";
                        }
                    }
                    else
                    {
                        if (contact.IsBotAccount())
                        {
                            // A bot photo is a remote address formatted from the photo key. A
                            // person's photo is a local cached file, e.g. account "alice" with key
                            // "k1" gives the file "k1"+PNG inside
                            // GetFolder()+ThumbnailFolder+"alice".
                            ContactThumb = string.Format(ServerConstant.GetBotS3Domain(), contact.PhotoKey);
                        }
                        else
                        {
                            string thumbFolder = DataManager.GetInstance().GetFolder() + Constants.ThumbnailFolder + contact.AccountName;
                            ContactThumb = System.IO.Path.Combine(thumbFolder, contact.PhotoKey + Constants.PNG);
                        }
                    }
                }
                else
                {
                    // An unknown account is stored as a placeholder whose name is the account
                    // itself. A bot info or user profile request is then sent, chosen by the
                    // BotPrefix, while the card shows the bare account with no thumbnail.
                    DBManager.GetInstance().AddContact(account, account, 0, "");
                    if (account.StartsWith(Constants.BotPrefix))
                    {
                        Messages.GetMessageManager.GetInstance().GetBotInfo(account);
                    }
                    else
                    {
                        Messages.GetMessageManager.GetInstance().GetUserProfile(account);
                    }

                    ContactDisplayText = account;
                    ContactSeedText = account;
                    ContactIsGroup = Constants.No;
                    ContactThumb = "";
                }
            }
            else
            {
                ContactDisplayText = DBManager.GetInstance().GetSetting(SettingKeys.Nickname);
                ContactSeedText = account;
                ContactIsGroup = Constants.No;
                string portraitKey = DBManager.GetInstance().GetSetting(SettingKeys.PortraitKey);
                if (portraitKey == string.Empty)
                {
                    ContactThumb = "";
                }
                else
                {
                    string thumbFolder = DataManager.GetInstance().GetFolder() + Constants.ThumbnailFolder + account;
                    ContactThumb = System.IO.Path.Combine(thumbFolder, portraitKey + Constants.PNG);
                }
            }
        }

        // a shared contact card shows the contact's name and photo (setContactThumb), a shared board card its title (SetShareKanbanCardView),
        // a new or shared post its creator and text (SetNewPostView, SetSharePostView); a reply the message it quotes, as the sender writes the quote (read as Message.HandleQuote reads it)
        public override void SetMsgTypeTemplate()
        {
            // The base template is set first, so the type-specific views below can add to it.
            base.SetMsgTypeTemplate();
            if (IsShareKanbanCard)
            {
                SetShareKanbanCardView();
            }
            switch ((DBSchema.MessageType)MsgType)
            {
                case DBSchema.MessageType.DB_MESSAGE_TYPE_NEW_POST: SetNewPostView(); break;
                case DBSchema.MessageType.DB_MESSAGE_TYPE_SHARE_POST: SetSharePostView(true); break;
            }
            // A missing CONTACT_ACCOUNT key yields "", which skips setContactThumb even when
            // IsContactInfo is set.
            string account = CommonUtil.GetStringFromJson(CommonUtil.GetJsonObjectFromString(OriMsg), Mqtt.MessageKeyConstant.CONTACT_ACCOUNT, "");
            if (IsContactInfo && account.Length > 0)
            {
                setContactThumb(account);
            }
            System.Text.Json.Nodes.JsonObject quote = CommonUtil.GetJsonObjectFromJson(CommonUtil.GetJsonObjectFromString(OriMsg), ContantValues.QUOTE);
            // Only a quote object with at least one property fills the Quote fields. Missing keys
            // inside it default to 0 and "".
            if (quote.Count > 0)
            {
                QuoteGlobalId = CommonUtil.GetLongFromJson(quote, ContantValues.QUOTE_GLOBAL_ID, 0);
                QuoteTitle = getDisplayName(CommonUtil.GetStringFromJson(quote, ContantValues.DISPLAY_NAME, ""));
                QuoteContent = CommonUtil.GetStringFromJson(quote, ContantValues.MESSAGE, "");
            }
        }

        /// <summary>
        /// Sets the sender fields (DisplayText, SeedText, ThumbPath, DisplayUserName) from
        /// whichever record fits: the signed-in user, a known or anonymous contact, or none.
        /// </summary>
        public void RefreshThumb()
        {
            if (Owner != DataManager.GetInstance().GetAccount())
            {
                GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(GroupID);
                // In an anonymous group, the sender is resolved through the group's anonymous
                // contact, not the global contact list.
                Contact contact = IsAnonymousGroup() ? DataManager.GetInstance().GetAnonymousContact(groupInfo, Owner) : DataManager.GetInstance().GetContact(Owner);
                if (contact != null)
                {
                    // This runs before the name and photo are read, so the lines below see any
                    // values just copied from the group member record.
                    if (!IsAnonymousGroup() && !contact.Friend)
                    {
                        CheckGroupContact(contact);
                    }

                    DisplayText = contact.GetDisplayName();
                    SeedText = Owner;
                    IsGroup = Constants.No;

                    DisplayUserName = contact.GetDisplayName();
                    // Message type 101 always gets an empty thumbnail. This check comes before the
                    // deleted and photo cases.
                    if (MsgType == 101)
                    {
                        ThumbPath = "";
                    }
                    else if (contact.IsDelete)
                    {
                        // A deleted contact shows the EMPTY_CONTACT_IMAGE constant instead of an
                        // empty path.
                        ThumbPath = Constants.EMPTY_CONTACT_IMAGE;
                    }
                    else if (contact.PhotoKey == null || contact.PhotoKey == "")
                    {
                        ThumbPath = "";
                    }
                    else
                    {
                        string thumbFolder = DataManager.GetInstance().GetFolder() + Constants.ThumbnailFolder + contact.AccountName;
                        ThumbPath = System.IO.Path.Combine(thumbFolder, contact.PhotoKey + Constants.PNG);
                    }
                }
                else
                {
                    // With no contact record, there is no thumbnail. The name is the anonymous
                    // resource text or getDisplayName(Owner).
                    DisplayText = IsAnonymousGroup() ? Application.Current.Resources[ResourceKeys.AnonymousName].ToString() : getDisplayName(Owner);
                    SeedText = Owner;
                    IsGroup = Constants.No;
                    ThumbPath = "";
                    DisplayUserName = IsAnonymousGroup() ? Application.Current.Resources[ResourceKeys.AnonymousName].ToString() : getDisplayName(Owner);
                }
            }
            else
            {
                // Here the nickname comes from DataManager, while the portrait key below comes
                // from DBManager.
                DisplayText = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                SeedText = Owner;
                IsGroup = Constants.No;
                string portraitKey = DBManager.GetInstance().GetSetting(SettingKeys.PortraitKey);
                string thumbPath = string.Empty;
                if (!ProfileHandler.IsEmptyPhotoKey(portraitKey))
                {
                    string thumbFolder = DataManager.GetInstance().GetFolder() + Constants.ThumbnailFolder + DataManager.GetInstance().GetAccount();
                    thumbPath = System.IO.Path.Combine(thumbFolder, portraitKey + Constants.PNG);
                }
                ThumbPath = thumbPath;
                // The signed-in user's label is the MyNameTitle resource, not their nickname.
                DisplayUserName = Application.Current.Resources[ResourceKeys.MyNameTitle].ToString();
            }
        }

        /// <summary>
        /// Aligns a contact with its group member record, changing the in-memory object and saving
        /// each changed field. It does nothing when the group or the member record is not found.
        /// </summary>
        private void CheckGroupContact(Contact contact)
        {
            GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(GroupID);
            if (groupInfo == null)
            {
                return;
            }

            Contact groupContact = DataManager.GetInstance().GetGroupContact(groupInfo, contact.AccountName);
            if (groupContact == null)
            {
                return;
            }

            // An empty group display name never overwrites the contact's name.
            if (groupContact.DisplayName.Length > 0 && contact.DisplayName != groupContact.DisplayName)
            {
                contact.DisplayName = groupContact.DisplayName;
                DBManager.GetInstance().UpdateDisplayName(contact, groupContact.DisplayName);
            }

            // Any differing key is copied, including an empty one. The path is built from the new
            // key, and a download is queued only when that key is non-empty and its file is not
            // yet cached.
            if (contact.PhotoKey != groupContact.PhotoKey)
            {
                contact.PhotoKey = groupContact.PhotoKey;
                DBManager.GetInstance().UpdatePhotoKey(contact, groupContact.PhotoKey);
                string thumbFolder = DataManager.GetInstance().GetFolder() + Constants.ThumbnailFolder + contact.AccountName;
                string thumbPath = System.IO.Path.Combine(thumbFolder, contact.PhotoKey + Constants.PNG);
                if (!ProfileHandler.IsEmptyPhotoKey(contact.PhotoKey) && !File.Exists(thumbPath))
                {
                    HeadPortraitUtil.GetInstance().AddDownloadTask(contact.AccountName, contact.PhotoKey);
                }
            }

            // The user id is copied and saved on its own, even when name and photo already match.
            if (contact.UserId != groupContact.UserId)
            {
                contact.UserId = groupContact.UserId;
                DBManager.GetInstance().UpdateUserId(contact.AccountName, groupContact.UserId);
            }

        }
    }
}
