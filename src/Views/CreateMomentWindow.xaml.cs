/*
 * Code-behind for a window that creates a new moment or edits an existing one (momentData set)
 * from text, picked images, videos and files. Picked files are processed on a thread-pool thread
 * into ImageList or FileList, and HandleImageView and HandleFileView then copy the first few
 * entries into numbered view-model slots. On submit, a new moment goes to CreateMoment. An edit is
 * reduced to a diff (added items, deleted object ids, changed text, room and receivers), and
 * DoEditNote routes that diff to one API call. A progress dialog is shown while background work
 * runs, and most keys are blocked until it is closed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
using LorraRex.Api;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using Microsoft.Win32;
using CommonUtil = LorraRex.Util.CommonUtil;
using ConstantUtil = LorraRex.Util.ConstantUtil;
using DataManager = LorraRex.Data.DataManager;
using ImageUtil = LorraRex.Util.ImageUtil;
using ServerConstant = LorraRex.Util.ServerConstant;
using Timer = System.Threading.Timer;

#nullable disable
namespace LorraRex.Views
{
  public partial class CreateMomentWindow : Window
  {
    /// <summary>
    /// Fills the expiry choices with fixed long values, 0 first. An edited moment whose ExpireTime
    /// is above the largest choice (2592000000) falls back to 0. The selection is set on the
    /// MsgSurviveComboBox control, not on the view-model property that holds the list.
    /// </summary>
    private void InitMsgSurviveComboBox()
    {
      this.viewModel.MsgSurviveComboBox = new CollectionView((IEnumerable) new List<long>()
      {
        0L,
        1800000L,
        3600000L,
        21600000L,
        43200000L,
        86400000L,
        172800000L,
        259200000L,
        432000000L,
        604800000L,
        1296000000L,
        2592000000L
      });
      if (this.momentData != null)
        this.MsgSurviveComboBox.SelectedValue = (object) (this.momentData.ExpireTime > 2592000000L ? 0L : this.momentData.ExpireTime);
      else
        this.MsgSurviveComboBox.SelectedValue = (object) 0L;
    }

    /// <summary>
    /// The primary screen uses SystemParameters.WorkArea, and any other screen uses the WpfScreen
    /// working area, so the height always excludes the taskbar area of the screen the window is on.
    /// </summary>
    private double GetScreenHeight()
    {
      WpfScreen screenFrom = WpfScreen.GetScreenFrom((Window) this);
      return screenFrom.IsPrimary ? SystemParameters.WorkArea.Height : screenFrom.WorkingArea.Height;
    }

    /// <summary>
    /// Escape always saves a draft and closes, even while the progress dialog is open. Ctrl+W does
    /// the same, but only when no progress dialog is open. Any other key is swallowed while the
    /// dialog is open, so F1–F5 cannot open other views during background work.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Escape)
      {
        this.ShowDraftWindow();
        this.Close();
      }
      else if (Keyboard.Modifiers.HasFlag((Enum) ModifierKeys.Control))
      {
        if (this.progressDialog != null)
          return;
        switch (e.Key)
        {
          case Key.W:
            this.ShowDraftWindow();
            this.Close();
            break;
        }
      }
      else if (this.progressDialog != null)
      {
        e.Handled = true;
      }
      else
      {
        switch (e.Key)
        {
          case Key.F1:
            e.Handled = true;
            // The argument 12 is passed to SettingWindow as it stands, and the dialog is modal to
            // the owning window.
            SettingWindow settingWindow = new SettingWindow(12);
            settingWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            settingWindow.Owner = DialogUtil.FindOwnerWindow((DependencyObject) this);
            settingWindow.ShowDialog();
            break;
          case Key.F2:
            e.Handled = true;
            MqttEvent.GetInstance().DispatchShowMoment(null);
            break;
          case Key.F3:
            e.Handled = true;
            MqttEvent.GetInstance().DispatchShowMe();
            break;
          case Key.F4:
            e.Handled = true;
            MqttEvent.GetInstance().DispatchShowSaveBox();
            break;
          case Key.F5:
            e.Handled = true;
            MqttEvent.GetInstance().DispatchShowKanban();
            break;
        }
      }
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
      this.ShowDraftWindow();
      this.Close();
    }

    /// <summary>
    /// Any exception from DragMove, such as the one thrown when the button is no longer pressed, is
    /// ignored.
    /// </summary>
    private void gridHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      try
      {
        if (e.ChangedButton != MouseButton.Left)
          return;
        this.DragMove();
      }
      catch (Exception ex)
      {
      }
    }

    /// <summary>
    /// Keeps the bottom edge inside the work area on each layout pass. For example, with Top 600,
    /// height 500 and work area 1000, Top becomes 500. A window taller than the screen gets a
    /// negative Top.
    /// </summary>
    protected override Size ArrangeOverride(Size arrangeBounds)
    {
      if (this.Top + arrangeBounds.Height > this.GetScreenHeight())
        this.Top = this.GetScreenHeight() - arrangeBounds.Height;
      return base.ArrangeOverride(arrangeBounds);
    }

    private void addFileBtn_Click(object sender, RoutedEventArgs e)
    {
      OpenFileDialog openFileDialog = new OpenFileDialog();
      openFileDialog.Multiselect = true;
      // ImgInput mode only allows images. Other modes add an mp4 filter only when the account
      // enables note album video.
      if (this.viewModel.Type.Equals(Constants.CreateMomentWindowType.ImgInput.ToString()))
        openFileDialog.Filter = "Image files (*.bmp, *.jpg, *.jpeg, *.gif, *.png)|*.bmp;*.jpg;*.jpeg;*.gif;*.png";
      else if (ConstantUtil.GetEnableNoteAlbumVideo(DataManager.GetInstance().GetAccount()))
        openFileDialog.Filter = "Video files (*.mp4)|*.mp4|Image files (*.bmp, *.jpg, *.jpeg, *.gif, *.png)|*.bmp;*.jpg;*.jpeg;*.gif;*.png";
      else
        openFileDialog.Filter = "Image files (*.bmp, *.jpg, *.jpeg, *.gif, *.png)|*.bmp;*.jpg;*.jpeg;*.gif;*.png";
      if (!openFileDialog.ShowDialog().GetValueOrDefault())
        return;
      // Rejects the selection when it alone, or together with the items already counted by
      // GetNewAddedCount, exceeds MaxFileCount. For example, with MaxFileCount 10, 4 counted and 7
      // picked, 11 exceeds 10, so no file is added.
      if (openFileDialog.FileNames.Length > this.MaxFileCount || openFileDialog.FileNames.Length + this.GetNewAddedCount() > this.MaxFileCount)
      {
        this.ShowMaxSizeDialog();
      }
      else
      {
        // The files are processed off the UI thread because image compression and video probing
        // can be slow. The progress dialog is shown right after queueing, and the finally block
        // queues its closing on the dispatcher.
        ThreadPool.QueueUserWorkItem((WaitCallback) (o =>
        {
          try
          {
            foreach (string filePath in openFileDialog.FileNames)
            {
              string fileName = CommonUtil.GetFileName(filePath);
              long length = new System.IO.FileInfo(filePath).Length;
              // LocalPath and OriImgPath both start as the picked file. For images, LocalPath is
              // then replaced with the compressed copy, so OriImgPath is the only reference to the
              // original.
              PostFileData postFileData = new PostFileData(0L, "", "", 0L, "", fileName, length, 0, 0, 0L, "", "");
              postFileData.LocalPath = filePath;
              postFileData.OriImgPath = filePath;
              if (CommonUtil.SimpleCheckFileIsImage(filePath))
              {
                int width;
                int height;
                string imageForPost = ImageUtil.CompressImageForPost(postFileData.LocalPath, 100L, out width, out height);
                postFileData.LocalPath = imageForPost;
                postFileData.ImageSize.Width = width;
                postFileData.ImageSize.Height = height;
                this.ImageList.Add(postFileData);
                if (this.viewModel.Type == Constants.CreateMomentWindowType.ImgInput.ToString())
                  ++this.viewModel.NewItemCount;
              }
              else if (CommonUtil.SimpleCheckFileIsVideo(filePath))
              {
                VideoConverter videoConverter = new VideoConverter();
                int width = 0;
                int height = 0;
                bool isHevc = false;
                // Only videos that pass the format check and are not HEVC can become image-list
                // entries with a compressed thumbnail. Any other video, a video without a
                // thumbnail file, or a non-media file is kept only in FileInput mode and otherwise
                // dropped.
                if (videoConverter.CheckVideoFormat(filePath, ref width, ref height, ref isHevc) && !isHevc)
                {
                  string localThumbPath = videoConverter.GetVideoThumbnail(filePath);
                  if (System.IO.File.Exists(localThumbPath))
                  {
                    string imageForPost = ImageUtil.CompressImageForPost(localThumbPath, 100L, out width, out height);
                    postFileData.LocalThumbPath = imageForPost;
                    postFileData.ImageSize.Width = width;
                    postFileData.ImageSize.Height = height;
                    this.ImageList.Add(postFileData);
                    if (this.viewModel.Type == Constants.CreateMomentWindowType.ImgInput.ToString())
                      ++this.viewModel.NewItemCount;
                  }
                  else if (this.viewModel.Type.Equals(Constants.CreateMomentWindowType.FileInput.ToString()))
                    this.FileList.Add(postFileData);
                }
                else if (this.viewModel.Type.Equals(Constants.CreateMomentWindowType.FileInput.ToString()))
                  this.FileList.Add(postFileData);
              }
              else if (this.viewModel.Type.Equals(Constants.CreateMomentWindowType.FileInput.ToString()))
                this.FileList.Add(postFileData);
            }
            // Both views are refreshed once after the whole batch rather than after each file.
            this.HandleImageView();
            this.HandleFileView();
          }
          finally
          {
            DispatcherUtil.BeginInvoke((Action) (() =>
            {
              // Skips the close when the dialog reference is already null.
              if (this.progressDialog == null)
                return;
              this.progressDialog.Close();
              this.progressDialog = (Window) null;
            }));
          }
        }));
        this.ShowProgressDialog();
      }
    }

    /// <summary>
    /// A new moment counts every item. When editing, only items whose LocalPath exists on disk are
    /// counted. Items loaded from the server have no local file, so they do not count toward
    /// MaxFileCount.
    /// </summary>
    private int GetNewAddedCount()
    {
      int newAddedCount = 0;
      if (this.momentData == null)
      {
        newAddedCount = this.FileList.Count + this.ImageList.Count;
      }
      else
      {
        foreach (PostFileData file in this.FileList)
        {
          if (file.LocalPath != null && System.IO.File.Exists(file.LocalPath))
            ++newAddedCount;
        }
        foreach (PostFileData image in this.ImageList)
        {
          if (image.LocalPath != null && System.IO.File.Exists(image.LocalPath))
            ++newAddedCount;
        }
      }
      return newAddedCount;
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      // Create path. ImgInput needs at least one image. Any other mode needs text or at least one
      // item. In ImgInput an empty text is replaced by DefaultAlbumName.
      if (this.momentData == null)
      {
        if (this.viewModel.Type.Equals(Constants.CreateMomentWindowType.ImgInput.ToString()) && this.ImageList.Count == 0)
          return;
        if (this.viewModel.EditMsg.Length == 0 && this.ImageList.Count == 0 && this.FileList.Count == 0)
          return;
        string content = this.viewModel.EditMsg;
        if (this.viewModel.Type.Equals(Constants.CreateMomentWindowType.ImgInput.ToString()) && content.Length == 0)
          content = this.viewModel.DefaultAlbumName;
        // Images are placed before files in the posted list.
        List<PostFileData> postFileDataList = new List<PostFileData>((IEnumerable<PostFileData>) this.ImageList);
        postFileDataList.AddRange((IEnumerable<PostFileData>) this.FileList);
        long selectedValue = (long) this.MsgSurviveComboBox.SelectedValue;
        string roomId = this.GetRoomId();
        JsonArray receivers = new JsonArray();
        // Receivers are sent only for the contact room. Every other room gets an empty array.
        if (roomId.Equals(Constants.MomentRoomId.ContactRoomId) && this.ReceiverList != null)
        {
          JsonArray jsonArray = new JsonArray();
          foreach (long receiver in this.ReceiverList)
          {
            jsonArray.Add((JsonNode) receiver);
          }
          receivers = jsonArray;
        }
        this.CreateMoment(content, this.ParseLinkData, postFileDataList, roomId, receivers, selectedValue);
      }
      else
      {
        string strB = this.viewModel.EditMsg;
        List<PostFileData> addList = this.GetAddList();
        List<string> deleteList = this.GetDeleteList();
        string roomId = this.GetRoomId();
        int roomChanged = !this.momentData.RoomId.Equals(roomId) ? 1 : 0;
        int receiversChanged = this.CheckReceiversChange() ? 1 : 0;
        string content = string.Equals(strB, this.momentData.Msg) ? (string) null : strB;
        JsonArray receivers = (JsonArray) null;
        if (receiversChanged != 0)
        {
          JsonArray jsonArray = new JsonArray();
          foreach (long receiver in this.ReceiverList)
          {
            jsonArray.Add((JsonNode) receiver);
          }
          receivers = jsonArray;
        }
        if (content == null && addList.Count == 0 && deleteList.Count == 0 && roomChanged == 0 && receiversChanged == 0)
          return;
        // More than 1000 images and files in total shows the post_msg_limit_error resource text
        // and sends no edit.
        if (this.ImageList.Count + this.FileList.Count > 1000)
          this.ShowServiceErrorDialog(Application.Current.Resources[(object) "post_msg_limit_error"].ToString());
        else
          this.DoEditNote(this.momentData, addList, deleteList, content, this.ParseLinkData, roomChanged != 0 ? roomId : (string) null, receivers);
      }
    }

    /// <summary>
    /// Picks one API call on a thread-pool thread from the diff built by Button_Click. FileInput
    /// gives precedence to adds, then deletes, then a plain edit. Other types give precedence to
    /// deletes, then text, room or receiver edits, and otherwise only adds files. The add list,
    /// content, room and receivers are passed along so a single call can carry the other changes.
    /// </summary>
    private void DoEditNote(
      MomentData momentData,
      List<PostFileData> addList,
      List<string> deleteList,
      string content,
      UrlLinkData parseLinkData,
      string roomId,
      JsonArray receivers)
    {
      ThreadPool.QueueUserWorkItem((WaitCallback) (o =>
      {
        if (this.viewModel.Type == Constants.CreateMomentWindowType.FileInput.ToString())
        {
          if (addList.Count > 0)
            this.AddPostFiles(momentData, addList, deleteList, content, parseLinkData, roomId, receivers);
          else if (deleteList.Count > 0)
            this.DeletePostFiles(momentData, deleteList, content, parseLinkData, roomId, receivers, false);
          else
            this.EditPost(momentData, content, parseLinkData, roomId, receivers, false);
        }
        else if (deleteList.Count > 0)
          this.DeleteNoteFiles(momentData, addList, deleteList, content, parseLinkData, roomId, receivers);
        else if (content != null || roomId != null || receivers != null)
          this.EditNote(momentData, addList, content, parseLinkData, roomId, receivers);
        else
          this.AddNoteFiles(momentData, addList);
      }));
      this.ShowProgressDialog();
    }

    /// <summary>
    /// Editing a moment that is not in a moment room never reports a change. Otherwise a change is
    /// reported only for the contact room with ReceiverList set: either when the counts differ or
    /// Receivers is null, or when an entry of Receivers is missing from ReceiverList. For example,
    /// Receivers [1,2] and ReceiverList [2,3] differ because 1 is missing.
    /// </summary>
    private bool CheckReceiversChange()
    {
      if (this.momentData != null && !CommonUtil.IsMomentRoomId(this.momentData.RoomId))
        return false;
      bool changed = false;
      if (this.GetRoomId().Equals(Constants.MomentRoomId.ContactRoomId) && this.ReceiverList != null)
      {
        if (this.Receivers != null && this.Receivers.Count == this.ReceiverList.Count)
        {
          for (int index = 0; index < this.Receivers.Count; ++index)
          {
            long receiver = (long) this.Receivers[index];
            if (!this.ReceiverList.Contains(receiver))
            {
              changed = true;
              break;
            }
          }
        }
        else
          changed = true;
      }
      return changed;
    }

    /// <summary>
    /// Object ids of the original moment's images and files that are no longer in the current
    /// lists. These are the items the user removed.
    /// </summary>
    private List<string> GetDeleteList()
    {
      List<string> deleteList = new List<string>();
      foreach (PostFileData image in this.momentData.ImageList)
      {
        if (!this.ExistsInList(this.ImageList, image.ObjectId))
          deleteList.Add(image.ObjectId);
      }
      foreach (PostFileData file in this.momentData.FileList)
      {
        if (!this.ExistsInList(this.FileList, file.ObjectId))
          deleteList.Add(file.ObjectId);
      }
      return deleteList;
    }

    /// <summary>
    /// Linear search by ObjectId, so each call costs the length of the list.
    /// </summary>
    private bool ExistsInList(List<PostFileData> list, string objectId)
    {
      bool exists = false;
      foreach (PostFileData postFileData in list)
      {
        if (postFileData.ObjectId.Equals(objectId))
        {
          exists = true;
          break;
        }
      }
      return exists;
    }

    /// <summary>
    /// Items with an existing local file are treated as new uploads. Images come before files.
    /// </summary>
    private List<PostFileData> GetAddList()
    {
      List<PostFileData> addList = new List<PostFileData>();
      foreach (PostFileData image in this.ImageList)
      {
        if (image.LocalPath != null && System.IO.File.Exists(image.LocalPath))
          addList.Add(image);
      }
      foreach (PostFileData file in this.FileList)
      {
        if (file.LocalPath != null && System.IO.File.Exists(file.LocalPath))
          addList.Add(file);
      }
      return addList;
    }

    /// <summary>
    /// A room that is not a moment room is returned unchanged. Otherwise the id is chosen by
    /// comparing the PublicSetting text with localized resource strings, and ContactRoomId is used
    /// when no text matches.
    /// </summary>
    private string GetRoomId()
    {
      if (!CommonUtil.IsMomentRoomId(this.RoomId))
        return this.RoomId;
      string roomId = Constants.MomentRoomId.ContactRoomId;
      // the texts SetPublishSetting shows for each moment room
      if (this.viewModel.PublicSetting.Equals(Application.Current.Resources[(object) "PublicSettingReceiverSpecific"].ToString()))
        roomId = Constants.ROOM_ID_SPECIFIC;
      else if (this.viewModel.PublicSetting.Equals(Application.Current.Resources[(object) "PublicSettingFriend"].ToString()))
        roomId = Constants.ROOM_ID_MOMENT_FRIENDS;
      else if (this.viewModel.PublicSetting.Equals(Application.Current.Resources[(object) "PublicSettingPublic"].ToString()))
        roomId = Constants.ROOM_ID_MOMENT_PUBLIC;
      else if (this.viewModel.PublicSetting.Equals(Application.Current.Resources[(object) "PublicSettingPrivate"].ToString()))
        roomId = Constants.ROOM_ID_MOMENT_PRIVATE;
      return roomId;
    }

    /// <summary>
    /// Only three file slots exist. HasMoreFile signals that more than three files are attached.
    /// </summary>
    private void HandleFileView()
    {
      for (int i = 0; i < 3; ++i)
        this.SetFileView(i, this.FileList);
      this.viewModel.HasMoreFile = this.FileList.Count > 3;
    }

    /// <summary>
    /// An empty slot clears only the file name. The size text of that slot keeps its earlier value.
    /// </summary>
    private void SetFileView(int i, List<PostFileData> fileList)
    {
      switch (i)
      {
        case 0:
          if (fileList.Count > i)
          {
            this.viewModel.File1 = fileList[i].FileName;
            this.viewModel.FileSize1 = CommonUtil.GetFileSizeString(fileList[i].Size);
            break;
          }
          this.viewModel.File1 = "";
          break;
        case 1:
          if (fileList.Count > i)
          {
            this.viewModel.File2 = fileList[i].FileName;
            this.viewModel.FileSize2 = CommonUtil.GetFileSizeString(fileList[i].Size);
            break;
          }
          this.viewModel.File2 = "";
          break;
        case 2:
          if (fileList.Count > i)
          {
            this.viewModel.File3 = fileList[i].FileName;
            this.viewModel.FileSize3 = CommonUtil.GetFileSizeString(fileList[i].Size);
            break;
          }
          this.viewModel.File3 = "";
          break;
      }
    }

    /// <summary>
    /// Five preview slots are filled, and the rest are shown as a capped counter. For example, 8
    /// images give "+3" and 150 images give "+99".
    /// </summary>
    private void HandleImageView(bool countItems = false)
    {
      for (int i = 0; i < 5; ++i)
        this.SetImageUrl(i, this.ImageList);
      this.viewModel.SetImagePanel(this.ImageList);
      this.viewModel.ImageMoreCount = this.ImageList.Count > 5 ? "+" + Math.Min(this.ImageList.Count - 5, 99).ToString() : "";
      if (!this.viewModel.Type.Equals(Constants.CreateMomentWindowType.ImgInput.ToString()))
        return;
      // The count text exists only in ImgInput mode. For a new moment both placeholders get the
      // image count. When editing, countItems recomputes NewItemCount as the images with an empty
      // ObjectId, which have not been uploaded yet.
      if (this.ImageList.Count > 0)
      {
        if (this.momentData == null)
        {
          this.viewModel.TxtItemCount = string.Format(Application.Current.Resources[(object) "ja_m_d_latestfile_count_tip_text"].ToString(), (object) this.ImageList.Count, (object) this.ImageList.Count);
        }
        else
        {
          if (countItems)
            this.viewModel.NewItemCount = this.ImageList.Where<PostFileData>((Func<PostFileData, bool>) (x => x.ObjectId == "")).Count<PostFileData>();
          this.viewModel.TxtItemCount = string.Format(Application.Current.Resources[(object) "ja_m_d_latestfile_count_tip_text"].ToString(), (object) this.viewModel.NewItemCount, (object) this.ImageList.Count);
        }
      }
      else
        this.viewModel.TxtItemCount = "";
    }

    private void SetImageUrl(int i, List<PostFileData> imageList)
    {
      switch (i)
      {
        case 0:
          this.viewModel.Image1 = this.GetImageUrl(i, imageList);
          this.viewModel.IsVideo1 = this.GetImageIsVideo(i, imageList);
          break;
        case 1:
          this.viewModel.Image2 = this.GetImageUrl(i, imageList);
          this.viewModel.IsVideo2 = this.GetImageIsVideo(i, imageList);
          break;
        case 2:
          this.viewModel.Image3 = this.GetImageUrl(i, imageList);
          this.viewModel.IsVideo3 = this.GetImageIsVideo(i, imageList);
          break;
        case 3:
          this.viewModel.Image4 = this.GetImageUrl(i, imageList);
          this.viewModel.IsVideo4 = this.GetImageIsVideo(i, imageList);
          break;
        case 4:
          this.viewModel.Image5 = this.GetImageUrl(i, imageList);
          this.viewModel.IsVideo5 = this.GetImageIsVideo(i, imageList);
          break;
      }
    }

    /// <summary>
    /// Tries the local thumbnail first, then the local file, then server data. With no ZipPassword
    /// the result is a remote URL built from the note domain, the creator id and the thumbnail
    /// object id, or the object id when there is no thumbnail. With a password, a cached local file
    /// is used only when it exists and is not empty. Otherwise DownloadPostImage is started and an
    /// empty string is returned for now. A cached thumbnail path carries an ".enc" suffix.
    /// </summary>
    private string GetImageUrl(int i, List<PostFileData> imageList)
    {
      string imageUrl = "";
      if (imageList.Count > i)
      {
        if (imageList[i].LocalThumbPath != null && System.IO.File.Exists(imageList[i].LocalThumbPath))
          imageUrl = imageList[i].LocalThumbPath;
        else if (imageList[i].LocalPath != null && System.IO.File.Exists(imageList[i].LocalPath))
          imageUrl = imageList[i].LocalPath;
        else if (this.momentData != null)
        {
          if (this.momentData.ZipPassword.Equals(string.Empty))
            imageUrl = ServerConstant.GetPresistenceNoteDomain() + this.momentData.CreatorId.ToString() + "/" + (imageList[i].ThumbObjId.Equals("") ? imageList[i].ObjectId : imageList[i].ThumbObjId);
          else if (imageList[i].ThumbObjId.Equals(""))
          {
            string postFilePath = DataManager.GetInstance().GetPostFilePath(imageList[i].ObjectId, imageList[i].FileName);
            if (System.IO.File.Exists(postFilePath) && new System.IO.FileInfo(postFilePath).Length > 0L)
              imageUrl = postFilePath;
            else
              this.DownloadPostImage(this.momentData.CreatorId, this.momentData.ZipPassword, postFilePath, imageList[i], imageList, i);
          }
          else
          {
            string path = DataManager.GetInstance().GetPostFilePath(imageList[i].ThumbObjId, imageList[i].FileName) + ".enc";
            if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 0L)
              imageUrl = path;
            else
              this.DownloadPostImage(this.momentData.CreatorId, this.momentData.ZipPassword, path, imageList[i], imageList, i);
          }
        }
      }
      return imageUrl;
    }

    /// <summary>
    /// A local item counts as a video when it has a local thumbnail path. A server item counts as a
    /// video when it has a thumbnail object id. An item with neither is not a video.
    /// </summary>
    private bool GetImageIsVideo(int i, List<PostFileData> imageList)
    {
      bool support = false;
      if (imageList.Count > i)
      {
        if (imageList[i].LocalPath != null && System.IO.File.Exists(imageList[i].LocalPath))
          support = imageList[i].LocalThumbPath != null && imageList[i].LocalThumbPath.Length > 0;
        else if (this.momentData != null)
          support = imageList[i].ThumbObjId.Length > 0;
      }
      return support;
    }
  }
}
