/*
 * Manages the post editor's attachments, audience setting, link preview and saved draft. Dropped
 * or restored files are sorted into ImageList (images, and videos that pass the format check and
 * yield a thumbnail, stored with compressed copies) or FileList, and both lists are then redrawn
 * through HandleImageView and HandleFileView. Each text change restarts a one-second debounced
 * background parse, and its result reaches the view model through the dispatcher. Drafts are
 * stored as JSON under a key built from the room, restored on a thread pool thread while a
 * progress dialog shows, and ShowDraftWindow offers to save one for a diary in create mode. Album
 * MQTT events can remove selected photos or close the window.
 */
#nullable disable

using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Properties;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using static LorraRex.Mqtt.Event.MqttEvent;

namespace LorraRex.Views
{
    public partial class CreateMomentWindow : Window
    {
        // 이미지 리스트 편집 화면
        private void ShowImageListDialog(List<PostFileData> imageList, string zipPassword)
        {
            MomentImageListDialog momentImageListDialog;
            // The dialog gets the very list passed in, and the code below reads that same instance
            // after the modal dialog returns, so any edits are expected to appear in it. Callers
            // pass a copy, which keeps ImageList untouched until the assignment below.
            momentImageListDialog = new MomentImageListDialog(imageList, zipPassword, true, viewModel.Type);
            momentImageListDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            momentImageListDialog.Owner = DialogUtil.FindOwnerWindow(this);
            momentImageListDialog.ShowDialog();
            // An empty list leaves ImageList and the view unchanged. A list whose first element is
            // null is taken as a request to clear every image. Any other list replaces ImageList
            // wholesale.
            if (imageList.Count > 0)
            {
                if (imageList[0] == null)
                {
                    ImageList.Clear();
                    
                }
                else
                {
                    ImageList = imageList;
                }
                HandleImageView(true); // 파일 목록 등록
            }
        }

        // 공개 설정 팝업창 여닫는 함수
        private void PublicSettingMenu(object sender, RoutedEventArgs e)
        {
            // AlreadyPopup records whether the popup was opened here, so repeated clicks on the
            // same button alternate between opening and closing it.
            if(AlreadyPopup)
            {
                PublicSettingPopup.IsOpen = false;
                AlreadyPopup = false;
            }
            else
            {
                // The popup is found by name from the clicked button's name scope and kept in a
                // field, so the item click handler can close it later without looking it up again.
                PublicSettingPopup = (sender as Button).FindName("PublicSettingMenu") as Popup;
                PublicSettingPopup.IsOpen = true;
                AlreadyPopup = true;
            }
        }

        //  팝업윈도우의 메뉴 아이템 클릭 핸들러
        private void PublicSettingItem_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            // The button's Uid carries the room id that selects the audience. The specific-friends
            // id opens a picker instead of applying the setting at once, and the label changes
            // only if the picker returns receivers.
            string uid = button.Uid;
            if (uid.Equals(Constants.ROOM_ID_SPECIFIC))
            {
                PublicSettingPopup.IsOpen = false;
                AlreadyPopup = true;
                ShowSpecificFriendsDialog();
            }
            else
            {
                SetPublishSetting(uid);
                PublicSettingPopup.IsOpen = false;
                AlreadyPopup = true;
            }
        }

        // 공개설정
        private void SetPublishSetting(string roomId)
        {
            // Maps a room id to its localized label from the application resources. Any id not
            // listed falls back to the public label, the same as ROOM_ID_MOMENT_PUBLIC.
            switch (roomId)
            {
                case Constants.ROOM_ID_MOMENT_PUBLIC:
                    viewModel.PublicSetting = Application.Current.Resources["PublicSettingPublic"].ToString();
                    break;
                case Constants.ROOM_ID_MOMENT_FRIENDS:
                    viewModel.PublicSetting = Application.Current.Resources["PublicSettingFriend"].ToString();
                    break;
                case Constants.ROOM_ID_MOMENT_PRIVATE:
                    viewModel.PublicSetting = Application.Current.Resources["PublicSettingPrivate"].ToString();
                    break;
                case Constants.ROOM_ID_SPECIFIC:
                    viewModel.PublicSetting = Application.Current.Resources["PublicSettingReceiverSpecific"].ToString();
                    break;

                default:
                    viewModel.PublicSetting = Application.Current.Resources["PublicSettingPublic"].ToString();
                    break;
            }
        }

