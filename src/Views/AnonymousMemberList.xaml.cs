/*
 * Drives a WPF user control that lists a group's members and lets the current user act on them
 * through dialogs and context menus: kick, ban or unban, promote or demote an admin, hand over
 * ownership, leave, unblock, or open a contact card. The control owns an
 * AnonymousMemberListViewModel that holds the group, the member list and the user's own position,
 * and it fills that list when it receives an AnonymousMemberListAction or an
 * AddGroupMemberWindowAction through WeakReferenceMessenger. Each member action calls an
 * AccountManager method with a success callback and an error callback, and reads a status code
 * from the reply. The control then updates local caches, the database or the view model, notifies
 * other views by messenger or MqttEvent, and marshals any dialog onto the UI thread through
 * DispatcherUtil. It subscribes to MQTT ban and group-change events in the constructor, and
 * Dispose must run to undo those subscriptions.
 */
using LorraRex.Api.Account;
using LorraRex.Api.Account.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using CommunityToolkit.Mvvm.Messaging;

namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for AnonymousMemberList.xaml
    /// </summary>
    public partial class AnonymousMemberList : System.Windows.Controls.UserControl, System.IDisposable, CommunityToolkit.Mvvm.Messaging.IRecipient<LorraRex.Views.AnonymousMemberList.AnonymousMemberListAction>, CommunityToolkit.Mvvm.Messaging.IRecipient<LorraRex.ViewModel.AddGroupMemberWindowViewModel.AddGroupMemberWindowAction>
    {
        /// <summary>
        /// Message that other views send to this control. Param holds a GroupInfo for the two load
        /// types, the search text for the three search types, and is not read for Dispose.
        /// </summary>
        public class AnonymousMemberListAction
        {
            public AnonymousMemberListActionType Type { get; set; }
            public Object Param { get; set; }
        }

        /// <summary>
        /// The numeric values matter: Receive compares any value below 20 with the view model's
        /// VMPermission, so only the load types are filtered by permission. Values of 20 and above
        /// reach every instance.
        /// </summary>
        public enum AnonymousMemberListActionType
        {
            LoadGroupData = 0,
            LoadGroupDataNoPermission = -1,
            SearchMemberGroupData = 20,
            SearchMemberAdminData = 21,
            SearchMemberNoPermission = 22,
            Dispose = 99
        }

        /// <summary>
        /// Defaults to 0, which equals LoadGroupData, so a control whose Permission is never set
        /// accepts LoadGroupData messages and ignores LoadGroupDataNoPermission ones.
        /// </summary>
        public static readonly DependencyProperty PermissionProperty = DependencyProperty.Register("ly“", typeof(System.Int32), typeof(LorraRex.Views.AnonymousEditData), new PropertyMetadata(0));
        /// <summary>
        /// Created once in the constructor, used as the DataContext for the XAML bindings, and
        /// disposed together with this control.
        /// </summary>
        private LorraRex.ViewModel.AnonymousMemberListViewModel viewModel;
        /// <summary>
        /// Non-null only while the modal progress window opened by ShowProgressDialog is showing.
        /// CloseProgressDialog resets it so the next request can show the window again.
        /// </summary>
        private System.Windows.Window progressDialog;

        public AnonymousMemberList()
        {
            // Called before InitializeComponent, so any language setup it performs is already in
            // place when the XAML is loaded.
            LanguageUtil.SetLanguage();
            InitializeComponent();

            viewModel = new LorraRex.ViewModel.AnonymousMemberListViewModel();
            // Must be assigned before messages arrive, because Receive and the bindings both act
            // on this same view model instance.
            this.DataContext = viewModel;

            // Register all recipients
            WeakReferenceMessenger.Default.RegisterAll(this);

            // These subscriptions are on a process-wide singleton and keep this control reachable
            // until Dispose removes them.
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnChangeBanStatus += new LorraRex.Mqtt.Event.MqttEvent.ChangeBanStatusHandler(OnChangeBanStatus);
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnGroupChange += new LorraRex.Mqtt.Event.MqttEvent.GroupChangeHandler(OnGroupChange);
        }

        /// <summary>
        /// Must be called, directly or through the Dispose message, to release the messenger
        /// registrations and the MQTT handlers, and to dispose the view model.
        /// </summary>
        public void Dispose()
        {
            // Unregister all recipients
            WeakReferenceMessenger.Default.UnregisterAll(this);

            // Removing with a newly created delegate works because delegate equality compares the
            // target and method, not the delegate instance.
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnChangeBanStatus -= new LorraRex.Mqtt.Event.MqttEvent.ChangeBanStatusHandler(OnChangeBanStatus);
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnGroupChange -= new LorraRex.Mqtt.Event.MqttEvent.GroupChangeHandler(OnGroupChange);

            viewModel.Dispose();
        }

        /// <summary>
        /// Only assignments made through this CLR setter also copy the value into
        /// viewModel.VMPermission. A value set on the dependency property directly, for example by
        /// a binding, does not reach the view model.
        /// </summary>
        public int Permission
        {
            get { return (int)GetValue(PermissionProperty); }
            set
            {
                SetValue(PermissionProperty, value);
                viewModel.VMPermission = value;
            }
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element until it reaches the enclosing
        /// ListViewItem. If no ListViewItem is found the click is ignored, otherwise the row's
        /// Contact is offered for removal.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject depObj = (DependencyObject)e.OriginalSource;
            while (depObj != null)
            {
                if (depObj is ListViewItem)
                {
                    break;
                }
                depObj = VisualTreeHelper.GetParent(depObj);
            }

            if (depObj == null) return;
            // ItemFromContainer returns the bound data item. The type test skips rows whose item
            // is not a Contact.
            if (listContact.ItemContainerGenerator.ItemFromContainer(depObj) is Contact)
            {
                ShowDeleteContactDialog(listContact.ItemContainerGenerator.ItemFromContainer(depObj) as Contact);
            }
        }

        /// <summary>
        /// Asks for confirmation before a kick. Only the second button runs DoKickContact, and the
        /// first button just closes the modal dialog.
        /// </summary>
        private void ShowDeleteContactDialog(Contact contact)
        {
            CustomDialog curWin = new CustomDialog()
            {
                DialogMessage = string.Format(Application.Current.Resources["\u0000ìë\uf40d\u001a?煞\u0000\u0000쳾"].ToString(), contact.GetDisplayName()),
                Button1Label = Application.Current.Resources["\u0000ìë\uf0f7\u0002&"].ToString(),
                Button2Label = Application.Current.Resources["\u0000ìë\uf0fa\u0004\"כ쿍"].ToString(),
                Button2Click = (obj, e) =>
                {
                    DoKickContact(contact);
                },
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            curWin.SetBtnStyle(1);
            curWin.Owner = DialogUtil.FindOwnerWindow(this);
            curWin.ShowDialog();
        }

        /// <summary>
        /// Bot accounts and ordinary accounts are removed through different server calls, so the
        /// choice is made from IsBotAccount.
        /// </summary>
        private void DoKickContact(Contact contact)
        {
            if (contact.IsBotAccount())
            {
                KickBotFromChatroom(contact);
            }
            else
            {
                KickFromChatroom(contact);
            }
        }

        /// <summary>
        /// Chooses one of three server calls. An anonymous group uses AnonymousRoomKickMember with
        /// a list and the Token setting. A group with MainChatroomId above 0 uses
        /// KickOutOfSubChatroom with a JSON array and the ApiJwtTokenV4 setting. Any other group
        /// uses KickFromChatroom with a single account name. All three handle the reply the same
        /// way.
        /// </summary>
        private void KickFromChatroom(Contact contact)
        {
            if (viewModel.GroupInfo.GroupType == (int)LorraRex.Util.ConstantUtil.GroupType.ANONYMOUS)
            {
                List<string> kickForObj = new List<string>();
                kickForObj.Add(contact.AccountName);
                AccountManager.GetInstance().AnonymousRoomKickMember(data =>
                {
                    JsonObject response = data as JsonObject;
                    // The cast needs the reply to contain that field as a number. A missing field
                    // or a reply that is not a JsonObject throws inside the callback.
                    int status = (int)response["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_0"];
                    // Status 1 tells the member editor to drop the contact from its list. Status
                    // 31 shows the no-permission dialog. Any other value shows the generic service
                    // error.
                    if (status == 1)
                    {
                        WeakReferenceMessenger.Default.Send(new AnonymousEditData.AnonymousDataFeeback()
                        {
                            Type = AnonymousEditData.AnonymousDataFeebackType.RemoveMember,
                            Param = contact
                        });
                    }
                    else if (status == 31)
                    {
                        // Callbacks may run off the UI thread, so every dialog is queued onto the
                        // dispatcher instead of being created here.
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            ShowNoPermissionDialog();
                        }));
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            ShowServiceErrorDialog("");
                        }));
                    }
                },
                    ex =>
                    {
                        // Only this anonymous-group path logs the exception message before showing
                        // the error dialog.
                        LogUtil.GetInstance().Debug(GetType(), ex.Message);
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            ShowServiceErrorDialog("");
                        }));
                    },
                DataManager.GetInstance().GetAccount(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                viewModel.GroupInfo.ID,
                kickForObj
                );
            }
            else
            {
                if (viewModel.GroupInfo.MainChatroomId > 0)
                {
                    //主群正常
                    JsonArray kickForObj = new JsonArray();
                    kickForObj.Add(contact.AccountName);
                    // Unlike the anonymous branch, this call takes a JsonArray of account names
                    // and authenticates with the ApiJwtTokenV4 setting rather than Token.
                    AccountManager.GetInstance().KickOutOfSubChatroom(data =>
                    {
                        JsonObject response = data as JsonObject;
                        int status = (int)response["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_0"];
                        if (status == 1)
                        {
                            // 在列表刪除站名
                            WeakReferenceMessenger.Default.Send(new AnonymousEditData.AnonymousDataFeeback()
                            {
                                Type = AnonymousEditData.AnonymousDataFeebackType.RemoveMember,
                                Param = contact
                            });

                            if (viewModel.GroupInfo.MainChatroomId == 0)
                            {
                                DealWithSubGroup(contact);
                            }
                        }
                        else if (status == 31)
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                ShowNoPermissionDialog();
                            }));
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                ShowServiceErrorDialog("");
                            }));
                        }
                    },
                        ex =>
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                ShowServiceErrorDialog("");
                            }));
                        },
                    DataManager.GetInstance().GetAccount(),
                    DataManager.GetInstance().GetSetting(SettingKeys.ApiJwtTokenV4),
                    viewModel.GroupInfo.ID,
                    kickForObj
                    );
                }
                else
                {
                    //正常
                    AccountManager.GetInstance().KickFromChatroom(data =>
                    {
                        // This path receives a typed InviteeData result instead of a JsonObject,
                        // and reads its status field directly.
                        InviteeData result = data as InviteeData;
                        int status = result.status;
                        if (status == 1)
                        {
                            WeakReferenceMessenger.Default.Send(new AnonymousEditData.AnonymousDataFeeback()
                            {
                                Type = AnonymousEditData.AnonymousDataFeebackType.RemoveMember,
                                Param = contact
                            });
                        }
                        else if (status == 31)
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                ShowNoPermissionDialog();
                            }));
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                ShowServiceErrorDialog("");
                            }));
                        }
                    },
                        ex =>
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                ShowServiceErrorDialog("");
                            }));
                        },
                    DataManager.GetInstance().GetAccount(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    viewModel.GroupInfo.ID,
                    contact.AccountName
                    );
                }
            }
        }

        /// <summary>
        /// Bots cannot be kicked from an anonymous group here, so that case shows the service error
        /// at once without calling the server.
        /// </summary>
        private void KickBotFromChatroom(Contact contact)
        {
            if (viewModel.GroupInfo.GroupType == (int)LorraRex.Util.ConstantUtil.GroupType.ANONYMOUS)
            {
                ShowServiceErrorDialog();
                return;
            }
            // The account name sent to the server drops its first character, so an account name
            // "xabc" is sent as "abc". Status handling matches KickFromChatroom.
            AccountManager.GetInstance().KickBotFromChatroom(data =>
            {
                JsonObject response = data as JsonObject;
                // This call parses the status from its text form, so a string value of "1" is
                // accepted the same as a number.
                int status = int.Parse(response["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_0"].ToString());
                if (status == 1)
                {
                    WeakReferenceMessenger.Default.Send(new AnonymousEditData.AnonymousDataFeeback()
                    {
                        Type = AnonymousEditData.AnonymousDataFeebackType.RemoveMember,
                        Param = contact
                    });
                }
                else if (status == 31)
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        ShowNoPermissionDialog();
                    }));
                }
                else
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        ShowServiceErrorDialog("");
                    }));
                }
            },
                        ex =>
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                ShowServiceErrorDialog("");
                            }));
                        },
                    DataManager.GetInstance().GetAccount(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    viewModel.GroupInfo.ID,
                    contact.AccountName.Substring(1)
                    );
        }

        /// <summary>
        /// Right clicks are ignored, and so is every click inside an anonymous group. When the
        /// group blocks private chat, a notice is shown instead. Otherwise the clicked row's
        /// contact card opens at the mouse position.
        /// </summary>
        private void imgThumb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any exception raised while reading ChangedButton is swallowed, and the handler then
            // continues as if it were a left click.
            try
            {
                if (e.ChangedButton == MouseButton.Right)
                {
                    return;
                }
            }
            catch (Exception)
            {

            }
            // The null checks let a click that arrives before any group is loaded fall through to
            // the row lookup.
            if (viewModel.GroupInfo != null && viewModel.GroupInfo.GroupType == (int)LorraRex.Util.ConstantUtil.GroupType.ANONYMOUS)
            {
                return;
            }

            if (viewModel.GroupInfo != null && viewModel.GroupInfo.BlockPrivateChat())
            {
                ShowBlockPrivateChatDialog();
                return;
            }
            DependencyObject depObj = (DependencyObject)e.OriginalSource;
            while (depObj != null)
            {
                if (depObj is ListViewItem)
                {
                    break;
                }
                depObj = VisualTreeHelper.GetParent(depObj);
            }

            if (depObj == null) return;
            if (listContact.ItemContainerGenerator.ItemFromContainer(depObj) is Contact)
            {
                Contact selectcontact = (Contact)listContact.ItemContainerGenerator.ItemFromContainer(depObj);
                if (selectcontact != null)
                {
                    // Param2 converts the mouse position from control coordinates to screen
                    // coordinates, so the card can be placed near the pointer.
                    WeakReferenceMessenger.Default.Send(new EditGroupWindowViewModel.EditGroupWindowAction()
                    {
                        Type = EditGroupWindowViewModel.EditGroupWindowActionType.ShowContactCard,
                        Param = selectcontact,
                        Param2 = PointToScreen(Mouse.GetPosition(this))
                    });
                }
            }
        }

        /// <summary>
        /// Shows a single-button notice with an empty title, telling the user that private chat is
        /// blocked in this group.
        /// </summary>
        private void ShowBlockPrivateChatDialog()
        {
            Window curWin = new SingleCustomDialog()
            {
                Title = "",
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["\u0000两浻搥@麜䩝\u0000곮"].ToString()
            };
            curWin.Owner = DialogUtil.FindOwnerWindow(this);
            curWin.ShowDialog();
        }

        /// <summary>
        /// Shown when a kick returns status 31.
        /// </summary>
        private void ShowNoPermissionDialog()
        {
            Window curWin = new SingleCustomDialog()
            {
                Title = Application.Current.Resources["\u0000䤿籉唓á覧豫짹"].ToString(),
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["\u0000䤿籉唓á覧豫짹倛棝䛮巶"].ToString()
            };
            curWin.Owner = DialogUtil.FindOwnerWindow(this);
            curWin.ShowDialog();
        }

        /// <summary>
        /// When Msg is empty, Sub2 stays empty. Otherwise the message is wrapped with the same
        /// literal string before and after it. The dialog is modal, so the caller waits until the
        /// user closes it.
        /// </summary>
        private void ShowServiceErrorDialog(string Msg = "")
        {
            Window curWin = new ServerErrorDialog(true)
            {
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Sub2 = Msg != "" ? "A÷«" + Msg + "A÷«" : ""
            };
            curWin.Owner = DialogUtil.FindOwnerWindow(this);
            curWin.ShowDialog();
        }

        /// <summary>
        /// Forwards a left click to the context-menu handler, so the member menu opens on a left
        /// click as well as on a right click.
        /// </summary>
        private void Menu_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Menu_ContextMenuOpening(sender, e);
        }

        /// <summary>
        /// Builds the member menu each time it opens, so it reflects the current positions and ban
        /// state. Any exception, such as a null DataContext, is swallowed, and the menu then does
        /// not open.
        /// </summary>
        private void Menu_ContextMenuOpening(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.Image)
                {
                    FrameworkElement image = sender as FrameworkElement;
                    Contact contact = ((sender as System.Windows.Controls.Image).DataContext as Contact);
                    // Marking the event handled stops WPF from opening a stale menu of its own.
                    e.Handled = true;

                    // A member without a positive UserId cannot be acted on, so the service error
                    // is shown and no menu is built.
                    if (contact.UserId <= 0)
                    {
                        ShowServiceErrorDialog("");
                        return;
                    }
                    image.ContextMenu = BuildMenu(contact);
                    // An empty menu is attached to the image but is not opened.
                    if (image.ContextMenu.Items.Count > 0)
                    {
                        image.ContextMenu.IsOpen = true;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a menu whose items depend on who is selected and on the user's own position.
        /// Items are added in a fixed order: owner transfer, admin change, approve or ban, then
        /// remove or leave. The result may be empty.
        /// </summary>
        private ContextMenu BuildMenu(Contact contact)
        {
            ContextMenu contextMenuU = new ContextMenu();
            // When the selected row is the current user, the menu offers self-actions instead of
            // actions on another member.
            if (contact.AccountName.Equals(viewModel.MyUserName))
            {
                // 選自己的功能
                if (contact.Position == (int)LorraRex.DB.Data.Contact.LevelTypeDefine.MEMBER && !(viewModel.AdminCount > 0))
                {
                    // A plain member may promote themselves only while the group has no admins,
                    // that is, while AdminCount is 0.
                    contextMenuU.Items.Add(MenuItemAdmin(contact));
                }
                else if (contact.Position == (int)LorraRex.DB.Data.Contact.LevelTypeDefine.ADMIN)
                {
                    contextMenuU.Items.Add(MenuItemRemoveAdmin(contact));
                }
                // Positions at or above ADMIN (admin and owner) get an approve item if their own
                // ban has not expired.
                if (!(contact.Position < (int)LorraRex.DB.Data.Contact.LevelTypeDefine.ADMIN))
                {
                    if (viewModel.GroupInfo.GetBanExpiredTime(contact.AccountName) > 0)
                    {
                        contextMenuU.Items.Add(MenuItemApprove(contact));
                    }
                }

                // 是不是群主
                if (contact.Position == (int)LorraRex.DB.Data.Contact.LevelTypeDefine.OWNER && viewModel.GroupInfo.MemberCount > 1)
                {
                    // 群主則跳轉讓guy 離開功能
                    contextMenuU.Items.Add(MenuItemOwnerLeave());
                }
                else
                {
                    // Passing null makes MenuItemRemove build a leave-the-group item instead of a
                    // kick item. This branch covers non-owners and an owner who is the only
                    // member.
                    contextMenuU.Items.Add(MenuItemRemove(null));
                }
            }
            else
            {
                // GROUP_NONE_POS means the user holds no management position. Any other value
                // counts as admin or owner for this branch.
                if (viewModel.SelfPosition != ConstantUtil.GROUP_NONE_POS)
                {
                    //是管理員或是guy

                    //設為guy
                    if (viewModel.SelfPosition == (int)LorraRex.DB.Data.Contact.LevelTypeDefine.OWNER)
                    {
                        // Only an owner can hand over ownership. This item is added even when the
                        // target is an admin.
                        contextMenuU.Items.Add(MenuItemAssign(contact));
                    }

                    // 成員是guy 所以中斷
                    if (contact.Position == (int)LorraRex.DB.Data.Contact.LevelTypeDefine.OWNER)
                    {
                        // The owner cannot be changed or removed by anyone else, so the menu stops
                        // after the transfer item.
                        return contextMenuU;
                    }

                    // Members can be promoted and admins demoted. The item appears for whichever
                    // of the two positions the target holds.
                    if (contact.Position == (int)LorraRex.DB.Data.Contact.LevelTypeDefine.MEMBER)
                    {
                        contextMenuU.Items.Add(MenuItemAdmin(contact));
                    }
                    else if (contact.Position == (int)LorraRex.DB.Data.Contact.LevelTypeDefine.ADMIN)
                    {
                        contextMenuU.Items.Add(MenuItemRemoveAdmin(contact));
                    }

                    //程式
                    if (!contact.IsBotAccount())
                    {
                        // A positive ban expiry offers an approve item. A value of exactly 0
                        // offers a ban item, but only for plain members. Bots get neither item.
                        if (viewModel.GroupInfo.GetBanExpiredTime(contact.AccountName) > 0)
                        {
                            contextMenuU.Items.Add(MenuItemApprove(contact));
                        }
                        else if (viewModel.GroupInfo.GetBanExpiredTime(contact.AccountName) == 0)
                        {
                            // 是一般成員
                            if (contact.Position == (int)LorraRex.DB.Data.Contact.LevelTypeDefine.MEMBER)
                            {
                                contextMenuU.Items.Add(MenuItemBan(contact));
                            }
                        }
                    }
                    // Every non-owner target gets a kick item when the user holds a position.
                    contextMenuU.Items.Add(MenuItemRemove(contact));
                }
                else
                {
                    //本身不是管理員
                    if (viewModel.GroupInfo.CanRemoveMembers())
                    {
                        //非GUY  一般管理員
                        if (contact.Position < (int)LorraRex.DB.Data.Contact.LevelTypeDefine.ADMIN)
                        {
                            // Without a position, a user may still kick members ranked below ADMIN
                            // when the group's settings allow member removal.
                            contextMenuU.Items.Add(MenuItemRemove(contact));
                        }
                    }
                }
            }
            return contextMenuU;
        }

        //核准
        private MenuItem MenuItemApprove(Contact contact)
        {
            // Builds the menu item that lifts a member's ban.
            MenuItem menuItem = new MenuItem();
            menuItem.Click += (sender, e) =>
            {
                // The position argument is passed through to ApproveGroupMemberToSpeak.
                ApproveGroupMemberToSpeak(contact, (int)LorraRex.DB.Data.Contact.LevelTypeDefine.MEMBER);
            };

            menuItem.Header = Application.Current.Resources["\u0000ìë\uf450埖礅帮簿柄"].ToString();
            return menuItem;
        }

        //讓與guy
        private MenuItem MenuItemAssign(Contact contact)
        {
            // Builds the ownership-transfer item. Clicking it asks for confirmation first, and
            // only the dialog's second button calls AssignOwner.
            MenuItem menuItem = new MenuItem();
            menuItem.Click += (sender, e) =>
            {
                CustomDialog curWin = new CustomDialog()
                {
                    DialogMessage = Application.Current.Resources["\u0000䤿籉唓á覧豫짹"].ToString(),
                    Button1Label = Application.Current.Resources["\u0000ìë\uf0f7\u0002&"].ToString(),
                    Button2Label = Application.Current.Resources["\u0000ìë\uf0fa\u0004\"כ쿍"].ToString(),
                    Button2Click = (obj, e1) =>
                    {
                        AssignOwner(contact);
                    },
                    WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize
                };
                curWin.Owner = DialogUtil.FindOwnerWindow(this);
                curWin.ShowDialog();

            };
            menuItem.Header = Application.Current.Resources["\u0000ⴿگ솜㔋V嘨田﻽盕"].ToString();
            return menuItem;
        }

        //禁言
        private MenuItem MenuItemBan(Contact contact)
        {
            // Builds the menu item that bans a member from speaking.
            MenuItem menuItem = new MenuItem();
            menuItem.Click += (sender, e) =>
            {
                BanGroupMemberToSpeak(contact, (int)LorraRex.DB.Data.Contact.LevelTypeDefine.MEMBER);
            };
            menuItem.Header = Application.Current.Resources["\u0000ⴿگ솜㔋V"].ToString();
            return menuItem;
        }

        //離開
        private MenuItem MenuItemRemove(Contact contact)
        {
            // A null contact means the current user leaving the group, and a non-null contact
            // means kicking that member. Both the header and the dialog text follow this choice.
            MenuItem menuItem = new MenuItem();
            // The leave header reuses the same resource string as the approve item.
            if (contact == null)
            {
                menuItem.Header = Application.Current.Resources["\u0000ìë\uf450埖礅帮簿柄"].ToString();
            }
            else
            {
                menuItem.Header = Application.Current.Resources["\u0000ìë\uf450埖礅帮簿柄히轺"].ToString();
            }
            menuItem.Click += (sender, e) =>
            {
                // The flag is set from the button handler and read only after ShowDialog returns,
                // because ShowDialog blocks until the modal dialog closes.
                bool isLeaveGroup = false;
                CustomDialog curWin = new CustomDialog()
                {
                    DialogTitle = contact == null ? Application.Current.Resources["\u0000)勿儣\ueaedꤧ悉儷ꈬ縒ꉱ"].ToString() : string.Format(Application.Current.Resources["\u0000ìë\uf40d\u001a?煞\u0000\u0000쳾"].ToString(), contact.GetDisplayName()),
                    DialogMessage = contact == null ? viewModel.GroupInfo.MainChatroomId == 0 ? Application.Current.Resources["\u0000ìë\uf171StRr*愲Ᏼ섇㺕虀ésΜήЛҶԑԎХΣ"].ToString() : Application.Current.Resources["\u0000ìë\uf171StRr*愲Ᏼ섇㺕虀é\u009b"].ToString() : viewModel.GroupInfo.MainChatroomId == 0 ? string.Format(Application.Current.Resources["\u0000ìë\uf171StRr*愲Ᏼ섇㺕虀é\u009b̖ҰרрҿрҿѺυրѶѬϾ؆黨谵βտ㳕踷ꌓ궇ꉾꊖꉷ📃䋵縮棙㇭Ъ\u06fbϯІћѮ"].ToString(), contact.GetDisplayName()) : "",
                    Button1Label = Application.Current.Resources["\u0000ìë\uf0f7\u0002&"].ToString(),
                    Button2Label = Application.Current.Resources["\u0000ìë\uf0fa\u0004\"כ쿍"].ToString(),
                    Button2Click = contact == null ? (obj, e1) =>
                    {
                        isLeaveGroup = true;

                    } : (obj, e1) =>
                    {
                        DoKickContact(contact);
                    },
                    WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize
                };
                // For a kick, the dialog message is empty when the group has a non-zero
                // MainChatroomId.
                curWin.SetBtnStyle(0);
                curWin.Owner = DialogUtil.FindOwnerWindow(this);
                curWin.ShowDialog();
                // The leave event is raised only after the dialog has closed, so group teardown
                // never runs while the dialog is still open.
                if (isLeaveGroup)
                {
                    LorraRex.Mqtt.Event.MqttEvent.GetInstance().DispatchLeaveGroup(viewModel.GroupInfo, true);
                }

            };
            return menuItem;
        }

        //管理員
        private MenuItem MenuItemAdmin(Contact contact)
        {
            // Builds the promote-to-admin item. Bot accounts go through SetGroupBotPosition and
            // all other accounts through SetGroupPosition.
            MenuItem menuItem = new MenuItem();
            menuItem.Click += (sender, e) =>
            {
                if (contact.IsBotAccount())
                {
                    SetGroupBotPosition(contact, (int)LorraRex.DB.Data.Contact.LevelTypeDefine.ADMIN);
                }
                else
                {
                    SetGroupPosition(contact, (int)LorraRex.DB.Data.Contact.LevelTypeDefine.ADMIN);
                }
            };
            menuItem.Header = Application.Current.Resources["\u0000ⴿگ솜㔋V嘨"].ToString();
            return menuItem;
        }

        //取消管理員
        private MenuItem MenuItemRemoveAdmin(Contact contact)
        {
            // Builds the demote-to-member item, with the same bot and non-bot split as
            // MenuItemAdmin.
            MenuItem menuItem = new MenuItem();
            menuItem.Click += (sender, e) =>
            {
                if (contact.IsBotAccount())
                {
                    SetGroupBotPosition(contact, (int)LorraRex.DB.Data.Contact.LevelTypeDefine.MEMBER);
                }
                else
                {
                    SetGroupPosition(contact, (int)LorraRex.DB.Data.Contact.LevelTypeDefine.MEMBER);
                }
            };
            menuItem.Header = Application.Current.Resources["\u0000\u020bϾѺ暴誴\ued9b撲䈏嵵蹤鞱伊㔥惴ἅ煤ὤּۻ"].ToString();
            return menuItem;
        }

        /// <summary>
        /// Lifts a member's ban on the server. The last argument tells the server whether the group
        /// is anonymous. Failures go to the main menu as a ServiceError message instead of a local
        /// dialog.
        /// </summary>
        private void ApproveGroupMemberToSpeak(Contact contact, int position)
        {
            long groupId = viewModel.GroupInfo.ID;

            // The server takes an array of account names. Only one name is sent here.
            JsonArray jArray = new JsonArray();
            jArray.Add(contact.AccountName);

            AccountManager.GetInstance().ApproveGroupMemberToSpeak(data =>
            {
                JsonObject response = data as JsonObject;
                try
                {
                    // Parsing happens inside the try, so a missing or malformed status field is
                    // reported as a service error instead of escaping the callback.
                    int status = int.Parse(response["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_0"].ToString());
                    if (status == 1)
                    {
                        // The local ban flag is cleared first, and the full chatroom data is then
                        // fetched again so that the cache matches the server.
                        viewModel.GroupInfo.SetIsBanned(contact.AccountName, false, null);
                        GetMessageManager.GetInstance().GetChatroomData(groupId + ""); //主動抓群組資訊
                        WeakReferenceMessenger.Default.Send(new AnonymousEditData.AnonymousDataFeeback()
                        {
                            Type = AnonymousEditData.AnonymousDataFeebackType.BannedListChange
                        });
                        // The MQTT dispatch tells other listeners about the ban change. The
                        // messenger call above only tells the member editor to refresh its banned
                        // list.
                        LorraRex.Mqtt.Event.MqttEvent.GetInstance().DispatchChangeBanStatus(groupId, contact.AccountName, false, null);
                    }
                    else
                    {
                        // Any status other than 1 is treated as a generic failure. No special case
                        // is made for 31 here.
                        WeakReferenceMessenger.Default.Send(new LorraRex.Util.NewMvvmAction.MainMenuAction()
                        {
                            Type = LorraRex.Util.NewMvvmAction.MainMenuActionType.ServiceError,
                        });
                    }
                }
                catch (Exception)
                {
                    WeakReferenceMessenger.Default.Send(new LorraRex.Util.NewMvvmAction.MainMenuAction()
                    {
                        Type = LorraRex.Util.NewMvvmAction.MainMenuActionType.ServiceError,
                    });
                }
            },
                ex =>
                {
                    WeakReferenceMessenger.Default.Send(new LorraRex.Util.NewMvvmAction.MainMenuAction()
                    {
                        Type = LorraRex.Util.NewMvvmAction.MainMenuActionType.ServiceError,
                    });
                },
            DataManager.GetInstance().GetAccount(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            groupId,
            jArray,
            viewModel.GroupInfo.GroupType == (int)LorraRex.Util.ConstantUtil.GroupType.ANONYMOUS
            );
        }

        //禁言
        private void BanGroupMemberToSpeak(Contact contact, int position)
        {
            // Mirrors ApproveGroupMemberToSpeak with the ban flag set to true, and has the same
            // reporting for failures and exceptions.
            long groupId = viewModel.GroupInfo.ID;

            JsonArray jArray = new JsonArray();
            jArray.Add(contact.AccountName);

            AccountManager.GetInstance().BanGroupMemberToSpeak(data =>
            {
                JsonObject response = data as JsonObject;
                try
                {
                    int status = int.Parse(response["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_0"].ToString());
                    if (status == 1)
                    {
                        viewModel.GroupInfo.SetIsBanned(contact.AccountName, true, null);
                        GetMessageManager.GetInstance().GetChatroomData(groupId + ""); //主動抓群組資訊
                        WeakReferenceMessenger.Default.Send(new AnonymousEditData.AnonymousDataFeeback()
                        {
                            Type = AnonymousEditData.AnonymousDataFeebackType.BannedListChange
                        });

                        LorraRex.Mqtt.Event.MqttEvent.GetInstance().DispatchChangeBanStatus(groupId, contact.AccountName, true, null);
                    }
                    else
                    {
                        WeakReferenceMessenger.Default.Send(new LorraRex.Util.NewMvvmAction.MainMenuAction()
                        {
                            Type = LorraRex.Util.NewMvvmAction.MainMenuActionType.ServiceError,
                        });
                    }
                }
                catch (Exception)
                {
                    WeakReferenceMessenger.Default.Send(new LorraRex.Util.NewMvvmAction.MainMenuAction()
                    {
                        Type = LorraRex.Util.NewMvvmAction.MainMenuActionType.ServiceError,
                    });
                }
            },
                ex =>
                {
                    WeakReferenceMessenger.Default.Send(new LorraRex.Util.NewMvvmAction.MainMenuAction()
                    {
                        Type = LorraRex.Util.NewMvvmAction.MainMenuActionType.ServiceError,
                    });
                },
            DataManager.GetInstance().GetAccount(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            groupId,
            jArray,
            viewModel.GroupInfo.GroupType == (int)LorraRex.Util.ConstantUtil.GroupType.ANONYMOUS
            );
        }

        /// <summary>
        /// Changes a bot's position on the server. On success it updates the contact, this view
        /// model's group, and the group kept by DataManager, then fetches the chatroom data again.
        /// </summary>
        private void SetGroupBotPosition(Contact contact, int position)
        {
            long groupId = viewModel.GroupInfo.ID;
            // Removes the first character of the account name, the same rule KickBotFromChatroom
            // uses. An account name of length 1 gives an empty string.
            string botAccount = contact.AccountName.Substring(1, contact.AccountName.Length - 1);

            AccountManager.GetInstance().SetBotPosition(data =>
            {
                JsonObject response = data as JsonObject;
                try
                {
                    int status = int.Parse(response["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_0"].ToString());
                    if (status == 1)
                    {
                        // Invoke runs synchronously on the UI thread, so the bound Position has
                        // changed before the group caches are updated.
                        DispatcherUtil.Invoke(new Action(() =>
                        {
                            contact.Position = position;
                        }));
                        // Bots are addressed by UserId in the group caches, not by account name.
                        viewModel.GroupInfo.SetBotPosition(contact.UserId, position);
                        //更新
                        DataManager.GetInstance().GetGroupInfo(viewModel.GroupInfo.ID).SetBotPosition(contact.UserId, position);
                        GetMessageManager.GetInstance().GetChatroomData(groupId + ""); //主動抓群組資訊
                    }
                    else
                    {
                        WeakReferenceMessenger.Default.Send(new LorraRex.Util.NewMvvmAction.MainMenuAction()
                        {
                            Type = LorraRex.Util.NewMvvmAction.MainMenuActionType.ServiceError,
                        });
                    }
                }
                catch (Exception)
                {
                    WeakReferenceMessenger.Default.Send(new LorraRex.Util.NewMvvmAction.MainMenuAction()
                    {
                        Type = LorraRex.Util.NewMvvmAction.MainMenuActionType.ServiceError,
                    });
                }
            },
                ex =>
                {
                    WeakReferenceMessenger.Default.Send(new LorraRex.Util.NewMvvmAction.MainMenuAction()
                    {
                        Type = LorraRex.Util.NewMvvmAction.MainMenuActionType.ServiceError,
                    });
                },
            DataManager.GetInstance().GetAccount(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
        groupId,
            botAccount,
            position
            );
        }

        // Group member position
        private void SetGroupPosition(Contact contact, int position)
        {
            // Changes a human member's position on the server. The user is identified by account
            // id here instead of account name. The whole reply is handled on the UI thread.
            long groupId = viewModel.GroupInfo.ID;
            AccountManager.GetInstance().SetPosition(data =>
            {
                JsonObject response = data as JsonObject;
                try
                {
                    int status = int.Parse(response["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_0"].ToString());
                    // Everything after parsing runs in one dispatcher call, so the view-model
                    // counters and the contact change together on the UI thread.
                    DispatcherUtil.Invoke(new Action(() =>
                    {
                        if (status == 1)
                        {
                            // If the current user changed their own position, SelfPosition is
                            // updated so the next menu is built with the new rights.
                            if (contact.AccountName == DataManager.GetInstance().GetAccount())
                            {
                                viewModel.SelfPosition = position;
                            }
                            LorraRex.Mqtt.Event.MqttEvent.GetInstance().DispatchChangeGroupPos(groupId, contact.AccountName, position, DataManager.GetInstance().GetAccount());
                            // Any position below ADMIN counts as a demotion. AdminCount is
                            // decremented and held at 0 or more, so a count of 0 stays 0. Any
                            // other position increments it.
                            if (position < (int)LorraRex.DB.Data.Contact.LevelTypeDefine.ADMIN)
                            {
                                viewModel.AdminCount--;
                                if (viewModel.AdminCount < 0)
                                    viewModel.AdminCount = 0;
                            }
                            else
                            {
                                viewModel.AdminCount++;
                            }
                            // This is a nested Invoke from code that is already on the dispatcher,
                            // and it sets the bound Position last.
                            DispatcherUtil.Invoke(new Action(() =>
                            {
                                contact.Position = position;
                            }));
                        }
                        else
                        {
                            WeakReferenceMessenger.Default.Send(new LorraRex.Util.NewMvvmAction.MainMenuAction()
                            {
                                Type = LorraRex.Util.NewMvvmAction.MainMenuActionType.ServiceError,
                            });
                        }
                    }));
                }
                catch (Exception)
                {
                    WeakReferenceMessenger.Default.Send(new LorraRex.Util.NewMvvmAction.MainMenuAction()
                    {
                        Type = LorraRex.Util.NewMvvmAction.MainMenuActionType.ServiceError,
                    });
                }
            },
                ex =>
                {
                    WeakReferenceMessenger.Default.Send(new LorraRex.Util.NewMvvmAction.MainMenuAction()
                    {
                        Type = LorraRex.Util.NewMvvmAction.MainMenuActionType.ServiceError,
                    });
                },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            groupId,
            contact.UserId,
            position,
            viewModel.GroupInfo.GroupType == (int)LorraRex.Util.ConstantUtil.GroupType.ANONYMOUS
            );
        }

        /// <summary>
        /// Writes the contact's position into the matching entry of the group's JSON member list.
        /// It then saves the list to the database, updates this view model's copy and the one in
        /// DataManager, fetches the chatroom data, and reloads this list through a LoadGroupData
        /// message. Any exception is swallowed.
        /// </summary>
        private void UpdateMemberList(Contact contact)
        {
            GroupInfo temp = viewModel.GroupInfo;
            try
            {
                // GetJArray turns the stored member-list string into a mutable JsonArray. Only the
                // first entry whose field matches the account name is changed.
                JsonArray groupMemberArray = CommonUtil.GetJArray(temp.MemberList);
                for (int i = 0; i < groupMemberArray.Count; i++)
                {
                    JsonObject member = groupMemberArray[i] as JsonObject;
                    if (member["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_1"].ToString() == contact.AccountName)
                    {
                        member["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_1"] = contact.Position;
                        break;
                    }
                }
                // The same serialized string goes to the database and to both in-memory copies, so
                // the three stay in step.
                DBManager.GetInstance().UpdateGroupMember(temp.ID, groupMemberArray.ToJsonString(null));
                temp.MemberList = groupMemberArray.ToJsonString(null);
                DataManager.GetInstance().GetGroupInfo(temp.ID).MemberList = temp.MemberList;
                GetMessageManager.GetInstance().GetChatroomData(temp.ID + ""); //主動抓群組資訊
                // The reload message passes through Receive, so only instances whose VMPermission
                // is 0 reload.
                WeakReferenceMessenger.Default.Send(new AnonymousMemberList.AnonymousMemberListAction()
                {
                    Type = AnonymousMemberList.AnonymousMemberListActionType.LoadGroupData,
                    Param = temp
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A left click on a member row opens a contact card or an unblock prompt. Clicks on the
        /// user's own row, on any row in an anonymous group, and on rows where private chat is
        /// blocked do nothing or show a notice instead.
        /// </summary>
        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Contact contact = ((sender as System.Windows.Controls.Grid).DataContext as Contact);
            // The user's own name is resolved per group by GetMyUserName, because the name shown
            // in a group can differ from the account name.
            if (contact == null || contact.AccountName.Equals(CommonUtil.GetMyUserName(viewModel.GroupInfo, true)))
            {
                // 選到自己
                return;
            }

            if (viewModel.GroupInfo != null && viewModel.GroupInfo.GroupType == (int)LorraRex.Util.ConstantUtil.GroupType.ANONYMOUS)
            {
                return;
            }


            if (viewModel.GroupInfo != null && viewModel.GroupInfo.BlockPrivateChat())
            {
                // When private chat is blocked, only a self-admin of a main group (MainChatroomId
                // not above 0) may still open cards. Users of sub-groups and non-admins see the
                // notice.
                if (viewModel.GroupInfo.MainChatroomId > 0 || !DataManager.GetInstance().CheckIsSelfAdmin(viewModel.GroupInfo))
                {
                    ShowBlockPrivateChatDialog();
                    return;
                }
            }

            // A blocked contact gets an unblock prompt instead of a card.
            if (contact.Block)
            {
                CustomDialog curWin = new CustomDialog()
                {
                    Title = string.Format(Application.Current.Resources["\u0000ìë\uf40d\u001a?煞\u0000\u0000쳾"].ToString(), contact.NameForDisplay),
                    WindowTitle = string.Format(Application.Current.Resources["\u0000ìë\uf40d\u001a?煞\u0000\u0000쳾"].ToString(), contact.NameForDisplay),
                    WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                    DialogMessage = string.Format(Application.Current.Resources["\u0000ìë\uf40d\u001a?煞\u0000\u0000쳾苖裂鶮三縮"].ToString(), contact.NameForDisplay),
                    Button1Label = Application.Current.Resources["\u0000ìë\uf0f7\u0002&"].ToString(),
                    Button2Label = Application.Current.Resources["\u0000ìë\uf0fa\u0004*"].ToString(),
                    Button2Click = (obj, ee) =>
                    {
                        // Remove user to block list
                        if (contact.UserId > 0)
                        {
                            // Unblock contact
                            DoUnblockContact(contact);
                        }
                        else
                        {
                            // Unblocking needs a user id. When the contact has none, it is looked
                            // up by account name first, and the unblock follows from that lookup.
                            GetUserIdAndUnBlock(contact);
                        }
                    },
                    ResizeMode = ResizeMode.NoResize
                };
                curWin.Owner = DialogUtil.FindOwnerWindow(this);
                curWin.ShowDialog();
            }
            else
            {
                if (contact != null)
                {
                    // The card is shown for the locally stored contact, which is created on
                    // demand, not for the row object itself.
                    Contact editContact = GetDbContact(contact);

                    // The card request goes to AnonymousSetting, unlike imgThumb_MouseDown, which
                    // sends it to EditGroupWindowViewModel.
                    WeakReferenceMessenger.Default.Send(new AnonymousSetting.AnonymousSettingAction()
                    {
                        Type = AnonymousSetting.AnonymousSettingActionType.ShowContactCard,
                        Param = editContact,
                        Param2 = PointToScreen(Mouse.GetPosition(this))
                    });
                }
            }
        }

        /// <summary>
        /// Returns the contact cached by DataManager. If none exists, it creates a database row
        /// from the member's name, display name and user id, copies the photo key, refreshes the
        /// cache and requests the full profile.
        /// </summary>
        private Contact GetDbContact(Contact contact)
        {
            Contact editContact = DataManager.GetInstance().GetContact(contact.AccountName, false);
            if (editContact == null)
            {
                // The new contact takes its photo key from the list row. SetThumbPath must run
                // after PhotoKey is assigned.
                editContact = DBManager.GetInstance().AddContact(contact.AccountName, contact.DisplayName, contact.UserId, "");
                editContact.PhotoKey = contact.PhotoKey;
                editContact.SetThumbPath(); //Set thumb path
                DBManager.GetInstance().UpdatePhotoKey(editContact, contact.PhotoKey);
                DataManager.GetInstance().RefreshContact(contact.AccountName);
                GetMessageManager.GetInstance().GetUserProfile(contact.AccountName);
            }
            return editContact;
        }

        /// <summary>
        /// Filters incoming actions before acting on them. Load types (values below 20) apply only
        /// when they equal VMPermission. For example, with VMPermission -1, a LoadGroupData (0)
        /// message is dropped and a LoadGroupDataNoPermission (-1) message is kept. Any
        /// VMPermission of 99 or more drops every message, including Dispose.
        /// </summary>
        public void Receive(AnonymousMemberListAction obj)
        {
            if ((int)obj.Type < 20 && viewModel.VMPermission != (int)obj.Type)
            {
                return;
            }
            if (viewModel.VMPermission >= 99)
            {
                return;
            }
            switch (obj.Type)
            {
                case AnonymousMemberListActionType.LoadGroupData:
                    viewModel.LoadGroup(obj.Param as GroupInfo, (int)AnonymousMemberListActionType.LoadGroupData);
                    break;

                case AnonymousMemberListActionType.LoadGroupDataNoPermission:
                    viewModel.LoadGroup(obj.Param as GroupInfo, (int)AnonymousMemberListActionType.LoadGroupDataNoPermission);
                    break;

                case AnonymousMemberListActionType.SearchMemberGroupData:
                    // The second argument selects the search scope: 0 for group data, 10 for admin
                    // data, and -1 for searches without permission.
                    viewModel.SearchTextChanged(obj.Param as string, 0);
                    break;

                case AnonymousMemberListActionType.SearchMemberAdminData:
                    viewModel.SearchTextChanged(obj.Param as string, 10);
                    break;

                case AnonymousMemberListActionType.SearchMemberNoPermission:
                    viewModel.SearchTextChanged(obj.Param as string, -1);
                    break;

                case AnonymousMemberListActionType.Dispose:
                    // Lets another view dispose this control through the messenger. This only
                    // happens while VMPermission is below 99.
                    Dispose();
                    break;
            }
        }

        /// <summary>
        /// After a successful invite, the new contacts are appended using the LoadGroupData mode.
        /// Other action types are ignored.
        /// </summary>
        public void Receive(AddGroupMemberWindowViewModel.AddGroupMemberWindowAction obj)
        {
            switch (obj.Type)
            {
                case AddGroupMemberWindowViewModel.AddGroupMemberWindowActionType.InviteSuccess:
                    viewModel.AddContacts(obj.Param as ObservableCollection<Contact>, (int)AnonymousMemberListActionType.LoadGroupData);
                    break;
            }
        }

        /// <summary>
        /// Unblocks a contact on the server by user id. On success it clears the block flag in the
        /// database, on the contact object and in the DataManager cache, then raises a block-change
        /// event. Errors show the local service error dialog.
        /// </summary>
        private void DoUnblockContact(Contact contact)
        {
            JsonArray jArray = new JsonArray();
            // The server takes an array of user ids. The type argument is "2" for bots and "1" for
            // all others.
            jArray.Add(contact.UserId);
            AccountManager.GetInstance().BlockOrUnBlock(data =>
            {
                JsonObject response = data as JsonObject;
                try
                {
                    int status = int.Parse(response["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_0"].ToString());
                    // Success handling runs on the UI thread, because setting contact.Block can
                    // change bound UI.
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        if (status == 1)
                        {
                            // The database update keeps the contact's current Status and changes
                            // only the block flag.
                            DBManager.GetInstance().UpdateContactStatusAndBlock(contact.AccountName, contact.Status, false);
                            contact.Block = false;
                            DataManager.GetInstance().RefreshContact(contact.AccountName);
                            LorraRex.Mqtt.Event.MqttEvent.GetInstance().DispatchContactBlockChange(contact.AccountName);
                        }
                        else
                        {
                            ShowServiceErrorDialog();
                        }
                    }));
                }
                catch (Exception)
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        ShowServiceErrorDialog();
                    }));
                }
            },
                ex =>
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        ShowServiceErrorDialog();
                    }));
                },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            jArray,
            contact.IsBotAccount() ? "2" : "1",
            false
            );
        }

        /// <summary>
        /// Fetches the user id for an account name, stores it on the contact and in the database,
        /// then calls DoUnblockContact. Names rejected by IsInvalidGetProfileName fail at once
        /// without a request.
        /// </summary>
        private void GetUserIdAndUnBlock(Contact contact)
        {
            if (CommonUtil.IsInvalidGetProfileName(contact.AccountName))
            {
                ShowServiceErrorDialog();
                return;
            }
            List<string> accountList = new List<string>();
            accountList.Add(contact.AccountName);
            AccountManager.GetInstance().GetProfileByUserName(data =>
            {
                JsonObject response = data as JsonObject;

                int status = int.Parse(response["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_0"].ToString());
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    if (status == 1)
                    {
                        JsonArray buddyJArray = response["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_1"] as JsonArray;
                        // An empty result array means no profile matched the name, which is shown
                        // as a service error.
                        if (buddyJArray.Count == 0)
                        {
                            ShowServiceErrorDialog();
                            return;
                        }

                        JsonObject foundBuddy = buddyJArray[0] as JsonObject;
                        // Only the first profile returned is used. The cast requires that field to
                        // be numeric.
                        long userId = (long)foundBuddy["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_0"];
                        contact.UserId = userId;
                        //Save to db
                        DBManager.GetInstance().UpdateUserId(contact.AccountName, userId);
                        // Runs after UserId has been set, so DoUnblockContact can send a valid id.
                        DoUnblockContact(contact);
                    }
                    else
                    {
                        ShowServiceErrorDialog();
                    }
                }));
            },
                error =>
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        ShowServiceErrorDialog();
                    }));
                },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            accountList
            );
        }

        /// <summary>
        /// Keeps the ban state of the loaded group up to date when an MQTT event reports a change.
        /// Events for other groups, events with an empty account name, and events that arrive
        /// before a group is loaded are ignored.
        /// </summary>
        private void OnChangeBanStatus(long groupId, string accountName, bool ban, List<Contact> contactList = null)
        {
            if (viewModel.GroupInfo == null)
            {
                return;
            }

            if (viewModel.GroupInfo.ID == groupId && accountName != "")
            {
                viewModel.GroupInfo.SetBanExpiredTime(accountName, ban);
            }
        }

        /// <summary>
        /// Reacts only to ChangeMe events for the loaded group. It reads the user's group-specific
        /// name from the cached Me JSON and shows it on the user's own row.
        /// </summary>
        private void OnGroupChange(Mqtt.Event.MqttEvent.MqttEventFrom from, Mqtt.Event.MqttEvent.MqttActionType action, long groupId)
        {
            if (viewModel.GroupInfo == null)
            {
                return;
            }

            if (viewModel.GroupInfo.ID != groupId)
            {
                return;
            }

            if (action == Mqtt.Event.MqttEvent.MqttActionType.ChangeMe)
            {
                try
                {
                    // The Me string is parsed fresh on each event. A parse failure or a missing
                    // group is caught and logged.
                    JsonObject jsonObj = JsonNode.Parse(DataManager.GetInstance().GetGroupInfo(groupId).Me) as JsonObject;
                    string name = CommonUtil.GetStringFromJson(jsonObj, "\u0000⩺", "");
                    var tempObj = viewModel.ContactList.Where(x => x.Self).FirstOrDefault();
                    // An empty name leaves the display unchanged, as does a list that has no Self
                    // row.
                    if (name != "" && tempObj != null && tempObj is Contact)
                    {
                        //Avoid other thread change this variable
                        DispatcherUtil.Invoke(new Action(() =>
                        {
                            (tempObj as Contact).NameForDisplay = name;
                        }));
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(GetType(), ",靖尳暸愹漖恊䃹楮憹չǀǐ值" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Transfers ownership to the contact. The request starts first, and a modal progress
        /// window then blocks this call until a callback closes it.
        /// </summary>
        private void AssignOwner(Contact contact)
        {
            // In this callback the status is parsed outside the try block, so only the failures
            // that come later are caught here.
            AccountManager.GetInstance().PutAssignChatroomOwner(data =>
            {
                JsonObject response = data as JsonObject;
                int status = int.Parse(response["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_0"].ToString());
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (status == 1)
                        {
                            //更新
                            int updatedNum = 0;
                            string myUserName = DataManager.GetInstance().GetAccount();
                            // On success, the cached member list is rewritten so that the target
                            // becomes OWNER and the current user becomes MEMBER, then it is saved
                            // to the database and to the view model.
                            JsonArray croomMemberArray = CommonUtil.GetJArray(DataManager.GetInstance().GetGroupInfo(viewModel.GroupInfo.ID).MemberList);
                            for (int i = 0; i < croomMemberArray.Count; i++)
                            {
                                JsonObject croomMember = croomMemberArray[i] as JsonObject;
                                string accountName = croomMember["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_1"].ToString();
                                // The loop stops only once updatedNum goes above 2. Since at most
                                // two entries match, the whole array is scanned.
                                if (accountName == contact.AccountName)
                                {
                                    croomMember["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_1"] = (int)Contact.LevelTypeDefine.OWNER;
                                    updatedNum++;
                                }
                                else if (accountName == myUserName)
                                {
                                    croomMember["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_1"] = (int)Contact.LevelTypeDefine.MEMBER;
                                    updatedNum++;
                                }
                                if (updatedNum > 2)
                                {
                                    break;
                                }
                            }
                            // The same relaxed JSON string goes to the database and to the view
                            // model's group.
                            DBManager.GetInstance().UpdateGroupMember(viewModel.GroupInfo.ID, croomMemberArray.ToRelaxedJson());
                            viewModel.GroupInfo.MemberList = croomMemberArray.ToRelaxedJson();
                            Mqtt.Event.MqttEvent.GetInstance().DispatchChangeGroupPos(viewModel.GroupInfo.ID, contact.AccountName, (int)Contact.LevelTypeDefine.OWNER, DataManager.GetInstance().GetAccount());
                            // The progress window is closed before the owner window is
                            // reactivated, so focus returns to the main window.
                            CloseProgressDialog();
                            DialogUtil.FindOwnerWindow(this).Activate();
                        }
                        else
                        {
                            CloseProgressDialog();
                            // The same literal message is passed to the error dialog on every
                            // failure path of the ownership calls.
                            ShowServiceErrorDialog("ځ蜽ह訿ྲྀ糁枃娅死娗居烲涆萚萝君");
                            LogUtil.GetInstance().Debug(GetType(), string.Format("Ѝࣶય㳉齪覶烼泮沫๖Эഴ㳀齧蚾跴怾เಚ", status, viewModel.GroupInfo.ID, contact.UserId));
                            return;
                        }
                    }
                    catch (Exception err)
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            CloseProgressDialog();
                            ShowServiceErrorDialog("ځ蜽ह訿ྲྀ糁枃娅死娗居烲涆萚萝君");
                            LogUtil.GetInstance().Debug(GetType(), string.Format("Ѝࣶય㳉齪覶烼泮沫๖Эഴ㳀齧蚾跴怾เಚ", err.Message, viewModel.GroupInfo.ID, contact.UserId));
                        }));
                    }
                }));
            },
                    error =>
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            CloseProgressDialog();
                            ShowServiceErrorDialog("ځ蜽ह訿ྲྀ糁枃娅死娗居烲涆萚萝君");
                            LogUtil.GetInstance().Debug(GetType(), string.Format("Ѝࣶય㳉齪覶烼泮沫๖Эഴ㳀齧蚾跴怾เಚ", error.Message, viewModel.GroupInfo.ID, contact.UserId));
                        }));
                    },
                DataManager.GetInstance().GetAccount(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                viewModel.GroupInfo.ID,
                contact.UserId
                );
            // ShowDialog here runs a nested message loop, so the BeginInvoke callbacks above can
            // still run and close this window.
            ShowProgressDialog();
        }

        //轉換owner
        private MenuItem MenuItemOwnerLeave()
        {
            // Builds the owner's leave item. A sole member is offered a plain leave. Otherwise the
            // owner must first pick a successor through AddAdminDialog, and OwnerLeave then runs
            // for that successor.
            MenuItem menuItem = new MenuItem();
            menuItem.Click += (sender, e) =>
            {
                // The member count is read at click time, so it can differ from the count
                // BuildMenu saw when it added this item.
                if (viewModel.GroupInfo.MemberCount == 1)
                {
                    // The flag is read after the modal dialog closes, the same pattern as in
                    // MenuItemRemove.
                    bool isLeaveGroup = false;
                    CustomDialog curWin = new CustomDialog()
                    {
                        DialogTitle = Application.Current.Resources["\u0000)勿儣\ueaedꤧ悉儷ꈬ縒ꉱ"].ToString(),
                        DialogMessage = viewModel.GroupInfo.MainChatroomId > 0 ? Application.Current.Resources["\u0000ìë\uf171StRr*愲Ᏼ섇㺕虀é\u009b"].ToString() : Application.Current.Resources["\u0000ìë\uf171StRr*愲Ᏼ섇㺕虀é\u009b̖ҰרрҿрҿѺυրѶѬϾ؆黨谵βտ㳕踷ꌓ궇ꉾꊖꉷ📃䋵縮棙㇭Ъ\u06fbϯІћѮ"].ToString(),
                        Button1Label = Application.Current.Resources["\u0000ìë\uf0f7\u0002&"].ToString(),
                        Button2Label = Application.Current.Resources["\u0000ìë\uf0fa\u0004\"כ쿍"].ToString(),
                        Button2Click = (obj, e1) =>
                        {
                            isLeaveGroup = true;

                        },
                        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                        ResizeMode = ResizeMode.NoResize
                    };
                    curWin.Owner = DialogUtil.FindOwnerWindow(this);
                    curWin.SetBtnStyle(1);
                    curWin.ShowDialog();
                    if (isLeaveGroup)
                    {
                        LorraRex.Mqtt.Event.MqttEvent.GetInstance().DispatchLeaveGroup(viewModel.GroupInfo, true);
                    }
                }
                else
                {
                    CustomDialog curWin = new CustomDialog()
                    {
                        DialogMessage = Application.Current.Resources["\u0000ìë\uf0c6ᮾ隓楂橐怯荥乍\ue38b惻猣儴"].ToString(),
                        Button1Label = Application.Current.Resources["\u0000ìë\uf0db㊚婔\u0011巛礎֟"].ToString(),
                        Button2Label = Application.Current.Resources["\u0000ìë\uf0fa\u0004\"כ"].ToString(),
                        Button2Click = (obj, e1) =>
                        {
                            // selected is passed in empty and read after the modal dialog closes.
                            // Only its first entry is used, and an empty list means no owner
                            // change.
                            List<Contact> selected = new List<Contact>();
                            ShowAddAdminDialog(null, selected, DataManager.GetInstance().GetAccount());
                            if (selected.Count > 0)
                            {
                                OwnerLeave(selected[0]);
                            }
                        },
                        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                        ResizeMode = ResizeMode.NoResize
                    };
                    curWin.Owner = DialogUtil.FindOwnerWindow(this);
                    curWin.ShowDialog();
                }
            };
            menuItem.Header = Application.Current.Resources["\u0000ⴿگ솜㔋V嘨"].ToString();
            return menuItem;
        }

        //印出可更改的管理員
        private void ShowAddAdminDialog(Dictionary<string, int> adminList, List<Contact> addList, string ownerAccount)
        {
            // Opens the modal picker for the group. The calling code reads addList after the
            // picker closes and passes the owner account in to the picker.
            AddAdminDialog addAdminDialog = new AddAdminDialog(adminList, addList, viewModel.GroupInfo, ownerAccount);
            addAdminDialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            addAdminDialog.Owner = DialogUtil.FindOwnerWindow(this);
            addAdminDialog.ShowDialog();
        }

        private void ShowProgressDialog()
        {
            // The null check prevents a second progress window while one is already open.
            if (progressDialog == null)
            {
                progressDialog = new ProgressDialog();
                progressDialog.Owner = DialogUtil.FindOwnerWindow(this);
                // Blocks the caller until CloseProgressDialog closes the window.
                progressDialog.ShowDialog();
            }
        }

        private void CloseProgressDialog()
        {
            // Safe to call when no window is open. The field is cleared so a later
            // ShowProgressDialog can open a new window.
            if (progressDialog != null)
            {
                progressDialog.Close();
                progressDialog = null;
            }
        }

        /// <summary>
        /// Asks the server to let the owner leave with the given member as successor, then shows
        /// the modal progress window. On success the local leave event is raised with false, where
        /// the plain leave paths pass true.
        /// </summary>
        private void OwnerLeave(Contact contact)
        {
            AccountManager.GetInstance().PostChatroomOwnerLeave(data =>
            {
                try
                {
                    JsonObject response = data as JsonObject;
                    int status = int.Parse(response["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_0"].ToString());
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        if (status == 1)
                        {
                            CloseProgressDialog();
                            Mqtt.Event.MqttEvent.GetInstance().DispatchLeaveGroup(viewModel.GroupInfo, false);
                        }
                        else
                        {
                            CloseProgressDialog();
                            ShowServiceErrorDialog("ځ蜽ह訿ྲྀ糁枃娅死娗居烲涆萚萝君");
                            LogUtil.GetInstance().Debug(GetType(), string.Format("Ѝࣶય㳉齪覶烼泮沫๖Эഴ㳀齧蚾跴怾เಚ", status, viewModel.GroupInfo.ID, contact.UserId));
                        }
                    }));
                }
                catch (Exception err)
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        CloseProgressDialog();
                        ShowServiceErrorDialog("ځ蜽ह訿ྲྀ糁枃娅死娗居烲涆萚萝君");
                        LogUtil.GetInstance().Debug(GetType(), string.Format("Ѝࣶય㳉齪覶烼泮沫๖Эഴ㳀齧蚾跴怾เಚ", err.Message, viewModel.GroupInfo.ID, contact.UserId));
                    }));
                }
            },
                error =>
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        CloseProgressDialog();
                        ShowServiceErrorDialog("ځ蜽ह訿ྲྀ糁枃娅死娗居烲涆萚萝君");
                        LogUtil.GetInstance().Debug(GetType(), string.Format("Ѝࣶય㳉齪覶烼泮沫๖Эഴ㳀齧蚾跴怾เಚ", error.Message, viewModel.GroupInfo.ID, contact.UserId));
                    }));
                },
            DataManager.GetInstance().GetAccount(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
                viewModel.GroupInfo.ID,
                contact.UserId
            );
            ShowProgressDialog();
        }

        /// <summary>
        /// Returns the number of rows currently in the view model's contact list, or 0 before any
        /// list exists.
        /// </summary>
        public int GetListCount()
        {
            if (viewModel.ContactList != null)
            {
                return viewModel.ContactList.Count;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// After a member is kicked from a main group, removes that member from the cached member
        /// list of each sub-group. This work runs on a thread-pool thread.
        /// </summary>
        private void DealWithSubGroup(Contact contact)
        {
            // The sub-group ids are read from the database on the calling thread, and only the
            // list edits are moved to the background thread.
            List<long> subgroupIdList = DBManager.GetInstance().GetSubChatroomIdByMainGroupId(viewModel.GroupInfo.ID);
            ThreadPool.QueueUserWorkItem(o =>
            {
                foreach (long subId in subgroupIdList)
                {
                    // Each sub-group is handled in its own try block, so a missing group or
                    // malformed list skips only that sub-group.
                    try
                    {
                        GroupInfo subgroupInfo = DataManager.GetInstance().GetGroupInfo(subId);
                        JsonArray memberListArr = CommonUtil.GetJArray(subgroupInfo.MemberList);
                        // Only the first matching entry is removed. The loop breaks straight after
                        // RemoveAt, so shifting the indexes does not matter.
                        for (int i = 0; i < memberListArr.Count; i++)
                        {
                            JsonObject jsonObj = memberListArr[i] as JsonObject;
                            string account = jsonObj["ec941e38ac043f5a608ead7ba4983348f88e4f3f34d159c1abe16c602930cec5_1"].ToString();
                            if (account.Equals(contact.AccountName))
                            {
                                memberListArr.RemoveAt(i);
                                break;
                            }
                        }
                        // Only the in-memory GroupInfo is changed here. The database is not
                        // written.
                        subgroupInfo.MemberList = memberListArr.ToString();
                    }
                    catch
                    {

                    }
                }
            }
                    );
        }
    }
}
