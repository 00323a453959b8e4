/*
 * Backs a WPF group-settings window: it limits calendar pickers to whole months, keeps the
 * window's group data current from MQTT events, and manages the sub-group tab. The handlers all
 * read and write the shared viewModel, and UI changes are queued onto the dispatcher through
 * DispatcherUtil.BeginInvoke. Photo, member-count, "me" and favorite events patch the matching
 * group or sub-group in place. Selecting the SubGroup tab calls LoadSubGroupData at most once a
 * minute. That method fetches the main chatroom's sub-groups, turns the response into
 * SimpleSubGroup rows plus a MainGroup entry, and re-applies sorting and grouping to the new
 * collection.
 */
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using static LorraRex.Mqtt.Event.MqttEvent;
using I18N = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views
{
    /// <summary>
    /// AnonymousSetting.xaml 的互動邏輯
    /// </summary>
    public partial class AnonymousSetting : Window,
        IRecipient<AnonymousSetting.AnonymousSettingAction>,
        IRecipient<EditContactWindowViewModel.EditContactWindowAction>,
        IRecipient<AnonymousEditData.AnonymousDataFeeback>
    {
        /// <summary>
        /// 設定 Calendar 可選範圍
        /// </summary>
        /// <param name="calendar"></param>
        /// <param name="start">true : 限制開始時間 false : 限制結束時間</param>
        /// <param name="limit"></param>
        /// <param name="limitType">Y:year,M:month,D:day, default month </param>
        private void SetCalendarLimit(Calendar calendar, bool start, int limit, string limitType = "M")
        {
            // Takes the limit date from TimeUtil.SetDateLimit and widens it to a whole month. The
            // calendar can show the full month, but days on the far side of the limit are blacked
            // out. When start is true it sets the lower bound, otherwise the upper bound.
            DateTime dt = TimeUtil.SetDateLimit(limit, limitType);
            if (start)
            {
                // If the limit falls on the first of the month, no earlier day needs blocking, and
                // the range below would run from day 1 to day 0.
                if (dt.Day != 1)
                {
                    // Example: a limit of the 15th blacks out the 1st through the 14th, and the
                    // month still opens on the 1st.
                    calendar.BlackoutDates.Add(new CalendarDateRange(new DateTime(dt.Year, dt.Month, 1), new DateTime(dt.Year, dt.Month, dt.Day - 1)));
                }
                calendar.DisplayDateStart = new DateTime(dt.Year, dt.Month, 1);
            }
            else
            {
                // DaysInMonth covers 28, 29, 30 or 31 days, so endOfMonth is always a valid date,
                // including in February of a leap year.
                int monthDays = DateTime.DaysInMonth(dt.Year, dt.Month);
                DateTime endOfMonth = new DateTime(dt.Year, dt.Month, monthDays);
                if (dt.Day != monthDays)
                {
                    // Example: in a 30-day month with a limit of the 20th, the 21st through the
                    // 30th are blacked out.
                    calendar.BlackoutDates.Add(new CalendarDateRange(dt.AddDays(1), endOfMonth));
                }
                calendar.DisplayDateEnd = endOfMonth;
            }
        }

        /// <summary>
        /// Refreshes the window's group avatar when a photo-change event names this window's group.
        /// Events for users, other groups or background images are ignored.
        /// </summary>
        private void OnUserPhotoChanged(string account, string photokey, bool isGroup, bool isBackgroundKey)
        {
            if (isGroup)
            {
                // Compares as strings because the event carries the group id in account as text.
                if(viewModel.GroupId.ToString() == account)
                {
                    if (isBackgroundKey)
                    {
                        return;
                    }
                    // An empty photo key leaves vThumbPath as "". File.Exists then returns false,
                    // so the default avatar is shown.
                    string userFolderPath = DataManager.GetInstance().GetFolder() + ConstantUtil.FOLDER_PATH_GROUP + account;
                    string vThumbPath = "";
                    if (!ProfileHandler.IsEmptyPhotoKey(photokey))
                    {
                        vThumbPath = Path.Combine(userFolderPath, photokey + ConstantUtil.FILE_NAME_THUMB);
                    }

                    // The file check and all view-model updates run on the dispatcher, because
                    // this handler is invoked from event handling.
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        if (File.Exists(vThumbPath))
                        {
                            // Copies the new path into the Group model, the bound GroupThumb, the
                            // rendered bitmap and GroupData, so each view of the avatar shows the
                            // same file.
                            viewModel.Group.ThumbPath = vThumbPath;
                            viewModel.GroupThumb = viewModel.Group.ThumbPath;
                            viewModel.ThumbBmp = SetThumbPic();
                            GroupData.SetThumbPath(viewModel.Group.ThumbPath);
                            GroupData.ResetThumbData(photokey);
                        }
                        else
                        {
                            viewModel.GroupThumb = "";
                            // With no thumbnail, the fallback avatar uses a colour derived from
                            // the group id, converted from System.Drawing to WPF colour channels.
                            // The text is at most the first two characters of the group name, so a
                            // one-letter name gives one character.
                            System.Drawing.Color color = ImageUtil.getAvatarBGColor(viewModel.Group.ID);
                            viewModel.DefaultThumbColor = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
                            viewModel.DefaultThumbText = viewModel.Group.GroupName.Substring(0, Math.Min(viewModel.Group.GroupName.Length, 2));
                            viewModel.ThumbBmp = null;
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Scans the id map for this window's group and acts only on the first match. For that
        /// group it compares the member list's row count with Group.MemberCount and asks the member
        /// list to reload when they differ.
        /// </summary>
        private void OnGroupTitleChanged(Dictionary<long, string> titleMap)
        { 
            foreach (KeyValuePair<long, string> pairs in titleMap)
            {
                if (viewModel.Group.ID == pairs.Key)
                {
                    // Admins and non-admins see different member-list controls, so the count is
                    // read from whichever list is in use.
                    int vCount = 0;
                    if(viewModel.Admin) vCount = GroupList.GetListCount();
                    else vCount = GroupListNoPermission.GetListCount();

                    // A count of 0 means the list is not loaded yet, so no reload is requested
                    // then. Example: 12 rows shown against a MemberCount of 13 triggers a reload.
                    if (vCount > 0 && vCount != viewModel.Group.MemberCount)
                    {
                        viewModel.MemberCount = viewModel.Group.MemberCount;
                        
                        // The message type decides whether the member list reloads with admin
                        // permissions or without them.
                        if(viewModel.Admin)
                            WeakReferenceMessenger.Default.Send(new AnonymousMemberList.AnonymousMemberListAction()
                            {
                                Type = AnonymousMemberList.AnonymousMemberListActionType.LoadGroupData,
                                Param = viewModel.Group
                            });
                        else
                            WeakReferenceMessenger.Default.Send(new AnonymousMemberList.AnonymousMemberListAction()
                            {
                                Type = AnonymousMemberList.AnonymousMemberListActionType.LoadGroupDataNoPermission,
                                Param = viewModel.Group
                            });
                    }
                    return;
                }
            }
        }


        /// <summary>
        /// Handles group-change events only for this window's group when its GroupType is 1 and the
        /// action is ChangeMe. It re-reads the user's own panel content from the stored group info.
        /// </summary>
        private void OnGroupChange(MqttEventFrom from, MqttActionType action, long groupId)
        {
            if (viewModel.Group.ID == groupId && viewModel.Group.GroupType == 1)
            {
                if (action == MqttActionType.ChangeMe)
                {
                    try
                    {
                        // The stored Me string is parsed as JSON. A parse failure or a non-object
                        // result lands in the catch below and is logged, not thrown.
                        JsonObject myObj = JsonNode.Parse(DataManager.GetInstance().GetGroupInfo(groupId).Me) as JsonObject;
                        string vContent = CommonUtil.GetStringFromJson(myObj, UserData.EditPanelKey, "");
                        // An empty value from the JSON leaves the panel unchanged.
                        if(vContent != "")
                        {
                            // When the user is not editing, the content is replaced only if it
                            // differs. During an edit only the original content is updated, so the
                            // user's unsaved text is not overwritten.
                            if (!UserData.IsEditing())
                            {
                                if(vContent != UserData.GetContent())
                                    UserData.SetContent(vContent);
                            }
                            else
                            {
                                UserData.SetOriContent(vContent);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(AnonymousSetting), "[OnGroupChange] parse me error  " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Handles only favorite changes, which arrive as a GroupInfo and a bool. Other change
        /// types pass through the switch with no effect.
        /// </summary>
        private void OnContactChange(MqttEventFrom from, MqttContactChangeType type, object param1, object param2)
        {
            switch (type)
            {
                case MqttContactChangeType.Favorite:
                    {
                        // Favorite flags live on the loaded sub-group rows, so nothing is updated
                        // before the list has entries.
                        if (viewModel.SubGroupList != null && viewModel.SubGroupList.Count>0)
                        {
                            if (param1 is DB.Data.GroupInfo && param2 is bool)
                            {
                                DB.Data.GroupInfo vGroup = param1 as DB.Data.GroupInfo;
                                bool vIsFav = (bool)param2;
                                // The main group is checked first and returns on a match.
                                // Otherwise the first sub-group row with the same id is updated
                                // and the loop stops.
                                if(viewModel.MainGroup != null && viewModel.MainGroup.ID == vGroup.ID)
                                {
                                    viewModel.MainGroup.IsFavorite = vIsFav;
                                    return;
                                }
                                foreach (SimpleSubGroup group in viewModel.SubGroupList)
                                {
                                    if(group.ID == vGroup.ID)
                                    {
                                        group.IsFavorite = vIsFav;
                                        break;
                                    }
                                }
                            }
                        }
                        break;
                    }
            }
        }

        #region SubGroup
        /// <summary>
        /// Opens the create-group dialog if the user may create a sub-group, otherwise shows a
        /// notice that admin rights are needed.
        /// </summary>
        private void btn_create_subgroup_Click(object sender, RoutedEventArgs e)
        {
            bool vCanCreate = false;
            // Permission comes from the loaded MainGroup entry when there is one. Otherwise, when
            // this group is itself a main chatroom (MainChatroomId 0), it comes from DataManager's
            // admin check. A sub-group with no loaded MainGroup starts as false.
            if (viewModel.MainGroup != null)
            {
                vCanCreate = viewModel.MainGroup.IsAdmin;
            }
            else if (viewModel.Group.MainChatroomId == 0)
            {
                vCanCreate = DataManager.GetInstance().CheckIsSelfAdmin(viewModel.Group);
            }
            
            // The CanCreateSubGroup flag on the view model grants permission even when the admin
            // checks fail.
            if (vCanCreate || viewModel.CanCreateSubGroup)
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    // The new group is created under the main chatroom: the window's own id when
                    // it is the main one, else its MainChatroomId.
                    CreateAllTypeGroupWindow window = new CreateAllTypeGroupWindow(ConstantUtil.GROUP_TYPE.Common, null, viewModel.Group.MainChatroomId == 0? viewModel.Group.ID : viewModel.Group.MainChatroomId);
                    window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    window.Owner = this;
                    window.ShowDialog();
                }));
            }
            else
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    SingleCustomDialog dialog = new SingleCustomDialog
                    {
                        Title = Application.Current.Resources[I18N.Common_Notice].ToString(),
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Text = Application.Current.Resources[I18N.Setting_NeedAdminRights].ToString(),
                    };
                    dialog.Owner = this;
                    // The dialog is modal and owned by this window, so it stays centred over it.
                    dialog.SetBtnStyle(0);
                    dialog.ShowDialog();
                }));
            }
        }

        /// <summary>
        /// Switches the sub-group list into selection mode. LoadSubGroupData sets
        /// SubGroupSelectMode back to false after a successful load.
        /// </summary>
        private void btn_edit_subgroup_Click(object sender, RoutedEventArgs e)
        {
            viewModel.SubGroupSelectMode = true;
        }
        #endregion

        #region Tab search
        /// <summary>
        /// Pressing Enter in a focused box that holds text clears the bound search text.
        /// </summary>
        private void textSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                IInputElement element = FocusManager.GetFocusedElement(this);
                // The focused element is cast to TextBox, so this branch expects the focused
                // element to be a TextBox.
                if (element != null && element.IsKeyboardFocused && (element as TextBox).Text != "")
                {
                    viewModel.SearchText = "";
                }
            }
        }

        /// <summary>
        /// Loads sub-group data when the SubGroup tab becomes the selected one. Items that are not
        /// a TabItem fail the cast and are skipped.
        /// </summary>
        private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (var item in e.AddedItems)
            {
                var tab = item as TabItem;
                if (tab != null && tab.IsSelected)
                {
                    switch (tab.Name)
                    {
                        // LastGetSubGroupTime is 0 until the first successful load, so the first
                        // visit always loads. After that, a visit within 60,000 ms of the last
                        // success returns without calling the server.
                        case "SubGroup":
                            //每分鐘最多取一次
                            if (viewModel.LastGetSubGroupTime > 0 && TimeUtil.GetCurrentMilliseconds() - viewModel.LastGetSubGroupTime < 1000 * 60)
                            {
                                return;
                            }
                            LoadSubGroupData();
                            break;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Asks the server for the sub-chatroom list of the main chatroom, using the account and
        /// the stored API token. It uses MainChatroomId when the group has one, else the window's
        /// own GroupId. Results are applied on the dispatcher.
        /// </summary>
        private void LoadSubGroupData()
        {
            AccountManager.GetInstance().GetSubChatroom(
                   data =>
                   {
                       JsonObject response = data as JsonObject;

                       // The status field is parsed with int.Parse. Statuses other than 1, 1201
                       // and 1206 match no case, so the callback does nothing for them.
                       int status = int.Parse(response[ConstantUtil.STATUS].ToString());
                       switch (status)
                       {
                           case 1:
                               // The throttle timestamp is set as soon as a success status
                               // arrives, before the UI update runs.
                               viewModel.LastGetSubGroupTime = TimeUtil.GetCurrentMilliseconds();
                               DispatcherUtil.BeginInvoke(new Action(() =>
                               {
                                   CloseProgressDialog();
                                   viewModel.SubGroupSelectMode = false;
                                   // Both the main-group fields and the arrays are read from the
                                   // CONTENT object. GroupArray and LBArray are both read under
                                   // the GROUPS key.
                                   JsonObject mainObj = CommonUtil.GetJsonObjectFromJson(response, ConstantUtil.CONTENT);
                                   JsonObject dataObj = CommonUtil.GetJsonObjectFromJson(response, ConstantUtil.CONTENT);
                                   JsonArray GroupArray = CommonUtil.GetJArrayFromJson(dataObj, ConstantUtil.GROUPS);
                                   JsonArray LBArray = CommonUtil.GetJArrayFromJson(dataObj, ConstantUtil.GROUPS);
                                   JsonArray OWArray = CommonUtil.GetJArrayFromJson(dataObj, ConstantUtil.OWNERS);
                                   // If every array is empty, the list is cleared and MainGroup is
                                   // set to null, so the tab shows no sub-groups and no main
                                   // entry.
                                   if (!(GroupArray.Count <= 0 && LBArray.Count <= 0) || OWArray.Count >0)
                                   {
                                       // A first-time collection gets its sort and grouping set up
                                       // here. An existing collection is only cleared.
                                       if(viewModel.SubGroupList == null)
                                       {
                                           viewModel.SubGroupList = new ObservableCollection<SimpleSubGroup>();
                                           ClearSortSubGroupList();
                                           SortSubGroupList();
                                       }
                                       else viewModel.SubGroupList.Clear();
                                   }
                                   else
                                   {
                                       viewModel.SubGroupList?.Clear();
                                       viewModel.MainGroup = null;
                                       return;
                                   }
                                   // Rows are collected into a plain list first, then published as
                                   // one collection, so the bound view is not refreshed once per
                                   // row.
                                   List<SimpleSubGroup> vList = new List<SimpleSubGroup>();


                                   // Entries from GroupArray get category 1. Their favorite flag
                                   // comes from the locally stored group info, and their invite
                                   // flag comes from the JSON.
                                   for (int i = 0; i < GroupArray.Count; i++)
                                   {
                                       JsonObject obj = GroupArray[i] as JsonObject;
                                       long groupId = CommonUtil.GetLongFromJson(obj, ConstantUtil.GROUP_ID, 0);
                                       bool vFav = DataManager.GetInstance().GetGroupInfo(groupId).Favorite;
                                       vList.Add(new SimpleSubGroup(
                                          groupId,
                                          CommonUtil.GetIntFromJson(obj, ConstantUtil.GROUP_TYPE_KEY, 0),
                                          CommonUtil.GetStringFromJson(obj, ConstantUtil.GROUP_NAME, ""),
                                          CommonUtil.GetStringFromJson(obj, ConstantUtil.MESSAGE_LAST_MESSAGE_ID, ""),
                                          CommonUtil.GetIntFromJson(obj, ConstantUtil.MESSAGE_LAST_MESSAGE_ID, 0) == 9,
                                          true,
                                          CommonUtil.GetBoolFromJson(obj, ConstantUtil.GROUP_INVITE, false),
                                          vFav,
                                          1,
                                          CommonUtil.GetIntFromJson(obj, ConstantUtil.HAS_PERMISSION, 0) == 1
                                          ));
                                   }
                                   // Entries from LBArray get category 2, with invite and favorite
                                   // always false.
                                   for (int i = 0; i < LBArray.Count; i++)
                                   {
                                       JsonObject obj = LBArray[i] as JsonObject;
                                       vList.Add(new SimpleSubGroup(
                                         CommonUtil.GetLongFromJson(obj, ConstantUtil.GROUP_ID, 0),
                                         CommonUtil.GetIntFromJson(obj, ConstantUtil.GROUP_TYPE_KEY, 0),
                                         CommonUtil.GetStringFromJson(obj, ConstantUtil.GROUP_NAME, ""),
                                         CommonUtil.GetStringFromJson(obj, ConstantUtil.MESSAGE_LAST_MESSAGE_ID, ""),
                                         CommonUtil.GetIntFromJson(obj, ConstantUtil.MESSAGE_LAST_MESSAGE_ID, 0) == 9,
                                         false,
                                         false,  //lb 不行邀人
                                         false,
                                         2,
                                         CommonUtil.GetIntFromJson(obj, ConstantUtil.HAS_PERMISSION, 0) == 1
                                         ));
                                   }
                                   // Owner entries get category 3, with invite always true and
                                   // favorite false.
                                   for (int i = 0; i < OWArray.Count; i++)
                                   {
                                       JsonObject obj = OWArray[i] as JsonObject;
                                       vList.Add(new SimpleSubGroup(
                                         CommonUtil.GetLongFromJson(obj, ConstantUtil.GROUP_ID, 0),
                                         CommonUtil.GetIntFromJson(obj, ConstantUtil.GROUP_TYPE_KEY, 0),
                                         CommonUtil.GetStringFromJson(obj, ConstantUtil.GROUP_NAME, ""),
                                         CommonUtil.GetStringFromJson(obj, ConstantUtil.MESSAGE_LAST_MESSAGE_ID, ""),
                                         CommonUtil.GetIntFromJson(obj, ConstantUtil.MESSAGE_LAST_MESSAGE_ID, 0) == 9,
                                         false,
                                         true,  
                                         false,
                                         3,
                                         CommonUtil.GetIntFromJson(obj, ConstantUtil.HAS_PERMISSION, 0) == 1
                                         ));
                                   }
                                   // Each entry's numeric category (0 for the main group, then 1
                                   // to 3) is passed to SimpleSubGroup, which can order and group
                                   // rows by it.
                                   if (vList.Count > 0)
                                   {
                                       // A new collection gets a new default view, so
                                       // SortSubGroupList must run again for the sort and group
                                       // descriptions to apply.
                                       viewModel.SubGroupList = new ObservableCollection<SimpleSubGroup>(vList);
                                       SortSubGroupList();
                                       bool mainFav = false;
                                       // When this window's group is the main chatroom, its own
                                       // Favorite flag is used. Otherwise the main group's id is
                                       // read from the response and looked up locally, and a
                                       // failed lookup leaves mainFav false.
                                       if (viewModel.Group.MainChatroomId == 0)
                                       {
                                           mainFav = viewModel.Group.Favorite;
                                       }
                                       else
                                       {
                                           long vMainId = CommonUtil.GetLongFromJson(mainObj, ConstantUtil.GROUP_ID, 0);
                                           try
                                           {
                                               mainFav = DataManager.GetInstance().GetGroupInfo(vMainId).Favorite;
                                           }
                                           catch
                                           {
                                           }
                                       }
                                       // The main entry is built from the CONTENT object with
                                       // category 0 and the same field mapping as the group rows.
                                       viewModel.MainGroup = new SimpleSubGroup(
                                     CommonUtil.GetLongFromJson(mainObj, ConstantUtil.GROUP_ID, 0),
                                     CommonUtil.GetIntFromJson(mainObj, ConstantUtil.GROUP_TYPE_KEY, 0),
                                     CommonUtil.GetStringFromJson(mainObj, ConstantUtil.GROUP_NAME, ""),
                                     CommonUtil.GetStringFromJson(mainObj, ConstantUtil.MESSAGE_LAST_MESSAGE_ID, ""),
                                     CommonUtil.GetIntFromJson(mainObj, ConstantUtil.MESSAGE_LAST_MESSAGE_ID, 0) == 9,
                                     true,
                                     CommonUtil.GetBoolFromJson(mainObj, ConstantUtil.GROUP_INVITE, false),
                                     mainFav,
                                     0,
                                     CommonUtil.GetIntFromJson(mainObj, ConstantUtil.HAS_PERMISSION, 0) == 1
                                     );
                                   }
                                   else
                                   {
                                       // No rows were built, so the list that was cleared or
                                       // created above stays empty.
                                       viewModel.SubGroupList.Clear();
                                   }
                               }));
                               break;
                           // Both 1201 and 1206 log the failing status with the group id, close
                           // the progress dialog and show the server error code to the user.
                           case 1201:
                               LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), string.Format(ConstantUtil.MSG_REQ_GROUP_DATA_FAIL, status.ToString(), viewModel.Group.ID));
                               DispatcherUtil.BeginInvoke(new Action(() =>
                               {
                                   CloseProgressDialog();
                                   ShowServiceErrorDialog(I18N.Server_Error_Code + status.ToString() + I18N.Server_Error_Code_End);
                               }));
                               break;

                           case 1206:
                               LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), string.Format(ConstantUtil.MSG_REQ_GROUP_DATA_FAIL, status.ToString(), viewModel.Group.ID));
                               DispatcherUtil.BeginInvoke(new Action(() =>
                               {
                                   CloseProgressDialog();
                                   ShowServiceErrorDialog(I18N.Server_Error_Code + status.ToString() + I18N.Server_Error_Code_End);
                               }));
                               break;
                       }
                   },
                   error =>
                   {
                       // The transport-error callback closes the progress dialog, logs the
                       // exception message and shows a generic error dialog.
                       DispatcherUtil.BeginInvoke(new Action(() =>
                       {
                           CloseProgressDialog();
                           LogUtil.GetInstance().Error(typeof(ArchivedCardsWindow), string.Format(ConstantUtil.MSG_REQ_GROUP_DATA_FAIL, error.Message, viewModel.Group.ID));
                           ShowServiceErrorDialog(I18N.Common_Error);
                       }));
                   },
                   DataManager.GetInstance().GetAccount(),
                   DataManager.GetInstance().GetSetting(SettingKeys.ApiJwtTokenV4), viewModel.Group.MainChatroomId > 0 ? viewModel.Group.MainChatroomId : viewModel.GroupId
               );
        }

        /// <summary>
        /// Adds the window's sort and group descriptions to the default view of the current
        /// SubGroupList. Descriptions are added, not replaced, so each new collection needs exactly
        /// one call.
        /// </summary>
        private void SortSubGroupList()
        {
            (CollectionViewSource.GetDefaultView(viewModel.SubGroupList) as ListCollectionView).SortDescriptions.Add(sortDescription);
            (CollectionViewSource.GetDefaultView(viewModel.SubGroupList) as ListCollectionView).GroupDescriptions.Add(groupDescription);
        }
    }
}
