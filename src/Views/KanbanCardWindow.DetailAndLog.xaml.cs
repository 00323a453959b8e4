using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Util;
using LorraRex.ViewModel;

namespace LorraRex.Views
{
    public partial class KanbanCardWindow : Window, IDisposable, IRecipient<MyAtSignAction>
    {
        /// <summary>
        /// Modal notice that the card no longer exists, centered on the owner window that
        /// DialogUtil finds for this window.
        /// </summary>
        private void ShowCardDeletedDialog()
        {
            Window errorDialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["app_name"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["kanban_delete_error"].ToString()
            };
            errorDialog.Owner = DialogUtil.FindOwnerWindow(this);
            errorDialog.ShowDialog();
        }

        /// <summary>
        /// Parses one card detail response into view-model collections. The card itself becomes
        /// item 0, built with type 0, and each entry of its "log_content" array is appended with
        /// type 1. Delegates and tags are read only when their keys are present, so a response
        /// without them gives empty lists rather than failing.
        /// </summary>
        private void SetKanbanDetailView(JsonObject cardDetailObject)
        {
            ObservableCollection<KanbanCardDetailData> kanbanCardDetailMessages = new ObservableCollection<KanbanCardDetailData>();
            KanbanCardDetailData kanbanCardDetail = new KanbanCardDetailData(RoomId, cardDetailObject, 0);
            kanbanCardDetailMessages.Add(kanbanCardDetail);

            JsonArray logContent = CommonUtil.GetJArrayFromJson(cardDetailObject, "log_content");
            for (int i = 0; i < logContent.Count; i++)
            {
                JsonObject log = logContent[i] as JsonObject;
                KanbanCardDetailData logOne = new KanbanCardDetailData(RoomId, log, 1);
                kanbanCardDetailMessages.Add(logOne);
            }

            ObservableCollection<KanbanDelegateData> delegateList = new ObservableCollection<KanbanDelegateData>();
            if (cardDetailObject["delegates"] != null)
            {
                JsonArray delegates = CommonUtil.GetJArrayFromJson(cardDetailObject, "delegates");
                for (int i = 0; i < delegates.Count; i++)
                {
                    delegateList.Add(new KanbanDelegateData(delegates[i] as JsonObject, true));
                }
            }

            ObservableCollection<AppColorData> colorList = new ObservableCollection<AppColorData>();
            // Builds color choices with ids 0 through 18 and marks the one equal to the card's
            // Color as selected. For example, a card with Color 4 yields exactly one IsSelected
            // entry, id 4; a Color outside 0..18 leaves none selected.
            for (int i = 0; i < 19; i++)
            {
                AppColorData appColor = new AppColorData(i);
                appColor.IsSelected = kanbanCardDetail.Color == i ? true : false;
                colorList.Add(appColor);
            }

            ObservableCollection<KanbanCardTag> tagList = new ObservableCollection<KanbanCardTag>();
            if (cardDetailObject["tags"] != null)
            {
                JsonArray kanbanTags = CommonUtil.GetJArrayFromJson(cardDetailObject, "tags");
                for (int i = 0; i < kanbanTags.Count; i++)
                {
                    tagList.Add(new KanbanCardTag(kanbanTags[i] as JsonObject, false));
                }
            }

            // The collections are built above on whatever thread called this, and only the
            // assignments to the bound view model are posted to the dispatcher.
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                viewModel.ColorList = colorList;
                viewModel.DelegateList = delegateList;
                // IsArchive is an int flag, and only the value 1 counts as archived.
                viewModel.IsArchived = kanbanCardDetailMessages[0].IsArchive != 1 ? false : true;
                if (kanbanCardDetailMessages[0].IsExpired)
                {
                    viewModel.ExpireTxt = Application.Current.Resources["expired"].ToString() + " " + kanbanCardDetailMessages[0].DisplayExpireTime;
                }
                else
                {
                    viewModel.ExpireTxt = kanbanCardDetailMessages[0].DisplayExpireTime;
                }
                viewModel.KanbanCardDetailMessages = kanbanCardDetailMessages;
                viewModel.TagList = tagList;
                viewModel.EditingTitle = kanbanCardDetailMessages[0].Title;
                viewModel.EditingContent = kanbanCardDetailMessages[0].DisplayContent;
                // Every cover file overwrites CoverPath, so when several files are flagged IsCover
                // the last one in FileList wins.
                foreach (KanbanFileData fileData in kanbanCardDetailMessages[0].FileList)
                {
                    if(fileData.IsCover)
                    {
                        viewModel.CoverPath = fileData.FilePath;
                    }
                }
                if (kanbanCardDetailMessages[0].CoverObject != null)
                {
                    // Any CoverObject other than "0" is shown. For "0" the length is 1, so the
                    // second test also fails and the cover is cleared to "".
                    if (kanbanCardDetailMessages[0].CoverObject != "0" || (kanbanCardDetailMessages[0].CoverObject.Length > 2 && viewModel.CoverPath != ""))
                        viewModel.ViewCoverObject = kanbanCardDetailMessages[0].CoverObject;
                    else
                    {
                        viewModel.ViewCoverObject = "";
                    }
                }
                viewModel.BoardId = kanbanCardDetail.BoardId;
                // These run after every field above is assigned, so the list title and the draft
                // see the new card data. The progress dialog is closed last, once the view is
                // filled.
                SetInListTitle();
                viewModel.GetDraft();
                if (progressDialog != null)
                {
                    progressDialog.Close();
                }
            }));
        }

        /// <summary>
        /// An empty errorMsg leaves Sub2 empty; otherwise the code is framed by newlines, e.g.
        /// "E5-3" becomes "\nE5-3\n". Any exception from creating or showing the dialog is caught
        /// and dropped, so an error report never throws back into the caller.
        /// </summary>
        private void ShowServiceErrorDialog(string errorMsg = "")
        {
            try
            {
                Window serverErrorDialog = new ServerErrorDialog(true)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Sub2 = errorMsg == "" ? "" : "\n" + errorMsg + "\n",
                };
                serverErrorDialog.Owner = DialogUtil.FindOwnerWindow(this);
                serverErrorDialog.ShowDialog();
            }
            catch
            {
            }
        }

        private void ShowNoEditPermission()
        {
            Window errorDialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["app_name"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["khanban_v1_no_editing_error"].ToString()
            };
            errorDialog.Owner = DialogUtil.FindOwnerWindow(this);
            errorDialog.ShowDialog();
        }

        /// <summary>
        /// Same layout as ShowNoEditPermission, but titled with the permission-error resource
        /// instead of the app name.
        /// </summary>
        private void ShowNoViewPermission()
        {
            Window errorDialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["app_permission_error"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["khanban_v1_no_editing_error"].ToString()
            };
            errorDialog.Owner = DialogUtil.FindOwnerWindow(this);
            errorDialog.ShowDialog();
        }

        /// <summary>
        /// The resource string is used as a format pattern, and a fixed name fills its placeholder.
        /// </summary>
        private void ShowCusBan()
        {
            Window errorDialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["app_permission_error"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = String.Format(Application.Current.Resources["group_admin_only_v1_no_editing_error"].ToString(), "ExampleCorp")
            };
            errorDialog.Owner = DialogUtil.FindOwnerWindow(this);
            errorDialog.ShowDialog();
        }

        /// <summary>
        /// A left click on the header panel opens the same menu as a right click, passing the panel
        /// as sender.
        /// </summary>
        private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Menu_ContextMenuOpening(sender, e);
        }

        /// <summary>
        /// Builds a two-item menu that switches the card pane between the expanded detail view and
        /// the activity log. Both click handlers read the DataContext of the StackPanel that opened
        /// the menu, and they do nothing when no card is loaded (KanbanId -1) or the pane is
        /// already in the requested mode.
        /// </summary>
        private void Menu_ContextMenuOpening(object sender, RoutedEventArgs e)
        {
            FrameworkElement openFrame = e.Source as FrameworkElement;
            // Marking the event handled stops the default context menu, so only the menu built
            // here opens.
            e.Handled = true;
            ContextMenu menu = new ContextMenu();
            MenuItem item = new MenuItem()
            {
                Header = ((string)Application.Current.Resources["expanded_view"])
            };
            item.Click += (sender1, e1) =>
            {
                if (viewModel.KanbanId == -1)
                    return;
                if (!((sender as StackPanel).DataContext is KanbanCardDetailData data) || data.DisplayActivity == false)
                {
                    return;
                }
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    // The list is cut down to the header item alone before the card is reloaded,
                    // so stale log rows are not shown while LoadKanbanCard refills the list.
                    ObservableCollection<KanbanCardDetailData> list = new ObservableCollection<KanbanCardDetailData>();
                    data.DisplayActivity = false;
                    list.Add(data);
                    viewModel.KanbanCardDetailMessages = list;
                    LoadKanbanCard(viewModel.KanbanId, viewModel.CardId, RoomId);
                }));
            };
            menu.Items.Add(item);
            item = new MenuItem()
            {
                Header = ((string)Application.Current.Resources["view_activity_log"])
            };
            item.Click += (sender1, e1) =>
            {
                if (viewModel.KanbanId == -1)
                    return;
                if (!((sender as StackPanel).DataContext is KanbanCardDetailData data) || data.DisplayActivity == true)
                {
                    return;
                }
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    ObservableCollection<KanbanCardDetailData> list = new ObservableCollection<KanbanCardDetailData>();
                    data.DisplayActivity = true;
                    list.Add(data);
                    viewModel.KanbanCardDetailMessages = list;
                    // Paging flags are reset so that the request from log id 0 is not skipped by
                    // the isLoadingLog guard in LoadKanbanLog.
                    needLoadMoreLog = false;
                    isLoadingLog = false;
                    LoadKanbanLog(viewModel.KanbanId, viewModel.CardId, 0);
                }));
            };
            menu.Items.Add(item);
            // The menu is anchored under the title in log mode and under the log heading in detail
            // mode, looked up by name within the element that raised the event.
            if ((((sender as StackPanel).DataContext as KanbanCardDetailData)).DisplayActivity)
                menu.PlacementTarget = (openFrame.FindName("StackPanel_Title_Wrapper") as TextBlock);
            else
                menu.PlacementTarget = (openFrame.FindName("ActivityLogName") as TextBlock);
            menu.Placement = PlacementMode.Bottom;
            menu.HorizontalOffset = -10;
            openFrame.ContextMenu = menu;
            openFrame.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Requests one page of card log entries starting after queryLogId, where 0 means the first
        /// page. isLoadingLog stops overlapping requests and is cleared at the end of both the
        /// success and the failure callbacks.
        /// </summary>
        private void LoadKanbanLog(long kanbanId, long cardId, long queryLogId)
        {
            if (isLoadingLog)
            {
                return;
            }
            isLoadingLog = true;
            AccountManager.GetInstance().KanbanGetCardLog(data =>
            {
                JsonObject cardManageObject = data as JsonObject;
                try
                {
                    // A missing or non-numeric "status" throws here, and the catch below reports
                    // it as "E5".
                    int status = int.Parse(cardManageObject["status"].ToString());
                    if (status == 1)
                    {
                        ObservableCollection<KanbanCardDetailData> kanbanCardDetailMessages;
                        // A first page (queryLogId 0), or a list holding only the header, restarts
                        // from the header item. Later pages copy the current list and append to
                        // it, so earlier entries are kept.
                        if (queryLogId == 0 || viewModel.KanbanCardDetailMessages.Count <= 1)
                        {
                            kanbanCardDetailMessages = new ObservableCollection<KanbanCardDetailData>();
                            kanbanCardDetailMessages.Add(viewModel.KanbanCardDetailMessages[0]);
                        }
                        else
                        {
                            kanbanCardDetailMessages = new ObservableCollection<KanbanCardDetailData>(viewModel.KanbanCardDetailMessages);
                        }
                        JsonArray logContent = CommonUtil.GetJArrayFromJson(cardManageObject, "content");
                        // A page of 50 or more entries sets needLoadMoreLog. For example, 50
                        // entries gives true and 49 gives false.
                        needLoadMoreLog = logContent.Count >= 50;
                        for (int i = 0; i < logContent.Count; i++)
                        {
                            JsonObject log = logContent[i] as JsonObject;
                            // Entries loaded here use type 2, while logs embedded in the card
                            // detail use type 1.
                            KanbanCardDetailData logOne = new KanbanCardDetailData(RoomId, log, 2);
                            kanbanCardDetailMessages.Add(logOne);
                        }
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            viewModel.KanbanCardDetailMessages = kanbanCardDetailMessages;
                        }));
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), "error:error_service_fail" + status.ToString());
                            // The non-success status is appended to the error code, so status 3
                            // shows "E5-3".
                            ShowServiceErrorDialog("E5-" + status.ToString());
                        }));
                    }
                }
                catch (Exception ex)
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), "error:error_service_fail" + ex.Message);
                        ShowServiceErrorDialog("E5");
                    }));
                }
                isLoadingLog = false;
            }, e =>
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), "error:error_service_fail" + e.Message);
                    ShowServiceErrorDialog("E5");
                }));
                isLoadingLog = false;
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), kanbanId, cardId, queryLogId);
        }

        /// <summary>
        /// Clicking a color that is already selected, or clicking before any card is loaded, does
        /// nothing. Otherwise only the clicked swatch stays selected, and the previous color is
        /// captured first so that the edit request receives both the old and the new id.
        /// </summary>
        private void Color_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AppColorData colorData = (sender as Grid).DataContext as AppColorData;
            if (colorData == null || colorData.IsSelected || viewModel.KanbanCardDetailMessages == null ||
                viewModel.KanbanCardDetailMessages.Count == 0)
            {
                return;
            }
            int oldColor = viewModel.KanbanCardDetailMessages[0].Color;
            foreach (AppColorData color in viewModel.ColorList)
            {
                color.IsSelected = false;
            }
            colorData.IsSelected = true;
            EditKanbanCardColor(colorData.ColorId, oldColor, viewModel.KanbanCardDetailMessages[0]);
        }

        /// <summary>
        /// Users whose Auth is below 2 cannot change delegates; marking the event handled stops the
        /// click there.
        /// </summary>
        private void EditDelegate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.DelegateList == null || viewModel.Auth < 2)
            {
                e.Handled = true;
                return;
            }
            List<string> delegateUserNames = new List<string>();
            foreach (KanbanDelegateData item in viewModel.DelegateList)
            {
                delegateUserNames.Add(item.UserName);
            }
            List<long> delegateIdList = new List<long>();
            // The current delegate names and an empty id list are handed to the dialog. The edit
            // request is sent, with both lists as they stand after the dialog, only when the
            // dialog returns true.
            if (ShowSetDelegateDialog(delegateUserNames, delegateIdList, RoomId))
            {
                EditKanbanCardDelegate(delegateUserNames, delegateIdList);
            }
        }

        /// <summary>
        /// Falls back to creating a local contact whose name and display name are both the user
        /// name, and then asks for the user's profile. The new record is returned without waiting
        /// for that profile.
        /// </summary>
        private Contact GetOrCreateContact(string userName)
        {
            Contact contact = DataManager.GetInstance().GetContact(userName);
            if (contact == null)
            {
                contact = DBManager.GetInstance().AddContact(userName, userName, 0, "");
                GetMessageManager.GetInstance().GetUserProfile(userName);
            }
            return contact;
        }

        /// <summary>
        /// Archiving a card asks for confirmation through ShowConfirmArchiveDialog. Unarchiving
        /// instead asks which board the card should return to. Both paths require a loaded card and
        /// Auth of at least 2.
        /// </summary>
        private void EditArchive_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.KanbanId == -1 || viewModel.Auth < 2)
            {
                e.Handled = true;
                return;
            }
            if (viewModel.KanbanCardDetailMessages == null || viewModel.KanbanCardDetailMessages.Count == 0)
            {
                return;
            }
            if (sender != null)
            {
                if (!viewModel.IsArchived)
                {
                    ShowConfirmArchiveDialog();
                }
                else
                {
                    ObservableCollection<string> list = new ObservableCollection<string>();
                    // Only boards with a nonzero id are offered as targets.
                    for (int i = 0; i < BoardIds.Count; i++)
                    {
                        if (BoardIds[i] != 0)
                        {
                            list.Add(BoardTitles[i]);
                        }
                    }
                    SelectItemDialog customDialog = new SelectItemDialog
                    {
                        DialogMessage = "",
                        Button1Label = ((string)Application.Current.Resources["textbutton_cancel_text"]),
                        Button2Label = ((string)Application.Current.Resources["app_unarchive"]),
                        Title = ((string)Application.Current.Resources["kanban_unarchive_to"]),
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        ListSelectedItem = list,
                        ResizeMode = ResizeMode.NoResize,
                    };
                    customDialog.Owner = this;
                    customDialog.SetBtnStyle(0, 2);
                    customDialog.Button2Click = (obj, ex) =>
                    {
                        // The chosen board id is read from BoardIds by the dialog's selected
                        // index. The card is marked unarchived and its title refreshed locally
                        // before the unarchive request is sent.
                        long nCurBoardId = BoardIds[customDialog.SelectedIndex];
                        viewModel.IsArchived = false;
                        viewModel.KanbanCardDetailMessages[0].IsArchive = 0;
                        SetInListTitle();
                        UnarchiveKanbanCard(nCurBoardId);
                    };
                    customDialog.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Opening the dialog is posted to the dispatcher rather than shown inside the mouse-up
        /// handler.
        /// </summary>
        private void EditExpireDate_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.KanbanCardDetailMessages == null || viewModel.KanbanCardDetailMessages.Count == 0 || viewModel.Auth < 2)
            {
                e.Handled = true;
                return;
            }
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                ShowDuoTimeDialog();
            }));
        }

        /// <summary>
        /// The same list is handed to the time dialog and read back once the dialog closes. It is
        /// pre-filled with the current expiry when one is set, where 0 means none. When the list is
        /// non-empty afterwards, its first value becomes the new expiry.
        /// </summary>
        private void ShowDuoTimeDialog()
        {
            List<long> retList = new List<long>();
            if(viewModel.KanbanCardDetailMessages[0].Expire != 0)
            {
                retList.Add(viewModel.KanbanCardDetailMessages[0].Expire);
            }
            DuoTimeDialog dialog = new DuoTimeDialog(retList);
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
            if(retList.Count > 0)
            {
                if (viewModel.KanbanId == -1)
                    return;
                if (viewModel.KanbanCardDetailMessages == null || viewModel.KanbanCardDetailMessages.Count == 0)
                {
                    return;
                }
                KanbanCardDetailData kanbanCardDetailData = viewModel.KanbanCardDetailMessages[0];
                long oldExpire = kanbanCardDetailData.Expire;
                long newExpire = retList[0];
                // The header is updated and its display time recomputed before the request is
                // sent. The old value is kept so that the edit call receives both the previous and
                // the new expiry.
                kanbanCardDetailData.Expire = newExpire;
                kanbanCardDetailData.SetExpireTime();
                if (kanbanCardDetailData.IsExpired)
                {
                    viewModel.ExpireTxt = Application.Current.Resources["expired"].ToString() + " " + kanbanCardDetailData.DisplayExpireTime;
                }
                else
                {
                    viewModel.ExpireTxt = kanbanCardDetailData.DisplayExpireTime;
                }
                // The dialog's notify switch is passed on as a plain bool. A null IsChecked would
                // throw on this cast.
                EditKanbanCardExpireTime(newExpire, oldExpire, kanbanCardDetailData, (bool)dialog.NotifyMemberSwitch.IsChecked ? true : false);
            }
            // The dialog is disposed on every path that reaches this line. The early returns above
            // skip it.
            dialog.Dispose();
        }
    }
}
