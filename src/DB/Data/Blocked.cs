/*
 * Holds the display data for one chatroom or user entry and raises change notifications for
 * binding. Only ThumbBmp and DisplayName raise PropertyChanged; the other properties change
 * silently. Setting MemberCount to a positive value rebuilds DisplayName from the current Title,
 * so Title must be assigned first.
 */
using System.ComponentModel;
using System.Web;
using LorraRex.Util;

namespace LorraRex.DB.Data
{
    public class Blocked : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Does nothing when no handler is subscribed.
        /// </summary>
        public void NotifyPropertyChanged(string propName) { this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName)); }

        public string Title { get; set; }

        public string DisplayName { get; set; } = "";

        public string ChatroomId { get; set; }
        public bool IsGroup { get; set; } = false;
        public string PhotoKey { get; set; } = "";
        public string ThumbBmp
        {
            get { return thumbBmp; }
            // Assigning an equal string raises no notification.
            set { if (thumbBmp != value) { thumbBmp = value; NotifyPropertyChanged("ThumbBmp"); } }
        }
        public long UserId { get; set; } = 0;
        public int MemberCount
        {
            get { return memberCount; }
            set
            {
                if (memberCount != value)
                {
                    memberCount = value;
                    // Counts of zero or less are stored but leave DisplayName as it was. Example:
                    // Title "Team" and value 5 give "Team (5)". Later Title changes do not refresh
                    // it.
                    if (value > 0)
                    {
                        DisplayName = Title + " (" + value.ToString() + ")";
                        NotifyPropertyChanged(nameof(DisplayName));
                    }
                }
            }
        }
        private int memberCount = 0;
        public string GroupItemDisplay { get; set; } = "";
        public string QRToken { get; set; } = "";
        public string Introduction { get; set; } = "";
        public ConstantUtil.IDENTITY_ICON IsTalleraOfficial { get; set; }
        public System.Windows.Media.Color DefaultThumbColor { get; set; }
        public string DefaultThumbText { get; set; }
        private string thumbBmp = "";
    }
}
