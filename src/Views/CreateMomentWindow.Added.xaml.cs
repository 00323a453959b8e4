/*
 * Builds the window for writing a new post or editing an existing one, and feeds chat files into
 * it. Every constructor ends in the four-argument one. That constructor creates the view model,
 * registers the window in DataManager under viewModel.Identify and subscribes to
 * MqttEvent.OnAlbumAction; OnClosed undoes both, so the two must stay paired. Files added from
 * outside go through TransToAlbum, which sorts them into ImageList or FileList under the
 * MaxFileCount limit. The note helpers pick which of AddPostFiles, DeletePostFiles or EditPost a
 * save needs, and the Show methods open modal dialogs.
 */
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace LorraRex.Views
{
    /// <summary>
    /// CreateMomentWindow members its other pieces use and no piece holds: the state, the constructors,
    /// the note edit steps and the dialogs.
    /// </summary>
    public partial class CreateMomentWindow
    {
        private CreateMomentViewModel viewModel;
        /// <summary>
        /// Null means create mode: the main constructor sets IsCreateMode from it and uses its
        /// NoteId in Identify only when it is set.
        /// </summary>
        private MomentData momentData = null;
        /// <summary>
        /// Images and other files are kept apart: a file lands here only when
        /// SimpleCheckFileIsImage accepts it, with LocalPath on the compressed copy while
        /// OriImgPath keeps the source path.
        /// </summary>
        private List<PostFileData> ImageList = new List<PostFileData>();
        private List<PostFileData> FileList = new List<PostFileData>();
        private List<long> ReceiverList = null;
        private JsonArray Receivers = null;
        private Window progressDialog = null;
        private string RoomId = "";
        private bool AlreadyPopup = false;
        private Popup PublicSettingPopup = null;
        /// <summary>
        /// Upper bound on new items per post; TransToAlbum rejects the file that would take
        /// GetNewAddedCount past it, and ShowMaxSizeDialog puts the same number into its text.
        /// </summary>
        private int MaxFileCount = 50;

        private UrlLinkData ParseLinkData = null;
        private string ParsingUrl = "";
        private string CanceledUrl = "";
        private Thread ParseLinkThread = null;
        private CancellationTokenSource _parseLinkCts = null;

        /// <summary>A new post of a room, with a text and/or a file to start from.</summary>
        public CreateMomentWindow(string roomDisplayText, string roomId, string content, string filePath, string defaultName, string type = "", MomentData momentData = null)
            : this(momentData, type, roomDisplayText, roomId)
        {
            // Only a non-null content overwrites EditMsg; an empty string still does, replacing
            // any text the main constructor copied from momentData.
            if (content != null)
            {
                viewModel.EditMsg = content;
            }
            // The single file goes through the same existence and limit checks as any other added
            // file; a null or empty path adds nothing.
            if (!string.IsNullOrEmpty(filePath))
            {
                TransToAlbum(filePath, defaultName);
            }
        }

        /// <summary>A new post (or an album to add to) with several files of the chat (MainChat's add to album).</summary>
        public CreateMomentWindow(string roomDisplayText, string roomId, string content, List<string> filePaths, List<string> defaultNames, string type = "", MomentData momentData = null)
            : this(roomDisplayText, roomId, content, (string)null, null, type, momentData)
        {
            // The chained constructor got a null path, so it set only the text; every file is
            // added here in list order.
            TransToAlbum(filePaths, defaultNames);
        }

        /// <summary>Editing a post, or (no post) a new moment of the moment window, public until set otherwise.</summary>
        public CreateMomentWindow(MomentData momentData) : this(momentData, "", "", momentData?.RoomId ?? Constants.ROOM_ID_MOMENT_PUBLIC)
        {
        }

        public CreateMomentWindow(MomentData momentData, string type, string roomDisplayText, string roomId)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new CreateMomentViewModel();
            DataContext = viewModel;
            this.momentData = momentData;
            // A null room id becomes "", so Identify and the moment-room check never see null.
            RoomId = roomId ?? "";
            viewModel.IsCreateMode = momentData == null;
            if (!string.IsNullOrEmpty(type))
            {
                viewModel.Type = type;
            }
            viewModel.SubTitle = roomDisplayText;
            if (CommonUtil.IsMomentRoomId(RoomId))
            {
                // the publish setting GetRoomId reads back
                SetPublishSetting(RoomId);
            }
            // Identify is the DataManager key: room "R1" gives "R1_moment" for a new post and
            // "R1_42" when editing note 42, so new posts of one room share a key while each edited
            // note has its own.
            viewModel.Identify = RoomId + "_" + (momentData == null ? "moment" : momentData.NoteId.ToString());
            if (momentData != null)
            {
                viewModel.EditMsg = momentData.Msg;
                // The post's images and files are copied into this window's lists, so adding or
                // removing items here changes these lists and not momentData's.
                ImageList.AddRange(momentData.ImageList);
                FileList.AddRange(momentData.FileList);
                // Both views are rebuilt from the lists just filled.
                HandleImageView(false);
                HandleFileView();
            }
            InitMsgSurviveComboBox();
            DataManager.GetInstance().AddCreateMomentWindow(viewModel.Identify, this);
            // The subscription keeps this window reachable from the MqttEvent singleton until
            // OnClosed removes it.
            MqttEvent.GetInstance().OnAlbumAction += OnAlbumAction;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unsubscribing first stops album events from reaching a window that is closing.
            MqttEvent.GetInstance().OnAlbumAction -= OnAlbumAction;
            CancelParseLink();
            // Identify was fixed in the constructor, so the key registered there is the one
            // removed here.
            DataManager.GetInstance().RemoveCreateMomentWindow(viewModel.Identify);
            base.OnClosed(e);
        }

        /// <summary>Adds a file of the chat to the post, as a drop would.</summary>
        public void TransToAlbum(string filePath, string defaultName)
        {
            // A path that no longer exists is dropped with no message.
            if (!File.Exists(filePath))
            {
                return;
            }
            // With 50 new items already, 50 + 1 > 50 shows the limit dialog and adds nothing; with
            // 49 the file is added.
            if (GetNewAddedCount() + 1 > MaxFileCount)
            {
                ShowMaxSizeDialog();
                return;
            }
            PostFileData postFileData = new PostFileData(0, "", "", 0, "", defaultName, new FileInfo(filePath).Length, 0, 0, 0, "", "");
            postFileData.LocalPath = filePath;
            postFileData.OriImgPath = filePath;
            if (CommonUtil.SimpleCheckFileIsImage(filePath))
            {
                int width, height;
                // Images are posted from a compressed copy: its path replaces LocalPath and its
                // width and height fill ImageSize, while OriImgPath stays on the source file.
                postFileData.LocalPath = ImageUtil.CompressImageForPost(filePath, 100, out width, out height);
                postFileData.ImageSize.Width = width;
                postFileData.ImageSize.Height = height;
                ImageList.Add(postFileData);
                // Only the image branch raises NewItemCount; a non-image file goes to FileList
                // alone.
                viewModel.NewItemCount = viewModel.NewItemCount + 1;
                HandleImageView(false);
            }
            else
            {
                FileList.Add(postFileData);
                HandleFileView();
            }
        }

        /// <summary>Adds several files of the chat to the post.</summary>
        public void TransToAlbum(List<string> filePaths, List<string> defaultNames)
        {
            for (int i = 0; i < filePaths.Count; i++)
            {
                // A missing name falls back to the file's own name: with three paths and two
                // names, the third file is named by Path.GetFileName of its path.
                TransToAlbum(filePaths[i], i < defaultNames.Count ? defaultNames[i] : Path.GetFileName(filePaths[i]));
            }
        }

        /// <summary>The post's content as the post readers decode it (MomentData.HandleMediaInfo).</summary>
        private string CreateMediaInfo(string text, UrlLinkData parseLinkData, string zipPassword)
        {
            // The text and the zip password are always written, as JSON null when they are null;
            // the preview object is added only when link data was parsed.
            JsonObject mediaInfo = new JsonObject
            {
                [DbConsts.KEY_MEDIAINFO_MSG] = text,
                [DbConsts.KEY_MEDIAINFO_PASSWORD] = zipPassword,
            };
            if (parseLinkData != null)
            {
                mediaInfo[DbConsts.KEY_MEDIAINFO_PARSETEXT] = new JsonObject
                {
                    [DbConsts.KEY_POST_PREVIEWTITLE] = parseLinkData.PreviewTitle,
                    [DbConsts.KEY_POST_PREVIEWDESC] = parseLinkData.PreviewDesc,
                    [DbConsts.KEY_POST_PREVIEWURL] = parseLinkData.PreviewUrl,
                    [DbConsts.KEY_POST_PREVIEWIMAGEURL] = parseLinkData.PreviewImgUrl,
                };
            }
            return mediaInfo.ToJsonString();
        }

        private void DeleteNoteFiles(MomentData momentData, List<PostFileData> addList, List<string> deleteList, string content, UrlLinkData parseLinkData, string roomId, JsonArray receivers)
        {
            // With files to add, AddPostFiles is also handed the delete list, so one call does
            // both; with none, DeletePostFiles does the removal alone.
            if (addList.Count > 0)
            {
                AddPostFiles(momentData, addList, deleteList, content, parseLinkData, roomId, receivers);
            }
            else
            {
                DeletePostFiles(momentData, deleteList, content, parseLinkData, roomId, receivers, false);
            }
        }

        private void EditNote(MomentData momentData, List<PostFileData> addList, string content, UrlLinkData parseLinkData, string roomId, JsonArray receivers)
        {
            // Additions go through AddPostFiles with an empty delete list; an edit with nothing
            // new goes to EditPost.
            if (addList.Count > 0)
            {
                AddPostFiles(momentData, addList, new List<string>(), content, parseLinkData, roomId, receivers);
            }
            else
            {
                EditPost(momentData, content, parseLinkData, roomId, receivers, false);
            }
        }

        private void AddNoteFiles(MomentData momentData, List<PostFileData> addList)
        {
            // Only files are added here: content, link data, room id and receivers are passed as
            // null.
            AddPostFiles(momentData, addList, new List<string>(), null, null, null, null);
        }

        private void ShowFileListDialog(List<PostFileData> fileList, string zipPassword)
        {
            MomentFileListDialog dialog = new MomentFileListDialog(fileList, true, zipPassword);
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void ShowProgressDialog()
        {
            // ShowDialog does not return until the progress window closes, so the window is stored
            // in progressDialog first for whatever has to close it.
            progressDialog = new ProgressDialog();
            progressDialog.Owner = this;
            progressDialog.ShowDialog();
        }

        private void ShowServiceErrorDialog(string Msg = "")
        {
            // A non-empty Msg is shown in parentheses under the error text: "timeout" appears as
            // "(timeout)".
            Window dialog = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Sub2 = Msg != "" ? "(" + Msg + ")" : ""
            };
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void ShowMaxSizeDialog()
        {
            Window dialog = new SingleCustomDialog
            {
                Title = "",
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = string.Format(Application.Current.Resources["dialog_content_post_max_files"].ToString(), MaxFileCount)
            };
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void ShowNoPostDialog()
        {
            Window dialog = new SingleCustomDialog
            {
                Title = "",
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["CreateMoment_NoPost"].ToString()
            };
            // Unlike the other dialogs here, this one takes its owner from
            // DialogUtil.FindOwnerWindow rather than this window.
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        private void ShowCusBan()
        {
            Window dialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["dialog_title_cus_ban"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["dialog_content_cus_ban"].ToString()
            };
            dialog.Owner = this;
            dialog.ShowDialog();
        }
    }
}
