/*
 * Holds one row of a message's read list: a read flag fixed at construction, a feedback image path
 * that stays empty when there is no feedback or no image for its value, and the contact.
 * SetContact swaps only the stored contact, while the display name and thumbnail change only
 * through SetContactView, which raises a change notice for each.
 */
using System.ComponentModel;
using LorraRex.DB.Data;
using LorraRex.Messages;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// One member in the read list of a message: the member, whether he read it, and his reaction if any.
    /// </summary>
    public class ReadInfoData : INotifyPropertyChanged
    {
        private Contact contact;

        public event PropertyChangedEventHandler PropertyChanged;

        public ReadInfoData(Contact contact, FeedbackMessage feedbackMessage, bool isRead)
        {
            this.contact = contact;
            IsRead = isRead;
            FeedbackImg = feedbackMessage == null ? "" : FeedbackEmojiManager.GetInstance().GetFeedBackImg(feedbackMessage.FeedbackValue) ?? "";
            SetContactView(contact);
        }

        public bool IsRead { get; }

        public string FeedbackImg { get; }

        public string NameForDisplay { get; private set; } = "";

        public string ThumbBmp { get; private set; } = "";

        public Contact GetContact()
        {
            return contact;
        }

        public void SetContact(Contact contact)
        {
            this.contact = contact;
        }

        public void SetContactView(Contact contact)
        {
            // A null contact is ignored, keeping the previous name and thumbnail (empty strings
            // when none was set).
            if (contact == null)
            {
                return;
            }
            NameForDisplay = contact.GetDisplayName();
            ThumbBmp = contact.ThumbBmp;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NameForDisplay)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ThumbBmp)));
        }
    }
}
