/*
 * Describes a member a card is assigned to, built either from board JSON or from plain values. It
 * can replace its name and picture with those of the local contact when one is known. Only
 * ThumbPath raises a change event, so a view picks up a picture that is set after construction.
 */
using LorraRex.Data;
using LorraRex.Util;
using System.ComponentModel;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// A member a card is assigned to.
    /// </summary>
    public class KanbanDelegateData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        public KanbanDelegateData(JsonObject jsonObject, bool setThumb)
        {
            UserId = CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.USER_ID, 0);
            UserName = CommonUtil.GetStringFromJson(jsonObject, KanbanKeys.USER_NAME, "");
            // Passes the UserName read on the line above as the fallback, so the order of these
            // two reads matters.
            DisplayName = CommonUtil.GetStringFromJson(jsonObject, KanbanKeys.DISPLAY_NAME, UserName);
            if (setThumb)
            {
                SetThumb();
            }
        }

        /// <summary>
        /// A null userName becomes empty, and a null or empty displayName falls back to the user
        /// name; e.g. ("alice", "") gives DisplayName "alice".
        /// </summary>
        public KanbanDelegateData(long userId, string userName, string displayName)
        {
            UserId = userId;
            UserName = userName ?? "";
            DisplayName = string.IsNullOrEmpty(displayName) ? UserName : displayName;
        }

        public long UserId { get; set; }
        public string UserName { get; set; }
        public string DisplayName { get; set; }

        private string thumbPath = "";
        public string ThumbPath
        {
            get { return thumbPath; }
            set { if (thumbPath != value) { thumbPath = value; NotifyPropertyChanged(nameof(ThumbPath)); } }
        }

        /// <summary>
        /// Looks the contact up by user name; when none is found, DisplayName and ThumbPath stay as
        /// they were. DisplayName is set without a change event.
        /// </summary>
        public void SetThumb()
        {
            Contact contact = DataManager.GetInstance().GetContact(UserName, false);
            if (contact != null)
            {
                DisplayName = contact.GetDisplayName();
                ThumbPath = contact.ThumbPath;
            }
        }
    }
}
