/*
 * Chooses the WPF data template for each chat message item by looking up a resource key from the
 * container element. Messages are routed in a fixed priority: announcements, then new-post
 * notices, then a split on whether the sender is the current user, where each side runs the same
 * ordered chain of type and content tests. The first matching test returns. Anything that matches
 * nothing falls through to the plain message template.
 */
using LorraRex.Bean;
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Windows;
using System.Windows.Controls;

namespace LorraRex.Converter
{
    class MessageTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            // Both casts use as, so the item must be a BaseMessage and the container a
            // FrameworkElement. Otherwise msg or element is null and the first member access
            // throws a NullReferenceException.
            BaseMessage msg = item as BaseMessage;

            // Announcements are checked before anything else, so an announcement is never given a
            // sender-specific template, even when the current user owns it.
            if(msg.IsAnnounce)
            {
                // Announcements whose Owner begins with this fixed prefix get the unknown-message
                // template instead of the announcement one.
                if (msg.Owner.StartsWith("xGxsChx"))
                {
                    return element.FindResource("___unknownMessageTemplate") as DataTemplate;
                }
                return element.FindResource("___announceMessageTemplate") as DataTemplate;
            }
            if(msg.IsNewPost)
            {
                return element.FindResource("___newPostTemplate") as DataTemplate;
            }

            // Ownership is decided per item. For a GroupMessage, the current user's identity is
            // the name CommonUtil.GetMyUserName returns for that GroupID. For every other message
            // it is StaticRef.AccountID. The comparison is an exact, case-sensitive string match.
            string myID = (item is GroupMessage) ? CommonUtil.GetMyUserName((item as GroupMessage).GroupID, true) : StaticRef.AccountID;
            if (msg.Owner == myID)
            {
                // The tests run in order and the first true one wins, so a message that sets
                // several flags gets the earliest match. For example, COMMENT_BOT is taken before
                // any content flag, and a sticker is taken before a plain image. Video, voice and
                // SOUND messages all share the image template.
                if(msg.MsgType == (int)CommonEnum.MessageType.COMMENT_BOT)
                {
                    return element.FindResource("___meCommentMessageTemplate") as DataTemplate;
                }
                else if(msg.IsStickerImage)
                {
                    return element.FindResource("___meStickerMessageTemplate") as DataTemplate;
                }
                else if(msg.IsImage)
                {
                    return element.FindResource("___meImageMessageTemplate") as DataTemplate;
                }
                else if(msg.IsVideo)
                {
                    return element.FindResource("___meImageMessageTemplate") as DataTemplate;
                }
                else if(msg.IsFile)
                {
                    return element.FindResource("___meFileMessageTemplate") as DataTemplate;
                }
                else if(msg.IsVoice)
                {
                    return element.FindResource("___meImageMessageTemplate") as DataTemplate;
                }
                else if(msg.IsContactInfo)
                {
                    return element.FindResource("___meCommentMessageTemplate") as DataTemplate;
                }
                else if(msg.IsMessage)
                {
                    // Only on the current user's side do HTML text messages switch to the comment
                    // template. On the other side every IsMessage item uses the plain message
                    // template.
                    if(msg.IsHtml)
                        return element.FindResource("___meCommentMessageTemplate") as DataTemplate;

                    return element.FindResource("___meMessageTemplate") as DataTemplate;
                }
                else if(msg.IsSharePost)
                {
                    return element.FindResource("___meSharePostTemplate") as DataTemplate;
                }
                else if (msg.IsCreateNoteAlbum)
                {
                    return element.FindResource("___meNoteAlbumTemplate") as DataTemplate;
                }
                else if (msg.IsShareKanbanCard)
                {
                    // Shared kanban cards reuse the note album template.
                    return element.FindResource("___meNoteAlbumTemplate") as DataTemplate;
                }
                else if (msg.MsgType == (int)CommonEnum.MessageType.SOUND)
                {
                    return element.FindResource("___meImageMessageTemplate") as DataTemplate;
                }
            }
            else
            {
                if (msg.MsgType == (int)CommonEnum.MessageType.COMMENT_BOT)
                {
                    return element.FindResource("___commentMessageTemplate") as DataTemplate;
                }
                else if (msg.IsStickerImage)
                {
                    return element.FindResource("___stickerMessageTemplate") as DataTemplate;
                }
                else if (msg.IsImage)
                {
                    return element.FindResource("___imageMessageTemplate") as DataTemplate;
                }
                else if (msg.IsVideo)
                {
                    return element.FindResource("___imageMessageTemplate") as DataTemplate;
                }
                else if (msg.IsFile)
                {
                    return element.FindResource("___fileMessageTemplate") as DataTemplate;
                }
                else if (msg.IsVoice)
                {
                    return element.FindResource("___imageMessageTemplate") as DataTemplate;
                }
                else if (msg.IsContactInfo)
                {
                    return element.FindResource("___commentMessageTemplate") as DataTemplate;
                }
                else if (msg.IsMessage)
                {
                    return element.FindResource("___messageTemplate") as DataTemplate;
                }
                else if (msg.IsSharePost)
                {
                    return element.FindResource("___sharePostTemplate") as DataTemplate;
                }
                else if (msg.IsCreateNoteAlbum)
                {
                    return element.FindResource("___noteAlbumTemplate") as DataTemplate;
                }
                else if (msg.IsShareKanbanCard)
                {
                    return element.FindResource("___noteAlbumTemplate") as DataTemplate;
                }
                else if (msg.MsgType == (int)CommonEnum.MessageType.SOUND)
                {
                    return element.FindResource("___imageMessageTemplate") as DataTemplate;
                }
            }

            // This fallback is reached by an own message that matches no test as well, so such a
            // message gets the non-own plain template. FindResource throws if a key is missing
            // from the resource scope, and as yields null if the resource is not a DataTemplate.
            return element.FindResource("___messageTemplate") as DataTemplate;
        }
    }
}
