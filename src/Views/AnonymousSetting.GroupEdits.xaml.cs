/*
 * Handles the edit actions of the group settings window for anonymous and ordinary chatrooms:
 * clearing the group background, renaming, editing the anonymous room's name, photo and
 * introduction, editing the user's own in-room profile, and setting a disband date. Each server
 * edit calls AccountManager with success and fail handlers plus the account and token. The
 * handlers read the JSON "status" field, where 1 means success. On success they update the view
 * model, the local database through DBManager and the cached group details in DataManager, and
 * they notify other views through MqttEvent. DealWithLocalThumbs is shared by the room edits and
 * the user edits, and GroupData, IntroData or UserData get TaskFinish on success, on a server
 * error and on request failure.
 */
using System;
using System.IO;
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
using LorraRex.Mqtt.Event;
using LorraRex.Api.Account.Data;
using LorraRex.ViewModel;
using LorraRex.Util;

namespace LorraRex.Views
{
    public partial class AnonymousSetting : Window, IRecipient<AnonymousSetting.AnonymousSettingAction>, IRecipient<EditContactWindowViewModel.EditContactWindowAction>, IRecipient<AnonymousEditData.AnonymousDataFeeback>
    {
        /// <summary>
        /// The delete request is sent only from the dialog's Button2Click handler, so closing the
        /// dialog any other way leaves the background unchanged.
        /// </summary>
        private void RemoveBackGround_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CustomDialog customDialog = new CustomDialog()
            {
                DialogMessage = Application.Current.Resources["DeleteGroupBackgroundText"].ToString(),
                Button1Label = Application.Current.Resources["DialogYesButtonText"].ToString(),
                Button2Label = Application.Current.Resources["DialogNoButtonText"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            customDialog.Owner = this;
            customDialog.SetBtnStyle(1);
            customDialog.Button2Click = new RoutedEventHandler((object obj, RoutedEventArgs ex) => {
                // On status 1 the wallpaper is cleared everywhere with an empty string. Any other
                // status shows its code. A parse exception or a request failure is logged with the
                // group id and shows a generic error.
                AccountManager.GetInstance().DeleteGroupBackground(new AccountManager.OnRequestSuccessHandler((object data) => {
                    JsonObject response = data as JsonObject;
                    try
                    {
                        // int.Parse throws when "status" is missing or not numeric, and a null
                        // response also throws here; the catch below turns either case into a
                        // logged error dialog.
                        int status = int.Parse(response["status"].ToString());
                        if (status == 1)
                        {
                            // The model, database and MQTT updates are queued through
                            // DispatcherUtil.BeginInvoke rather than run directly inside the
                            // request callback.
                            DispatcherUtil.BeginInvoke(new Action(() => {
                                viewModel.GroupChatWallPaper = null;
                                // An empty key means "no background" in the model, in the database
                                // update and in the MQTT dispatch alike.
                                viewModel.Group.BackgroundKey = "";
                                DBManager.GetInstance().UpdateGroupBackgroundKey(viewModel.Group.ID, "");
                                MqttEvent.GetInstance().DispatchSetSelfBG(viewModel.Group.ID, "", "");
                            }));
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(new Action(() => {
                                ShowServiceErrorDialog("Error code: " + status.ToString());
                            }));
                        }
                    }
                    catch (Exception ee)
                    {
                        DispatcherUtil.BeginInvoke(new Action(() => {
                            LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), "erase background image exception: " + ee.Message + ", groupId = " + viewModel.Group.ID);
                            ShowServiceErrorDialog("Error");
                        }));
                    }

                }), new AccountManager.OnRequestFailHandler((Exception ee) => {
                    DispatcherUtil.BeginInvoke(new Action(() => {
                        LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), "erase background image exception: " + ee.Message + ", groupId = " + viewModel.Group.ID);
                        ShowServiceErrorDialog("Error");
                    }));
                }), DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), viewModel.Group.ID);
            });
            customDialog.ShowDialog();
        }

        /// <summary>
        /// A preview opens only for local images, meaning a data:image URI or a file that exists. A
        /// null thumb, an http URL or a missing file path does nothing on click.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.GroupThumb != null && !viewModel.GroupThumb.StartsWith("http"))
            {
                if (viewModel.GroupThumb.StartsWith("data:image") || File.Exists(viewModel.GroupThumb))
                {
                    Window window = new ThumbPhotoWindow(viewModel.GroupThumb, viewModel.GroupName);
                    window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    window.Owner = this;
                    window.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Renames an ordinary group. The title sent to the server is the control's current text,
        /// while on status 1 the model, database, control and MQTT listeners receive content.
        /// Status 31 and request failures show an error with an empty message, and any other status
        /// only closes the progress dialog.
        /// </summary>
        private void EditUsualGroup(string content)
        {
            AccountManager.GetInstance().ChangeChatroomTitle(new AccountManager.OnRequestSuccessHandler((data) =>
            {
                JsonObject response = data as JsonObject;
                int status = int.Parse(response["status"].ToString());
                DispatcherUtil.BeginInvoke(new Action(() => {
                    CloseProgressDialog();
                    if (status == 1)
                    {
                        viewModel.Group.GroupName = content;
                        DBManager.GetInstance().UpdateGroupTitle(viewModel.Group.ID, content);
                        GroupData.SetContent(content);
                        MqttEvent.GetInstance().DispatchTitleChange(viewModel.Group.ID, content);
                        // SetGroupData redraws the group section from the updated model, and
                        // Activate brings this window back to the front once the progress dialog
                        // closes.
                        SetGroupData();
                        this.Activate();
                    }
                    else if (status == 31)
                    {
                        ShowServiceErrorDialog("");
                    }
                }));
            }), new AccountManager.OnRequestFailHandler((Exception e) =>
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    CloseProgressDialog();
                    ShowServiceErrorDialog("");
                }));
            }), DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), viewModel.Group.ID, GroupData.GetControlContent());
            // The progress dialog is shown after the request starts; the handlers close it only
            // through queued BeginInvoke calls.
            ShowProgressDialog();
        }

        /// <summary>
        /// dataType 0 edits the room name and photo, and any other value edits the introduction,
        /// although only the value 1 applies the success updates. The photo key, name and
        /// introduction arguments are chosen by dataType at the end of the call.
        /// </summary>
        private void EditAnonymousGroup(string content, int dataType)
        {
            // The pending photo selection is read once, before the request is sent, and it
            // supplies the photo key that goes to the server.
            ThumbDatas groupThumb = GroupData.GetThumbData();
            AccountManager.GetInstance().AnonymousRoomEditRoomSetting(new AccountManager.OnRequestSuccessHandler((data) =>
            {
                JsonObject response = data as JsonObject;
                int status = int.Parse(response["status"].ToString());
                if (status == 1)
                {
                    DispatcherUtil.BeginInvoke(new Action(() => {
                        if (dataType == 0)
                        {
                            // The name and photo edit stores the photoKey the server returned, or
                            // an empty string if there is none, then moves the local image into a
                            // folder named by the group id.
                            DBManager.GetInstance().UpdateAnonymousRoomSetting(viewModel.Group.ID, response["photoKey"] == null ? "" : response["photoKey"].ToString(), content, "", 0);
                            DealWithLocalThumbs(true, viewModel.Group.ID.ToString(), response);
                            GroupData.SetContent(content);
                            GroupData.TaskFinish();
                        }
                        else if (dataType == 1)
                        {
                            // The introduction edit writes content into both the database row and
                            // the cached "photoKey" detail, then updates the introduction control.
                            DBManager.GetInstance().UpdateAnonymousRoomSetting(viewModel.Group.ID, "", content, "", 0);
                            DataManager.GetInstance().SetGroupDetail(viewModel.Group.ID, "photoKey", content);
                            IntroData.SetContent(content);
                            IntroData.TaskFinish();
                        }
                        CloseProgressDialog();
                        this.Activate();
                    }));
                }
                else
                {
                    // A non-success response is logged in full before the error dialog appears;
                    // the control still gets TaskFinish so it leaves its pending state.
                    LogUtil.GetInstance().Debug(typeof(AnonymousSetting), "AnonymousRoomEditRoomSetting: " + response.ToRelaxedJson());
                    DispatcherUtil.BeginInvoke(new Action(() => {
                        CloseProgressDialog();
                        if (dataType == 0)
                        {
                            GroupData.TaskFinish();
                        }
                        else
                        {
                            IntroData.TaskFinish();
                        }
                        ShowServiceErrorDialog("");
                    }));
                }

            }), new AccountManager.OnRequestFailHandler((Exception error) =>
            {
                DispatcherUtil.BeginInvoke(new Action(() => {
                    CloseProgressDialog();
                    if (dataType == 0)
                    {
                        GroupData.TaskFinish();
                    }
                    else
                    {
                        IntroData.TaskFinish();
                    }
                    ShowServiceErrorDialog("");
                }));
            }), DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), viewModel.Group.ID, dataType == 0 ? (groupThumb.PhotoKey == "" ? "" : groupThumb.PhotoKey) : "", dataType == 0 ? (content.Equals(viewModel.Group.GroupName) ? null : content) : null, dataType == 0 ? null : content, -1, null);
            ShowProgressDialog();
        }

        /// <summary>
        /// isGroup picks GroupData or UserData as the source of the thumb and name, and folderName
        /// becomes a subfolder of DataManager.GetFolder(). me is optional pre-built JSON for the
        /// user profile, and an empty value means it is rebuilt through RewriteMe. Any exception
        /// only closes the progress dialog, and the finally block always calls TaskFinish on the
        /// chosen control.
        /// </summary>
        private void DealWithLocalThumbs(bool isGroup, string folderName, JsonObject response, string me = "")
        {
            ThumbDatas thumbData = null;
            if (isGroup)
            {
                thumbData = GroupData.GetThumbData();
            }
            else
            {
                thumbData = UserData.GetThumbData();
            }
            long groupId = viewModel.Group.ID; string name = "";
            if (isGroup)
            {
                name = GroupData.GetControlContent();
            }
            else
            {
                name = UserData.GetControlContent();
            }
            try
            {
                // A null photo key and an empty one both mean no new photo was chosen, so only the
                // name is updated in that case.
                if (thumbData.PhotoKey != "" && thumbData.PhotoKey != null)
                {
                    string photoKey = thumbData.PhotoKey;
                    if (response != null)
                    {
                        // The key returned by the server takes the place of the local one, so the
                        // saved file is named after that returned key.
                        if (response["photoKey"] != null)
                        {
                            photoKey = response["photoKey"].ToString();
                        }
                    }

                    string imageDir = folderName;

                    // The path is built with a "\\" separator. For example, a folder "C:\data" and
                    // folderName "42" give "C:\data\42", and the image becomes
                    // "C:\data\42\<photoKey>.jpg".
                    imageDir = DataManager.GetInstance().GetFolder() + "\\" + imageDir;

                    string newThumbpath = Path.Combine(imageDir, photoKey + ".jpg");

                    if (!Directory.Exists(imageDir))
                    {
                        Directory.CreateDirectory(imageDir);
                    }
                    // File.Copy without overwrite throws if the target already exists, which is
                    // then handled by the catch. Copying before deleting keeps the original if the
                    // copy fails.
                    File.Copy(thumbData.OriImgPath, newThumbpath);
                    File.Delete(thumbData.OriImgPath);
                    File.Delete(thumbData.CompressImgPath);

                    if (isGroup)
                    {
                        GroupData.SetThumbPath(newThumbpath, "");
                        GroupData.ResetThumbData(photoKey);
                    }
                    else
                    {
                        UserData.SetThumbPath(newThumbpath, "");
                        UserData.ResetThumbData(photoKey);
                    }
                    CommonUtil.DeleteFolderFile(imageDir, newThumbpath);
                    // ThumbType 0 updates the group's photo, name and thumb path, and 1 updates
                    // the user's "me" entries. Any other value moves the file but updates no
                    // cache.
                    if (thumbData.ThumbType == 0)
                    {
                        DBManager.GetInstance().UpdateGroupPhotoKey(groupId, photoKey);
                        //更新GroupInfo中的icon,name,thumbPath
                        DataManager.GetInstance().SetGroupDetail(groupId, "name", name);
                        DataManager.GetInstance().SetGroupDetail(groupId, "icon", photoKey);
                        DataManager.GetInstance().SetGroupDetail(groupId, "thumbPath", newThumbpath);
                        MqttEvent.GetInstance().DipatchPhotoChange(folderName, photoKey, true);
                        MqttEvent.GetInstance().DispatchTitleChange(groupId, name);
                        SetGroupData();
                        GroupData.IniPhotoKey();
                    }
                    else if (thumbData.ThumbType == 1)
                    {
                        // "me" holds the user's profile as JSON; without a pre-built value,
                        // RewriteMe patches the cached one with the new name and photo key.
                        DataManager.GetInstance().SetGroupDetail(groupId, "me", me == "" ? RewriteMe(groupId, photoKey, name) : me);
                        DataManager.GetInstance().SetGroupDetail(groupId, "meName", name);
                        DataManager.GetInstance().SetGroupDetail(groupId, "meThumbPath", newThumbpath);
                        SetUserData();
                        UserData.IniPhotoKey();
                    }
                }
                else
                {
                    // With no new photo, only the name is pushed, either to the group details and
                    // title listeners or to the user's "me" entries.
                    if (isGroup)
                    {
                        DataManager.GetInstance().SetGroupDetail(groupId, "name", name);
                        MqttEvent.GetInstance().DispatchTitleChange(groupId, GroupData.GetControlContent());
                        SetGroupData();
                    }
                    else
                    {
                        DataManager.GetInstance().SetGroupDetail(groupId, "me", me == "" ? RewriteMe(groupId, "", name) : me);
                        DataManager.GetInstance().SetGroupDetail(groupId, "meName", name);
                        SetUserData();
                    }
                }
            }
            catch
            {
                // The exception is not reported to the user; only the progress dialog is closed.
                DispatcherUtil.BeginInvoke(new Action(() => {
                    CloseProgressDialog();
                }));
            }
            finally
            {
                if (isGroup)
                {
                    GroupData.TaskFinish();
                }
                else
                {
                    UserData.TaskFinish();
                }
            }
        }

        /// <summary>
        /// Edits the user's own name and photo in the anonymous room. The photo key is sent as-is
        /// and content becomes the new name. On success a ChangeMe group event tells other views to
        /// refresh.
        /// </summary>
        private void EditUserData(string content)
        {
            ThumbDatas thumbData = UserData.GetThumbData();
            AccountManager.GetInstance().AnonymousRoomEditMySetting(new AccountManager.OnRequestSuccessHandler((data) =>
            {
                JsonObject response = data as JsonObject;
                int status = int.Parse(response["status"].ToString());
                if (status == 1)
                {
                    // The image folder is named by the userId in the response, so the user's photo
                    // is stored apart from the group's photo, which is kept under the group id.
                    DealWithLocalThumbs(false, response["userId"].ToString(), response);
                    UserData.SetContent(content);
                    UserData.TaskFinish();
                    MqttEvent.GetInstance().DispatchGroupChange(MqttEvent.MqttEventFrom.GroupSetting, MqttEvent.MqttActionType.ChangeMe, viewModel.Group.ID);
                    CloseProgressDialog();
                    this.Activate();
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AnonymousSetting), "AnonymousRoomEditMySetting: " + response.ToRelaxedJson());
                    DispatcherUtil.BeginInvoke(new Action(() => {
                        CloseProgressDialog();
                        UserData.TaskFinish();
                        ShowServiceErrorDialog("");
                    }));
                }
            }), new AccountManager.OnRequestFailHandler((Exception error) =>
            {
                DispatcherUtil.BeginInvoke(new Action(() => {
                    CloseProgressDialog();
                    UserData.TaskFinish();
                    ShowServiceErrorDialog("");
                }));
            }), DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), viewModel.Group.ID, thumbData.PhotoKey == "" ? "" : thumbData.PhotoKey, content);
        }

        /// <summary>
        /// Rebuilds the cached "me" JSON: it parses GroupInfo.Me, sets "name", and sets "icon" only
        /// when photoKey is not empty. For example, {"name":"A","icon":"k1"} with photoKey "" and
        /// content "B" becomes {"name":"B","icon":"k1"}.
        /// </summary>
        private string RewriteMe(long groupId, string photoKey, string content)
        {
            JsonObject myJson = JsonNode.Parse(DataManager.GetInstance().GetGroupInfo(groupId).Me) as JsonObject;
            myJson["name"] = content;
            if (photoKey != "")
            {
                myJson["icon"] = photoKey;
            }
            return myJson.ToRelaxedJson();
        }

        private void ExportHistory_Click(object sender, RoutedEventArgs e)
        {
            ExportHistoryDialog historyDialog = new ExportHistoryDialog(1, viewModel.GroupId, viewModel.Group.GroupName) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            historyDialog.ShowDialog();
        }

        private void OnLeaveGroup(GroupInfo groupInfo, bool canGetChatrooms)
        {
            if (groupInfo != null && viewModel.Group != null)
            {
                // The window closes when the group that was left is this one or is its main
                // chatroom; the MainChatroomId > 0 check keeps an unset id of 0 from matching.
                if (groupInfo.ID == viewModel.Group.ID || (viewModel.Group.MainChatroomId > 0 && viewModel.Group.MainChatroomId == groupInfo.ID))
                {
                    CloseInstance();
                }
            }
        }

        private void OnEventCloseInstance()
        {
            CloseInstance();
        }


        private void BlockGroupMember_Click(object sender, MouseButtonEventArgs e)
        {
            // The banned member dialog is opened through a queued call, not directly from the
            // mouse handler.
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                BannedMemberListDialog bannedMemberDialog = new BannedMemberListDialog(viewModel.Group) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                bannedMemberDialog.ShowDialog();
            }));
        }

        private void CloseProgressDialog()
        {
            // The field is cleared after Close, so a second call does nothing.
            if (this.progressDialog != null)
            {
                this.progressDialog.Close();
                this.progressDialog = null;
            }
        }

        private void OnChatroomFunctionControl(long groupId)
        {
            // Events for other groups are ignored; SwitchChat is copied from the cached group only
            // when it differs, which avoids a needless property change.
            if (groupId != viewModel.Group.ID)
            {
                return;
            }
            var group = DataManager.GetInstance().GetGroupInfo(groupId);
            if (group.SwitchChat != viewModel.SwitchChat)
            {
                viewModel.SwitchChat = group.SwitchChat;
            }
        }

        private void DisbandCalendar_GotMouseCapture(object sender, MouseEventArgs e)
        {
            // Mouse capture held by a calendar day button or item is released, so the next click
            // elsewhere in the popup is not taken by the calendar.
            if (e.OriginalSource is UIElement element)
            {
                if (element is CalendarDayButton || element is CalendarItem)
                {
                    element.ReleaseMouseCapture();
                }
            }
        }

        private void CloseDisbandCal_Click(object sender, RoutedEventArgs e)
        {
            // The selection is cleared and the popup hidden without sending anything.
            DisbandCalendar.SelectedDates.Clear();
            PopupCalendar.IsOpen = false;
        }

        private void Disband_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops the click from bubbling to parent elements.
            e.Handled = true;
            try
            {
                // The current disband time is preselected when it parses; a parse failure leaves
                // the selection unchanged and the popup still opens.
                DisbandCalendar.SelectedDate = DateTime.Parse(viewModel.DisbandTime);
            }
            catch { }
            PopupCalendar.IsOpen = true;
        }

        //Set Disband
        private void SelectDate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is sent when no date is selected, and the popup still closes below.
                if (DisbandCalendar.SelectedDate.HasValue)
                {
                    // The selected date has a midnight time, so adding one day and subtracting one
                    // millisecond gives 23:59:59.999 of that same day.
                    DateTime? dateTime = DisbandCalendar.SelectedDate?.AddDays(1).AddMilliseconds(-1);
                    var selectedDate = dateTime.Value;
                    // The local end of the day is converted to UTC milliseconds since the Unix
                    // epoch. For example, in UTC+8, 23:59:59.999 local time becomes 15:59:59.999
                    // UTC on that day.
                    long disbandTime = (long)selectedDate.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

                    AccountManager.GetInstance().PutTemporaryChatroom(new AccountManager.OnRequestSuccessHandler((data) =>
                    {
                        JsonObject response = data as JsonObject;
                        int status = int.Parse(response["status"].ToString());

                        if (status == 1)
                        {
                            DispatcherUtil.BeginInvoke(new Action(() => {
                                CloseProgressDialog();
                                DBManager.GetInstance().UpdateGroupDisbandTime(viewModel.Group.ID, disbandTime);
                                viewModel.Group.DisbandTimestamp = disbandTime;
                                // The text shown is built from the calendar selection at its
                                // midnight time, while the stored timestamp is the end of that
                                // day.
                                viewModel.DisbandTime = DisbandCalendar.SelectedDate?.ToString("yyyy-MM-dd HH:mm:ss");
                                MqttEvent.GetInstance().DispatchGroupChange(MqttEvent.MqttEventFrom.GroupSetting, Mqtt.Event.MqttEvent.MqttActionType.DisbandTime, viewModel.Group.ID);
                            }));
                        }
                        else
                        {
                            LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), "Set DisbandTime, status: " + status.ToString() + ",groupId = " + viewModel.Group.ID + ", disbandTime = " + disbandTime);
                            DispatcherUtil.BeginInvoke(new Action(() => {
                                CloseProgressDialog();
                                ShowServiceErrorDialog("status: " + status.ToString());
                            }));
                        }
                    }), new AccountManager.OnRequestFailHandler((Exception error) =>
                    {
                        DispatcherUtil.BeginInvoke(new Action(() => {
                            CloseProgressDialog();
                            LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), "Set DisbandTime, exception: " + error.Message + ",groupId = " + viewModel.Group.ID + ", disbandTime = " + disbandTime);
                            ShowServiceErrorDialog("status: status: ");
                        }));
                    }), DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), viewModel.Group.ID, disbandTime);
                    ShowProgressDialog();
                }
            }
            catch { }
            // The popup closes in every case, whether or not a request was sent, and exceptions
            // raised before sending are swallowed.
            PopupCalendar.IsOpen = false;
        }
    }
}
