/*
 * A view model for a window that lists the members of either a group or a tag, depending on which
 * constructor is used. It deals with other components mostly through the default
 * WeakReferenceMessenger. It sends EditGroupWindowAction messages that ask listeners to load data,
 * open windows or report errors, and it receives KickContact requests and invitation results
 * itself. Kick requests go to AccountManager, and the success callbacks publish KickContactSuccess
 * and then edit the local member data held in GroupInfo JSON strings or the TagData list. The
 * constructors subscribe to the messenger and to MqttEvent.OnLeaveGroup, and Dispose must be
 * called to drop both subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Input;

using CommunityToolkit.Mvvm.Messaging;

using LorraRex.Api.Account;
using LorraRex.Util;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Command;
using LorraRex.Mqtt.Event;
using System.Windows.Media.Effects;
using System.Windows;

namespace LorraRex.ViewModel
{
    public class EditGroupWindowViewModel : BindableBase, IDisposable, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>, IRecipient<AddGroupMemberWindowViewModel.AddGroupMemberWindowAction>
    {
        /// <summary>
        /// Message sent and received on the default messenger; depending on Type, Param carries a
        /// GroupInfo, TagData, Contact or TagContactData, and Param2 is never set by this class.
        /// </summary>
        public class EditGroupWindowAction
        {
            public EditGroupWindowActionType Type { get; set; }
            public object? Param { get; set; }
            public object? Param2 { get; set; }
        }

        /// <summary>
        /// When received, this class acts only on KickContact; it sends LoadData,
        /// LoadDataWithoutMe, ShowAddMemberWindow, GroupTitleChanged, KickContactSuccess, GoChat,
        /// ServiceError, ShowNoPermission and CloseWindow.
        /// </summary>
        public enum EditGroupWindowActionType
        {
            LoadData,
            ShowFileWindow,
            ShowAddMemberWindow,
            GroupTitleChanged,
            KickContact,
            KickContactSuccess,
            GoChat,
            SetProtrarte,
            ServiceError,
            ShowContactCard,
            ShowNoPermission,
            TagNameChange,
            CloseWindow,
            LoadDataWithoutMe
        }
        /// <summary>
        /// Exactly one of these two fields is set, decided by the constructor; LoadData and
        /// AddMember test groupInfo first and fall back to tagData.
        /// </summary>
        private GroupInfo? groupInfo;
        private TagData? tagData;

        /// <summary>
        /// Group mode: toBeConfirm picks the pending-members or group-members title resource and
        /// makes LoadData send LoadDataWithoutMe instead of LoadData, so ToBeConfirm must be
        /// assigned before LoadData runs.
        /// </summary>
        public EditGroupWindowViewModel(GroupInfo groupInfo, bool toBeConfirm)
        {
            // Language is applied first so the title resources below are read in the current
            // language.
            LanguageUtil.SetLanguage();

            this.groupInfo = groupInfo;
            this.AddCommand = new SimpleCommand(this.AddMember);
            this.ChatCommand = new SimpleCommand(this.GoChat);

            this.ToBeConfirm = toBeConfirm;
            this.TitleText = ToBeConfirm ? Application.Current.Resources["m_pendingmembers"].ToString() : Application.Current.Resources["m_groupmembers"].ToString();
            // The load request goes out before this instance registers, so only recipients already
            // registered on the messenger receive it.
            LoadData();
            RegisterMessenger();

            this.AppIcon = "avares://LorraRex/Assets/icon.ico";
        }

        /// <summary>
        /// Tag mode: groupInfo stays null, so TitleText, ToBeConfirm and AppIcon keep their
        /// defaults, GoChat sends a null Param and OnLeaveGroup never matches.
        /// </summary>
        public EditGroupWindowViewModel(TagData tagData)
        {
            LanguageUtil.SetLanguage();

            this.tagData = tagData;
            this.AddCommand = new SimpleCommand(this.AddMember);
            this.ChatCommand = new SimpleCommand(this.GoChat);

            LoadData();
            RegisterMessenger();
        }

        private void RegisterMessenger()
        {
            // RegisterAll subscribes this instance to both message types it implements IRecipient
            // for; the MqttEvent handler is an ordinary event subscription, so UnregisterMessenger
            // must run to detach it.
            WeakReferenceMessenger.Default.RegisterAll(this);
            MqttEvent.GetInstance().OnLeaveGroup += OnLeaveGroup;
        }

        private void UnregisterMessenger()
        {
            WeakReferenceMessenger.Default.UnregisterAll(this);
            MqttEvent.GetInstance().OnLeaveGroup -= OnLeaveGroup;
        }

        /// <summary>
        /// On a successful invitation the invited contacts are merged into groupInfo, then LoadData
        /// and GroupTitleChanged are sent, both carrying the same updated GroupInfo.
        /// </summary>
        public void Receive(AddGroupMemberWindowViewModel.AddGroupMemberWindowAction obj)
        {
            switch (obj.Type)
            {
                case AddGroupMemberWindowViewModel.AddGroupMemberWindowActionType.InviteSuccess:
                    AddGroupContact(this.groupInfo, obj.Param as ObservableCollection<Contact>);
                    WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.LoadData, Param = groupInfo });
                    WeakReferenceMessenger.Default.Send(new EditGroupWindowViewModel.EditGroupWindowAction {Type = EditGroupWindowActionType.GroupTitleChanged, Param = groupInfo });
                    break;
            }
        }

        private void AddGroupContact(GroupInfo? gInfo, ObservableCollection<Contact> observableCollection)
        {
            JsonArray members = CommonUtil.GetJArray(gInfo.MemberList);
            JsonArray bots = CommonUtil.GetJArray(gInfo.BotIds);
            // Every contact is first checked against the member list, and bots are additionally
            // checked against the bot list.
            foreach(Contact c in observableCollection)
            {
                bool isSame = false;
                foreach (JsonObject ctc in members.OfType<JsonObject>())
                {
                    if(ctc["N"].ToString() == c.AccountName)
                    {
                        isSame = true;
                        break;
                    }
                }
                if (c.IsBotAccount())
                {
                    foreach (JsonObject ctc in bots.OfType<JsonObject>())
                    {
                        if ("@"+ctc["N"].ToString() == c.AccountName)
                        {
                            isSame = true;
                            break;
                        }
                    }
                }
                // Non-bot entries also store "I" (display name) and "H" (photo key), which bot
                // entries do not.
                if(!isSame)
                {
                    if (c.IsBotAccount())
                    {
                        JsonObject? jB = new JsonObject();
                        jB["U"] = c.UserId;
                        jB["N"] = c.AccountName;
                        jB["P"] = 0;
                        bots.Add(jB);
                    }
                    else
                    {
                        JsonObject? jC = new JsonObject();
                        jC["P"] = 0;
                        jC["U"] = c.UserId;
                        jC["N"] = c.AccountName;
                        jC["I"] = c.DisplayName;
                        jC["H"] = c.PhotoKey;
                        members.Add(jC);
                    }
                }
            }
            // Both arrays are serialized back with ToRelaxedJson even when nothing was added.
            gInfo.MemberList = members.ToRelaxedJson();
            gInfo.BotIds = bots.ToRelaxedJson();
        }

        /// <summary>
        /// Because RegisterAll also subscribes this instance to EditGroupWindowAction, it receives
        /// its own outgoing messages; every type other than KickContact falls through. The runtime
        /// type of Param picks the route: a bot Contact, another Contact or a TagContactData. Any
        /// other Param is ignored.
        /// </summary>
        public void Receive(EditGroupWindowAction obj)
        {
            switch(obj.Type)
            {
                case EditGroupWindowActionType.KickContact:
                    if(obj.Param is Contact)
                    {
                        var contact = obj.Param as Contact;
                        if (contact.IsBotAccount())
                        {
                            this.KickBotFromChatroom(contact);
                        }
                        else
                        {
                            this.KickFromChatroom(contact);
                        }
                    }
                    else if(obj.Param is TagContactData)
                    {
                        var contact = obj.Param as TagContactData;
                        this.KickContactFromTag(contact);
                    }
                    break;
            }
        }

        /// <summary>
        /// Removes one contact from a tag through the service, passing one-element lists of user id
        /// and contact type. ResCode 1 or 800 counts as success. On success KickContactSuccess is
        /// sent before the local list and database are updated; any other code or an error callback
        /// sends ServiceError.
        /// </summary>
        private void KickContactFromTag(TagContactData? contact)
        {
            List<long> userIds = new List<long>();
            List<int> contactTypes = new List<int>();
            userIds.Add(contact.UserId);
            contactTypes.Add(contact.ContactType);

            AccountManager.GetInstance().DeleteTagContact(
                data =>
                {
                    var jobj = data as JsonObject;
                    // ResCode is read by parsing its string form, so a missing or non-numeric
                    // value throws inside the callback.
                    var resCode = int.Parse(jobj["ResCode"].ToString());

                    if (resCode == 1 || resCode == 800)
                    {
                        WeakReferenceMessenger.Default.Send(new EditGroupWindowAction { Type = EditGroupWindowActionType.KickContactSuccess, Param = contact });
                        RemoveTagContact(this.tagData, contact);
                    }
                    else
                    {
                        WeakReferenceMessenger.Default.Send(new EditGroupWindowAction { Type = EditGroupWindowActionType.ServiceError });
                    }
                },
                error =>
                {
                    LogUtil.GetInstance().Debug(typeof(EditGroupWindowViewModel), error.Message);
                    WeakReferenceMessenger.Default.Send(new EditGroupWindowAction { Type = EditGroupWindowActionType.ServiceError });

                },
                DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                contact.TagId, userIds, contactTypes
            );
        }

        /// <summary>
        /// Scans backwards and removes only the first entry matching both UserId and ContactType.
        /// The database delete runs whether or not a list entry matched.
        /// </summary>
        private void RemoveTagContact(TagData? tagData, TagContactData? contact)
        {
            for (int i = tagData.TagMembers.Count - 1; i >= 0; i--)
            {
                if (tagData.TagMembers[i].UserId == contact.UserId && tagData.TagMembers[i].ContactType == contact.ContactType)
                {
                    tagData.TagMembers.RemoveAt(i);
                    break;
                }
            }

            DBManager.GetInstance().DeleteTagContact(contact.TagId, contact);
        }

        private void KickBotFromChatroom(Contact? contact)
        {
            AccountManager.GetInstance().KickBotFromChatroom(
                data =>
                {
                    var jobj = data as JsonObject;
                    var resCode = int.Parse(jobj["ResCode"].ToString());

                    if (resCode == 1)
                    {
                        WeakReferenceMessenger.Default.Send(new EditGroupWindowAction { Type = EditGroupWindowActionType.KickContactSuccess, Param = contact });
                        RemoveGroupContact(this.groupInfo, contact);
                    }
                    else if (resCode == 31)
                    {
                        WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.ShowNoPermission });
                    }
                    else
                    {
                        WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.ServiceError });
                    }
                },
                error =>
                {
                    LogUtil.GetInstance().Debug(typeof(EditGroupWindowViewModel), error.Message);
                    WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.ServiceError });
                },
                DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                this.groupInfo.ID, contact.AccountName.Substring(1)
            );
        }

        private void KickFromChatroom(Contact? contact)
        {
            // Groups of GroupType 1 use the anonymous-room call with a list of account names.
            // Other groups use KickFromChatroom, whose callback returns InviteeData and reports
            // through status instead of ResCode. Both map 1 to success, 31 to no permission and
            // anything else to ServiceError.
            if (this.groupInfo.GroupType == 1)
            {
                var accounts = new List<string>();
                accounts.Add(contact.AccountName);
                AccountManager.GetInstance().AnonymousRoomKickMember(
                    data =>
                    {
                        var jobj = data as JsonObject;
                        // Here ResCode is converted by an explicit JsonNode cast, so it must be a
                        // JSON number rather than a numeric string.
                        var resCode = (int)jobj["ResCode"];

                        if (resCode == 1)
                        {
                            WeakReferenceMessenger.Default.Send(new EditGroupWindowAction { Type = EditGroupWindowActionType.KickContactSuccess, Param = contact });
                            RemoveGroupContact(this.groupInfo, contact);
                        }
                        else if (resCode == 31)
                        {
                            WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.ShowNoPermission });
                        }
                        else
                        {
                            WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.ServiceError });
                        }
                    },
                    error =>
                    {
                        LogUtil.GetInstance().Debug(typeof(EditGroupWindowViewModel), error.Message);
                        WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.ServiceError });
                    },
                    DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    this.groupInfo.ID, accounts
                    );
            }
            else
            {
                AccountManager.GetInstance().KickFromChatroom(
                data =>
                {
                    var invitee = data as Api.Account.Data.InviteeData;

                    if(invitee.status == 1)
                    {
                        WeakReferenceMessenger.Default.Send(new EditGroupWindowAction { Type = EditGroupWindowActionType.KickContactSuccess, Param = contact });
                        RemoveGroupContact(this.groupInfo, contact);
                    }
                    else if (invitee.status == 31)
                    {
                        WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.ShowNoPermission });
                    }
                    else
                    {
                        WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.ServiceError });
                    }

                },
                error =>
                {
                    LogUtil.GetInstance().Debug(typeof(EditGroupWindowViewModel), error.Message);
                    WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.ServiceError });
                },
                    DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    this.groupInfo.ID, contact.AccountName
                    );
            }
        }
        /// <summary>
        /// Edits the member or bot JSON after a successful kick. Only the member branch sends
        /// GroupTitleChanged, and only when MemberList was not empty. Only the bot branch writes to
        /// the database.
        /// </summary>
        private void RemoveGroupContact(GroupInfo? gInfo, Contact? contact)
        {
            if (contact.IsBotAccount())
            {
                JsonArray jsonArray;
                // An empty BotIds string is treated as an empty array rather than parsed.
                if (gInfo.BotIds != "")
                {
                    jsonArray = JsonNode.Parse(gInfo.BotIds) as JsonArray;
                }
                else
                {
                    jsonArray = new JsonArray();
                }
                // Bot entries may be objects holding the id under "U" or bare numeric ids. The
                // scan runs backwards and stops after removing the first match.
                for (int i = jsonArray.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        if(jsonArray[i] is JsonObject)
                        {
                            JsonObject j = jsonArray[i] as JsonObject;
                            if ((long)j["U"] == contact.UserId)
                            {
                                jsonArray.RemoveAt(i);
                                break;
                            }
                        }
                        else
                        {
                            if ((long)jsonArray[i] == contact.UserId)
                            {
                                jsonArray.RemoveAt(i);
                                break;
                            }
                        }
                        
                    }
                    catch (Exception)
                    {
                        
                    }
                    
                }
                // The bot list is serialized with ToString here, not ToRelaxedJson, for both the
                // database and the in-memory copy.
                DBManager.GetInstance().UpdateGroupBotIds(gInfo.ID, jsonArray.ToString());
                gInfo.BotIds = jsonArray.ToString();
            }
            else
            {
                if (gInfo.MemberList != "")
                {
                    JsonArray jsonArray = CommonUtil.GetJArray(gInfo.MemberList);
                    bool isSame = false;
                    // Enumeration restarts after each removal, since a JsonArray cannot be
                    // modified during foreach. The loop repeats until a pass finds no match, so
                    // every entry with that account name is removed, including duplicates.
                    do
                    {
                        isSame = false;
                        foreach (JsonObject jsonObject in jsonArray.OfType<JsonObject>())
                        {
                            if (jsonObject["N"].ToString() == contact.AccountName)
                            {
                                isSame = true;
                                jsonArray.Remove(jsonObject);
                                break;
                            }
                        }

                    } while (isSame);
                    gInfo.MemberList = jsonArray.ToRelaxedJson();
                    WeakReferenceMessenger.Default.Send(new EditGroupWindowViewModel.EditGroupWindowAction { Type = EditGroupWindowViewModel.EditGroupWindowActionType.GroupTitleChanged, Param = gInfo });
                }
            }                        
        }


        /// <summary>
        /// Asks listeners to load the list for whichever subject is set; in group mode ToBeConfirm
        /// selects LoadDataWithoutMe.
        /// </summary>
        private void LoadData()
        {
            if (groupInfo != null)
            {
                if (this.ToBeConfirm)
                {
                    WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.LoadDataWithoutMe, Param = groupInfo });
                }
                else
                {
                    WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.LoadData, Param = groupInfo });
                }
                
            }
            else if(tagData != null)
            {
                WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.LoadData, Param = tagData });
            }
        }

        /// <summary>
        /// Raises PropertyChanged only when the value actually changes.
        /// </summary>
        public string TitleText
        {
            get
            {
                return titleText;
            }
            set
            {
                if (titleText != value)
                {
                    titleText = value;
                    this.OnPropertyChanged("TitleText");
                }
            }
        }

        public ICommand AddCommand { get; set; }
        public ICommand ChatCommand { get; set; }
        private string titleText;
        /// <summary>
        /// Command handler; the command parameter is ignored and the request carries the current
        /// group or tag.
        /// </summary>
        private void AddMember(object data)
        {
            if(groupInfo != null)
            {
                WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.ShowAddMemberWindow, Param = groupInfo });
            }
            else if(tagData != null)
            {
                WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.ShowAddMemberWindow, Param = tagData });
            }
        }

        /// <summary>
        /// Sent even in tag mode, where groupInfo is null.
        /// </summary>
        private void GoChat(object data)
        {
            WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.GoChat, Param = groupInfo });
            
        }

        /// <summary>
        /// Must be called when the window closes; otherwise the MqttEvent subscription keeps this
        /// instance alive and it keeps handling messages.
        /// </summary>
        public void Dispose()
        {
            UnregisterMessenger();
        }

        public string AppIcon
        {
            get; set;
        }

        public bool ToBeConfirm { get; set; }

        /// <summary>
        /// Closes the window when the group being left has the same ID as the one shown here; a
        /// null group, or tag mode, does nothing.
        /// </summary>
        private void OnLeaveGroup(GroupInfo? group, bool canGetChatrooms)
        {
            if (group != null && groupInfo != null && group.ID == groupInfo.ID)
            {
                WeakReferenceMessenger.Default.Send(new EditGroupWindowAction() { Type = EditGroupWindowActionType.CloseWindow });
            }
        }
    }
}
