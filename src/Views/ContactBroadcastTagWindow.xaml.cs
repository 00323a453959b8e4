/*
 * Lets the user attach broadcast tags to, or detach them from, a single contact or a single group,
 * depending on which constructor opened the window. Clicking a tag image updates the bound TagData
 * at once, sends an add or delete request through AccountManager, and handles the reply on the
 * dispatcher: on success it syncs the local database through DBManager and raises an MQTT
 * tag-change event; on failure it logs, shows an error dialog and closes. The wait cursor doubles
 * as a busy flag, so only one request runs at a time. OnClosed sets WindowClose, which silences
 * dialogs from replies that arrive after the window has gone.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

namespace LorraRex.Views
{
    /// <summary>
    /// ContactBroadcastTagWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ContactBroadcastTagWindow : Window
    {
        /// <summary>
        /// Set to true only in OnClosed; ShowServiceErrorDialog checks it so a reply that arrives
        /// after the user has closed the window opens no dialog.
        /// </summary>
        private bool WindowClose = false;
        /// <summary>
        /// Holds either CurrentContact or CurrentGroup, set by the chosen constructor; every
        /// handler below checks the contact first and falls back to the group.
        /// </summary>
        private ContactBroadcastTagViewModel viewModel;

        /// <summary>
        /// Opens the window for one contact, so requests are sent with that contact's UserId and
        /// type 1.
        /// </summary>
        public ContactBroadcastTagWindow(Contact contact)
        {
            // The language is set before InitializeComponent, so the markup is built after it has
            // been applied.
            LorraRex.LanguageUtil.SetLanguage();
            InitializeComponent();

            viewModel = new ContactBroadcastTagViewModel(contact);
            this.DataContext = viewModel;

            WindowClose = false;
        }

        /// <summary>
        /// Opens the window for one group, so requests are sent with the group's ID and type 2.
        /// </summary>
        public ContactBroadcastTagWindow(GroupInfo groupInfo)
        {
            LorraRex.LanguageUtil.SetLanguage();
            InitializeComponent();

            viewModel = new ContactBroadcastTagViewModel(groupInfo);
            this.DataContext = viewModel;

            WindowClose = false;
        }

        /// <summary>
        /// Handles a click on an unselected tag's image and adds the current contact or group to
        /// that tag.
        /// </summary>
        private void Select_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A wait cursor means an earlier add or delete request has not answered yet, so this
            // click is swallowed instead of starting a second request.
            if (Mouse.OverrideCursor == Cursors.Wait)
            {
                e.Handled = true;
                return;
            }

            // This cursor is cleared at the start of every reply path below: success, non-success
            // status, parse exception and transport error.
            Mouse.OverrideCursor = Cursors.Wait;

            // The handler must be attached to an Image whose DataContext is a TagData; any other
            // sender makes this line throw before a request is sent.
            TagData tagData = (sender as Image).DataContext as TagData;

            // The selection and the count are changed before the server answers, so the view
            // updates at once; only the non-success status branch sets IsSelected back.
            tagData.IsSelected = true;

            // The request takes parallel lists of ids and type codes, with one entry here: UserId
            // with 1 for a contact, or group ID with 2 for a group. If neither is set, both lists
            // are sent empty.
            List<long> list = new List<long>();
            List<int> types = new List<int>();
            if (this.viewModel.CurrentContact != null)
            {
                list.Add(this.viewModel.CurrentContact.UserId);
                types.Add(1);
            }
            else if (this.viewModel.CurrentGroup != null)
            {
                list.Add(this.viewModel.CurrentGroup.ID);
                types.Add(2);
            }

            // 서버 연동

            tagData.MemberCount++;

            // Takes a success callback, an error callback, then the account id, stored token, tag
            // id and the two lists; either callback may run away from the UI thread, so each posts
            // its work through DispatcherUtil.BeginInvoke.
            AccountManager.GetInstance().AddTagContact((data) =>
            {
                try
                {
                    // Parse failures land in the catch below: a reply that is not a JsonObject,
                    // has no "status" key or has a non-numeric status all throw here.
                    JsonObject jsonObject = data as JsonObject;
                    int status = int.Parse(jsonObject["status"].ToString());
                    switch (status)
                    {
                        // Only status 1 counts as success for an add; every other value goes to
                        // the default branch.
                        case 1:
                            {
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                                    {
                                        Mouse.OverrideCursor = null;
                                    }

                                    if (this.viewModel.CurrentContact != null)
                                    {
                                        // The MemberCount passed here is the already incremented
                                        // value, with 1 as the last argument where the delete
                                        // handler passes 0. A false return shows the database
                                        // error and closes the window; only a true return raises
                                        // the change event.
                                        if (DBManager.GetInstance().SyncTagMember(tagData.TagId, tagData.TagName, this.viewModel.CurrentContact, tagData.MemberCount, 1) == false)
                                        {
                                            this.ShowServiceErrorDialog(Properties.Resources.contact_tag_add_db_error);
                                            this.Close();
                                        }
                                        else
                                        {
                                            // The final true marks this change as an addition for
                                            // MQTT listeners; the delete handler sends false.
                                            MqttEvent.GetInstance().DispatchTagChange(MqttEvent.MqttEventFrom.None, tagData, this.viewModel.CurrentContact, true);
                                        }
                                    }
                                    else if (this.viewModel.CurrentGroup != null)
                                    {
                                        // Same database sync for the group case, keyed on the
                                        // group instead of the contact.
                                        if (DBManager.GetInstance().SyncTagMember(tagData.TagId, tagData.TagName, this.viewModel.CurrentGroup, tagData.MemberCount, 1) == false)
                                        {
                                            this.ShowServiceErrorDialog(Properties.Resources.contact_tag_add_db_error);
                                            this.Close();
                                        }
                                        else
                                        {
                                            MqttEvent.GetInstance().DispatchTagChange(MqttEvent.MqttEventFrom.None, tagData, this.viewModel.CurrentGroup, true);
                                        }
                                    }
                                }), 0);
                            }
                            break;
                        // A reply that parsed but was not a success: the status code is logged and
                        // appended to the error text.
                        default:
                            {
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                                    {
                                        Mouse.OverrideCursor = null;
                                    }


                                    if (this.viewModel.CurrentContact != null)
                                    {
                                        // The log line names the contact's UserId, or the group's
                                        // ID in the next branch, so the failed pairing can be
                                        // traced.
                                        LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"[ContactBroadcastTagWindow] AddTagContact 서버 요청 실패 code : {status.ToString()} " +
                                            $"tagId : {tagData.TagId} userId : {this.viewModel.CurrentContact.UserId} ");
                                    }
                                    else if (this.viewModel.CurrentGroup != null)
                                    {
                                        LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"[ContactBroadcastTagWindow] AddTagContact 서버 요청 실패 code : {status.ToString()} " +
                                            $"tagId : {tagData.TagId} userId : {this.viewModel.CurrentGroup.ID} ");
                                    }


                                    // ShowServiceErrorDialog closes this window once the modal
                                    // dialog returns, so the IsSelected reset below runs on a
                                    // window that is already closed.
                                    this.ShowServiceErrorDialog(Properties.Resources.contact_tag_add_server_error + status.ToString());
                                    tagData.IsSelected = false;
                                }), 0);
                            }
                            break;
                    }
                }
                catch (Exception exception)
                {
                    // Reached when the reply could not be read; the exception message is logged
                    // and the window is closed.
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                        }

                        if (this.viewModel.CurrentContact != null)
                        {
                            LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"[ContactBroadcastTagWindow] AddTagContact 서버 요청 실패 code message : {exception.Message} " +
                                $"tagId : {tagData.TagId} userId : {this.viewModel.CurrentContact.UserId} ");
                        }
                        else if (this.viewModel.CurrentGroup != null)
                        {
                            LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"[ContactBroadcastTagWindow] AddTagContact 서버 요청 실패 code message : {exception.Message} " +
                                $"tagId : {tagData.TagId} userId : {this.viewModel.CurrentGroup.ID} ");
                        }


                        this.ShowServiceErrorDialog(Properties.Resources.contact_tag_add_server_error);
                        this.Close();
                    }), 0);
                }
            }, error =>
            {
                // Transport-level failure reported by AccountManager: error.Message is logged, a
                // generic server error is shown and the window closes.
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                    {
                        Mouse.OverrideCursor = null;
                    }

                    if (this.viewModel.CurrentContact != null)
                    {
                        LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"[ContactBroadcastTagWindow] AddTagContact 서버 요청 실패 fail msg : {error.Message} " +
                            $"tagId : {tagData.TagId} userId : {this.viewModel.CurrentContact.UserId} ");
                    }
                    else if (this.viewModel.CurrentGroup != null)
                    {
                        LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"[ContactBroadcastTagWindow] AddTagContact 서버 요청 실패 fail msg : {error.Message} " +
                            $"tagId : {tagData.TagId} userId : {this.viewModel.CurrentGroup.ID} ");
                    }


                    this.ShowServiceErrorDialog(Properties.Resources.contact_tag_add_server_error);

                    this.Close();
                }), 0);
            }, LorraRex.Data.DataManager.GetInstance().GetAccountId(), LorraRex.Data.DataManager.GetInstance().GetSetting(SettingKeys.Token), tagData.TagId, list, types);

        }

        /// <summary>
        /// Handles a click on a selected tag's image and removes the current contact or group from
        /// that tag; it mirrors the add handler except where noted.
        /// </summary>
        private void UnSelect_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same busy check as the add handler: a pending request blocks this click.
            if (Mouse.OverrideCursor == Cursors.Wait)
            {
                e.Handled = true;
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;

            TagData tagData = (sender as Image).DataContext as TagData;

            // A tag with no members has nothing to remove, so the cursor is cleared and nothing is
            // sent. With MemberCount 0 the decrement below would otherwise drop it to -1.
            if (tagData.MemberCount <= 0)
            {
                Mouse.OverrideCursor = null;
                return;
            }

            tagData.IsSelected = false;

            // Same one-entry id and type lists as the add handler: contact UserId with 1, or group
            // ID with 2.
            List<long> list = new List<long>();
            List<int> types = new List<int>();
            if (this.viewModel.CurrentContact != null)
            {
                list.Add(this.viewModel.CurrentContact.UserId);
                types.Add(1);
            }
            else if (this.viewModel.CurrentGroup != null)
            {
                list.Add(this.viewModel.CurrentGroup.ID);
                types.Add(2);
            }

            // 서버 연동

            tagData.MemberCount--;

            // The same callback and argument layout as AddTagContact, for the delete endpoint.
            AccountManager.GetInstance().DeleteTagContact((data) =>
            {
                try
                {
                    JsonObject jsonObject = data as JsonObject;
                    int status = int.Parse(jsonObject["status"].ToString());
                    switch (status)
                    {
                        case 1:
                        // Unlike the add handler, status 800 is handled exactly like 1, so the
                        // local database is synced and the change event raised for both.
                        case 800:
                            {
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                                    {
                                        Mouse.OverrideCursor = null;
                                    }

                                    if (this.viewModel.CurrentContact != null)
                                    {
                                        // Last argument 0 against 1 in the add handler; the count
                                        // passed is already decremented, e.g. a tag with 3 members
                                        // syncs 2.
                                        if (DBManager.GetInstance().SyncTagMember(tagData.TagId, tagData.TagName, this.viewModel.CurrentContact, tagData.MemberCount, 0) == false)
                                        {
                                            this.ShowServiceErrorDialog(Properties.Resources.contact_tag_add_db_error + status.ToString());
                                            this.Close();
                                        }
                                        else
                                        {
                                            // The final false marks this change as a removal for
                                            // MQTT listeners.
                                            MqttEvent.GetInstance().DispatchTagChange(MqttEvent.MqttEventFrom.None, tagData, this.viewModel.CurrentContact, false);
                                        }
                                    }
                                    else if (this.viewModel.CurrentGroup != null)
                                    {
                                        if (DBManager.GetInstance().SyncTagMember(tagData.TagId, tagData.TagName, this.viewModel.CurrentGroup, tagData.MemberCount, 0) == false)
                                        {
                                            this.ShowServiceErrorDialog(Properties.Resources.contact_tag_add_db_error + status.ToString());
                                            this.Close();
                                        }
                                        else
                                        {
                                            MqttEvent.GetInstance().DispatchTagChange(MqttEvent.MqttEventFrom.None, tagData, this.viewModel.CurrentGroup, false);
                                        }
                                    }
                                }), 0);
                            }
                            break;
                        // Any other status is logged with its code, and the tag is marked selected
                        // again after the error dialog.
                        default:
                            {
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                                    {
                                        Mouse.OverrideCursor = null;
                                    }

                                    if (this.viewModel.CurrentContact != null)
                                    {
                                        LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"[ContactBroadcastTagWindow] DeleteTagContact 서버 요청 실패 code message : {status.ToString()} " +
                                            $"tagId : {tagData.TagId} userId : {this.viewModel.CurrentContact.UserId} ");
                                    }
                                    else if (this.viewModel.CurrentGroup != null)
                                    {
                                        LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"[ContactBroadcastTagWindow] DeleteTagContact 서버 요청 실패 code message : {status.ToString()} " +
                                            $"tagId : {tagData.TagId} userId : {this.viewModel.CurrentGroup.ID} ");
                                    }

                                    this.ShowServiceErrorDialog(Properties.Resources.contact_tag_delete_server_error + status.ToString());

                                    tagData.IsSelected = true;
                                }), 0);
                            }
                            break;
                    }
                }
                catch (Exception exception)
                {
                    // An unreadable reply logs the exception message and closes the window without
                    // touching IsSelected.
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                        }


                        if (this.viewModel.CurrentContact != null)
                        {
                            LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"[ContactBroadcastTagWindow] DeleteTagContact 서버 요청 실패 code message : {exception.Message} " +
                                $"tagId : {tagData.TagId} userId : {this.viewModel.CurrentContact.UserId} ");
                        }
                        else if (this.viewModel.CurrentGroup != null)
                        {
                            LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"[ContactBroadcastTagWindow] DeleteTagContact 서버 요청 실패 code message : {exception.Message} " +
                                $"tagId : {tagData.TagId} userId : {this.viewModel.CurrentGroup.ID} ");
                        }


                        this.ShowServiceErrorDialog(Properties.Resources.contact_tag_delete_server_error);

                        this.Close();
                    }), 0);
                }
            }, error =>
            {
                // Transport failure on delete: logged, generic delete error shown, window closed.
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                    {
                        Mouse.OverrideCursor = null;
                    }

                    if (this.viewModel.CurrentContact != null)
                    {
                        LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"[ContactBroadcastTagWindow] DeleteTagContact 서버 요청 실패 fail msg : {error.Message} " +
                            $"tagId : {tagData.TagId} userId : {this.viewModel.CurrentContact.UserId} ");
                    }
                    else if (this.viewModel.CurrentGroup != null)
                    {
                        LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), $"[ContactBroadcastTagWindow] DeleteTagContact 서버 요청 실패 code message : {error.Message} " +
                            $"tagId : {tagData.TagId} userId : {this.viewModel.CurrentGroup.ID} ");
                    }
                    this.ShowServiceErrorDialog(Properties.Resources.contact_tag_delete_server_error);
                    this.Close();
                }), 0);
            }, LorraRex.Data.DataManager.GetInstance().GetAccountId(), LorraRex.Data.DataManager.GetInstance().GetSetting(LorraRex.DB.SettingKeys.Token), tagData.TagId, list, types);


        }

        /// <summary>
        /// Every error path funnels through here; after the modal dialog returns this window is
        /// closed, so a caller's later Close call finds it already closed.
        /// </summary>
        void ShowServiceErrorDialog(string errorMsg)
        {
            // Returns early once OnClosed has run, so late replies to a closed window produce no
            // dialog.
            if (this.WindowClose == true)
            {
                return;
            }

            ServerErrorDialog dg = new ServerErrorDialog(true);
            dg.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            // A non-empty message is wrapped in parentheses, e.g. "x" becomes "(x)"; an empty one
            // leaves Sub2 empty.
            dg.Sub2 = errorMsg != "" ? $"({errorMsg})" : "";
            // The owner comes from DialogUtil so the dialog can be centered over it by the startup
            // location set above.
            dg.Owner = DialogUtil.FindOwnerWindow(this);
            dg.ShowDialog();
            this.Close();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Runs however the window closes: the flag and the view model's event unregistration
        /// happen before the base close logic.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {

            this.WindowClose = true;

            this.viewModel.UnRegisterEvent();

            base.OnClosed(e);
        }

        /// <summary>
        /// Opens the tag creation dialog modally for the current contact, or otherwise for the
        /// current group. The third argument is always false here, and any exception raised while
        /// building or showing the dialog is caught and ignored.
        /// </summary>
        private void CreateTag_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CreateTagWindow window = null;

                if (this.viewModel.CurrentContact != null)
                {
                    window = new CreateTagWindow(this.viewModel.CurrentContact, null, false);
                }
                else
                {
                    window = new CreateTagWindow(null, this.viewModel.CurrentGroup, false);
                }

                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                window.Owner = DialogUtil.FindOwnerWindow(this);
                window.ShowDialog();
            }
            catch
            {
            }
        }
    }
}
