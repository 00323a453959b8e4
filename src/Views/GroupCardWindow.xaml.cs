/*
 * Shows a card for a chat group or sub-group and lets the user join it, open its chat, toggle its
 * favorite flag, or open its settings. The static GetInstance overloads keep one window and refill
 * it through SetGroup, and ShowWindow presents it; OnClosed clears the static fields so the next
 * call builds a fresh window. Joining goes through DoJoinGroup, which calls the account API,
 * writes the group locally on success and maps status codes to dialogs while a modal progress
 * dialog is open. Broadcast tags are laid out in two lines by DefaultTagLineOne and the two
 * SizeChanged handlers, which keep TestAddOne, TestIndex, LastTextBlock and TestAddOneOriWidth as
 * shared step state across layout passes. MQTT events and messenger actions keep the card in step
 * with changes elsewhere or close it.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using LorraRex.ViewModel;
using LorraRex.Util.NewMvvmAction;
using LorraRex.Data;
using LorraRex.Api.Account;
using LorraRex.Mqtt.Event;
using static LorraRex.Mqtt.Event.MqttEvent;
using System.Windows.Media;
using System.Windows.Controls;
using System.Globalization;
using System.Text.Json.Nodes;
using LorraRex.Mqtt.Handler;

namespace LorraRex.Views
{
    public partial class GroupCardWindow : Window, IRecipient<CardWindowAction>
    {
        /// <summary>
        /// Shared by all instances. It is false after GetInstance creates a new window and after a
        /// window closes, and true once ShowWindow has run; ShowWindow uses it to choose Activate
        /// over Show, and OnTagChange ignores events while it is false.
        /// </summary>
        private static bool show = true;
        private GroupCardWindowViewModel viewModel;
        /// <summary>
        /// ID of the group shown; used by the join requests, the local group lookups and the reuse
        /// check in GetInstance.
        /// </summary>
        private long mGroupId;
        /// <summary>
        /// QR token given by the caller; an empty value makes DoJoinGroup use the sub-chatroom join
        /// call instead of the QR action call.
        /// </summary>
        private string mQrCodeToken = "";
        /// <summary>
        /// Set by ShowProgressDialog and closed by every result and error step of DoJoinGroup.
        /// </summary>
        private Window? progressDialog;
        /// <summary>
        /// The single window returned by the GetInstance overloads; reset to null in OnClosed.
        /// </summary>
        private static GroupCardWindow? instance;

        /// <summary>
        /// Holds 1 or 0 from the caller (the sub-group overload turns IsOfficial into these values)
        /// and is written into the local group record on a successful join.
        /// </summary>
        private int IsOffical = 0;

        /// <summary>
        /// Step of the line-two tag layout read by TagLineTwo_SizeChanged: 1 adds tags one by one,
        /// 2 follows a removal after the line grew taller than 32, 3 checks a shortened tag that
        /// was just added, 4 means the line is full or every tag is shown, and 0 is set just before
        /// the more button is added, so later size changes do nothing.
        /// </summary>
        private int TestAddOne = 0;
        /// <summary>
        /// Working copy of the last tag's text on line two; ReSize_TagList2 shortens it in place
        /// and its Tag value records whether it has already been cut once. It is set to null
        /// whenever the tag lines are cleared.
        /// </summary>
        private TextBlock? LastTextBlock = null;

        /// <summary>
        /// Number of tag buttons that DefaultTagLineOne kept on line one; TagLineOne_SizeChanged
        /// compares the child count with it.
        /// </summary>
        private int TestIndex = 0;
        /// <summary>
        /// Width of line two recorded just before step 2 adds a shortened tag; step 3 falls back to
        /// it when subtracting the tag's measured width gives a negative value.
        /// </summary>
        private double TestAddOneOriWidth = 0;

        /// <summary>
        /// The view model is created and set as DataContext before RegisterEvent, so any handler
        /// that runs later finds viewModel set.
        /// </summary>
        public GroupCardWindow()
        {
            InitializeComponent();
            viewModel = new GroupCardWindowViewModel();
            DataContext = viewModel;
            RegisterEvent();
        }

        /// <summary>
        /// Fills the card from separate group values, then sets up UserData for anonymous joining
        /// and lays out the first tag line. A null groupInfo means the user has not joined yet;
        /// InitView uses it to choose the button text and the Joined flag.
        /// </summary>
        public void SetGroup(GroupInfo? groupInfo, long groupId, string title, string introduction, int memberCount, string photo, string qrCodeToken, int type, int isOfficial)
        {
            mGroupId = groupId;
            viewModel.Group = groupInfo;
            mQrCodeToken = qrCodeToken;
            IsOffical = isOfficial;
            // InitView copies the values into the view model; the UserData calls after it set
            // basic info, anonymous-join mode, edit rights and the portrait type used by the crop
            // window.
            this.InitView(groupInfo, groupId, title, introduction, memberCount, photo, type);
            this.UserData.SetBasicInfo();
            this.UserData.IsJoinAnonymousMode = true;
            UserData.SetCanEdit(true, true);
            UserData.PortraitType = CropImageWindow.ImageType.AnonymousPersonalPortrait;

            AppIcon = string.Empty;
            // DefaultTagLineOne reads viewModel.TagList, so the tags are requested first.
            viewModel.GetBroadcastTag();
            this.DefaultTagLineOne();
        }

        /// <summary>
        /// Copies the group values into the view model. Type 5 maps to GroupType 1 and the
        /// improvised title; any other type maps to GroupType 0 and the chatroom title. The
        /// sub-group fields are reset because a window that showed a sub-group may be reused here.
        /// </summary>
        private void InitView(GroupInfo? groupInfo, long groupId, string title, string introduction, int memberCount, string photo, int type)
        {
            viewModel.GroupName = title;
            viewModel.SeedText = $"{groupId}";
            viewModel.GroupDescription = introduction;
            viewModel.GroupType = type == 5 ? 1 : 0;
            viewModel.DisbandTimestamp = groupInfo != null ? groupInfo.DisbandTimestamp : 0;
            viewModel.TitleText = type == 5 ? Application.Current.Resources["member_list_group_improvised"].ToString() : Application.Current.Resources["chatroom"].ToString();
            viewModel.MemberCount = $"{memberCount}";
            // The thumbnail path is the account's data folder, a slash, the group ID, then the
            // photo key plus the PNG suffix; an empty photo key leaves ThumbBmp empty so the
            // default avatar is used.
            var groupfolder = DataManager.GetInstance().GetFolder() + LorraRex.Util.Constants.SLASH + groupId.ToString();
            viewModel.ThumbBmp = ProfileHandler.IsEmptyPhotoKey(photo) ? "" : Path.Combine(groupfolder, photo + LorraRex.Util.Constants.PNG);
            // When the photo key is set but the file is not on disk, a download is queued;
            // UserPhotoChanged updates ThumbBmp when a photo change event for this group arrives.
            if (!ProfileHandler.IsEmptyPhotoKey(photo) && !File.Exists(viewModel.ThumbBmp))
                Util.HeadPortraitUtil.GetInstance().AddDownloadTask(groupId.ToString(), photo, true);

            // The fallback avatar color is derived from the group ID only and is converted to a
            // WPF Media color.
            var color = ImageUtil.getAvatarBGColor(groupId);
            viewModel.DefaultThumbColor = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);

            // Fallback avatar text is the first two characters of the title, or one character when
            // the title has one: "Alpha" gives "Al", "A" gives "A", and an empty title gives an
            // empty string.
            viewModel.DefaultThumbText = title.Length > 1 ? title.Substring(0, 2) : title.Length > 0 ? title.Substring(0, 1) : "";
            viewModel.Favorite = groupInfo != null && groupInfo.Favorite;
            // A null groupInfo means not joined: the button reads join and Joined is false;
            // otherwise the button reads chat.
            viewModel.BtnText = groupInfo == null ? Application.Current.Resources["groupcard_join_group"].ToString() : Application.Current.Resources["groupcard_chat"].ToString();
            viewModel.Joined = groupInfo != null;
            viewModel.IsPrivate = false;
            viewModel.MainGroupId = 0;
            viewModel.MainGroupName = "";
        }

        /// <summary>
        /// Fills the card from a sub-group. mainGroupName is used when it is not empty; otherwise,
        /// when mainGroupId is positive, the name is read from the cached group info, which must
        /// exist for that ID. With an empty name and an ID of zero or less, MainGroupName keeps
        /// whatever value it already had. A sub-group that is not joined gets a private or public
        /// join label, chosen by IsPrivate.
        /// </summary>
        public void SetGroup(GroupInfo? groupInfo, SimpleSubGroup subGroup, long mainGroupId, string mainGroupName, string qrCode = "")
        {
            viewModel.Group = groupInfo;
            mGroupId = subGroup.ID;
            viewModel.GroupName = subGroup.DisplayName;
            viewModel.SeedText = $"{subGroup.ID}";
            IsOffical = subGroup.IsOfficial ? 1 : 0;
            mQrCodeToken = qrCode;
            viewModel.GroupType = 0;
            viewModel.DisbandTimestamp = 0;
            viewModel.TitleText = Application.Current.Resources["chatroom"].ToString();
            viewModel.MemberCount = $"{subGroup.MemberCount}";
            viewModel.ThumbBmp = subGroup.ThumbBmp;
            viewModel.DefaultThumbColor = subGroup.DefaultThumbColor;
            viewModel.DefaultThumbText = subGroup.DisplayName.Length > 1 ? subGroup.DisplayName.Substring(0, 2) : subGroup.DisplayName.Length > 0 ? subGroup.DisplayName.Substring(0, 1) : "";
            viewModel.Favorite = subGroup.IsFavorite;
            viewModel.IsPrivate = subGroup.IsPrivate;
            viewModel.MainGroupId = mainGroupId;
            if (mainGroupName != "")
            {
                viewModel.MainGroupName = mainGroupName;
            }
            else if (mainGroupId > 0)
            {
                viewModel.MainGroupName = DataManager.GetInstance().GetGroupInfo(mainGroupId)!.GroupName;
            }
            if (groupInfo == null)
            {
                viewModel.BtnText = viewModel.IsPrivate ? Application.Current.Resources["groupcard_join_summit"].ToString() : Application.Current.Resources["groupcard_join_public_group"].ToString();
            }
            else
            {
                viewModel.BtnText = Application.Current.Resources["groupcard_chat"].ToString();
            }
            viewModel.Joined = groupInfo != null;
            // Same order as the other overload: the tags are loaded first, and line one is then
            // built from them.
            viewModel.GetBroadcastTag();
            this.DefaultTagLineOne();
        }

        /// <summary>
        /// Returns the single card window for a sub-group. An existing window is returned unchanged
        /// only when groupInfo is not null, has the shown ID and is the same object as the shown
        /// group. In every other case the window is refilled, including every sub-group that is not
        /// joined. A newly created window sets show to false, so ShowWindow calls Show.
        /// </summary>
        public static GroupCardWindow GetInstance(GroupInfo? groupInfo, SimpleSubGroup subGroup, long mainGroupId, string mainGroupName = "")
        {
            if (instance == null)
            {
                instance = new GroupCardWindow();
                show = false;
            }
            else
            {
                if (groupInfo != null && groupInfo.ID == instance.mGroupId && groupInfo == instance.viewModel.Group)
                {
                    return instance;
                }
            }
            instance.SetGroup(groupInfo, subGroup, mainGroupId, mainGroupName, "");
            return instance;
        }

        /// <summary>
        /// Same reuse rule as the sub-group overload, but it matches on the group ID only. A null
        /// groupInfo always refills the window, so the card of a group that is not joined is
        /// refreshed on every call.
        /// </summary>
        public static GroupCardWindow GetInstance(GroupInfo? groupInfo, long groupId, string title, string introduction, int memberCount, string photo, string qrCodeToken, int type, int isOfficial = 0)
        {
            if (instance == null)
            {
                instance = new GroupCardWindow();
                show = false;
            }
            else
            {
                if (groupInfo != null && groupInfo.ID == instance.mGroupId)
                {
                    return instance;
                }
            }

            instance.SetGroup(groupInfo, groupId, title, introduction, memberCount, photo, qrCodeToken, type, isOfficial);
            return instance;
        }

        /// <summary>
        /// Closing runs OnClosed, which clears instance; with no window open this does nothing.
        /// </summary>
        public static void CloseInstance()
        {
            if (instance != null)
            {
                instance.Close();
            }
        }

        /// <summary>
        /// Topmost is set first so the window comes to the front. The step handed to
        /// DispatcherUtil.BeginInvoke restores a minimized window, clears Topmost and focuses the
        /// window. show is set to true at the end, so a second call on an open window calls
        /// Activate instead of Show.
        /// </summary>
        public void ShowWindow()
        {
            Topmost = true;
            if (show)
            {
                Activate();
            }
            else
            {
                Show();
            }

            DispatcherUtil.BeginInvoke(() =>
            {
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                    WindowState = WindowState.Normal;
                }
                Topmost = false;
                Focus();
            });
            show = true;
        }

        /// <summary>
        /// Teardown order: UserData is disposed and every subscription is removed before the static
        /// fields are reset, so no MQTT handler or message reaches a closed window and the next
        /// GetInstance builds a new one. A forced full garbage collection is then handed to
        /// DispatcherUtil.BeginInvoke.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            UserData.Dispose();
            UnRegisterEvent();
            show = false;
            instance = null;
            DispatcherUtil.BeginInvoke(() =>
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForFullGCComplete();
            });
            base.OnClosed(e);
        }

        /// <summary>
        /// Goes through CloseInstance, so the same OnClosed teardown runs as on every other close
        /// path.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseInstance();
        }

        /// <summary>多個EVENT要處理</summary>
        private void RegisterEvent()
        {
            // Each subscription here has a matching removal in UnRegisterEvent. While subscribed,
            // the MqttEvent instance holds a reference to this window, so any handler added here
            // must also be removed there. Logout and language change both close the card.
            MqttEvent.GetInstance().OnDoLogout += new DoLogoutHandler(OnEventCloseInstance);
            MqttEvent.GetInstance().OnChangeLanguage += new ChangLanguageHandler(OnEventCloseInstance);
            MqttEvent.GetInstance().OnContactChange += new ContactChangeHandler(GroupChange);
            MqttEvent.GetInstance().OnLeaveGroup += new LeaveGroupHandler(OnLeaveGroup);
            MqttEvent.GetInstance().OnTagChange += new TagChangeHandler(this.OnTagChange);
            MqttEvent.GetInstance().OnDeleteBroadcastTag += new DeleteBroadcastTagHandler(OnDeleteBroadcastTag);
            MqttEvent.GetInstance().OnCreateTagOrRefreshTag += new CreateTagOrRefreshTagHandler(OnCreateTagOrRefreshTag);
            MqttEvent.GetInstance().OnUserPhotoChanged += new UserPhotoChangeHandler(UserPhotoChanged);
            // CardWindowAction messages arrive in Receive.
            WeakReferenceMessenger.Default.Register<CardWindowAction>(this);
        }

        private void UnRegisterEvent()
        {
            MqttEvent.GetInstance().OnDoLogout -= new DoLogoutHandler(OnEventCloseInstance);
            MqttEvent.GetInstance().OnChangeLanguage -= new ChangLanguageHandler(OnEventCloseInstance);
            MqttEvent.GetInstance().OnContactChange -= new ContactChangeHandler(GroupChange);
            MqttEvent.GetInstance().OnLeaveGroup -= new LeaveGroupHandler(OnLeaveGroup);
            MqttEvent.GetInstance().OnTagChange -= new TagChangeHandler(this.OnTagChange);
            MqttEvent.GetInstance().OnDeleteBroadcastTag -= new DeleteBroadcastTagHandler(OnDeleteBroadcastTag);
            MqttEvent.GetInstance().OnCreateTagOrRefreshTag -= new CreateTagOrRefreshTagHandler(OnCreateTagOrRefreshTag);
            MqttEvent.GetInstance().OnUserPhotoChanged -= new UserPhotoChangeHandler(UserPhotoChanged);
            WeakReferenceMessenger.Default.Unregister<CardWindowAction>(this);
        }

        private void OnEventCloseInstance()
        {
            CloseInstance();
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this fires on Escape alone or on W pressed while
        /// Ctrl is held.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape || e.Key == Key.W && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                btnClose_Click(sender, e);
            }
        }

        /// <summary>
        /// Main button. For a normal group that is not joined (GroupType 0) it starts the join
        /// request; for an improvised group that is not joined (GroupType 1) it only switches the
        /// view model into editing; for a joined group it sends GoChat with the group and closes
        /// the card.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.Group == null)
            {
                if (viewModel.GroupType == 0)
                {
                    DoJoinGroup(viewModel.GroupName, mQrCodeToken);
                }
                else
                {
                    viewModel.IsEditing = true;
                }
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new EditGroupWindowViewModel.EditGroupWindowAction() { Type = EditGroupWindowViewModel.EditGroupWindowActionType.GoChat, Param = viewModel.Group });
                this.Close();
            }
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.Group == null)
            {
            }
        }

        /// <summary>
        /// Sends the group name and the QR token, in that order, as a JoinAnnonymous action for
        /// CropImageWindow.
        /// </summary>
        private void Button_OK(object sender, RoutedEventArgs e)
        {
            var SendData = new List<string>();
            SendData.Add(viewModel.GroupName);
            SendData.Add(mQrCodeToken);

            WeakReferenceMessenger.Default.Send(new CropImageWindow.DataAction() { Type = CropImageWindow.DataActionType.JoinAnnonymous, Param = SendData });
        }
        /// <summary>
        /// Leaves the editing state that Button_Click enters for an improvised group.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            viewModel.IsEditing = false;
        }

        /// <summary>
        /// Both actions are handed to DispatcherUtil.BeginInvoke. For ShowServiceError an int Param
        /// is the code, and any other Param gives -1. Code 38 shows the duplicate anonymous
        /// nickname dialog; any other code shows the service error dialog with that code, for
        /// example "(-1)".
        /// </summary>
        public void Receive(CardWindowAction obj)
        {
            switch (obj.Type)
            {
                case CardWindowActionType.ShowServiceError:
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            int code = -1;

                            if (obj.Param != null && obj.Param is int)
                            {
                                code = (int)obj.Param;
                            }

                            if (code == 38)
                            {
                                ShowNicknameDuplicate();
                            }
                            else
                            {
                                ShowServiceErrorDialog(code.ToString());
                            }


                        });
                    }
                    break;
                case CardWindowActionType.Close:
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            this.Close();
                        });
                    }
                    break;
            }
        }

        /// <summary>
        /// Joins the group. With no QR token it calls JoinSubChatroom with the account, the v4 JWT
        /// and mGroupId; with a token it calls PostQRCodeAction with the account ID, the token
        /// setting and the QR token. Both callbacks read a numeric status from the JSON response
        /// (int.Parse throws if it is missing or not a number) and hand the UI work to
        /// DispatcherUtil.BeginInvoke, where each branch first closes the progress dialog.
        /// </summary>
        private void DoJoinGroup(string groupName, string qrToken)
        {
            // Read before the request, so the stored group record uses the privacy value from the
            // time of joining even if the view model changes before the reply.
            var isPrivate = viewModel.IsPrivate;
            if (qrToken == "")
            {
                AccountManager.GetInstance().JoinSubChatroom((data) =>
                {
                    var jsonNode = data as JsonObject;
                    var status = int.Parse(jsonNode[Constants.STATUS].ToString());
                    switch (status)
                    {
                        case 1:
                            {
                                // Status 1 stores the joined group locally before the UI step
                                // reads it back with GetGroupInfo; on this path the view model's
                                // MainGroupId is passed in the main-group position.
                                DBManager.GetInstance().CreateNewGroup(mGroupId, 1, "", TimeUtil.GetCurrentMilliseconds(), "", groupName, 1, true, 0, "", IsOffical, false, 0, 0, "", "", 0, true, 0, viewModel.MainGroupId, isPrivate, false);

                                Util.DispatcherUtil.BeginInvoke(() =>
                                {
                                    if (progressDialog != null) {
                                        progressDialog.Close();
                                    }

                                    var groupInfo = DataManager.GetInstance().GetGroupInfo(mGroupId);
                                    // CreateGroupSuccess carries the group info read back after
                                    // the insert; CloseInstance then closes this card.
                                    WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction() { Type = CreateGroupWindowActionType.CreateGroupSuccess, Param = groupInfo });
                                    CloseInstance();
                                });
                                break;
                            }
                        // Status mapping shared by both join paths: 56 shows the group join error,
                        // 57 shows the failed title with the chatroom join error, 1201 and 1202
                        // show the service error with the code, and 1203 shows the left-chatroom
                        // error. Any other status logs the whole JSON response and shows the
                        // service error without a code.
                        case 56:
                            {
                                Util.DispatcherUtil.BeginInvoke(() =>{
                                    if (progressDialog != null)
                                    {
                                        progressDialog.Close();
                                    }
                                    ShowInfoDialog("", Application.Current.Resources["groupcard_join_error_msg"].ToString(), 1);
                                });
                            }
                            break;
                        case 57:
                            {
                                Util.DispatcherUtil.BeginInvoke(() =>
                                {
                                    if (progressDialog != null)
                                    {
                                        progressDialog.Close();
                                    }
                                    ShowInfoDialog(Application.Current.Resources["createGroup_failed"].ToString(), Application.Current.Resources["chatroom_join_error_msg"].ToString(), 0);
                                });
                            }
                            break;
                        case 1201:
                        case 1202:
                            {
                                Util.DispatcherUtil.BeginInvoke(() =>
                                {
                                    if (progressDialog != null)
                                    {
                                        progressDialog.Close();
                                    }
                                    ShowServiceErrorDialog(status.ToString());
                                });
                            }
                            break;
                        case 1203:
                            {
                                Util.DispatcherUtil.BeginInvoke(() =>
                                {
                                    if (progressDialog != null)
                                    {
                                        progressDialog.Close();
                                    }
                                    ShowInfoDialog("",  Application.Current.Resources["left_chatroom_join_error"].ToString(), 1);
                                });
                            }
                            break;
                        default:
                            LogUtil.GetInstance().Debug(typeof(GroupCardWindow), "DoJoinGroup error:" + jsonNode.ToRelaxedJson());

                            Util.DispatcherUtil.BeginInvoke(() =>
                            {
                                if (progressDialog != null) { 
                                    progressDialog.Close();
                                }
                                ShowServiceErrorDialog();
                            });

                            break;
                    }
                }, (error) =>
                {
                    // A failed request shows the service error dialog without a code.
                    Util.DispatcherUtil.BeginInvoke(() =>
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }
                        ShowServiceErrorDialog();
                    });
                }, DataManager.GetInstance().GetAccount()!, DataManager.GetInstance().GetSetting(SettingKeys.ApiJwtTokenV4)!, mGroupId);
            }
            else {
                AccountManager.GetInstance().PostQRCodeAction((data) => {
                    var jsonNode = data as JsonObject;
                    var status = int.Parse(jsonNode[Constants.STATUS].ToString());
                    switch (status)
                    {
                        case 1:
                            {
                                // On the QR path the stored group's main-group value comes from
                                // qr_account_id in the response, with 0 passed as the default,
                                // instead of the view model's MainGroupId.
                                var accountId = Util.CommonUtil.GetLongFromJson(jsonNode, "qr_account_id", 0);
                                DBManager.GetInstance().CreateNewGroup(mGroupId, 1, "", TimeUtil.GetCurrentMilliseconds(), "", groupName, 1, true, 0, "", IsOffical, false, 0, 0, "", "", 0, true, 0, accountId, isPrivate, false);
                                Util.DispatcherUtil.BeginInvoke(() =>
                                {
                                    if (progressDialog != null)
                                    {
                                        progressDialog.Close();
                                    }

                                    var groupInfo = DataManager.GetInstance().GetGroupInfo(mGroupId);
                                    WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction() { Type = CreateGroupWindowActionType.CreateGroupSuccess, Param = groupInfo });
                                    // Only the QR path sets DialogResult before closing.
                                    this.DialogResult = true;
                                    CloseInstance();
                                });
                                 break;
                            }
                        case 56:
                            {
                                Util.DispatcherUtil.BeginInvoke(() =>
                                {
                                    if (progressDialog != null)
                                    {
                                        progressDialog.Close();
                                    }
                                    ShowInfoDialog("", Application.Current.Resources["groupcard_join_error_msg"].ToString(), 1);
                                });
                            }
                            break;
                        case 57:
                            {
                                Util.DispatcherUtil.BeginInvoke(() =>
                                {
                                    if (progressDialog != null)
                                    {
                                        progressDialog.Close();
                                    }
                                    ShowInfoDialog(Application.Current.Resources["createGroup_failed"].ToString(), Application.Current.Resources["chatroom_join_error_msg"].ToString(), 0);
                                });
                            }
                            break;
                        case 1201:
                        case 1202:
                            {
                                Util.DispatcherUtil.BeginInvoke(() =>
                                {
                                    if (progressDialog != null)
                                    {
                                        progressDialog.Close();
                                    }
                                    ShowServiceErrorDialog(status.ToString());
                                });
                            }
                            break;
                        case 1203:
                            {
                                Util.DispatcherUtil.BeginInvoke(() =>
                                {
                                    if (progressDialog != null)
                                    {
                                        progressDialog.Close();
                                    }
                                    ShowInfoDialog("", Application.Current.Resources["left_chatroom_join_error"].ToString(), 1);
                                });
                            }
                            break;
                        default:
                            LogUtil.GetInstance().Debug(typeof(GroupCardWindow), "DoJoinGroup error:" + jsonNode.ToRelaxedJson());

                            Util.DispatcherUtil.BeginInvoke(() =>
                            {
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }
                                ShowServiceErrorDialog();
                            });

                            break;
                    }
                
                }, (error) =>
                {
                    Util.DispatcherUtil.BeginInvoke(() =>
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }
                        ShowServiceErrorDialog();
                    });
                }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token)!, qrToken, "", "");
            }
            // Runs after the request has started. progressDialog is assigned before its modal
            // ShowDialog begins, so callback steps that run on the UI thread while it is open can
            // close it.
            ShowProgressDialog();
        }


        /// <summary>
        /// A non-empty message is shown in brackets: "1201" gives "(1201)"; an empty message leaves
        /// that line empty.
        /// </summary>
        private void ShowServiceErrorDialog(string Msg = "")
        {
            Window window = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Sub2 = Msg == "" ? "" : "(" + Msg + ")",
            };
            window.Owner = DialogUtil.FindOwnerWindow(this);
            window.ShowDialog();
        }

        /// <summary>
        /// style is passed to SetBtnStyle only when it is zero or more; the default of -1 keeps the
        /// dialog's own button style. The join errors pass 1 or 0.
        /// </summary>
        private void ShowInfoDialog(string title, string content = "", int style = -1)
        {
            var dialog = new SingleCustomDialog()
            {
                Title = title,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = content,
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            if (style >= 0)
            {
                dialog.SetBtnStyle(style);
            }
            dialog.ShowDialog();
        }

        /// <summary>
        /// Shown for code 38 in Receive.
        /// </summary>
        private void ShowNicknameDuplicate()
        {
            Window window = new SingleCustomDialog()
            {
                Title = Application.Current.Resources["appointed_officer_failed"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["groupcard_join_duplicate_anonymous_nickname"].ToString(),
            };
            window.Owner = DialogUtil.FindOwnerWindow(this);
            window.ShowDialog();
        }

        /// <summary>
        /// ShowDialog blocks this call until a DoJoinGroup step closes the dialog.
        /// </summary>
        private void ShowProgressDialog()
        {
            progressDialog = new ProgressDialog();
            progressDialog.Owner = DialogUtil.FindOwnerWindow(this);
            progressDialog.ShowDialog();
        }


        /// <summary>
        /// The first SetGroup overload clears it to an empty string.
        /// </summary>
        public string AppIcon { get; set; }
        /// <summary>
        /// DragMove throws when the left button is no longer pressed; that exception is swallowed,
        /// so a quick click on the bar does nothing.
        /// </summary>
        private void topOrangeBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left) DragMove();
            }
            catch (Exception)
            {
                //do nothing
            }
        }

        /// <summary>
        /// The viewer opens only when the thumbnail file exists; an empty ThumbBmp or a photo that
        /// has not been downloaded does nothing.
        /// </summary>
        private void GroupPhoto_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (File.Exists(viewModel.ThumbBmp))
            {
                Window window = new ThumbPhotoWindow(viewModel.ThumbBmp, viewModel.GroupName)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };
                window.Owner = DialogUtil.FindOwnerWindow(this);
                window.ShowDialog();
            }
        }

        /// <summary>
        /// Opens the settings window for this group with tab index 2. The tab selection is handed
        /// to DispatcherUtil.BeginInvoke before ShowWindow is called.
        /// </summary>
        private void ChatRoomSetting_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var groupInfo = DataManager.GetInstance().GetGroupInfo(mGroupId);
            var settingWindow = AnonymousSetting.GetInstance(groupInfo);
            settingWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            DispatcherUtil.BeginInvoke((Action)(() =>
            {
                settingWindow.MainTab.SelectedIndex = 2;
            }));
            settingWindow.ShowWindow();
        }

        /// <summary>
        /// Builds the CompoundChatRoom before the toggle and needs viewModel.Group to be set. The
        /// view model flag and the group's flag are flipped together, then the main menu gets a
        /// ToggleFavorite action with the room.
        /// </summary>
        private void Fav_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var data = new CompoundChatRoom(1, null, this.viewModel.Group!);
            viewModel.Favorite = !viewModel.Favorite;
            viewModel.Group!.Favorite = viewModel.Favorite;
            WeakReferenceMessenger.Default.Send(new MainMenuAction() { Type = MainMenuActionType.ToggleFavorite, Param = data });
        }

        /// <summary>
        /// Flips the flag first, so the request sends the new value for this one group ID. On
        /// status 1 the success callback writes to the view model group and the cached group info,
        /// then dispatches a Favorite contact change from the main menu. Any other status changes
        /// nothing, and a failed request is only logged.
        /// </summary>
        private void Fav_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            viewModel.Favorite = !viewModel.Favorite;

            var accountManager = AccountManager.GetInstance();
            AccountManager.OnRequestSuccessHandler successHandler = data =>
            {
                var jsonNode = data as JsonObject;
                var status = int.Parse(jsonNode[Constants.STATUS].ToString());
                if (status == 1)
                {
                    viewModel.Group!.Favorite = true;

                    DataManager.GetInstance().GetGroupInfo(mGroupId)!.Favorite = viewModel.Favorite;

                    MqttEvent.GetInstance().DispatchContactChange(MqttEventFrom.MainMenu, MqttContactChangeType.Favorite, viewModel.Group, viewModel.Favorite);
                }
            };

            AccountManager.OnRequestFailHandler errorHandelr = error =>
            {
                LogUtil.GetInstance().Debug(typeof(Messages.StickerManager), "addToFavoriteSticker Error:" + error.Message);
            };

            accountManager.SetFavorite(successHandler, errorHandelr, DataManager.GetInstance().GetAccountId(),
                                        DataManager.GetInstance().GetSetting(SettingKeys.Token)!, new List<KeyValuePair<long, string>>() { new KeyValuePair<long, string>(mGroupId, "") }, viewModel.Favorite);
        }

        /// <summary>
        /// Only Favorite changes whose second parameter is a bool are passed on; the bool is read
        /// back by parsing its text.
        /// </summary>
        private void GroupChange(MqttEventFrom from, MqttContactChangeType type, object param1, object? param2)
        {
            switch (type)
            {
                case MqttContactChangeType.Favorite:
                    var isFavorite = param2 is bool;
                    if (isFavorite)
                    {
                        FavoriteChange(param1, from, bool.Parse(param2!.ToString()!));
                    }
                    break;
            }
        }

        /// <summary>
        /// Applies the flag only when this card shows a joined group and the event concerns a
        /// GroupInfo with the same ID.
        /// </summary>
        private void FavoriteChange(object obj, MqttEventFrom from, bool isFavorite)
        {
            if (this.viewModel.Group != null)
            {
                if (obj is GroupInfo)
                {
                    if ((obj as GroupInfo)!.ID == this.viewModel.Group.ID)
                    {
                        viewModel.Favorite = isFavorite;
                    }
                }
            }
        }

        /// <summary>
        /// Closes the card when the user leaves this group or, for a sub-group, its main group.
        /// </summary>
        private void OnLeaveGroup(GroupInfo group, bool canGetChatrooms)
        {
            if (group != null)
            {
                if (group.ID == mGroupId || viewModel.MainGroupId > 0 && viewModel.MainGroupId == group.ID)
                {
                    CloseInstance();
                }
            }
        }

        /// <summary>
        /// Line one is rebuilt when it is empty, for example after the tag handlers clear both
        /// lines. When there are more tags than line one holds, the next tag is added to line two
        /// with TestAddOne set to 1, which starts the line-two steps in TagLineTwo_SizeChanged.
        /// </summary>
        private void TagLineOne_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (TagLineOne.Children.Count == 0)
            {
                this.DefaultTagLineOne();
            }
            else if (viewModel.TagList.Count > TagLineOne.Children.Count)
            {
                if (TagLineOne.Children.Count > 1 && TagLineOne.Children.Count > TestIndex)
                {
                    TagLineOne.Children.RemoveAt(TagLineOne.Children.Count - 1);
                }

                if (TagLineOne.Children.Count < viewModel.TagList.Count)
                {
                    // The next tag's index equals line one's child count because line one holds
                    // the first tags in list order.
                    var tagButton = new Button() { Style = (System.Windows.Style)Application.Current.Resources["TagButton"], Content = viewModel.TagList[TagLineOne.Children.Count].TagName };
                    tagButton.Click += TagButton_Click;
                    TagLineTwo.Children.Add(tagButton);
                    TestAddOne = 1;
                }
                else
                {
                    TestAddOne = 3;
                }
            }
        }

        /// <summary>
        /// Adds tag buttons to line one in list order, counting each as its measured text width
        /// plus 52, up to a limit of 315. A first tag that passes 315 on its own is shortened by
        /// ReSize_TagList2 until it fits or cannot be cut further, and stays as the only button. A
        /// later tag that passes the limit is removed again and ends the loop. Example: text widths
        /// of 100 and 130 give totals of 152 and 334, so only the first tag stays and TestIndex is
        /// 1.
        /// </summary>
        private void DefaultTagLineOne()
        {
            if (viewModel.TagList.Count > 0)
            {
                double AddWidth = 0;
                TestIndex = 0;
                foreach (var item in viewModel.TagList)
                {
                    var textBlock = this.DefaultTagTextBlock(item.TagName);
                    var tagButton = new Button() { Style = (System.Windows.Style)Application.Current.Resources["TagButton"], Content = item.TagName };
                    tagButton.Click += TagButton_Click;
                    TagLineOne.Children.Add(tagButton);
                    AddWidth += MeasureString(textBlock) + 52;
                    tagButton.Content = textBlock.Text;
                    if (AddWidth > 315 && (viewModel.TagList.Count == 1 || TagLineOne.Children.Count == 1))
                    {
                        while (AddWidth > 315)
                        {
                            if (this.ReSize_TagList2(textBlock))
                            {
                                // Only one button is on the line here, so its own width replaces
                                // the running total.
                                AddWidth = MeasureString(textBlock) + 52;
                                tagButton.Content = textBlock.Text;
                            }
                            else
                            {
                                break;
                            }
                        }
                        TestIndex++;
                        break;
                    }
                    else if (AddWidth > 315)
                    {
                        TagLineOne.Children.Remove(tagButton);
                        break;
                    }
                    else
                    {
                        TestIndex++;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the line-two layout forward one step per call and relies on the size change caused
        /// by adding or removing a child to be called again. A trailing TextBlock is removed before
        /// any other step.
        /// </summary>
        private void TagLineTwo_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (TagLineTwo.Children.Count <= 0)
            {
                return;
            }
            if (TagLineTwo.Children[TagLineTwo.Children.Count - 1] is TextBlock)
            {
                TagLineTwo.Children.RemoveAt(TagLineTwo.Children.Count - 1);
                return;
            }

            // Step 1: when ActualHeight / 32 is above 1, that is, the line is taller than 32, the
            // last tag is removed and step 2 follows.
            if (TestAddOne == 1 && TagLineTwo.ActualHeight / 32 > 1 && TagLineTwo.Children.Count > 0)
            {
                TagLineTwo.Children.RemoveAt(TagLineTwo.Children.Count - 1);
                TestAddOne = 2;
            }
            else if (TestAddOne == 1)
            {
                // The width limit is 310 when exactly one tag is not on line one and 240 when more
                // are; the lower limit applies where a more button may follow.
                if ((TagLineTwo.ActualWidth > 310 && (viewModel.TagList.Count - TagLineOne.Children.Count) == 1) || (TagLineTwo.ActualWidth > 240 && (viewModel.TagList.Count - TagLineOne.Children.Count) > 1))
                {
                    var button = TagLineTwo.Children[TagLineTwo.Children.Count - 1] as Button;
                    if (LastTextBlock == null)
                    {
                        var textBlock = this.DefaultTagTextBlock($"{button!.Content}");
                        this.LastTextBlock = textBlock;

                    }

                    // A single tag on line two that is also the last tag may use up to 274 of text
                    // width; it is shortened, written back to its button, and the layout ends with
                    // step 4.
                    if (TagLineTwo.Children.Count == 1 && (TagLineOne.Children.Count + 1) == viewModel.TagList.Count)
                    {
                        double width = MeasureString(LastTextBlock);
                        while (width > 274)
                        {
                            if (this.ReSize_TagList2(LastTextBlock))
                            {
                                width = MeasureString(LastTextBlock);
                            }
                            else
                            {

                                break;
                            }
                        }
                        button.Content = LastTextBlock.Text.ToString();
                        TestAddOne = 4;
                    }
                    else
                    {
                        // Otherwise the space used by the other tags is the line width minus this
                        // tag's text width, clamped at 0, and the tag is shortened until both fit
                        // in 240. If they still do not fit, the tag is removed and step 4 follows;
                        // if they fit and tags remain, the more button is added.
                        double width = MeasureString(LastTextBlock!);
                        double oldwidth = TagLineTwo.ActualWidth - MeasureString(LastTextBlock!);
                        oldwidth = oldwidth < 0 ? 0 : oldwidth;
                        while (oldwidth + width > 240)
                        {
                            if (this.ReSize_TagList2(LastTextBlock!))
                            {
                                width = MeasureString(LastTextBlock!);
                            }
                            else
                            {

                                break;
                            }
                        }

                        button.Content = LastTextBlock!.Text.ToString();
                        if (oldwidth + width > 240)
                        {
                            TagLineTwo.Children.RemoveAt(TagLineTwo.Children.Count - 1);
                            TestAddOne = 4;
                        }
                        else if (TagLineOne.Children.Count + TagLineTwo.Children.Count < viewModel.TagList.Count)
                        {
                            TestAddOne = 0;
                            this.AddTagMore();
                        }
                    }
                }
                else
                {
                    //繼續加下個元件
                    var index = TagLineOne.Children.Count + TagLineTwo.Children.Count;
                    // index counts the tags already shown, which is also the list position of the
                    // next tag; when none remain, step 4 ends the layout.
                    if (index < viewModel.TagList.Count)
                    {
                        var tagButton = new Button() { Style = (System.Windows.Style)Application.Current.Resources["TagButton"], Content = viewModel.TagList[index].TagName };
                        tagButton.Click += TagButton_Click;
                        TagLineTwo.Children.Add(tagButton);
                    }
                    else
                    {
                        TestAddOne = 4;
                    }
                }
            }
            else if (TestAddOne == 2)
            {
                // Step 2: while line two is narrower than 212 the next tag is tried; otherwise the
                // more button is added at once.
                if (TagLineTwo.ActualWidth < 212)
                {
                    this.LastTextBlock = this.DefaultTagTextBlock(viewModel.TagList[(TagLineOne.Children.Count + TagLineTwo.Children.Count)].TagName);
                    double width = MeasureString(LastTextBlock);
                    // The next tag, plus 52, must fit in 240 when at least two tags would still be
                    // hidden, and in 315 when it is the last one. Example: 5 tags with 3 shown is
                    // the 240 case; 5 tags with 4 shown is the 315 case.
                    if ((TagLineTwo.ActualWidth + width + 52 > 240 && TagLineOne.Children.Count + TagLineTwo.Children.Count < viewModel.TagList.Count - 1) ||
                        (TagLineTwo.ActualWidth + width + 52 > 315 && (TagLineOne.Children.Count + TagLineTwo.Children.Count) == (viewModel.TagList.Count - 1)))
                    {
                        // Too wide: one shortening is tried. If the text cannot be cut, the more
                        // button is added; otherwise the shortened tag is added and step 3 checks
                        // it, with the width before the add kept in TestAddOneOriWidth.
                        if (!this.ReSize_TagList2(LastTextBlock))
                        {
                            if (TagLineOne.Children.Count + TagLineTwo.Children.Count < viewModel.TagList.Count)
                            {
                                TestAddOne = 0;
                                this.AddTagMore();
                            }
                        }
                        else
                        {
                            this.TestAddOneOriWidth = TagLineTwo.ActualWidth;
                            var tagButton = new Button() { Style = (System.Windows.Style)Application.Current.Resources["TagButton"], Content = LastTextBlock.Text };
                            tagButton.Click += TagButton_Click;
                            TestAddOne = 3;
                            TagLineTwo.Children.Add(tagButton);
                        }

                    }
                    else
                    {
                        // The tag fits and is added as it is; step 4 follows when it was the last
                        // tag, otherwise step 2 repeats for the next tag.
                        if ((TagLineOne.Children.Count + TagLineTwo.Children.Count) == (viewModel.TagList.Count - 1))
                        {
                            TestAddOne = 4;
                        }
                        else
                        {
                            TestAddOne = 2;
                        }

                        this.TestAddOneOriWidth = TagLineTwo.ActualWidth;
                        var tagButton = new Button() { Style = (System.Windows.Style)Application.Current.Resources["TagButton"], Content = LastTextBlock.Text };
                        tagButton.Click += TagButton_Click;
                        TagLineTwo.Children.Add(tagButton);
                    }
                }
                else
                {
                    TestAddOne = 0;
                    this.AddTagMore();
                }
            }
            else if (TestAddOne == 3)
            {
                // Step 3: the other tags' width is the line width minus this tag's text width, or
                // the width saved before the add when that result is negative. The tag is
                // shortened until both fit in 240. If they still do not fit, the tag is removed
                // and step 4 follows; otherwise, when tags remain, its button gets the shortened
                // text and the more button is added.
                double width = MeasureString(LastTextBlock);
                double oldwidth = TagLineTwo.ActualWidth - MeasureString(LastTextBlock);
                oldwidth = oldwidth < 0 ? TestAddOneOriWidth : oldwidth;
                while (oldwidth + width > 240)
                {
                    if (this.ReSize_TagList2(LastTextBlock))
                    {
                        width = MeasureString(LastTextBlock);
                    }
                    else
                    {
                        break;
                    }
                }
                if (oldwidth + width > 240)
                {
                    TagLineTwo.Children.RemoveAt(TagLineTwo.Children.Count - 1);
                    TestAddOne = 4;
                }
                else if ((TagLineOne.Children.Count + TagLineTwo.Children.Count) < viewModel.TagList.Count)
                {
                    var button = TagLineTwo.Children[TagLineTwo.Children.Count - 1] as Button;
                    button.Content = LastTextBlock.Text.ToString();
                    TestAddOne = 0;
                    this.AddTagMore();
                }
            }
            else if (TestAddOne == 4)
            {
                // Step 4: the more button is added only when some tag is still not shown.
                if ((TagLineOne.Children.Count + TagLineTwo.Children.Count) < viewModel.TagList.Count)
                {
                    TestAddOne = 0;
                    this.AddTagMore();
                }
            }

        }

        /// <summary>
        /// Every tag button and the more button open the broadcast tag window for this group.
        /// </summary>
        private void TagButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Window window = new ContactBroadcastTagWindow(viewModel.Group)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            window.Owner = DialogUtil.FindOwnerWindow(this);
            window.ShowDialog();
        }

        /// <summary>
        /// Uses the moreTagButton style and sets no content of its own.
        /// </summary>
        private void AddTagMore()
        {
            var tagButton = new Button() { Style = (System.Windows.Style)Application.Current.Resources["moreTagButton"] };
            tagButton.Click += TagButton_Click;
            TagLineTwo.Children.Add(tagButton);
        }

        /// <summary>
        /// Tag 0 marks text that ReSize_TagList2 has not cut yet; MeasureString measures with this
        /// text block's font settings.
        /// </summary>
        private TextBlock DefaultTagTextBlock(string tagName)
        {
            return new TextBlock() { Text = tagName, FontSize = 13, Foreground = (System.Windows.Media.Brush)Application.Current.Resources["orTextBlock"], Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Tag = 0 };
        }

        /// <summary>
        /// Shortens the text in place and returns true, or returns false when the text is too short
        /// to cut. The first cut (Tag 0, at least 6 characters) replaces the last three characters
        /// with an ellipsis and sets Tag to 1. Later cuts (at least 9 characters) drop six
        /// characters and add an ellipsis, a net loss of three. Example: "Marketing" becomes
        /// "Market...", then "Mar...", and the next call returns false.
        /// </summary>
        private bool ReSize_TagList2(TextBlock textBlock)
        {
            bool result = false;
            int type = 0;
            int.TryParse($"{textBlock.Tag}", out type);
            if ((type == 0 && textBlock.Text.Length >= 6) || (type != 0 && textBlock.Text.Length >= 9))
            {
                if (type == 0)
                {
                    textBlock.Text = textBlock.Text.Substring(0, textBlock.Text.Length - 3);
                    textBlock.Text += "...";
                    textBlock.Tag = 1;
                }
                else
                {
                    textBlock.Text = textBlock.Text.Substring(0, textBlock.Text.Length - 6);
                    textBlock.Text += "...";
                }

                result = true;
            }
            return result;
        }

        /// <summary>
        /// Returns the text width in device-independent units, using the text block's font family,
        /// style, weight, stretch and size, with a pixels-per-dip value of 1.
        /// </summary>
        private double MeasureString(TextBlock textBlock)
        {

            var formattedText = new FormattedText(
                textBlock.Text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
                textBlock.FontSize,
                Brushes.Black, new NumberSubstitution(), 1);
            return formattedText.Width;
        }

        /// <summary>
        /// Ignores changes sent from the group card itself and changes that arrive while show is
        /// false. For the shown group, a removal drops the tag with the same ID, and an addition
        /// adds the tag unless its ID is already listed. Both clear the two tag lines and
        /// LastTextBlock so the layout starts again from line one. viewModel.Group is read here, so
        /// it must be set.
        /// </summary>
        private void OnTagChange(MqttEventFrom from, TagData? tagData, object? data, bool add)
        {
            if (from == MqttEventFrom.GroupCard)
            {
                return;
            }

            if (show == true && tagData != null && data != null && (data is GroupInfo))
            {
                if ((data as GroupInfo).ID == viewModel.Group.ID)
                {

                    if (!add)
                    {
                        foreach (var item in viewModel.TagList)
                        {
                            if (item.TagId == tagData.TagId)
                            {
                                viewModel.TagList.Remove(item);
                                TagLineTwo.Children.Clear();
                                TagLineOne.Children.Clear();
                                LastTextBlock = null;
                                // Leaving the loop right after Remove stops the enumeration from
                                // continuing over the changed list.
                                break;
                            }
                        }

                    }
                    else
                    {
                        foreach (var item in viewModel.TagList)
                        {
                            if (item.TagId == tagData.TagId)
                            {
                                return;
                            }
                        }

                        viewModel.TagList.Add(tagData);
                        TagLineTwo.Children.Clear();
                        TagLineOne.Children.Clear();
                        LastTextBlock = null;
                    }
                }
            }

        }

        /// <summary>
        /// Removes the tag with the given ID without checking which group the card shows, then
        /// resets the tag lines; an unknown ID changes nothing.
        /// </summary>
        private void OnDeleteBroadcastTag(long tagId)
        {
            foreach (var item in viewModel.TagList)
            {
                if (item.TagId == tagId)
                {
                    viewModel.TagList.Remove(item);
                    TagLineTwo.Children.Clear();
                    TagLineOne.Children.Clear();
                    LastTextBlock = null;
                    break;
                }
            }
        }

        /// <summary>
        /// Reloads the tags and clears both lines so that the layout starts again.
        /// </summary>
        private void OnCreateTagOrRefreshTag(MqttEventFrom from, TagData tagData)
        {
            viewModel.GetBroadcastTag();
            TagLineTwo.Children.Clear();
            TagLineOne.Children.Clear();
            LastTextBlock = null;
        }

        /// <summary>
        /// SeedText holds the group ID as text, so a group photo change for this ID rebuilds the
        /// thumbnail path in the same folder layout as InitView and refreshes it.
        /// </summary>
        private void UserPhotoChanged(string account, string photokey, bool isGroup, bool isBackgroundKey)
        {
            if (isGroup && viewModel.SeedText == account)
            {
                var groupfolder = DataManager.GetInstance().GetFolder() + LorraRex.Util.Constants.SLASH + viewModel.SeedText;

                this.viewModel.ThumbBmp = Path.Combine(groupfolder, photokey + LorraRex.Util.Constants.PNG);
                this.viewModel.RefreshThumbBmp();
            }
        }

        /// <summary>
        /// Same as ChatRoomSetting_Click: opens the settings window for this group on tab index 2.
        /// </summary>
        private void Members_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var groupInfo = DataManager.GetInstance().GetGroupInfo(mGroupId);
            var settingWindow = AnonymousSetting.GetInstance(groupInfo);
            settingWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            DispatcherUtil.BeginInvoke((Action)(() =>
            {
                settingWindow.MainTab.SelectedIndex = 2;
            }));
            settingWindow.ShowWindow();
        }

        /// <summary>
        /// For a sub-group with a main group, the settings window opens for the main group;
        /// otherwise it opens for this group. Tab index 4 is selected in both cases.
        /// </summary>
        private void SubGroup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            GroupInfo groupInfo = null;

            if(viewModel.MainGroupId > 0)
            {
                groupInfo = DataManager.GetInstance().GetGroupInfo(viewModel.MainGroupId);
            }
            else
            {
                groupInfo = DataManager.GetInstance().GetGroupInfo(mGroupId);
            }
            var settingWindow = AnonymousSetting.GetInstance(groupInfo);
            settingWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            DispatcherUtil.BeginInvoke((Action)(() =>
            {
                settingWindow.MainTab.SelectedIndex = 4;
            }));
            settingWindow.ShowWindow();
        }

        /// <summary>
        /// Same action as the main button for a joined group: sends GoChat with the group and
        /// closes the card.
        /// </summary>
        private void Chat_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WeakReferenceMessenger.Default.Send(new EditGroupWindowViewModel.EditGroupWindowAction() { Type = EditGroupWindowViewModel.EditGroupWindowActionType.GoChat, Param = viewModel.Group });
            this.Close();
        }
    }
}
