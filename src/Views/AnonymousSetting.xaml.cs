/*
 * Code-behind for a settings window for one group, which the code calls the board. It reacts to
 * role changes in the group, opens contact cards and handles save results from the edit views.
 * Most updates go through the shared viewModel and then to the member list as
 * WeakReferenceMessenger messages. A message sets LoadGroupData when this user is an admin and
 * LoadGroupDataNoPermission otherwise. Messages that touch the UI are usually deferred through
 * DispatcherUtil.BeginInvoke. On close, subscriptions are released, local thumbnail files are
 * deleted and the data holders are disposed.
 */
using CefSharp;
using GiphyDotNet.Model.Parameters;
using LorraRex.Const;
using LorraRex.DB.Data;
using LorraRex.ViewModel;
using Microsoft.Toolkit.Uwp.Notifications;
using QRCoder;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace LorraRex.Views;

using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using System.IO;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Xml.Linq;

/// <summary>
/// AnonymousSetting.xaml 的互動邏輯
/// </summary>
public partial class AnonymousSetting : Window,
    IRecipient<AnonymousSetting.AnonymousSettingAction>,
    IRecipient<EditContactWindowViewModel.EditContactWindowAction>,
    IRecipient<AnonymousEditData.AnonymousDataFeeback>
{
    /// <summary>
    /// Applies a role change for accountName in groupId, and only when that id is the group this
    /// window shows. The group is reloaded from DataManager first, so every message sent below
    /// carries fresh data. The branch depends on whose role changed: this user, another account set
    /// to GROUP_NONE_POS by this user, or anyone else.
    /// </summary>
    private void OnChangeGroupPos(long groupId, string accountName, int pos,string fromAccount)
    {
        try
        {
            if (viewModel.Group.ID == groupId)
            {
                // Any position at or above GROUP_ADMIN_POS counts as admin for this change.
                bool IsAdmin = pos >= ConstantUtil.GROUP_ADMIN_POS;
                string myAccount = DataManager.GetInstance().GetAccount();
                viewModel.Group = DataManager.GetInstance().GetGroupInfo(groupId);
                if (accountName == myAccount)
                {
                    // The old flag is saved before it is overwritten, so a demotion (admin before,
                    // not admin now) can be detected further down.
                    bool oriAdmin = viewModel.Admin;
                    viewModel.Admin = IsAdmin;
                    if (IsAdmin)
                    {
                        viewModel.TitleMemberSetting = Application.Current.Resources["UserSetting"].ToString();
                        WeakReferenceMessenger.Default.Send(
                            new AnonymousMemberList.AnonymousMemberListAction()
                            {
                                Type = AnonymousMemberList.AnonymousMemberListActionType.LoadGroupData,
                                Param = viewModel.Group
                            });
                    }
                    else
                    {
                        viewModel.TitleMemberSetting = Application.Current.Resources["inquire> A"].ToString();
                        WeakReferenceMessenger.Default.Send(
                            new AnonymousMemberList.AnonymousMemberListAction()
                            {
                                Type = AnonymousMemberList.AnonymousMemberListActionType.LoadGroupDataNoPermission,
                                Param = viewModel.Group
                            });
                        if (oriAdmin)
                        {
                            // The tab switch and the storyboard run later on the dispatcher. If
                            // tab index 3 is showing when admin rights are lost, the view moves to
                            // index 2 before the alert plays.
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                if (MainTab.SelectedIndex == 3)
                                {
                                    MainTab.SelectedIndex = 2;
                                }
                                viewModel.AlertMsg = Application.Current.Resources["inquire> A"].ToString();
                                (FindResource("ChangeAdminPos") as Storyboard).Begin();
                            }, 0);
                        }
                    }

                    //如果屬於這個看板的子群組 需要移除 非群管有權限的 GetSubGroupInfo 刷新按鈕
                    if (viewModel.LastGetSubGroupTime > 0 && TimeUtil.GetCurrentMilliseconds() - viewModel.LastGetSubGroupTime < 60000)
                    {
                        // This point is reached only when sub-groups were fetched under 60000 ms
                        // ago. For example, a fetch at t=1000 and a change at t=50000 gives 49000,
                        // so the cached list is patched. An older or never-made fetch leaves it
                        // untouched.
                        if (viewModel.MainGroup != null)
                        {
                            if (viewModel.MainGroup.ID == groupId)
                            {
                                viewModel.MainGroup.IsAdmin = IsAdmin;
                                if (!IsAdmin)
                                {
                                    //非管理者 移除非加入的私密子群組
                                    for (int i = viewModel.SubGroupList.Count - 1; i > 0; i--)
                                    {
                                        // The loop walks backward so that RemoveAt does not shift
                                        // entries still to be checked. A private sub-group this
                                        // user has not joined is dropped once admin rights are
                                        // gone.
                                        if (!viewModel.SubGroupList[i].Join && viewModel.SubGroupList[i].IsPrivate)
                                        {
                                            viewModel.SubGroupList.RemoveAt(i);
                                        }
                                    }
                                }

                                //取消選擇模式
                                if (!IsAdmin && viewModel.SubGroupSelectMode)
                                {
                                    //結束所有子群組選擇模式
                                    CancelSubGroupSelectMode_Click(null, null);
                                }
                            }
                            else
                            {
                                if (viewModel.SubGroupList != null)
                                {
                                    foreach (SimpleSubGroup subGroup in viewModel.SubGroupList)
                                    {
                                        // The change concerns a sub-group and not the main group.
                                        // The first entry with a matching id gets the new admin
                                        // flag, and the loop stops there.
                                        if (subGroup.ID == groupId)
                                        {
                                            subGroup.IsAdmin = IsAdmin;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (pos == LorraRex.Util.ConstantUtil.GROUP_NONE_POS && fromAccount == DataManager.GetInstance().GetAccount())
                {
                    //踢掉自己
                    viewModel.Admin = false;
                    // The change targets another account, sets it to GROUP_NONE_POS and was made
                    // from this account. Admin rights are cleared and the member list reloads in
                    // no-permission mode.
                    viewModel.TitleMemberSetting = Application.Current.Resources["inquire> A"].ToString();
                    WeakReferenceMessenger.Default.Send(
                        new AnonymousMemberList.AnonymousMemberListAction()
                        {
                            Type = AnonymousMemberList.AnonymousMemberListActionType.LoadGroupDataNoPermission,
                            Param = viewModel.Group
                        });

                }
                else
                {
                    // Another member's role changed. The member list reloads in the mode that
                    // matches this user's current admin flag.
                    if (viewModel.Admin)
                    {
                        WeakReferenceMessenger.Default.Send(
                            new AnonymousMemberList.AnonymousMemberListAction()
                            {
                                Type = AnonymousMemberList.AnonymousMemberListActionType.LoadGroupData,
                                Param = viewModel.Group
                            });
                    }
                    else
                    {
                        WeakReferenceMessenger.Default.Send(
                        new AnonymousMemberList.AnonymousMemberListAction()
                        {
                            Type = AnonymousMemberList.AnonymousMemberListActionType.LoadGroupDataNoPermission,
                            Param = viewModel.Group
                        });
                    }
                }
                // An admin can always edit the photo and the name. Otherwise each right comes from
                // its own viewModel flag.
                GroupData.SetCanEdit(viewModel.Admin || viewModel.CanEditProfilePhoto, viewModel.Admin || viewModel.CanEditGroupName);
            }
        }
        catch (Exception ex)
        {
            // No failure leaves this method: it is logged at debug level with all four inputs.
            LogUtil.GetInstance().Debug(typeof(AnonymousSetting), string.Format("OnChangeGroupPos groupId={0} account={1} pos={2} fromAccount={3} failed:msg={4}", groupId, accountName, pos, fromAccount, ex.Message));
        }
    }

    /// <summary>
    /// Teardown order matters. DealWithLocalThumbs reads thumb paths from UserData and GroupData,
    /// so it must run before they are disposed. The show flag and the instance field are cleared
    /// last.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        UnRegisterMqttEvent();
        if (viewModel != null)
        {
            viewModel.UnregisterEvent();
        }
        Mouse.OverrideCursor = null;
        DealWithLocalThumbs();
        if (GroupData != null)
        {
            GroupData.Dispose();
        }
        if (UserData != null)
        {
            UserData.Dispose();
        }
        if (IntroData != null)
        {
            IntroData.Dispose();
        }
        show = false;
        instance = null;

        base.OnClosed(e);
    }

    /// <summary>
    /// No card is opened for this user's own account or for a secret-base contact. Otherwise the
    /// window is placed next to the given point and kept inside that screen's work area.
    /// </summary>
    private void ShowEditContactWindow(Contact contact, Point position)
    {
        if (contact.AccountName == DataManager.GetInstance().GetAccount() || contact.IsSecretBase()) return;

        //取得or產生 視窗
        EditContactWindow instance = EditContactWindow.GetInstance();
        instance.WindowStartupLocation = WindowStartupLocation.Manual;

        //使用PresentationSource把WPF的訊息帶到對應螢幕的DPI，接著以WPF的DPI換算回WPF的單位(Pixel)
        PresentationSource source = PresentationSource.FromVisual(this);
        // M11 and M22 are the device scale factors. At 150% scaling, dpiX is 1.5, so position.X =
        // 400 becomes device pixel 600 when the screen is chosen. The work area is then divided
        // back into WPF units.
        double dpiX = source.CompositionTarget.TransformToDevice.M11;
        double dpiY = source.CompositionTarget.TransformToDevice.M22;

        System.Drawing.Point mousePoint = new System.Drawing.Point((int)Math.Round(position.X * dpiX), (int)Math.Round(position.Y * dpiY));
        System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromPoint(mousePoint);
        System.Drawing.Rectangle workArea = screen.WorkingArea;

        //WPF單位
        double screenLeft = workArea.Left / dpiX;
        double screenTop = workArea.Top / dpiY;
        double screenWidth = workArea.Width / dpiX;
        double screenHeight = workArea.Height / dpiY;

        //判斷視窗位置 再設定位置
        double desiredLeft = position.X + 20;
        double maxLeft = screenLeft + screenWidth - instance.Width - 10;
        // The left edge is the point plus 20, clamped to a 10-unit margin on both sides. Example:
        // a work area 0..1280 wide, a window 400 wide and X = 1000 gives 1020, which is clamped to
        // the maximum of 870.
        desiredLeft = Math.Max(screenLeft + 10, Math.Min(desiredLeft, maxLeft));
        instance.Left = desiredLeft;

        double desiredTop = screenTop + (screenHeight - instance.Height) / 2;
        // The window is centred vertically in the work area, then clamped so that 10 units stay
        // free at the top and at the bottom.
        instance.Top = Math.Max(screenTop + 10, Math.Min(desiredTop, screenTop + screenHeight - instance.Height - 10));

        //點擊另外一個聯絡人時需要先設定聯絡人
        bool result = instance.SetContact(contact, "GroupSetting", DataManager.GetInstance().CheckIsSelfAdmin(viewModel.Group), viewModel.Group);
        // SetContact returns false when the contact cannot be shown. In that case the shared card
        // window is closed instead of shown.
        if (result)
        {
            instance.ShowWindow();
        }
        else
        {
            //聯絡人不存在 關掉視窗
            EditContactWindow.CloseInstance();
        }
    }
    /// <summary>
    /// Param must be a Contact and Param2 a boxed Point. An unboxing failure, or any other error
    /// while showing the card, is caught and dropped inside the deferred call.
    /// </summary>
    public void Receive(AnonymousSettingAction obj)
    {
        switch (obj.Type)
        {
            case AnonymousSettingActionType.ShowContactCard:
                DispatcherUtil.BeginInvoke(() =>
                {
                    try
                    {
                        ShowEditContactWindow(obj.Param as Contact, (Point)obj.Param2);
                    }
                    catch { }
                }, 0);
                break;
        }
    }
    /// <summary>
    /// Choosing GoChat on a contact card closes this settings window on the dispatcher.
    /// </summary>
    public void Receive(EditContactWindowViewModel.EditContactWindowAction obj)
    {
        switch (obj.Type)
        {
            case EditContactWindowViewModel.EditContactWindowActionType.GoChat:

                DispatcherUtil.BeginInvoke(() =>
                {
                    instance.Close();
                }, 0);

                break;
        }
    }
    /// <summary>
    /// Escape on the SubGroup tab cancels sub-group selection mode, and Escape elsewhere closes the
    /// window. Ctrl+W always closes it.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (MainTab.SelectedItem is TabItem && (MainTab.SelectedItem as TabItem).Name == "SubGroup")
            {
                //子群組選擇模式 取消
                CancelSubGroupSelectMode_Click(null, null);
            }
            else
            {
                instance.Close();
            }
            return;
        }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (e.Key == Key.W)
            {
                instance.Close();
            }
            return;
        }
    }
    private void TextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // A focused text box's underline takes the theme's secondaryColor, and losing focus resets
        // it to #ccc.
        viewModel.LineColor = Application.Current.Resources["secondaryColor"].ToString();
    }
    private void TextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        viewModel.LineColor = "#ccc";
    }

    /// <summary>
    /// The member list is told to dispose itself. The garbage collector then runs twice, with a
    /// wait for finalizers in between, so objects released by finalizers are reclaimed in the
    /// second pass.
    /// </summary>
    private void Window_Closed(object sender, EventArgs e)
    {
        GroupList.Dispose();
        UserData.Dispose();
        WeakReferenceMessenger.Default.Send(
            new AnonymousMemberList.AnonymousMemberListAction()
            {
                Type = AnonymousMemberList.AnonymousMemberListActionType.Dispose
            });

        //回收記憶體
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        GC.WaitForFullGCComplete();
    }
    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        instance.Close();
    }


    public void Receive(AnonymousEditData.AnonymousDataFeeback obj)
    {
        switch (obj.Type)
        {
            case AnonymousEditData.AnonymousDataFeebackType.Fail:
                // Only an int code equal to NICKNAME_DUPLICATED gets the duplicate-name dialog.
                // Any other failure, or a null Param, shows the generic server error dialog.
                if (obj.Param != null && obj.Param is int && (int)obj.Param == (int)LorraRex.Util.Constants.HttpResponseCode.NICKNAME_DUPLICATED)
                {
                    //名稱冲突
                    ShowNicknameDuplicate();
                }
                else
                {
                    ShowServiceErrorDialog();
                }
                break;
            case AnonymousEditData.AnonymousDataFeebackType.Success:
                //更新看板資料
                viewModel.Group = DataManager.GetInstance().GetGroupInfo(viewModel.Group.ID);
                // Param must be a non-empty list of strings, and its first item names what was
                // saved. Unknown values refresh nothing beyond the group reload above.
                List<String> ss = obj.Param as List<String>;
                switch (ss[0])
                {
                    case "profileUpdate":
                        //更新有關群組的部分
                        SetGroupData();
                        break;
                    case "nicknameUpdate":
                        //更新自己
                        SetUserData();
                        break;
                    default:
                        break;
                }
                
                // The window is brought back to the front after a successful save.
                Activate();
                break;
            case AnonymousEditData.AnonymousDataFeebackType.RemoveMember:
                try
                {
                    // Failures while removing a member are swallowed here and also inside
                    // RemoveMember.
                    RemoveMember(obj.Param as Contact);
                }
                catch (Exception)
                {
                } 
                break;
            case AnonymousEditData.AnonymousDataFeebackType.BannedListChange:
                SetBannedList(viewModel.Group);
                break;
        }
    }
    /// <summary>
    /// MemberList is parsed as a JSON array, and the first entry whose account field equals the
    /// contact's account is removed. The shortened array is written back as a string to the group
    /// info held by DataManager. The member-list reload is then queued on the dispatcher. Any parse
    /// or lookup failure is swallowed, leaving the list unchanged.
    /// </summary>
    private void RemoveMember(Contact contact)
    {
        try
        {
            JsonArray jsonArray = JsonNode.Parse(viewModel.Group.MemberList) as JsonArray;
            for (int i = 0; i < jsonArray.Count; i++)
            {
                JsonObject jobj = jsonArray[i] as JsonObject;
                string Account = jobj[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();
                if (contact.AccountName.Equals(Account))
                {
                    jsonArray.RemoveAt(i);
                    DataManager.GetInstance().GetGroupInfo(viewModel.Group.ID).MemberList = jsonArray.ToString();

                    DispatcherUtil.BeginInvoke(() =>
                    {
                        WeakReferenceMessenger.Default.Send(
                            new AnonymousMemberList.AnonymousMemberListAction()
                            {
                                Type = AnonymousMemberList.AnonymousMemberListActionType.LoadGroupData,
                                Param = viewModel.Group
                            });
                    }, 0);
                    // Only one entry is removed per call, and the loop stops here, so its index
                    // changes after RemoveAt do not matter.
                    break;
                }
            }
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// After a nickname change only the member list needs reloading, in the mode that matches this
    /// user's admin flag.
    /// </summary>
    private void SetUserData()
    {
        if (viewModel.Admin)
        {
            //重刷 群管的成員名單
            WeakReferenceMessenger.Default.Send(
                new AnonymousMemberList.AnonymousMemberListAction()
                {
                    Type = AnonymousMemberList.AnonymousMemberListActionType.LoadGroupData,
                    Param = viewModel.Group
                });
        }
        else
        {
            //重刷 非群管的成員名單
            WeakReferenceMessenger.Default.Send(
                new AnonymousMemberList.AnonymousMemberListAction()
                {
                    Type = AnonymousMemberList.AnonymousMemberListActionType.LoadGroupDataNoPermission,
                    Param = viewModel.Group
                });
        }
    }
    private void SetGroupData()
    {
        // Names longer than 60 characters are cut for display. A 75-character name shows its first
        // 60 characters, and the group data itself is unchanged.
        viewModel.GroupName = viewModel.Group.GroupName.Length > 60 ? viewModel.Group.GroupName.Substring(0, 60) : viewModel.Group.GroupName;
        viewModel.GroupThumb = viewModel.Group.ThumbPath;
        viewModel.ThumbBmp = SetThumbPic();

        WeakReferenceMessenger.Default.Send(
            new AnonymousMemberList.AnonymousMemberListAction()
            {
                Type = AnonymousMemberList.AnonymousMemberListActionType.LoadGroupData,
                Param = viewModel.Group
            });
    }

    /// <summary>
    /// The original and compressed local images of both the user and the group are deleted only if
    /// the file exists. Each holder is null-checked before its thumb path is read.
    /// </summary>
    private void DealWithLocalThumbs()
    {
        //這時候才把本機圖庫刪掉
        //User
        if (UserData != null && File.Exists(UserData.GetThumb().OriImgPath))
        {
            File.Delete(UserData.GetThumb().OriImgPath);
        }
        if (UserData != null && File.Exists(UserData.GetThumb().CompressImgPath))
        {
            File.Delete(UserData.GetThumb().CompressImgPath);
        }
        //Group
        if (GroupData != null && File.Exists(GroupData.GetThumb().OriImgPath))
        {
            File.Delete(GroupData.GetThumb().OriImgPath);
        }
        if (GroupData != null && File.Exists(GroupData.GetThumb().CompressImgPath))
        {
            File.Delete(GroupData.GetThumb().CompressImgPath);
        }
    }

    private void ShowNicknameDuplicate()
    {
        // Owner is set below so the modal dialog centres on this window and blocks it until
        // dismissed.
        Window saveFailDialog = new SingleCustomDialog
        {
            Title = Application.Current.Resources["fight"].ToString(), //儲存失敗
            WindowStartupLocation = WindowStartupLocation.CenterOwner, //視窗出現的位置，出現在正中央
            Text = Application.Current.Resources["memer"].ToString() //暱稱重複
        };
        saveFailDialog.Owner = this;
        saveFailDialog.ShowDialog();
    }

    private void ShowServiceErrorDialog(string Msg = "")
    {
        Window errorDialog = new ServerErrorDialog(true)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner, //視窗出現的位置
            Sub2 = Msg != "" ? "(" + Msg + ")" : ""
        };

        errorDialog.Owner = this; //從父視窗(子視窗)
        errorDialog.ShowDialog();
    }

    private void TextBlock_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Uid "0" marks the cancel label and sets AdminMenbers to false. Any other Uid sets it to
        // true.
        if ((sender as TextBlock).Uid == "0")
        {
            //取消
            viewModel.AdminMenbers = false;
        }
        else
        {
            //成功
            viewModel.AdminMenbers = true;
        }
    }
    private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The new admin level is computed once, before any dialog, with the invite-by-link/QR flag
        // set from !CanQr. The direct path and the confirmed path therefore apply the same value.
        long adminLevel = CommonUtil.GetAdminLevelResult(viewModel.Group.AdminLevel, LorraRex.Util.ConstantUtil.ADMIN_LEVEL_INVITE_BY_LINK_OR_QRCODE, !viewModel.CanQr);
        // While CanQr is true, the change needs confirmation in a warning dialog. When CanQr is
        // false, the level is applied at once.
        if (viewModel.CanQr)
        {
            CustomDialog dialog = new CustomDialog
            {
                DialogMessage = Application.Current.Resources["maybe_remind"].ToString(), //開啟QRCode後會讓群組狀態公開，任何人掃到QRCode後都會自動加入群組
                Button1Label = Application.Current.Resources["abort"].ToString(),  //取消
                Button2Label = Application.Current.Resources["enter_up"].ToString(),    //確認
                WindowStartupLocation = WindowStartupLocation.CenterOwner, //視窗出現的位置，出現在正中央
                ResizeMode = ResizeMode.NoResize,
            };
            dialog.Owner = this;
            dialog.Button2Click = (obj, ev) =>
            {
                // Button 2, the confirm label, applies the computed level.
                SetAdminLevel(adminLevel, LorraRex.Util.ConstantUtil.ADMIN_LEVEL_INVITE_BY_LINK_OR_QRCODE);
            };
            dialog.Button1Click = (obj, ev) =>
            {
                // Button 1, the cancel label, sets CanQr to true on the dispatcher and reactivates
                // this window, and no level is applied.
                DispatcherUtil.BeginInvoke(() =>
                {
                    viewModel.CanQr = true;
                }, 0);
                Activate();
            };
            dialog.ShowDialog();
        }
        else
        {
            SetAdminLevel(adminLevel, LorraRex.Util.ConstantUtil.ADMIN_LEVEL_INVITE_BY_LINK_OR_QRCODE);
        }
    }

}
