/*
 * Handles a kanban card window's file deletion, tag editing, sharing and checklist edits, mostly
 * by showing a dialog or changing local data and then calling AccountManager with the account id,
 * token, kanban id and card id. Server replies arrive in callbacks: status 1 stores last_log_time
 * on the first entry of viewModel.KanbanCardDetailMessages, and any other status or exception
 * shows an error on the dispatcher. Failed edits are undone in one of two ways: the card is
 * reloaded with LoadKanbanCard, or the old value is written back to the item. Checked-state
 * changes use the item's IsClickedTag string to tell a user's press from a change the code makes
 * itself, so each press sends one request.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace LorraRex.Views
{
    public partial class KanbanCardWindow : Window, IDisposable, IRecipient<MyAtSignAction>
    {
        /// <summary>
        /// Asks for confirmation, then deletes one attached file. The card's list is updated before
        /// the server answers, so the user sees the removal at once. If the server refuses or the
        /// call fails, the whole card is reloaded to restore the true state.
        /// </summary>
        private void ShowConfirmDeleteFileDialog(KanbanFileData file)
        {
            var confirmDeleteFileDialog = new CustomDialog() {

                DialogMessage = Application.Current.Resources["S_CONFIRMDELETEFILE"].ToString(),
                Button1Label = Application.Current.Resources["S_CANCEL"].ToString(),
                Button2Label = Application.Current.Resources["S_ERASING"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
            };

            // Setting Owner is what lets CenterOwner place the dialog over this window.
            confirmDeleteFileDialog.Owner = this;
            confirmDeleteFileDialog.SetBtnStyle(1);

            // Only the second button (erase) starts the delete; the first button just closes the
            // dialog.
            confirmDeleteFileDialog.Button2Click = (obj, e) =>
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    // The first detail message holds the card's file list. FileCount is copied
                    // from the list after the removal so the two stay equal.
                    if (viewModel.KanbanCardDetailMessages.Count > 0) {

                        viewModel.KanbanCardDetailMessages[0].FileList.Remove(file);
                        viewModel.KanbanCardDetailMessages[0].FileCount = viewModel.KanbanCardDetailMessages[0].FileList.Count;
                    }
                });

                // The delete call takes a JSON array of object ids, so this one file is sent as an
                // array of one element.
                JsonArray array = new JsonArray();
                array.Add(file.ObjectId);

                AccountManager.GetInstance().KanbanDeleteFile((data) =>
                {
                    var response = data as JsonObject;

                    try
                    {
                        // A response with no "status" field, or a non-numeric one, throws here and
                        // is handled by the catch below like any other failure.
                        int status = int.Parse(response["status"].ToString());

                        if (status == 1)
                        {
                            // A missing last_log_time is stored as 0 rather than failing the whole
                            // success path.
                            long lastLogTime = response["last_log_time"] == null ? 0 : (Int64)response["last_log_time"];
                            viewModel.KanbanCardDetailMessages[0].LastLogTime = lastLogTime;
                            RemindBoardDataChange((int)Mqtt.Event.MqttEvent.MqttCardChangeType.File, null);

                            // A deleted cover file would leave the card pointing at a missing
                            // image, so the cover is cleared by setting it to an empty value.
                            if (file.IsCover) {

                                SetCover(file, "");
                            }

                            string filePath = DataManager.GetInstance().GetKanbanFilePath(file.ObjectId, file.FileName);
                            // The cached card image is dropped before the local copy on disk is
                            // deleted.
                            DataManager.GetInstance().RemoveCardImage(file.ObjectId);

                            if (File.Exists(filePath))
                            {
                                try
                                {
                                    // Objects waiting for finalization may still hold the file
                                    // open, for example an image stream, so they are collected and
                                    // finalized first to give File.Delete a chance to succeed. A
                                    // delete that still fails is ignored, because the server copy
                                    // is already gone.
                                    GC.Collect();
                                    GC.WaitForPendingFinalizers();
                                    File.Delete(filePath);
                                }
                                catch (Exception) { }
                            }
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                // Status 31 goes to ShowNoEditPermission, 311 goes to ShowCusBan,
                                // and any other code is shown after the service-error text. For
                                // example, status 5 displays that text followed by "5".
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
                                    ShowServiceErrorDialog(Application.Current.Resources["S_SERVICE_ERROR"].ToString() + status);
                                }
                            });

                            // The file was already removed from the local list, so the card is
                            // reloaded to bring it back after a refused delete.
                            LoadKanbanCard(viewModel.KanbanId, viewModel.CardId, this.RoomId);
                        }
                    }
                    catch (Exception ex)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), ":KanbanListDelete Error:" + ex.Message);
                            ShowServiceErrorDialog(Application.Current.Resources["S_SERVICE_ERROR"].ToString());
                            LoadKanbanCard(viewModel.KanbanId, viewModel.CardId, this.RoomId);
                        });
                    }
                },
                (Exception ee) =>
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), ":KanbanListDelete Error:" + ee.Message);
                        ShowServiceErrorDialog(Application.Current.Resources["S_SERVICE_ERROR"].ToString());
                        LoadKanbanCard(viewModel.KanbanId, viewModel.CardId, this.RoomId);
                    });
                },
                DataManager.GetInstance().GetAccountId(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                viewModel.KanbanId,
                viewModel.CardId,
                array);
            };

            confirmDeleteFileDialog.ShowDialog();
        }

        /// <summary>
        /// Opens the tag dialog only for users at or above edit rights. Below that, the press is
        /// marked handled and nothing else happens. The card is reloaded only when the dialog
        /// returns true, and ShowDialog returns a bool? whose Value is read directly.
        /// </summary>
        private void EditCardTag_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.Auth < (int)KanbanAuth.EDIT)
            {
                e.Handled = true;
            }
            else {
                KanbanSetTagDialog kanban_tag = new KanbanSetTagDialog(viewModel.KanbanId, viewModel.BoardId, viewModel.CardId);
                kanban_tag.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                kanban_tag.Owner = DialogUtil.FindOwnerWindow(this);
                if (kanban_tag.ShowDialog().Value)
                {
                    LoadKanbanCard(viewModel.KanbanId, viewModel.CardId, this.RoomId, 6,true);
                }
            }
        }

        /// <summary>
        /// Shares the card through the forward-contact dialog. Afterwards it warns about any
        /// contacts that could not receive it.
        /// </summary>
        private void Share_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.Auth < (int)KanbanAuth.EDIT)
            {
                e.Handled = true;
            }
            else
            {
                // The list starts empty and is handed to the dialog. If it holds entries when
                // ShowDialog returns, they were added while the dialog was open, and the warning
                // below is shown.
                List<CompoundContact> banList = new List<CompoundContact>();

                string kanbanTitle = GetKanbanTitleForShare(this.RoomId);
                ForwardContactDialog forwarContactDialog = new ForwardContactDialog(viewModel.KanbanId, viewModel.CardId, kanbanTitle, banList);
                forwarContactDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                forwarContactDialog.Owner = DialogUtil.FindOwnerWindow(this);
                forwarContactDialog.ShowDialog();

                if (banList != null && banList.Count > 0)
                {
                    // The warning text is formatted with the number of entries. Button1Close is
                    // false, so pressing the details button opens the list window and the warning
                    // stays open behind it.
                    CustomDialog customDialog = new CustomDialog()
                    {
                        Title = Application.Current.Resources["S_WARNING"].ToString(),
                        DialogMessage = String.Format(Application.Current.Resources["S_WARNING_TRANSMIT_LIST"].ToString(), banList.Count),
                        Button1Label = Application.Current.Resources["S_DETAIL"].ToString(),
                        Button2Label = Application.Current.Resources["S_CONFIRM"].ToString(),
                        Button1Close = false,
                        Button1Click = (obj, ex) =>
                        {
                            BanGroupListWindow banGroupListWindow = new BanGroupListWindow(banList);
                            banGroupListWindow.Owner = DialogUtil.FindOwnerWindow(this);
                            banGroupListWindow.ShowDialog();
                        },
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        ResizeMode = ResizeMode.NoResize,
                    };

                    customDialog.Owner = DialogUtil.FindOwnerWindow(this);
                    customDialog.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Builds the title used when sharing. A room id with a dash is read as two user ids joined
        /// by a dash. Any other room id is parsed as a group id.
        /// </summary>
        private string GetKanbanTitleForShare(string roomId)
        {
            string kanbanTitle = "";
            // Only the first two dash-separated parts are used. A part that is not a number makes
            // long.Parse throw.
            if (roomId.Contains("-")) {
                long user1Id = long.Parse(roomId.Split('-')[0]);
                long user2Id = long.Parse(roomId.Split('-')[1]);
                long accountId = DataManager.GetInstance().GetAccountId();

                // The current account's own name comes from the nickname setting, and the other
                // user's name comes from the contact database. For example, room "5-9" with
                // account 5 and contact 9 named "Ann" gives nickname + "-Ann".
                if (user1Id == accountId)
                {
                    kanbanTitle += DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                }
                else {
                    Contact c1 = DBManager.GetInstance().GetContactByUserId(user1Id);
                    // If either contact is unknown, the partly built name is dropped and the
                    // stored kanban title is returned instead.
                    if (c1 == null) {

                        return DataManager.GetInstance().GetKanbanTitle(roomId);
                    }
                    kanbanTitle = c1.DisplayName;
                }
                if (user2Id == accountId)
                {
                    kanbanTitle +=  "-" + DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                }
                else {
                    Contact c2 = DBManager.GetInstance().GetContactByUserId(user2Id);
                    if (c2 == null)
                    {

                        return DataManager.GetInstance().GetKanbanTitle(roomId);
                    }
                    kanbanTitle += "-" + c2.DisplayName;
                }
            } else
            {
                // A group with no stored info leaves the title empty, so the fallback below
                // applies.
                GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(long.Parse(roomId));
                if (groupInfo != null) { 
                    kanbanTitle = groupInfo.GroupName;
                }
            }

            // An empty result, such as an empty nickname or group name, also falls back to the
            // stored kanban title.
            if (kanbanTitle.Length == 0)
            {
                kanbanTitle = DataManager.GetInstance().GetKanbanTitle(roomId);
            }

            return kanbanTitle;
        }

        /// <summary>
        /// Opens the add-item box of a checklist. It can be called from a StackPanel or a TextBox
        /// in the template, or directly with the card detail data as the sender. The data comes
        /// from DataContext in the first two cases and from the sender itself in the third.
        /// </summary>
        private void AddCheckListItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.Auth < (int)KanbanAuth.EDIT)
            {
                e.Handled = true;
            }
            else {
                KanbanCardDetailData kanbanCardDetailData = null;
                if (sender is StackPanel)
                {
                    kanbanCardDetailData = (sender as StackPanel).DataContext as KanbanCardDetailData;
                }
                else if (sender is TextBox)
                {
                    kanbanCardDetailData = (sender as TextBox).DataContext as KanbanCardDetailData;
                }
                else if (sender is KanbanCardDetailData)
                {
                    kanbanCardDetailData = sender as KanbanCardDetailData;
                }

                if (kanbanCardDetailData == null)
                {
                    return;
                }
                else if (listCardDetail.Items.Count > 0)
                {

                    // The add box is looked up by name inside the first list item's container
                    // only. If that container or the named control is missing, or the control is
                    // not a TextBox, nothing is opened.
                    ListViewItem listViewItem = listCardDetail.ItemContainerGenerator.ContainerFromIndex(0) as ListViewItem;
                    var foundControl = FindVisualChildByName<ContentPresenter>(listViewItem, "CheckListAddItem");
                    if (foundControl != null && foundControl is TextBox)
                    {
                        TextBox textBox = foundControl as TextBox;
                        textBox.Text = "";
                        // IsAddNewItem shows the add row for this detail item. Edited records that
                        // an add-item write is in progress.
                        kanbanCardDetailData.IsAddNewItem = true;
                        Edited = (int)WriteRequestType.ADD_CHECKLIST_ITEM;

                        // Focus and caret placement are queued on the dispatcher so they run after
                        // this mouse handler returns. Select with length 0 puts the caret at the
                        // end of the text, which is empty at this point.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            textBox.Focus();
                            textBox.Select(textBox.Text.Length, 0);
                        });
                    }

                    // Opening the add box also ends any title edit still active in NowGrid, and
                    // clears NowGrid.
                    if (NowGrid != null)
                    {
                        if ((NowGrid.DataContext as CheckListItemData).IsEditingTitle == true)
                        {
                            (NowGrid.DataContext as CheckListItemData).IsEditingTitle = false;
                            NowGrid = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// WPF raises Checked before Click for the same press. A press on an unchecked button
        /// therefore reaches RadioButton_Checked first, which sets the tag and sends the request,
        /// and this handler only clears the tag. A press on an already checked radio button raises
        /// no Checked, so the tag is empty here and the item's IsChecked is flipped instead, which
        /// lets a checked item be unchecked.
        /// </summary>
        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            CheckListItemData itemData = (sender as RadioButton).DataContext as CheckListItemData;
            if (itemData == null || viewModel.Auth < (int)KanbanAuth.EDIT)
            {
                e.Handled = true;
            }
            else
            {
                // An empty tag means this Click was not preceded by a code-driven or handled
                // Checked event.
                if (itemData.IsClickedTag.Equals("true"))
                {
                    itemData.IsClickedTag = "";
                }
                else
                    itemData.IsChecked = !itemData.IsChecked;
            }
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            CheckListItemData itemData = (sender as RadioButton).DataContext as CheckListItemData;
            if (itemData == null || viewModel.Auth < (int)KanbanAuth.EDIT)
            {
                itemData.IsChecked = !itemData.IsChecked;
                e.Handled = true;
            }
            else
            {
                // A "true" tag marks a change made by the code itself, such as a rollback in
                // SetCheckListItemChecked. It is consumed here so no second request is sent.
                if (itemData.IsClickedTag == "true")
                {
                    itemData.IsClickedTag = "";
                }
                else
                {
                    // The tag is set before the request so the Click that follows this press only
                    // clears it and does not toggle the item again.
                    itemData.IsClickedTag = "true";
                    SetCheckListItemChecked(itemData, true);
                }
            }
        }

        private void RadioButton_UnChecked(object sender, RoutedEventArgs e)
        {
            CheckListItemData itemData = (sender as RadioButton).DataContext as CheckListItemData;
            if (itemData == null || viewModel.Auth < (int)KanbanAuth.EDIT)
            {
                e.Handled = true;
            }
            else
            {
                // Same tag rule as RadioButton_Checked. An Unchecked caused by a rollback is
                // consumed, and any other Unchecked sends the unchecked state.
                if (itemData.IsClickedTag == "true")
                {
                    itemData.IsClickedTag = "";
                }
                else
                    SetCheckListItemChecked(itemData, false);
            }
        }

        /// <summary>
        /// Sends the new checked state of one checklist item. The title argument is null here and
        /// only the check value (1 or 0) is given.
        /// </summary>
        private void SetCheckListItemChecked(CheckListItemData checkListItemData, bool isChecked)
        {
            AccountManager.GetInstance().KanbanCardEditCheckList(
            (data) =>
            {
                var response = data as JsonObject;

                try
                {
                    int status = int.Parse(response["status"].ToString());
                    if (status == 1)
                    {
                        {
                            // The extra block has no effect. It only scopes lastLogTime.
                            long lastLogTime = response["last_log_time"] == null ? 0 : (Int64)response["last_log_time"];
                            viewModel.KanbanCardDetailMessages[0].LastLogTime = lastLogTime;
                            RemindBoardDataChange((int)Mqtt.Event.MqttEvent.MqttCardChangeType.CheckCheckList, null);
                        }
                    }
                    else
                    {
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
                                ShowServiceErrorDialog(Application.Current.Resources["S_SERVICE_ERROR"].ToString() + status);
                            }

                            // Rollback: the tag is set before IsChecked is flipped back. When the
                            // resulting Checked or Unchecked event arrives, it finds the tag,
                            // clears it and sends no request. For example, a failed check
                            // (isChecked true) sets IsChecked to false, and the Unchecked handler
                            // then only clears the tag.
                            checkListItemData.IsClickedTag = "true";
                            checkListItemData.IsChecked = !isChecked;
                        });
                    }
                }
                catch (Exception ex)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), ":KanbanListDelete Error:" + ex.Message);
                        ShowServiceErrorDialog(Application.Current.Resources["S_SERVICE_ERROR"].ToString());

                        checkListItemData.IsClickedTag = "true";
                        checkListItemData.IsChecked = !isChecked;
                    });
                }
            },
            (Exception ee) =>
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), ":KanbanListDelete Error:" + ee.Message);
                    ShowServiceErrorDialog(Application.Current.Resources["S_SERVICE_ERROR"].ToString());

                    checkListItemData.IsClickedTag = "true";
                    checkListItemData.IsChecked = !isChecked;
                });
            },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            viewModel.KanbanId,
            viewModel.CardId,
            checkListItemData.ItemId,
            null,
            isChecked ? 1 : 0,
            -1);

        }

        /// <summary>
        /// Renames a checklist item at once and leaves edit mode, then confirms with the server.
        /// The previous title is kept so it can be restored on any failure. The current checked
        /// state is sent along so the edit does not change it.
        /// </summary>
        private void SetCheckListItemTitle(CheckListItemData checkListItemData, string title)
        {
            string oldTitle = checkListItemData.Title;
            checkListItemData.Title = title;
            checkListItemData.IsEditingTitle = false;
            AccountManager.GetInstance().KanbanCardEditCheckList(
            (data) =>
            {
                var response = data as JsonObject;

                try
                {
                    int status = int.Parse(response["status"].ToString());
                    if (status == 1)
                    {
                        long lastLogTime = response["last_log_time"] == null ? 0 : (Int64)response["last_log_time"];
                        viewModel.KanbanCardDetailMessages[0].LastLogTime = lastLogTime;

                        viewModel.changeDraft(KanbanCardViewModel.CardDraftType.Todo, "", lastLogTime, checkListItemData.ItemId);
                        CheckRefreshDataAndFalseEdited((int)WriteRequestType.EDIT_CHECKLIST_ITEM_TITLE);
                    }
                    else
                    {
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
                                ShowServiceErrorDialog(Application.Current.Resources["S_SERVICE_ERROR"].ToString() + status);
                            }

                            // A refused rename writes the old title back, and does so on the
                            // dispatcher because the object is data the UI is showing.
                            checkListItemData.Title = oldTitle;
                        });
                    }
                }
                catch (Exception ex)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), ":KanbanListDelete Error:" + ex.Message);
                        ShowServiceErrorDialog(Application.Current.Resources["S_SERVICE_ERROR"].ToString());
                        // An exception or a failed call also restores the old title. Unlike a
                        // refused status, it then calls CheckRefreshDataAndFalseEdited with the
                        // title-edit type.
                        checkListItemData.Title = oldTitle;
                        CheckRefreshDataAndFalseEdited((int)WriteRequestType.EDIT_CHECKLIST_ITEM_TITLE);
                    });
                }
            },
            (Exception ee) =>
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), ":KanbanListDelete Error:" + ee.Message);
                    ShowServiceErrorDialog(Application.Current.Resources["S_SERVICE_ERROR"].ToString());

                    checkListItemData.Title = oldTitle;
                    CheckRefreshDataAndFalseEdited((int)WriteRequestType.EDIT_CHECKLIST_ITEM_TITLE);

                });
            },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            viewModel.KanbanId,
            viewModel.CardId,
            checkListItemData.ItemId,
            title,
            checkListItemData.IsChecked ? 1 : 0,
            -1);

        }

        /// <summary>
        /// Adds the text typed in the add box as a new checklist item, then hides the add row. It
        /// finds the box the same way AddCheckListItem_MouseLeftButtonDown does, by name inside the
        /// first list item's container. If the button has no detail data, or the box is not found
        /// as a TextBox, nothing is added.
        /// </summary>
        private void ButtonCheckListAdd_Click(object sender, RoutedEventArgs e)
        {
            KanbanCardDetailData kanbanCardDetailData = (sender as Button).DataContext as KanbanCardDetailData;
            if (kanbanCardDetailData == null) { return; }

            if (listCardDetail.Items.Count > 0)
            {

                ListViewItem listViewItem = listCardDetail.ItemContainerGenerator.ContainerFromIndex(0) as ListViewItem;
                var foundControl = FindVisualChildByName<ContentPresenter>(listViewItem, "CheckListAddItem");
                if (foundControl != null && foundControl is TextBox)
                {
                    TextBox textBox = foundControl as TextBox;

                    // The text is passed as typed. Any check for empty or whitespace-only text
                    // happens inside AddKanbanCardCheckListItem, if anywhere.
                    AddKanbanCardCheckListItem(textBox.Text, kanbanCardDetailData);
                    kanbanCardDetailData.IsAddNewItem = false;
                }
            }
        }
    }
}
