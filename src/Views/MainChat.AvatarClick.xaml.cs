/*
 * Opens a contact card for a message's owner when its avatar image is clicked. The handler reads
 * the current room from the view model through GetLastroom and returns early for rooms whose
 * settings rule out a card. It shows a dialog instead when private chat is blocked or the room is
 * blocked. For group rooms it first syncs the owner's photo key and display name from the member
 * list, then sends a ShowContactCard MainMenuAction through WeakReferenceMessenger.
 */
using CefSharp;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using LetsControls;
using CefSharp.Wpf;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using LorraRex.ViewModel;
using System.Net.Sockets;
using log4net;
using System.Text.Json.Nodes;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Text.Json;
using System.Media;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using LorraRex.Mqtt.Event;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using static LorraRex.Util.NewMvvmAction.MainMenuAction;
using static LorraRex.ViewModel.MainChatViewModel;

namespace LorraRex.Views
{
    /// <summary>
    /// MainChat.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainChat : UserControl, IRecipient<MainChatViewModel.MainChatAction>
    {
        private void Thumb_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.GetLastroom() == null)
                return;

            if (viewModel.GetLastroom().Type == 3)
            {
                return;
            }

            if (viewModel.GetLastroom().GroupInfo != null && viewModel.GetLastroom().GroupType == 1) //그룹채팅인 경우는 멤버리스트가 뜨지 않았음 
                return;

            // The avatar's DataContext is the bound item; only a BaseMessage can open a card,
            // though any non-null item can still reach the block dialogs.
            object messageObj = ((sender as Image).DataContext);
            if (messageObj == null)
                return;

            if (viewModel.GetLastroom().GroupInfo != null && viewModel.GetLastroom().GroupInfo.BlockPrivateChat()) // 자유채널일 경우 Dm제한 
            {
                Contact contact = null;
                bool blockPrivateChat = true;
                if (messageObj is DB.Data.BaseMessage)
                {
                    DB.Data.BaseMessage message = messageObj as DB.Data.BaseMessage;
                    contact = DataManager.GetInstance().GetContact(message.Owner, false);
                }
                try
                {
                    // With no known contact, contact stays null, so reading Friend throws, the
                    // empty catch leaves blockPrivateChat true, and the dialog is shown. The admin
                    // check comes first, so when it passes, contact is never read.
                    if ((viewModel.GetLastroom().GroupInfo.MainChatroomId == 0 && DataManager.GetInstance().CheckIsSelfAdmin(viewModel.GetLastroom().GroupInfo)) 
                        || contact.Friend == true)
                    {
                        blockPrivateChat = false;
                    }
                }
                catch { }

                if (blockPrivateChat == true)
                {
                    ShowBlockPrivateChatDialog();
                    return;
                }
            }

            // This dialog takes precedence over the card only when the room has a ChatRoom with a
            // Contact and Block is set.
            if (viewModel.GetLastroom().ChatRoom != null && viewModel.GetLastroom().ChatRoom.Contact != null && viewModel.GetLastroom().Block == true)
                ShowBlockedDialog();

            else if (messageObj is DB.Data.BaseMessage)
            {
                BaseMessage message = messageObj as BaseMessage;

                Contact contact = DataManager.GetInstance().GetContact(message.Owner, false);
                if (contact == null)
                {
                    // An unknown owner is added as a new contact, with the owner id as both name
                    // arguments, so the card can still open. A null owner ends the handler.
                    if (message.Owner != null)
                        contact = DBManager.GetInstance().AddContact(message.Owner, message.Owner, 0, "");
                    else
                        return;
                }
                
                if (viewModel.GetLastroom().GroupInfo != null) //그룹챗은 멤버리스트에서 가져온다 
                {
                    JsonArray jArr = CommonUtil.GetJArray(viewModel.GetLastroom().GroupInfo.MemberList);
                    
                    // The loop stops at the first member whose Id equals the contact's
                    // AccountName; if none matches, the contact is shown unchanged.
                    for (int i = 0; i < jArr.Count; i++)
                    {
                        JsonObject obj = jArr[i] as JsonObject;

                        if (obj["Id"].ToString() == contact.AccountName)
                        {

                            // This is skipped for empty ids, bot accounts and account names
                            // starting with "i-". Otherwise PhotoKey takes the member id and
                            // SetThumbPath is called after it.
                            if (obj["Id"].ToString() != "" && !contact.IsBotAccount() && !contact.AccountName.StartsWith("i-") && obj["Id"].ToString() != contact.PhotoKey) //각 멤버에 프로필  이미지 링크 수정 
                            {
                                contact.PhotoKey = obj["Id"].ToString();
                                contact.SetThumbPath();
                            }
                            string nickName = CommonUtil.GetStringFromJson(obj, "name", "");
                            // An empty or unchanged name causes no database write and no event.
                            if (nickName.Length > 0 && nickName != contact.DisplayName)
                            {
                                contact.DisplayName = nickName;
                                DBManager.GetInstance().UpdateDisplayName(contact, contact.DisplayName);
                                MqttEvent.GetInstance().DispatchNickNameChange(MqttEvent.MqttEventFrom.None, contact);
                            }

                            break;
                        }
                    }

                    // The position is converted to screen coordinates. Group cards pass "name" and
                    // the GroupInfo, while the other branch passes "Id" and no group.
                    WeakReferenceMessenger.Default.Send(new LorraRex.Util.NewMvvmAction.MainMenuAction() { Type = LorraRex.Util.NewMvvmAction.MainMenuActionType.ShowContactCard, Param = contact, Param2 = PointToScreen(Mouse.GetPosition(this)), Param3 = "name", Param4 = viewModel.GetLastroom().GroupInfo });
                }

                else
                    WeakReferenceMessenger.Default.Send(new LorraRex.Util.NewMvvmAction.MainMenuAction() { Type = LorraRex.Util.NewMvvmAction.MainMenuActionType.ShowContactCard, Param = contact, Param2 = PointToScreen(Mouse.GetPosition(this)), Param3 = "Id" });
                
            }
        }
    }
}
