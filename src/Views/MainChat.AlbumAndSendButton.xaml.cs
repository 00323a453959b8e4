/*
 * Moves the media of selected chat messages into an album, handles the send button's drag gesture
 * that changes the font size, and opens notes, kanban cards or posts when their chat messages are
 * clicked. For albums, AddToAlbum checks block state, lets the user pick an album, enforces a file
 * cap and drops expired items. It then waits on a worker thread until the missing originals are
 * downloaded. After that, DoAddToAlbum collects local paths and titles, and GoCreateAlbum opens or
 * reuses a CreateMomentWindow. StopAddToProcess, ProcessExpired, DownloadingList and
 * DownloadingBaseMsgs are shared between that worker thread, the dispatcher callbacks and the
 * cancel delegate. The drag gesture carries _buttonDowning, _dragging and _startPoint from
 * mouse-down through move to mouse-up.
 */
using CefSharp;
using LorraRex.Api.Account;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using CommunityToolkit.Mvvm.Messaging;
using LorraRex.ViewModel;
using System.Windows.Documents;
using LorraRex.Data;
using System.Collections.Generic;

using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using System.Net.Http.Json;
using System.Linq;
using NReco.VideoInfo;
using NReco.VideoConverter;

namespace LorraRex.Views
{
    /// <summary>
    /// MainChat.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainChat : UserControl, IDisposable, IRecipient<MainChatViewModel.MainChatAction>
    {
        /// <summary>
        /// Entry point for sending messages to an album. A blocked contact or group only gets its
        /// dialog, posted to the dispatcher. Otherwise the album picker runs modally, and work
        /// continues only when it returns true. The list passed in is changed in place: expired
        /// items are removed from it.
        /// </summary>
        private void AddToAlbum(List<BaseMessage> msg)
        {
            if (viewModel != null && viewModel.BlockedContact == true)
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    ShowBlockedDialog();
                }, 0);
            }
            else if (viewModel != null && viewModel.BlockedGroup == true)
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    ShowBlockedGroupDialog();
                }, 0);
            }
            else
            {
                CloseProgressDialog();
                TransToAlbumDialog dialog = new TransToAlbumDialog(viewModel.GetCurrentRoomId(false))
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = DialogUtil.FindOwnerWindow(this)
                };
                if ((bool)dialog.ShowDialog())
                {
                    PostData album = dialog.GetSelectedAlbum();
                    // A null album or an album without a file list skips the cap check. For
                    // example, an album holding 990 files plus 11 selected messages gives 1001,
                    // which is over 1000, so the error is shown and nothing is added.
                    if (album != null && album.Files != null && album.Files.Count + msg.Count > 1000)
                    {
                        if (progressDialog != null) progressDialog.Close();
                        ShowErrorDialog(((string)Application.Current.Resources["MaxMemo2"]));
                        return;
                    }
                    // 원본 저장(다운로드)
                    List<BaseMessage> needDownloadFiles = new List<BaseMessage>();
                    // Walks backwards so that RemoveAt(i) only shifts items that have already been
                    // visited.
                    for (int i = msg.Count - 1; i >= 0; i--)
                    {
                        // Images always count as needing a local original. Videos count only when
                        // the account enables video for note albums; other message types are never
                        // downloaded.
                        bool needWrite = (Util.ConstantUtil.GetEnableNoteAlbumVideo(DataManager.GetInstance().GetAccount())) ? (msg[i].MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_IMAGE || msg[i].MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_VIDEO) : (msg[i].MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_IMAGE);
                        if (needWrite == true && !CheckHaveFile(msg[i]))
                        {
                            // 2592000000 ms is 30 days (30 × 24 × 3600 × 1000). Items older than
                            // that and not already on disk are removed from msg, so they are
                            // neither downloaded nor added.
                            if (msg[i].ServerTime <= TimeUtil.GetCurrentMilliseconds() - 2592000000L)
                            {
                                // 다운로드 기한 지정(1달)
                                msg.RemoveAt(i);
                                continue;
                            }
                            needDownloadFiles.Add(msg[i]);
                        }
                    }
                    // With nothing to fetch, the album step runs immediately on the calling
                    // thread, and no progress dialog is opened.
                    if (needDownloadFiles.Count == 0)
                    {
                        DoAddToAlbum(msg, album);
                    } else
                    {
                        // Downloads are awaited on a pool thread so the UI stays responsive.
                        // Results reach the UI only through DispatcherUtil.BeginInvoke.
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            try
                            {
                                DownloadingBaseMsgs = needDownloadFiles;
                                DownloadingList.Clear();
                                // Stores the map returned by DoSaveAsBeforeAddToPost. Its values
                                // are the file paths the loop below waits for.
                                DownloadingList = viewModel.DoSaveAsBeforeAddToPost(needDownloadFiles);
                                List<string> pathList = new List<string>();
                                if (DownloadingList.Count > 0)
                                    pathList = DownloadingList.Values.ToList<string>();
                                int loopCount = 0;
                                ProcessExpired = false;
                                // The handlers are attached only for the wait and detached right
                                // after it. Detaching keeps repeated AddToAlbum calls from
                                // stacking subscriptions.
                                DownloadUtil.GetInstance().ExpiredHandler += OnDownloadExpired;
                                DownloadUtil.GetInstance().FailHandler += OnDownloadFail;
                                // Polls every 100 ms for at most 300 rounds, roughly 30 seconds.
                                // It also exits early once the user cancels or ProcessExpired is
                                // set.
                                while (!CheckAllFileExists(pathList))
                                {
                                    if (StopAddToProcess || ProcessExpired)
                                        break;
                                    // Join on the current thread with a timeout simply blocks this
                                    // worker for 100 ms.
                                    Thread.CurrentThread.Join(100);
                                    loopCount++;
                                    if (loopCount > 300)
                                        break; // 30 sec
                                }
                                DownloadUtil.GetInstance().ExpiredHandler -= OnDownloadExpired;
                                DownloadUtil.GetInstance().FailHandler -= OnDownloadFail;
                                // The loop may have ended by timeout, so file existence is checked
                                // again before adding. A partial download leads to the generic
                                // service error instead.
                                if (StopAddToProcess == false && ProcessExpired == false)
                                {
                                    if (CheckAllFileExists(pathList))
                                    {
                                        DoAddToAlbum(msg, album);
                                    }
                                    else
                                    {
                                        DispatcherUtil.BeginInvoke(() =>
                                        {
                                            CloseProgressDialog();
                                            ShowServiceErrorDialog(Constants.GetDefaultErrorMsg());
                                            LogUtil.GetInstance().Debug(typeof(MainChat), "AddToAlbum Download Error:" + pathList?.ToString());
                                        }, 0);
                                    }
                                }
                                else
                                {
                                    // Cancel or expiry path. Both flags are reset on the UI thread
                                    // so the next AddToAlbum starts clean. CancelAddToProcess is
                                    // called here only for expiry, because a user cancel already
                                    // called it from the dialog delegate.
                                    DispatcherUtil.BeginInvoke(() =>
                                    {
                                        if (ProcessExpired)
                                        {
                                            CancelAddToProcess();
                                            ProcessExpired = false;
                                        }
                                        CloseProgressDialog();
                                        StopAddToProcess = false;
                                        LogUtil.GetInstance().Debug(typeof(MainChat), "AddToAlbum Download Stop:" + pathList?.ToString());
                                    }, 0);
                                }
                            }
                            catch (Exception) { }
                        });
                        // The cancellable progress dialog is queued after the worker starts. Its
                        // delegate sets StopAddToProcess, which the polling loop checks every
                        // round.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            DelegateFunc func = new DelegateFunc(() =>
                            {
                                StopAddToProcess = true;
                                CancelAddToProcess();
                            });
                            ShowProgressDialogCanCancel(func);
                        }, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Builds parallel lists of paths and default titles, one pair for each message whose file
        /// is present locally. Messages without a local file are skipped silently. Can run on the
        /// worker thread, so window work is handed to the dispatcher.
        /// </summary>
        private void DoAddToAlbum(List<BaseMessage> msg, PostData album)
        {
            List<string> filePath = new List<string>();
            List<string> defaultName = new List<string>();
            foreach (BaseMessage baseMessage in msg)
            {
                if (CheckHaveFile(baseMessage))
                {
                    filePath.Add(GetFilePath(baseMessage));
                    string title = "";
                    // Only images get a dated title built from the current time. Every other type
                    // starts from an empty title.
                    if (baseMessage.MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_IMAGE)
                    {
                        title = Constants.ForPhrase + MessageDateTimeConverter.GetDateTimeString(TimeUtil.GetCurrentMilliseconds());
                    }
                    string temp = title;
                    int i = 1;
                    // Makes titles unique by adding a counter. For example, three images titled
                    // "T" become "T", "T_1" and "T_2". Videos, whose base title is empty, become
                    // "", "_1" and "_2".
                    while (defaultName.Contains(title))
                    {
                        title = temp + "_" + i.ToString();
                        i++;
                    }
                    defaultName.Add(title);
                }
            }
            DispatcherUtil.BeginInvoke(() =>
            {
                CloseProgressDialog();
                // A null album means a new album; an existing PostData is wrapped as MomentData.
                GoCreateAlbum(filePath, defaultName, (album == null) ? null : new MomentData(album));
            }, 0);
        }

        /// <summary>
        /// Opens album creation for the current room and does nothing when there is no room id. For
        /// an existing note, the note state is fetched from the server first. For a new album, any
        /// open "&lt;roomId&gt;_moment" window is cleared and closed, then a fresh window is
        /// opened.
        /// </summary>
        private void GoCreateAlbum(List<string> filePath, List<string> defaultName, MomentData momentData = null)
        {
            string roomId = viewModel.GetCurrentRoomId(false);
            if (roomId == String.Empty)
            {
                return;
            }
            if (momentData != null)
            {
                AccountManager.GetInstance().GetNoteState(
                    (data) =>
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            // Both the success and failure callbacks clear the override cursor
                            // before doing anything else.
                            Mouse.OverrideCursor = null;
                            JsonObject result = data as JsonObject;
                            try
                            {
                                JsonObject content = CommonUtil.GetJsonObjectFromJson(result, Constants.KeyContent);
                                // An empty content object is treated as a service error, and no
                                // window is opened.
                                if (content.Count <= 0)
                                {
                                    ShowServiceErrorDialog(Constants.GetDefaultErrorMsg());
                                    LogUtil.GetInstance().Debug(typeof(MainChat), "Content is not exist");
                                    return;
                                }

                                // A missing MaxPhotoQty defaults to 0, which passes the check
                                // below. A value of 50 or more shows the "album full" error
                                // instead.
                                int MaxPhotoQty = CommonUtil.GetIntFromJson(content, Constants.KeyMaxPhotoQty, 0);
                                if (MaxPhotoQty < 50)
                                {
                                    // Windows for existing notes are keyed "<roomId>_<NoteId>". An
                                    // open one is activated and given the files, so a second
                                    // window is not created.
                                    string windowId = roomId + "_" + momentData.NoteId.ToString();
                                    CreateMomentWindow? momentWindow = DataManager.GetInstance().GetCreateMomentWindow(windowId);
                                    if (momentWindow != null)
                                    {
                                        momentWindow.Activate();
                                        momentWindow.TransToAlbum(filePath, defaultName);
                                    }
                                    else
                                    {
                                        CreateMomentWindow window = new CreateMomentWindow(viewModel.RoomDisplayText, roomId, null, filePath, defaultName, Constants.TransToAlbum, momentData)
                                        {
                                            WindowStartupLocation = WindowStartupLocation.CenterScreen,
                                        };
                                        window.Show();
                                    }
                                }
                                else
                                {
                                    ShowErrorDialog(((string)Application.Current.Resources["MaxMemo2"])); // 게시물이 꽉 차 더이상 만들 수 없습니다.
                                    return;
                                }
                            }
                            catch (Exception e)
                            {
                                ShowServiceErrorDialog(Constants.GetDefaultErrorMsg());
                                LogUtil.GetInstance().Debug(typeof(MainChat), Constants.KeyError + " : " + e.Message);
                                return;
                            }
                        }, 0);
                    },
                    (e) =>
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            Mouse.OverrideCursor = null;
                            ShowServiceErrorDialog(Constants.GetDefaultErrorMsg());
                            return;
                        }, 0);
                    },
                    DataManager.GetInstance().GetAccount(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    roomId);
            }
            else
            {
                CreateMomentWindow? momentWindow2 = DataManager.GetInstance().GetCreateMomentWindow(roomId + "_moment");
                if (momentWindow2 != null) {
                    momentWindow2.ClearContent();
                    momentWindow2.Close();
                }
                CreateMomentWindow window = new CreateMomentWindow(viewModel.RoomDisplayText, roomId, null, filePath, defaultName, Constants.TransToAlbum, null)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                };
                window.Show();
            }
        }

        /// <summary>
        /// Resolves the local file of a media message and returns "" when the type is not handled
        /// or the file is not on disk. GIFs read KeyFileURL. Images, videos and voice messages read
        /// KeyFilePath. Any exception, such as malformed JSON, is logged and yields "".
        /// </summary>
        private string GetFilePath(BaseMessage msg)
        {
            string filePath = "";
            try
            {
                JsonObject jObject = CommonUtil.GetJsonObjectFromString(msg.Msg);
                if (msg.MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_GIF)
                {
                    string path = CommonUtil.GetStringFromJson(jObject, Constants.KeyFileURL, "");
                    if (path != "" && System.IO.File.Exists(path))
                    {
                        filePath = path;
                    }
                }
                else if (msg.MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_IMAGE)
                {
                    string path = CommonUtil.GetStringFromJson(jObject, Constants.KeyFilePath, "");
                    if (path != "" && System.IO.File.Exists(path))
                    {
                        filePath = path;
                    }
                    else
                    {
                        // Fallback for images: the cached copy is named by a group or chat prefix,
                        // the message ID and the file name, with a .dat extension. For example, a
                        // one-to-one message 42 with file name "a" gives
                        // "<folder>/<ChatFolderName>_42_a.dat". A missing KeyFileName throws here
                        // and ends in the catch.
                        bool isGroup = msg is AlbumMediaData ? (msg as AlbumMediaData).IsGroup : msg is GroupMessage;
                        string fileName = jObject[Constants.KeyFileName].ToString();
                        path = DataManager.GetInstance().GetFolder() + "/" + (isGroup == true ? Constants.GGChatFolderName + "_" : Constants.ChatFolderName + "_") + msg.ID.ToString() + "_" + fileName + ".dat";
                        if(System.IO.File.Exists(path))
                        {
                            filePath = path;
                        }
                    }
                }
                else if (msg.MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_VIDEO)
                {
                    string path = CommonUtil.GetStringFromJson(jObject, Constants.KeyFilePath, "");
                    if (path != "" && System.IO.File.Exists(path))
                    {
                        filePath = path;
                    }
                }
                else if (msg.MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_VOICE)
                {
                    string path = CommonUtil.GetStringFromJson(jObject, Constants.KeyFilePath, "");
                    if (path != "" && System.IO.File.Exists(path))
                    {
                        filePath = path;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(MainChat), e.Message);
            }
            return filePath;
        }

        /// <summary>
        /// Returns the text field of the message JSON, or "" when the field is absent. If parsing
        /// throws, the raw Msg string is returned instead.
        /// </summary>
        private string GetContent(BaseMessage msg)
        {
            string content = "";
            try
            {
                JsonObject json = CommonUtil.GetJsonObjectFromString(msg.Msg);
                if (json[LorraRex.Util.Constant.TEXT_KEY] != null)
                {
                    content = CommonUtil.GetStringFromJson(json, LorraRex.Util.Constant.TEXT_KEY, "");
                }
            }
            catch (Exception e)
            {
                content = msg.Msg;
                LogUtil.GetInstance().Debug(typeof(MainChat), e.Message);
            }
            return content;
        }

        /// <summary>
        /// Opens a new post window with one file and its text for the current room; an empty room
        /// id does nothing.
        /// </summary>
        private void GoCreatePost(string content, string filePath, string defaultName)
        {
            string roomId = viewModel.GetCurrentRoomId(false);
            if (roomId == String.Empty)
            {
                return;
            }
            CreateMomentWindow window = new CreateMomentWindow(viewModel.RoomDisplayText, roomId, content, filePath, defaultName)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
            };
            window.Show();
        }

        /// <summary>
        /// Hovering the send canvas expands the font-size bar to height 150, but only when text is
        /// present, editing is off and sending is allowed. Leaving the canvas collapses it back to
        /// 80.
        /// </summary>
        private void Canvas_MouseEnter(object sender, MouseEventArgs e)
        {
            if (viewModel.BlockSendMessage)
            {
                return;
            }
            string current = textBoxChatRoom.Text;
            if (current.Length > 0 && viewModel.UseEdit == false)
            {

                viewModel.ShowTextSizeBar = (string)Application.Current.Resources["On"];
                viewModel.ShowTextSizeBar2 = (string)Application.Current.Resources["On"];
                viewModel.TextSizeBarHeight = 150;
            }
        }

        private void Canvas_MouseLeave(object sender, MouseEventArgs e)
        {
            viewModel.ShowTextSizeBar = Constants.Off;
            viewModel.ShowTextSizeBar2 = Constants.Off;
            viewModel.TextSizeBarHeight = 80;
        }

        private void Canvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.BlockSendMessage)
            {
                return;
            }
            // Capturing the mouse keeps move and up events on the canvas even when the pointer
            // leaves the button. The start point is in window coordinates, because
            // GetPosition(null) is used.
            if (dragButton.CaptureMouse())
            {
                _startPoint = e.GetPosition(null);
                _buttonDowning = true;
            }
        }

        private void Canvas_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (viewModel.BlockSendMessage)
            {
                return;
            }
            if (!_buttonDowning || viewModel.UseEdit || viewModel.HtmlMode)
            {
                return;
            }
            Point position = e.GetPosition(null);
            double diffY = position.Y - _startPoint.Y;

            double bottom = Canvas.GetBottom(dragButton);
            // Converts the button position and vertical movement into an offset where 120 is the
            // neutral size. At rest the bottom is 4, so nextBottom starts at 116.
            double nextBottom = 120 - bottom + diffY;

            //드래그 버튼 조작시 커서 겹쳐진 채로 드래그 끝나는거 방지
            if (nextBottom > 123 || nextBottom < 110)
            {
                _dragging = true;
            }
            if (_dragging == true && _buttonDowning == true)
            {
                viewModel.ShowTextSizeBar = (string)Application.Current.Resources["On"];
                viewModel.ShowTextSizeBar2 = (string)Application.Current.Resources["On"];
                viewModel.TextSizeBarHeight = 150;
                // Clamped to -5..127. Below 120 the font grows with integer division: nextBottom
                // 40 gives 14 + 80/4 = 34. Above 120 it shrinks one point per pixel, so 127 gives
                // 7. Exactly 120 leaves the size unchanged.
                if (nextBottom < -5) nextBottom = -5;
                if (nextBottom > 127) nextBottom = 127;
                if (nextBottom < 120) viewModel.TextFontSize = 14 + (120 - Math.Abs(Convert.ToInt32(nextBottom))) / 4;
                if (nextBottom > 120) viewModel.TextFontSize = 14 - (Convert.ToInt32(nextBottom) - 120);
                Canvas.SetLeft(dragButton, 0);
                // Sets the bottom to 120 - nextBottom. Resetting _startPoint makes each move event
                // apply only its own delta.
                Canvas.SetBottom(dragButton, 120 - nextBottom);
                _startPoint = position;
            }
        }
        /// <summary>
        /// Any left-button release on the canvas ends the drag state and then sends, whether or not
        /// a drag happened. HTML mode sends through SentHtmlMsg and returns before the button and
        /// bar are reset.
        /// </summary>
        private void Canvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragging || _buttonDowning)
            {
                _dragging = false;
                _buttonDowning = false;
                dragButton.ReleaseMouseCapture();
            }
            if (viewModel.BlockSendMessage)
            {
                return;
            }
            if (viewModel.HtmlMode)
            {
                SentHtmlMsg();
                return;
            }

            DoSendMessage();
            Canvas.SetLeft(dragButton, 0);
            Canvas.SetBottom(dragButton, 4);
            viewModel.ShowTextSizeBar = Constants.Off;
            viewModel.ShowTextSizeBar2 = Constants.Off;
            viewModel.TextSizeBarHeight = 80;
        }
        /// <summary>
        /// Left clicks on a message row open its detail. The click source is walked up the visual
        /// tree to its ListViewItem to find the bound message. Kanban messages open the card
        /// window, with a kanban id defaulting to -1 and a card id defaulting to 0. Other messages
        /// read a note id, and a missing id throws and is only logged.
        /// </summary>
        private void Grid_MouseDown_1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Right) return;
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(MainChat), ex.Message);
            }

            DependencyObject? originalSource = e.OriginalSource as DependencyObject;
            while (originalSource != null && originalSource is not ListViewItem)
            {
                originalSource = VisualTreeHelper.GetParent(originalSource);
            }
            if (originalSource == null) return;
            if (listMessage.ItemContainerGenerator.ItemFromContainer(originalSource) is BaseMessage msg)
            {
                if (msg.MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_KANBAN_NEW_CARD || msg.MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_KANBAN_SHARE_CARD || msg.MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_KANBAN_DELEGATE)
                {
                    JsonObject jObject = CommonUtil.GetJsonObjectFromString(msg.Msg);
                    long kanbanId = CommonUtil.GetLongFromJson(jObject, Constants.KeyKBID, -1);
                    long cardId = CommonUtil.GetLongFromJson(jObject, Constants.KeyCardId, 0);
                    ShowKanbanCardWindow(viewModel.GetCurrentRoomId(false), kanbanId, cardId, null, viewModel.RoomDisplayText, true);
                }
                else
                {
                    //노트 보여주기 (아카이브)
                    try
                    {
                        JsonObject jObject = CommonUtil.GetJsonObjectFromString(msg.Msg);
                        long id = (long)jObject[Constants.KeyNoteId];
                        GetPostDetail(id, msg.GetNoteType());

                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(MainChat), ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Left clicks on post, shared post or comment announcements open the article detail. The
        /// article id is read from KeyCardId, and ids of 0 or less, including a missing id, are
        /// ignored.
        /// </summary>
        private void AnnounceMessage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Right) return;
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(MainChat), ex.Message);
            }

            DependencyObject? originalSource = e.OriginalSource as DependencyObject;
            while (originalSource != null && originalSource is not ListViewItem)
            {
                originalSource = VisualTreeHelper.GetParent(originalSource);
            }
            if (originalSource == null) return;
            if (listMessage.ItemContainerGenerator.ItemFromContainer(originalSource) is BaseMessage msg)
            {
                if (msg.MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_NEW_POST || msg.MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_SHARE_POST || msg.MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_NEW_COMMENT)
                {
                    JsonObject jObject = CommonUtil.GetJsonObjectFromString(msg.Msg);
                    long articleId = CommonUtil.GetLongFromJson(jObject, Constants.KeyCardId, 0);
                    if (articleId > 0)
                    {
                        GetPostDetail(articleId, Constants.KeyArticle);
                    }
                }
            }
        }
    }
}
