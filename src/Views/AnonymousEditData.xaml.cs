using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace LorraRex.Views
{
    /// <summary>
    /// One editable item of a profile (a contact's name or note, a group's name, introduction or portrait, one's
    /// nickname in a room): shows the content, lets it be edited when allowed, and raises OkHandler on OK.
    /// </summary>
    public partial class AnonymousEditData : UserControl, IDisposable
    {
        public event EventHandler OkHandler;

        private string oriContent = "";
        private bool canEditContent = false;
        private ThumbDatas thumbData = new ThumbDatas();

        public CropImageWindow.ImageType PortraitType { get; set; } = CropImageWindow.ImageType.UnSet;

        public AnonymousEditData()
        {
            InitializeComponent();
        }

        public string ControlTitle
        {
            get => titleText.Text;
            set => titleText.Text = value;
        }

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
            SetThumbPath(groupInfo?.ThumbPath ?? "");
        }

        public void SetCanEdit(bool canEditPhoto, bool canEditContent)
        {
            this.canEditContent = canEditContent;
            btnEdit.Visibility = canEditContent ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetContent(string content)
        {
            oriContent = content ?? "";
            contentText.Text = oriContent;
        }

        public void SetOriContent(string content)
        {
            oriContent = content ?? "";
        }

        public string GetControlContent()
        {
            return contentText.Text.Trim();
        }

        public void SetThumbPath(string path, string oriPath = "")
        {
            thumbData.CompressImgPath = path;
            thumbData.OriImgPath = oriPath;
            thumbImage.Source = File.Exists(path) ? new BitmapImage(new Uri(Path.GetFullPath(path))) : null;
        }

        public void ResetThumbData(string photoKey)
        {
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
            thumbData.PhotoKey = "";
        }

        /// <summary>The request the OK started is done: back to showing.</summary>
        public void TaskFinish()
        {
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
            if (GetControlContent().Length == 0)
            {
                WeakReferenceMessenger.Default.Send(new AnonymousDataFeeback { Type = AnonymousDataFeebackType.EmptyContent });
                return;
            }
            if (GetControlContent() == oriContent)
            {
                TaskFinish();
                return;
            }
            OkHandler?.Invoke(this, EventArgs.Empty);
        }

        private void contentText_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!contentText.IsReadOnly)
            {
                WeakReferenceMessenger.Default.Send(new AnonymousDataFeeback { Type = AnonymousDataFeebackType.ContentChange, Param = contentText.Text });
            }
        }

        public void Dispose()
        {
            OkHandler = null;
        }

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
