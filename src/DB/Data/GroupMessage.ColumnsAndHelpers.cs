/*
 * Adds to GroupMessage the names of its group_message columns, values copied from Message for new
 * rows, three link-preview properties and helpers that fill display state. Display names, bubble
 * colour, sticker files and preview downloads all go through the DataManager singleton, and
 * preview downloads also lock on it. A sticker is shown only once its PNG exists in DataManager's
 * folder; otherwise a download is queued and the method returns, so nothing is shown until a later
 * call finds the file. A finished preview download reloads the message from the database by its id
 * and dispatches a group message change.
 */
using LorraRex.Data;
using LorraRex.Api.Account;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System;
using System.Text.Json.Nodes;
using System.Windows.Media.Imaging;

namespace LorraRex.DB.Data
{
    public partial class GroupMessage
    {
        public const string TABLE_NAME = DBSchema.GROUP_MESSAGE_TABLE_NAME;

        // columns of the group_message table
        public const string MESSAGE = DBSchema.GROUP_MESSAGE_MSG;
        public const string TYPE = DBSchema.GROUP_MESSAGE_TYPE;
        /// <summary>
        /// USER_ID is bound to the schema's owner column.
        /// </summary>
        public const string USER_ID = DBSchema.GROUP_MESSAGE_OWNER;
        public const string SEND_TIME = DBSchema.GROUP_MESSAGE_SEND_TIME;
        public const string GROUP_ID = DBSchema.GROUP_MESSAGE_GROUP_ID;
        public const string GLOBAL_ID = DBSchema.GROUP_MESSAGE_GLOBAL_ID;
        public const string READ = DBSchema.GROUP_MESSAGE_READ_COUNT;
        /// <summary>
        /// Bound to the read-to-delete column, which the schema names in milliseconds.
        /// </summary>
        public const string DEL_SEC = DBSchema.GROUP_MESSAGE_READ_TO_DELETE_MILLISEC;

        // values a new message is saved with
        public const int MSG_IS_ALBUM = Message.MSG_IS_ALBUM;
        public const int MSG_IS_IMAGE = Message.MSG_IS_IMAGE;
        public const int MSG_IS_SEND = Message.MSG_IS_SEND;
        public const int MSG_STATUS_SENDING = Message.MSG_STATUS_SENDING;

        // the kind of device a message was sent from (FromDevice)
        public enum DeviceKindType
        {
            DEVICE_KIND_MOBILE = 0,
            DEVICE_KIND_PC = 1,
            DEVICE_KIND_NOTEPAD = 2,
        }

        public long TrID { get; set; }

        /// <summary>
        /// Each of these setters raises PropertyChanged only on a real change, so assigning the
        /// same text again does not refresh bindings.
        /// </summary>
        public string UrlTitle
        {
            get { return urlTitle; }
            set { if (urlTitle != value) { urlTitle = value; NotifyPropertyChanged(nameof(UrlTitle)); } }
        }

        public string UrlMsg
        {
            get { return urlMsg; }
            set { if (urlMsg != value) { urlMsg = value; NotifyPropertyChanged(nameof(UrlMsg)); } }
        }

        public string ImgUrl
        {
            get { return imgUrl; }
            set { if (imgUrl != value) { imgUrl = value; NotifyPropertyChanged(nameof(ImgUrl)); } }
        }

        // a message that failed or waits to be sent shows a notice
        public bool ShowNotice
        {
            // Status 0 counts alongside the delivery-failure code; any other status hides the
            // notice.
            get { return Status == 0 || Status == NetworkConstant.MESSAGE_DELIVERY_SENDING_FAIL; }
        }

        private bool IsAnonymousGroup()
        {
            return CommonUtil.IsAnonymousGroup(GroupID);
        }

        private string getDisplayName(string account)
        {
            // The account itself is also passed as the second argument, the slot where
            // getCreatorDisplayName passes the post's senderName.
            return DataManager.GetInstance().GetDisplayName(account, account);
        }

        // the post's creator as the post JSON names it, or as a contact
        private string getCreatorDisplayName(string creator, JsonObject json)
        {
            // The second argument is the JSON's senderName, or the creator id when that key is
            // absent.
            return DataManager.GetInstance().GetDisplayName(creator, CommonUtil.GetStringFromJson(json, "senderName", creator));
        }

