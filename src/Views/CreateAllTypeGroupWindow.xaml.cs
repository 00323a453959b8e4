/*
 * A WPF window that walks the user through creating a group in two steps: step 1 takes the group's
 * name, picture and description, and step 2 takes the user's own name and the chosen members. The
 * constructor builds the view model for the requested group type, registers the window for
 * CreateGroupWindowAction messages, then sends one load message so the member list fills. At step
 * 2, Next starts creation by queuing viewModel.GetPresignedLink on the thread pool and showing a
 * modal progress dialog. Outcomes come back as messages to Receive, which closes that dialog and
 * then shows an error or closes the window. Closing disposes the view model and member list and
 * unregisters from the messenger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using LorraRex.ViewModel;
using LorraRex.Component;
using System.Windows.Media.TextFormatting;
using System.Threading;
using System.Reflection.Metadata;
using static LorraRex.ViewModel.EditGroupWindowViewModel;
using System.Runtime.CompilerServices;

namespace LorraRex.Views
{
    /// <summary>
    /// CreateAllTypeGroupWindow.xaml 的互動邏輯
    /// </summary>
    public partial class CreateAllTypeGroupWindow : Window, IRecipient<CreateGroupWindowAction>
    {
        private CreateAllTypeGroupWindowViewModel viewModel;
        /// <summary>
        /// Created on the first click of the management icon, then reused and only repositioned on
        /// later clicks.
        /// </summary>
        private GroupManagement WinManagement = null;
        /// <summary>
        /// Decides whether the private sub-chatroom menu option applies the choice or shows a
        /// no-permission alert; it stays false unless a main group is given and found.
        /// </summary>
        private bool CreatePrivateSubChatroom = false;
        /// <summary>
        /// Holds the modal progress dialog between ShowProgressDialog and CloseProgressDialog; null
        /// when none is open.
        /// </summary>
        private Window progressDialog;

        public CreateAllTypeGroupWindow(ConstantUtil.GROUP_TYPE type, List<Contact> contacts = null, long mainGroupId = 0) :
            base()
        {
            InitializeComponent();

            viewModel = new CreateAllTypeGroupWindowViewModel(type, mainGroupId);
            DataContext = viewModel;
            // IniType reads viewModel.TitleGroupEmptyHint, so the view model must exist before
            // this call.
            IniType(type);
            if (contacts != null)
            {
                viewModel.SetDefaultMember(contacts);
            }

            viewModel.MainGroupId = mainGroupId;

            // Registration runs before either Send below, so this window also receives its own
            // load message; Receive only closes the progress dialog for it, because no case
            // matches.
            RegisterMessenger();
            if (mainGroupId > 0)
            {
                // When creating under a main group, a self-admin may always pick a private
                // sub-chatroom, and anyone else depends on the group's own
                // CanCreatePrivateSubGroup; an unknown group leaves the flag false.
                GroupInfo group = DataManager.GetInstance().GetGroupInfo(mainGroupId);
                if (group != null)
                {
                    if (DataManager.GetInstance().CheckIsSelfAdmin(group))
                        CreatePrivateSubChatroom = true;
                    else
                        CreatePrivateSubChatroom = group.CanCreatePrivateSubGroup();
                }

                WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction() { Type = CreateGroupWindowActionType.LoadDataWithGroupMember, Param = null, Param2 = mainGroupId });

            }
            else
                WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction() { Type = CreateGroupWindowActionType.LoadData, Param = contacts });

        }

        private void IniType(ConstantUtil.GROUP_TYPE type)
        {
            switch (type)
            {
                case ConstantUtil.GROUP_TYPE.Common:
                    viewModel.NextEnabled = true;
                    break;
                case ConstantUtil.GROUP_TYPE.SecrectChat:
                    TxtGroupDesc.EmptyHint = Application.Current.Resources["CreateAllTypeGroupBtnNext"].ToString();
                    TxtUserName.EmptyHint = Application.Current.Resources["CreateAllTypeGroupLeaveImgRemark"].ToString();
                    break;
                case ConstantUtil.GROUP_TYPE.Temporary:
                    // A temporary group's end date is bounded on both sides, from
                    // TimeUtil.SetDateLimit(1, "Y"), before the user can open the calendar.
                    SetCalendarEndLimit(CalDate1, 1, "Y");
                    SetCalendarStartLimit(CalDate1, 1, "Y");
                    break;
            }
            TxtGroupName.EmptyHint = viewModel.TitleGroupEmptyHint;
        }

        private void RegisterMessenger()
        {
            WeakReferenceMessenger.Default.Register<CreateGroupWindowAction>(this);
        }

        private void UnregisterMessenger()
        {
            WeakReferenceMessenger.Default.Unregister<CreateGroupWindowAction>(this);
        }

        private void ClosePopupGroupSetting(object s, EventArgs e)
        {
        }

        /// <summary>
        /// DragMove throws when the left button is no longer down by the time it runs, so the empty
        /// catch ignores such drags.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                    DragMove();
            }
            catch
            {
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Previews the picture that belongs to the current step: the group picture at step 1 and
        /// the user picture at step 2. A path starting with "*" is skipped, and any other path must
        /// be an http(s) link or an existing file before the viewer opens.
        /// </summary>
        private void Thumb_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string path = "";
            string name = "";

            if (viewModel.Step == 1)
            {
                path = viewModel.GroupThumbPath;
                name = viewModel.GroupName!;
            }
            else
            {
                path = viewModel.UserThumbPath;
                name = viewModel.UserName;
            }

            if (path != null && !path.StartsWith("*"))
            {
                if (path.StartsWith("http") || File.Exists(path))
                {
                    Window win = new ThumbPhotoWindow(path, name);
                    win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    win.Owner = DialogUtil.FindOwnerWindow(this);
                    win.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Only dlg.FileName is passed on, so with several files picked only that one path reaches
        /// the crop window. The crop window is shown modeless with this window as owner.
        /// </summary>
        private void CropImage(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Multiselect = true;
            dlg.Filter = "|*.jpg;*.jpeg;*.png";

            if (dlg.ShowDialog() == true)
            {
                CropImageWindow crop_win = new CropImageWindow(dlg.FileName);
                crop_win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                crop_win.PortraitType = CropImageWindow.ImageType.CreateGroupPortrait;
                crop_win.Owner = DialogUtil.FindOwnerWindow(this);
                crop_win.Show();
            }
        }

        private void Date1_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
#pragma warning disable IDE0059 // 不必要的指派陳述式
            // Marking the click handled stops it bubbling further before the date popup opens.
            e.Handled = true;
#pragma warning restore IDE0059 // 不必要的指派陳述式

            PopupCalendar.IsOpen = true;
        }

        /// <summary>
        /// Cancelling the popup puts the calendar back to the last confirmed value in DateValue1,
        /// or clears it, so unconfirmed picks are discarded.
        /// </summary>
        private void ClosePopup_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.DateValue1 != "")
                CalDate1.SelectedDate = DateTime.Parse(viewModel.DateValue1!);
            else
                CalDate1.SelectedDates.Clear();

            PopupCalendar.IsOpen = false;
        }

        #region 「截至日期」有關事項

        /// <summary>
        /// 對 LetsCalendar 設定上限
        /// </summary>
        private void SetCalendarEndLimit(Calendar calendar, int limit, string limitType = "M")
        {
            // Example: if the limit date is the 15th of a 30-day month, the 16th to the 30th are
            // blacked out and the view cannot scroll past the 30th.
            DateTime dt = TimeUtil.SetDateLimit(limit, limitType);
            int maxDay = DateTime.DaysInMonth(dt.Year, dt.Month);
            var dtEnd = new DateTime(dt.Year, dt.Month, maxDay);

            // When the limit is already the month's last day, dt.AddDays(1) would fall past dtEnd,
            // so no blackout range is added.
            if (dt.Day != maxDay)
            {
                var r = new CalendarDateRange(dt.AddDays(1), dtEnd);
                calendar.BlackoutDates.Add(r);
            }
            calendar.DisplayDateEnd = dtEnd;
        }

        /// <summary>
        /// 對 LetsCalendar 設定起始
        /// </summary>
        private void SetCalendarStartLimit(Calendar calendar, int limit, string limitType = "M")
        {
            DateTime dt = TimeUtil.SetDateLimit(limit, limitType);

            // Example: a limit date on the 10th blacks out the 1st to the 9th. On the 1st there is
            // nothing before it, and building a day of dt.Day - 1 = 0 would throw, so the range is
            // skipped.
            if (dt.Day != 1)
            {
                var r = new CalendarDateRange(new DateTime(dt.Year, dt.Month, 1), new DateTime(dt.Year, dt.Month, dt.Day - 1));
                calendar.BlackoutDates.Add(r);
            }
            calendar.DisplayDateStart = new DateTime(dt.Year, dt.Month, 1);
        }

        /// <summary>
        /// Confirms the pick by storing it as yyyy-MM-dd, the same format that ClosePopup_Click
        /// parses back later.
        /// </summary>
        private void SelectDate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CalDate1.SelectedDate != null)
                    viewModel.DateValue1 = ((DateTime)CalDate1.SelectedDate).ToString("yyyy-MM-dd");
            }
            catch
            {
            }

            PopupCalendar.IsOpen = false;
        }

        /// <summary>
        /// Calendar day buttons keep mouse capture after a click; releasing it lets the next click
        /// elsewhere in the window register at once.
        /// </summary>
        private void Date1_GotMouseCapture(object sender, MouseEventArgs e)
        {
            var uiElement = e.OriginalSource as UIElement;
            if (uiElement is CalendarDayButton || uiElement is CalendarItem)
            {
                uiElement.ReleaseMouseCapture();
            }
        }

        #endregion

        #region 鍵盤事件

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape first closes an open date popup and only closes the window when no popup is
            // open; Ctrl+W always closes.
            if (e.Key == Key.Escape)
            {
                if (PopupCalendar.IsOpen)
                    PopupCalendar.IsOpen = false;
                else
                    btnClose_Click(null, null);

            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.W)
                {
                    btnClose_Click(null, null);
                }
            }
        }

        /// <summary>
        /// Clicking the window background while a TextBox has keyboard focus moves focus onward
        /// from TxtGroupDesc, so the edited text box loses focus and its lost-focus handling runs.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var obj = FocusManager.GetFocusedElement(this);
            if (obj != null)
            {
                if (obj.IsKeyboardFocused)
                {
                    if (obj is TextBox)
                        TxtGroupDesc.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
            }
        }

        #endregion

        #region 處理按鍵行為

        /// <summary>
        /// Advances from step 1 to step 2, or at step 2 starts creating the group.
        /// </summary>
        private void Next_Click(object sender, RoutedEventArgs e)
        {
            switch (viewModel.Step)
            {
                case 1:
                    viewModel.BtnCancel = Application.Current.Resources["CreateAllTypeGroupBtnBack"].ToString();
                    viewModel.BtnNext = Application.Current.Resources["CreateAllTypeGroupBtnAdd"].ToString();
                    viewModel.Step = 2;
                    // At step 2 the user name is required, so Next starts disabled when the name
                    // box is blank or only spaces.
                    if (string.IsNullOrEmpty(TxtUserName.Text.Trim()))
                    {
                        viewModel.NextEnabled = false;
                    }
                    else
                    {
                        viewModel.NextEnabled = true;
                    }
                    break;
                case 2:
                    // Builds a comma-separated list of account names in ContactList order.
                    // Example: contacts a, b and c give "a,b,c".
                    string members = "";
                    foreach (Contact c in viewModel.ContactList)
                    {
                        if (members == "")
                            members = c.AccountName;
                        else
                            members = members + "," + c.AccountName;
                    }

                    // For types other than secret chat, the member count and list are checked for
                    // a group that already has the same members. The temporary flag is passed so
                    // only groups of the matching kind are searched.
                    if (viewModel.GroupType != ConstantUtil.GROUP_TYPE.SecrectChat)
                    {
                        long gid = DBManager.GetInstance().GetFirstJointGroup(viewModel.ContactList.Count, members, viewModel.GroupType == ConstantUtil.GROUP_TYPE.Temporary);
                        if (gid > 0)
                        {
                            // If the id resolves to no GroupInfo, neither branch below runs and
                            // the click does nothing.
                            GroupInfo group = DataManager.GetInstance().GetGroupInfo(gid);
                            if (group != null)
                            {
                                CustomDialog alert = new CustomDialog()
                                {
                                    Title = (string)Application.Current.Resources["CreateAllTypeGroupJoinGroupTitle"],
                                    WindowTitle = this.Title,
                                    DialogMessage = string.Format((string)Application.Current.Resources["CreateAllTypeGroupJoinGroupMessage"], group.GroupName),
                                    Button1Label = (string)Application.Current.Resources["BtnAddChat"],
                                    Button2Label = (string)Application.Current.Resources["Cancel"],
                                    Button1Close = true,
                                    Button1Click = (obj, ee) =>
                                    {
                                        // Button1 proceeds exactly as when no matching group
                                        // exists: the request runs off the UI thread and the
                                        // progress dialog blocks until Receive closes it.
                                        ThreadPool.QueueUserWorkItem(o =>
                                        {
                                            viewModel.GetPresignedLink();
                                        });
                                        ShowProgressDialog();
                                    },
                                    Button2Click = (obj, ee) =>
                                    {
                                        // Button2 asks for a switch to the existing group's chat
                                        // through EditGroupWindowAction, then closes this window
                                        // instead of creating a new group.
                                        WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.GoChat, Param = group });
                                        this.Close();
                                    },
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                    ResizeMode = ResizeMode.NoResize
                                };

                                alert.CloseHandler = (obj, ee) =>
                                {
                                    alert.Close();
                                };
                                alert.Owner = DialogUtil.FindOwnerWindow((FrameworkElement)this);
                                alert.ShowDialog();


                            }
                        }
                        else
                        {
                            // The work item is queued before ShowDialog, but its reply goes
                            // through DispatcherUtil.BeginInvoke in Receive. That reply can only
                            // run once ShowDialog pumps messages, and by then progressDialog is
                            // already set.
                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                viewModel.GetPresignedLink();
                            });
                            ShowProgressDialog();
                        }
                    }
                    else
                    {
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            viewModel.GetPresignedLink();
                        });
                        ShowProgressDialog();
                    }
                    break;
            }
        }

        /// <summary>
        /// At step 1 Back acts as Cancel and closes the window. At step 2 it returns to step 1,
        /// resetting the labels and emptying the selection.
        /// </summary>
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            switch (viewModel.Step)
            {
                case 1:
                    btnClose_Click(null, null);
                    break;
                case 2:
                    addMemberList.ResetScrollPos();
                    viewModel.Step = 1;
                    viewModel.BtnCancel = Application.Current.Resources["BtnCancel"].ToString();
                    viewModel.BtnNext = Application.Current.Resources["CreateAllTypeGroupBtnNext"].ToString();
                    viewModel.NextEnabled = true;
                    // The local list is emptied and ClearSelect is broadcast, so other views
                    // holding checkmarks for these contacts clear them too.
                    viewModel.ContactList.Clear();
                    viewModel.MemberCount = string.Format((string)Application.Current.Resources["TxtSelectedMemberCount"], 0);
                    WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction() { Type = CreateGroupWindowActionType.ClearSelect });
                    break;
            }
        }

        #endregion

        /// <summary>
        /// The clicked image's DataContext names the contact to drop; any exception here, such as a
        /// sender that is not an Image, is swallowed.
        /// </summary>
        private void RemoveMember_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Contact contact = (sender as Image).DataContext as Contact;
                viewModel.RemoveMember(contact);

                //讓通訊錄、備份記錄頁籤的勾取消
                WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction() { Type = CreateGroupWindowActionType.RemoveMember, Param = contact });
            }
            catch
            {

            }
        }

        /// <summary>
        /// ViewModel 訊息處理
        /// </summary>
        public void Receive(CreateGroupWindowAction obj)
        {
            // Messages can come from the thread-pool work started in Next_Click, so the handling
            // is queued through DispatcherUtil.BeginInvoke. The progress dialog is closed first
            // for every message type, including ones with no case below.
            DispatcherUtil.BeginInvoke(() =>
            {
                CloseProgressDialog();

                switch (obj.Type)
                {
                    case CreateGroupWindowActionType.ShowServiceErrorDialog:
                        // A non-null Param marks a service error tied to the chosen members;
                        // member data is reloaded only when a main group exists.
                        if (obj.Param != null)
                        {
                            ShowServiceErrorDialog();

                            if (viewModel.MainGroupId > 0)    //因為指定成員時有檢查，串接secure_key時會同理查到，所以這裡要重新檢查成員是否有更新
                            {
                                AnonymousSetting.CheckReloadMemebers(viewModel.MainGroupId);
                                WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction() { Type = CreateGroupWindowActionType.LoadDataWithGroupMember, Param = null, Param2 = viewModel.MainGroupId });
                            }
                        }
                        else
                            ShowServiceErrorDialog();
                        break;


                    case CreateGroupWindowActionType.CreateGroupSuccess:
                    case CreateGroupWindowActionType.CreateAnonymousGroupSuccess:
                        this.Close();
                        break;
                    case CreateGroupWindowActionType.OverLimit:
                        ShowOverLimitDialog();
                        break;
                    case CreateGroupWindowActionType.ShowMemberErrorDialog:
                        ShowMemberErrorDialog();
                        break;
                    case CreateGroupWindowActionType.CloseWindow:
                        this.Close();
                        break;
                    case CreateGroupWindowActionType.ShowNoPermissionDialog:
                        ShowNoPermissionDialog();
                        break;
                }
            });
        }

        /// <summary>
        /// After the warning, the owner window is activated before this window closes, so focus
        /// returns there instead of to another application.
        /// </summary>
        private void ShowNoPermissionDialog()
        {

            SingleCustomDialog alert = new SingleCustomDialog()
            {
                Title = (string)Application.Current.Resources["AlertTitle_Warn"],
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = (string)Application.Current.Resources["CreateAllTypeGroupNoPermissionMessage"]
            };
            alert.Owner = this;
            // SetBtnStyle(0) selects the dialog's button layout; ShowNoPermissionDialog and the
            // sub-chatroom alert both use this same style.
            alert.SetBtnStyle(0);
            alert.ShowDialog();
            Owner.Activate();
            Close();
        }

        /// <summary>
        /// 顯示服務錯誤的視窗
        /// </summary>
        private void ShowServiceErrorDialog()
        {
            Window win = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            win.Owner = this;
            win.ShowDialog();
        }

        /// <summary>
        /// After the alert, the main group's members are rechecked and reloaded through the same
        /// message the constructor sends. This call runs even when MainGroupId is 0.
        /// </summary>
        private void ShowMemberErrorDialog()
        {
            Window alert = new SingleCustomDialog()
            {
                Title = (string)Application.Current.Resources["CreateAllTypeGroupNoChoiceTitle"],
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = (string)Application.Current.Resources["CreateAllTypeGroupNoChoiceMessage"],
            };
            alert.Owner = this;
            alert.ShowDialog();

            //因為指定成員時有檢查，串接secure_key時會同理查到，所以這裡要重新檢查成員是否有更新
            AnonymousSetting.CheckReloadMemebers(viewModel.MainGroupId);
            WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction() { Type = CreateGroupWindowActionType.LoadDataWithGroupMember, Param = null, Param2 = viewModel.MainGroupId });
        }

        /// <summary>
        /// ShowDialog blocks this call until CloseProgressDialog, run from Receive, closes the
        /// dialog.
        /// </summary>
        private void ShowProgressDialog()
        {
            progressDialog = new ProgressDialog();
            progressDialog.Owner = this;
            progressDialog.ShowDialog();
        }

        /// <summary>
        /// The field is cleared after closing, so a second message arriving before the next
        /// ShowProgressDialog does nothing here.
        /// </summary>
        private void CloseProgressDialog()
        {
            if (progressDialog != null)
            {
                progressDialog.Close();
                progressDialog = null;
            }
        }

        private void ShowOverLimitDialog()
        {
            Window alert = new SingleCustomDialog()
            {
                Title = (string)Application.Current.Resources["CreateAllTypeGroupNoChoiceTitle"],
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = (string)Application.Current.Resources["CreateAllTypeGroupBtnNext"],
            };
            alert.Owner = DialogUtil.FindOwnerWindow(this);
            alert.ShowDialog();
        }

        /// <summary>
        /// Unregistering stops the messenger from delivering further actions to a closing window;
        /// the view model and member list are disposed here as well.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            viewModel.Dispose();
            addMemberList.Dispose();
            UnregisterMessenger();
        }

        private void PopupCal_LostFocus(object sender, RoutedEventArgs e)
        {
            PopupCalendar.IsOpen = false;
        }

        /// <summary>
        /// The management window is set up on the first click only. The flags given to it are
        /// whether this is a sub-group under a main group and whether a date title exists.
        /// </summary>
        private void Management_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
#pragma warning disable IDE0059 // 不必要的指派陳述式
            e.Handled = true;
#pragma warning restore IDE0059 // 不必要的指派陳述式
            if (WinManagement == null)
            {
                WinManagement = new GroupManagement();
                WinManagement.SetViewModel(viewModel.manageViewModel, viewModel.MainGroupId > 0, viewModel.TitleDate1 != "");
                if (viewModel.MainGroupId > 0)
                {
                    var group = DataManager.GetInstance().GetGroupInfo(viewModel.MainGroupId);
                    // For a sub-group, the management window starts with the sub-chatroom type
                    // already chosen here and with private chat allowed only when the main group
                    // does not block it.
                    WinManagement.SetSubGroupIsPrivate(viewModel.SubGroupType); //沿用原設定
                    WinManagement!.SetCanChatPrivately(!group.BlockPrivateChat());
                }

                WinManagement.Owner = this;

                // Secret chats hide the member-permission and wallpaper settings.
                if (viewModel.GroupType == ConstantUtil.GROUP_TYPE.SecrectChat)
                {
                    viewModel.manageViewModel.MemberPermissionVisible = false;
                    viewModel.manageViewModel.WallPaperVisible = false;
                }
            }

            // PointToScreen gives device pixels, and TransformFromDevice turns them into the
            // device-independent units that Left and Top use. Example: a window at device (300,
            // 150) at 150% scaling is at (200, 100), so a 300-wide management window gets Left 500
            // and Top 90.
            Point p = this.PointToScreen(new Point(0, 0));
            Point p2 = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.Transform(new Point(p.X, p.Y));
            double x = p2.X + WinManagement.Width;
            double y = p2.Y - 10;
            // Negative coordinates are clamped to 0 so the window does not open off the left or
            // top edge.
            WinManagement.Left = x < 0 ? 0 : x;
            WinManagement.Top = y < 0 ? 0 : y;

            WinManagement.Show();
        }

        private void UserName_LostFocus(object sender, RoutedEventArgs e)
        {
            viewModel.UserName = sender as string;
        }

        private void GroupDesc_LostFocus(object sender, RoutedEventArgs e)
        {
            viewModel.GroupDesc = sender as string;
        }

        #region 訊息室類型
        /// <summary>
        /// The menu is rebuilt on each click and attached to the clicked element. Picking "no
        /// private" always applies, and the private option applies only when
        /// CreatePrivateSubChatroom is true. Either applied choice is mirrored into the management
        /// window if it was already created.
        /// </summary>
        private void ImgSubGroupType_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var ele = e.Source as FrameworkElement;
            ContextMenu ctm = new ContextMenu();
            MenuItem item = new MenuItem();
            item.Header = Application.Current.Resources["TxtNoPrivateSubChatroomType"];
            item.Click += (subsender, sube) =>
            {
                viewModel.SubGroupType = false;
                viewModel.StrSubGroupType = (string)Application.Current.Resources["TxtNoPrivateSubChatroomType"];
                viewModel.DescSubGroupType = (string)Application.Current.Resources["TxtNoPrivateSubChatroomDesc"];

                if (WinManagement != null)
                    WinManagement!.SetSubGroupIsPrivate(false);
            };
            ctm.Items.Add(item);

            item = new MenuItem();
            item.Header = Application.Current.Resources["TxtPrivateSubChatroomType"];
            item.Click += (subsender, sube) =>
            {
                if (CreatePrivateSubChatroom)
                {
                    viewModel.SubGroupType = true;
                    viewModel.StrSubGroupType = (string)Application.Current.Resources["TxtPrivateSubChatroomType"];
                    viewModel.DescSubGroupType = (string)Application.Current.Resources["TxtPrivateSubChatroomDesc"];
                    if (WinManagement != null)
                        WinManagement!.SetSubGroupIsPrivate(true);
                }
                else
                {
                    // Without permission, an alert is shown and the current sub-chatroom choice
                    // stays unchanged.
                    SingleCustomDialog alert = new SingleCustomDialog()
                    {
                        Title = (string)Application.Current.Resources["TxtNoPermission"],
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Text = ""
                    };
                    alert.Owner = this;
                    alert.SetBtnStyle(0);
                    alert.ShowDialog();
                }
            };
            ctm.Items.Add(item);
            ele!.ContextMenu = ctm;
            ele!.ContextMenu.IsOpen = true;
        }
        #endregion

        #region window
        /// <summary>
        /// Keeps the view model's name in step with the box and derives placeholder text for the
        /// group picture from at most its first two characters. Example: "Team" gives "Te", "A"
        /// gives "A", and empty text gives "".
        /// </summary>
        private void TxtGroupName_TextChanged(object sender, CommonEditableTextBox.TextChangedEventArgs e)
        {
            var txt = TxtGroupName.Text;
            viewModel.GroupName = txt;
            viewModel.DefaultThumbText = string.IsNullOrEmpty(txt) ? "" : txt.Substring(0, Math.Min(2, txt.Length));
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Focus is set once the content is rendered, so the group name box can receive it.
            TxtGroupName.SetFocus();
        }

        /// <summary>
        /// The user picture placeholder takes only the first character of the name. Example: "Kim"
        /// gives "K".
        /// </summary>
        private void TxtUserName_TextChanged(object sender, CommonEditableTextBox.TextChangedEventArgs e)
        {
            var txt = TxtUserName.Text;
            viewModel.UserName = txt;
            viewModel.UserThumbText = string.IsNullOrEmpty(txt) ? "" : txt.Substring(0, 1);
        }

        #endregion
    }
}
