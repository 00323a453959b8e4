/*
 * Loads two lists of blocked items for the blocked-list settings screen: blocked groups come from
 * an account request, and blocked contacts come from the local database. The constructor starts
 * both loads unless fake is set. Each item in either list passes through SetThumb, which uses or
 * downloads a cached photo file under a per-chatroom folder, or otherwise asks ImageUtil for a
 * generated photo. The NoBlocked flags record, for binding, whether each list came back empty.
 */
using LorraRex.Api.Account;
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Media;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    internal class SettingBlockedListViewModel : BindableBase
    {
        private bool adminMembers = false;
        /// <summary>
        /// Both flags start true, so each list counts as empty until a load finds items.
        /// </summary>
        private bool noBlocked_Contact = true;
        private bool noBlocked_Group = true;
        /// <summary>
        /// Passing fake as true skips both loads, leaving both lists null and both NoBlocked flags
        /// true.
        /// </summary>
        public SettingBlockedListViewModel(bool fake = false)
        {
            if (!fake)
            {
                GetGroupBlockedList();
                GetContactBlockedList();
            }
        }

        private void GetGroupBlockedList()
        {
            // Sends the stored account and token. The error callback does nothing, so a failed
            // request leaves the group list and its flag unchanged.
            AccountManager.GetInstance().GetBlockChatrooms(
                (data) =>
                {
                    JsonObject response = (data) as JsonObject;
                    // Only a SUCCESS status builds a list. Any other code is logged together with
                    // the whole response.
                    int result = int.Parse(response[Constants.STATUS].ToString());
                    switch (result)
                    {
                        case (int)Constants.HttpResponseCode.SUCCESS:
                            // The items are built on a thread-pool thread. The finished collection
                            // is assigned in one step through ListGroupBlocked, so its change
                            // notification is raised from that pool thread.
                            ThreadPool.QueueUserWorkItem(t =>
                            {
                                JsonArray items = (response[Constants.CHATROOMS]) as JsonArray;
                                var ListResult = new ObservableCollection<Blocked>();
                                for (int i = 0; i < items.Count; i++)
                                {
                                    JsonObject item = (items[i]) as JsonObject;
                                    Blocked blocked = new Blocked();
                                    blocked.ChatroomId = item[Constants.MqttMessage.CHATROOM_ID].ToString();
                                    blocked.Title = item.GetStringFromJson(Constants.KEY_TITLE, "");
                                    // A missing member count becomes 0, and the filter below then
                                    // drops that entry.
                                    blocked.MemberCount = int.Parse(item[Constants.ChatRoom.MEMBER_COUNT] != null ? item[Constants.ChatRoom.MEMBER_COUNT].ToString() : "0");
                                    blocked.PhotoKey = item[DBSchema.GROUP_INFO_PHOTO_KEY] != null ? item[DBSchema.GROUP_INFO_PHOTO_KEY].ToString() : null;
                                    // The default thumbnail text is the first two characters of
                                    // the title, e.g. "Ab" from "Abc". A shorter title is used
                                    // whole, and an empty title gives empty text.
                                    blocked.DefaultThumbText = blocked.Title.Substring(0,
                                                Math.Min(blocked.Title.Length, 2));
                                    // The avatar background is derived from the chatroom id, so
                                    // ChatroomId must parse as a long. The System.Drawing colour
                                    // is then copied channel by channel into a WPF colour.
                                    System.Drawing.Color bgColor = (ImageUtil.getAvatarBGColor(long.Parse(blocked.ChatroomId)));
                                    blocked.DefaultThumbColor = System.Windows.Media.Color.FromArgb(bgColor.A, bgColor.R, bgColor.G, bgColor.B);
                                    blocked.IsGroup = true;
                                    SetThumb(blocked);
                                    blocked.IsTalleraOfficial = ConstantUtil.IDENTITY_ICON.None;
                                    // Only groups with at least one member are listed.
                                    if (blocked.MemberCount > 0)
                                    {
                                        ListResult.Add(blocked);
                                    }
                                }
                                if (ListResult != null)
                                {
                                    ListGroupBlocked = ListResult;
                                    // The flag follows the count: three groups give false, and no
                                    // groups give true.
                                    if (ListGroupBlocked.Count > 0)
                                    {
                                        NoBlocked_Group = false;
                                    }
                                    else
                                    {
                                        NoBlocked_Group = true;
                                    }
                                }
                                else
                                {
                                    NoBlocked_Group = true;
                                }
                            });
                            break;
                        default:
                            LogUtil.GetInstance().Debug(typeof(DB.Data.Blocked), "ERROR Get SettingBlockedListViewModel: " + response.ToRelaxedJson());
                            break;
                    }
                },
                (error) =>
                {
                }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }
        /// <summary>
        /// The loaders replace this collection as a whole rather than editing it. The setter
        /// notifies only when a different instance is assigned.
        /// </summary>
        private ObservableCollection<Blocked> listGroupBlocked;
        public ObservableCollection<Blocked> ListGroupBlocked
        {
            get { return listGroupBlocked; }
            set
            {
                if (listGroupBlocked != value)
                {
                    listGroupBlocked = value;
                    OnPropertyChanged("ListGroupBlocked");
                }
            }
        }

        private ObservableCollection<Blocked> listContactBlocked;
        public ObservableCollection<Blocked> ListContactBlocked
        {
            get { return listContactBlocked; }
            set
            {
                if (listContactBlocked != value)
                {
                    listContactBlocked = value;
                    OnPropertyChanged("ListContactBlocked");
                }
            }
        }

        /// <summary>
        /// Runs synchronously in the constructor. It reads blocked contacts from the local
        /// database, sets each item's thumbnail, and then updates NoBlocked_Contact. A null result
        /// leaves the flag true. An exception is logged with its stack trace and leaves the
        /// remaining assignments undone.
        /// </summary>
        private void GetContactBlockedList()
        {
            try
            {
                ObservableCollection<Blocked> ListResult = new ObservableCollection<Blocked>();
                ListResult = DBManager.GetInstance().GetBlockContactList();
                if (ListResult != null)
                {
                    foreach (var item in ListResult)
                    {
                        SetThumb(item);
                    }
                }
                ListContactBlocked = ListResult;
                if (ListContactBlocked != null)
                {
                    if (ListContactBlocked.Count > 0)
                    {
                        NoBlocked_Contact = false;
                    }
                    else
                    {
                        NoBlocked_Contact = true;
                    }
                }
                else
                {
                    NoBlocked_Contact = true;
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(SettingBlockedListViewModel), e.StackTrace);
            }
        }

        /// <summary>
        /// Sets ThumbBmp for one item. A cache path is built only when PhotoKey is set (not null,
        /// empty or "0"), PhotoKey is a plain file name, and ChatroomId is either empty or a plain
        /// file name.
        /// </summary>
        public void SetThumb(Blocked blocked)
        {
            string thumPath = "";
            if (!(blocked.PhotoKey == null || blocked.PhotoKey == "" || blocked.PhotoKey == "0")
                && (string.IsNullOrEmpty(blocked.ChatroomId) || IsPlainFileName(blocked.ChatroomId))
                && IsPlainFileName(blocked.PhotoKey))
            {
                // The photo is cached as folder\ChatroomId\PhotoKey.png, e.g. chatroom "42" with
                // key "k1" gives folder\42\k1.png. The folder is created on first use.
                string thisFolder = DataManager.GetInstance().GetFolder() + @"\" + blocked.ChatroomId;
                if (!Directory.Exists(thisFolder))
                {
                    Directory.CreateDirectory(thisFolder);
                }
                thumPath = Path.Combine(thisFolder, blocked.PhotoKey + ".png");
                // A download is attempted only when the file does not exist yet. DownloadThumb
                // returns either the path or an empty string.
                if (!ProfileHandler.IsEmptyPhotoKey(blocked.PhotoKey) && !File.Exists(thumPath))
                {
                    thumPath = DownloadThumb(blocked.PhotoKey, thumPath);
                }
            }
            string setThumb = "";
            // A non-null path that starts with "C:" or a backslash is accepted without checking
            // that the file exists. Any other path must exist. An empty path fails all three tests
            // and yields an empty ThumbBmp.
            if (!(thumPath == null) && (thumPath.StartsWith(@"C:")
                                            || thumPath.StartsWith(@"\")
                                            || File.Exists(thumPath)))
            {
                setThumb = thumPath;
            }
            else
            {
                setThumb = "";
            }
            blocked.ThumbBmp = setThumb;
            // With no photo path, ImageUtil is asked for a generated group or contact photo built
            // from DisplayName and ChatroomId.
            if (blocked.ThumbBmp == "")
            {
                if(blocked.IsGroup)
                    ImageUtil.getGroupPhoto(blocked.DisplayName, blocked.ChatroomId, 11f);
                else
                    ImageUtil.getPhoto(blocked.DisplayName, blocked.ChatroomId);
            }
        }

        /// <summary>
        /// Accepts a name that is non-empty, is not . or .., and contains none of the platform's
        /// invalid file-name characters. For example, "12345" passes but "a\b" fails.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name != "." && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Bindable flag with change notification. Nothing in this class assigns it.
        /// </summary>
        public bool AdminMenbers
        {
            get => adminMembers;
            set
            {
                if (adminMembers != value)
                {
                    adminMembers = value;

                    OnPropertyChanged("AdminMenbers");
                }
            }
        }
        /// <summary>
        /// Marks thumbPath as an in-progress download, asks FileManager to fetch the portrait for
        /// photoKey into that path, then unmarks it. The method returns thumbPath only if the
        /// success callback has run by the time DownloadPortrait returns. Error and
        /// database-failure callbacks, and any exception, all leave an empty string.
        /// </summary>
        public string DownloadThumb(string photoKey, string thumbPath)
        {
            FileManager manager = new FileManager();
            string thumb = "";
            try
            {
                DataManager.GetInstance().AddDownlaodImage(thumbPath);
                manager.DownloadPortrait(DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                                                            thumbPath, photoKey,
                                                            (obj) =>
                                                            {
                                                                thumb = thumbPath;
                                                            },
                                                            (error) => { },
                                                            (dbfail) => { },
                                                            null, true);
            }
            catch (Exception)
            {
            }
            // Sits outside the try, so the path is unmarked even after an exception has been
            // swallowed.
            DataManager.GetInstance().RemoveDownlaodImage(thumbPath);
            return thumb;
        }

        /// <summary>
        /// True when the contact list is null or empty. The setter raises a notification only when
        /// the value changes.
        /// </summary>
        public bool NoBlocked_Contact
        {
            get => noBlocked_Contact;
            set
            {
                if (noBlocked_Contact != value)
                {
                    noBlocked_Contact = value;
                    OnPropertyChanged("NoBlocked_Contact");
                }
            }
        }

        /// <summary>
        /// True when no group with members was loaded. The setter raises a notification only when
        /// the value changes.
        /// </summary>
        public bool NoBlocked_Group
        {
            get => noBlocked_Group;
            set
            {
                if (noBlocked_Group != value)
                {
                    noBlocked_Group = value;
                    OnPropertyChanged("NoBlocked_Group");
                }
            }
        }
    }
}
