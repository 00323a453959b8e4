/*
 * Handles several actions of the anonymous group settings window. Removing a tag from the group
 * lowers the tag's count and clears its selection before the server call, then either syncs the
 * local database or rolls both back. The message-survival menus save the chosen period to the
 * local database and then purge or keep older messages. The speaking-frequency menu sends the
 * chosen interval to the server and updates the group only after it succeeds. A wait cursor or a
 * progress dialog is shown while a request runs, and all server callbacks return to the UI thread
 * through DispatcherUtil.BeginInvoke before touching viewModel or controls.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using Image = System.Windows.Controls.Image;
using MenuItem = System.Windows.Controls.MenuItem;

namespace LorraRex.Views
{
    public partial class AnonymousSetting : System.Windows.Window, IRecipient<AnonymousSetting.AnonymousSettingAction>,
        IRecipient<EditContactWindowViewModel.EditContactWindowAction>, IRecipient<AnonymousEditData.AnonymousDataFeeback>
    {
        /// <summary>
        /// Removes the clicked tag from this group. The wait cursor doubles as a busy flag, so only
        /// one removal request can be in flight at a time.
        /// </summary>
        private void UnSelect_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A second click while a request is pending is swallowed here rather than sending a
            // duplicate delete.
            if (Mouse.OverrideCursor == Cursors.Wait)
            {
                e.Handled = true;
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            TagData tagData = (sender as Image).DataContext as TagData;

            // A tag with no members has nothing to remove, so the cursor is reset and no request
            // is sent.
            if (tagData.MemberCount <= 0)
            {
                Mouse.OverrideCursor = null;
                return;
            }

            // The tag is changed before the server answers so the list updates at once; every
            // failure path below sets IsSelected back to true and increments MemberCount to undo
            // this.
            tagData.IsSelected = false;
            // anonymousList and typelList are parallel lists, so the group ID and its type code
            // share index 0 in the request.
            List<long> anonymousList = new List<long>();
            List<int> typelList = new List<int>();

            anonymousList.Add(viewModel.Group.ID);
            typelList.Add(2);
            // Example: a tag showing 3 members shows 2 from here on, and returns to 3 if the
            // request fails.
            tagData.MemberCount--;

            AccountManager.GetInstance().DeleteTagContact(new AccountManager.OnRequestSuccessHandler((data) =>
            {

                try
                {
                    JsonObject jsonObject = data as JsonObject;
                    int status = int.Parse(jsonObject["status"].ToString());
                    // Both status 1 and status 800 are treated as a successful removal.
                    if (status == 1 || status == 800)
                    {
                        // The callback is not assumed to run on the UI thread, so cursor, tag and
                        // dialog changes are queued onto the dispatcher.
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            if (Mouse.OverrideCursor == Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                            }
                            // The new MemberCount is written to the local database. If that write
                            // fails, the server already holds the removal, so the tag is not
                            // rolled back and the window is closed instead.
                            if (!DBManager.GetInstance().SyncTagMember(tagData.TagId, tagData.TagName, viewModel.Group, tagData.MemberCount, 0))
                            {
                                ShowServiceErrorDialog("刪除成功，但 app db 錯誤。status=" + status);
                                instance.Close();
                                return;
                            }
                            // Other views are notified of the tag change only after the local
                            // database agrees with the server.
                            MqttEvent.GetInstance().DispatchTagChange(MqttEvent.MqttEventFrom.GroupSetting, tagData, viewModel.Group, false);
                        }));
                        return;
                    }

                    // Any other status is a server-side refusal, so the optimistic change is
                    // reverted.
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        if (Mouse.OverrideCursor == Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                        }
                        LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow),
                            string.Format("DeleteTagContact Status Failed. status={0}, tag={1}, id={2}", status.ToString(), tagData.TagId, viewModel.Group.ID));
                        ShowServiceErrorDialog("服務器錯誤。status=" + status.ToString());
                        tagData.IsSelected = true;
                        tagData.MemberCount++;
                    }));
                    return;
                }
                catch (Exception ex)
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        if (Mouse.OverrideCursor == Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                        }
                        LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow),
                            string.Format("DeleteTagContact Failed. status={0}, tag={1}, id={2}", ex.Message, tagData.TagId, viewModel.Group.ID));
                        ShowServiceErrorDialog("服務器網絡錯誤");
                        tagData.IsSelected = true;
                        tagData.MemberCount++;
                    }));
                    return;
                }
            }),
            new AccountManager.OnRequestFailHandler((error) =>
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    if (Mouse.OverrideCursor == Cursors.Wait)
                    {
                        Mouse.OverrideCursor = null;
                    }
                    LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow),
                        string.Format("DeleteTagContact Failed. status={0}, tag={1}, id={2}", error.Message, tagData.TagId, viewModel.Group.ID));
                    ShowServiceErrorDialog("服務器網絡錯誤");
                    tagData.IsSelected = true;
                    tagData.MemberCount++;
                }));
                return;
            }),
            DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), tagData.TagId, anonymousList, typelList);

        }

        /// <summary>
        /// Opens tag creation as a modal dialog centred on this window and tied to the current
        /// group.
        /// </summary>
        private void CreateTag_Click(object sender, RoutedEventArgs e)
        {
            CreateTagWindow createTagWindow = new CreateTagWindow(null, viewModel.Group, false);
            createTagWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            createTagWindow.Owner = this;
            createTagWindow.ShowDialog();
        }

        /// <summary>
        /// The menu is rebuilt on every click, so its item labels are read from the current
        /// application resources each time.
        /// </summary>
        private void ImgSelfMsgServive_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var element = e.Source as FrameworkElement;
            element.ContextMenu = BuildSelfMsgServiveMenu();
            element.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Builds the message-survival menu, with preset periods in milliseconds plus a custom
        /// entry. Every entry except the first goes through a confirmation dialog.
        /// </summary>
        private ContextMenu BuildSelfMsgServiveMenu()
        {
            var cm = new ContextMenu();
            MenuItem menuItem;

            menuItem = new MenuItem();
            menuItem.Header = Application.Current.Resources["TextNil"].ToString();
            menuItem.Click += (subsender, sube) =>
            {
                // Zero falls below the 300000 lower bound in DoDeleteGroupMessages, so choosing it
                // turns off automatic deletion. It is applied without confirmation.
                SetSelfMsgServive(0);
            };
            cm.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = "12" + Application.Current.Resources["TextHour"].ToString();
            menuItem.Click += (subsender, sube) =>
            {
                // 12 × 60 × 60 × 1000 = 43,200,000 ms.
                ShowConfirmMsgServiveDialog(12 * 60 * 60 * 1000);
            };
            cm.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = "1" + Application.Current.Resources["TextDay"].ToString();
            menuItem.Click += (subsender, sube) =>
            {
                ShowConfirmMsgServiveDialog(24 * 60 * 60 * 1000);
            };
            cm.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = "7" + Application.Current.Resources["TextDay"].ToString();
            menuItem.Click += (subsender, sube) =>
            {
                ShowConfirmMsgServiveDialog(7 * 24 * 60 * 60 * 1000);
            };
            cm.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = "15" + Application.Current.Resources["TextDay"].ToString();
            menuItem.Click += (subsender, sube) =>
            {
                ShowConfirmMsgServiveDialog(15 * 24 * 60 * 60 * 1000);
            };
            cm.Items.Add(menuItem);


            menuItem = new MenuItem();
            menuItem.Header = "30" + Application.Current.Resources["TextDay"].ToString();
            menuItem.Click += (subsender, sube) =>
            {
                // The L suffix is needed because 30 × 24 × 60 × 60 × 1000 = 2,592,000,000, which
                // exceeds int.MaxValue (2,147,483,647) and would overflow in int arithmetic. The
                // 15-day value, 1,296,000,000, still fits.
                ShowConfirmMsgServiveDialog(30L * 24 * 60 * 60 * 1000);
            };
            cm.Items.Add(menuItem);


            menuItem = new MenuItem();
            menuItem.Header = Application.Current.Resources["TextCustom"].ToString();
            menuItem.Click += (subsender, sube) =>
            {
                int day = 0, hour = 0, min = 0;
                // A SelfMsgServiveValue of -1 marks the current setting as custom, so the dialog
                // is pre-filled from the stored period. Otherwise it opens at zero.
                if (viewModel.SelfMsgServiveValue == -1)
                {
                    CustomTimeTrans(viewModel.Group.MsgDeleteSec, out day, out hour, out min);
                }

                // The one-element list is the channel through which TimeDialog hands back the
                // chosen period in milliseconds.
                List<long> msgDeleteSec = new List<long>() { 0L };
                // The 300000 passed here matches the lower bound that DoDeleteGroupMessages uses
                // for deletion.
                TimeDialog timeDialog = new TimeDialog(msgDeleteSec, day, hour, min, 300000L)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                timeDialog.Owner = this;
                if (timeDialog.ShowDialog() == true)
                {
                    // The custom period is applied only if the dialog was confirmed.
                    ShowConfirmMsgServiveDialog(msgDeleteSec[0]);
                }
            };
            cm.Items.Add(menuItem);

            return cm;
        }

        /// <summary>
        /// Applies a survival period to the group's local messages. Values outside the range 300000
        /// (inclusive) to 1261440000000 (exclusive) are treated as never delete.
        /// </summary>
        private void DoDeleteGroupMessages(long groupId, long duedate)
        {
            if (duedate < 300000L || duedate >= 1261440000000L)
            {
                //never delete
                MqttEvent.GetInstance().DispatchSendDuedateChange(true, groupId, "");
            }
            else
            {
                // The cutoff timestamp is now minus the period. Example: a 12-hour period
                // (43,200,000 ms) gives a cutoff twelve hours before the current time.
                long diff = TimeUtil.GetCurrentMilliseconds() - duedate;
                // The database update returns the file messages it affected, so their files can be
                // cleaned up afterwards.
                var fileMsgList = DBManager.GetInstance().UpdateGroupMessageDuedate(groupId, duedate, diff);
                // The sync layer records the same cutoff against the group's message table name,
                // so synchronization keeps it in line with the local deletion.
                SyncManager.GetInstance().SetSyncDeletedChatroom(Constant.TABLE_NAME_GROUP_MESSAGE + groupId.ToString(), diff);
                if (fileMsgList.Count > 0)
                {
                    // File cleanup runs on the thread pool so disk work stays off the UI thread.
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        foreach (string fileMsg in fileMsgList)
                        {
                            CommonUtil.CheckDeleteFiles(fileMsg);
                        }
                    });
                }
                // The chat view is told to reload and is marked loaded again so it reflects the
                // purged messages.
                MqttEvent.GetInstance().DispatchReloadMessages(groupId, true);
                MqttEvent.GetInstance().DispatchChatRoomLoaded(1, groupId);
            }

        }

        /// <summary>
        /// Asks for confirmation before applying a period. Choosing the period already stored does
        /// nothing at all, because no dialog is shown and SetSelfMsgServive is not called.
        /// </summary>
        private void ShowConfirmMsgServiveDialog(long serviveTime)
        {
            if (viewModel.Group.MsgDeleteSec != serviveTime)   //不一樣才顯示提示
            {
                CustomDialog dialog = new CustomDialog()
                {
                    DialogMessage = Application.Current.Resources["TextNotice09"].ToString(),
                    Button1Label = Application.Current.Resources["TextCancel"].ToString(),
                    Button2Label = Application.Current.Resources["TextConfim"].ToString(),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize
                };
                dialog.Owner = this;
                // Only the confirm button, Button2, applies the change; cancelling leaves the
                // setting as it was.
                dialog.Button2Click = (obj, ev) =>
                {
                    SetSelfMsgServive(serviveTime);
                };
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// The local database is written first. The view model and the message purge follow only if
        /// that write succeeds.
        /// </summary>
        private void SetSelfMsgServive(long serviveTime)
        {
            if (DBManager.GetInstance().SetGroupMsgDeleteTime(viewModel.Group.ID, serviveTime))
            {
                viewModel.Group.MsgDeleteSec = serviveTime;
                // A period that is not one of the presets is shown as custom: the value becomes -1
                // and a readable duration label is displayed.
                if (!SelfMsgServiveList.Contains(serviveTime))
                {
                    viewModel.SelfMsgServiveValue = -1;
                    viewModel.MsgDeleteTimeDisplay = MessageDateTimeConverter.GetCustomTimeName(serviveTime);
                }
                else
                {
                    viewModel.SelfMsgServiveValue = serviveTime;
                    viewModel.MsgDeleteTimeDisplay = "";
                }

                // The purge uses the newly saved period, so messages older than it are removed at
                // once rather than at some later point.
                DoDeleteGroupMessages(viewModel.Group.ID, serviveTime);
            }
            else
            {
                // On a failed save the display falls back to the period still stored on the group,
                // and the custom label is cleared.
                viewModel.MsgDeleteTimeDisplay = "";
                viewModel.SelfMsgServiveValue = viewModel.Group.MsgDeleteSec;
                ShowServiceErrorDialog("");
            }
        }

        private void ImgMsgServive_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var element = e.Source as FrameworkElement;
            element.ContextMenu = BuildGroupMsgServiveMenu();
            element.ContextMenu.IsOpen = true;
        }


        private void ImgSpeakingFrequency_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var element = e.Source as FrameworkElement;
            element.ContextMenu = BuildSpeakingFrequencyMenu();
            element.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Builds the speaking-frequency menu. Values are milliseconds, and 0 allows continuous
        /// posting.
        /// </summary>
        private ContextMenu BuildSpeakingFrequencyMenu()
        {
            var cm = new ContextMenu();
            MenuItem menuItem;

            menuItem = new MenuItem();
            menuItem.Header = Application.Current.Resources["TextContinuous"].ToString();
            menuItem.Click += (subsender, sube) =>
            {
                SetSpeakingFrequency(0);
            };
            cm.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = "3" + Application.Current.Resources["TextSecond"].ToString();
            menuItem.Click += (subsender, sube) =>
            {
                SetSpeakingFrequency(3000);
            };
            cm.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = "5" + Application.Current.Resources["TextSecond"].ToString();
            menuItem.Click += (subsender, sube) =>
            {
                SetSpeakingFrequency(5000);
            };
            cm.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = "10" + Application.Current.Resources["TextSecond"].ToString();
            menuItem.Click += (subsender, sube) =>
            {
                SetSpeakingFrequency(10000);
            };
            cm.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = "30" + Application.Current.Resources["TextSecond"].ToString();
            menuItem.Click += (subsender, sube) =>
            {
                SetSpeakingFrequency(30000);
            };
            cm.Items.Add(menuItem);

            return cm;
        }

        /// <summary>
        /// Sends the interval to the server for this group and applies it to the group and view
        /// model only when the server returns status 1.
        /// </summary>
        private void SetSpeakingFrequency(long time)
        {
            AccountManager.GetInstance().SetSpeakingFrequency(new AccountManager.OnRequestSuccessHandler((data) =>
            {
                // Unlike the tag removal, status parsing here has no try/catch of its own.
                JsonObject jsonObject = data as JsonObject;
                int status = int.Parse(jsonObject["status"].ToString());
                if (status == 1)
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        CloseProgressDialog();

                        // Both the group model and the bound view model property are updated so
                        // the stored group and the display stay in step.
                        viewModel.Group.SpeakingFrequency = time;
                        viewModel.SpeakingFrequency = time;
                    }));
                    return;
                }
                else
                {
                    // On a refused status the group keeps its previous frequency, and the raw
                    // status is shown in the error dialog.
                    LogUtil.GetInstance().Error(typeof(AnonymousSetting), "SetSpeakingFrequency Statue Failed. status=" + status.ToString() + " gorupid=" + viewModel.Group.ID + " time=" + time);
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        CloseProgressDialog();

                        ShowServiceErrorDialog(status.ToString());
                    }));
                    return;
                }
            }),
            new AccountManager.OnRequestFailHandler((error) =>
            {
                // The progress dialog is closed on the dispatcher in every outcome so the window
                // is not left blocked.
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    CloseProgressDialog();

                    LogUtil.GetInstance().Error(typeof(AnonymousSetting), "SetSpeakingFrequency Failed. error=" + error.Message + " gorupid=" + viewModel.Group.ID + " time=" + time);
                    ShowServiceErrorDialog("服務器網絡錯誤");
                }));
                return;
            }), DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
            viewModel.Group.ID, time, viewModel.Anonymous);

            // The progress dialog is opened after the request is issued. The callbacks close it
            // through BeginInvoke, which queues the close behind the current UI work.
            ShowProgressDialog();
        }
    }
}
