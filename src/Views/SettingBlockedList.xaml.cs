/*
 * Shows the blocked contacts and blocked group chats of the signed-in account, and lets the user
 * unblock them or remove a blocked contact as a friend. Actions start either from a context menu
 * built for the clicked row or from buttons on the row. Each action calls an AccountManager
 * request with the account id and stored token, and passes success and error callbacks. On result
 * code 1, the contact cache and database are updated where needed, and the row is removed from the
 * matching view model list through DispatcherUtil. Any other code, a parse failure or a request
 * error opens a modal server error dialog.
 */
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.View;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Policy;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace LorraRex.Views
{
    /// <summary>
    /// SettingBlockedList.xaml 的交互逻辑
    /// </summary>
    public partial class SettingBlockedList : UserControl
    {
        /// <summary>
        /// Closed after an unblock from a row button, but only when it is not null.
        /// </summary>
        private Popup? EditPopup = null;
        /// <summary>
        /// Holds both blocked lists and the flag that picks the contact or group tab. The request
        /// callbacks below remove rows from these lists.
        /// </summary>
        private SettingBlockedListViewModel viewModel;
        public SettingBlockedList()
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            // Kept in a field as well as in DataContext so the handlers can reach the lists
            // without casting.
            viewModel = new SettingBlockedListViewModel(false);
            this.DataContext = viewModel;
        }
        /// <summary>
        /// Builds a new context menu on every open so that its items capture the clicked row's
        /// Blocked item. Marking the event handled stops it from reaching other handlers along its
        /// route.
        /// </summary>
        private void EditMenu(object sender, RoutedEventArgs e)
        {
            // e.Source is the element that raised the event, and its DataContext is the row's
            // Blocked item.
            FrameworkElement element = e.Source as FrameworkElement;
            e.Handled = true;
            element.ContextMenu = BuildMenu(element.DataContext as Blocked);
            element.ContextMenu.IsOpen = true;
        }
        /// <summary>
        /// A contact row gets two entries, remove contact and unblock. A group row gets only
        /// unblock. Headers are read from application resources.
        /// </summary>
        private ContextMenu BuildMenu(Blocked blockItem)
        {
            ContextMenu cm = new ContextMenu();
            MenuItem deleteMenuMenuItem;
            if (!blockItem.IsGroup)
            {
                deleteMenuMenuItem = new MenuItem();
                deleteMenuMenuItem.Header = Application.Current.Resources["SettingBlockListRemoveContact"].ToString();
                deleteMenuMenuItem.Click += (object sender, RoutedEventArgs e) =>
                {
                    Delete(blockItem);
                };
                cm.Items.Add(deleteMenuMenuItem);
            }
            // The variable is reused for the unblock item, but the first lambda captured blockItem
            // rather than this variable, so the first item's action does not change.
            deleteMenuMenuItem = new MenuItem();
            deleteMenuMenuItem.Header = Application.Current.Resources["SettingBlockListUnLock"].ToString();
            deleteMenuMenuItem.Click += (object sender, RoutedEventArgs e) =>
            {
                if (blockItem.IsGroup)
                {
                    UnLockedGroup(blockItem);
                }
                else
                {
                    UnLockedContact(blockItem);
                }
            };
            cm.Items.Add(deleteMenuMenuItem);
            return cm;
        }
        /// <summary>
        /// Sends an unblock request for one group chat. The chatroom id string is parsed to a long,
        /// so a non-numeric id throws before any request is made. That lands in the outer catch,
        /// which logs and shows the error dialog on the calling thread.
        /// </summary>
        private void UnLockedGroup(Blocked blockItem)
        {
            try
            {
                JsonArray blockArray = new JsonArray();
                blockArray.Add(long.Parse(blockItem.ChatroomId));
                // The trailing arguments are the account id, the token, the id array, the target
                // type "Chatroom" and false; both unblock paths here pass false.
                AccountManager.GetInstance().BlockOrUnBlock(delegate (object data)
                {
                    JsonObject result = data as JsonObject;
                    try
                    {
                        // resultCode is read as text and parsed. A missing key or a non-numeric
                        // value throws into the catch below, which treats it as a service error.
                        int createAccountResultCode = int.Parse(result["resultCode"].ToString());
                        if (createAccountResultCode == 1)
                        {
                            // The bound collection is changed through the dispatcher because this
                            // callback is not assumed to run on the UI thread.
                            DispatcherUtil.BeginInvoke(delegate ()
                            {
                                viewModel.ListGroupBlocked.Remove(blockItem);
                            });
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(delegate ()
                            {
                                ShowServiceErrorDialog();
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(SettingBlockedList), "CreateGroup err:" + ex.Message);
                        DispatcherUtil.BeginInvoke(delegate ()
                        {
                            ShowServiceErrorDialog();
                        });
                    }
                }, delegate (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(SettingBlockedList), "CreateGroup err:" + ex.Message);
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowServiceErrorDialog();
                    });
                }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), blockArray, "Chatroom", false);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(SettingBlockedList), "Search Contact Err=" + e.Message);
                ShowServiceErrorDialog();
            }
        }
        /// <summary>
        /// Sends an unblock request for one contact, looked up from the cache by the row's user id.
        /// The array carries the cached contact's UserId, and bot contacts use a different target
        /// type string than ordinary accounts.
        /// </summary>
        public void UnLockedContact(Blocked blockItem)
        {
            try
            {
                Contact contact = DataManager.GetInstance().GetContactByUserId(blockItem.UserId);
                JsonArray blockArray = new JsonArray();
                blockArray.Add(contact.UserId);
                AccountManager.GetInstance().BlockOrUnBlock(delegate (object data)
                {
                    JsonObject result = data as JsonObject;
                    try
                    {
                        int createAccountResultCode = int.Parse(result["resultCode"].ToString());
                        if (createAccountResultCode == 1)
                        {
                            // On success, the block flag is cleared in the database with the
                            // status kept, then on the cached object. The cache is refreshed
                            // before the block-change event is dispatched, so listeners read the
                            // updated contact.
                            DBManager.GetInstance().UpdateContactStatusAndBlock(contact.AccountName, contact.Status, false);
                            contact.Block = false;
                            DataManager.GetInstance().RefreshContact(contact.AccountName);
                            MqttEvent.GetInstance().DispatchContactBlockChange(contact.AccountName);
                            DispatcherUtil.BeginInvoke(delegate ()
                            {
                                viewModel.ListContactBlocked.Remove(blockItem);
                            });
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(delegate ()
                            {
                                ShowServiceErrorDialog();
                            });
                        }
                    }
                    catch (Exception)
                    {
                        DispatcherUtil.BeginInvoke(delegate ()
                        {
                            ShowServiceErrorDialog();
                        });
                    }
                }, delegate (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(SettingBlockedList), e.Message);
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowServiceErrorDialog();
                    });
                }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), blockArray, contact.IsBotAccount() ? "CalvivexAIAccount" : "Account", false);
            }
            catch
            {

            }
        }
        /// <summary>
        /// Removes a blocked contact as a friend in two chained requests: DeleteFriend, then, on
        /// its success, SetDisplayName to clear the edited display name. Local state is reset only
        /// inside the second request's success callback.
        /// </summary>
        private void Delete(Blocked blockItem)
        {
            Contact contact = DataManager.GetInstance().GetContactByUserId(blockItem.UserId);
            // The last argument is 0 for account names that start with "admin" and 1 otherwise;
            // for example, "admin01" gives 0 and "alice" gives 1.
            AccountManager.GetInstance().DeleteFriend(delegate (object data)
            {
                JsonObject result = data as JsonObject;
                // Here resultCode is cast directly as a JSON number instead of being parsed from
                // text as in the unblock paths.
                if ((int)result["resultCode"] == 1)
                {
                    // One entry keyed by the account name with an empty edited name. It is wrapped
                    // in an array and sent as relaxed JSON text with the argument 2.
                    JsonObject displayNameObj = new JsonObject
                    {
                        ["accessHistory"] = contact.AccountName,
                        ["editDisplayName"] = ""
                    };
                    JsonArray addArray = new JsonArray();
                    addArray.Add(displayNameObj);
                    AccountManager.GetInstance().SetDisplayName(delegate (object data)
                    {
                        // Clears friend, sets status 0 and clears block in both the database and
                        // the cached contact. It also drops the edited display name from the cache
                        // map, then refreshes the cache before removing the row.
                        contact.Friend = false;
                        DBManager.GetInstance().UpdateContactStatusAndBlock(contact.AccountName, 0, false);
                        DBManager.GetInstance().UpdateEditDisplayName(contact, "");
                        DataManager.GetInstance().RemoveFromEditDisplayNameMap(contact.AccountName);
                        contact.Status = 0;
                        contact.Block = false;
                        contact.Friend = false;
                        DataManager.GetInstance().RefreshContact(contact.AccountName);
                        DispatcherUtil.BeginInvoke(delegate ()
                        {
                            viewModel.ListContactBlocked.Remove(blockItem);
                        });
                    }, delegate (Exception e)
                    {
                    }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), 2, addArray.ToRelaxedJson());
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(SettingBlockedList), "err = " + CommonUtil.GetStringFromJson(result, "resultCode", ""));
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowServiceErrorDialog();
                    });
                }
            }, delegate (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(SettingBlockedList), "err =" + e.Message);
                DispatcherUtil.BeginInvoke(delegate ()
                {
                    ShowServiceErrorDialog();
                });
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), contact.AccountName, contact.AccountName.StartsWith("admin") ? 0 : 1);
        }
        /// <summary>
        /// Opens the modal server error dialog centred on the window that hosts this control.
        /// ShowDialog blocks until the dialog closes, which is why the callbacks route here through
        /// the dispatcher.
        /// </summary>
        private void ShowServiceErrorDialog()
        {
            Window serverErrorDialog = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            serverErrorDialog.Owner = DialogUtil.FindOwnerWindow(this);
            serverErrorDialog.ShowDialog();
        }
        /// <summary>
        /// Picks the tab by the clicked text's Uid: "User" shows contacts with AdminMenbers false,
        /// and any other Uid shows groups.
        /// </summary>
        private void TextBlock_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if ((sender as TextBlock).Uid == "User")
            {
                viewModel.AdminMenbers = false;
            }
            else
            {
                viewModel.AdminMenbers = true;
            }
        }
        /// <summary>
        /// Shows the contact list.
        /// </summary>
        private void Contact_Click(object sender, RoutedEventArgs e)
        {
            viewModel.AdminMenbers = false;
        }

        /// <summary>
        /// Shows the group list.
        /// </summary>
        private void Group_Click(object sender, RoutedEventArgs e)
        {
            viewModel.AdminMenbers = true;
        }

        /// <summary>
        /// Row button path into the same two-step friend removal as the context menu entry.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            Blocked item = (sender as Button).DataContext as Blocked;

            Delete(item);
        }

        /// <summary>
        /// Chooses the group or contact unblock the same way as the context menu. The request is
        /// asynchronous, so the popup closes before its result arrives.
        /// </summary>
        private void UnLock_Click(object sender, RoutedEventArgs e)
        {
            Blocked item = (sender as Button).DataContext as Blocked;
            if (item.IsGroup)
            {
                UnLockedGroup(item); ;
            }
            else
            {
                UnLockedContact(item);
            }
            if (EditPopup != null)
            {
                EditPopup.IsOpen = false;
            }
        }
    }
}
