/*
 * Turns one stored announcement row into a chat-list entry that a view can bind to. The
 * constructor copies the row's columns and sets display defaults. It then branches on msg_type to
 * fill Msg and OriMsg and to pick which of the message, image or file flags is set. It next
 * resolves the owner's contact, creating and caching one when none exists, and formats the start
 * date for display. Most property setters raise a change notification only when the value actually
 * changes. The Msg setter raises none and also overwrites OriMsg, so the constructor always
 * assigns OriMsg after Msg.
 */
using LorraRex.Data;
using LorraRex.Util;
using System;
using System.Drawing.Printing;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media.Imaging;

namespace LorraRex.DB.Data
{
    class Announce : BaseMessage
    {
        /// <summary>
        /// Backing field pattern used by every property below: the setter compares first, so
        /// assigning an equal value raises no notification.
        /// </summary>
        private bool isFirst;
        public override bool IsFirst
        {
            get { return isFirst; }

            set
            {
                if (isFirst != value)
                {
                    isFirst = value;
                    NotifyPropertyChanged(nameof(IsFirst));
                }
            }
        }
        private string displayUserName;
        public override string DisplayUserName
        {
            get { return displayUserName; }
            set
            {
                if (displayUserName != value)
                {
                    displayUserName = value;
                    NotifyPropertyChanged(nameof(DisplayUserName));
                }
            }
        }
        private string msgContent;
        private string msg;
        /// <summary>
        /// The setter raises no change notification and copies the new text into OriMsg. Any OriMsg
        /// meant to differ from Msg must therefore be assigned after Msg. Assigning the current
        /// value does nothing, so OriMsg is then left as it was.
        /// </summary>
        public override string Msg
        {
            get { return msg; }
            set
            {
                if (msg != value)
                {
                    msg = value;
                    OriMsg = msg;
                }
            }
        }

