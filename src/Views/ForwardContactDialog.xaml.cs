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
        private readonly List<CompoundContact> banList;
        private readonly List<BaseMessage> forwardList;
        private readonly string text = "";
        private readonly string data = "";
        private readonly long kanbanId;
        private readonly long cardId;

        private ForwardContactDialog(ForwardDataType dataType, List<CompoundContact> banList, bool enableForwardFrom)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            this.dataType = dataType;
            this.banList = banList;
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
            if ((sender as FrameworkElement)?.DataContext is CompoundContact contact)
            {
                viewModel.ToggleAddMember(contact);
            }
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            foreach (CompoundContact receiver in viewModel.ContactList.Where(c => c.IsSelected).ToList())
            {
                try
                {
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
            object receiverObject = receiver.Type == 1 ? receiver.GroupInfo : receiver.Contact;
            switch (dataType)
            {
                case ForwardDataType.Messages:
                    foreach (BaseMessage msg in forwardList)
                    {
                        if (msg.MsgType == (int)MqttMessage.MessageType.MSG)
                        {
                            Send(receiverObject, MqttMessage.CreateJsonForwardMessage(msg.OriMsg, viewModel.ShowForwardFrom ? msg.Owner : ""), MqttMessage.MessageType.MSG);
                        }
                        else if (msg.MsgType == Constants.MessageType.IMAGE || msg.MsgType == Constants.MessageType.VIDEO || msg.MsgType == Constants.MessageType.FILE)
                        {
                            // the file goes through the server's copy (ForwardFileV2), as the view model forwards it
                            if (msg is GroupMessage groupMessage)
                            {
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
                            Send(receiverObject, msg.OriMsg, SendMessageManager.GetControlType(msg.MsgType));
                        }
                    }
                    break;
                case ForwardDataType.SharePost:
                    MqttEvent.GetInstance().DispatchSharePost(data, receiverObject);
                    break;
                case ForwardDataType.ContactCard:
                    Send(receiverObject, MqttMessage.CreateJsonContact(data), MqttMessage.MessageType.CONTACT_INFO);
                    break;
                case ForwardDataType.KanbanCard:
                    JsonObject card = new JsonObject { ["kanbanId"] = kanbanId, ["cardId"] = cardId, ["title"] = text };
                    Send(receiverObject, card.ToJsonString(), MqttMessage.MessageType.KANBAN_SHARE_CARD);
                    break;
                default:
                    Send(receiverObject, MqttMessage.CreateJsonMessage(data), MqttMessage.MessageType.MSG);
                    break;
            }
        }

        private static void Send(object receiverObject, string payload, MqttMessage.MessageType type)
        {
            if (receiverObject is GroupInfo groupInfo)
            {
                SendMessageManager.SendGroupMessage(payload, groupInfo, type);
            }
            else
            {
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
            viewModel.Dispose();
            base.OnClosed(e);
        }
    }
}
