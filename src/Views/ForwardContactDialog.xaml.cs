/*
 * Sends what its constructor was given to the contacts and groups the user selects. Each public
 * constructor chains to the private one, which fixes the data type and the caller's banList and
 * allows the forward-from option only for messages. On send, a board card goes to the server in
 * one request for all receivers, and the dialog closes on its answer. Every other type is sent
 * receiver by receiver through SendTo and Send; a receiver whose send throws goes into banList
 * while the rest continue. The banList is the caller's own list, so failures are read there after
 * the dialog closes.
 */
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;

namespace LorraRex.Views
{
    /// <summary>
    /// Picks contacts and groups and sends them what its caller hands it: messages, a post, a contact card,
    /// a board card or a text. Receivers it could not send to go into the caller's banList.
    /// </summary>
    public partial class ForwardContactDialog : Window
    {
        public enum ForwardDataType
        {
            Messages,
            SharePost,
            ContactCard,
            KanbanCard,
            ScreenShot,
        }

        private readonly ForwardContactDialogViewModel viewModel;
        private readonly ForwardDataType dataType;
        /// <summary>
        /// May be null: every write goes through ?., so a caller passing null simply gets no
        /// report.
        /// </summary>
        private readonly List<CompoundContact> banList;
        /// <summary>
        /// Set only by the messages constructor, and SendTo reads it only for that type.
        /// </summary>
        private readonly List<BaseMessage> forwardList;
        private readonly string text = "";
        /// <summary>
        /// Payload for the post, contact card and default sends: the share message, the account
        /// name, or the data of the text constructor.
        /// </summary>
        private readonly string data = "";
        private readonly long kanbanId;
        private readonly long cardId;

        private ForwardContactDialog(ForwardDataType dataType, List<CompoundContact> banList, bool enableForwardFrom)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            this.dataType = dataType;
            this.banList = banList;
            // Only the messages constructor passes true; ShowForwardFrom then decides whether the
            // owner travels with forwarded text.
            viewModel = new ForwardContactDialogViewModel(false, false, enableForwardFrom);
            DataContext = viewModel;
        }

        /// <summary>Forwards chat messages.</summary>
        public ForwardContactDialog(List<BaseMessage> forwardList, List<CompoundContact> banList) : this(ForwardDataType.Messages, banList, true)
        {
            this.forwardList = forwardList;
        }

        /// <summary>Shares a post.</summary>
        public ForwardContactDialog(string sharePostMessage, List<CompoundContact> banList) : this(ForwardDataType.SharePost, banList, false)
        {
            data = sharePostMessage;
        }

        /// <summary>Sends a contact's card.</summary>
        public ForwardContactDialog(string accountName, List<CompoundContact> banList, Type fromWindow) : this(ForwardDataType.ContactCard, banList, false)
        {
            data = accountName;
        }

        /// <summary>Sends a text of the given kind (a screenshot's link).</summary>
        public ForwardContactDialog(string text, string data, List<CompoundContact> banList, ForwardDataType dataType) : this(dataType, banList, false)
        {
            this.text = text;
            this.data = data;
        }

        /// <summary>Shares a board card.</summary>
        public ForwardContactDialog(long kanbanId, long cardId, string title, List<CompoundContact> banList) : this(ForwardDataType.KanbanCard, banList, false)
        {
            this.kanbanId = kanbanId;
            this.cardId = cardId;
            text = title;
        }

