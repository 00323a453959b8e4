/*
 * Handles the card window's edit interactions: copying the card through the account service,
 * saving title, content, checklist and reply drafts when their editors lose focus, clearing the
 * expiry, opening context menus, sizing the window, turning links in text boxes into clickable
 * hyperlinks, uploading dropped files and renaming files. Server calls pass a success callback and
 * a fail callback, and both read a numeric status and show dialogs on the UI thread through
 * DispatcherUtil.BeginInvoke. Title and content editors report a caller code (1 title, 2 content,
 * 0 cancel) to CheckRefreshDataAndFalseEdited. It uses the Edited and DataChangeBetweenEdited
 * fields to decide whether the card must be reloaded once editing ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;

using System.Threading;
using System.Text.RegularExpressions;
using System.Diagnostics;
using CommunityToolkit.Mvvm.Messaging;
using static LorraRex.Util.CommonUtil;
using NReco.VideoConverter;
using System.Timers;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.ViewModel;
using LorraRex.DB;
using LorraRex.Util;
using LorraRex.Api.Account;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using ICSharpCode.SharpZipLib.Tar;

namespace LorraRex.Views
{
    /// <summary>
    /// KanbanCardWindow.xaml に対する相互作用ロジック
    /// </summary>
    public partial class KanbanCardWindow
    {
        /// <summary>
        /// copyParamList is positional: index 0 is the board id, 1 the group id, 2 to 7 six auth
        /// values and 8 the card number. Parsing runs before any request, so a short list or a
        /// non-numeric entry throws to the caller and nothing is sent.
        /// </summary>
        private void CopyCard(long kanbanId, KanbanCardData kanbanCardData, List<string> copyParamList)
        {
            long boardId = long.Parse(copyParamList[0]);
            long groupId = long.Parse(copyParamList[1]);
            int auth1 = int.Parse(copyParamList[2]);
            int auth2 = int.Parse(copyParamList[3]);
            int auth3 = int.Parse(copyParamList[4]);
            int auth4 = int.Parse(copyParamList[5]);
            int auth5 = int.Parse(copyParamList[6]);
            int auth6 = int.Parse(copyParamList[7]);
            string cardTitle = "";
            string cardNo = copyParamList[8];
            // The empty initial title is always overwritten by a payload built from the card's
            // display content and the card number.
            cardTitle = CommonUtil.CreateKanbanContentPayload(kanbanCardData.DisplayContent, cardNo);

            // The arguments after the two callbacks are account id, token, source kanban id,
            // target board id, card id, group id, the built title and the six auth values, in that
            // order.
            AccountManager.GetInstance().KanbanCardCopy(data =>
            {
                JsonObject jsonObject = data as JsonObject;

                try
                {
                    // A null response, a missing "status" key or a non-numeric status throws here
                    // and lands in the catch below, which logs and shows a generic error.
                    int status = int.Parse(jsonObject["status"].ToString());

                    if (status == 1)
                    {
                        // On success RemindBoardDataChange is called directly with code 13 and the
                        // original parameter list, without going through the dispatcher.
                        RemindBoardDataChange(13, copyParamList);
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            if (status == 31)
                            {
                                //編集権限がありません。
                                ShowNoEditPermission();
                            }
                            else if (status == 311)
                            {
                                //あなたはアクセスが禁止されています。
                                ShowCusBan();
                            }
                            else
                            {
                                // Any status other than 1, 31 and 311 is shown as its raw number,
                                // so status 500 shows the text "500".
                                ShowServiceErrorDialog("" + status);
                            }
                        }), 0);
                    }
                }
                catch (Exception e)
                {
                    // The inner try keeps a failure while scheduling the dialog from escaping the
                    // callback.
                    try
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            LogUtil.GetInstance().Debug(typeof(KanbanFileData), "板に関する情報の取得に失敗しました" + e.Message);
                            ShowServiceErrorDialog("");
                        }), 0);
                    }
                    catch (Exception err) { }
                }
            }, error =>
            {
                // The fail callback covers transport errors, where no status exists, so it only
                // logs the message and shows an empty error dialog.
                try
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        LogUtil.GetInstance().Debug(typeof(KanbanFileData), "板に関する情報の取得に失敗しました" + error.Message);
                        ShowServiceErrorDialog("");
                    }), 0);
                }
                catch (Exception err) { }
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), kanbanId, boardId, kanbanCardData.CardId, groupId, cardTitle, auth1, auth2, auth3, auth4, auth5, auth6);
        }

        //カバーの削除
        private void RemoveCover_Click(object sender, RoutedEventArgs e)
        {
            // Archived cards and users with Auth below 2 cannot remove the cover, and the click is
            // silently ignored.
            if (viewModel.IsArchived || viewModel.Auth < 2)
            {
                return;
            }
            SetCover(null, "CLEAR");
        }

        //カード名編集中のロストフォーカス
        private void EditTitle_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // If sender is not a Grid the cast yields null and the catch swallows the
                // exception, so nothing is saved.
                KanbanCardDetailData kanbanCardDetailData = (sender as Grid).DataContext as KanbanCardDetailData;
                if (kanbanCardDetailData != null)
                {
                    // A draft is saved only when the edited text differs both from the stored
                    // title and from the last saved draft, so leaving the box twice with the same
                    // text saves it once.
                    if (kanbanCardDetailData.Title != viewModel.EditingTitle && viewModel.EditingTitle != viewModel.TitleDraft)
                    {
                        // Whitespace-only titles are not stored as drafts, but the editor below is
                        // still reset and closed.
                        if (viewModel.EditingTitle.Trim() != "")
                        {
                            viewModel.changeDraft(KanbanCardViewModel.CardDraftType.Title, viewModel.EditingTitle, TimeUtil.GetCurrentMilliseconds());
                            viewModel.TitleDraft = viewModel.EditingTitle;
                        }
                    }
                    // The editing buffer returns to the stored title, so the next edit starts from
                    // the server value and not from the draft.
                    viewModel.EditingTitle = kanbanCardDetailData.Title;
                    kanbanCardDetailData.IsEditingTitle = false;
                    // Caller code 1 marks the title editor for CheckRefreshDataAndFalseEdited.
                    CheckRefreshDataAndFalseEdited(1);
                }
            }
            catch (Exception err) { }

        }

        //内容の編集中のロストフォーカス
        private void EditingContent_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                KanbanCardDetailData kanbanCardDetailData = null;

                // When the event does not come from a Grid with detail data, the first detail
                // message is used instead, and nothing happens if the list is empty.
                if (sender is Grid)
                {
                    kanbanCardDetailData = (sender as Grid).DataContext as KanbanCardDetailData;
                }
                if (kanbanCardDetailData == null)
                {
                    if (viewModel.KanbanCardDetailMessages.Count > 0)
                    {
                        kanbanCardDetailData = viewModel.KanbanCardDetailMessages[0];
                    }
                }
                if (kanbanCardDetailData != null)
                {
                    // The same double comparison as for the title applies, against DisplayContent
                    // and ContentDraft.
                    if (kanbanCardDetailData.DisplayContent != viewModel.EditingContent && viewModel.EditingContent != viewModel.ContentDraft)
                    {
                        if (viewModel.EditingContent.Trim() != "")
                        {
                            viewModel.changeDraft(KanbanCardViewModel.CardDraftType.Content, viewModel.EditingContent, TimeUtil.GetCurrentMilliseconds());
                            viewModel.ContentDraft = viewModel.EditingContent;
                        }
                    }
                    viewModel.EditingContent = kanbanCardDetailData.DisplayContent;
                    kanbanCardDetailData.IsEditingContent = false;
                    // Caller code 2 marks the content editor.
                    CheckRefreshDataAndFalseEdited(2);
                }
            }
            catch (Exception err) { }

        }

        //カード詳細編集のキャンセル
        private void ContentEditCancel_Click(object sender, RoutedEventArgs e)
        {
            KanbanCardDetailData kanbanCardDetailData = (sender as Button).DataContext as KanbanCardDetailData;
            kanbanCardDetailData.IsEditingContent = false;
            // Code 0 means cancel: a pending data change is reloaded if any editor was marked
            // (Edited above 0), and Edited is then reset to -1.
            CheckRefreshDataAndFalseEdited(0);
        }


        //カード詳細編集のOK
        private void ContentEditOK_Click(object sender, RoutedEventArgs e)
        {
            KanbanCardDetailData kanbanCardDetailData = (sender as Button).DataContext as KanbanCardDetailData;

            if (kanbanCardDetailData == null)
            {
                return;
            }

            // SaveKanbanCardContent performs the save; this handler only resolves the bound detail
            // data.
            SaveKanbanCardContent(kanbanCardDetailData);
        }

        //期日のクリア
        private void ClearExpireDate_Click(object sender, RoutedEventArgs e)
        {
            // The event is marked handled first so the click never bubbles to the parent, even on
            // the early returns below.
            e.Handled = true;
            if (viewModel.KanbanId == -1)
            {
                return;
            }

            if (viewModel.KanbanCardDetailMessages == null || viewModel.KanbanCardDetailMessages.Count == 0)
            {
                return;
            }

            KanbanCardDetailData kanbanCardDetailData = viewModel.KanbanCardDetailMessages[0];
            long originExpire = kanbanCardDetailData.Expire;
            // Zero is the value written for a cleared expiry.
            long newExpire = 0;

            kanbanCardDetailData.Expire = newExpire;
            // SetExpireTime recomputes DisplayExpireTime and IsExpired from the new Expire value,
            // so they are read only after this call.
            kanbanCardDetailData.SetExpireTime();

            if (kanbanCardDetailData.IsExpired)
            {
                // An expired card shows the localized expiry label, a line break, then the time
                // text.
                viewModel.ExpireTxt = (string)Application.Current.Resources["exp_time_end"] + "\n" + kanbanCardDetailData.DisplayExpireTime;
            }
            else
            {
                viewModel.ExpireTxt = kanbanCardDetailData.DisplayExpireTime;
            }

            // The previous expiry is passed along with the cleared one, so the change is sent
            // together with the value it replaces.
            EditKanbanCardExpireTime(newExpire, originExpire, kanbanCardDetailData, false);
        }

        //カード名の編集のOK
        private void TitleEditOK_Click(object sender, RoutedEventArgs e)
        {
            KanbanCardDetailData kanbanCardDetailData = (sender as Button).DataContext as KanbanCardDetailData;

            if (kanbanCardDetailData == null)
            {
                return;
            }

            SaveKanbanCardTitle(kanbanCardDetailData);
        }

        //カード名の編集のテキスト入力のPreview処理
        private void textEditTitle_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // PreviewTextInput fires before the typed text is inserted, so the length checked
            // excludes the new input. With a limit of 50, a 50-character title still accepts one
            // more character (51), and the following keystroke is blocked with the over-limit
            // animation.
            if ((sender as TextBox).Text.Length > viewModel.TitleLimit)
            {
                e.Handled = true;
                ShowAnime((string)Application.Current.Resources["kanban_text_over"], true);
            }
        }

        //カード名編集のキャンセル
        private void TitleEditCancel_Click(object sender, RoutedEventArgs e)
        {
            KanbanCardDetailData kanbanCardDetailData = (sender as Button).DataContext as KanbanCardDetailData;
            kanbanCardDetailData.IsEditingTitle = false;
            CheckRefreshDataAndFalseEdited(0);
        }

        //カード名部分のMouseLeftButtonDown処理
        private void Inlist_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Archived cards and Auth 0 users get no menu. Auth 1 and above can open it.
            if (viewModel.IsArchived || viewModel.Auth == 0)
            {
                return;
            }

            try
            {
                TextBlock textBlock = sender as TextBlock;
                // A new menu from BuildMenu is attached on each left click and opened under the
                // text block, shifted 10 units left.
                textBlock.ContextMenu = BuildMenu();
                textBlock.ContextMenu.PlacementTarget = (UIElement)textBlock;
                textBlock.ContextMenu.Placement = PlacementMode.Bottom;
                textBlock.ContextMenu.HorizontalOffset = -10;
                textBlock.ContextMenu.IsOpen = true;
                // Marking the click handled keeps it from reaching the elements underneath once
                // the menu is open.
                e.Handled = true;
            }
            catch (Exception err) { }
        }

        //言語変更
        private void KanbanCardWindow_OnChangeLanguage()
        {
            // A language change closes the window through the close button's handler, with null
            // sender and arguments.
            btnClose_Click(null, null);
        }

        //カードサイズの変更
        private void btnMaxmum_Click(object sender, RoutedEventArgs e)
        {
            // Only Normal switches to Maximized. Maximized and Minimized both fall to Normal.
            if (this.WindowState == System.Windows.WindowState.Normal)
            {
                this.WindowState = System.Windows.WindowState.Maximized;
            }
            else
            {
                this.WindowState = System.Windows.WindowState.Normal;
            }
        }

        //ウィンドウサイズが変わった時のFileWidthの再計算
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The file area width is the window width minus 230. A 1000-wide window gives 770.
            viewModel.FileWidth = (this.Width - 152 - 68 - 10);
        }

        //やることの右クリックメニュー
        private void CheckItem_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            CheckListItemData checkListItemData = (sender as Grid).DataContext as CheckListItemData;

            // Items with ItemId 0 and users with Auth below 2 get no menu, and the event is still
            // handled so no default menu appears.
            if (checkListItemData == null || checkListItemData.ItemId == 0 || viewModel.Auth < 2)
            {
                e.Handled = true;
                return;
            }

            // The built menu is attached to whichever panel raised the event and opened at once.
            if (sender is StackPanel)
            {
                (sender as StackPanel).ContextMenu = BuildCheckListItemContextMenu(checkListItemData, sender);
                (sender as StackPanel).ContextMenu.IsOpen = true;
            }
            else if (sender is Grid)
            {
                (sender as Grid).ContextMenu = BuildCheckListItemContextMenu(checkListItemData, sender);
                (sender as Grid).ContextMenu.IsOpen = true;
            }
            e.Handled = true;
        }

        //ウィンドウの状態が変わった時
        private void Window_StateChanged(object sender, EventArgs e)
        {
            // The flag is updated on every state change, including ones not made through
            // btnMaxmum_Click.
            viewModel.IsMaximized = this.WindowState == System.Windows.WindowState.Maximized;
        }

        //TextBoxのテキストが変わった時(URLなら、Linkに変更し、その逆もしかり)
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;

            // Running the link check on every text change keeps the hyperlink view in step with
            // edits.
            CheckUrlLink(textBox);
        }

        //TextBoxが読み込まれた時(URLなら、Linkに変更し、その逆もしかり)
        private void TextBox_Loaded(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;

            // Running it on load as well converts text that was already set before the box
            // appeared.
            CheckUrlLink(textBox);
        }

        //URLならLinkにかえる処理
        private void CheckUrlLink(TextBox textBox)
        {
            // The method expects the TextBox to sit in a Grid that also holds a RichTextBox. It
            // shows the RichTextBox with hyperlinks when the text contains a link, and the plain
            // TextBox otherwise.
            string text = textBox.Text;

            RichTextBox richTextBox = null;
            Grid parent = textBox.Parent as Grid;
            Regex regex = new Regex(@"\b((?:ht|f)tps?:(?://[a-z0-9_#%=@.\/#&+-]+)+|(?<=(^|\s))www.[a-z0-9_#%=@.\/#&+-]+|[a-z0-9_#%=@.\/#&+-]+@[a-z0-9_%=@.\/#&+-]+\.[a-z0-9]+)\b/i", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            Match match = regex.Match(text);
            int count = 0;
            // The loop runs at most once, so count only records whether any match exists.
            while (match.Success)
            {
                count += 1;
                break;
            }
            // Without a link, a box previously switched to the hyperlink view is restored: the
            // RichTextBox is hidden and the TextBox shown again.
            if (count == 0)
            {
                if (textBox.Visibility == Visibility.Collapsed)
                {
                    for (int ai = parent.Children.Count - 1; ai >= 0; ai--)
                    {
                        if (parent.Children[ai] is RichTextBox)
                        {
                            richTextBox = parent.Children[ai] as RichTextBox;
                            break;
                        }
                    }
                    if (richTextBox != null)
                    {
                        richTextBox.Visibility = Visibility.Collapsed;
                    }
                    textBox.Visibility = Visibility.Visible;
                }
                return;
            }

            FlowDocument flowDocument = new FlowDocument();
            int index = 0;
            // Matching restarts from the beginning because the earlier match was used only as a
            // presence test.
            match = regex.Match(text);

            Paragraph paragraph = new Paragraph();
            flowDocument.Blocks.Add(paragraph);

            while (match.Success)
            {
                // Group 0, the whole match, always has a capture when the match succeeds, so each
                // match is handled once as a whole and the break skips its inner groups.
                for (int i = 0; i < match.Groups.Count; i++)
                {
                    if (match.Groups[i].Captures.Count > 0)
                    {
                        CaptureCollection cc = match.Groups[i].Captures;
                        for (int j = 0; j < cc.Count; j++)
                        {
                            Capture ci = cc[j];
                            string contentText = text.Substring(index, ci.Index - index);
                            if (contentText.Length > 0)
                            {
                                Run run = new Run(contentText);
                                paragraph.Inlines.Add(run);
                            }
                            string urlText = ci.ToString();
                            if (IsValidUrl(urlText))
                            {
                                Run run = new Run(urlText);
                                Hyperlink hyperlink = new Hyperlink(run) { NavigateUri = new Uri(urlText) };
                                hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
                                paragraph.Inlines.Add(hyperlink);
                            }
                            else if (IsMailUrl(urlText))
                            {
                                Run run = new Run(urlText);
                                Hyperlink hyperlink = new Hyperlink(run) { NavigateUri = new Uri("mailto:" + urlText) };
                                hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
                                paragraph.Inlines.Add(hyperlink);
                            }
                            else
                            {
                                Run run = new Run(urlText);
                                paragraph.Inlines.Add(run);
                            }
                            // index moves to the end of the match, so the next slice starts right
                            // after this link.
                            index = ci.Index + urlText.Length;

                        }
                        break;
                    }
                }
                match = match.NextMatch();
            }

            // The text after the last link is appended so no characters are lost.
            if (count > 0 && index < text.Length)
            {
                string contentText = text.Substring(index, text.Length - index);
                Run run = new Run(contentText);
                paragraph.Inlines.Add(run);
            }

            // The last RichTextBox child of the parent is used. If none exists, the built document
            // is dropped and the TextBox stays visible.
            for (int ai = parent.Children.Count - 1; ai >= 0; ai--)
            {
                if (parent.Children[ai] is RichTextBox)
                {
                    richTextBox = parent.Children[ai] as RichTextBox;
                    break;
                }
            }
            if (richTextBox != null)
            {
                richTextBox.Document = flowDocument;
                textBox.Visibility = Visibility.Collapsed;
                richTextBox.Visibility = Visibility.Visible;
            }
        }

        //リンククリック時の処理
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {

                // Only mailto: links or addresses accepted by IsValidUrl are launched, so other
                // schemes in a link are ignored.
                if (e.Uri.AbsoluteUri.ToString().StartsWith("mailto:") || IsValidUrl(e.Uri.AbsoluteUri))
                {
                    // UseShellExecute hands the address to the shell, which opens the default
                    // browser or mail client instead of trying to run it as a program.
                    Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                // Launch failures are only logged, and the user sees no dialog.
                LogUtil.GetInstance().Debug(typeof(MainChat), "リンクの遷移に失敗しました。" + ex.Message);
            }
        }

        //選択中のテキストをReplySelectに保存
        private void TextBoxReply_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox)
            {
                // ReplySelect holds the current selection from either box type, so a later reply
                // can use the selected text.
                ReplySelect = (sender as TextBox).SelectedText;
            }
            else if (sender is RichTextBox)
            {
                ReplySelect = ((sender as RichTextBox).Selection as TextRange).Text;
            }
        }

        //ReplySelectの初期化
        private void TextBoxReply_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the box clears the stored selection, so a stale selection is never reused.
            ReplySelect = "";
        }

        //やることの編集中のロストフォーカス
        private void TodoItem_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox)
            {
                CheckListItemData kChecklistItemData = (sender as TextBox).DataContext as CheckListItemData;
                // Nothing is saved when the draft still equals the stored title.
                if (kChecklistItemData.Title != kChecklistItemData.Draft)
                {
                    if (kChecklistItemData.Draft.Trim() != "")
                    {
                        // A non-empty draft is stored under this item's ItemId.
                        viewModel.changeDraft(KanbanCardViewModel.CardDraftType.Todo, kChecklistItemData.Draft, TimeUtil.GetCurrentMilliseconds(), kChecklistItemData.ItemId);
                    }
                    else
                    {
                        viewModel.changeDraft(KanbanCardViewModel.CardDraftType.Todo, "", TimeUtil.GetCurrentMilliseconds(), kChecklistItemData.ItemId);
                        kChecklistItemData.Draft = kChecklistItemData.Title;
                    }
                }
            }
        }

        //ファイルのアップロード(D&D)
        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] dragFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Dropping more than KanbanMaxFileCount entries rejects the whole drop before any
                // file is read.
                if (dragFiles.Length > KanbanMaxFileCount)
                {
                    ShowMaxSizeDialog();
                    return;
                }
                if (dragFiles.Length == 0)
                {
                    return;
                }
                List<EditPostFile> fileList = new List<EditPostFile>();
                foreach (string file in dragFiles)
                {
                    FileAttributes attributes = File.GetAttributes(file);
                    // Folders are skipped, and a drop made only of folders does nothing.
                    if ((attributes & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        continue;
                    }
                    fileList.Add(new EditPostFile(file, true, null, false));
                }
                if (fileList.Count == 0)
                {
                    return;
                }

                // The upload runs on the thread pool so the window stays responsive while the
                // progress dialog is shown.
                ThreadPool.QueueUserWorkItem(o =>
                {
                    UploadKanbanFiles(fileList);
                });
                ShowProgressDialog();
            }
        }

        //EditedをもとにデータのリフレッシュとEditedの初期化
        private void CheckRefreshDataAndFalseEdited(int from = 0)
        {
            // When data changed during editing, the card is reloaded only when the closing editor
            // is the one recorded in Edited. For example, Edited 1 with code 1 reloads and clears
            // the flag, while Edited 2 with code 1 returns and keeps Edited unchanged.
            if (DataChangeBetweenEdited)
            {
                if (from != 0)
                {
                    if (Edited == from)
                    {
                        LoadKanbanCard(viewModel.KanbanId, viewModel.CardId, RoomId, -1, true);
                        DataChangeBetweenEdited = false;
                    }
                    else if (Edited > 0)
                    {
                        return;
                    }
                }
                else if (Edited > 0)
                {

                    LoadKanbanCard(viewModel.KanbanId, viewModel.CardId, RoomId, -1, true);
                    DataChangeBetweenEdited = false;
                }
            }
            else
            {
                // Without a pending change, a mismatched editor code leaves Edited as it is, and
                // any other case falls through to the reset.
                if (from != 0 && Edited != from)
                {
                    return;
                }
            }
            // -1 marks that no editor is recorded.
            Edited = -1;
        }

        //返信の編集を止めた時
        private void editReply_LostFocus(object sender, RoutedEventArgs e)
        {
            // The reply draft is saved on every focus loss, even when the text did not change.
            viewModel.changeDraft(KanbanCardViewModel.CardDraftType.Reply, viewModel.Reply, TimeUtil.GetCurrentMilliseconds());
        }

        //ファイル名の変更
        private void RenameFile(KanbanFileData fileData, string newName, object dialog = null)
        {
            // The new name is written to fileData only after status 1 and inside the dispatcher
            // call, so the bound name changes on the UI thread and only on success.
            AccountManager.GetInstance().PutRenameFile(new AccountManager.OnRequestSuccessHandler(data =>
            {
                JsonObject jsonObject = data as JsonObject;

                try
                {

                    int status = int.Parse(jsonObject["status"].ToString());

                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        if (status == 1)
                        {
                            fileData.FileName = newName;
                            // The progress dialog opened at the end of this method is closed on
                            // every path: success, error status, parse failure and transport
                            // failure.
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }
                        }
                        else
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }
                            if (status == 31)
                            {
                                //編集権限がありません。
                                ShowNoEditPermission();
                            }
                            else if (status == 311)
                            {
                                //あなたはアクセスが禁止されています。
                                ShowCusBan();
                            }
                            else
                            {
                                LogUtil.GetInstance().Debug(typeof(KanbanFileData), "覚え書きの情報の取得に失敗しました\nstatus:" + status);
                                // Unknown statuses are shown after two line breaks and an empty
                                // pair of parentheses, for example "()404".
                                ShowServiceErrorDialog("\r\n\r\n()" + status);
                            }
                        }
                    }), 0);
                }
                catch (Exception e)
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }
                        LogUtil.GetInstance().Error(typeof(KanbanFileData), $"覚え書きの情報の取得に失敗しました。\r\n{e.Message}\r\nboardId{viewModel.KanbanId}\r\ncardId:{viewModel.CardId}\r\nfileId:{fileData.ObjectId}\r\nfileName:{newName}");
                        ShowServiceErrorDialog("");
                    }), 0);
                }
            }), new AccountManager.OnRequestFailHandler(ee =>
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    // The HTTP status appears only when the failure is a WebException carrying an
                    // HttpWebResponse, and is empty otherwise.
                    LogUtil.GetInstance().Error(typeof(KanbanFileData), $"覚え書きの情報の取得に失敗しました\r\nhttp status:{((ee as System.Net.WebException)?.Response as System.Net.HttpWebResponse)?.StatusCode}\r\n{ee.Message}\r\nboardId:{viewModel.KanbanId}\r\ncardId:{viewModel.CardId}\r\nfileId:{fileData.ObjectId}\r\nfileName:{newName}");
                    ShowServiceErrorDialog("");
                    if (progressDialog != null)
                    {
                        progressDialog.Close();
                    }
                }), 0);
            }), DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), viewModel.KanbanId, viewModel.CardId, fileData.ObjectId, newName);

            // The progress dialog is shown right after the request is issued, and the callbacks
            // close it.
            ShowProgressDialog();
        }
    }
}