        // 특정 친구에게에게만 다이얼로그 띄움
        private void ShowSpecificFriendsDialog()
        {
            // ReceiverList is built only once. When editing a post already limited to specific
            // friends, it is seeded from Receivers. If Receivers has not been loaded, GetReceivers
            // is called and this method returns without opening the dialog. In every other case it
            // starts empty.
            if (ReceiverList == null)
            {
                if (momentData != null && momentData.RoomId.Equals(Constants.ROOM_ID_SPECIFIC))
                {
                    if (Receivers == null)
                    {
                        GetReceivers(momentData.NoteId, true);
                        return;
                    }
                    else
                    {
                        ReceiverList = new List<long>();
                        for (int i = 0; i < Receivers.Count; i++)
                        {
                            // Each entry of Receivers is cast to long, so every entry must hold a
                            // value that can be unboxed as long, or the cast throws.
                            ReceiverList.Add((long)Receivers[i]);
                        }
                    }
                }
                else
                {
                    ReceiverList = new List<long>();
                }
            }
            // The dialog works on a copy. ReceiverList changes only when a non-empty list comes
            // back, so closing the picker with an empty list keeps the previous receivers.
            var receiverList = new List<long>(ReceiverList);
            SpecificFriends specificFriends = new SpecificFriends(receiverList);
            specificFriends.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            specificFriends.Owner = DialogUtil.FindOwnerWindow(this);
            specificFriends.ShowDialog();
            if (receiverList.Count > 0)
            {
                // The first element of the returned list is dropped before the rest is stored as
                // the receivers. For example, a returned [x, 5, 9] is saved as [5, 9].
                receiverList.RemoveAt(0);
                ReceiverList = receiverList;
                SetPublishSetting(Constants.ROOM_ID_SPECIFIC);
            }
        }

