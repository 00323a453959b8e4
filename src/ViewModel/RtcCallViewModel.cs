/*
 * Holds the state behind an incoming-call prompt: the calling contact, the room ID and whether the
 * prompt is shown. SetCurrentIncoming updates all three together, so an empty room ID hides the
 * prompt.
 */
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Util;
using Microsoft.Toolkit.Uwp.Notifications;
using System;

namespace LorraRex.ViewModel
{
    class RtcCallViewModel : BindableBase
    {
        /// <summary>
        /// A plain field with no change notification, so bindings do not update when it changes.
        /// </summary>
        public string IncomingRoomId = "";
        private Contact incomingContact = null;
        private bool showIncoming = false;

        public RtcCallViewModel()
        {
            AppIcon = "/dorvania_mac.png";
        }

        public void SetCurrentIncoming(Contact contact, String roomId)
        {
            IncomingContact = contact;
            IncomingRoomId = roomId;
            // Shown only for a non-empty room ID. Passing "" clears the prompt while still storing
            // the contact.
            ShowIncoming = roomId.Length > 0;
        }

        public Contact IncomingContact
        {
            get
            {
                return incomingContact;
            }
            set
            {
                if (incomingContact != value)
                {
                    incomingContact = value;
                    OnPropertyChanged("IncomingContact");
                }
            }
        }

        public bool ShowIncoming
        {
            get
            {
                return showIncoming;
            }
            set
            {
                if (showIncoming != value)
                {
                    showIncoming = value;
                    OnPropertyChanged("ShowIncoming");
                }
            }
        }

        /// <summary>
        /// Set once in the constructor and never raises change notification.
        /// </summary>
        public String AppIcon { get; set; }

    }
}
