/*
 * Runs the admin, tag, thumbnail and share-link actions of the anonymous group settings window.
 * Each server action follows one pattern: call an AccountManager request with a success callback
 * and an error callback, show the progress dialog, and post every UI update back through
 * DispatcherUtil.BeginInvoke, closing the progress dialog on each outcome. Adding admins runs
 * GetAdminList, then the modal AddAdminDialog, then SetGroupPosition, which for group type 1
 * chains into UpdateMemberList to refresh members and broadcast a LoadGroupData message. Tag
 * selection uses the wait cursor as its busy marker instead, and it updates the tag at once,
 * undoing the change if the request fails.
 */
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Web;
using System.IO;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows.Media.Imaging;
using LorraRex.DB;
using LorraRex.DB.Data;
using System.Timers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows.Controls;
using System.Windows.Media;
using LorraRex.Api.Account;
using LorraRex.Messages;
using System.Text.RegularExpressions;
using LorraRex.Data;
using LorraRex.Mqtt.Event;
using StringResource = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views
{
    /// <summary>
    /// AnonymousSetting.xaml 的互動邏輯
    /// </summary>
    public partial class AnonymousSetting : System.Windows.Window,
        IRecipient<AnonymousSetting.AnonymousSettingAction>,
        IRecipient<EditContactWindowViewModel.EditContactWindowAction>,
        IRecipient<AnonymousEditData.AnonymousDataFeeback>
    {
        #region getdetect

        /// <summary>
        /// Asks the server for a request key that identifies the posted info, then builds a detect
        /// link from it. An actionType of 0 copies the link to the clipboard. Any other value sends
        /// the link through the forward dialog and reports any contacts that could not receive it.
        /// </summary>
        private void PostDetectInfo(int actionType, string info)
        {
            // The callbacks may run off the UI thread, so every dialog and clipboard call inside
            // them is posted through DispatcherUtil.BeginInvoke.
            AccountManager.GetInstance().PostDetectInfo(data =>
            {
                JsonObject result = data as JsonObject;

                try
                {
                    // A missing or non-numeric status throws here and lands in the catch below,
                    // which shows the same server error as a status other than 1.
                    int status = int.Parse(result[Define.STATUS].ToString());
                    if (status == 1)
                    {
                        // A response without a request key falls back to an empty string, so the
                        // link is still built, ending in the bare key name.
                        string key = CommonUtil.GetStringFromJson(result, Define.REQUEST_KEY, "");
                        DispatcherUtil.BeginInvoke(delegate
                        {
                            CloseProgressDialog();
                            // The link is built in order: the localized domain template filled
                            // with the HTTPS prefix, then the query key, then the server's detect
                            // domain, then "&", the request key name and the returned key.
                            string domain = string.Format(Application.Current.Resources[StringResource.DetectWebDomain].ToString(), Define.HTPPS) + Define.QUERY_KEY;
                            domain += ServerConstant.GetDetectWebDomain();
                            domain = domain + "&" + Define.REQUEST_KEY + key;     

                            // The clipboard branch needs no further dialog, so the progress dialog
                            // closed above is the only UI change for actionType 0.
                            if (actionType == 0)
                            {
                                System.Windows.Clipboard.SetText(domain);
                            }
                            else
                            {
                                // The list starts empty and ForwardContactDialog fills it with the
                                // contacts it could not forward to. Its count after the modal
                                // dialog returns decides whether the notice below appears.
                                List<CompoundContact> banList = new List<CompoundContact>();
                                ForwardContactDialog dialog = new ForwardContactDialog("", domain, banList, ForwardContactDialog.ForwardDataType.ScreenShot);
                                dialog.ShowDialog();
                                if (banList != null && banList.Count > 0)
                                {
                                    // Button1Close is false so the notice stays open while its
                                    // first button opens the ban list window on top of it.
                                    CustomDialog customDialog = new CustomDialog()
                                    {
                                        Title = Application.Current.Resources[StringResource.WroteOn].ToString(),
                                        DialogMessage = string.Format(Application.Current.Resources[StringResource.WriteDetectSuccessAndNoPermission].ToString(), banList.Count),
                                        Button1Label = Application.Current.Resources[StringResource.Open].ToString(),
                                        Button2Label = Application.Current.Resources[StringResource.OK].ToString(),
                                        Button1Close = false,
                                        Button1Click = delegate (object obj, RoutedEventArgs e)
                                        {
                                            BanGroupListWindow banGroupListWindow = new BanGroupListWindow(banList);
                                            // The ban list window is owned by the window found for
                                            // this one, so it opens centered on the same window
                                            // stack.
                                            banGroupListWindow.Owner = DialogUtil.FindOwnerWindow(this);
                                            banGroupListWindow.ShowDialog();
                                        },
                                        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                                        ResizeMode = ResizeMode.NoResize,
                                    };
                                    customDialog.Owner = DialogUtil.FindOwnerWindow(this);
                                    customDialog.ShowDialog();
                                }

                            }
                        }, 0);
                    }
                    else
                    {
                        // Any status other than 1 is treated as a server-side failure.
                        DispatcherUtil.BeginInvoke(delegate
                        {
                            CloseProgressDialog();
                            ShowServiceErrorDialog(Application.Current.Resources[StringResource.ServerError].ToString());
                        }, 0);

                    }
                }
                catch (Exception ex)
                {
                    // Parse or cast failures while reading the response are reported the same way
                    // as a failed status, and nothing is built.
                    DispatcherUtil.BeginInvoke(delegate
                    {
                        CloseProgressDialog();
                        ShowServiceErrorDialog(Application.Current.Resources[StringResource.ServerError].ToString());
                    }, 0);
                }

            }, error =>
            {
                // The error callback means no usable response arrived, so it shows a different
                // message from the status failures.
                DispatcherUtil.BeginInvoke(delegate
                {
                    CloseProgressDialog();
                    ShowServiceErrorDialog(Application.Current.Resources[StringResource.APINotGetResponse].ToString());

                }, 0);
            },
            DataManager.GetInstance().GetAccount(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            info);
            // The progress dialog is shown after the request is issued. Every callback path posts
            // CloseProgressDialog through the dispatcher instead of calling it directly.
            ShowProgressDialog();
        }
        /// <summary>
        /// Shows a modal, single-button notice owned by this window. It blocks input here until it
        /// is dismissed.
        /// </summary>
        private void ShowQrCodeOffDialog()
        {
            Window dialog = new SingleCustomDialog()
            {
                Title = Application.Current.Resources[StringResource.General].ToString(),
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources[StringResource.QRCodeLabel].ToString(),
            };
            dialog.Owner = this;
            dialog.ShowDialog();
        }
        #endregion

        /// <summary>
        /// Promotes chosen contacts to admin. The current admins are handed to the picker so it can
        /// treat them as already chosen.
        /// </summary>
        private void AddAdminButton_Click(object sender, RoutedEventArgs e)
        {
            List<Contact> addList = new List<Contact>();
            Dictionary<string, int> adminList = GetAdminList();

            // ShowDialog is modal, so addList is fully filled when this call returns. An empty
            // list means the user cancelled or chose nobody, and no request is sent.
            ShowAddAdminDialog(adminList, addList);

            if (addList.Count > 0)
            {
                // Level 9 is the same threshold GetAdminList uses to count a member as an admin.
                SetGroupPosition(addList, 9);
            }
        }
        /// <summary>
        /// Sends one request that sets every listed contact to the given position level in this
        /// group. The final argument tells the server whether the group type is 1.
        /// </summary>
        private void SetGroupPosition(List<Contact> addList, int position)
        {
            // Only user IDs are sent. A contact listed twice is added to the array twice.
            JsonArray uidArray = new JsonArray();
            foreach (Contact c in addList)
            {
                uidArray.Add(c.UserId);
            }

            AccountManager.GetInstance().SetMultiPositions(data =>
            {
                JsonObject result = data as JsonObject;
                try
                {
                    int status = int.Parse(result[Define.STATUS].ToString());
                    if (status == 1)
                    {
                        // For group type 1 the member list is reloaded first. UpdateMemberList
                        // closes the progress dialog once the reload finishes. Other group types
                        // close it here.
                        if (viewModel.Group.GroupType == 1)
                        {
                            UpdateMemberList();
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(delegate
                            {
                                CloseProgressDialog();
                            }, 0);
                        }

                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(delegate
                        {
                            CloseProgressDialog();
                            ShowServiceErrorDialog(Application.Current.Resources[StringResource.ServerError].ToString());

                        }, 0);

                    }
                }
                catch (Exception ex)
                {
                    DispatcherUtil.BeginInvoke(delegate
                    {
                        CloseProgressDialog();
                        ShowServiceErrorDialog(Application.Current.Resources[StringResource.ServerError].ToString());
                    }, 0);
                }

            }, error =>
            {
                DispatcherUtil.BeginInvoke(delegate
                {
                    CloseProgressDialog();
                    ShowServiceErrorDialog(Application.Current.Resources[StringResource.APINotGetResponse].ToString());

                }, 0);
            },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            viewModel.GroupId, uidArray, position, viewModel.Group.GroupType == 1);

            ShowProgressDialog();
        }

        /// <summary>
        /// Reloads the anonymous chatrooms' member lists and applies the entry for this group. It
        /// then tells the member list view to reload, so admin changes made by SetGroupPosition
        /// show up. It closes the progress dialog that SetGroupPosition opened.
        /// </summary>
        private void UpdateMemberList()
        {
            AccountManager.GetInstance().GetAnonymousChatroomsMember(ack =>
            {

                JsonObject ackJson = ack as JsonObject;
                // The status is parsed without a try block here, unlike the other callbacks in
                // this class.
                int status = int.Parse(ackJson[Define.STATUS].ToString());
                if (status == 1)
                {
                    JsonArray contentlist = ackJson[LorraRex.Util.ResKey.LIST] as JsonArray;

                    for (int i = 0; i < contentlist.Count; i++)
                    {
                        JsonObject chatroom = contentlist[i] as JsonObject;
                        long gid = long.Parse(chatroom[LorraRex.Util.Constants.ChatRoom.ID].ToString());
                        // The response can hold several chatrooms. Only the one whose ID matches
                        // this group is applied, and the loop stops at the first match.
                        if (gid != viewModel.Group.ID) continue;

                        // The member list is re-parsed from its string form to get a separate
                        // JsonArray. That array is both handed to the message manager and written
                        // to the cache below.
                        JsonArray memberList = JsonArray.Parse(chatroom[Define.MEMBER_LIST].ToString()) as JsonArray;
                        // A chatroom without a version field passes an empty string as its
                        // version.
                        string version = chatroom[Define.VERSION] == null ? "" : chatroom[Define.VERSION].ToString();
                        GetMessageManager.GetInstance().HandleGroupMemberList(gid, memberList, version, viewModel.Group.ID);

                        // Writing the new list into the cached group info lets the next
                        // GetAdminList call see the updated levels.
                        DataManager.GetInstance().GetGroupInfo(viewModel.Group.ID).MemberList = memberList.ToString();
                        break;
                    }

                    // The reload message is sent even when no chatroom matched, so the view
                    // reloads from the cached group data.
                    DispatcherUtil.BeginInvoke(delegate
                    {
                        WeakReferenceMessenger.Default.Send(new AnonymousMemberList.AnonymousMemberListAction()
                        {
                            Type = AnonymousMemberList.AnonymousMemberListActionType.LoadGroupData,
                            Param = viewModel.Group,
                        });

                        CloseProgressDialog();
                    }, 0);
                }
                else
                {
                    DispatcherUtil.BeginInvoke(delegate
                    {
                        CloseProgressDialog();
                        ShowServiceErrorDialog(Application.Current.Resources[StringResource.ServerError].ToString());
                    }, 0);
                }
            }, error =>
            {
                DispatcherUtil.BeginInvoke(delegate
                {
                    CloseProgressDialog();
                    ShowServiceErrorDialog(Application.Current.Resources[StringResource.APINotGetResponse].ToString());

                }, 0);
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), viewModel.Group.ID);

        }
        /// <summary>
        /// Builds a map of account to level for members at level 9 or higher, read from the group's
        /// cached member JSON.
        /// </summary>
        private Dictionary<string, int> GetAdminList()
        {
            Dictionary<string, int> admins = new Dictionary<string, int>();
            // Any failure, such as a member without an account key or the same account appearing
            // twice, stops the loop. The admins collected up to that point are still returned, so
            // the result can be partial.
            try
            {
                JsonArray list = CommonUtil.GetJArray(viewModel.Group.MemberList);

                for (int i = 0; i < list.Count; i++)
                {
                    JsonObject memberTemp = list[i] as JsonObject;
                    string mid = memberTemp[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();
                    // A missing level counts as 0. Otherwise the JSON node is cast to int, which
                    // throws for values that are not numbers.
                    int role = (int)(memberTemp[Define.LEVEL] == null ? 0 : memberTemp[Define.LEVEL]);
                    if (role >= 9)
                    {
                        admins.Add(mid, role);
                    }
                }
            }
            catch (Exception e)
            {
            }
            return admins;
        }
        private void ShowAddAdminDialog(Dictionary<string, int> adminList, List<Contact> addList)
        {
            AddAdminDialog addAdminWindow = new AddAdminDialog(adminList, addList, viewModel.Group, "");
            addAdminWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            addAdminWindow.Owner = this;
            addAdminWindow.ShowDialog();
        }

        /// <summary>
        /// Picks the group thumbnail in one of three ways. An HTTPS value is loaded from the
        /// download domain, and an existing local path is read from disk. Otherwise it returns null
        /// after setting a default color and text on the view model.
        /// </summary>
        private BitmapImage SetThumbPic()
        {
            if (viewModel.GroupThumb != null && viewModel.GroupThumb.StartsWith(Define.HTPPS))
            {
                BitmapImage imgSource = new BitmapImage();
                try
                {
                    imgSource.BeginInit();
                    imgSource.CacheOption = BitmapCacheOption.OnLoad;
                    // The thumbnail value is appended to the download domain prefix, not used as a
                    // standalone URI.
                    imgSource.UriSource = new Uri(Define.USER_PIC_DOWNLOAD_DOMAIN + viewModel.GroupThumb);
                    imgSource.EndInit();
                    // The image is cached under the raw thumbnail string, so later lookups must
                    // use the same string.
                    DataManager.GetInstance().AddImage(viewModel.GroupThumb, imgSource);
                }
                catch (Exception ex)
                {

                }
                // The image is returned even if BeginInit or EndInit threw, because the catch
                // above is empty.
                return imgSource;
            }
            else if (viewModel.GroupThumb != null && File.Exists(viewModel.GroupThumb))
            {
                BitmapImage imgSource = new BitmapImage();
                try
                {
                    // CacheOption is OnLoad so EndInit decodes the whole stream before the using
                    // block closes it. Without it, the image would read from a closed stream
                    // later.
                    using (var stream = File.OpenRead(viewModel.GroupThumb))
                    {
                        imgSource.BeginInit();
                        imgSource.StreamSource = stream;
                        imgSource.CacheOption = BitmapCacheOption.OnLoad;
                        imgSource.EndInit();
                    }
                    DataManager.GetInstance().AddImage(viewModel.GroupThumb, imgSource);
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(AnonymousSetting), "SetThumbPic Error " + e.Message);
                    // An unreadable local thumbnail is deleted and null is returned. On the next
                    // call the path no longer exists, so the default-avatar branch runs.
                    DeleteFile(viewModel.GroupThumb);
                    return null;
                }
                return imgSource;
            }
            else
            {
                // The default color is derived from the group ID, so the same group always gets
                // the same background.
                var bgColor = ImageUtil.getAvatarBGColor(viewModel.Group.ID);
                viewModel.DefaultThumbColor = System.Windows.Media.Color.FromArgb(bgColor.A, bgColor.R, bgColor.G, bgColor.B);
                // Takes at most the first two characters of the name: "Team" gives "Te", "A" gives
                // "A". An empty name gives an empty string.
                viewModel.DefaultThumbText = viewModel.Group.GroupName.Substring(0, Math.Min(viewModel.Group.GroupName.Length, 2));
                return null;
            }
        }
        /// <summary>
        /// Deletes the file and swallows any failure, such as a missing file or a locked file.
        /// </summary>
        private void DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Lets the window be dragged by its grid with the left button. DragMove throws when the
        /// left button is not pressed, and that exception is swallowed.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception e1)
            {
            }
        }

        private void ClearSearchText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            viewModel.SearchText = "";
        }

        /// <summary>
        /// Splits a millisecond span into whole days, hours and minutes by repeated division and
        /// subtraction. Any leftover under one minute is dropped. For example, 2 × DAY_MILLISECO +
        /// 3 × HOUR_MILLIS + 5 × MIN_MILLIS + a remainder smaller than MIN_MILLIS gives day 2, hour
        /// 3, min 5.
        /// </summary>
        private void CustomTimeTrans(long customTime, out int day, out int hour, out int min)
        {
            day = (int)(customTime / Define.DAY_MILLISECO);
            customTime = customTime - (day * Define.DAY_MILLISECO);
            hour = (int)(customTime / Define.HOUR_MILLIS);
            customTime = customTime - (hour * Define.HOUR_MILLIS);
            min = (int)(customTime / Define.MIN_MILLIS);
        }

        /// <summary>
        /// Adds this group to the clicked tag. The wait cursor marks a request in flight, and every
        /// callback path clears it.
        /// </summary>
        private void Select_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A second click during a pending request is swallowed. This keeps two requests from
            // adding the group and raising MemberCount twice.
            if (Mouse.OverrideCursor == Cursors.Wait)
            {
                e.Handled = true;
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;

            // The sender must be the tag's Image, with a TagData as its DataContext.
            TagData tagData = (sender as Image).DataContext as TagData;
            // The tag is marked as selected and MemberCount is raised before the server answers.
            // Every failure path below reverses both changes.
            tagData.IsSelected = true;

            List<long> gidList = new List<long>();
            List<int> typeList = new List<int>();

            // The request carries one group ID paired with type 2, and the two lists are matched
            // by index.
            gidList.Add(viewModel.Group.ID);
            typeList.Add(2);
            tagData.MemberCount++;
            AccountManager.GetInstance().AddTagContact(delegate (object? data)
            {
                try
                {
                    JsonObject result = data as JsonObject;
                    int status = int.Parse(result[Define.STATUS].ToString());
                    if (status == 1)
                    {
                        DispatcherUtil.BeginInvoke(delegate
                        {
                            // The cursor is reset only if it is still the wait cursor, so a cursor
                            // set by other code is left alone.
                            if (Mouse.OverrideCursor == Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                            }
                            // The local database is synced with the incremented count. If this
                            // fails, the window is closed after the error is shown, so a tag list
                            // that no longer matches the server is not kept on screen.
                            if (DBManager.GetInstance().SyncTagMember(tagData.TagId, tagData.TagName, viewModel.Group, tagData.MemberCount, 1) == false)
                            {
                                ShowServiceErrorDialog(Application.Current.Resources[StringResource.DataBaseError].ToString());
                                instance.Close();
                            }
                            else
                            {
                                // Other views are notified that this group now belongs to the tag.
                                // The final true is the same flag used for adding here.
                                MqttEvent.GetInstance().DispatchTagChange(MqttEvent.MqttEventFrom.GroupSetting, tagData, viewModel.Group, true);
                            }
                        }, 0);
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(delegate
                        {
                            if (Mouse.OverrideCursor == Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                            }
                            LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), string.Format(Application.Current.Resources[StringResource.AddTagContactResultLog].ToString(), status.ToString(), tagData.TagId, viewModel.Group.ID));
                            // The status code is appended to the error text so the failing status
                            // is visible to the user.
                            ShowServiceErrorDialog(Application.Current.Resources[StringResource.ServerError].ToString() + status.ToString());
                            // Undoes the early update from the click handler, so the tag shows
                            // unselected and its count drops back.
                            tagData.IsSelected = false;
                            tagData.MemberCount--;
                        }, 0);
                    }
                }
                catch (Exception ex)
                {
                    DispatcherUtil.BeginInvoke(delegate
                    {
                        if (Mouse.OverrideCursor == Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                        }
                        // The exception message is logged in the place where the status is logged
                        // in the branch above.
                        LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), string.Format(Application.Current.Resources[StringResource.AddTagContactResultLog].ToString(), ex.Message, tagData.TagId, viewModel.Group.ID));
                        ShowServiceErrorDialog(Application.Current.Resources[StringResource.ServerError].ToString());
                        tagData.IsSelected = false;
                        tagData.MemberCount--;
                    }, 0);
                }
            }, delegate (Exception? error)
            {
                DispatcherUtil.BeginInvoke(delegate
                {
                    if (Mouse.OverrideCursor == Cursors.Wait)
                    {
                        Mouse.OverrideCursor = null;
                    }
                    // The request-level error is logged and undone the same way as a failed
                    // status.
                    LogUtil.GetInstance().Error(typeof(ContactBroadcastTagWindow), string.Format(Application.Current.Resources[StringResource.AddTagContactResultLog].ToString(), error.Message, tagData.TagId, viewModel.Group.ID));
                    ShowServiceErrorDialog(Application.Current.Resources[StringResource.ServerError].ToString());
                    tagData.IsSelected = false;
                    tagData.MemberCount--;
                }, 0);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), tagData.TagId, gidList, typeList);
        }
    }
}
