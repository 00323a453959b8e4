/*
 * Fills the display properties of a message row for board notices, using the sender and the JSON
 * notice body in Msg. The notices are a card's due date being set, a card expired or about to
 * expire, a card moved between boards, and a new card added. RefreshThumb picks the name and
 * avatar path, splitting on whether Owner is the signed-in account. Each Set...View method parses
 * Msg afresh and writes the title, content and due-time properties the row shows. Each notice
 * method runs inside a try with an empty catch, so bad JSON or a missing resource keeps whatever
 * was written before the failure and leaves the rest unchanged.
 */
#nullable enable

using System;
using System.IO;
using System.Text.Json.Nodes;
using LorraRex.Data;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using System.Windows;

namespace LorraRex.DB.Data
{
    public partial class Message: BaseMessage
    {
        public void RefreshThumb()
        {
            // Owner equal to the signed-in account means the message is the user's own; any other
            // value goes to the first branch, including a sender not in the contact list.
            if (Owner != DataManager.GetInstance().GetAccount())
            {
                // A null result from this lookup falls to the else branch, which shows the raw
                // Owner account.
                Contact? contact = DataManager.GetInstance().GetContact(Owner!, false);
                if (contact != null)
                {
                    DisplayText = contact.GetDisplayName();
                    SeedText = Owner!;
                    IsGroup = "";
                    DisplayUserName = contact.GetDisplayName();

                    // Type 101 clears the avatar before the contact's state is looked at, so it
                    // takes precedence over both the deleted check and the photo checks.
                    if(MsgType == 101)
                    {
                        ThumbPath = "";
                    }
                    else
                    {
                        if (contact.IsDelete)
                        {
                            // A deleted contact gets the name of an image resource rather than a
                            // file path or URL, whatever its photo key.
                            ThumbPath = "LockerBlackDrawingImage";
                        }
                        else
                        {
                            // With no photo key, bots fall back to the default bot portrait
                            // resource turned into a string, and everyone else gets an empty path.
                            if (contact.PhotoKey == null || contact.PhotoKey == "")
                            {
                                if (contact.IsBotAccount())
                                {
                                    ThumbPath = Application.Current.Resources["BotDefaultPortraitImage"].ToString()!;
                                }
                                else
                                {
                                    ThumbPath = "";
                                }
                            }
                            else
                            {
                                // With a key, a bot's avatar is a URL made by putting the key into
                                // the bot storage domain's format string. A person's avatar is a
                                // local .png named after the key, in a folder per account under
                                // the data folder. Whether that file exists is not checked here.
                                if (contact.IsBotAccount())
                                {
                                    ThumbPath = string.Format(ServerConstant.GetBotS3Domain(), contact.PhotoKey);
                                }
                                else
                                {
                                    string folder = DataManager.GetInstance().GetFolder() + @"\" + contact.AccountName;
                                    ThumbPath = Path.Combine(folder, contact.PhotoKey + ".png");
                                }

                            }
                        }
                    }

                    
                }
                else
                {
                    // For an unknown sender the account itself stands in for the name, and
                    // DisplayUserName is left as it was.
                    DisplayText = Owner!;
                    SeedText = Owner!;
                    IsGroup = "";
                    ThumbPath = "";
                }
            }
            else
            {
                // For the user's own message, the nickname from the settings becomes the display
                // text. The portrait key is read from the database settings.
                DisplayText = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                SeedText = Owner;
                IsGroup = "";

                string photoKey = DBManager.GetInstance().GetSetting(SettingKeys.PortraitKey);

                string profileImageFile = "";
                // A key that ProfileHandler judges empty leaves the path empty, so no file is
                // named.
                if (!ProfileHandler.IsEmptyPhotoKey(photoKey))
                {
                    string folder = DataManager.GetInstance().GetFolder() + @"\" + DataManager.GetInstance().GetAccount();
                    profileImageFile = Path.Combine(folder, photoKey + ".png");
                }
                ThumbPath = profileImageFile;
                // The user's own row is labelled with the StrMyNoteBook resource string rather
                // than with the nickname.
                DisplayUserName = Application.Current.Resources["StrMyNoteBook"].ToString()!;
            }

        }

        /// <summary>
        /// Due-date notice: content becomes the shared text, and expire_date (0 when absent) is
        /// turned into a local time shown as month/day and 24-hour time.
        /// </summary>
        private void SetKanbanSetExpireDateView()
        {
            try
            {
                JsonObject jsonObj = CommonUtil.GetJsonObjectFromString(Msg);
                SharePostContent = CommonUtil.GetStringFromJson(jsonObj, "content", "");
                long expireDate = CommonUtil.GetLongFromJson(jsonObj, "expire_date", 0);
                TimeSpan dt = CommonUtil.GetTimeSpan(expireDate);
                // The span is added to the Unix epoch, marked as UTC, then converted to the
                // machine's time zone. If the span is zero, the shown time is the epoch itself in
                // local time.
                DateTime expireDateTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(new DateTime(1970, 1, 1, 0, 0, 0, 0).Add(dt), DateTimeKind.Utc), TimeZoneInfo.Local);
                NewCommentTitle3 = expireDateTime.ToString("MM/dd HH:mm");
            }
            catch (Exception) { }

        }