        /// <summary>
        /// Messages of DataManager's own account take the colour from settings, where a value that
        /// does not parse becomes 0; any other owner takes the contact's colour, or 0 when
        /// GetContact returns null.
        /// </summary>
        public void SetTextBubbleColor(string owner)
        {
            if (owner == DataManager.GetInstance().GetAccount())
            {
                TextBubbleColor = CommonUtil.ParseToInt(DataManager.GetInstance().GetSetting(SettingKeys.TextBubbleColor), 0);
            }
            else
            {
                Contact contact = DataManager.GetInstance().GetContact(owner, false);
                TextBubbleColor = contact == null ? 0 : contact.TextBubbleColor;
            }
        }

        // the icon a video message shows over its thumbnail
        private void HandleVideoStatusImage(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                VideoStatusImage = null;
                return;
            }
            // RelativeOrAbsolute lets both a full file path and a relative path through to the
            // image.
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path, UriKind.RelativeOrAbsolute);
            image.EndInit();
            VideoStatusImage = image;
        }

        /// <summary>
        /// Turns the message into a deleted placeholder in place: the admin flag, the delete type
        /// and the empty text are set first, and SetMsgTypeTemplate runs last so it works from the
        /// new type.
        /// </summary>
        public void Delete(bool isAdminDelete)
        {
            IsAdminDelete = isAdminDelete;
            MsgType = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE;
            Msg = "";
            SetMsgTypeTemplate();
        }

        public override void CheckLoadSticker(string productId, string stickerId)
        {
            // Msg holds the sticker JSON; a product or sticker id that does not match leaves
            // StickerImageData untouched.
            JsonObject content = CommonUtil.GetJsonObjectFromString(Msg);
            if (CommonUtil.GetStringFromJson(content, ContantValues.PRODUCT_ID, "") == productId
                && CommonUtil.GetStringFromJson(content, ContantValues.STICKER_ID, "") == stickerId
                && Message.IsPlainFileName(productId + ContantValues.UNDERSCORE + stickerId + ContantValues.EXTENSION_PNG))
            {
                string path = DataManager.GetInstance().GetFolder() + ContantValues.SLASH + productId + ContantValues.UNDERSCORE + stickerId + ContantValues.EXTENSION_PNG;
                // A missing file queues a download to that same path from the sticker domain URL
                // and returns without setting an image.
                if (!System.IO.File.Exists(path))
                {
                    DownloadStickerUtil.GetInstance().Add(string.Format(ServerConstant.GetStickerS3Domain(), productId, stickerId), path, productId, stickerId);
                    return;
                }
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, and Freeze makes the image
                // read-only, so it can be used across threads and the file is not kept open.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path, UriKind.RelativeOrAbsolute);
                image.EndInit();
                image.Freeze();
                StickerImageData = image;
                NotifyPropertyChanged(nameof(StickerImageData));
            }
        }

        private void DownloadPreviewUrlImage(long msgId, UrlLinkData urlLinkData, string path)
        {
            // Concurrent callers run the CheckDownlaodImage test and the start of a download one
            // at a time; when the test returns true, no download is started.
            lock (DataManager.GetInstance())
            {
                string url = urlLinkData.PreviewImgUrl;
                if (!DataManager.GetInstance().CheckDownlaodImage(url))
                {
                    DataManager.GetInstance().CheckThumbAndImagePath();

                    FileManager fileManager = new();
                    fileManager.DownloadImage(DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), "", url, path,
                        (data) =>
                        {
                            // The callback looks the message up again by msgId rather than using
                            // this instance, and dispatches that stored copy for its group.
                            GroupMessage curMsg = DBManager.GetInstance().GetGroupMessageByID(msgId);
                            MqttEvent.GetInstance().DispatchGroupMessageChange(curMsg.GroupID, curMsg);
                            DataManager.GetInstance().RemoveDownlaodImage(url);
                        },
                        (data) =>
                        {
                            // Only the two format error codes clear PreviewImgUrl and store the
                            // link data again under its PreviewUrl; any other error leads only to
                            // the RemoveDownlaodImage call.
                            if (data != null && data is Exception && ((data as Exception).HResult == NetworkConstant.ERR_FORMAT || (data as Exception).HResult == NetworkConstant.ERR_FORMAT_WEBP))
                            {
                                urlLinkData.PreviewImgUrl = string.Empty;
                                DataManager.GetInstance().SetUrlPreviewLink(urlLinkData.PreviewUrl, urlLinkData);
                            }
                            DataManager.GetInstance().RemoveDownlaodImage(url);
                        },
                        (data) =>
                        {
                            // Like the other two callbacks, this one ends by calling
                            // RemoveDownlaodImage with the same url.
                            DataManager.GetInstance().RemoveDownlaodImage(url);
                        });
                }
            }
        }
    }
}
