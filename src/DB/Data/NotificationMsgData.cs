/*
 * Holds one notification row and exposes the flags a list binds to. Unread and IsChecked raise
 * change events only when their value actually changes. The sender's display name is resolved
 * lazily on first read and then cached.
 */
using LorraRex.Data;
using System.Collections.Generic;
using System.ComponentModel;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// One row of the notification list (DBSchema.NOTIFICATION_MESSAGE_TABLE_NAME): a mention, reaction, reminder... in a room or group.
    /// </summary>
    public class NotificationMsgData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        public NotificationMsgData(long id, string sender, long groupId, bool isGroup, long globalId, int msgType, long time, bool unread, string content, int status)
        {
            ID = id;
            Sender = sender;
            GroupID = groupId;
            IsGroup = isGroup;
            GlobalID = globalId;
            MsgType = msgType;
            Time = time;
            // The field is set directly, so construction raises no Unread event.
            this.unread = unread;
            Content = content;
            Status = status;
        }

        public long ID { get; set; }
        public string Sender { get; set; }
        public long GroupID { get; set; }
        public bool IsGroup { get; set; }
        public long GlobalID { get; set; }
        public int MsgType { get; set; }
        public long Time { get; set; }
        public string Content { get; set; }
        public int Status { get; set; }

        private bool unread;
        public bool Unread
        {
            get { return unread; }
            set
            {
                if (unread != value)
                {
                    unread = value;
                    NotifyPropertyChanged(nameof(Unread));
                }
            }
        }

        private bool isChecked;
        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    NotifyPropertyChanged(nameof(IsChecked));
                }
            }
        }

        /// <summary>
        /// Null means not yet resolved; the getter fills it on the first read.
        /// </summary>
        private string displayNameBackend;
        /// <summary>
        /// The sender's display name (the group's name for a group notification without sender contact).
        /// </summary>
        public string DisplayNameBackend
        {
            get
            {
                // Resolution order is the sender's contact name, then the group's name for a group
                // row, then the raw sender; e.g. a group row with an empty Sender and a group
                // named "Team" gives "Team".
                if (displayNameBackend == null)
                {
                    // An empty sender skips the contact lookup.
                    Contact contact = string.IsNullOrEmpty(Sender) ? null : DataManager.GetInstance().GetContact(Sender, false);
                    if (contact != null)
                    {
                        displayNameBackend = contact.GetDisplayName();
                    }
                    else if (IsGroup)
                    {
                        GroupInfo group = DataManager.GetInstance().GetGroupInfo(GroupID);
                        // When the group is also unknown, the raw sender is used, or empty if it
                        // is null.
                        displayNameBackend = group != null ? group.GroupName : Sender ?? "";
                    }
                    else
                    {
                        displayNameBackend = Sender ?? "";
                    }
                }
                // The name is cached from here on, so a later contact rename shows only after the
                // property is set again. Setting it to null makes the next read resolve it anew.
                return displayNameBackend;
            }
            set
            {
                // Comparing first avoids raising an event for an unchanged name.
                if (displayNameBackend != value)
                {
                    displayNameBackend = value;
                    NotifyPropertyChanged(nameof(DisplayNameBackend));
                }
            }
        }
    }
}