        /// <summary>
        /// Expired notice: name, seed and avatar are cleared so the row shows no sender. The card
        /// title from content goes into the StrMyNoteBook format string as the post title, with no
        /// file and no body.
        /// </summary>
        private void SetKanbanExpireView()
        {
            try
            {
                JsonObject jsonObj = CommonUtil.GetJsonObjectFromString(Msg);
                string cardTitle = CommonUtil.GetStringFromJson(jsonObj, "content", "");
                DisplayText = "";
                SeedText = "";
                ThumbPath = "";

                NewPostTitle = string.Format(Application.Current.Resources["StrMyNoteBook"].ToString()!, cardTitle);
                NewPostHasFile = false;
                NewPostContent = "";

            }
            catch (Exception) { }
        }

        /// <summary>
        /// About-to-expire notice: the same clearing as the expired notice, but the title comes
        /// from the MyToDo resource format.
        /// </summary>
        private void SetKanbanExpireSoonView()
        {
            try
            {
                JsonObject jsonObj = CommonUtil.GetJsonObjectFromString(Msg);
                string cardTitle = CommonUtil.GetStringFromJson(jsonObj, "content", "");
                DisplayText = "";
                SeedText = "";
                ThumbPath = "";

                NewPostTitle = string.Format(Application.Current.Resources["MyToDo"].ToString()!, cardTitle);
                NewPostHasFile = false;
                NewPostContent = "";
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Move notice: pre_board and post_board fill the StrCardMove format as the second title,
        /// and the target board alone becomes the shared text.
        /// </summary>
        private void SetKanbanMoveBoardView()
        {
            try
            {
                JsonObject jsonObj = CommonUtil.GetJsonObjectFromString(Msg);
                string cardTitle = CommonUtil.GetStringFromJson(jsonObj, "content", "");
                string preBoard = CommonUtil.GetStringFromJson(jsonObj, "pre_board", "");
                string postBoard = CommonUtil.GetStringFromJson(jsonObj, "post_board", "");

                NewCommentTitle2 = string.Format(Application.Current.Resources["StrCardMove"].ToString()!, preBoard, postBoard);
                SharePostContent = postBoard;

                // The body is a sender line followed by the move line. The sender is the
                // StrMyNoteBook text for the user, the contact's display name, or the raw account
                // when no contact is found.
                if (Owner == DataManager.GetInstance().GetAccount())
                {
                    NewPostContent = Application.Current.Resources["StrMyNoteBook"].ToString() + "\n" + string.Format(Application.Current.Resources["StrCardMove"].ToString()!, preBoard, postBoard);
                }
                else
                {
                    Contact? contact = DataManager.GetInstance().GetContact(Owner!, false);
                    if (contact == null)
                    {
                        NewPostContent = Owner + "\n" + string.Format(Application.Current.Resources["StrCardMove"].ToString()!, preBoard, postBoard);
                    }
                    else
                    {
                        NewPostContent = contact.GetDisplayName() + "\n" + string.Format(Application.Current.Resources["StrCardMove"].ToString()!, preBoard, postBoard);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// New-card notice: board_name goes into the second title and the card title into the
        /// shared text. The due string from expire_date is followed, on a new line, by the MyToDo
        /// resource.
        /// </summary>
        private void SetKanbanNewCardView()
        {
            try
            {
                JsonObject jsonObj = CommonUtil.GetJsonObjectFromString(Msg);
                string cardTitle = CommonUtil.GetStringFromJson(jsonObj, "content", "");
                string boardName = CommonUtil.GetStringFromJson(jsonObj, "board_name", "");

                NewCommentTitle2 = string.Format(Application.Current.Resources["StrAddNewCardToBoard"].ToString()!, boardName);
                SharePostContent = cardTitle;

                long expireDate = CommonUtil.GetLongFromJson(jsonObj, "expire_date", 0);
                NewCommentTitle3 = MessageDateTimeConverter.GetKanbanCardExpireString(expireDate) + "\n" + Application.Current.Resources["MyToDo"].ToString()!;

                // The sender line is chosen the same way as in the move notice; the
                // StrAddCardToBoard format takes the card title, then the board name.
                if (Owner == DataManager.GetInstance().GetAccount())
                {
                    NewPostContent = Application.Current.Resources["StrMyNoteBook"].ToString() + "\n" + string.Format(Application.Current.Resources["StrAddCardToBoard"].ToString()!, cardTitle, boardName);
                }
                else
                {
                    Contact? contact = DataManager.GetInstance().GetContact(Owner!, false);
                    if (contact == null)
                    {
                        // Only in this notice does an unknown sender also overwrite DisplayText
                        // with the account, before it is used in the body.
                        DisplayText = Owner!;
                        NewPostContent = DisplayText + "\n" + string.Format(Application.Current.Resources["StrAddCardToBoard"].ToString()!, cardTitle, boardName);
                    }
                    else
                    {
                        NewPostContent = contact.GetDisplayName() + "\n" + string.Format(Application.Current.Resources["StrAddCardToBoard"].ToString()!, cardTitle, boardName);
                    }
                }

            }
            catch (Exception) { }
        }
    }
}
