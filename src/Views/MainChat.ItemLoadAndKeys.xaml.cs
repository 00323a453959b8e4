/*
 * Handles the loading of chat list items and the keys of the message box. When a message TextBox
 * loads, text with matching surrogate-pair characters is rebuilt as a FlowDocument and shown in a
 * sibling RichTextBox. When an Image loads without a source, its thumbnail is refreshed or queued
 * for download, and file messages are queued for reload; both loaders then call CheckScrollToLast.
 * PreviewKeyDown and KeyDown work as a pair: PreviewKeyDown routes keys to the @-mention list,
 * opens the last own message for editing, runs Ctrl hotkeys and clears AcceptsReturn when Enter
 * should send, and KeyDown then sends and restores AcceptsReturn. Two helpers write bitmaps to the
 * view model's temp folder as PNG files.
 */
using CefSharp;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.ViewModel;
using LorraRex.Util;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using UserControl = System.Windows.Controls.UserControl;
using Panel = System.Windows.Controls.Panel;

namespace LorraRex.Views
{
    /// <summary>
    /// MainChat.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainChat : UserControl, IDisposable, IRecipient<MainChatViewModel.MainChatAction>
    {
        #region Event

        /// <summary>
        /// Runs when a message TextBox is loaded. HTML messages return before anything else,
        /// including the scroll check. Plain text with no match of the pattern only triggers the
        /// scroll check. Otherwise the text is split into runs and hyperlinks in a FlowDocument,
        /// which is shown in a sibling RichTextBox in place of the TextBox.
        /// </summary>
        private void TextBox_Loaded(object sender, RoutedEventArgs e)
        {
            var ListMessage = (sender as TextBox).DataContext as BaseMessage;

            // && binds tighter than ||, so this reads as "a Message with IsHtml, or a GroupMessage
            // with IsHtml"; either kind returns here.
            if (ListMessage != null && ListMessage is Message && (ListMessage as Message).IsHtml || (ListMessage != null && ListMessage is GroupMessage && (ListMessage as GroupMessage).IsHtml))
                return;

            TextBox tb = sender as TextBox;

            var tempStr = tb.Text;

            // Matches single characters written as UTF-16 surrogate pairs whose high surrogate is
            // U+D83C or U+D83D and whose low surrogate falls in the listed ranges.
            Regex regEmsn = new Regex("\uD83C[\uDF00-\uDFFF]|\uD83D[\uDC00-\uDE4F]|\uD83D[\uDE80-\uDEFF]", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            var mtch = regEmsn.Match(tempStr);

            // cnt only records whether there is at least one match; the loop below stops after its
            // first pass, so cnt ends as 0 or 1.
            int cnt = 0;

            while (mtch.Success)
            {
                cnt++;
                break;
            }

            // With no match the TextBox stays as it is and only the scroll position is checked.
            if (cnt == 0)
            {
                CheckScrollToLast(sender);
                return;
            }

            // For a group message the own user name depends on the group ID, and for a one-to-one
            // message it is the account; isMy then decides whether hyperlinks get the own-message
            // foreground binding.
            var myUserName = ListMessage is GroupMessage ? CommonUtil.GetMyUserName((ListMessage as GroupMessage).GroupID, true) : DataManager.GetInstance().GetAccount();
            var isMy = ListMessage != null && ListMessage.Owner == myUserName;

            FlowDocument fDoc = new FlowDocument();

            Run newRun;
            Hyperlink hyperLink;

            string tempS;
            string emoji;

            // lastI is the index just past the previous match, so the plain text between matches
            // can be cut out. Example: for "ab" followed by one matched pair and "c", the first
            // match is at index 2, giving a run "ab", then the two-char match, and lastI becomes
            // 4.
            int lastI = 0;

            // Starts again from the first match of the same text, since the check above only
            // tested the first match.
            mtch = regEmsn.Match(tempStr);
            Paragraph p = new Paragraph();
            fDoc.Blocks.Add(p);


            while (mtch.Success)
            {
                // Only the first group with captures is used, because of the break below; for this
                // pattern without explicit groups that is group 0, the whole match.
                for (int i = 0; i < mtch.Groups.Count; ++i)
                {
                    if (mtch.Groups[i].Captures.Count > 0)
                    {
                        CaptureCollection CaptureCollections = mtch.Groups[i].Captures;

                        for (int k = 0; k < CaptureCollections.Count; ++k)
                        {
                            Capture cap = CaptureCollections[k];

                            // Text between the previous match and this one becomes a plain Run; an
                            // empty gap, as with two adjacent matches, adds nothing.
                            tempS = tempStr.Substring(lastI, cap.Index - lastI);

                            if (tempS.Length > 0)
                            {
                                newRun = new Run(tempS);
                                p.Inlines.Add(newRun);
                            }


                            emoji = cap.ToString();

                            // Each match is tried as a web URL, then as a mail address; a hit
                            // becomes a Hyperlink handled by Hyperlink_RequestNavigate, and
                            // anything else is added as a plain Run.
                            if (CommonUtil.IsValidUrl(emoji))
                            {
                                newRun = new Run(emoji);
                                hyperLink = new Hyperlink(newRun) { NavigateUri = new Uri(emoji) };

                                if (isMy)
                                {
                                    BindHyperlinkForeground(hyperLink, viewModel);
                                }

                                hyperLink.RequestNavigate += new System.Windows.Navigation.RequestNavigateEventHandler(Hyperlink_RequestNavigate);
                                p.Inlines.Add(hyperLink);
                            }


                            else if (CommonUtil.IsMailUrl(emoji))
                            {
                                newRun = new Run(emoji);
                                // Mail addresses get a mailto: scheme so the Uri and the
                                // navigation handler receive a full URI.
                                hyperLink = new Hyperlink(newRun) { NavigateUri = new Uri("mailto:" + emoji) };

                                if (isMy)
                                {
                                    BindHyperlinkForeground(hyperLink, viewModel);
                                }

                                hyperLink.RequestNavigate += new System.Windows.Navigation.RequestNavigateEventHandler(Hyperlink_RequestNavigate);
                                p.Inlines.Add(hyperLink);
                            }


                            else
                            {
                                newRun = new Run(emoji);
                                p.Inlines.Add(newRun);
                            }

                            // Advancing by the match length (2 UTF-16 chars for a surrogate pair)
                            // makes the next Substring start right after this match.
                            lastI = cap.Index + emoji.Length;
                        }

                        break;
                    }
                }

                mtch = mtch.NextMatch();
            }

            // Text after the last match is appended; if the text ends with a match, lastI equals
            // its length and nothing is added.
            if (cnt > 0 && lastI < tempStr.Length)
            {
                tempS = tempStr.Substring(lastI, tempStr.Length - lastI);

                newRun = new Run(tempS);

                p.Inlines.Add(newRun);
            }


            // The document is applied only if the TextBox text is still the text it was built
            // from.
            if (tb.Text == tempStr)
            {
                // Width is the TextBox width plus 10. When the box measures under 40, as when it
                // has not been laid out yet, the document's formatted width plus 20 is used
                // instead, and the result is capped at 350. Example: ActualWidth 0 with formatted
                // width 80 gives 100; ActualWidth 400 gives 410, capped to 350.
                var wdt = tb.ActualWidth + 10;

                if (wdt < 40)
                {
                    FormattedText formattedText = GetFormattedText(fDoc);
                    wdt = formattedText.WidthIncludingTrailingWhitespace + 20;
                }

                if (wdt > 350)
                    wdt = 350;

                // The RichTextBox is looked up among the TextBox's siblings, last child first, in
                // a StackPanel or VirtualizingStackPanel parent.
                var pr = tb.Parent;
                RichTextBox richTextBox = null;

                if (pr is StackPanel)
                {
                    for (int i = (pr as StackPanel).Children.Count - 1; i >= 0; i--)
                    {
                        if ((pr as StackPanel).Children[i] is RichTextBox)
                        {
                            richTextBox = (pr as StackPanel).Children[i] as RichTextBox;
                            break;
                        }
                    }
                }

                else
                {
                    for (int i = (pr as VirtualizingStackPanel).Children.Count - 1; i >= 0; i--)
                    {
                        if ((pr as VirtualizingStackPanel).Children[i] is RichTextBox)
                        {
                            richTextBox = (pr as VirtualizingStackPanel).Children[i] as RichTextBox;
                            break;
                        }
                    }
                }

                // The RichTextBox copies the TextBox margin, padding, foreground and font size so
                // it lines up the same way. It is made read-only with IsDocumentEnabled so
                // hyperlinks can be clicked, then it is shown and the TextBox hidden; Hidden,
                // unlike Collapsed, keeps the TextBox's layout space.
                if (richTextBox != null)
                {
                    richTextBox.Document = fDoc;
                    richTextBox.MaxWidth = wdt;
                    richTextBox.Margin = tb.Margin;
                    richTextBox.Padding = tb.Padding;
                    richTextBox.Foreground = tb.Foreground;
                    richTextBox.VerticalAlignment = VerticalAlignment.Bottom;
                    richTextBox.HorizontalAlignment = HorizontalAlignment.Left;
                    richTextBox.FontSize = tb.FontSize;
                    richTextBox.IsDocumentEnabled = true;
                    richTextBox.Background = Brushes.Transparent;
                    richTextBox.IsReadOnly = true;
                    richTextBox.BorderThickness = new Thickness(0);

                    richTextBox.Visibility = Visibility.Visible;
                    tb.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Runs when a message Image is loaded, and only acts on an Image with no Source yet. Any
        /// exception is swallowed, which also skips the scroll check for that item.
        /// </summary>
        private void Image_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((sender as Image).Source == null)
                {
                    var ListMessage = (sender as Image).DataContext;

                    // an image, GIF or video shows its thumbnail once the file is here, else asks for it (the message comes again with its thumbPath)
                    if (ListMessage is BaseMessage media && (media.IsImage || media.IsVideo))
                    {
                        media.RefreshImageThumb();
                        // The thumbnail key is read from the message's JSON; an empty key means no
                        // download is queued.
                        string thumbKey = CommonUtil.GetStringFromJson(CommonUtil.GetJsonObjectFromString(media.Msg), LorraRex.Mqtt.MessageKeyConstant.IMAGE_THUMB_KEY, "");
                        // A download is queued only when RefreshImageThumb left ImageData empty,
                        // as a video or image thumbnail depending on the media type.
                        if (media.ImageData == null && thumbKey.Length > 0)
                        {
                            DownloadUtil.GetInstance().Add(media, media.IsVideo ? FileType.VideoThumb : FileType.ImageThumb, thumbKey);
                        }
                    }

                    if (ListMessage is Message)
                    {
                        var msg = ListMessage as Message;

                        // File messages are handed to the view model's reload list by ID, and
                        // group messages follow the same rule.
                        if (msg.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_FILE)
                        {
                            viewModel.AddToReloadList(msg.ID);
                        }
                    }

                    // Groupchat
                    else if (ListMessage is GroupMessage)
                    {
                        var msg = ListMessage as GroupMessage;

                        if (msg.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_FILE)
                        {
                            viewModel.AddToReloadList(msg.ID);
                        }
                    }
                }

                CheckScrollToLast(sender);
            }
            catch { }

            return;
        }

        /// <summary>
        /// Flattens a FlowDocument into one lazy sequence: the inlines of each Paragraph are
        /// yielded one by one, and any other block is yielded whole.
        /// </summary>
        private IEnumerable<object> GetAllObjects(FlowDocument fDoc)
        {
            foreach (var block in fDoc.Blocks)
            {
                if (block is Paragraph)
                {
                    foreach (var inline in (block as Paragraph).Inlines)
                    {
                        yield return inline;
                    }
                }
                else
                    yield return block;
            }
        }

        /// <summary>
        /// Encodes an Image's source as a PNG in the view model's temp image folder, creating the
        /// folder first if it is missing. Returns the full path, or an empty string when any step
        /// throws, including a Source that is not a BitmapSource; the error is only logged.
        /// </summary>
        private string SaveImage(Image fImg)
        {
            string retPath = "";

            try
            {
                if (!Directory.Exists(viewModel.TempImgDir))
                {
                    viewModel.CreateTempDir();
                }

                var tempFileName = Guid.NewGuid().ToString() + ".png";
                var path = Path.Combine(viewModel.TempImgDir, tempFileName);

                // A new GUID name is drawn until no file in the folder has that name.
                if (File.Exists(path))
                {
                    do
                    {
                        tempFileName = Guid.NewGuid().ToString() + ".png";
                        path = Path.Combine(viewModel.TempImgDir, tempFileName);
                    } while (File.Exists(path));
                }

                // One frame is encoded from the source, and the using block closes the stream
                // before the path is returned.
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(fImg.Source as BitmapSource));
                using (var fs = new FileStream(path, FileMode.Create))
                {
                    png.Save(fs);
                }

                retPath = path;
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(MainChat), "SaveImage e -> " + e.Message + " stack -> " + e.StackTrace);
            }

            return retPath;
        }

        /// <summary>
        /// Same steps as SaveImage but takes the BitmapSource directly; returns the PNG path, or an
        /// empty string if anything throws.
        /// </summary>
        private string SaveBitmapSource(BitmapSource bmp)
        {
            string retPath = "";

            try
            {
                if (!Directory.Exists(viewModel.TempImgDir))
                {
                    viewModel.CreateTempDir();
                }

                var tempFileName = Guid.NewGuid().ToString() + ".png";
                var path = Path.Combine(viewModel.TempImgDir, tempFileName);

                if (File.Exists(path))
                {
                    do
                    {
                        tempFileName = Guid.NewGuid().ToString() + ".png";
                        path = Path.Combine(viewModel.TempImgDir, tempFileName);
                    } while (File.Exists(path));
                }

                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = new FileStream(path, FileMode.Create))
                {
                    png.Save(fs);
                }

                retPath = path;
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(MainChat), "SaveImage e -> " + e.Message + " stack -> " + e.StackTrace);
            }

