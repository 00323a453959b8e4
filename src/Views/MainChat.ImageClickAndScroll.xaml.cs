/*
 * Handles clicks on chat media, scroll tracking for the message and post lists, link navigation
 * and teardown of the chat view. A left click reads the clicked element's DataContext and, by its
 * type and MsgType, opens a local file, runs a stored action or opens PhotoGalleryDialog. Local
 * files built from message JSON are opened only after IsPathInsideFolder confirms they stay under
 * the Files folder. Scroll events find the first and last visible containers, pass them with
 * isAtLastMessage to the view model, and turn GIF and animation bindings on only for visible
 * items. Links under the detect domain go through QR or detect-info lookups that fall back to
 * opening the URL in the shell, and Dispose stops timers and unhooks handlers and MqttEvent
 * subscriptions.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using Microsoft.Win32;
using NReco.VideoConverter;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using Windows.Security.Cryptography;
using System.Web;
using System.Windows.Shell;
using System.Text.Json;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Windows.Forms.Design;
using ICSharpCode.SharpZipLib.Zip;

namespace LorraRex.Views
{
    /// <summary>
    /// MainChat.xaml 的互動邏輯
    /// </summary>
    public partial class MainChat : UserControl,IDisposable, IRecipient<MainChatViewModel.MainChatAction>
    {
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // While selection checkboxes are shown, a click selects messages, so opening media is
            // skipped entirely.
            if (viewModel.ShowCheck)
            {
                return;
            }
            object data = null;
            // If sender is not a FrameworkElement, the cast gives null and reading DataContext
            // throws. The exception is swallowed and data stays null, so none of the type branches
            // below run.
            try
            {
                data = (sender as FrameworkElement).DataContext;
            }
            catch (Exception ex)
            {

            }
            if (data is Message)
            {
                Message mainchatMessage = data as Message;
                JsonObject jsonObject = CommonUtil.GetJsonObjectFromString(mainchatMessage.Msg);
                if (mainchatMessage.MsgType == Constants.MessageType.MSG_TYPE_FILE)
                {
                    // Local copies live in <folder>\Files. The name is file_name with its
                    // extension replaced by the one in file_path, so file_name "report" and
                    // file_path "up/abc.pdf" give Files\report.pdf.
                    string rootDirectory = DataManager.GetInstance().GetFolder() + "\\Files";
                    // This branch indexes file_name directly, so the key must be present. The
                    // group and announcement branches default a missing key to an empty string.
                    string filePath = System.IO.Path.Combine(rootDirectory, System.IO.Path.ChangeExtension(jsonObject["file_name"].ToString(), System.IO.Path.GetExtension(CommonUtil.GetStringFromJson(jsonObject, "file_path", ""))));
                    // The name comes from message JSON and could contain ".." segments, so the
                    // resolved path is checked against the Files folder before anything is opened.
                    if (IsPathInsideFolder(rootDirectory, filePath))
                    {
                        OpenFileUtil.OpenFile(filePath);
                    }
                }
                else if (mainchatMessage.MsgType == Constants.MessageType.MSG_TYPE_IMAGE)
                {
                    // An image sent by this user (fromMe == 1) never opens the gallery. It runs
                    // its optional action object instead and returns, with any action error
                    // swallowed.
                    if (jsonObject["fromMe"] != null && (int)jsonObject["fromMe"] == 1)
                    {
                        try
                        {
                            if (jsonObject["action"] != null)
                            {
                                JsonObject actionObject = CommonUtil.GetJsonObjectFromJson(jsonObject, "action");
                                DoActionType(actionObject);
                            }
                        }
                        catch (Exception ex)
                        {

                        }
                        return;
                    }
                    CompoundChatRoom room = viewModel.GetLastroom();
                    // In the one-to-one branch the sixth argument is always false, while the group
                    // and album branches pass viewModel.BlockSendMessage.
                    PhotoGalleryDialog.GetInstance().ShowWindow(room,mainchatMessage, viewModel.GetCurrentRoomId(), viewModel.RoomDisplayText, false, false, viewModel.CanCreatePost);
                } 
            }    
            else if (data is GroupMessage)
            {
                GroupMessage mainchatMessage = data as GroupMessage;
                JsonObject jsonObject =  CommonUtil.GetJsonObjectFromString(mainchatMessage.Msg);
                if (mainchatMessage.MsgType == Constants.MessageType.MSG_TYPE_FILE)
                {
                    string rootDirectory = DataManager.GetInstance().GetFolder() + "\\Files";
                    string filePath = System.IO.Path.Combine(rootDirectory, System.IO.Path.ChangeExtension(CommonUtil.GetStringFromJson(jsonObject,"file_name",""), System.IO.Path.GetExtension(CommonUtil.GetStringFromJson(jsonObject, "file_path", ""))));
                    if (IsPathInsideFolder(rootDirectory, filePath))
                    {
                        OpenFileUtil.OpenFile(filePath);
                    }
                }
                else if (mainchatMessage.MsgType == Constants.MessageType.MSG_TYPE_IMAGE)
                {
                    CompoundChatRoom room = viewModel.GetLastroom();

                    // The gallery opens at once when the original image, or the fromWeb path,
                    // already exists on disk.
                    if (File.Exists(CommonUtil.GetStringFromJson(jsonObject, "oriImageUrl", "")) ||
                           (jsonObject["fromWeb"] != null && File.Exists(CommonUtil.GetStringFromJson(jsonObject, "fromWeb", ""))))
                    {
                        PhotoGalleryDialog.GetInstance().ShowWindow(room, mainchatMessage, viewModel.GetCurrentRoomId(),
                            viewModel.RoomDisplayText, false, viewModel.BlockSendMessage, viewModel.CanCreatePost);
                    }
                    else if (jsonObject["download"] == null || !((int)jsonObject["download"] == 1))
                    {
                        // Reached when no local file exists and the download flag is absent or not
                        // 1. A flag of 1 opens nothing.
                        var retrygroupMessage =  DBManager.GetInstance().GetGroupMessageByID(mainchatMessage.ID);
                        PhotoGalleryDialog.GetInstance().ShowWindow(room, mainchatMessage, viewModel.GetCurrentRoomId(),
                            viewModel.RoomDisplayText, false, viewModel.BlockSendMessage, viewModel.CanCreatePost);
                    }
                   
                }
            }
            else if (data is Announce)
            {
                Announce announceMessage = data as Announce;
                // Only file announcements react to a click. Announcements of any other type are
                // ignored.
                if (announceMessage.MsgType == Constants.MessageType.MSG_TYPE_FILE)
                {
                    JsonObject jsonObject = CommonUtil.GetJsonObjectFromString(announceMessage.Msg);
                    string rootDirectory = DataManager.GetInstance().GetFolder() + "\\Files";
                    string filePath = System.IO.Path.Combine(rootDirectory, System.IO.Path.ChangeExtension(CommonUtil.GetStringFromJson(jsonObject, "file_name", ""), System.IO.Path.GetExtension(CommonUtil.GetStringFromJson(jsonObject, "file_path", ""))));
                    if (IsPathInsideFolder(rootDirectory, filePath))
                    {
                        OpenFileUtil.OpenFile(filePath);
                    }
                }
            } else if (data is AlbumMediaData) {
                AlbumMediaData mediaData = data as AlbumMediaData;
                if (mediaData.MsgType == Constants.MessageType.MSG_TYPE_IMAGE) {
                    JsonObject jsonObject = CommonUtil.GetJsonObjectFromString(mediaData.Msg);

                    CompoundChatRoom room = viewModel.GetLastroom();

                    // Album images follow the same rule as group images, but check imageUrl
                    // instead of oriImageUrl.
                    if (File.Exists(CommonUtil.GetStringFromJson(jsonObject, "imageUrl", "")))
                    {
                        PhotoGalleryDialog.GetInstance().ShowWindow(room, mediaData, viewModel.GetCurrentRoomId(),
                            viewModel.RoomDisplayText, false, viewModel.BlockSendMessage, viewModel.CanCreatePost);
                    }
                    else if (jsonObject["download"] == null || !((int)jsonObject["download"] == 1))
                    {
                        PhotoGalleryDialog.GetInstance().ShowWindow(room, mediaData, viewModel.GetCurrentRoomId(),
                            viewModel.RoomDisplayText, false, viewModel.BlockSendMessage, viewModel.CanCreatePost);
                    }
                }

            }else if (data is BroadcastMessage)
            {
                BroadcastMessage broData = data as BroadcastMessage;
                JsonObject jsonObject = CommonUtil.GetJsonObjectFromString(broData.Msg);
                if (broData.MsgType == Constants.MessageType.MSG_TYPE_IMAGE)
                {
                    // Broadcast images open file_path as given, without the Files-folder
                    // containment check used above.
                    string filePath = CommonUtil.GetStringFromJson(jsonObject, "file_path", "");
                    if (File.Exists(filePath))
                    {
                        OpenFileUtil.OpenFile(filePath);
                    }
                }
            }
        }

        private static bool IsPathInsideFolder(string rootDirectory, string filePath)
        {
            // The root is given exactly one trailing separator so that a sibling such as
            // "<folder>\FilesOld\x" does not pass as inside "<folder>\Files". GetFullPath also
            // resolves "..", so "Files\..\a.txt" becomes "<folder>\a.txt" and fails the check.
            string root = System.IO.Path.GetFullPath(rootDirectory).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(filePath);
            // The comparison ignores case to match Windows path semantics.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void ShowVisibleItems(object sender, ScrollChangedEventArgs e)
        {
            if (listMessage.Items.Count > 0)
            {
                // Within 2 pixels of the bottom counts as the last message. With extent 1000,
                // offset 598 and viewport 400 the gap is 2, so the result is true. An empty list
                // leaves the previous value untouched.
                isAtLastMessage = e.ExtentHeight - e.VerticalOffset - e.ViewportHeight <= 2;
            }
        }

        protected bool IsFullyOrPartiallyVisible(FrameworkElement child, FrameworkElement scrollViewer)
        {
            if (child == null) return false;

            // TransformToAncestor throws if child is not a visual descendant of scrollViewer.
            // SetBindingGif catches this per item, but the index helpers do not.
            GeneralTransform childTransform = child.TransformToAncestor(scrollViewer);
            Rect childRect = childTransform.TransformBounds(new Rect(new Point(0, 0), child.RenderSize));
            Rect viewportRect = new Rect(new Point(0, 0), scrollViewer.RenderSize);
            // Any overlap with the viewport counts, so a partly scrolled-off item is treated as
            // visible.
            return viewportRect.IntersectsWith(childRect);
        }

        private int GetFirstVisibleIndex(object sender, ListView lists)
        {
            // Returns -1 for an empty list or when no container is visible. Virtualized items have
            // no container, so ContainerFromItem yields null and the item counts as not visible.
            int index = -1;
            if (lists.Items.Count > 0)
            {
                FrameworkElement scrollViewer = (FrameworkElement)sender;
                for (int i = 0; i < lists.Items.Count; i++)
                {
                    FrameworkElement listItem = (FrameworkElement)lists.ItemContainerGenerator.ContainerFromItem(lists.Items[i]);
                    if (IsFullyOrPartiallyVisible(listItem, scrollViewer))
                    {
                        index = i;
                        break;
                    }
                }
            }
            return index;
        }

        private int GetLastVisibleIndex(object sender, ListView lists)
        {
            // Unlike GetFirstVisibleIndex, the default is the last index rather than -1. If no
            // container is found visible, the last item is reported: 5 items with none visible
            // returns 4, and an empty list returns -1.
            int index = lists.Items.Count - 1;
            if (lists.Items.Count > 0)
            {
                FrameworkElement scrollViewer = (FrameworkElement)sender;
                for (int i = lists.Items.Count - 1; i >= 0; i--)
                {
                    FrameworkElement listItem = (FrameworkElement)lists.ItemContainerGenerator.ContainerFromItem(lists.Items[i]);
                    if (IsFullyOrPartiallyVisible(listItem, scrollViewer))
                    {
                        index = i;
                        break;
                    }
                }
            }
            return index;
        }

        private void HandleScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The first visible index and isAtLastMessage are refreshed before the view model's
            // handler runs, so it sees values for the current scroll position.
            viewModel.SetFirstVisibleIndex(GetFirstVisibleIndex(sender, listMessage));
            this.ShowVisibleItems(sender, e);

            // Passes the item just before the last visible one, clamped at zero. A last visible
            // index of 10 sends 9, and 0 or -1 sends 0.
            int lastIndex = Math.Max(0, GetLastVisibleIndex(sender, listMessage) - 1);

            viewModel.HandleScrollChanged(sender, e, isAtLastMessage, lastIndex);

            // This runs on every scroll change and walks every item, not only the visible ones.
            SetBindingGif(sender);

        }
        private void SetBindingGif(object sender)
        {
            if (listMessage.Items.Count > 0)
            {
                FrameworkElement scrollViewer = (FrameworkElement)sender;
                foreach (object item in listMessage.Items)
                {
                    try
                    {
                        // Virtualized items have no container and are skipped, keeping whatever
                        // GIF binding they had before.
                        FrameworkElement listItem = (FrameworkElement)listMessage.ItemContainerGenerator.ContainerFromItem(item);
                        if (listItem == null)
                        {
                            continue;
                        }
                        // The cast throws if the DataContext is not a BaseMessage. The per-item
                        // catch lets the loop go on with the next item.
                        BaseMessage mesg = (BaseMessage)listItem.DataContext;
                        if (mesg != null)
                        {
                            bool isVisiable = IsFullyOrPartiallyVisible(listItem, scrollViewer);
                            // Off-screen items get an empty BindingGifUrl, so only GIFs in view
                            // stay bound to their source.
                            mesg.BindingGifUrl = isVisiable ? mesg.GifUrl : "";
                            // Questionnaires and messages showing feedback also toggle feedback
                            // playback and album GIFs by visibility.
                            if (mesg.MsgType == Constants.MessageType.QUESTIONNAIRE || mesg.ShowFeedback)
                            {
                                mesg.PlayFeedback = isVisiable;
                                mesg.SetAlbumsBindingGifUrl(isVisiable);
                            }
                            if (mesg.MsgType == Constants.MessageType.STICKER_RICH && mesg.NeedPlayAnimation)
                            {
                                {
                                    try
                                    {
                                        JsonObject jsonObject = CommonUtil.GetJsonObjectFromString(mesg.Msg);
                                        string stickerUUid = jsonObject["stickerUuid"].ToString();
                                        string animationUrls = CommonUtil.GetStringFromJson(jsonObject, "stickerUuid", "");
                                        // The sticker animation is played only when the string
                                        // read from the JSON starts with "{", that is, when it
                                        // looks like a JSON object.
                                        if (animationUrls.StartsWith("{"))
                                        {
                                            PlayStickerAnimation(mesg, stickerUUid, animationUrls);
                                        }

                                    }catch (Exception ex)
                                    {
                                    }

                                }
                            }
                            
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
        }


        private void PostScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            int lastindex = GetLastVisibleIndex(sender, listPosts);
            // More posts are requested only when the view model still needs posts and the last
            // visible index is the final item. With an empty post list both sides are -1, so this
            // also holds.
            if (viewModel.NeedLoadPost() &&
                lastindex == listPosts.Items.Count - 1)
            {
                viewModel.ScrollPostListBottom();

            }
        }

        public void Dispose()
        {
            // The action timer may never have been created, so it is checked for null, then
            // stopped and unhooked inside a try.
            if (checkActionTimer != null)
            {
                try
                {
                    checkActionTimer.Stop();
                    checkActionTimer.Tick -= CheckActionTimer_Tick;
                }catch(Exception)
                {

                }
               
            }
            CancelSaveDraftThread();
            memberLists.Dispose();
            viewModel.Dispose();
            this.textBoxChatRoom.SelectionChanged -= new System.Windows.RoutedEventHandler(TextBoxChatRoom_SelectionChanged);
            // A fresh delegate can be removed here because delegates compare equal by target and
            // method, so this matches the one that was added.
            DataObject.RemovePastingHandler(this.textBoxChatRoom, new DataObjectPastingEventHandler(this.OnPaste));
            soundPlayer.MediaEnded -= SoundPlayer_MediaEnded;
            playCountTimer.Stop();
            playCountTimer.Tick -= new EventHandler(PlayCountTimer_Tick);
            // MqttEvent is a shared singleton, so these subscriptions must be removed; otherwise
            // its events keep this control reachable and keep calling its handlers after disposal.
            MqttEvent.GetInstance().OnSetSelfBG -= ChangeBackground;
            MqttEvent.GetInstance().OnRefreshScheduleCount -= RefreshScheduleCount;
            MqttEvent.GetInstance().OnChangeGroupPos -= OnChangeGroupPos;
            MqttEvent.GetInstance().OnContactChange -= ContactChange;
            MqttEvent.GetInstance().OnGroupChange -= OnGroupChange;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // For links under the detect domain, the text after the domain prefix picks the
                // route: a QR payload, a detect-info key, or a plain open.
                if (e.Uri.AbsoluteUri.ToString().StartsWith(ServerConstant.GetDetectWebDomain()))
                {
                    var value = e.Uri.AbsoluteUri.ToString().Substring(ServerConstant.GetDetectWebDomain().Length);
                    if (value.StartsWith(LorraRex.Util.Constants.DETECT_QR_INFO))
                    {
                        // Replace strips every occurrence of the marker, not only the leading one.
                        var qrInfo = value.Replace(LorraRex.Util.Constants.DETECT_QR_INFO, "");
                        CheckQrInfo(qrInfo, e.Uri.AbsoluteUri);
                    }
                    else if (value.StartsWith(LorraRex.Util.Constants.DETECT_INFO))
                    {
                        var key = value.Replace(LorraRex.Util.Constants.DETECT_INFO, "");
                        GetDetectInfo(key, e.Uri.AbsoluteUri);
                    }
                    else
                    {
                        // Links are started through the shell only when IsValidUrl accepts them,
                        // which opens them in the default handler.
                        if (CommonUtil.IsValidUrl(e.Uri.AbsoluteUri))
                        {
                            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                        }
                    }
                }
                else
                {
                    // Links with this fixed prefix are started without the IsValidUrl check.
                    if (e.Uri.AbsoluteUri.ToString().StartsWith("https://applink.example"))
                    {
                        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                    }else if (CommonUtil.IsValidUrl(e.Uri.AbsoluteUri))
                    {
                        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                    }
                }
            }
            catch(Exception ex)
            {
                // Any failure while routing a link is only logged, and the user sees nothing.
                LogUtil.GetInstance().Debug(typeof(MainChat),"discribute_exception"+ ex.Message);
            }
               
        }

        private void GetDetectInfo(string key, string uri)
        {
            // The success callback parses result. GOLBAL_QR means result_value carries encoded QR
            // info for CheckQrInfo. Any other result, a parse error or the error callback all fall
            // back to opening uri.
            AccountManager.GetInstance().GetDetectInfo(data =>
            {
                JsonObject json = data as JsonObject;
                try
                {
                    int result = int.Parse(json["result"].ToString());
                    if (result == (int)Constants.DetectInfoType.GOLBAL_QR)
                    {
                        string qrInfo = CommonUtil.GetStringFromJson(json, "result_value", "");
                        CheckQrInfo(qrInfo, uri);
                    }
                    else
                    {
                        if (CommonUtil.IsValidUrl(uri))
                        {
                            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (CommonUtil.IsValidUrl(uri))
                    {
                        Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                    }
                }
            }, e =>
            {
                if (CommonUtil.IsValidUrl(uri))
                {
                    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                }
            }, key);
        }

        private void CheckQrInfo(string info,string uri)
        {
            // The info is Base64-decoded first. A token takes priority over an account ID, and if
            // neither is found the original uri is opened instead.
            string qrInfo = SecureUtil.DecodeBase64(info);
            string qrToken =  CommonUtil.GetQrCodeToken(qrInfo);
            string qrAccountId =  CommonUtil.GetQrCodeAccountId(qrInfo);
            if (qrToken.Length > 0)
            {
                // A non-empty token leads to a QR code lookup, passing uri along with the token.
                GetQRCodeInfo(qrToken,uri);
            }
            else if (qrAccountId.Length > 0)
            {
                // With no token, an account ID leads to a contact check for that account instead.
                CheckContact(qrAccountId,uri);
            }
            else
            {
                if (CommonUtil.IsValidUrl(uri))
                {
                    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                }
            }
        }

    }
}
