/*
 * Handles the group settings actions of the anonymous settings window: choosing how long group
 * messages survive, toggling member permissions, setting a personal or group wallpaper, and
 * confirming a link update before opening the QR view. Every action reads and updates the shared
 * viewModel and its Group. Server-side changes go through AccountManager or FileManager callbacks,
 * which move back onto the UI thread through DispatcherUtil.BeginInvoke before touching the view
 * model. Accepted changes are written locally with DBManager and announced to other parts of the
 * program through MqttEvent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorraRex.Api.Account;
using LorraRex.DB;
using LorraRex.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using System.Net.Http;
using ResponseKeys = LorraRex.Util.Constants;

namespace LorraRex.Views
{
    /// <summary>
    /// 匿名で送信
    /// </summary>
    public partial class AnonymousSetting : Window, IRecipient<AnonymousSetting.AnonymousSettingAction>,
        IRecipient<EditContactWindowViewModel.EditContactWindowAction>,
        IRecipient<AnonymousEditData.AnonymousDataFeeback>
    {
        /// <summary>
        /// Set survival time
        /// </summary>
        /// <returns></returns>
        private ContextMenu BuildGroupMsgServiveMenu()
        {
            // Builds one menu item per survival option; each item's click handler passes a fixed
            // value to SetGroupMsgServive, so a label and its value must be changed together.
            ContextMenu contextMenu = new ContextMenu();
            MenuItem item = new MenuItem();
            item.Header = Application.Current.Resources[ResourceKeys.DELETE_TIMING_NONE].ToString();
            item.Click += (subsender, sube) =>
            {
                // Zero is the value passed for the "none" option.
                SetGroupMsgServive(0);
            };
            contextMenu.Items.Add(item);
            item = new MenuItem();
            item.Header = ConstantUtil.TAB3_SPACE + Application.Current.Resources[ResourceKeys.TAIMING_60_MIN].ToString();
            item.Click += (subsender, sube) =>
            {
                SetGroupMsgServive(1800000L);
            };
            contextMenu.Items.Add(item);
            item = new MenuItem();
            item.Header = ConstantUtil.TAB3_SPACE + Application.Current.Resources[ResourceKeys.TAIMING_12_HOUR].ToString();
            item.Click += (subsender, sube) =>
            {
                // The values past this point match their labels in milliseconds; for example
                // 43200000 is 12 × 60 × 60 × 1000.
                SetGroupMsgServive(43200000L);
            };
            contextMenu.Items.Add(item);
            item = new MenuItem();
            // The leading spacing constant differs between items (TAB3_SPACE or TAB2_SPACE).
            item.Header = ConstantUtil.TAB2_SPACE + Application.Current.Resources[ResourceKeys.TAIMING_1_DAY].ToString();
            item.Click += (subsender, sube) =>
            {
                SetGroupMsgServive(86400000L);
            };
            contextMenu.Items.Add(item);
            item = new MenuItem();
            item.Header = ConstantUtil.TAB2_SPACE + Application.Current.Resources[ResourceKeys.TAIMING_3_DAYS].ToString();
            item.Click += (subsender, sube) =>
            {
                SetGroupMsgServive(259200000L);
            };
            contextMenu.Items.Add(item);
            item = new MenuItem();
            item.Header = ConstantUtil.TAB2_SPACE + Application.Current.Resources[ResourceKeys.TAIMING_1_WEEK].ToString();
            item.Click += (subsender, sube) =>
            {
                SetGroupMsgServive(604800000L);
            };
            contextMenu.Items.Add(item);
            item = new MenuItem();
            item.Header = ConstantUtil.TAB3_SPACE + Application.Current.Resources[ResourceKeys.TAIMING_15_DAYS].ToString();
            item.Click += (subsender, sube) =>
            {
                // 1296000000 is 15 × 86400000, fifteen days in milliseconds.
                SetGroupMsgServive(1296000000L);
            };
            contextMenu.Items.Add(item);
            item = new MenuItem();
            item.Header = ConstantUtil.TAB3_SPACE + Application.Current.Resources[ResourceKeys.TAIMING_1_MONTH].ToString();
            item.Click += (subsender, sube) =>
            {
                // 2592000000 is 30 × 86400000, thirty days in milliseconds, and needs the L suffix
                // because it exceeds int.MaxValue.
                SetGroupMsgServive(2592000000L);
            };
            contextMenu.Items.Add(item);
            return contextMenu;
        }

        /// <summary>
        /// Set msg survive time
        /// </summary>
        /// <param name="serviveTime"></param>
        private void SetGroupMsgServive(long serviveTime)
        {
            // Choosing the value already stored sends no request and shows no progress dialog.
            if (viewModel.Group.SendDueDate == serviveTime)
            {
                return;
            }

            AccountManager.OnRequestSuccessHandler onRequestSuccess = data =>
            {
                JsonObject response = data as JsonObject;
                // The response must be a JsonObject holding a numeric STATUS; a missing key or a
                // non-numeric value throws here, and then neither branch closes the progress
                // dialog.
                int status = int.Parse(response[ResponseKeys.STATUS].ToString());
                if (status == 1)
                {
                    // Only status 1 counts as success. The local database, the group model and the
                    // view model's displayed value are updated together, so all three keep the
                    // same value.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        CloseProgressDialog();
                        DBManager.GetInstance().UpdateGroupSendDueDate(viewModel.Group.ID, serviveTime);
                        viewModel.Group.SendDueDate = serviveTime;
                        viewModel.MsgServiveValue = serviveTime;
                        // Tells other listeners the group's due date changed, after the local copy
                        // already holds the new value.
                        MqttEvent.GetInstance().DispatchSendDuedateChange(true, viewModel.Group.ID,"");
                    });
                }
                else
                {
                    LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), string.Format(ResourceKeys.SURVIVAL_TIME_FAIL, status.ToString(), viewModel.Group.ID, serviveTime));
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        CloseProgressDialog();
                        // The failure dialog shows the server status appended to the error text,
                        // for example status 3 gives FAIL_2_ERROR followed by "3".
                        ShowServiceErrorDialog(ResourceKeys.FAIL_2_ERROR + status.ToString());
                    });
                }
            };

            // Transport-level failures log the error message in place of a status and show the
            // error text without a status suffix.
            AccountManager.OnRequestFailHandler onRequestFail = error =>
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    CloseProgressDialog();
                    LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), string.Format(ResourceKeys.SURVIVAL_TIME_FAIL, error.Message, viewModel.Group.ID, serviveTime));
                    ShowServiceErrorDialog(ResourceKeys.FAIL_2_ERROR);
                });
            };

            // The request carries the account id, the stored token, the group id, the chosen value
            // and the view model's Anonymous flag.
            AccountManager.GetInstance().SetSurvivalLimit(onRequestSuccess, onRequestFail,
                                                            DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                                                            viewModel.Group.ID, serviveTime, viewModel.Anonymous);

            // The progress dialog is opened after the request is issued, and each outcome closes
            // it through CloseProgressDialog.
            ShowProgressDialog();
        }

        /// <summary>
        /// Member can edit profile photo
        /// </summary>
        private void CanEditProfilePhoto_Click(object sender, RoutedEventArgs e)
        {
            // Each permission handler follows the same pattern: it derives a new admin level from
            // the group's current AdminLevel, a fixed position number and the bound flag, then
            // hands both to SetAdminLevel. Position 0 belongs to editing the profile photo.
            long adminLevel = CommonUtil.GetAdminLevelResult(viewModel.Group.AdminLevel, 0, viewModel.CanEditProfilePhoto);
            SetAdminLevel(adminLevel, 0);

        }

        /// <summary>
        /// Member can edit group name
        /// </summary>
        private void CanEditGroupName_Click(object sender, RoutedEventArgs e)
        {
            long adminLevel = CommonUtil.GetAdminLevelResult(viewModel.Group.AdminLevel, 1, viewModel.CanEditGroupName);
            SetAdminLevel(adminLevel, 1);

        }

        /// <summary>
        /// Member can add members
        /// </summary>
        private void CanAddMembers_Click(object sender, RoutedEventArgs e)
        {
            long adminLevel = CommonUtil.GetAdminLevelResult(viewModel.Group.AdminLevel, 2, viewModel.CanAddMembers);
            SetAdminLevel(adminLevel, 2);
        }

        /// <summary>
        /// Member can remove members
        /// </summary>
        private void CanRemoveMembers_Click(object sender, RoutedEventArgs e)
        {
            long adminLevel = CommonUtil.GetAdminLevelResult(viewModel.Group.AdminLevel, 3, viewModel.CanRemoveMembers);
            SetAdminLevel(adminLevel, 3);
        }

        /// <summary>
        /// Member can create edit posts
        /// </summary>
        private void CanCreateEditPosts_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the photo, name and member handlers, this one passes the negation of the
            // bound flag.
            long adminLevel = CommonUtil.GetAdminLevelResult(viewModel.Group.AdminLevel, 7, !viewModel.CanCreateEditPosts);
            SetAdminLevel(adminLevel, 7);
        }

        /// <summary>
        /// Member can remind others
        /// </summary>
        private void CanRemindOthers_Click(object sender, RoutedEventArgs e)
        {
            // Position 8 belongs to reminding others; the result is stored under a different local
            // name but used the same way.
            long statusCode = CommonUtil.GetAdminLevelResult(viewModel.Group.AdminLevel, 8, viewModel.CanRemindOthers);
            SetAdminLevel(statusCode, 8);
        }

        /// <summary>
        /// Member can group call
        /// </summary>
        private void CanGroupCall_Click(object sender, RoutedEventArgs e)
        {
            // Position 9 belongs to group calls, and like the posts handler it passes the negated
            // flag.
            long adminLevel = CommonUtil.GetAdminLevelResult(viewModel.Group.AdminLevel, 9, !viewModel.CanGroupCall);
            SetAdminLevel(adminLevel, 9);

        }

        /// <summary>
        /// Member can chat privately
        /// </summary>
        private void CanChatPrivately_Click(object sender, RoutedEventArgs e)
        {
            // This is business group
            if (viewModel.Group.MainChatroomId > 0)
            {
                // A group with a positive MainChatroomId cannot change private chat. The user gets
                // a message and no admin level is computed or sent.
                SingleCustomDialog errorClearMsgDialog = new SingleCustomDialog();
                errorClearMsgDialog.Title = Application.Current.Resources[ResourceKeys.FOR_BUSINESS_ACCOUNTS].ToString();
                errorClearMsgDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                errorClearMsgDialog.Text = Application.Current.Resources[ResourceKeys.ERROR_CANNOT_CHANGE_THIS].ToString();
                errorClearMsgDialog.Owner = this;
                errorClearMsgDialog.SetBtnStyle(0);
                errorClearMsgDialog.ShowDialog();

                // Inverting the flag returns it to its state before the click, so the checkbox
                // does not show a setting that was never applied.
                viewModel.CanChatPrivately = !viewModel.CanChatPrivately;

                return;
            }

            // Position 5 belongs to private chat.
            long adminLevel = CommonUtil.GetAdminLevelResult(viewModel.Group.AdminLevel, 5, viewModel.CanChatPrivately);
            SetAdminLevel(adminLevel, 5);
        }

        /// <summary>
        /// Member can create sub group
        /// </summary>
        private void CanCreateSubGroup_Click(object sender, RoutedEventArgs e)
        {
            long statusCode = CommonUtil.GetAdminLevelResult(viewModel.Group.AdminLevel, 10, viewModel.CanCreateSubGroup);
            SetAdminLevel(statusCode, 10);
        }

        /// <summary>
        /// Member can create private sub group
        /// </summary>
        private void CanCreatePrivateSubGroup_Click(object sender, RoutedEventArgs e)
        {
            // A private sub-group permission is only sent when sub-group creation is already
            // allowed.
            if (viewModel.CanCreateSubGroup)
            {
                long adminLevel = CommonUtil.GetAdminLevelResult(viewModel.Group.AdminLevel, 11, viewModel.CanCreatePrivateSubGroup);
                SetAdminLevel(adminLevel, 11);
            }
            else
            {
                SingleCustomDialog errorClearMsgDialog = new SingleCustomDialog();
                errorClearMsgDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                errorClearMsgDialog.Text = Application.Current.Resources[ResourceKeys.CHG_CREATE_2ND_GRP2].ToString();
                errorClearMsgDialog.SetBtnStyle(1);
                errorClearMsgDialog.Owner = this;
                errorClearMsgDialog.ShowDialog();

                // When sub-group creation is off, the flag is forced to false rather than
                // inverted, so this permission can never stay on by itself.
                viewModel.CanCreatePrivateSubGroup = false;
            }
        }

        /// <summary>
        /// Set wallpaper
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SelfWallPaper_Click(object sender, MouseButtonEventArgs e)
        {
            //背景画像
            List<int> background = new List<int>();
            // BackgroundDialog receives both lists and this method reads them afterward, so the
            // user's choice comes back through them: preset codes in background, a file path in
            // imagePath.
            List<String> imagePath = new List<string>();
            // Only a stored path longer than two characters is treated as a real path; otherwise
            // an empty entry is passed.
            if (viewModel.SelfChatWallPaperPath.Length > 2)
            {
                imagePath.Add(viewModel.SelfChatWallPaperPath);
            }
            else
            {
                imagePath.Add("");
            }

            BackgroundDialog backgroundDialog = new BackgroundDialog(background, imagePath, Application.Current.Resources[ResourceKeys.BG_CHAT_ROOMBG].ToString(), true);
            backgroundDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            backgroundDialog.Owner = this;
            bool result = false;
            try
            {
                // Any exception from the dialog, including a null result on the cast, is swallowed
                // and leaves result false, so nothing is changed.
                result = (bool)backgroundDialog.ShowDialog();
            }
            catch
            {

            }

            if (result == true)
            {
                if (background.Count > 0 || imagePath.Count > 0)
                {
                    string backgroundFileName = "";
                    // A non-empty imagePath takes priority over a preset code.
                    if (imagePath.Count > 0)
                    {
                        try
                        {                            
                            // The image is copied into a per-group folder under the data folder,
                            // named after the group ID. Copying with overwrite means choosing the
                            // same file name again replaces the earlier copy.
                            backgroundFileName = DataManager.GetInstance().GetFolder() + "\\" + viewModel.Group.ID.ToString();
                            if (!Directory.Exists(backgroundFileName))
                            {
                                Directory.CreateDirectory(backgroundFileName);
                            }
                            backgroundFileName = backgroundFileName + "\\" + Path.GetFileName(imagePath[0]);
                            File.Copy(imagePath[0], backgroundFileName, true);
                        }
                        catch (Exception ex)
                        {
                            LogUtil.GetInstance().Debug(typeof(MainChat), ConstantUtil.ERROR_TITLE + ex.Message);
                            // If creating the folder or copying fails, the method returns before
                            // the model, database or event are updated.
                            return;
                        }
                    }
                    else
                    {
                        // Without an image, the first preset code becomes the file name; the
                        // default code is stored as an empty string.
                        backgroundFileName = background[0].ToString();
                        if (backgroundFileName == ConstantUtil.DEFAULT_BG_CODE)
                        {
                            backgroundFileName = "";
                        }
                    }

                    viewModel.Group.BackgroundFileName = backgroundFileName;
                    //本地
                    DBManager.GetInstance().UpdateChatRoomBackground(1, viewModel.Group.ID.ToString(), backgroundFileName);
                    if (imagePath.Count > 0)
                    {
                        // The custom image path is sent as is. DeleteFolderFile then receives the
                        // folder and the newly copied file.
                        MqttEvent.GetInstance().DispatchSetSelfBG(viewModel.Group.ID, "", backgroundFileName);
                        CommonUtil.DeleteFolderFile(Path.GetDirectoryName(backgroundFileName),backgroundFileName);
                    }
                    else
                    {

                        // The default background path and the empty string both send an empty
                        // path.
                        if (backgroundFileName == ConstantUtil.PATH_DEFAULT_BACKGROUND || backgroundFileName == "")
                        {
                            MqttEvent.GetInstance().DispatchSetSelfBG(viewModel.Group.ID, "", "");
                        }
                        else
                        {
                            string paintBackgroundFileName = "";
                            try
                            {
                                // The preset code is parsed with NumberStyles.None, which accepts
                                // only digits, and used as an index into BG_LIST. A parse failure
                                // or an index out of range is swallowed and leaves the path empty,
                                // so the event below still fires with "".
                                paintBackgroundFileName = ConstantUtil.PATH_PREFIX_BACKGROUND + ConstantUtil.BG_LIST[int.Parse(backgroundFileName, NumberStyles.None)] + ".jpg";
                            }
                            catch
                            {
                            }

                            MqttEvent.GetInstance().DispatchSetSelfBG(viewModel.Group.ID, "", paintBackgroundFileName);
                        }

                    }
                    // Redraws the background with argument 0; the group wallpaper handler uses 1.
                    viewModel.PaintBackground(0);
                }
            }
        }

        /// <summary>
        /// Update link
        /// </summary>
        private void UpdateLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CustomDialog confirmDialog = new CustomDialog();
            confirmDialog.DialogMessage = Application.Current.Resources[ResourceKeys.URL_LIST_OUT_PUT_TO_QR_CODE_WINDOW].ToString();
            confirmDialog.Button1Label = Application.Current.Resources[ResourceKeys.CANCEL_3].ToString();
            confirmDialog.Button2Label = Application.Current.Resources[ResourceKeys.OK_2].ToString();
            confirmDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            confirmDialog.ResizeMode = ResizeMode.NoResize;
            confirmDialog.Owner = this;
            // Only the second button (OK) opens the QR view; Cancel just closes the confirmation.
            confirmDialog.Button2Click = (obj, ev) =>
            {
                OpenQr();
            };

            confirmDialog.ShowDialog();
        }

        /// <summary>
        /// Set group wallpaper
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GroupWallPaper_Click(object sender, MouseButtonEventArgs e)
        {
            OpenFileDialog InputOpenFileDialog = new OpenFileDialog();
            // The picker starts in the user's Pictures folder, and nothing happens unless a file
            // is chosen.
            InputOpenFileDialog.Filter = ResourceKeys.DEMO_DATA_FILTER_DESC;
            InputOpenFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (InputOpenFileDialog.ShowDialog() == true)
            {
                string backgroundFileName = "";
                try
                {
                    // The per-group folder is created before the upload starts, so the success
                    // callback can copy into it; a failure here returns without uploading.
                    backgroundFileName = DataManager.GetInstance().GetFolder() + "\\" + viewModel.Group.ID.ToString();
                    if (!Directory.Exists(backgroundFileName))
                    {
                        Directory.CreateDirectory(backgroundFileName);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(MainChat), ConstantUtil.ERROR_TITLE + ex.Message);
                    return;
                }

                OnCompleteHandler uploadOnSuccess = data =>
                {
                    // The upload result is parsed from its string form, and the server's KEY
                    // becomes both the stored background key and the local file name, for example
                    // key "abc" gives "abc.jpg" in the group folder.
                    JsonObject response = JsonNode.Parse(data.ToString()) as JsonObject;
                    string fileKey = response[ResponseKeys.KEY].ToString();
                    string thumbPath = Path.Combine(backgroundFileName, fileKey + ".jpg");
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // The database key is written before the file is copied. File.Copy without
                        // the overwrite flag throws if that file already exists.
                        DBManager.GetInstance().UpdateGroupBackgroundKey(viewModel.Group.ID, fileKey);
                        File.Copy(InputOpenFileDialog.FileName, thumbPath);
                        viewModel.Group.BackgroundKey = fileKey;
                        viewModel.PaintBackground(1);
                        // The event and the redraw both use the local copy named by the key, not
                        // the originally picked file.
                        MqttEvent.GetInstance().DispatchSetSelfBG(viewModel.Group.ID, "", thumbPath);
                        CommonUtil.DeleteFolderFile(Path.GetDirectoryName(thumbPath), thumbPath);
                    });
                };

                OnCompleteHandler uploadOnFail = data =>
                {
                    // Failure only shows a message; no local state has changed at this point
                    // because everything is updated in the success callback.
                    MessageBox.Show(Application.Current.Resources[ResourceKeys.ERROR_MSG_BACKGROUND_FAILURE].ToString());
                };

                // The upload sends the account, the token, the group id and the picked file, with
                // the two handlers and a null final argument.
                new FileManager().UploadGroupBackground(DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    viewModel.Group.ID, InputOpenFileDialog.FileName, uploadOnSuccess, uploadOnFail, null);
            }
        }
    }
}
