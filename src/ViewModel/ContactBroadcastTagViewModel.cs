/*
 * Lists every tag from the database and marks the ones that already contain the given contact or
 * group. It keeps the list current by listening to the MqttEvent singleton for tag deletion and
 * for tag creation or refresh. Each constructor loads first and then subscribes, so the owner must
 * call UnRegisterEvent when done; AnonymousSettingViewModel does this at once to keep a fixed
 * snapshot.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// The tags a contact or a group can be added to; the tags that hold it already are selected.
    /// </summary>
    public class ContactBroadcastTagViewModel : BindableBase
    {
        private ObservableCollection<TagData> tagList = new ObservableCollection<TagData>();

        public ContactBroadcastTagViewModel(Contact contact)
        {
            // Only one of CurrentContact and CurrentGroup is set; LoadTags checks each for null.
            CurrentContact = contact;
            LoadTags();
            RegisterEvent();
        }

        public ContactBroadcastTagViewModel(GroupInfo groupInfo)
        {
            CurrentGroup = groupInfo;
            LoadTags();
            RegisterEvent();
        }

        public Contact CurrentContact { get; }

        public GroupInfo CurrentGroup { get; }

        public ObservableCollection<TagData> TagList { get => tagList; set => SetProperty(ref tagList, value); }

        private void RegisterEvent()
        {
            MqttEvent.GetInstance().OnDeleteBroadcastTag += OnDeleteBroadcastTag;
            MqttEvent.GetInstance().OnCreateTagOrRefreshTag += OnCreateTagOrRefreshTag;
        }

        public void UnRegisterEvent()
        {
            MqttEvent.GetInstance().OnDeleteBroadcastTag -= OnDeleteBroadcastTag;
            MqttEvent.GetInstance().OnCreateTagOrRefreshTag -= OnCreateTagOrRefreshTag;
        }

        private void OnDeleteBroadcastTag(long tagId)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                foreach (TagData tag in TagList)
                {
                    if (tag.TagId == tagId)
                    {
                        // The break is needed, because continuing the foreach after Remove would
                        // make the enumerator throw; only the first tag with that id is removed.
                        TagList.Remove(tag);
                        break;
                    }
                }
            });
        }

        private void OnCreateTagOrRefreshTag(MqttEvent.MqttEventFrom from, TagData tagData)
        {
            // Any creation or refresh reloads the whole list from the database rather than
            // patching it.
            DispatcherUtil.BeginInvoke(() => LoadTags());
        }

        private void LoadTags()
        {
            List<TagData> tags = DBManager.GetInstance().GetTagInfoAndMembers();
            foreach (TagData tag in tags)
            {
                foreach (TagContactData member in tag.TagMembers)
                {
                    // Member type 1 is a contact matched on UserId; type 2 is a group whose UserId
                    // holds the group ID. The first match is enough.
                    if ((CurrentContact != null && member.ContactType == 1 && member.UserId == CurrentContact.UserId)
                        || (CurrentGroup != null && member.ContactType == 2 && member.UserId == CurrentGroup.ID))
                    {
                        tag.IsSelected = true;
                        break;
                    }
                }
            }
            // A new collection replaces the old one, so anyone holding the previous TagList
            // instance keeps the old contents.
            TagList = new ObservableCollection<TagData>(tags);
        }
    }
}
