/*
 * Holds one tag group's id, name, member count, status and member list for binding in the UI. Only
 * IsSelected raises PropertyChanged, so a bound view tracks selection changes while the other
 * properties change without notice. ToString builds a log string of the tag and each of its
 * members, and returns empty text if building it throws.
 */
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace LorraRex.DB.Data
{
    public partial class TagData : INotifyPropertyChanged
    {
        public TagData()
        {

        }

        /// <summary>
        /// TagMembers is left null here, and ToString then skips the member entries.
        /// </summary>
        public TagData(long tagId, string tagName, int memberCount, int status)
        {
            this.TagId = tagId;
            this.TagName = tagName;
            this.MemberCount = memberCount;
            this.Status = status;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Public so outside code can raise a change notice for any property name, because only the
        /// IsSelected setter calls it itself.
        /// </summary>
        public void NotifyPropertyChanged(string propName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        //群組用 TagID
        public long TagId { get; set; }

        //群組名稱
        public string TagName { get; set; }

        //成員數
        public int MemberCount { get; set; }

        //Server or Local 判斷用
        public int Status { get; set; }

        //Tag內好友的清單
        public List<TagContactData> TagMembers { get; set; }

        private bool isSelected = false;

        public bool IsSelected
        {
            get { return this.isSelected; }
            set
            {
                // Returning early on an unchanged value avoids redundant notices; setting true
                // twice notifies only once.
                if (this.isSelected == value) return;

                this.isSelected = value;
                this.NotifyPropertyChanged(nameof(IsSelected));
            }
        }

        public override string ToString()
        {
            try
            {
                string tagDataToString = "[TagId:" + TagId.ToString() + ", TagName:" + TagName + ", MemberCount:" + MemberCount.ToString() + ", TagMembers:";
                if (TagMembers != null)
                {
                    for (int i = 0; i < TagMembers.Count; i++)
                    {
                        tagDataToString += "[contactType:" + TagMembers[i].ContactType.ToString() + ", UserName:" + TagMembers[i].UserName + ", UserId:" + TagMembers[i].UserId.ToString() + ", DisplayName:" + TagMembers[i].DisplayName + ", DisplayStatus:" + TagMembers[i].DisplayStatus + "]";
                    }
                }
                tagDataToString += ", Status:" + Status.ToString() + "]";
                return tagDataToString;
            }
            catch (Exception)
            {
                // Any exception while building the text, such as a null entry in TagMembers,
                // yields an empty string instead of propagating.
                return "";
            }
        }
    }
}