        private string quoteTitle;
        public string QuoteTitle
        {
            get { return quoteTitle; }
            set
            {
                if (quoteTitle != value)
                {
                    quoteTitle = value;
                    NotifyPropertyChanged(nameof(QuoteTitle));
                }
            }
        }
        private string thumbPath;
        public string ThumbPath
        {
            get { return thumbPath; }
            set
            {
                if (thumbPath != value)
                {
                    thumbPath = value;
                    NotifyPropertyChanged(nameof(ThumbPath));
                }
            }
        }
        private string displayText;
        public string DisplayText
        {
            get { return displayText; }
            set
            {
                if (displayText != value)
                {
                    displayText = value;
                    NotifyPropertyChanged(nameof(DisplayText));
                }
            }
        }
        private string seedText;
        public string SeedText
        {
            get { return seedText; }
            set
            {
                if (seedText != value)
                {
                    seedText = value;
                    NotifyPropertyChanged(nameof(SeedText));
                }
            }
        }
        /// <summary>
        /// A string flag rather than a bool; the constructor starts it at Constants.FALSE.
        /// </summary>
        private string isGroup;
        public string IsGroup
        {
            get { return isGroup; }
            set
            {
                if (isGroup != value)
                {
                    isGroup = value;
                    NotifyPropertyChanged(nameof(IsGroup));
                }
            }
        }
        /// <summary>
        /// msg_type selects how content is interpreted: as text, an announcement, image JSON or
        /// file JSON. Other values keep the defaults set below, so Msg stays null.
        /// </summary>
        public Announce(long id, string owner, string subject, string content, long chat_room_id, long start_date, long end_date, long announce_id, int announce_type, int status, int read_count, int msg_type)
        {
            ID = id;
            Owner = owner;
            Subject = subject;
            Content = content;
            ChatRoomID = chat_room_id;
            StartDate = start_date;
            EndDate = end_date;
            AnnounceID = announce_id;
            AnnounceType = announce_type;
            Status = status;
            ReadCount = read_count;

            // Defaults for every branch; the msg_type branches below override only the flags and
            // text they need.
            ShowMessage = true;
            IsImage = false;
            IsAnnounce = false;
            IsMessage = true;
            IsVoice = false;
            IsVideo = false;
            ImageWidth = 0;
            ImageHeight = 0;
            IsSending = false;
            IsExpired = false;
            IsSharePost = false;
            Opacity = 1.0f;
            MsgHeader = "";
            MsgHeaderColor = "MessageTextDefaultColor";
            MsgColor = "MessageTextDefaultColor"; 
            MsgType = msg_type;
            ShowWarning = false; 

            QuoteTitle = "";
            DisplayText = "";
            SeedText = "";

            IsGroup = Constants.FALSE;
            ThumbPath = "";

            if (msg_type == (int)ChatInfo.MsgTypeEnum.Text)
            {
                IsMessage = true;
                IsImage = false;
                IsFile = false;

                // Shows a resource string looked up by key instead of the content. OriMsg is set
                // on the next line because the Msg setter has just overwritten it with that
                // resource text.
                Msg = Application.Current.Resources[Constants.MESSAGE_CANCLED_LABEL_KEY].ToString();
                OriMsg = content;
            }
            else if (msg_type == (int)ChatInfo.MsgTypeEnum.Announce)
            {
                IsMessage = true;
                IsImage = false;
                IsFile = false;

                // For example, subject "Hi" and content "Body" give prefix + "Hi" + postfix +
                // "Body", while OriMsg keeps only "Body".
                Msg = Constants.ANNOUNCE_TITLE_PREFIX + subject + Constants.ANNOUNCE_TITLE_POSTFIX + content;
                OriMsg = content;

            }
            else if (msg_type == (int)ChatInfo.MsgTypeEnum.Image)
            {
                try
                {
                    // Any exception in this block goes to the catch, and the entry falls back to
                    // plain text. Examples are content that is not a JSON object (json is null and
                    // indexing throws), a missing key, or a file that cannot be read.
                    var json = JsonNode.Parse(content) as JsonObject;
                    string dstFolder = DataManager.GetInstance().GetFolder() + Constants.IMAGE_POST_FIX;
                    // The file name is the message-id value with the data value's extension. For
                    // example, id "123" and data ending in ".png" give "123.png" inside the image
                    // folder.
                    string dstPath = System.IO.Path.Combine(dstFolder, System.IO.Path.ChangeExtension(json[Constants.JSON_MESSAGE_ID_KEY].ToString(), System.IO.Path.GetExtension(json[Constants.JSON_DATA_KEY].ToString())));

                    // A cache hit skips the decode below. In that case ImageWidth and ImageHeight
                    // keep the 0 set earlier.
                    ImageData = DataManager.GetInstance().GetImage(dstPath);
                    if (ImageData == null)
                    {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.UriSource = new Uri(dstPath);
                        // OnLoad reads the whole file during EndInit, so the stream is not held
                        // afterwards. Freeze makes the bitmap read-only so it can be used from
                        // other threads.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                        bitmap.Freeze();

                        int width, height;
                        ImageUtil.CalculateThumbWidthAndHeight(bitmap, out width, out height);
                        ImageHeight = height;
                        ImageWidth = width; ;
                        ImageData = bitmap;
                    }
                    // The Msg setter also copies content into OriMsg, so no separate OriMsg
                    // assignment is needed here.
                    Msg = content;
                    IsMessage = false;
                    IsImage = true;
                    IsFile = false;
                }
                catch (Exception e)
                {
                    // The failure is only logged at debug level, and the entry is shown as a text
                    // message with the exception resource string.
                    LogUtil.GetInstance().Debug(typeof(Announce), e.Message);

                    IsMessage = true;
                    IsImage = false;
                    IsFile = false;

                    Msg = Application.Current.Resources[Constants.SDS_EXCEPTION_MSG].ToString();
                    OriMsg = content;
                }
            }
            else if (msg_type == (int)ChatInfo.MsgTypeEnum.Video)
            {

                // Video content is not parsed; it always gets the same text fallback as a failed
                // image.
                IsMessage = true;
                IsImage = false;
                IsFile = false;

                Msg = Application.Current.Resources[Constants.SDS_EXCEPTION_MSG].ToString();
                OriMsg = content;

            }
            else if (msg_type == (int)ChatInfo.MsgTypeEnum.File)
            {
                try
                {
                    var json = JsonNode.Parse(content) as JsonObject;

                    // Expired only when the key exists and its value casts to 1. A value that
                    // cannot cast to int throws and reaches the catch.
                    if (json[Constants.JSON_EXPIRED_KEY] != null && (int)json[Constants.JSON_EXPIRED_KEY] == 1)
                    {
                        IsExpired = true;
                    }

                    FileName = CommonUtil.GetStringFromJson(json, Constants.JSON_FILE_NAME_KEY);
                    long size = CommonUtil.GetLongFromJson(json, Constants.JSON_FILE_SIZE_KEY);

                    // The size is first labelled KB and divided by 1024 with integer truncation
                    // for each step up. For example, 500 gives "500KB", and 5,000,000 gives 4882
                    // then 4, which is "4GB". Exactly 1024 is not greater than 1024, so it stays
                    // "1,024KB".
                    if (size > 0)
                    {
                        string unit = "KB";
                        if (size > 1024)
                        {
                            size = size / 1024;
                            unit = "MB";
                        }

                        if (size > 1024)
                        {
                            size = size / 1024;
                            unit = "GB";
                        }

                        // The "#,###" format adds group separators. A zero would render as empty,
                        // which the size > 0 guard avoids.
                        FileSize = size.ToString("#,###") + unit;

                    }
                    else
                    {
                        // A missing, zero or negative size leaves FileSize empty.
                        FileSize = "";
                    }
                    OriPath = CommonUtil.GetStringFromJson(json, Constants.JSON_URL_KEY);

                    // Msg and OriMsg both keep the raw JSON, so views can read file details from
                    // either.
                    Msg = content;
                    OriMsg = content;
                    IsMessage = false;
                    IsImage = false;
                    IsFile = true;
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(Announce), e.Message);

                    IsMessage = true;
                    IsImage = false;
                    IsFile = false;

                    Msg = Application.Current.Resources[Constants.SDS_EXCEPTION_MSG].ToString();
                    OriMsg = content;
                }


            }
            // Looks up the cached contact first. On a miss, it creates a contact through DBManager
            // using owner for both name arguments and caches it. This ensures c is not null when
            // GetDisplayName is called below.
            Contact c = DataManager.GetInstance().GetContact(owner, false);
            if (c == null)
            {
                c = DBManager.GetInstance().AddContact(owner, owner, 0, "");
                DataManager.GetInstance().SetContact(owner, c);
                // Owners starting with the pinned marker get a bot-info request; all others get a
                // user-profile request.
                if (owner.StartsWith(Constants.PINNED_FRIEND_MARKER))
                {
                    LorraRex.Messages.GetMessageManager.GetInstance().GetBotInfo(owner);
                }
                else
                {
                    LorraRex.Messages.GetMessageManager.GetInstance().GetUserProfile(owner);
                }

            }
            DisplayUserName = c.GetDisplayName();
            // The start date is turned into an offset from the Unix epoch, treated as UTC and
            // converted to local time. DisplayTrTime is then its 24-hour "HH:mm" form.
            TimeSpan msgTimeStamp = CommonUtil.GetTimeSpan(start_date);
            DateTime msgDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            msgDateTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(msgDateTime.Add(msgTimeStamp), DateTimeKind.Utc), TimeZoneInfo.Local);
            DisplayTrTime = msgDateTime.ToString("HH:mm");
            DisplayFirstDate = MessageDateTimeConverter.GetChatRoomOutputDateTimeString(start_date);
        }

        /// <summary>
        /// The fields are joined with empty separators, so they run together. For example, ID 1 and
        /// owner "a" start the string as "1a".
        /// </summary>
        public override string ToString()
        {
            return "" + ID + "" + Owner + "" + Subject + "" + Content + "" + ChatRoomID + "" + StartDate + "" + EndDate + "" + AnnounceID + "" + AnnounceType + "" + Status + "" + ReadCount + "";
        }
    }

}
