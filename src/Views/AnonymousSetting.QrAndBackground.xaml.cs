/*
 * Handles the QR-code, invite, permission, message-lifetime and background actions of a group
 * settings window. Each action sends an AccountManager request with a success callback and a
 * failure callback. Those callbacks do their UI work through DispatcherUtil.BeginInvoke, which
 * keeps window and view-model changes on the dispatcher. The code shares the viewModel (Admin,
 * Anonymous, Group and the Can* flags) and the progressDialog field. Most actions start their
 * request first and then open the modal progress dialog, and each callback path closes it. A
 * background change runs as a chain: presigned link, then upload, then room-setting edit.
 */
using LorraRex.Api.Account;
using LorraRex.Api.Net;
using LorraRex.DB;
using LorraRex.Data;
using LorraRex.Messages;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.IO;
using LorraRex.Api;
using System.Net;
using LorraRex.Mqtt.Event;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Interop;
using System.Windows.Controls.Ribbon;
using Group = System.Windows.Controls.GroupBox;
using TextBox = System.Windows.Controls.TextBox;
using System.Windows.Media.Animation;
using System.Text.Json;
using GROUP_TYPE = LorraRex.Util.ConstantUtil.GroupType;

namespace LorraRex.Views
{
    /// <summary>
    /// AnonymousSetting.xaml 的互動邏輯
    /// </summary>
    public partial class AnonymousSetting : Window, IRecipient<AnonymousSetting.AnonymousSettingAction>, IRecipient<EditContactWindowViewModel.EditContactWindowAction>, IRecipient<AnonymousEditData.AnonymousDataFeeback>
    {

