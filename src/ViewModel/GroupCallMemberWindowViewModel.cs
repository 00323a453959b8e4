/*
 * Holds two plain data types for view code: a forward action pairing an action type with an
 * optional untyped parameter, and a call-member row that copies a participant once when it is
 * built, putting defaults in place of nulls. All its properties are get-only, so a change in mic
 * or pin state needs a new item.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Bean;
using LorraRex.DB;
using LorraRex.DB.Data;

namespace LorraRex.ViewModel
{
    public class ForwardContactAction
    {
        public ForwardContactActionType Type { get; set; }
        public object? Param { get; set; }
    }

    public class GroupCallMemberWindowItem
    {
        public GroupCallMemberWindowItem(GroupCallMemberWindowParticipant participant, string pinText, string unpinText)
        {
            Uid = participant.Uid ?? "";
            Name = participant.Name ?? "";
            PhotoUrl = participant.PhotoUrl ?? "";
            // Keeps the given avatar text when it is set or when there is no name to fall back on;
            // otherwise takes the name's first character, so Name "Kim" with no avatar text gives
            // "K".
            AvatarText = !string.IsNullOrEmpty(participant.AvatarText) || string.IsNullOrEmpty(Name)
                ? participant.AvatarText ?? ""
                : Name[..1];
            AvatarColor = string.IsNullOrEmpty(participant.AvatarColor) ? "#0090FF" : participant.AvatarColor;
            HasMic = participant.HasMic;
            IsPinned = participant.IsPinned;
            PinActionText = IsPinned ? unpinText : pinText;
        }

        public string Uid { get; }

        public string Name { get; }

        public string PhotoUrl { get; }

        public string AvatarText { get; }

        public string AvatarColor { get; }

        public bool HasMic { get; }

        public bool IsPinned { get; }

        public string PinActionText { get; }

        public string PinActionIcon => IsPinned ? "M 0.5,0.5 L 0.5,16.5 8,9.5 15.5,16.5 15.5,0.5 Z" : "M 0.5,16.5 L 0.5,0.5 8,8.5 15.5,0.5 15.5,16.5 Z";
    }
}