            return retPath;
        }

        /// <summary>
        /// Handles keys before the TextBox acts on them. AcceptsReturn is reset to true on every
        /// key and cleared only when Enter should send, so no newline is inserted before
        /// textBoxChatRoom_KeyDown sends.
        /// </summary>
        private void textBoxChatRoom_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            textBoxChatRoom.AcceptsReturn = true;

            // In @-mention mode, Up, Down and Enter go to the member list through the messenger
            // and are marked handled, so the caret does not move and no newline appears; other
            // keys reach the TextBox unchanged.
            if (viewModel.UseAtSign == true)
            {
                if (e.Key == Key.Up)
                {
                    try
                    {
                        WeakReferenceMessenger.Default.Send(new AtSignMemberListViewModel.AtSignAction()
                        {
                            Type = AtSignMemberListViewModel.AtSignActionType.SelectionUp
                        });

                        e.Handled = true;
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(GetMessageManager), "textBoxChatRoom_PreviewKeyDown Exception : " + ex.Message);
                        LogUtil.GetInstance().Debug(typeof(GetMessageManager), "textBoxChatRoom_PreviewKeyDown Exception Stack : " + ex.StackTrace);
                    }

                    return;
                }

                if (e.Key == Key.Down)
                {
                    try
                    {
                        WeakReferenceMessenger.Default.Send(new AtSignMemberListViewModel.AtSignAction()
                        {
                            Type = AtSignMemberListViewModel.AtSignActionType.SelectionDown
                        });

                        e.Handled = true;
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(GetMessageManager), "textBoxChatRoom_PreviewKeyDown Exception : " + ex.Message);
                        LogUtil.GetInstance().Debug(typeof(GetMessageManager), "textBoxChatRoom_PreviewKeyDown Exception Stack : " + ex.StackTrace);
                    }
                    return;
                }

                if (e.Key == Key.Enter)
                {
                    try
                    {
                        // Enter confirms a highlighted member. With nothing highlighted it leaves
                        // mention mode and is marked handled, so KeyDown does not run and nothing
                        // is sent on this press.
                        if (memberLists.HasSelection())
                        {
                            WeakReferenceMessenger.Default.Send(new AtSignMemberListViewModel.AtSignAction()
                            {
                                Type = AtSignMemberListViewModel.AtSignActionType.SelectionEnter
                            });

                            e.Handled = true;
                            return;
                        }
                        else
                        {
                            viewModel.UseAtSign = false;
                            e.Handled = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(GetMessageManager), "textBoxChatRoom_PreviewKeyDown Exception : " + ex.Message);
                        LogUtil.GetInstance().Debug(typeof(GetMessageManager), "textBoxChatRoom_PreviewKeyDown Exception Stack : " + ex.StackTrace);
                    }

                    return;
                }
            }
            // 위로 누를 경우 마지막 메시지 수정
            else if (e.Key == Key.Up)
            {
                try
                {
                    var chatRoomData = viewModel.GetLastroom();

                    // Without a current room the key is swallowed and nothing else happens.
                    if (chatRoomData == null)
                    {
                        e.Handled = true;
                        return;
                    }

                    bool isfirst = false;

                    if (textBoxChatRoom.Text.Length == 0)
                    {
                        isfirst = true;
                    }

                    if (isfirst)
                    {
                        // 1:1채팅방
                        if (chatRoomData.IsGroup == 0)
                        {
                            // One-to-one rooms look up the last own message by room ID; if there
                            // is none the method returns without handling the key.
                            var editMessage = DBManager.GetInstance().GetMineLastMessage(chatRoomData.ChatRoom.ID);

                            if (editMessage == null)
                                return;

                            viewModel.SetEdit(editMessage);
                            LoadEditText(editMessage.Msg);

                            e.Handled = true;
                        }

                        // 단체채팅방
                        else
                        {
                            GroupMessage editMessage = null;
                            // Groups of type GROUP look up the last own message by the account
                            // read from the group's Me JSON, while other group types search by
                            // group ID alone.
                            if (chatRoomData.GroupInfo.GroupType == (int)ConstantUtil.GroupType.GROUP)
                            {
                                editMessage = DBManager.GetInstance().GetMineLastGroupMessage(chatRoomData.GroupInfo.ID, CommonUtil.GetStringFromJson(CommonUtil.GetJsonObjectFromString(chatRoomData.GroupInfo.Me), "account", ""));
                            }
                            else
                            {
                                editMessage = DBManager.GetInstance().GetMineLastGroupMessage(chatRoomData.GroupInfo.ID);
                            }

                            if (editMessage == null)
                                return;

                            viewModel.SetEdit(editMessage);
                            LoadEditText(editMessage.Msg);

                            e.Handled = true;
                        }
                    }
                }

                catch (Exception ex)
                {
                    e.Handled = true;
                    LogUtil.GetInstance().Debug(typeof(MainChat), "textBoxChatRoom_PreviewKeyDown e -> " + ex.Message);
                }
            }
            // 급한처리
            else if (Keyboard.IsKeyDown(Key.Enter) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                try
                {
                    if (DataManager.GetInstance().IsSendMessageByEnter() || (!DataManager.GetInstance().IsSendMessageByEnter() && Keyboard.Modifiers == ModifierKeys.Alt))
                    {
                        textBoxChatRoom.AcceptsReturn = false;
                    }
                }
                catch (Exception ex)
                {
                    e.Handled = true;
                    LogUtil.GetInstance().Debug(typeof(MainChat), "textBoxChatRoom_PreviewKeyDown e -> " + ex.Message);
                }
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // Ctrl hotkeys: P takes a screenshot, E opens stickers and O sends a file, and
                // each is marked handled so the TextBox ignores it.
                if (e.Key == Key.P)
                {
                    // 스크린샷
                    e.Handled = true;
                    ScreenShot_Click(null, null);
                }
                else if (e.Key == Key.E)
                {
                    // 스티커
                    e.Handled = true;
                    HotkeyOpenSticker();
                }
                else if (e.Key == Key.O)
                {
                    // 파일
                    e.Handled = true;
                    HotkeySendFile();
                }
            }
        }

        /// <summary>
        /// Runs for keys PreviewKeyDown did not handle. A blocked contact shows a dialog and stops
        /// there. In mention mode, the mode ends once the text no longer holds an @. Otherwise
        /// Enter sends under the same setting and Alt rule as PreviewKeyDown, and AcceptsReturn is
        /// set back to true at the end.
        /// </summary>
        private void textBoxChatRoom_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (viewModel.BlockedContact)
                {
                    ShowBlockedDialog();
                    return;
                }

                if (viewModel.UseAtSign == true)
                {
                    string str = textBoxChatRoom.Text;

                    if (!str.Contains("@"))
                    {
                        viewModel.UseAtSign = false;
                    }
                }

                // 보내기
                else if (Keyboard.IsKeyDown(Key.Enter) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    try
                    {
                        if (DataManager.GetInstance().IsSendMessageByEnter() || (!DataManager.GetInstance().IsSendMessageByEnter() && Keyboard.Modifiers == ModifierKeys.Alt))
                        {
                            // While sending is blocked, AcceptsReturn is restored and nothing is
                            // sent.
                            if (viewModel.BlockSendMessage)
                            {
                                textBoxChatRoom.AcceptsReturn = true;
                                return;
                            }

                            // If mention mode is on at this point, it is turned off and the
                            // message is sent only when the member list has nothing selected.
                            if (viewModel.UseAtSign == true)
                            {
                                viewModel.UseAtSign = false;

                                if (!memberLists.HasSelection())
                                {
                                    // Broadcast rooms use their own send path. After either send
                                    // the collected mention names are cleared, so they do not
                                    // carry into the next message.
                                    if (viewModel.IsBroadcast)
                                    {
                                        DoSendBroadcastMessage();
                                    }
                                    else
                                    {
                                        DoSendMessage();
                                    }

                                    AtNames.Clear();
                                }
                            }

                            else
                            {
                                if (viewModel.IsBroadcast)
                                {
                                    DoSendBroadcastMessage();
                                }
                                else
                                {
                                    DoSendMessage();
                                }

                                AtNames.Clear();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(MainChat), "textBoxChatRoom_KeyDown e -> " + ex.Message);
            }

            textBoxChatRoom.AcceptsReturn = true;
        }

        #endregion
    }
}
