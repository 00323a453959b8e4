/*
 * Runs the card window's archive and unarchive requests, loads older activity log entries while
 * the card list scrolls, builds the reply context menu, drives @-mention filtering in the reply
 * box, sends replies on Enter and picks files for upload. The archive calls report success through
 * the view model and the first entry of KanbanCardDetailMessages, which holds card-level fields
 * such as IsArchive, BoardId and LastLogTime. Their failure paths set those fields back to the
 * opposite of the requested action. Mention handling shares the viewModel.UseAtSign flag between
 * PreviewTextInput, KeyUp and Button_Click, and Enter handling depends on PreviewKeyDown running
 * before KeyDown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Windows.ApplicationModel.Calls;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;

namespace LorraRex.Views;

/// <summary>
/// Interaction logic for KanbanCardWindow.xaml
/// </summary>
public partial class KanbanCardWindow : Window, IRecipient<MyAtSignAction>, IDisposable
{
    /// <summary>
    /// Sends the archive request with the account id, token, kanban id and card id. A status of 1
    /// stores last_log_time on the first message and raises board change 10. Status 31 shows the
    /// no-edit-permission message, 311 calls ShowCusBan, and any other status shows a generic error
    /// that includes the code. Every non-success path, parse exceptions included, puts the card
    /// back to not archived on the dispatcher.
    /// </summary>
    private void ArchiveKanbanCard()
    {
        AccountManager.GetInstance().KanbanPutCardArchive(data =>
        {
            JsonObject response = data as JsonObject;
            try
            {
                int code = int.Parse(response["status"].ToString());
                if (code == 1)
                {
                    // A missing last_log_time is stored as 0. This success branch writes to the
                    // view model directly on the callback thread, without going through the
                    // dispatcher.
                    long lastLogTime = response["last_log_time"] == null ? 0 : (long)response["last_log_time"];
                    viewModel.KanbanCardDetailMessages[0].LastLogTime = lastLogTime;
                    // Code 10 here and 11 in UnarchiveKanbanCard tell the board change handler
                    // which of the two actions happened.
                    RemindBoardDataChange(10, null);
                }
                else
                {
                    // The rollback and the dialog both run on the UI thread because this callback
                    // may arrive on another thread.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        viewModel.IsArchived = false;
                        viewModel.KanbanCardDetailMessages[0].IsArchive = 0;
                        SetInListTitle();
                        if (code == 31)
                        {
                            ShowNoEditPermission();
                        }
                        else if (code == 311)
                        {
                            ShowCusBan();
                        }
                        else
                        {
                            ShowServiceErrorDialog("Internal server error. Status = " + code);
                        }
                    });
                }
            }
            catch (Exception e)
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    viewModel.IsArchived = false;
                    viewModel.KanbanCardDetailMessages[0].IsArchive = 0;
                    SetInListTitle();
                    LogUtil.GetInstance().Debug(GetType(), "ArchiveKanbanCard failed, error=" + e.Message);
                    ShowServiceErrorDialog("Internal server error");
                });
            }
        }, ee =>
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                viewModel.IsArchived = false;
                viewModel.KanbanCardDetailMessages[0].IsArchive = 0;
                SetInListTitle();
                LogUtil.GetInstance().Debug(GetType(), "ArchiveKanbanCard failed, error=" + ee.Message);
                ShowServiceErrorDialog("Internal server error");
            });
        }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
            viewModel.KanbanId, viewModel.CardId);
    }

    /// <summary>
    /// boardId is passed through to the request unchanged, with -1 as the default. On success the
    /// board id and position the server returns are copied into the view model and the first
    /// message, and position falls back to 0 if it is absent. Failures set the card back to
    /// archived.
    /// </summary>
    private void UnarchiveKanbanCard(long boardId = -1)
    {
        AccountManager.GetInstance().KanbanPutCardUnarchive(data =>
        {
            JsonObject response = data as JsonObject;
            try
            {
                int code = int.Parse(response["status"].ToString());
                if (code == 1)
                {
                    // Throws if data or board_id is missing. The catch below then rolls the card
                    // back to archived.
                    viewModel.BoardId = (long)((JsonObject)response["data"])["board_id"];
                    double position = CommonUtil.GetDoubleFromJson(response["data"] as JsonObject, "position", 0d);
                    viewModel.KanbanCardDetailMessages[0].BoardId = viewModel.BoardId;
                    viewModel.KanbanCardDetailMessages[0].Position = position;

                    long lastLogTime = response["last_log_time"] == null ? 0 : (long)response["last_log_time"];
                    viewModel.KanbanCardDetailMessages[0].LastLogTime = lastLogTime;

                    // Only the title refresh goes through the dispatcher. The fields above are set
                    // on the callback thread.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        SetInListTitle();
                    });
                    RemindBoardDataChange(11, null);
                }
                else
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        viewModel.IsArchived = true;
                        viewModel.KanbanCardDetailMessages[0].IsArchive = 1;
                        SetInListTitle();
                        if (code == 31)
                        {
                            ShowNoEditPermission();
                        }
                        else if (code == 311)
                        {
                            ShowCusBan();
                        }
                        else
                        {
                            ShowServiceErrorDialog("Internal server error. Status = " + code);
                        }
                    });
                }
            }
            catch (Exception e)
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    viewModel.IsArchived = true;
                    viewModel.KanbanCardDetailMessages[0].IsArchive = 1;
                    SetInListTitle();
                    LogUtil.GetInstance().Debug(GetType(), "UnarchiveKanbanCard failed, error=" + e.Message);
                    ShowServiceErrorDialog("Internal server error");
                });
            }
        }, ee =>
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                viewModel.IsArchived = true;
                viewModel.KanbanCardDetailMessages[0].IsArchive = 1;
                SetInListTitle();
                LogUtil.GetInstance().Debug(GetType(), "UnarchiveKanbanCard failed, error=" + ee.Message);
                ShowServiceErrorDialog("Internal server error");
            });
        }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
            viewModel.KanbanId, viewModel.CardId, boardId);
    }

    /// <summary>
    /// Loads older log entries once the last list item scrolls into view. Nothing happens for an
    /// unset kanban (-1), an empty message list, or a card whose first message has DisplayActivity
    /// off, nor while needLoadMoreLog is false or isLoadingLog is true.
    /// </summary>
    private void LogScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (viewModel.KanbanId == -1)
        {
            return;
        }
        if (viewModel.KanbanCardDetailMessages == null || viewModel.KanbanCardDetailMessages.Count <= 0)
        {
            return;
        }
        if (!viewModel.KanbanCardDetailMessages[0].DisplayActivity)
        {
            return;
        }

        if (needLoadMoreLog && !isLoadingLog)
        {
            int lastVisible = GetLastVisibleIndex(sender, listCardDetail);
            // The count must exceed 1, so a list holding only the first entry never triggers a
            // load. The LogId of the last item is the point from which older entries are
            // requested.
            if (lastVisible == listCardDetail.Items.Count - 1 && listCardDetail.Items.Count > 1)
            {
                LoadKanbanLog(viewModel.KanbanId, viewModel.CardId, (listCardDetail.Items[listCardDetail.Items.Count - 1] as KanbanCardDetailData).LogId);
            }
        }
    }

    /// <summary>
    /// Scans from the bottom up and returns the first item whose container overlaps the viewport.
    /// Items without a realized container count as not visible. For example, with 20 items of which
    /// 5 to 9 are on screen, it returns 9, so LogScrollChanged does not load. If no container
    /// overlaps, it falls back to Count - 1, which is -1 for an empty list.
    /// </summary>
    private int GetLastVisibleIndex(object sender, ListView lists)
    {
        int lastVisible = lists.Items.Count - 1;
        if (lists.Items.Count > 0)
        {
            var scrollViewer = (FrameworkElement)sender;

            for (int i = lists.Items.Count - 1; i >= 0; i--)
            {
                var element = (FrameworkElement)lists.ItemContainerGenerator.ContainerFromItem(lists.Items[i]);
                if (IsFullyOrPartiallyVisible(element, scrollViewer))
                {
                    lastVisible = i;
                    break;
                }
            }
        }
        return lastVisible;
    }

    /// <summary>
    /// Maps the child's own rectangle into the scroll viewer's coordinates and tests it against the
    /// viewer's rectangle from its origin, so any overlap at all counts as visible.
    /// </summary>
    private bool IsFullyOrPartiallyVisible(FrameworkElement child, FrameworkElement scrollViewer)
    {
        if (child == null)
            return false;

        var transform = child.TransformToAncestor(scrollViewer);
        var bounds = transform.TransformBounds(new Rect(new Point(0, 0), child.RenderSize));
        var viewport = new Rect(new Point(0, 0), scrollViewer.RenderSize);
        return viewport.IntersectsWith(bounds);
    }

    /// <summary>
    /// Always marks the event handled to suppress the default menu, then opens a freshly built one.
    /// A row without KanbanCardDetailData gets no menu. The copy text comes from the last TextBox
    /// child of the row Grid.
    /// </summary>
    private void Reply_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var kanbanCardDetail = (sender as Grid).DataContext as KanbanCardDetailData;
        if (kanbanCardDetail == null)
        {
            e.Handled = true;
            return;
        }
        e.Handled = true;
        var text = "";
        for (int i = (sender as Grid).Children.Count - 1; i >= 0; i--)
        {
            if ((sender as Grid).Children[i] is TextBox)
            {
                text = ((sender as Grid).Children[i] as TextBox).Text;
                break;
            }
        }
        (sender as Grid).ContextMenu = BuildReplyMenu(kanbanCardDetail, text);
        (sender as Grid).ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// The copy item is always present. The delete item is added only for replies owned by the
    /// current account.
    /// </summary>
    private ContextMenu BuildReplyMenu(KanbanCardDetailData kanbanCardDetail, string text)
    {
        var menu = new ContextMenu();

        var menuItem = new MenuItem
        {
            Header = Application.Current.Resources["mnuCopyText"].ToString()
        };
        menuItem.Click += (sender1, e1) =>
        {
            // ReplySelect is read when the item is clicked, not when the menu is built. An empty
            // selection copies the whole reply text.
            Clipboard.SetText(ReplySelect == "" ? text : ReplySelect);
        };
        menu.Items.Add(menuItem);

        if (kanbanCardDetail.IsOwnerAccount)
        {
            menuItem = new MenuItem
            {
                Header = Application.Current.Resources["Delete"].ToString()
            };
            menuItem.Click += (sender1, e1) =>
            {
                // The index is taken before Remove, because afterwards the reply is no longer in
                // the collection. The reply and its former index are passed to DeleteKanbanReply.
                var index = FindReplyIndex(kanbanCardDetail);
                viewModel.KanbanCardDetailMessages.Remove(kanbanCardDetail);
                DeleteKanbanReply(viewModel.KanbanId, kanbanCardDetail.ReplyId, kanbanCardDetail, index);
            };
            menu.Items.Add(menuItem);
        }

        return menu;
    }

    #region @
    /// <summary>
    /// Accounts with Auth below 2 cannot type at all. Text is checked before the new character is
    /// inserted, so a box already over 5000 characters rejects input, restores viewModel.Reply and
    /// moves the caret back by one, for example from 5001 to 5000.
    /// </summary>
    private void textBoxChatRoom_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        try
        {
            if (viewModel.Auth < 2)
            {
                e.Handled = true;
                return;
            }

            if ((sender as TextBox).Text.Length > 5000)
            {
                e.Handled = true;
                ShowAnime(Application.Current.Resources["MSG_REPLY_MAX_INPUT_LENGTH"].ToString(), true);
                var position = (sender as TextBox).SelectionStart;
                (sender as TextBox).Text = viewModel.Reply;
                (sender as TextBox).SelectionStart = position > 0 ? position - 1 : 0;

                return;
            }

            // Customer-talk rooms and rooms without group info skip mention handling. A
            // non-numeric RoomId makes long.Parse throw, and the catch below swallows it.
            if (RoomId.Contains(Constants.CUSTOMERTALK_ROOM_MAGIC_KEY))
            {
                return;
            }

            GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(long.Parse(RoomId));
            if (groupInfo == null)
            {
                return;
            }

            // The first @ typed outside mention mode turns the mode on, focuses the member list
            // and asks it to load the group's members for this card.
            if (!viewModel.UseAtSign && e.Text == ConstantUtil.AT)
            {
                viewModel.UseAtSign = true;
                memberLists.Focus();
                WeakReferenceMessenger.Default.Send(new AtSignMemberListViewModel2.AtSignAction2
                {
                    Type = AtSignMemberListViewModel2.AtSignActionType2.LoadData,
                    Param = groupInfo, AtSignType = 1, OwnerID = viewModel.CardId
                });
            }
            else if (viewModel.UseAtSign)
            {
                // Text is the box content before e.Text is inserted. The character is appended
                // only if the text does not already end with it. For example, "hi @ab" plus "c"
                // gives the filter "abc", while "hi @ab" plus "b" gives "ab". The @ and space
                // positions are taken before any append.
                var text = (sender as TextBox).Text;
                int atSignPosi = text.LastIndexOf('@');
                int spacePosi = text.LastIndexOf(' ');
                string filterWords;
                if (e.Text == ConstantUtil.AT)
                {
                    filterWords = text.Substring(text.LastIndexOf('@') + 1) + ConstantUtil.AT;
                }
                else if (text.LastIndexOf(e.Text) == text.Length - e.Text.Length)
                {
                    filterWords = text.Substring(text.LastIndexOf('@') + 1);
                }
                else
                {
                    text = text + e.Text;
                    filterWords = text.Substring(text.LastIndexOf('@') + 1);
                }

                // The filter is sent only while the last @ comes after the last space. In "hi
                // @ab", 3 > 2 keeps filtering, while "hi @ab x" ends mention mode. Text with
                // neither character gives -1 for both, which also ends it.
                if (atSignPosi > spacePosi)
                {
                    WeakReferenceMessenger.Default.Send(new AtSignMemberListViewModel2.AtSignAction2
                    {
                        Type = AtSignMemberListViewModel2.AtSignActionType2.LoadWithFilter,
                        Param = groupInfo, Text = filterWords, AtSignType = 1, OwnerID = viewModel.CardId
                    });
                }
                else
                {
                    viewModel.UseAtSign = false;
                }
            }
        }
        catch (Exception edx)
        {
            LogUtil.GetInstance().Debug(typeof(MainChat), "UpdateAtSignMemberListData is error: " + edx.Message);
        }
    }

    /// <summary>
    /// Clears mention mode without changing the reply text.
    /// </summary>
    private void Button_Click(object sender, RoutedEventArgs e)
    {
        viewModel.UseAtSign = false;
    }

    /// <summary>
    /// Runs after the key has changed the text. Backspace re-filters on the text after the last @,
    /// or ends mention mode once that @ is gone or lies before the last space. Space ends the mode
    /// when the last space follows the last @.
    /// </summary>
    private void editReply_KeyUp(object sender, KeyEventArgs e)
    {
        if (!viewModel.UseAtSign)
        {
            return;
        }

        if (RoomId.Contains(Constants.CUSTOMERTALK_ROOM_MAGIC_KEY))
        {
            return;
        }

        GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(long.Parse(RoomId));
        if (groupInfo == null)
        {
            return;
        }

        var text = (sender as TextBox).Text;
        int atSignPosi = text.LastIndexOf('@');
        int spacePosi = text.LastIndexOf(' ');


        if (e.Key == Key.Back)
        {
            if (atSignPosi > spacePosi)
            {
                WeakReferenceMessenger.Default.Send(new AtSignMemberListViewModel2.AtSignAction2
                {
                    Type = AtSignMemberListViewModel2.AtSignActionType2.LoadWithFilter,
                    Param = groupInfo, Text = text.Substring(text.LastIndexOf('@') + 1), AtSignType = 1, OwnerID = viewModel.CardId
                });
            }
            else
            {
                viewModel.UseAtSign = false;
            }
        }

        if (e.Key == Key.Space)
        {
            if (atSignPosi < spacePosi)
            {
                viewModel.UseAtSign = false;
            }
        }
    }
    #endregion

    #region Edit Input
    /// <summary>
    /// Enter without Shift turns AcceptsReturn off when the send-by-Enter setting is on, or on
    /// Alt+Enter when it is off. With it on, the TextBox would take the Enter as a newline instead
    /// of letting editReply_KeyDown send.
    /// </summary>
    private void editReply_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.IsKeyDown(Key.Enter) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            //メッセージ送信(Enter押下)の設定の場合
            if (DataManager.GetInstance().IsSendMessageByEnter())
            {
                editReply.AcceptsReturn = false;
            }
            //メッセージ改行(Enter押下)の設定の場合
            //Altキー＋Enterの場合
            else if (Keyboard.Modifiers == ModifierKeys.Alt)
            {
                editReply.AcceptsReturn = false;
            }
        }
    }

    /// <summary>
    /// Sends on Enter without Shift unless the kanban is unset, the box is empty or there are no
    /// card messages. AcceptsReturn is switched back on at the end in every case, undoing the
    /// change made in PreviewKeyDown.
    /// </summary>
    private void editReply_KeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.IsKeyDown(Key.Enter) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            if (viewModel.KanbanId == -1)
            {
                return;
            }
            if (editReply.Text.Length == 0)
            {
                return;
            }
            if (viewModel.KanbanCardDetailMessages == null || viewModel.KanbanCardDetailMessages.Count == 0)
            {
                return;
            }
            // The box is cleared before the request starts, so the message text only travels on in
            // msg.
            var msg = editReply.Text;
            editReply.Text = "";
            CreateKanbanReply(viewModel.KanbanId, viewModel.CardId, msg);

            e.Handled = true;
        }

        editReply.AcceptsReturn = true;
    }

    /// <summary>
    /// Unset kanbans and accounts with Auth below 2 cannot add files. The dialog is deferred
    /// through the dispatcher so it opens after this mouse event has finished.
    /// </summary>
    private void EditFile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (viewModel.KanbanId == -1 || viewModel.Auth < 2)
        {
            e.Handled = true;
            return;
        }

        DispatcherUtil.BeginInvoke(() =>
        {
            DoAddFile();
        });
    }

    /// <summary>
    /// Selecting more than KanbanMaxFileCount files shows the limit dialog and uploads none.
    /// Otherwise each path is wrapped in an EditPostFile and the upload is queued on the thread
    /// pool, and the progress dialog is shown on the UI thread right after.
    /// </summary>
    private void DoAddFile()
    {
        OpenFileDialog ofd = new OpenFileDialog();
        ofd.Multiselect = true;
        ofd.Filter = "ALL Files (*.*)|*.* ";
        
        if (ofd.ShowDialog() == true)
        {
            if (ofd.FileNames.Length > KanbanMaxFileCount)
            {
                ShowMaxSizeDialog();
            }
            else
            {
                var fileList = new List<EditPostFile>();
                foreach (string fileName in ofd.FileNames)
                {
                    fileList.Add(new EditPostFile(fileName, true, null, false));
                }

                ThreadPool.QueueUserWorkItem((o) =>
                {
                    UploadKanbanFiles(fileList);
                });
                ShowProgressDialog();
            }
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread and hands the whole list to GetPresignedKanbanFileLinks with
    /// false.
    /// </summary>
    private void UploadKanbanFiles(List<EditPostFile> fileList)
    {
        GetPresignedKanbanFileLinks(fileList, false);
    }
    #endregion
}
