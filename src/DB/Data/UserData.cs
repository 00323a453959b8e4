/*
 * Holds one user's identity and display state, and raises PropertyChanged whenever a wrapped
 * property really changes so bound views can refresh. The JSON and value constructors fill the
 * identity fields, set RoomId, then call SetThumbAndName, which works out a thumbnail path and
 * display name from the current account, stored settings and the room. The copy constructor copies
 * every value instead, including the derived ones. UserId, RoomId and Photokey are plain fields,
 * so writing them raises no event.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Nodes;
using LorraRex.Data;
using LorraRex.Util;

namespace LorraRex.DB.Data
{
    public class UserData :  INotifyPropertyChanged
    {
        /// <summary>
        /// Raises PropertyChanged with the given name, and does nothing when no handler is
        /// attached.
        /// </summary>
        protected void NotifyPropertyChanged(string propName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        
        private int zindex = 0;
        public long UserId = 0;
        public string RoomId = "";

        private string userName = "";
        private string displayName = "";
        private string thumbPath = "";
        private bool lastOne = false;
        public string Photokey = "";
        private int intParam1 = 0;
        private bool boolParam1 = false;

        public UserData(JsonObject jsonObject, string roomId)
        {
            // Any exception from parsing or from SetThumbAndName is caught and dropped, so the
            // object keeps whatever fields were assigned before the throw.
            try {
                UserId = CommonUtil.GetLongFromJson(jsonObject, "userId");
                UserName = CommonUtil.GetStringFromJson(jsonObject, "uid");
                DisplayName = CommonUtil.GetStringFromJson(jsonObject, "display");
                // Photokey comes from the same "uid" key as UserName.
                Photokey = CommonUtil.GetStringFromJson(jsonObject, "uid");
                // RoomId must be set before SetThumbAndName, which parses it.
                RoomId = roomId;
                SetThumbAndName();
            }
            catch (Exception ex) { }
        }

        public UserData(long userId, string userName, string displayname, string photokey, string roomId)
        {
            try {
                UserId = userId;
                UserName = userName;
                DisplayName = displayname;
                Photokey = photokey;
                RoomId = roomId;
                SetThumbAndName();
            }
            catch (Exception ex) { }
        }


        /// <summary>
        /// Copies ThumbPath and DisplayName as they are rather than recomputing them, so the copy
        /// matches its source even if settings have changed since; a null source throws inside the
        /// try and leaves a default object.
        /// </summary>
        public UserData(UserData data)
        {
            try {
                UserId = data.UserId;
                UserName = data.UserName;
                DisplayName = data.DisplayName;
                Photokey = data.Photokey;
                RoomId = data.RoomId;
                ThumbPath = data.ThumbPath;
                ZIndex = data.ZIndex;
                BoolParam1 = data.BoolParam1;
                IntParam1 = data.IntParam1;
                LastOne = data.LastOne;
            } catch { }
        }
        /// <summary>
        /// Each wrapped setter compares against the stored value and notifies only on a real
        /// change, so assigning the same value again raises no event.
        /// </summary>
        public string UserName
        {
            get { return this.userName; }
            set
            {
                if (this.userName != value)
                {
                    this.userName = value;
                    this.NotifyPropertyChanged("UserName");
                }
            }
        }

        public string DisplayName
        {
            get { return this.displayName; }
            set
            {
                if (this.displayName != value)
                {
                    this.displayName = value;
                    this.NotifyPropertyChanged("DisplayName");
                }
            }
        }

        public string ThumbPath
        {
            get { return this.thumbPath; }
            set
            {
                if (this.thumbPath != value)
                {
                    this.thumbPath = value;
                    this.NotifyPropertyChanged("ThumbPath");
                }
            }
        }
        public int ZIndex
        {
            get { return this.zindex; }
            set
            {
                if (this.zindex != value)
                {
                    this.zindex = value;
                    this.NotifyPropertyChanged("ZIndex");
                }
            }
        }
        public bool LastOne
        {
            get { return this.lastOne; }
            set
            {
                if (this.lastOne != value)
                {
                    this.lastOne = value;
                    this.NotifyPropertyChanged("LastOne");
                }
            }
        }
        public int IntParam1
        {
            get { return this.intParam1; }
            set
            {
                if (this.intParam1 != value)
                {
                    this.intParam1 = value;
                    this.NotifyPropertyChanged("ThumbPath");
                }
            }
        }

        public bool BoolParam1
        {
            get { return this.boolParam1; }
            set
            {
                if (this.boolParam1 != value)
                {
                    this.boolParam1 = value;
                    this.NotifyPropertyChanged("BoolParam1");
                }
            }
        }

        /// <summary>
        /// Rebuilds ThumbPath and, when a name is found, DisplayName from the current UserName,
        /// Photokey and RoomId.
        /// </summary>
        public void SetThumbAndName()
        {
            string displayName = "";

            // The signed-in account uses its own portrait and nickname settings instead of
            // Photokey and the room lookup.
            if (UserName == DataManager.GetInstance().GetAccount())
            {
                string portrait = DBManager.GetInstance().GetSetting(SettingKeys.PortraitKey);
                if (portrait != string.Empty)
                {
                    // For example, with folder F, account bob and portrait p1, ThumbPath becomes
                    // F/bob combined with p1.jpg.
                    string filePath = DataManager.GetInstance().GetFolder() + "/" + DataManager.GetInstance().GetAccount();
                    ThumbPath = System.IO.Path.Combine(filePath, portrait + ".jpg");
                }
                displayName = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
            }
            else
            {
                // A RoomId containing "A_" passes -1; otherwise it must parse as a long, so "42"
                // gives 42, while "" or other text throws FormatException, which only the
                // constructors catch.
                displayName = CommonUtil.GetDisplayNameFromAccountName(UserName, RoomId.Contains("A_") ? -1 : long.Parse(RoomId));

                // With an empty Photokey, ThumbPath keeps its previous value.
                if (Photokey != string.Empty)
                {
                    string filePath = DataManager.GetInstance().GetFolder() + "/" + UserName;
                    ThumbPath = System.IO.Path.Combine(filePath, Photokey + ".jpg");
                }
            }

            // An empty result leaves the existing DisplayName, such as the one read from JSON, in
            // place.
            if (displayName != "")
            {
                DisplayName = displayName;
            }
        }

        public override string ToString()
        {
            // Gives, for example, "user=Alice=>True" for DisplayName Alice with BoolParam1 set.
            return "user=" + DisplayName + "=>" + BoolParam1.ToString();
        }
    }
}