        private void Item_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click on an element whose data context is not a CompoundContact does nothing;
            // otherwise it flips that contact's selection.
            if ((sender as FrameworkElement)?.DataContext is CompoundContact contact)
            {
                viewModel.ToggleAddMember(contact);
            }
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            // a receiver may stand in several lists (favourites, recent chats), each copy selected: it is sent to once
            List<CompoundContact> receivers = viewModel.ContactList.Where(c => c.IsSelected).DistinctBy(c => (c.Type, c.GroupInfo?.ID, c.Contact?.AccountName)).ToList();
            // Board cards skip the per-receiver loop; with none selected, the loop below runs over
            // an empty list and the dialog just closes.
            if (dataType == ForwardDataType.KanbanCard && receivers.Count > 0)
            {
                ShareKanbanCard(receivers);
                return;
            }
            foreach (CompoundContact receiver in receivers)
            {
                try
                {
                    // Each receiver has its own try, so one failed send does not stop the others.
                    SendTo(receiver);
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(ForwardContactDialog), "Forward fail: " + ex.Message);
                    banList?.Add(receiver);
                }
            }
            Close();
        }

        private void SendTo(CompoundContact receiver)
        {
            // Type 1 is a group and anything else a contact; Send later tells them apart by
            // runtime type.
            object receiverObject = receiver.Type == 1 ? receiver.GroupInfo : receiver.Contact;
            switch (dataType)
            {
                case ForwardDataType.Messages:
                    foreach (BaseMessage msg in forwardList)
                    {
                        if (msg.MsgType == (int)MqttMessage.MessageType.MSG)
                        {
                            // Plain text is wrapped as a forward message that names the owner only
                            // when ShowForwardFrom is on, "" otherwise.
                            Send(receiverObject, MqttMessage.CreateJsonForwardMessage(msg.OriMsg, viewModel.ShowForwardFrom ? msg.Owner : ""), MqttMessage.MessageType.MSG);
                        }
                        else if (msg.MsgType == Constants.MessageType.IMAGE || msg.MsgType == Constants.MessageType.VIDEO || msg.MsgType == Constants.MessageType.FILE)
                        {
                            // the file goes through the server's copy (ForwardFileV2), as the view model forwards it
                            if (msg is GroupMessage groupMessage)
                            {
                                // The helper is chosen by source kind and receiver kind: group to
                                // group, group to contact, contact to group or contact to contact;
                                // a media message of neither class is not sent.
                                if (receiver.Type == 1) ForwardContactDialogViewModel.Group2Group(groupMessage, receiver);
                                else ForwardContactDialogViewModel.Group2Contact(groupMessage, receiver);
                            }
                            else if (msg is Message message)
                            {
                                if (receiver.Type == 1) ForwardContactDialogViewModel.Contact2Group(message, receiver);
                                else ForwardContactDialogViewModel.Contact2Contact(message, receiver);
                            }
                        }
                        else
                        {
                            // Any other message type is resent as its original JSON under the
                            // control type mapped from MsgType.
                            Send(receiverObject, msg.OriMsg, SendMessageManager.GetControlType(msg.MsgType));
                        }
                    }
                    break;
                case ForwardDataType.SharePost:
                    // The post is not sent here; it is dispatched as an event with the receiver
                    // object.
                    MqttEvent.GetInstance().DispatchSharePost(data, receiverObject);
                    break;
                case ForwardDataType.ContactCard:
                    Send(receiverObject, MqttMessage.CreateJsonContact(data), MqttMessage.MessageType.CONTACT_INFO);
                    break;
                default:
                    // This branch serves the screenshot and text types, sending the data string as
                    // a plain message; board cards never get here, as btnSend_Click hands them to
                    // ShareKanbanCard or has no receiver to loop over.
                    Send(receiverObject, MqttMessage.CreateJsonMessage(data), MqttMessage.MessageType.MSG);
                    break;
            }
        }

        // The server sends the card (906, with the fields its readers need) to each room's message topic, named as
        // the chat names a room for the server (MainChat.GetTopic); the dialog closes on the answer, so the caller sees
        // the receivers it could not share to in banList.
        private void ShareKanbanCard(List<CompoundContact> receivers)
        {
            // One topic per receiver, in selection order, named by GetTopic.
            JsonArray topics = new JsonArray(receivers.Select(r => (JsonNode)GetTopic(r)).ToArray());
            // Both callbacks end in done, which queues the banList update and Close through
            // DispatcherUtil, so the window closes the same way whatever the outcome.
            Action<bool> done = shared => DispatcherUtil.BeginInvoke(() =>
            {
                // One request covers everyone, so a failure marks every receiver as not shared.
                if (!shared) banList?.AddRange(receivers);
                Close();
            });
            // Only status 1 counts as shared; a missing status reads as 0 and therefore as a
            // failure.
            AccountManager.GetInstance().KanbanCardShare(data => done(CommonUtil.GetIntFromJson(data as JsonObject, "status", 0) == 1), error =>
            {
                LogUtil.GetInstance().Debug(typeof(ForwardContactDialog), "KanbanCardShare fail: " + error.Message);
                done(false);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), kanbanId, cardId, topics, text);
        }

        private static string GetTopic(CompoundContact receiver)
        {
            if (receiver.Type == 1)
            {
                // Groups with GroupType 1 use the anonymous topic and all others the group message
                // box, each formatted with the group ID.
                return string.Format(receiver.GroupInfo.GroupType == 1 ? MqttTopics.TOPIC_ANONYMOUS : MqttTopics.TOPIC_GROUP_MESSAGEBOX, receiver.GroupInfo.ID);
            }
            string accountName = receiver.Contact.AccountName;
            // Names with the internal prefix use the plain message box topic with a shortened
            // name; bot names use the bot topic; all others the plain message box topic with the
            // full name.
            if (accountName.StartsWith(COSNT.ChatInternalPrefix)) return string.Format(MqttTopics.TOPIC_MESSAGEBOX, accountName.Substring(12));
            return string.Format(accountName.StartsWith(Constants.BotPrefix) ? MqttTopics.TOPIC_BOT_MESSAGEBOX : MqttTopics.TOPIC_MESSAGEBOX, accountName);
        }

        private static void Send(object receiverObject, string payload, MqttMessage.MessageType type)
        {
            if (receiverObject is GroupInfo groupInfo)
            {
                SendMessageManager.SendGroupMessage(payload, groupInfo, type);
            }
            else
            {
                // Anything that is not a GroupInfo is cast to Contact; an exception thrown here
                // reaches btnSend_Click's catch and bans that receiver.
                SendMessageManager.SendMessage(payload, (Contact)receiverObject, type);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left) DragMove();
            }
            catch (Exception)
            {
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // The view model is disposed when the window closes, whether or not anything was sent.
            viewModel.Dispose();
            base.OnClosed(e);
        }
    }
}