        // 이미지 뷰 꺠짐
        private void Image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
        }


        private void editMsg_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every text change cancels any pending parse and schedules a new one, so the parse
            // only goes ahead once the text has been left alone for a second.
            StartParseLink();
        }

        //링크 프리뷰
        private void PreviewUrlImage_ImageFailed(object sender, System.Windows.ExceptionRoutedEventArgs e)
        {
            // The flag stays set until a new preview is applied or the preview is cleared, and
            // both of those reset it to false.
            viewModel.PreviewUrlImageFailed = true;
        }

        public void StartParseLink()
        {
            // The previous token is cancelled first. A thread still waiting on it wakes at once
            // and returns, so at most the latest thread gets past the wait.
            CancelParseLink();

            _parseLinkCts = new CancellationTokenSource();
            var ct = _parseLinkCts.Token;

            // The thread is a background thread, so a pending parse does not keep the process
            // alive after the window and app close.
            ParseLinkThread = new Thread(() => ParseLink(ct));
            ParseLinkThread.IsBackground = true;
            ParseLinkThread.Start();
        }

        public void CancelParseLink()
        {
            // Cancellation signals the token's wait handle, which ends the one-second wait in
            // ParseLink early. Clearing the fields is what lets StartParseLink treat the next call
            // as a fresh start.
            _parseLinkCts?.Cancel();
            _parseLinkCts = null;
            ParseLinkThread = null;
        }

        private void ParseLink(CancellationToken ct)
        {
            try
            {
                // 게시글 내용 변경 후 1초간 대기
                ct.WaitHandle.WaitOne(1000);
                // The wait returns either after a full second or as soon as the token is
                // cancelled. Only an uncancelled wait goes on to parse.
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                // 내용에서 링크 파싱
                List<string> linkList = CommonUtil.ParseUrlLink(viewModel.EditMsg);
                // Only the last link in the text is previewed. It is fetched only when it differs
                // from the link last fetched and from the one the user dismissed. For example,
                // with text "a.com b.com" after b.com was already parsed, nothing is refetched and
                // the preview is only checked for removal.
                if (linkList.Count != 0 && linkList[linkList.Count - 1].Equals(ParsingUrl) == false && linkList[linkList.Count - 1].Equals(CanceledUrl) == false)
                {
                    // 먼가 바껴서 다시 파싱을 시작해야 할때
                    ParsingUrl = linkList[linkList.Count - 1];
                    // ParsingUrl is set before the fetch and is not reset when the result is null,
                    // so a link that yields no data is not retried until a different last link
                    // appears.
                    UrlLinkData data = ParseLinkUtil.GetInstance().ParsePostLink(ParsingUrl);
                    if (data != null)
                    {
                        // The fetch runs on this worker thread, while applying the result touches
                        // bound view-model properties and so is marshalled to the UI thread.
                        DispatcherUtil.BeginInvoke(new Action(() => {
                            SetUrlLinkView(data);
                        }));                        
                    }
                }
                else
                {
                    // 모든 링크 중에 파싱된 링크가 없다면 링크 프리뷰를 없애준다.
                    CheckCurrentParseLink(linkList);
                }
            }
            catch (Exception ex)
            {
            }
        }

        // 현재 파싱된 링크가 없으면 링크 프리뷰를 지워줌.
        private void CheckCurrentParseLink(List<string> linkList)
        {
            try
            {
                // The current preview is kept as long as its URL still appears anywhere in the
                // text, even if it is no longer the last link.
                if(ParseLinkData != null)
                {
                    string parseLinkUrl = ParseLinkData.PreviewUrl;
                    for (int i = linkList.Count - 1; i >= 0; i--)
                    {
                        if (parseLinkUrl.Equals(linkList[i]))
                        {
                            return;
                        }
                    }

                    // The clear is queued on the UI thread. Before clearing, it checks again that
                    // the preview is still the same URL, so a new preview applied in the meantime
                    // is not wiped out.
                    DispatcherUtil.BeginInvoke(new Action(() => {
                        if (ParseLinkData != null && ParseLinkData.PreviewUrl.Equals(parseLinkUrl))
                        {
                            ParseLinkData = null;
                            viewModel.PreviewUrlTitle = "";
                            viewModel.PreviewUrlDesc = "";
                            viewModel.PreviewUrlImage = "";
                            viewModel.PreviewUrlImageFailed = false;
                        }
                    }));
                }
            }
            catch (Exception ex)
            {

            }
        }

        private void SetUrlLinkView(UrlLinkData urlLinkData)
        {
            // A result with an empty title is ignored and leaves any existing preview in place.
            if (urlLinkData.PreviewTitle.Length > 0)
            {
                ParseLinkData = urlLinkData;
                viewModel.PreviewUrlTitle = urlLinkData.PreviewTitle;
                viewModel.PreviewUrlDesc = urlLinkData.PreviewDesc;
                viewModel.PreviewUrlImage = urlLinkData.PreviewImgUrl;
                viewModel.PreviewUrlImageFailed = false;
            }
        }

        // 링크 프리뷰 init
        private void PreviewCancel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ParseLinkData != null)
            {
                // Remembering the dismissed URL stops ParseLink from showing it again while it
                // stays the last link in the text. Typing a different last link clears that block
                // only for the new link.
                CanceledUrl = ParseLinkData.PreviewUrl;
            }
            ParseLinkData = null;
            viewModel.PreviewUrlTitle = "";
            viewModel.PreviewUrlDesc = "";
            viewModel.PreviewUrlImage = "";
            viewModel.PreviewUrlImageFailed = false;
        }

        // 드래그앤드랍으로 파일 담기
        private void Main_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // The whole drop is refused if it would push the total past MaxFileCount, counting
                // the files already added. For example, with a limit of 10 and 3 already added,
                // dropping 8 shows the dialog and adds nothing.
                if (files.Length > MaxFileCount || files.Length + GetNewAddedCount() > MaxFileCount)
                {
                    ShowMaxSizeDialog();
                    return;
                }

                foreach (var file in files)
                {
                    string fileName = CommonUtil.GetFileName(file);
                    FileInfo fileInfo = new FileInfo(file);
                    long fileSize = fileInfo.Length;

                    // 원본 파일을 담아서 post generate 할때 URL 변환 해주도록 한다.
                    PostFileData postFileData = new PostFileData(0, "", "", 0, "", fileName, fileSize, 0, 0, 0, "", "");
                    postFileData.LocalPath = file;

                    // 사진이라면 리사이징 해서 파일 모델 ImageList에 담는다.
                    if (CommonUtil.SimpleCheckFileIsImage(file))
                    {
                        int width, height;
                        // Images are compressed for posting. LocalPath then points at the
                        // compressed copy, and the reported width and height are those of that
                        // copy.
                        string compressFile = ImageUtil.CompressImageForPost(postFileData.LocalPath, 100, out width, out height);
                        postFileData.LocalPath = compressFile;
                        postFileData.ImageSize.Width = width;
                        postFileData.ImageSize.Height = height;
                        
                        ImageList.Add(postFileData);
                        // NewItemCount is raised only for moment posts and only for entries put in
                        // ImageList. Ordinary files do not change it.
                        if (viewModel.Type == Constants.POST_TYPE_MOMENT)
                        {
                            viewModel.NewItemCount = viewModel.NewItemCount + 1;
                        }
                    }
                    else if (CommonUtil.SimpleCheckFileIsVideo(file))
                    {
                        VideoConverter videoConverter = new VideoConverter();
                        int width = 0;
                        int height = 0;
                        bool isSmallSize = false;
                        // A video is shown with the images only if its format passes the check, it
                        // is not flagged as small, and a thumbnail file actually exists. Every
                        // other video is treated as a plain file.
                        if (videoConverter.CheckVideoFormat(file, ref width, ref height, ref isSmallSize) && !isSmallSize)
                        {
                            string thumbPath = videoConverter.GetVideoThumbnail(file);
                            if (System.IO.File.Exists(thumbPath))
                            {
                                // 임시 파일을 압축.
                                string compressFile = ImageUtil.CompressImageForPost(thumbPath, 100, out width, out height);
                                // For videos, LocalPath stays on the original video file. Only the
                                // compressed thumbnail is stored, as LocalThumbPath, and its size
                                // becomes the entry's image size.
                                postFileData.LocalThumbPath = compressFile;
                                postFileData.ImageSize.Width = width;
                                postFileData.ImageSize.Height = height;

                                ImageList.Add(postFileData);
                                if (viewModel.Type == Constants.POST_TYPE_MOMENT)
                                {
                                    viewModel.NewItemCount = viewModel.NewItemCount + 1;
                                }
                            }
                            else
                            {
                                FileList.Add(postFileData);
                            }
                        }
                        else
                        {
                            FileList.Add(postFileData);
                        }
                    }
                    else
                    {
                        // 사진+비디오가 아닌 그냥 파일.
                        FileList.Add(postFileData);
                    }
                }

                // ImageList, FIleList를 나뉘어서 처리
                HandleImageView(false); // 파일 목록 등록
                // The two views are refreshed once after the whole drop, not once per file.
                HandleFileView(); // 파일 목록 등록
            }
        }

        // 편집화면 켜기
        private void EditAll_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // A copy is passed so the dialog's edits reach ImageList only through the assignment
            // in ShowImageListDialog. An empty password is used when no existing moment is being
            // edited.
            ShowImageListDialog(new List<PostFileData>(this.ImageList), momentData == null ? "" : momentData.ZipPassword);
        }


        private void OnAlbumAction(MqttEventFrom from, MqttActionType action, string identify, Object value)
        {
            // Events are acted on only when they come from the album and carry this editor's
            // identifier. Events for other albums are ignored.
            if(from == MqttEventFrom.Album && identify == viewModel.Identify)
            {
                if (action == MqttActionType.DeleteAlbum)
                {
                    this.Close();
                }
                else if (action == MqttActionType.DeletePhoto)
                {
                    if (value == null)
                    {
                        return;
                    }

                    try
                    {
                        // 삭제 항목을 내 선택리스트에서 찾아서 삭제
                        List<PostFileData> removeList = value as List<PostFileData>;
                        if (removeList.Count > 0)
                        {
                            // Each removed item deletes at most one matching entry. The break
                            // after Remove stops the inner loop, since carrying on enumerating a
                            // list after removing from it would throw.
                            foreach (PostFileData removedData in (value as List<PostFileData>))
                            {
                                foreach (PostFileData data in this.ImageList)
                                {
                                    if (removedData == data)
                                    {
                                        this.ImageList.Remove(data);
                                        break;
                                    }
                                }
                            }
                            // The view is refreshed once after all removals, and only when the
                            // event listed at least one item.
                            HandleImageView(false);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void SaveDraft()
        {
            try
            {
                JsonObject json = new JsonObject();
                JsonArray jArr = new JsonArray();
                // Only each attachment's original path is stored, images first and then files. A
                // restore rebuilds everything else, such as compressed copies and sizes, from
                // those paths.
                foreach (PostFileData data in ImageList.Concat(FileList))
                {
                    JsonObject jObj = new JsonObject { { "originimgpath", data.OriImgPath } };
                    jArr.Add(jObj);
                }
                if (jArr.Count > 0)
                {
                    json.Add("filelist", jArr);
                }

                if (viewModel.EditMsg != "")
                {
                    json.Add("content", viewModel.EditMsg);
                }

                // The timestamp is added only after the emptiness check, so a time stamp alone
                // never produces a draft.
                if (json.Count > 0)
                {
                    
                    json.Add("time", TimeUtil.GetCurrentMilliseconds());
                    // The storage key is ROOM_ID_MOMENT_PUBLIC for moment posts. Otherwise it is
                    // POST_PREFIX plus the room id with each '-' turned into '_', for example
                    // "ab-cd" becomes POST_PREFIX + "ab_cd".
                    DBManager.GetInstance().SetDraft(false, (viewModel.IsMomentPost)? Constants.ROOM_ID_MOMENT_PUBLIC: Constants.POST_PREFIX + RoomId.Replace('-', '_'), json.ToString());
                }
                else
                {
                    // When there is nothing to save, a stored draft is deleted only if one was
                    // loaded into the view model.
                    if(viewModel.Draft != null && viewModel.Draft.Count > 0)
                    {
                        DBManager.GetInstance().DeleteDraft((viewModel.IsMomentPost) ? Constants.ROOM_ID_MOMENT_PUBLIC : Constants.POST_PREFIX + RoomId.Replace('-', '_'));
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        private void HandleDraft()
        {
            // The restore runs on a thread pool thread because each image and video thumbnail is
            // compressed. The progress dialog is queued on the dispatcher after the work item is
            // queued.
            ThreadPool.QueueUserWorkItem(o => {
                try
                {
                    viewModel.EditMsg = CommonUtil.GetStringFromJson(viewModel.Draft, "content", "");
                    // The file list is read as a JSON string and parsed into an array. A missing
                    // key leaves an empty array, so the loop does nothing.
                    string filelist = CommonUtil.GetStringFromJson(viewModel.Draft, "filelist", "");
                    JsonArray fileArray = new JsonArray();
                    if (filelist != "")
                    {
                        fileArray = JsonNode.Parse(filelist) as JsonArray;
                    }

                    // The loop walks backwards so that RemoveAt(i) only shifts entries that have
                    // already been visited.
                    for (int i = fileArray.Count - 1; i >= 0; i--)
                    {
                        try
                        {
                            string path = CommonUtil.GetStringFromJson(fileArray[i] as JsonObject, "originimgpath", "");
                            if (path != "")
                            {
                                if (File.Exists(path))
                                {
                                    string fileName = CommonUtil.GetFileName(path);
                                    FileInfo fileInfo = new FileInfo(path);
                                    long fileSize = fileInfo.Length;

                                    // 원본 파일을 담아서 post generate 할때 URL 변환 해주도록 한다.
                                    PostFileData postFileData = new PostFileData(0, "", "", 0, "", fileName, fileSize, 0, 0, 0, "", "");
                                    postFileData.LocalPath = path;
                                    // Both paths start on the original file. LocalPath may then be
                                    // replaced by a compressed copy, while OriImgPath keeps the
                                    // original for the next SaveDraft.
                                    postFileData.OriImgPath = path;

                                    // 사진이라면 리사이징 해서 파일 모델 ImageList에 담는다.
                                    if (CommonUtil.SimpleCheckFileIsImage(path))
                                    {
                                        int width, height;
                                        string compressFile = ImageUtil.CompressImageForPost(postFileData.LocalPath, 100, out width, out height);
                                        postFileData.LocalPath = compressFile;
                                        postFileData.ImageSize.Width = width;
                                        postFileData.ImageSize.Height = height;
                                        ImageList.Add(postFileData);
                                    }
                                    else if (CommonUtil.SimpleCheckFileIsVideo(path))
                                    {
                                        VideoConverter videoConverter = new VideoConverter();
                                        int width = 0;
                                        int height = 0;
                                        bool isSmallSize = false;
                                        if (videoConverter.CheckVideoFormat(path, ref width, ref height, ref isSmallSize) && !isSmallSize)
                                        {
                                            string thumbPath = videoConverter.GetVideoThumbnail(path);
                                            if (File.Exists(thumbPath))
                                            {
                                                // 임시 파일을 압축.
                                                string compressFile = ImageUtil.CompressImageForPost(thumbPath, 100, out width, out height);
                                                postFileData.LocalThumbPath = compressFile;
                                                postFileData.ImageSize.Width = width;
                                                postFileData.ImageSize.Height = height;
                                                ImageList.Add(postFileData);
                                            }
                                            else
                                            {
                                                FileList.Add(postFileData);
                                            }
                                        }
                                        else
                                        {
                                            FileList.Add(postFileData);
                                        }
                                    }
                                    else
                                    {
                                        // 사진+비디오가 아닌 그냥 파일.
                                        FileList.Add(postFileData);
                                    }
                                }
                                else
                                {
                                    // Entries whose file no longer exists, or that have no path,
                                    // are dropped from the array, which is later written back to
                                    // the draft.
                                    fileArray.RemoveAt(i);
                                }
                            }
                            else
                            {
                                fileArray.RemoveAt(i);
                            }
                        }
                        catch (Exception e)
                        {
                            // Any failure on one entry deletes the stored draft and ends the
                            // restore. The finally block runs too, and its null check makes
                            // closing the progress dialog twice harmless.
                            DBManager.GetInstance().DeleteDraft((viewModel.IsMomentPost) ? Constants.ROOM_ID_MOMENT_PUBLIC : Constants.POST_PREFIX + GetRoomId().Replace('-', '_'));
                            DispatcherUtil.BeginInvoke(new Action(() => {
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                    progressDialog = null;
                                }
                            }));
                            return;
                        }
                    }
                    
                    if (fileArray.Count > 0)
                    {
                        // The pruned array is written back as a string, the same form it was read
                        // in, so later checks see only the files that still exist.
                        viewModel.Draft["filelist"] = fileArray.ToString();
                        // ImageList, FIleList를 나뉘어서 처리
                        HandleImageView(false); // 파일 목록 등록
                        HandleFileView(); // 파일 목록 등록
                    }
                    else
                    {
                        // When no file survives, the key is removed so the draft holds no empty
                        // file list.
                        viewModel.Draft.Remove("filelist");
                    }
                }
                finally
                {
                    // The progress dialog is closed on the UI thread whether the restore succeeded
                    // or not.
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                            progressDialog = null;
                        }
                    }));
                }
            });
            DispatcherUtil.BeginInvoke(new Action(() => {
                ShowProgressDialog();
            }));            
        }

        // 사진 파일 초기화, 텍스트 초기화
        public void ClearContent()
        {
            // Only the text and both lists are reset. The views are not redrawn here, and the link
            // preview and audience setting are kept.
            viewModel.EditMsg = "";
            ImageList.Clear();
            FileList.Clear();
        }

        public void ShowDraftWindow()
        {
            // The prompt is offered only for a diary being created. Every other type or mode
            // returns without touching drafts.
            if (viewModel.Type == Constants.POST_TYPE_DIARY && viewModel.IsCreateMode)
            {
                // Text made only of whitespace counts as empty. With no text and no attachments
                // there is nothing worth keeping, so any stored draft is deleted without asking.
                if (viewModel.EditMsg.Trim() == "" && ImageList.Count == 0 && FileList.Count == 0)
                {
                    if (viewModel.Draft != null && viewModel.Draft.Count > 0)
                    {
                        DBManager.GetInstance().DeleteDraft((viewModel.IsMomentPost) ? Constants.ROOM_ID_MOMENT_PUBLIC : Constants.POST_PREFIX + GetRoomId().Replace('-', '_'));
                    }
                    return;
                }
                else
                {
                    CustomDialog customDialog = new CustomDialog()
                    {
                        Button1Click = new System.Windows.RoutedEventHandler((object obj, RoutedEventArgs e) =>
                        {
                            // Confirm discards. It deletes the stored draft, if one was loaded,
                            // and does not save the current content.
                            if (viewModel.Draft != null && viewModel.Draft.Count > 0)
                            {
                                DBManager.GetInstance().DeleteDraft((viewModel.IsMomentPost) ? Constants.ROOM_ID_MOMENT_PUBLIC : Constants.POST_PREFIX + GetRoomId().Replace('-', '_'));
                            }
                        }),
                        WindowTitle = Application.Current.Resources["DraftSave"].ToString(),
                        Title = Application.Current.Resources["DraftSave"].ToString(),
                        DialogMessage = Application.Current.Resources["DraftSaveText"].ToString(),
                        Button1Label = Application.Current.Resources["Confirm"].ToString(),
                        Button2Label = Application.Current.Resources["Save"].ToString(),
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        ResizeMode = ResizeMode.NoResize
                    };

                    customDialog.Button2Click = new System.Windows.RoutedEventHandler((object obj, RoutedEventArgs e) =>
                    {
                        SaveDraft();
                        customDialog.Close();
                    });
                    // Closing the dialog window runs the same handler as Confirm, so closing
                    // without choosing also discards the stored draft.
                    customDialog.CloseHandler = customDialog.Button1Click;
                    customDialog.Owner = this;
                    customDialog.ShowDialog();
                }
            }
        }
    }
}
