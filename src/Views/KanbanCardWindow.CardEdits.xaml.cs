/*
 * Handles the editing side of a Kanban card window. Clicks on the card's title or content box put
 * the bound KanbanCardDetailData into an editing state, and the save methods send a changed title,
 * content or color through AccountManager.KanbanPutCardEdit. Replies go through KanbanPostReply
 * and, when accepted, trigger LoadKanbanCard, which fetches the card detail, stores the caller's
 * auth level in viewModel.Auth and passes the content to SetKanbanDetailView. Every request takes
 * the account id and token from DataManager and has a success callback that parses the status
 * field and an error callback; their UI-facing work is posted through DispatcherUtil.BeginInvoke.
 * The viewModel's EditingTitle and EditingContent hold the text being edited and are compared
 * against the card's current Title and DisplayContent to skip unchanged edits.
 */
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.ViewModel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.Util;
using Microsoft.Toolkit.Uwp.Notifications;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using QRCoder;
using LostsForYou = LorraRex.Util.ResourceKeys;


namespace LorraRex.Views
{
    public partial class KanbanCardWindow : Window, IRecipient<MyAtSignAction>
    {
        /// <summary>
        /// Posts text as a reply to the card. When status is 1 it resets the reply draft to an
        /// empty string and reloads the whole card so the reply shows up; other statuses,
        /// exceptions and request errors only show a dialog and leave the draft as it was.
        /// </summary>
        private void CreateKanbanReply(long kanbanId, long cardId, string text)
        {
            AccountManager.GetInstance().KanbanPostReply(
                    data =>
                    {
                        // If data is not a JsonObject, obj is null and the indexer below throws
                        // NullReferenceException, which lands in the catch block just like a
                        // missing or non-numeric status.
                        JsonObject obj = data as JsonObject;
                        try
                        {
                            // The status is read as text and parsed, so a non-integer value makes
                            // int.Parse throw and the catch shows the generic reply error.
                            int status = int.Parse(obj[Constants.STATUS].ToString());
                            if (status == 1)
                            {
                                viewModel.changeDraft(KanbanCardViewModel.CardDraftType.Reply, "", 0, -1);
                                // The reload uses the viewModel's ids rather than the kanbanId and
                                // cardId parameters, with the default refreshBoard of -1, so no
                                // board notice is sent, and checkAuth true.
                                LoadKanbanCard(viewModel.KanbanId, viewModel.CardId, this.RoomId);

                            }
                            else
                            {
                                // Statuses 31 and 311 get their own dialogs; any other status is
                                // appended to the reply-rejected text zero-padded to five digits,
                                // so status 42 shows as 00042, while 123456 stays 123456 because
                                // PadLeft never truncates.
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    if (status == 31)
                                    {
                                        ShowNoEditPermission();
                                    }
                                    else if (status == 311)
                                    {
                                        ShowCusBan();
                                    }
                                    else
                                    {
                                        ShowServiceErrorDialog(LostsForYou.KANBAN_SEND_REPLY_REJECT + status.ToString().PadLeft(5, '0'));
                                    }
                                }, 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The log entry carries the exception message plus the kanbanId and
                            // cardId parameters, formatted through a resource template.
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                ShowServiceErrorDialog(LostsForYou.KANBAN_SEND_REPLY_REJECT);
                                LogUtil.GetInstance().Error(typeof(KanbanBoardWindow), string.Format(LostsForYou.KANBAN_CREATE_REJECT_1, ex.Message, kanbanId, cardId));
                            }, 0);
                        }
                    },
                    ee =>
                    {
                        // The request's own error callback mirrors the catch path but logs with a
                        // different template.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            ShowServiceErrorDialog(LostsForYou.KANBAN_SEND_REPLY_REJECT);
                            LogUtil.GetInstance().Error(typeof(KanbanBoardWindow), string.Format(LostsForYou.KANBAN_SEND_REPLY_REJECT_1, ee.Message, kanbanId, cardId));
                        }, 0);
                    },
                    DataManager.GetInstance().GetAccountId(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    kanbanId,
                    cardId,
                    text
                );
        }
        /// <summary>
        /// Only Enter starts a save; every other key is left to the TextBox.
        /// </summary>
        private void textEditTitle_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // The DataContext test both skips items that are not card detail data and binds
                // kanbanCardData for the save call.
                if ((sender as System.Windows.Controls.TextBox).DataContext is KanbanCardDetailData kanbanCardData == false)
                {
                    return;
                }
                // SaveKanbanCardTitle returns at once unless IsEditingTitle is set, so Enter sends
                // nothing unless TextTitle_MouseLeftButtonDown has started an edit.
                SaveKanbanCardTitle(kanbanCardData);
            }
        }
        /// <summary>
        /// Puts the card title into edit mode on click. When the DataContext is not card data or
        /// Auth is below 2, the click is marked handled so the TextBox does not react;
        /// LoadKanbanCard defaults a missing auth to 2, which passes this check.
        /// </summary>
        private void TextTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!((sender as System.Windows.Controls.TextBox).DataContext is KanbanCardDetailData kanbanCardData) || viewModel.Auth < 2)
            {
                e.Handled = true;
                return;
            }
            // The title box is looked up by the name "title" in the first container of
            // listCardDetail. If the list is empty, that container is not generated, or the
            // element is not a TextBox, no edit mode starts, but the checklist and add-item resets
            // below still run.
            if (listCardDetail.Items.Count > 0)
            {
                if (listCardDetail.ItemContainerGenerator.ContainerFromIndex(0) is ListViewItem listViewItem)
                {
                    var TitleTextBox = (object)FindVisualChildByName<ContentPresenter>(listViewItem, "title") as TextBox;
                    if (TitleTextBox != null)
                    {
                        kanbanCardData.IsEditingTitle = true;
                        // Edited is set to 1 for a title edit and to 2 for a content edit.
                        Edited = 1;
                        // Focus followed by Select(length, 0) puts the caret after the last
                        // character with nothing selected.
                        TitleTextBox.Focus();
                        TitleTextBox.Select(TitleTextBox.Text.Length, 0);

                    }
                }

            }
            // Starting a card edit ends a checklist item's title edit held in NowGrid and clears
            // NowGrid; if that item is not in title edit mode, NowGrid is left untouched.
            if (NowGrid != null)
            {
                CheckListItemData checkListItmes = NowGrid.DataContext as CheckListItemData;
                if (checkListItmes.IsEditingTitle == true)
                {
                    checkListItmes.IsEditingTitle = false;
                    NowGrid = null;
                }
            }
            // Any pending add-new-item state on the card is dropped as well.
            if (kanbanCardData.IsAddNewItem == true)
            {
                kanbanCardData.IsAddNewItem = false;
            }
        }
        /// <summary>
        /// Same flow as the title handler, but for the box named "content". Two differences: the
        /// Auth below 2 check happens inside the type match, and an early return never sets
        /// Handled, so the TextBox still receives the click.
        /// </summary>
        private void TextContent_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((sender as System.Windows.Controls.TextBox).DataContext is KanbanCardDetailData kanbanCardData)
            {
                if (viewModel.Auth < 2)
                {
                    return;
                }
                if (listCardDetail.Items.Count > 0)
                {
                    if (listCardDetail.ItemContainerGenerator.ContainerFromIndex(0) is ListViewItem listViewItem)
                    {
                        var ContentTextBox = (object)FindVisualChildByName<ContentPresenter>(listViewItem, "content") as TextBox;
                        if (ContentTextBox != null)
                        {
                            kanbanCardData.IsEditingContent = true;
                            Edited = 2;
                            ContentTextBox.Focus();
                            ContentTextBox.Select(ContentTextBox.Text.Length, 0);

                        }
                    }

                }
                if (NowGrid != null)
                {
                    CheckListItemData checkListItmes = NowGrid.DataContext as CheckListItemData;
                    if (checkListItmes.IsEditingTitle == true)
                    {
                        checkListItmes.IsEditingTitle = false;
                        NowGrid = null;
                    }
                }
                if (kanbanCardData.IsAddNewItem == true)
                {
                    kanbanCardData.IsAddNewItem = false;
                }
            }
        }
        /// <summary>
        /// Ends a content edit. The flag is cleared before comparing, so a repeated call for the
        /// same edit returns at the guard and no second request goes out. Changed text is sent with
        /// EditingContent as the new value and the card's DisplayContent as the old value used for
        /// rollback; unchanged text goes straight to CheckRefreshDataAndFalseEdited.
        /// </summary>
        private void SaveKanbanCardContent(KanbanCardDetailData kanbanCardDetailData)
        {
            if (kanbanCardDetailData.IsEditingContent == false) return;
            kanbanCardDetailData.IsEditingContent = false;
            // Equals is called on viewModel.EditingContent, so it must not be null here.
            if (viewModel.EditingContent.Equals(kanbanCardDetailData.DisplayContent) == false)
            {
                EditKanbanCardContent(viewModel.EditingContent, kanbanCardDetailData.DisplayContent, kanbanCardDetailData);
            }
            else
            {
                CheckRefreshDataAndFalseEdited();
            }
        }
        /// <summary>
        /// Title counterpart of the content save: the flag is cleared first in the same way,
        /// strings are compared with !=, and an unchanged title ends without calling
        /// CheckRefreshDataAndFalseEdited.
        /// </summary>
        private void SaveKanbanCardTitle(KanbanCardDetailData kanbanCardDetailData)
        {
            if (kanbanCardDetailData.IsEditingTitle == false) return;
            kanbanCardDetailData.IsEditingTitle = false;
            if (kanbanCardDetailData.Title != viewModel.EditingTitle)
            {
                EditKanbanCardTitle(viewModel.EditingTitle, kanbanCardDetailData.Title, kanbanCardDetailData);
            }
        }
        /// <summary>
        /// Sends new content for the card. The text is first wrapped by
        /// CommonUtil.CreateKanbanContentPayload together with the room id; an empty result is
        /// treated as a format error, so DisplayContent is set back to oldContent, a dialog is
        /// shown and no request is made.
        /// </summary>
        private void EditKanbanCardContent(string content, string oldContent, KanbanCardDetailData kanbanCardDetailData)
        {
            string payload = CommonUtil.CreateKanbanContentPayload(content, this.RoomId);
            if (payload.Equals(""))
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    kanbanCardDetailData.DisplayContent = oldContent;
                    ShowServiceErrorDialog(LostsForYou.KANBAN_MSG_CONTENT_FORMAT_REJECT);
                }, 0);
                return;
            }
            // Color -1 and the payload are passed by name here; the title edit passes the same -1
            // color positionally with a null payload, and the color edit passes only color.
            AccountManager.GetInstance().KanbanPutCardEdit(
                    (data) =>
                    {
                        JsonObject obj = data as JsonObject;
                        try
                        {
                            int status = int.Parse(obj[Constants.STATUS].ToString());
                            if (status == 1)
                            {
                                // A missing last-log-time field yields 0, while a present value
                                // that cannot convert to long throws and goes to the catch path.
                                long lastlogTime = obj[KanbanKeys.LAST_LOG_TIME] == null ? 0 : (long)obj[KanbanKeys.LAST_LOG_TIME];
                                kanbanCardDetailData.LastLogTime = lastlogTime;
                                // The stored Payload is parsed from the exact string that was
                                // sent, so the card's local data matches what the server accepted.
                                kanbanCardDetailData.Payload = CommonUtil.GetJsonObjectFromString(payload);
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    kanbanCardDetailData.DisplayContent = content;
                                }, 0);
                                // Resets the content draft and records lastlogTime;
                                // RemindBoardDataChange gets 1 after a content edit and 0 after a
                                // title edit.
                                viewModel.changeDraft(KanbanCardViewModel.CardDraftType.Content, "", lastlogTime, -1);
                                RemindBoardDataChange(1);
                                // The saved draft entry is removed and persisted only when Draft
                                // is non-empty and has a "content" entry, so nothing is written
                                // when no draft was kept.
                                if (viewModel.Draft.Count > 0)
                                {
                                    if (viewModel.Draft["content"] != null)
                                    {
                                        viewModel.Draft.Remove("content");
                                        viewModel.SaveDraft();
                                    }
                                }
                                // Setting EditingContent to the sent text and emptying
                                // ContentDraft means a later save without new typing compares
                                // equal and sends nothing.
                                viewModel.EditingContent = content;
                                viewModel.ContentDraft = "";

                            }
                            else
                            {
                                // On a rejected status, DisplayContent is restored before any
                                // dialog so the card shows the last accepted text; 31 and 311 get
                                // their own dialogs, and other codes are appended without the
                                // zero-padding used on the reply path.
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    kanbanCardDetailData.DisplayContent = oldContent;
                                    if (status == 31)
                                    {
                                        ShowNoEditPermission();
                                    }
                                    else if (status == 311)
                                    {
                                        ShowCusBan();
                                    }
                                    else
                                    {
                                        ShowServiceErrorDialog(LostsForYou.KANBAN_MSG_CONTENT_REJECT + status.ToString());
                                    }

                                }, 0);
                            }
                            // This runs after both the accepted and the rejected status branches;
                            // the catch and error paths call it inside their dispatched block
                            // instead.
                            CheckRefreshDataAndFalseEdited();
                        }
                        catch (Exception ex)
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                kanbanCardDetailData.DisplayContent = oldContent;
                                LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), LostsForYou.KANBAN_MSG_CONTENT_REJECT + ex.Message);
                                // Both failure paths show the error dialog with an empty message
                                // and log the detail at Debug level.
                                ShowServiceErrorDialog("");
                                CheckRefreshDataAndFalseEdited();
                            }, 0);
                        }
                    },
                    ee =>
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            kanbanCardDetailData.DisplayContent = oldContent;
                            LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), LostsForYou.KANBAN_MSG_CONTENT_REJECT + ee.Message);
                            ShowServiceErrorDialog("");
                            CheckRefreshDataAndFalseEdited();
                        }, 0);
                    },
                    DataManager.GetInstance().GetAccountId(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    viewModel.KanbanId,
                    viewModel.CardId,
                    color: -1,
                    payload: payload);
        }
        /// <summary>
        /// Sends a new title. On acceptance, the last log time goes to the first entry of
        /// KanbanCardDetailMessages, the card's Title is set, the board is notified with 0, and the
        /// title draft is reset and removed from the saved Draft, as on the content path.
        /// </summary>
        private void EditKanbanCardTitle(string title, string oldTitle, KanbanCardDetailData kanbanCardDetailData)
        {
            AccountManager.GetInstance().KanbanPutCardEdit(
                    (data) =>
                    {
                        JsonObject obj = data as JsonObject;
                        try
                        {
                            int status = int.Parse(obj[Constants.STATUS].ToString());
                            if (status == 1)
                            {
                                long lastlogTime = obj[KanbanKeys.LAST_LOG_TIME] == null ? 0 : (long)obj[KanbanKeys.LAST_LOG_TIME];
                                viewModel.KanbanCardDetailMessages[0].LastLogTime = lastlogTime;
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    kanbanCardDetailData.Title = title;
                                }, 0);
                                RemindBoardDataChange(0);
                                viewModel.changeDraft(KanbanCardViewModel.CardDraftType.Title, "", lastlogTime, -1);
                                if (viewModel.Draft.Count > 0)
                                {
                                    if (viewModel.Draft["title"] != null)
                                    {
                                        viewModel.Draft.Remove("title");
                                        viewModel.SaveDraft();
                                    }
                                }
                                // Keeping EditingTitle equal to the sent title means the != check
                                // in SaveKanbanCardTitle sees no change on the next save.
                                viewModel.EditingTitle = title;
                                viewModel.TitleDraft = "";


                            }
                            else
                            {
                                // A rejection needs no title rollback, because Title is only
                                // written after an accepted response; only the dialog is shown.
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    if (status == 31)
                                    {
                                        ShowNoEditPermission();
                                    }
                                    else if (status == 311)
                                    {
                                        ShowCusBan();
                                    }
                                    else
                                    {
                                        ShowServiceErrorDialog(LostsForYou.KANBAN_MSG_CONTENT_REJECT + status.ToString());
                                    }

                                }, 0);
                            }
                            CheckRefreshDataAndFalseEdited();
                        }
                        catch (Exception ex)
                        {
                            // Exceptions and request errors log at Debug level, show the generic
                            // error and then reset the edit state through
                            // CheckRefreshDataAndFalseEdited.
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), LostsForYou.KANBAN_MSG_CONTENT_REJECT + ex.Message);
                                ShowServiceErrorDialog(LostsForYou.KANBAN_CREATE_REJECT);
                                CheckRefreshDataAndFalseEdited();
                            }, 0);
                        }
                    },
                    ee =>
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), LostsForYou.KANBAN_MSG_CONTENT_REJECT + ee.Message);
                            ShowServiceErrorDialog(LostsForYou.KANBAN_CREATE_REJECT);
                            CheckRefreshDataAndFalseEdited();
                        }, 0);
                    },
                    DataManager.GetInstance().GetAccountId(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    viewModel.KanbanId,
                    viewModel.CardId,
                    title,
                    -1, null);
        }
        /// <summary>
        /// Sends a new color for the card and changes nothing further on acceptance. On a rejected
        /// status, an exception or a request error, Color goes back to oldColor and
        /// viewModel.ColorList is reset so only the oldColor entry is selected. oldColor is used as
        /// an index into ColorList, so it must lie between 0 and Count - 1, or the rollback itself
        /// throws.
        /// </summary>
        private void EditKanbanCardColor(int color, int oldColor, KanbanCardDetailData kanbanCardDetailData)
        {
            AccountManager.GetInstance().KanbanPutCardEdit(
                    (data) =>
                    {
                        JsonObject obj = data as JsonObject;
                        try
                        {
                            int status = int.Parse(obj[Constants.STATUS].ToString());
                            if (status == 1)
                            {
                            }
                            else
                            {
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    kanbanCardDetailData.Color = oldColor;
                                    // Clearing every entry first leaves exactly one selected
                                    // color, even if several were marked before.
                                    foreach (AppColorData data in viewModel.ColorList)
                                    {
                                        data.IsSelected = false;
                                    }
                                    viewModel.ColorList[oldColor].IsSelected = true;
                                    if (status == 31)
                                    {
                                        ShowNoEditPermission();
                                    }
                                    else if (status == 311)
                                    {
                                        ShowCusBan();
                                    }
                                    else
                                    {
                                        ShowServiceErrorDialog(LostsForYou.KANBAN_CREATE_REJECT + status.ToString());
                                    }
                                }, 0);
                            }

                        }
                        catch (Exception ex)
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                kanbanCardDetailData.Color = oldColor;
                                foreach (AppColorData data in viewModel.ColorList)
                                {
                                    data.IsSelected = false;
                                }
                                viewModel.ColorList[oldColor].IsSelected = true;
                                LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), LostsForYou.KANBAN_MSG_COLOR_REJECT + ex.Message);
                                ShowServiceErrorDialog(LostsForYou.KANBAN_CREATE_REJECT);
                            }, 0);
                        }
                    },
                    ee =>
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            kanbanCardDetailData.Color = oldColor;
                            foreach (AppColorData data in viewModel.ColorList)
                            {
                                data.IsSelected = false;
                            }
                            viewModel.ColorList[oldColor].IsSelected = true;
                            LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), LostsForYou.KANBAN_MSG_COLOR_REJECT + ee.Message);
                            ShowServiceErrorDialog(LostsForYou.KANBAN_CREATE_REJECT);
                        }, 0);
                    },
                    DataManager.GetInstance().GetAccountId(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    viewModel.KanbanId,
                    viewModel.CardId,
                    color: color);
        }
        /// <summary>
        /// Fetches the card detail and decides whether the window stays open. With status 1, an
        /// auth of 0 and checkAuth true close the window after the no-view dialog; otherwise the
        /// content goes to SetKanbanDetailView and, when refreshBoard is not -1, that value goes to
        /// RemindBoardDataChange. Status 800, any other status, exceptions and request errors all
        /// close the window after their own dialog.
        /// </summary>
        private void LoadKanbanCard(long kanbanId, long cardId, string roomId, int refreshBoard = -1, bool checkAuth = true)
        {
            AccountManager.GetInstance().KanbanGetCardDetail(
                data =>
                {
                    JsonObject obj = data as JsonObject;
                    try
                    {
                        int status = int.Parse(obj[Constants.STATUS].ToString());
                        if (status == 1)
                        {
                            JsonObject Content = CommonUtil.GetJsonObjectFromJson(obj, "content");
                            // A missing auth defaults to 2, and the value is stored in
                            // viewModel.Auth before the check below, so the click handlers' Auth <
                            // 2 test uses it even while the window is closing.
                            int auth = Content["auth"] == null ? 2 : (int)Content["auth"];
                            viewModel.Auth = auth;

                            // With checkAuth false, an auth of 0 still loads the view, but the
                            // click handlers then refuse edits because 0 is below 2.
                            if (checkAuth && auth == 0)
                            {
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    // progressDialog may not exist, so every closing path checks
                                    // it for null before calling Close.
                                    if (progressDialog != null)
                                    {
                                        progressDialog.Close();
                                    }
                                    ShowNoViewPermission();
                                    this.Close();
                                }, 0);
                            }
                            else
                            {
                                // SetKanbanDetailView and RemindBoardDataChange are called
                                // straight from the callback, not through DispatcherUtil.
                                SetKanbanDetailView(Content);

                                if (refreshBoard != -1)
                                {
                                    RemindBoardDataChange(refreshBoard);
                                }
                            }
                        }
                        else if (status == 800)
                        {
                            // Status 800 shows the card-deleted dialog instead of the generic
                            // service error before closing.
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }
                                ShowCardDeletedDialog();
                                this.Close();
                            }, 0);
                            return;
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }
                                // Any other status is appended, unpadded, to the generic message.
                                ShowServiceErrorDialog(LostsForYou.KANBAN_CREATE_REJECT + status.ToString());
                                this.Close();
                            }, 0);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Parse failures and the request's error callback both log at Debug level,
                        // show the generic error and close the window.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }
                            LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), LostsForYou.KANBAN_MSG_LIST_REJECT + ex.Message);
                            ShowServiceErrorDialog(LostsForYou.KANBAN_CREATE_REJECT);
                            this.Close();
                        }, 0);
                    }
                },
                e =>
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }
                        LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), LostsForYou.KANBAN_MSG_LIST_REJECT + e.Message);
                        ShowServiceErrorDialog(LostsForYou.KANBAN_CREATE_REJECT);
                        this.Close();
                    }, 0);
                },
                DataManager.GetInstance().GetAccountId(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                kanbanId,
                cardId);


        }


    }
}
