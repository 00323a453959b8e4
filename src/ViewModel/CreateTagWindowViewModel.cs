using System.Collections.Generic;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// The create/edit tag window: the member picking and the tag request of SpecificFriendsViewModel, run on the
    /// window's CreateTag message; a saved tag is announced so the lists refresh and the window closes.
    /// </summary>
    internal class CreateTagWindowViewModel : SpecificFriendsViewModel, IRecipient<CreateTagWindowAction>
    {
        private string alertMsg = "";

        public CreateTagWindowViewModel(Contact contact, GroupInfo groupInfo, bool chatroomSetting)
            : base(contact == null ? new List<long>() : new List<long> { contact.UserId })
        {
            ChatroomSetting = chatroomSetting;
            WeakReferenceMessenger.Default.Register<CreateTagWindowAction>(this);
        }

        public CreateTagWindowViewModel(TagData tagData) : base(tagData)
        {
            WeakReferenceMessenger.Default.Register<CreateTagWindowAction>(this);
        }

        public bool ChatroomSetting { get; }

        public string AlertMsg { get => alertMsg; set => SetProperty(ref alertMsg, value); }

        public void Receive(CreateTagWindowAction obj)
        {
            switch (obj.Type)
            {
                case CreateTagWindowActionType.CreateTag:
                    CreateTag(true);
                    break;
                case CreateTagWindowActionType.CreateTagSuccess:
                    // sent on the tag request's thread; the card and the group card redraw their tags in their handlers
                    DispatcherUtil.BeginInvoke(() => MqttEvent.GetInstance().DispatchCreateTagOrRefreshTag(MqttEvent.MqttEventFrom.MainMenu));
                    break;
            }
        }

        public new void Dispose()
        {
            WeakReferenceMessenger.Default.Unregister<CreateTagWindowAction>(this);
            base.Dispose();
        }
    }
}
