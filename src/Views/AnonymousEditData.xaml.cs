/*
 * Edit flow: Edit makes the text box writable, OK checks the trimmed text, and the owner must call
 * TaskFinish once its request ends. Portrait flow: a click picks a file and opens CropImageWindow
 * modally, and while it is open a crop message sets the portrait and raises ChangeThumbHandler.
 * Join flow: a JoinAnnonymous message uploads a cropped portrait through a presigned link if there
 * is one, then posts the QR-code action and reports the outcome to the card. Every control hears
 * every messenger broadcast, so waitingCrop and IsJoinAnonymousMode decide which messages this one
 * acts on, and Dispose unregisters it.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace LorraRex.Views
{
    /// <summary>
    /// One editable item of a profile (a contact's name or note, a group's name, introduction or portrait, one's
    /// nickname in a room): shows the content, lets it be edited when allowed, and raises OkHandler on OK.
    /// A click on the portrait (when it may be edited) crops a new one (CropImageWindow) and raises ChangeThumbHandler.
    /// In join mode (the group card of an anonymous room) the card's OK joins the room with this nickname and portrait.
    /// </summary>
    public partial class AnonymousEditData : UserControl, IDisposable, IRecipient<CropImageWindow.DataAction>
    {
        public event EventHandler OkHandler;
        public event EventHandler ChangeThumbHandler;

        /// <summary>
        /// oriContent is the value OK compares against. SetContent sets it together with the shown
        /// text, while SetOriContent sets only the baseline.
        /// </summary>
        private string oriContent = "";
        private bool canEditContent = false;
        private bool canEditPhoto = false;
        /// <summary>
        /// This flag is true only while this control's own crop dialog is open, so crop results
        /// broadcast for other controls are ignored.
        /// </summary>
        private bool waitingCrop = false;
        /// <summary>
        /// groupInfo is null unless SetBasicInfo(GroupInfo) ran, and it is passed as is to
        /// CropImageWindow.
        /// </summary>
        private GroupInfo groupInfo = null;
        /// <summary>
        /// thumbData holds the compressed path shown, the cropped original path and the uploaded
        /// key, and JoinAnonymous reads it.
        /// </summary>
        private ThumbDatas thumbData = new ThumbDatas();

        public CropImageWindow.ImageType PortraitType { get; set; } = CropImageWindow.ImageType.UnSet;

        /// <summary>The card's OK (CropImageWindow.DataActionType.JoinAnnonymous) joins the anonymous room.</summary>
        public bool IsJoinAnonymousMode { get; set; }

        /// <summary>The key of this content in the room's "me" JSON (GroupInfo.Me: "name", "icon").</summary>
        public string EditPanelKey { get; set; } = "name";

        public AnonymousEditData()
        {
            InitializeComponent();
            // Registration uses the weak messenger, and Dispose removes it with UnregisterAll.
            WeakReferenceMessenger.Default.Register<CropImageWindow.DataAction>(this);
        }

        public string ControlTitle
        {
            get => titleText.Text;
            set => titleText.Text = value;
        }

        /// <summary>
        /// The overload with no argument suits text-only items: it hides the portrait and sets no
        /// path.
        /// </summary>
        public void SetBasicInfo()
        {
            thumbImage.Visibility = Visibility.Collapsed;
        }

        public void SetBasicInfo(Contact contact)
        {
            SetThumbPath(contact?.ThumbPath ?? "");
        }

        public void SetBasicInfo(GroupInfo groupInfo)
        {
            this.groupInfo = groupInfo;
            SetThumbPath(groupInfo?.ThumbPath ?? "");
        }

        public void SetCanEdit(bool canEditPhoto, bool canEditContent)
        {
            this.canEditPhoto = canEditPhoto;
            this.canEditContent = canEditContent;
            // Only the Edit button depends on canEditContent. canEditPhoto is checked later when
            // the portrait is clicked.
            btnEdit.Visibility = canEditContent ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetContent(string content)
        {
            // A null content is stored as an empty string, so the later comparisons never see
            // null.
            oriContent = content ?? "";
            contentText.Text = oriContent;
        }

        public void SetOriContent(string content)
        {
            oriContent = content ?? "";
        }

        public string GetControlContent()
        {
            // The OK check and the join nickname both use this trimmed text, while GetContent
            // returns the raw text.
            return contentText.Text.Trim();
        }

        /// <summary>The content now shown.</summary>
        public string GetContent()
        {
            return contentText.Text;
        }

        public bool IsEditing()
        {
            return !contentText.IsReadOnly;
        }

        public void SetThumbPath(string path, string oriPath = "")
        {
            thumbData.CompressImgPath = path;
            thumbData.OriImgPath = oriPath;
            // The paths are stored even when the file is missing, but then no image is shown. A
            // relative path is made absolute because the Uri needs one.
            thumbImage.Source = File.Exists(path) ? new BitmapImage(new Uri(Path.GetFullPath(path))) : null;
        }

        public void ResetThumbData(string photoKey)
        {
            // Replacing the object drops both image paths and keeps only the given key.
            thumbData = new ThumbDatas { PhotoKey = photoKey };
        }

        public ThumbDatas GetThumbData()
        {
            return thumbData;
        }

        /// <summary>The portrait now shown.</summary>
        public ThumbDatas GetThumb()
        {
            return thumbData;
        }

        /// <summary>Forgets the portrait key, so the next OK sends the portrait anew.</summary>
        public void IniPhotoKey()
        {
            // Only the key is cleared, and both image paths stay.
            thumbData.PhotoKey = "";
        }

        /// <summary>The request the OK started is done: back to showing.</summary>
        public void TaskFinish()
        {
            // Read-only is restored and OK is hidden. Edit returns only if the content may be
            // edited.
            contentText.IsReadOnly = true;
            btnOk.Visibility = Visibility.Collapsed;
            btnEdit.Visibility = canEditContent ? Visibility.Visible : Visibility.Collapsed;
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            contentText.IsReadOnly = false;
            btnEdit.Visibility = Visibility.Collapsed;
            btnOk.Visibility = Visibility.Visible;
            contentText.Focus();
            contentText.SelectAll();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Text that is empty or only whitespace reports EmptyContent and raises no handler, so
            // the box stays in editing.
            if (GetControlContent().Length == 0)
            {
                WeakReferenceMessenger.Default.Send(new AnonymousDataFeeback { Type = AnonymousDataFeebackType.EmptyContent });
                return;
            }
            // The trimmed text is compared with oriContent. For example, with "Ann" stored and
            // "Ann " typed, the texts match and editing ends without a request.
            if (GetControlContent() == oriContent)
            {
                TaskFinish();
                return;
            }
            // Saving is left to the owner, which must call TaskFinish afterwards, or the box stays
            // writable.
            OkHandler?.Invoke(this, EventArgs.Empty);
        }

        private void contentText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Change feedback is sent only while editing, so setting the text while the box is
            // read-only sends nothing.
            if (!contentText.IsReadOnly)
            {
                WeakReferenceMessenger.Default.Send(new AnonymousDataFeeback { Type = AnonymousDataFeebackType.ContentChange, Param = contentText.Text });
            }
        }

        private void thumbImage_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Both the edit permission and a set PortraitType are required. The default UnSet
            // makes the portrait not clickable.
            if (!canEditPhoto || PortraitType == CropImageWindow.ImageType.UnSet)
            {
                return;
            }
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Image|*.jpg;*.jpeg;*.png;*.bmp" };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }
            CropImageWindow cropWindow = new CropImageWindow(dialog.FileName, groupInfo)
            {
                PortraitType = PortraitType,
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            // ShowDialog blocks until the crop window closes, so the flag is true only for
            // messages sent while it is open.
            waitingCrop = true;
            cropWindow.ShowDialog();
            waitingCrop = false;
        }

        public void Receive(CropImageWindow.DataAction action)
        {
            switch (action.Type)
            {
                case CropImageWindow.DataActionType.CropImage:
                case CropImageWindow.DataActionType.CropUserImage:
                    // A crop message is used only while waiting and only when it carries a
                    // non-empty string array.
                    if (!waitingCrop || !(action.Param is string[] paths) || paths.Length == 0)
                    {
                        return;
                    }
                    // The update is queued on the dispatcher. With paths {a, b}, b is shown and
                    // stored as compressed and a as the original. With {a}, a is used for both.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // {cropped, compressed} from a crop to upload, or {saved portrait} when the crop window uploaded it
                        SetThumbPath(paths.Length > 1 ? paths[1] : paths[0], paths[0]);
                        ChangeThumbHandler?.Invoke(this, EventArgs.Empty);
                    }, 0);
                    break;
                case CropImageWindow.DataActionType.JoinAnnonymous:
                    // The token is the second entry, so the list needs at least two entries, and
                    // the message is ignored outside join mode.
                    if (IsJoinAnonymousMode && action.Param is List<string> data && data.Count > 1)
                    {
                        DispatcherUtil.BeginInvoke(() => JoinAnonymous(data[1]), 0);
                    }
                    break;
            }
        }

        private void JoinAnonymous(string qrToken)
        {
            // The trimmed nickname must not be empty. An empty one sends EmptyContent and makes no
            // request.
            string nickname = GetControlContent();
            if (nickname.Length == 0)
            {
                WeakReferenceMessenger.Default.Send(new AnonymousDataFeeback { Type = AnonymousDataFeebackType.EmptyContent });
                return;
            }
            // With no cropped original, or with the compressed file missing, the join goes ahead
            // with an empty photo key and no upload.
            if (string.IsNullOrEmpty(thumbData.OriImgPath) || !File.Exists(thumbData.CompressImgPath))
            {
                PostJoin(qrToken, "", nickname);
                return;
            }
            string path = thumbData.CompressImgPath;
            // First a presigned link is requested, then the compressed file is uploaded, and the
            // key from the link's fields becomes the photo key sent to PostJoin.
            AccountManager.GetInstance().GetAnonymousPresignedLink(data =>
            {
                try
                {
                    JsonObject json = data as JsonObject;
                    // The fields come from the first item of the result array. A missing key or an
                    // empty array throws, and the catch turns that into error -1.
                    JsonObject fields = CommonUtil.GetJsonObjectFromJson((json[Constants.RESULT] as JsonArray)[0] as JsonObject, Constants.FIELDS);
                    new FileManager().UploadFileByPresignedLink(ServerConstant.GetPresignedUrl(), fields, path, Path.GetFileName(path),
                        result => PostJoin(qrToken, fields[Constants.KEY].ToString(), nickname),
                        result => SendCardError(-1), null);
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(AnonymousEditData), "JoinAnonymous upload: " + e.Message);
                    SendCardError(-1);
                }
            }, e => SendCardError(-1), DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), 1, "");
        }

        private void PostJoin(string qrToken, string photoKey, string nickname)
        {
            AccountManager.GetInstance().PostQRCodeAction(data =>
            {
                // A missing status reads as -1. Only status 1 closes the card, and any other value
                // is passed on as the error code.
                int status = CommonUtil.GetIntFromJson(data as JsonObject, Constants.STATUS, -1);
                if (status == 1)
                {
                    WeakReferenceMessenger.Default.Send(new CardWindowAction { Type = CardWindowActionType.Close });
                }
                else
                {
                    SendCardError(status);
                }
            }, e => SendCardError(-1), DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), qrToken, photoKey, nickname);
        }

        private void SendCardError(int code)
        {
            // Errors go to the card window as ShowServiceError with the code, which is -1 for
            // request or upload failures.
            WeakReferenceMessenger.Default.Send(new CardWindowAction { Type = CardWindowActionType.ShowServiceError, Param = code });
        }

        public void Dispose()
        {
            // Clearing both events drops the owner's handlers, and unregistering stops further
            // crop and join messages.
            OkHandler = null;
            ChangeThumbHandler = null;
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }

        /// <summary>
        /// Param carries the typed text for ContentChange and is left unset for EmptyContent.
        /// </summary>
        public class AnonymousDataFeeback
        {
            public AnonymousDataFeebackType Type { get; set; }
            public object Param { get; set; }
        }

        public enum AnonymousDataFeebackType
        {
            Apirequest,
            Success,
            Fail,
            ContentChange,
            EmptyContent,
            RemoveMember,
            BannedListChange,
        }
    }
}
