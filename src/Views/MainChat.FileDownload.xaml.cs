/*
 * Handles a click on a file entry in the chat list, either opening the file or its folder,
 * resending the message, or starting a download chosen through a save dialog. The clicked element
 * is walked up to its ListViewItem, and the bound item is then matched in turn as a Message,
 * GroupMessage or Announce. Each type runs an ordered if-else chain over its JSON content, so only
 * the first matching case acts. Setting Downloading before queuing with DownloadUtil makes later
 * clicks on the same item return at the first check until the flag is cleared elsewhere.
 */
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using log4net;
using NReco.VideoConverter;
using NReco.VideoInfo;
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LorraRex.Views
{
    /// <summary>
    /// MainChat.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainChat : UserControl, IRecipient<MainChatViewModel.MainChatAction>, IDisposable
    {
        #region "메시지 목록 : 메시지 항목 마우스 이벤트"

        /// <summary>
        /// Mouse handler shared by file items; which element raised it (sender) decides whether the
        /// file itself or its folder is opened.
        /// </summary>
        private void DownloadBtn_click(object sender, MouseButtonEventArgs e)
        {
            #region "우클릭"

            // Right-button presses are ignored entirely; only left clicks reach the logic below.
            if (e.RightButton == MouseButtonState.Pressed)
            {

                return;
            }

            #endregion

            #region "좌클릭"

            // OriginalSource may be a nested element inside the item template, so the visual tree
            // is climbed until a ListViewItem or the root is reached.
            DependencyObject parent = (DependencyObject)e.OriginalSource;

            while (parent != null && !(parent is ListViewItem) && parent is DependencyObject)
                parent = VisualTreeHelper.GetParent(parent);

            // Reaching the root without a ListViewItem means the click was outside any list entry,
            // so nothing is done.
            if (parent == null) return;

            bool openDir = false;

            // A Grid sender sets the flag, which makes an existing file open directly and is
            // passed to the download queue as 1; any other sender opens the containing folder and
            // passes 0.
            if (sender is Grid)
            {
                openDir = true;
            }

            #region "1:1 메시지"

            // ItemFromContainer maps the container back to its data item; the pattern match
            // selects the one-to-one branch only for Message items.
            if (listMessage.ItemContainerGenerator.ItemFromContainer((System.Windows.Controls.ListViewItem)parent) is Message msg)
            {
                // The message body is JSON; its CONTENT, LOCALPATH, ORIPATH and file key fields
                // drive every case below.
                JsonObject content = CommonUtil.GetJsonObjectFromString(msg.Msg);

                //1. 파일 다운로드 중
                if (msg.Downloading)
                {
                    // A download already in progress blocks any further action, including a second
                    // download of the same file.
                    return;
                }
                //2. 실패
                else if (msg.Status == 404)
                {
                    // Status 404 is checked before file presence, so a message with that status is
                    // resent rather than opened.
                    viewModel.ResentMessage(msg);

                }
                //3. 파일 삭제됨
                else if (content[Constant.CONTENT] != null && (int)content[Constant.CONTENT] == 1)
                {
                    // A CONTENT value of 1 shows the removed-file alert; the group and
                    // announcement branches handle the same case by doing nothing.
                    viewModel.AlertMsg = Application.Current.Resources["alt_no_removed_file"].ToString();
                    ((Storyboard)FindResource("ShowAlertMsg")).Begin();

                }
                //4. 파일 있음
                else if (System.IO.File.Exists(CommonUtil.GetStringFromJson(content, Constant.LOCALPATH)))
                {
                    // True here opens the file with its associated program; false opens the folder
                    // holding it.
                    if (openDir)
                    {
                        OpenFileUtil.OpenFile(CommonUtil.GetStringFromJson(content, Constant.LOCALPATH)); //파일 실행
                    }
                    else
                    {
                        OpenFileUtil.OpenFileDirectory(CommonUtil.GetStringFromJson(content, Constant.LOCALPATH)); //폴더 이동
                    }
                }
                //5. 이전 경로 초기화
                else if (msg.OriPath != "")
                {
                    // When no file exists at LOCALPATH but OriPath is set, both paths are cleared
                    // in memory and in the database and this click ends; the next click falls
                    // through to the later cases.
                    msg.OriPath = "";
                    content[Constant.LOCALPATH] = "";
                    msg.Msg = content.ToString();
                    // Persisting by ID keeps the stored message in step with the cleared in-memory
                    // copy.
                    DBManager.GetInstance().UpdateMessageById(msg.ID, content.ToRelaxedJson());
                }
                //6. 이전 경로에서 파일 있음
                else if (System.IO.File.Exists(CommonUtil.GetStringFromJson(content, Constant.ORIPATH)))
                {
                    // A file still present at ORIPATH is handed to DoSaveAs instead of being
                    // downloaded again.
                    DoSaveAs(msg, false, openDir);
                }
                //7. 다운로드
                else if (msg.MsgType != MsgType.Media)
                {
                    //파일 다운로드 중이거나 파일 삭제됨
                    if (!msg.Downloading && (content[Constant.CONTENT] == null || (int)content[Constant.CONTENT] != 1))
                    {
                        // The download path runs only when ShowFreeSpaceDialog returns false.
                        if (!ShowFreeSpaceDialog())
                        {
                            //다운로드 폴더 만들기
                            if (Directory.Exists(DataManager.GetInstance().GetFolder() + @"\down") == false)
                            {
                                // The down folder under the data folder is created on demand
                                // before the save dialog is shown.
                                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + @"\down");
                            }

                            //문서로 저장
                            string path = OpenFileUtil.SaveFileAs("", CommonUtil.GetValidFilename(CommonUtil.GetStringFromJson(content, Constant.ORIPATH)), false);

                            // An empty path from the save dialog opens a SettingWindow instead of
                            // queuing a download.
                            if (path != "")
                            {
                                // Marked before queuing so that a click arriving while the
                                // download runs is stopped at the first check.
                                msg.Downloading = true;
                                // The file key from the JSON content identifies the file for
                                // DownloadUtil; the chosen path is the target and the last
                                // argument carries the open-file flag as 1 or 0.
                                DownloadUtil.GetInstance().Add(msg, FileType.File, CommonUtil.GetStringFromJson(content, LorraRex.Mqtt.MessageKeyConstant.FILE_KEY), path, openDir ? 1 : 0);
                            }
                            else
                            {
                                var setting = new SettingWindow(10)
                                {
                                    Owner = DialogUtil.FindOwnerWindow(this),
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                };

                                // Shown modally, centred on the window that owns this control; the
                                // result is discarded.
                                _ = setting.ShowDialog();
                            }
                        }
                    }
                }
            }

            #endregion

            #region "그룹 메시지"

            // Same container lookup as above, matched as GroupMessage; the chain mirrors the
            // one-to-one case except there is no path reset and a removed file shows no alert.
            if (listMessage.ItemContainerGenerator.ItemFromContainer((System.Windows.Controls.ListViewItem)parent) is GroupMessage gMsg)
            {
                // Parsed separately from the one-to-one branch because each branch reads its own
                // item's Msg.
                JsonObject content = CommonUtil.GetJsonObjectFromString(gMsg.Msg);

                //1. 파일 다운로드 확인
                if (gMsg.Downloading)
                {
                    return;
                }

                //2. 실패
                else if (gMsg.Status == 404)
                {
                    // Resending also takes priority over opening a local copy for group messages.
                    viewModel.ResentMessage(gMsg);

                }

                //3. 파일 삭제됨
                else if (content[Constant.CONTENT] != null && (int)content[Constant.CONTENT] == 1)
                {
                }

                //4. 로컬 경로에 파일 있음
                else if (System.IO.File.Exists(CommonUtil.GetStringFromJson(content, Constant.LOCALPATH)))
                {
                    // Same flag as the one-to-one branch: true opens the file, false its folder.
                    if (openDir)
                    {
                        OpenFileUtil.OpenFile(CommonUtil.GetStringFromJson(content, Constant.LOCALPATH)); //파일 실행
                    }
                    else
                    {
                        OpenFileUtil.OpenFileDirectory(CommonUtil.GetStringFromJson(content, Constant.LOCALPATH)); //폴더 이동
                    }
                }

                //5. 이전 경로에서 파일 있음
                else if (System.IO.File.Exists(CommonUtil.GetStringFromJson(content, Constant.ORIPATH)))
                {
                    // ORIPATH is tried only when LOCALPATH has no file.
                    DoSaveAs(gMsg, false, openDir);
                }
                //6. 다운로드
                else if (gMsg.MsgType != MsgType.Media)
                {
                    //파일 다운로드 중이거나 파일 삭제됨
                    if (!gMsg.Downloading && (content[Constant.CONTENT] == null || (int)content[Constant.CONTENT] != 1))
                    {
                        // The download steps, including the folder creation and the save dialog,
                        // match the one-to-one branch.
                        if (!ShowFreeSpaceDialog())
                        {
                            //다운로드 폴더 만들기
                            if (Directory.Exists(DataManager.GetInstance().GetFolder() + @"\down") == false)
                            {
                                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + @"\down");
                            }

                            //문서로 저장
                            string path = OpenFileUtil.SaveFileAs("", CommonUtil.GetValidFilename(CommonUtil.GetStringFromJson(content, Constant.ORIPATH)), false);

                            if (path != "")
                            {
                                // Set before the Add call for the same reason as in the one-to-one
                                // branch.
                                gMsg.Downloading = true;
                                DownloadUtil.GetInstance().Add(gMsg, FileType.File, CommonUtil.GetStringFromJson(content, LorraRex.Mqtt.MessageKeyConstant.FILE_KEY), path, openDir ? 1 : 0);
                            }
                            else
                            {
                                // Reached only when the save dialog returned an empty path.
                                var setting = new SettingWindow(10)
                                {
                                    Owner = DialogUtil.FindOwnerWindow(this),
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                };

                                _ = setting.ShowDialog();
                            }
                        }
                    }
                }
            }

            #endregion

            #region "공지사항"

            // Announcements run the shortest chain: there is no path reset and no download case,
            // so a file found at neither path leads to no action.
            if (listMessage.ItemContainerGenerator.ItemFromContainer((System.Windows.Controls.ListViewItem)parent) is Announce announce)
            {
                JsonObject content = CommonUtil.GetJsonObjectFromString(announce.Msg);

                //1. 파일 다운로드 확인
                if (announce.Downloading)
                {
                    return;
                }

                //2. 실패
                else if (announce.Status == 404)
                {
                    // Status 404 resends the announcement through the same view-model call used
                    // for messages.
                    viewModel.ResentMessage(announce);

                }

                //3. 파일 삭제됨
                else if (content[Constant.CONTENT] != null && (int)content[Constant.CONTENT] == 1)
                {
                }

                //4. 로컬 경로에 파일 있음
                else if (System.IO.File.Exists(CommonUtil.GetStringFromJson(content, Constant.LOCALPATH)))
                {
                    if (openDir)
                    {
                        OpenFileUtil.OpenFile(CommonUtil.GetStringFromJson(content, Constant.LOCALPATH)); //파일 실행
                    }
                    else
                    {
                        OpenFileUtil.OpenFileDirectory(CommonUtil.GetStringFromJson(content, Constant.LOCALPATH)); //폴더 이동
                    }
                }

                //5. 이전 경로에서 파일 있음
                else if (System.IO.File.Exists(CommonUtil.GetStringFromJson(content, Constant.ORIPATH)))
                {
                    // The last case for announcements; when ORIPATH has no file either, the click
                    // has no effect.
                    DoSaveAs(announce, false, openDir);
                }
            }

            #endregion

            #endregion
        }
        #endregion
        
    }
}