        /// <summary>
        /// Creates or fetches the group's QR code. Anonymous rooms use PostAnonymousQRCode and only
        /// turn CanQr on. Other groups use PostQrcodeChatroom, read the returned token and open a
        /// QRCodeWindow. Non-admins get a no-permission dialog, and no request is sent.
        /// </summary>
        private void OpenQr()
        {
            // The permission check comes before any request, so a non-admin never reaches
            // ShowProgressDialog at the end.
            if (!this.viewModel.Admin)
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    SingleCustomDialog dialog = new SingleCustomDialog()
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Text = Application.Current.Resources["NoPermission"].ToString()
                    };
                    dialog.SetBtnStyle(SingleCustomDialog.BtnStyle.CONFIRM);
                    dialog.Owner = this;
                    dialog.ShowDialog();
                });

                return;
            }
            if (this.viewModel.Anonymous)
            {
                AccountManager.GetInstance().PostAnonymousQRCode(data =>
                {
                    JsonObject json = data as JsonObject;
                    int status = int.Parse(json[Constants.STATUS].ToString());
                    if (status == (int)LorraRex.Util.Constants.HttpResponseCode.SUCCESS)
                    {
                        // Refreshes the stored chatroom data for this group after the server
                        // accepts the request, before the UI is updated.
                        GetMessageManager.GetInstance().GetChatroomData(this.viewModel.Group.ID.ToString());
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            this.CloseProgressDialog();
                            this.viewModel.CanQr = true;
                            this.Activate();

                        });
                    }
                    else
                    {
                        // A reply that is not SUCCESS is logged in full, but the user only sees
                        // the generic request-error dialog.
                        LogUtil.GetInstance().Debug(typeof(AnonymousSetting), "GetAnonymousQRCode Status: " + json.ToRelaxedJson());
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            this.CloseProgressDialog();
                            this.ShowServiceErrorDialog(Properties.Resources.request_error);
                        });
                    }

                }, ee =>
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        this.CloseProgressDialog();
                        this.ShowServiceErrorDialog(Properties.Resources.request_error);
                    });
                }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), this.viewModel.Group.ID);
            }

            else
            {
                AccountManager.GetInstance().PostQrcodeChatroom(data =>
                {
                    JsonObject json = data as JsonObject;
                    int status = int.Parse(json[Constants.STATUS].ToString());
                    if (status == (int)LorraRex.Util.Constants.HttpResponseCode.SUCCESS)
                    {
                        GetMessageManager.GetInstance().GetChatroomData(this.viewModel.Group.ID.ToString());
                        // The token sits inside the "chatrooms" object of the reply.
                        // GetStringFromJson falls back to "" when the key is absent, so
                        // QRCodeWindow still gets a string.
                        JsonObject chatrooms = CommonUtil.GetJsonObjectFromJson(json, Constants.CHATROOMS);
                        String token = CommonUtil.GetStringFromJson(chatrooms, LorraRex.Util.Constants.QRCODE_TOKEN, "");
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            this.CloseProgressDialog();
                            this.viewModel.CanQr = true;
                            this.Activate();

                            // GetInstance may return null, which the null-conditional Show allows
                            // for.
                            QRCodeWindow qrCodeWindow = QRCodeWindow.GetInstance(this.viewModel.Group, token);
                            qrCodeWindow?.Show();
                        });
                    }
                    else
                    {
                        LogUtil.GetInstance().Debug(typeof(AnonymousSetting), "GetQrcodeChatroom Status: " + json.ToRelaxedJson());
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            this.CloseProgressDialog();
                            this.ShowServiceErrorDialog(Properties.Resources.request_error);
                        });
                    }

                }, ee =>
                {
                    // Only an HTTP 403 gets its own dialog (no permission). Every other failure,
                    // including a non-WebException error, falls through to the generic
                    // request-error dialog.
                    int httpStatus = NetUtil.GetInstance().GetHttpStatus(ee as WebException);
                    if (httpStatus == (int)System.Net.HttpStatusCode.Forbidden)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            this.CloseProgressDialog();
                            SingleCustomDialog dialog = new SingleCustomDialog()
                            {
                                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                Text = Application.Current.Resources["NoPermission"].ToString()
                            };
                            dialog.SetBtnStyle(SingleCustomDialog.BtnStyle.CONFIRM);
                            dialog.Owner = this;
                            dialog.ShowDialog();
                        });
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            this.CloseProgressDialog();
                            this.ShowServiceErrorDialog(Properties.Resources.request_error);
                        });
                    }
                }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), this.viewModel.Group.ID, this.viewModel.Group.MainChatroomId > 0);
            }

            // Opened after the request is sent, because ShowProgressDialog blocks in a modal loop
            // until a callback closes it.
            this.ShowProgressDialog();
        }

        /// <summary>
        /// Sends a new admin level for the group. On success it writes the level to the view model,
        /// the cached group info and the database, then runs follow-up work chosen by
        /// adminLevelType. On failure it calls UndoAdminLevel to flip the matching view-model flag
        /// back, and shows an error that includes the status code.
        /// </summary>
        private void SetAdminLevel(long adminLevel, int adminLevelType)
        {
            AccountManager.GetInstance().SetAdminLevel(data =>
            {
                JsonObject json = data as JsonObject;
                int status = int.Parse(json[Constants.STATUS].ToString());
                if (status == (int)LorraRex.Util.Constants.HttpResponseCode.SUCCESS)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        this.CloseProgressDialog();

                        // Memory, cache and DB are all updated only after the server confirms, so
                        // a failed request leaves every copy unchanged.
                        this.viewModel.Group.AdminLevel = adminLevel;
                        DataManager.GetInstance().GetGroupInfo(this.viewModel.Group.ID).AdminLevel = adminLevel;
                        DBManager.GetInstance().UpdateGroupAdminLevel(this.viewModel.Group.ID, adminLevel);
                        switch (adminLevelType)
                        {
                            case 7:
                            case 9:
                                // Types 7 and 9 also send a chatroom function-control event for
                                // this group.
                                MqttEvent.GetInstance().DispatchChatroomFunctionControl(this.viewModel.Group.ID);
                                break;
                            case 4:
                                // Type 4 flips CanQr here on success.
                                this.viewModel.CanQr = !this.viewModel.CanQr;
                                break;
                            case 10:
                            case 11:
                                // When a public sub-group can no longer be created but private
                                // sub-groups still can, private creation is switched off too.
                                // GetAdminLevelResult derives the new level from the level just
                                // saved. The nested call with type 11 then ends: on its own
                                // success CanCreatePrivateSubGroup is already false, so this
                                // branch is skipped.
                                if (!this.viewModel.CanCreateSubGroup && this.viewModel.CanCreatePrivateSubGroup)//公群不能開啟代表子群也不能開啟私群
                                {
                                    this.viewModel.CanCreatePrivateSubGroup = false;
                                    adminLevel = CommonUtil.GetAdminLevelResult(this.viewModel.Group.AdminLevel, (int)AccountManager.TYPE.CREATE_PRIVATE_SUB_GROUP, false);
                                    SetAdminLevel(adminLevel, 11);
                                }
                                break;
                        }
                    });
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AnonymousSetting), "SetAdminLevel Status: " + json.ToRelaxedJson());
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        this.CloseProgressDialog();
                        this.UndoAdminLevel(adminLevelType);
                        // The status number is appended to the message, so server error codes can
                        // be told apart.
                        this.ShowServiceErrorDialog(Properties.Resources.request_error + status.ToString());
                    });
                }

            }, error =>
            {
                LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), string.Format("SetAdminLevel Exception: {0}, chatroomId {1}, adminLevel: {2}, groupType: {3}", error.Message, this.viewModel.Group.ID, adminLevel, this.viewModel.Group.GroupType));
                DispatcherUtil.BeginInvoke(() =>
                {
                    this.CloseProgressDialog();
                    this.UndoAdminLevel(adminLevelType);
                    this.ShowServiceErrorDialog(Properties.Resources.request_error);
                });
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), this.viewModel.Group.ID, adminLevel, this.viewModel.Group.GroupType == (int)GROUP_TYPE.GROUP);
            this.ShowProgressDialog();
        }

        /// <summary>
        /// Reverts one view-model flag after a failed SetAdminLevel by negating it, which assumes
        /// the flag was flipped before the request. Each type maps to exactly one flag. An
        /// adminLevelType with no matching case changes nothing.
        /// </summary>
        private void UndoAdminLevel(int adminLevelType)
        {
            switch (adminLevelType)
            {
                case (int)AccountManager.TYPE.EDIT_AVATAR:
                    this.viewModel.CanEditProfilePhoto = !this.viewModel.CanEditProfilePhoto;
                    break;
                case (int)AccountManager.TYPE.EDIT_NAME:
                    this.viewModel.CanEditGroupName = !this.viewModel.CanEditGroupName;
                    break;
                case (int)AccountManager.TYPE.ADD_MEMBER:
                    this.viewModel.CanAddMembers = !this.viewModel.CanAddMembers;
                    break;
                case (int)AccountManager.TYPE.KICKOUT:
                    this.viewModel.CanRemoveMembers = !this.viewModel.CanRemoveMembers;
                    break;
                case (int)AccountManager.TYPE.POST_ANNOUNCEMENT:
                    this.viewModel.CanCreateEditPosts = !this.viewModel.CanCreateEditPosts;
                    break;
                case (int)AccountManager.TYPE.MENTION_USER:
                    this.viewModel.CanRemindOthers = !this.viewModel.CanRemindOthers;
                    break;
                case (int)AccountManager.TYPE.GROUP_CALL:
                    this.viewModel.CanGroupCall = !this.viewModel.CanGroupCall;
                    break;
                case (int)AccountManager.TYPE.PRIVATE_CHAT:
                    this.viewModel.CanChatPrivately = !this.viewModel.CanChatPrivately;
                    break;
                case (int)AccountManager.TYPE.CREATE_SUB_GROUP:
                    this.viewModel.CanCreateSubGroup = !this.viewModel.CanCreateSubGroup;
                    break;
                case (int)AccountManager.TYPE.CREATE_PRIVATE_SUB_GROUP:
                    this.viewModel.CanCreatePrivateSubGroup = !this.viewModel.CanCreatePrivateSubGroup;
                    break;
                // Type 4 negates CanQr, the same flag the SetAdminLevel success branch flips for
                // type 4.
                case 4:
                    this.viewModel.CanQr = !this.viewModel.CanQr;
                    break;
            }
        }

        /// <summary>
        /// Opens a modal progress dialog owned by this window only when the field is null, so
        /// overlapping requests do not stack a second dialog. ShowDialog does not return until the
        /// dialog closes, so callers send their request before calling this.
        /// </summary>
        private void ShowProgressDialog()
        {
            if (this.progressDialog == null)
            {
                this.progressDialog = new ProgressDialog()
                {
                    Owner = this
                };
                this.progressDialog.ShowDialog();
            }
        }

        /// <summary>
        /// First step of a background change: it asks for presigned upload data, then passes the
        /// first result entry to UploadImage. The progress dialog stays open through the whole
        /// chain and is closed by whichever step ends it.
        /// </summary>
        private void GetPresignedLink(String filePath)
        {
            AccountManager.GetInstance().GetAnonymousPresignedLink(data =>
            {
                JsonObject json = data as JsonObject;
                // The try also covers UploadImage's synchronous part. A missing or non-numeric
                // status, a missing result array or an empty one all become the request-error
                // dialog instead of an unhandled exception.
                try
                {
                    int status = int.Parse(json[Constants.STATUS].ToString());
                    if (status == (int)LorraRex.Util.Constants.HttpResponseCode.SUCCESS)
                    {
                        JsonArray jArray = json[Constants.RESULT] as JsonArray;
                        this.UploadImage(jArray, filePath);
                    }
                    else //SOMETHING WRONG
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            this.CloseProgressDialog();
                            this.ShowServiceErrorDialog(Properties.Resources.request_error);
                        });
                    }

                }
                catch (Exception)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        this.CloseProgressDialog();
                        this.ShowServiceErrorDialog(Properties.Resources.request_error);
                    });
                }

            }, ee =>
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    this.CloseProgressDialog();
                    this.ShowServiceErrorDialog(Properties.Resources.request_error);
                });
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), 1, "");
            this.ShowProgressDialog();
        }

        /// <summary>
        /// Uploads the chosen file using the form fields of the first presigned entry. The upload
        /// URL comes from ServerConstant, not from the response. On success the entry's key field
        /// names the stored object, and that key is handed to EditAnonymousBackground.
        /// </summary>
        private void UploadImage(JsonArray jArray, String filePath)
        {
            JsonObject jObj = jArray[0] as JsonObject;
            string url = ServerConstant.GetPresignedUrl();
            JsonObject fields = CommonUtil.GetJsonObjectFromJson(jObj, Constants.FIELDS);
            string fileName = System.IO.Path.GetFileName(filePath);
            new FileManager().UploadFileByPresignedLink(url, fields, filePath, fileName,
                result =>
                {
                    try
                    {
                        // If the fields have no key, ToString on null throws. The catch logs it,
                        // closes the progress dialog and shows the error.
                        String key = fields[Constants.KEY].ToString();
                        this.EditAnonymousBackground(key);
                    }
                    catch (Exception e)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            LogUtil.GetInstance().Debug(typeof(AnonymousSetting), "UploadFileByPresignedLink: " + e.Message);
                            this.CloseProgressDialog();
                            this.ShowServiceErrorDialog(Properties.Resources.request_error);
                        });
                    }
                }, result =>
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        this.CloseProgressDialog();
                        this.ShowServiceErrorDialog(Properties.Resources.request_error);
                    });
                }, null);
        }

        /// <summary>
        /// Last step of the background chain, which also serves the reset handler. It sends a
        /// room-setting edit for this group whose final argument is the uploaded object key.
        /// Success only closes the progress dialog; no local state is changed here.
        /// </summary>
        private void EditAnonymousBackground(String key)
        {
            AccountManager.GetInstance().AnonymousRoomEditRoomSetting(data =>
            {
                JsonObject json = data as JsonObject;
                int status = int.Parse(json[Constants.STATUS].ToString());
                if (status == (int)LorraRex.Util.Constants.HttpResponseCode.SUCCESS)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        this.CloseProgressDialog();
                    });
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AnonymousSetting), "AnonymousRoomEditRoomSetting Status: " + json.ToRelaxedJson());
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        this.CloseProgressDialog();
                        this.ShowServiceErrorDialog(Properties.Resources.request_error);
                    });
                }

            }, error =>
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    this.CloseProgressDialog();
                    this.ShowServiceErrorDialog(Properties.Resources.request_error);
                });
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), this.viewModel.Group.ID, "", null, null, -1, key);
        }

        /// <summary>
        /// Opens a file picker filtered to jpg, png or all files. Only FileName, the first selected
        /// path, starts the upload chain. Cancelling sends nothing.
        /// </summary>
        private void SetBackground_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Multiselect = true;
            openFileDialog.Filter = "jpg files (*.jpg)|*.jpg|png files (*.png)|*.png|All files|*.*";
            if (openFileDialog.ShowDialog() == true)
            {
                this.GetPresignedLink(openFileDialog.FileName);
            }

        }

        /// <summary>
        /// Sends the room-setting edit with an empty key in place of an uploaded one. The progress
        /// dialog is shown afterwards because it blocks until the edit callbacks close it.
        /// </summary>
        private void RestBackground_MouseLeftButtonDown2(object sender, MouseButtonEventArgs e)
        {
            this.EditAnonymousBackground("");
            this.ShowProgressDialog();
        }

        /// <summary>
        /// Changes how long messages are kept in this group, from the combo box selection.
        /// Non-admins are ignored.
        /// </summary>
        private void MsgServiveComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this.viewModel.Admin)
            {
                return;
            }
            var comboBox = sender as ComboBox;
            // Unboxing requires SelectedValue to be a boxed long; a null or differently typed
            // value throws here.
            long limit = (long)comboBox.SelectedValue;
            // No request is sent when the selection equals the group's current SendDueDate, for
            // example when the box is set to the value already in force.
            if (this.viewModel.Group.SendDueDate == limit)
            {
                return;
            }
            AccountManager.GetInstance().SetSurvivalLimit(data =>
            {
                JsonObject json = data as JsonObject;
                int status = int.Parse(json[Constants.STATUS].ToString());
                if (status == (int)LorraRex.Util.Constants.HttpResponseCode.SUCCESS)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // On success the DB row, the in-memory group and an MQTT due-date change
                        // event are updated in that order, all on the dispatcher. No progress
                        // dialog is used for this request.
                        DBManager.GetInstance().UpdateGroupSendDueDate(this.viewModel.Group.ID, limit);
                        this.viewModel.Group.SendDueDate = limit;
                        MqttEvent.GetInstance().DispatchSendDuedateChange(true, this.viewModel.Group.ID, "");
                    });
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AnonymousSetting), "SetSurvivalLimit Status: " + json.ToRelaxedJson());
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        this.ShowServiceErrorDialog(Properties.Resources.request_error);
                    });
                }

            }, error =>
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    this.ShowServiceErrorDialog(Properties.Resources.request_error);
                });
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), this.viewModel.Group.ID, limit, true);
        }

        /// <summary>
        /// Anonymous groups invite by sharing a QR invite link. Every other group type opens the
        /// add-member window, queued through the dispatcher.
        /// </summary>
        private void InviteButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.viewModel.Group.GroupType == (int)GROUP_TYPE.ANONYMOUS)
            {
                this.GetQRCodeToken((int)LorraRex.Util.ConstantUtil.QR_CODE_TYPE.GROUP_INVITE);
            }
            else
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    this.ShowAddMemberWindow(this.viewModel.Group);
                });
            }
        }

        /// <summary>
        /// Shows the add-member dialog modally and centred on this window. It returns only after
        /// that dialog closes.
        /// </summary>
        private void ShowAddMemberWindow(DB.Data.GroupInfo groupInfo)
        {
            AddGroupMemberWindow addMembersWindow = new AddGroupMemberWindow(groupInfo)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            addMembersWindow.Owner = this;
            addMembersWindow.ShowDialog();
        }

        /// <summary>
        /// Fetches this group's chatroom record to read its QR code token, then builds and posts
        /// invite content tagged with actionType.
        /// </summary>
        private void GetQRCodeToken(int actionType)
        {
            AccountManager am = AccountManager.GetInstance();
            AccountManager.OnRequestSuccessHandler rhd = data =>
            {
                JsonObject json = data as JsonObject;
                int status = int.Parse(json[Constants.STATUS].ToString());
                if (status == (int)LorraRex.Util.Constants.HttpResponseCode.SUCCESS)
                {
                    // Only the first entry of the "chatrooms" array is read. A missing array or an
                    // empty one throws inside this callback.
                    JsonObject jobj = (json[Constants.CHATROOMS] as JsonArray)[0] as JsonObject;
                    String qrcodeToken = jobj[Constants.QRCODE_TOKEN] == null ? "" : jobj[Constants.QRCODE_TOKEN].ToString();
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // An empty token gets the QR-code-off dialog instead of an invite. With a
                        // token, the header and template resources are each formatted with the app
                        // name and combined with the token into the shared invite content.
                        if (qrcodeToken == "")
                        {
                            this.ShowQrCodeOffDialog();
                        }
                        else
                        {
                            this.PostDetectInfo(actionType, CommonUtil.GetGroupInviteContent(qrcodeToken,
                                string.Format(Application.Current.Resources[LorraRex.Util.ResourceKeys.ACTIVITY_SHARE_CONTENT_HEADER].ToString(), LorraRex.Util.ConstantUtil.AppName),
                                string.Format(Application.Current.Resources[LorraRex.Util.ResourceKeys.ACTIVITY_SHARE_CONTENT_TEMPLATE].ToString(), LorraRex.Util.ConstantUtil.AppName)));
                        }
                    });

                }
                else if (status == 3 || status == 4)
                {
                    LogUtil.GetInstance().Debug(typeof(GetMessageManager), "pullChatroomFail" + json.ToRelaxedJson());
                }
            };
            AccountManager.OnRequestFailHandler rh = error =>
            {
            };
            am.GetChatrooms(rhd, rh, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), this.viewModel.Group.ID.ToString());
        }
    }
}
