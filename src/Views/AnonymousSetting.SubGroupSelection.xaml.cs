/*
 * Handles the sub-chatroom list of the anonymous settings window: picking sub-chatrooms one at a
 * time or all at once, deleting the picked ones on the server, opening a group card at the mouse,
 * and turning the group's chat switch on or off. All handlers share the view model, whose
 * SubGroupSelectCount is kept by hand next to each item's IsSelect flag, so every path that
 * changes flags also fixes the count. Server replies arrive in callbacks that pass their UI work
 * to DispatcherUtil.BeginInvoke. There, the code in the reply picks one of several outcomes:
 * update the list, show an error, or close the window.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LorraRex.Views
{
    /// <summary>
    /// AnonymousSetting.xaml 的互動邏輯
    /// </summary>
    public partial class AnonymousSetting : Window, IRecipient<AnonymousSetting.AnonymousSettingAction>, IRecipient<EditContactWindowViewModel.EditContactWindowAction>, IRecipient<AnonymousEditData.AnonymousDataFeeback>
    {
        /// <summary>
        /// WPF keeps one default view per collection, shared by every binding to it. Clearing its
        /// sort and group descriptions therefore returns all controls bound to SubGroupList to the
        /// list's own order, ungrouped.
        /// </summary>
        private void ClearSortSubGroupList()
        {
            // 清除排序和分組設置
            CollectionViewSource.GetDefaultView(viewModel.SubGroupList).SortDescriptions.Clear();
            CollectionViewSource.GetDefaultView(viewModel.SubGroupList).GroupDescriptions.Clear();
        }

        /// <summary>
        /// Select-all works as a toggle: it selects everything unless everything is already
        /// selected, in which case it clears everything. An empty or null list does nothing.
        /// </summary>
        private void BtnSubGroupSelectAll_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.SubGroupList == null || viewModel.SubGroupList.Count == 0)
                return;
            // While a search is active, only the items that pass the view's filter are toggled.
            // Hidden items keep their current state.
            if (viewModel.SearchSubGroupText != "")
            {
                bool isSelectAll = true;
                // Enumerating the default CollectionView yields only the items the filter lets
                // through, not the whole SubGroupList.
                CollectionView collectionView = CollectionViewSource.GetDefaultView(viewModel.SubGroupList) as CollectionView;
                foreach (var item in collectionView)
                {
                    if ((item as SimpleSubGroup).IsSelect == false)
                    {
                        isSelectAll = false;
                        break;
                    }
                }
                // If any visible item is unselected, all visible items become selected; otherwise
                // all visible items are cleared. With nothing visible, isSelectAll stays true and
                // the clearing loop runs over nothing.
                if (isSelectAll == false)
                {
                    foreach (var item in collectionView)
                    {
                        (item as SimpleSubGroup).IsSelect = true;
                    }
                }
                else
                {
                    foreach (var item in collectionView)
                    {
                        (item as SimpleSubGroup).IsSelect = false;
                    }
                }
                // 重算
                int index = 0;
                // The count is rebuilt over the full list, not just the visible items, because
                // hidden items may still be selected. Example: 6 items, 2 hidden and selected, 3
                // of the 4 visible ones selected; the toggle selects all 4 visible ones, and the
                // count becomes 6.
                foreach (SimpleSubGroup subGroup in viewModel.SubGroupList)
                {
                    if (subGroup.IsSelect)
                    {
                        index++;
                    }
                }
                viewModel.SubGroupSelectCount = index;
                return;
            }
            // Without a search, the stored count decides the toggle. Example: 5 items with count 3
            // are all selected and the count is set to 5; pressing again with count 5 clears them
            // and sets 0.
            if (viewModel.SubGroupSelectCount == viewModel.SubGroupList.Count)
            {
                foreach (SimpleSubGroup subGroup in viewModel.SubGroupList)
                {
                    subGroup.IsSelect = false;
                }
                viewModel.SubGroupSelectCount = 0;
            }
            else
            {
                foreach (SimpleSubGroup subGroup in viewModel.SubGroupList)
                {
                    subGroup.IsSelect = true;
                }
                viewModel.SubGroupSelectCount = viewModel.SubGroupList.Count;
            }
        }

        /// <summary>
        /// Leaving select mode clears every flag but does not touch SubGroupSelectCount.
        /// </summary>
        private void CancelSubGroupSelectMode_Click(object sender, RoutedEventArgs e)
        {
            viewModel.SubGroupSelectMode = false;
            foreach (SimpleSubGroup subGroup in viewModel.SubGroupList)
            {
                subGroup.IsSelect = false;
            }
        }

        private void DeleteSubGroup_Click(object sender, RoutedEventArgs e)
        {
            // The first button cancels. Only the second button, after confirmation, sends the
            // disband request.
            CustomDialog customDialog = new CustomDialog
            {
                DialogTitle = Application.Current.Resources["AnonymousSettingDeleteChatroom"].ToString(),
                DialogMessage = Application.Current.Resources["AnonymousSettingDeleteChatroomTips3"].ToString(),
                Button1Label = Application.Current.Resources["AnonymousSettingCancel"].ToString(),
                Button2Label = Application.Current.Resources["AnonymousSettingDeleteChatroomDelete"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            customDialog.Owner = this;
            customDialog.SetBtnStyle(1);
            customDialog.Button2Click = (obj, ev) =>
            {
                // The IDs are collected when the button is clicked, so the request carries the
                // selection as it stands at confirmation.
                JsonArray ids = new JsonArray();
                // 收集id
                foreach (SimpleSubGroup subGroup in viewModel.SubGroupList)
                {
                    if (subGroup.IsSelect)
                    {
                        ids.Add(subGroup.ID);
                    }
                }
                Api.Account.AccountManager.GetInstance().DisbandSubChatroom(
                    (data) =>
                    {
                        JsonObject jsonObject = data as JsonObject;
                        // The reply's "code" field chooses the outcome: 1 is success, 1205 and
                        // 1201/1206 have their own handling, and any other code is logged and
                        // shown as a service error.
                        int result = int.Parse(jsonObject["code"].ToString());
                        switch (result)
                        {
                            case 1:
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    CloseProgressDialog();
                                    // When every item was selected, the list is cleared in one
                                    // call instead of removing items one by one.
                                    if (viewModel.SubGroupSelectCount == viewModel.SubGroupList.Count)
                                        viewModel.SubGroupList.Clear();
                                    else
                                    {
                                        // Removing from the end keeps the indexes still to be
                                        // visited valid. Example: with items 0 and 2 selected in a
                                        // list of 3, i=2 removes, i=1 stays, and i=0 removes.
                                        for (int i = viewModel.SubGroupList.Count - 1; i >= 0; i--)
                                        {
                                            if (viewModel.SubGroupList[i].IsSelect)
                                                viewModel.SubGroupList.RemoveAt(i);
                                        }
                                    }
                                    // After a successful delete nothing is selected, so the count
                                    // resets and select mode ends before the success alert
                                    // animation plays.
                                    viewModel.SubGroupSelectCount = 0;
                                    viewModel.SubGroupSelectMode = false;
                                    viewModel.AlertMsg=Application.Current.Resources["AnonymousSettingDeleteChatroomSuccess"].ToString();
                                    (FindResource("AlertMsg_Animation") as Storyboard).Begin();
                                });
                                break;
                            // Code 1205 shows an explanatory dialog, then leaves select mode and
                            // marks the user as no longer an admin of the main group.
                            case 1205:
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    SingleCustomDialog singleCustomDialog = new SingleCustomDialog
                                    {
                                        Title = Application.Current.Resources["AnonymousSettingDeleteChatroomTips3"].ToString(),
                                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                        Text = Application.Current.Resources["AnonymousSettingDeleteChatroomTips4"].ToString()
                                    };
                                    singleCustomDialog.Owner = this;
                                    singleCustomDialog.SetBtnStyle(0);
                                    singleCustomDialog.ShowDialog();
                                    viewModel.SubGroupSelectMode = false;
                                    viewModel.MainGroup.IsAdmin = false;
                                });
                                break;
                            // Codes 1201 and 1206 show the service error and close this window.
                            // Any exception from that is swallowed.
                            case 1201:
                            case 1206:
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    CloseProgressDialog();
                                    try
                                    {
                                        ShowServiceErrorDialog("");
                                        Close();
                                    }
                                    catch { }
                                });
                                break;
                            default:
                                LogUtil.GetInstance().Debug(GetType(), string.Format("AnonymousSetting.DisbandSubChatroom err:{0}", jsonObject.ToRelaxedJson()));
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    CloseProgressDialog();
                                    ShowServiceErrorDialog("");
                                });
                                break;
                        }
                    },
                    (error) =>
                    {
                        // A transport-level failure is handled like an unknown code, except that
                        // nothing is logged.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            CloseProgressDialog();
                            ShowServiceErrorDialog("");
                        });
                    },
                    DataManager.GetInstance().GetAccount(),
                    DataManager.GetInstance().GetSetting(SettingKeys.ApiJwtTokenV4),
                    viewModel.Group.MainChatroomId == 0 ? viewModel.Group.ID : viewModel.Group.MainChatroomId,
                    ids);
            };
            customDialog.ShowDialog();
        }

        /// <summary>
        /// Opens the main group's card at the mouse position. It does nothing when the main group
        /// has no positive ID.
        /// </summary>
        private void GroupCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            GroupInfo groupInfo = null;
            if (viewModel.MainGroup.ID <= 0)
                return;

            // If the current group is the main chatroom, its info is used directly. Otherwise the
            // main group's info is looked up through DataManager, and a null result stops here.
            if (viewModel.Group.MainChatroomId == 0)
                groupInfo = viewModel.Group;
            else
                groupInfo = DataManager.GetInstance().GetGroupInfo(viewModel.MainGroup.ID);

            if (groupInfo == null)
            {
                return;
            }
            DispatcherUtil.BeginInvoke(() =>
            {
                GroupCardWindow groupCardWindow = GroupCardWindow.GetInstance(groupInfo,
                        groupInfo.ID,
                        groupInfo.GroupName,
                        "",
                        groupInfo.MemberCount,
                        groupInfo.PhotoKey,
                        "",
                        0,
                        groupInfo.IsOfficial);
                // PointToScreen returns device pixels, while Window.Left and Top use
                // device-independent units. Dividing by the transform's scale converts between
                // them: at 150% scaling, M11 is 1.5 and screen x 600 becomes Left 400.
                var mousePosition = PointToScreen(Mouse.GetPosition(this));
                var source = PresentationSource.FromVisual(this);
                double dpiX = source.CompositionTarget.TransformToDevice.M11;
                double dpiY = source.CompositionTarget.TransformToDevice.M22;
                groupCardWindow.Left = mousePosition.X / dpiX;
                groupCardWindow.Top = mousePosition.Y / dpiY;
                groupCardWindow.ShowWindow();
            });
        }

        /// <summary>
        /// A click on a sub-chatroom card toggles its selection in select mode. Otherwise it opens
        /// that sub-chatroom's card.
        /// </summary>
        private void SubGroupCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SimpleSubGroup subGroup = ((sender as Grid).DataContext as SimpleSubGroup);

            if (viewModel.SubGroupSelectMode)
            {
                SubGroupSelect_MouseLeftButtonUp(sender, e);
            }
            else
            {
                GroupInfo groupInfo = null;
                // Group info is looked up only for a positive ID. For other IDs, null goes to
                // GetInstance together with the SimpleSubGroup itself.
                if (subGroup.ID > 0)
                {
                    groupInfo = DataManager.GetInstance().GetGroupInfo(subGroup.ID);
                }
                DispatcherUtil.BeginInvoke(() =>
                {
                    GroupCardWindow groupCardWindow = GroupCardWindow.GetInstance(groupInfo, subGroup,
                        viewModel.MainGroup.ID, viewModel.MainGroup.DisplayName);

                    var mousePosition = PointToScreen(Mouse.GetPosition(this));
                    var source = PresentationSource.FromVisual(this);
                    double dpiX = source.CompositionTarget.TransformToDevice.M11;
                    double dpiY = source.CompositionTarget.TransformToDevice.M22;
                    groupCardWindow.Left = mousePosition.X / dpiX;
                    groupCardWindow.Top = mousePosition.Y / dpiY;
                    groupCardWindow.ShowWindow();
                });
            }
        }

        /// <summary>
        /// The handler is shared by the card grid and its check image, so the bound SimpleSubGroup
        /// is read from whichever element raised the event.
        /// </summary>
        private void SubGroupSelect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                SimpleSubGroup subGroup;
                if (sender is Image)
                {
                    subGroup = (sender as Image).DataContext as SimpleSubGroup;
                }
                else
                {
                    subGroup = (sender as Grid).DataContext as SimpleSubGroup;
                }
                // The count follows each flip: it goes up on select and down on deselect. It is
                // never allowed to drop below zero, so a count of 0 stays 0 when an item is
                // cleared.
                subGroup.IsSelect = !subGroup.IsSelect;
                if (subGroup.IsSelect)
                {
                    viewModel.SubGroupSelectCount++;
                }
                else
                {
                    if (viewModel.SubGroupSelectCount - 1 >= 0)
                        viewModel.SubGroupSelectCount--;
                }
            }
            catch { }
        }

        private void ClearSubGroupSearchText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Emptying the search text also puts select-all back into its whole-list mode.
            viewModel.SearchSubGroupText = "";
        }

        /// <summary>
        /// Sends the opposite of the current SwitchChat value. Anonymous groups use
        /// PutAnonymousSwitchChat and others use PutBanAllMembers; both take the account and the
        /// SettingKeys.Token setting.
        /// </summary>
        private void SwitchChat_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.Anonymous)
            {
                Api.Account.AccountManager.GetInstance().PutAnonymousSwitchChat(
                   (data) =>
                   {
                       JsonObject jsonObject = data as JsonObject;
                       try
                       {
                           DispatcherUtil.BeginInvoke(() =>
                           {
                               int result = int.Parse(jsonObject["code"].ToString());
                               // On code 1, the new value is written to DataManager's group
                               // details and to the database before the view model flips. The
                               // write uses !SwitchChat, so it must come before the flip, or the
                               // old value would be stored.
                               if (result == 1)
                               {
                                   DataManager.GetInstance().SetGroupDetail(viewModel.Group.ID,
                                       DBSchema.GROUP_INFO_SWITCH_CHAT, !viewModel.SwitchChat);

                                   DBManager.GetInstance().UpdateGroupSwitchChat(viewModel.Group.ID, !viewModel.SwitchChat);
                                   viewModel.SwitchChat = !viewModel.SwitchChat;
                                   CloseProgressDialog();
                               }
                               else
                               {
                                   // On any other code, the view model is asked to refresh the
                                   // switch, an error dialog is shown, and the code is logged with
                                   // the group ID and the requested value.
                                   CloseProgressDialog();
                                   viewModel.RefreshSwitchChat();
                                   ShowServiceErrorDialog("SwitchChatFailed");
                                   LogUtil.GetInstance().Debug(typeof(EditContactWindow),
                                       string.Format("BanAllMember.PutBanAllMembers fail. {0} GroupId:{1} Toggle:{2}",
                                       result.ToString(), viewModel.GroupId, !viewModel.SwitchChat));
                               }
                           });
                       }
                       catch (Exception err)
                       {
                           DispatcherUtil.BeginInvoke(() =>
                           {
                               CloseProgressDialog();
                               viewModel.RefreshSwitchChat();
                               ShowServiceErrorDialog("SwitchChatFailed");
                               LogUtil.GetInstance().Debug(typeof(EditContactWindow),
                                   string.Format("BanAllMember.PutBanAllMembers fail. {0} GroupId:{1} Toggle:{2}",
                                   err.Message, viewModel.GroupId, !viewModel.SwitchChat));
                           });
                       }
                   },
                   (err) =>
                   {
                       // A failed request gets the same refresh, dialog and log as a rejected one,
                       // with the error message logged in place of the code.
                       DispatcherUtil.BeginInvoke(() =>
                       {
                           CloseProgressDialog();
                           viewModel.RefreshSwitchChat();
                           ShowServiceErrorDialog("SwitchChatFailed");
                           LogUtil.GetInstance().Debug(typeof(EditContactWindow),
                               string.Format("BanAllMember.PutBanAllMembers fail. {0} GroupId:{1} Toggle:{2}",
                               err.Message, viewModel.GroupId, !viewModel.SwitchChat));
                       });
                   },
                   DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                   viewModel.GroupId, !viewModel.SwitchChat);
            }
            else
            {
                // The non-anonymous branch repeats the same reply handling as the anonymous one,
                // only through PutBanAllMembers.
                Api.Account.AccountManager.GetInstance().PutBanAllMembers(
                   (data) =>
                   {
                       JsonObject jsonObject = data as JsonObject;
                       try
                       {
                           DispatcherUtil.BeginInvoke(() =>
                           {
                               int result = int.Parse(jsonObject["code"].ToString());
                               if (result == 1)
                               {
                                   DataManager.GetInstance().SetGroupDetail(viewModel.Group.ID,
                                       DBSchema.GROUP_INFO_SWITCH_CHAT, !viewModel.SwitchChat);

                                   DBManager.GetInstance().UpdateGroupSwitchChat(viewModel.Group.ID, !viewModel.SwitchChat);
                                   viewModel.SwitchChat = !viewModel.SwitchChat;
                                   CloseProgressDialog();
                               }
                               else
                               {
                                   CloseProgressDialog();
                                   viewModel.RefreshSwitchChat();
                                   ShowServiceErrorDialog("SwitchChatFailed");
                                   LogUtil.GetInstance().Debug(typeof(EditContactWindow),
                                       string.Format("BanAllMember.PutBanAllMembers fail. {0} GroupId:{1} Toggle:{2}",
                                       result.ToString(), viewModel.GroupId, !viewModel.SwitchChat));
                               }
                           });
                       }
                       catch (Exception err)
                       {
                           DispatcherUtil.BeginInvoke(() =>
                           {
                               CloseProgressDialog();
                               viewModel.RefreshSwitchChat();
                               ShowServiceErrorDialog("SwitchChatFailed");
                               LogUtil.GetInstance().Debug(typeof(EditContactWindow),
                                   string.Format("BanAllMember.PutBanAllMembers fail. {0} GroupId:{1} Toggle:{2}",
                                   err.Message, viewModel.GroupId, !viewModel.SwitchChat));
                           });
                       }
                   },
                   (err) =>
                   {
                       DispatcherUtil.BeginInvoke(() =>
                       {
                           CloseProgressDialog();
                           viewModel.RefreshSwitchChat();
                           ShowServiceErrorDialog("SwitchChatFailed");
                           LogUtil.GetInstance().Debug(typeof(EditContactWindow),
                               string.Format("BanAllMember.PutBanAllMembers fail. {0} GroupId:{1} Toggle:{2}",
                               err.Message, viewModel.GroupId, !viewModel.SwitchChat));
                       });
                   },
                   DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                   viewModel.GroupId, !viewModel.SwitchChat);
            }
            // The progress dialog is shown after the request is sent. The callbacks' closing calls
            // go through DispatcherUtil.BeginInvoke and are expected to run after this point.
            ShowProgressDialog();
        }

        private void CanQr_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Delegates to Grid_MouseLeftButtonDown with null for both the sender and the event
            // arguments, so that handler is reached without either.
            Grid_MouseLeftButtonDown(null, null);
        }

    }
}
