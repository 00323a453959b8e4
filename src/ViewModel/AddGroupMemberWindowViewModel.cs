/*
 * View model for a window that lets the user pick contacts, tag groups, bots and, for one app
 * variant, enterprise members to invite into an existing group chat. The constructor builds the
 * candidate list on a thread-pool thread and publishes it through the weak-reference messenger
 * with the LoadData action. The user's picks arrive as ToggleAddMember messages and collect in
 * ContactList. An Invite message starts a chain: bots are invited one by one, then the remaining
 * accounts are invited, first fetching the server public key when a group key exists. Every
 * outcome is reported back as further messages.
 */
using System;
using System.ComponentModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows.Interop;
using System.Windows.Input;
using LorraRex.Util;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Api.Account;

using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows.Controls.Primitives;
using System.Security.Policy;

using System.Linq;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// Registers for two message types, so it reacts both to messages from the group-creation flow
    /// and to its own AddGroupMemberWindowAction messages, including the ones it sends itself.
    /// </summary>
    public class AddGroupMemberWindowViewModel : BindableBase, CommunityToolkit.Mvvm.Messaging.IRecipient<Util.NewMvvmAction.CreateGroupWindowAction>, CommunityToolkit.Mvvm.Messaging.IRecipient<AddGroupMemberWindowViewModel.AddGroupMemberWindowAction>
    {
        /// <summary>
        /// Contacts the user has currently toggled on for invitation. HandleInvite reads it, and
        /// InviteMemeber trims it after a successful call.
        /// </summary>
        ObservableCollection<Contact> contactList = new ObservableCollection<Contact>();
        private GroupInfo groupInfo;
        /// <summary>
        /// Raised and lowered by ToggleAddMember, then overwritten when the background load
        /// finishes. Nothing in this class reads it.
        /// </summary>
        private int memberCount;
        /// <summary>
        /// Starts true, so adding is allowed until the load finds no candidates or an invite is in
        /// progress.
        /// </summary>
        private bool enableAddMember = true;
        /// <summary>
        /// True only when the IsOPVersion setting equals "1". LoadData reads it to decide whether
        /// to add enterprise members to the candidates.
        /// </summary>
        private bool IsOpUser = false;

        /// <summary>
        /// The group being extended is kept for the whole lifetime of the object. Its member list,
        /// bot ids, keys and MainChatroomId decide both the candidate list and which invite API is
        /// used.
        /// </summary>
        public AddGroupMemberWindowViewModel(GroupInfo groupInfo)
        {
            // 기본언어 설정
            LanguageUtil.SetLanguage();

            // The field must be set before LoadData runs, because the queued work reads groupInfo
            // from another thread.
            this.groupInfo = groupInfo;
            if (DataManager.GetInstance().GetSetting(SettingKeys.IsOPVersion) == "1")
            {
                IsOpUser = true;
            }

            // A positive MainChatroomId marks this group as a sub chatroom. Candidates then come
            // from the main chatroom's members instead of from tags and all contacts.
            if (groupInfo.MainChatroomId > 0)
            {
                LoadData(true);
            }
            else
            {
                LoadData(false);
            }

            // Registration happens after LoadData is queued. A LoadData message sent by the worker
            // is received by this object only if it arrives after this call, and other recipients
            // get it either way.
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.RegisterAll(this);
            // Because isDarkMode is fixed to true, AppIcon is always the white icon path.
            bool isDarkMode = true; // 임시로 다크모드로 로딩시키기
            AppIcon = isDarkMode ? @"/Images/TalleRa_win_white.ico" : @"/Images/TalleRa_win.ico";
        }

        /// <summary>
        /// Replacing the collection raises no property change. Observers see edits only through the
        /// collection's own change events.
        /// </summary>
        public ObservableCollection<Contact> ContactList
        {
            get { return contactList; }
            set
            {
                if (contactList != value)
                {
                    contactList = value;
                }
            }
        }

        /// <summary>
        /// Only ToggleAddMember is handled here. Any other CreateGroupWindowAction, including the
        /// RemoveMember this class sends, falls through the switch and does nothing.
        /// </summary>
        public void Receive(NewMvvmAction.CreateGroupWindowAction action)
        {
            switch (action.Type)
            {
                // 스탭 선택
                case global::LorraRex.Util.NewMvvmAction.CreateGroupWindowActionType.ToggleAddMember:
                    ToggleAddMember(action.Param as global::LorraRex.DB.Data.Contact);
                    break;
            }
        }

        /// <summary>
        /// 스탭., 그룹 추가
        /// </summary>
        /// <param name="param"></param>
        private void ToggleAddMember(Contact param)
        {
            // Matching is done by AccountName, not by object identity. A second toggle of the same
            // account, even through a different Contact instance, removes the earlier entry.
            bool isFind = false;
            foreach (Contact item in ContactList)
            {
                if (item.AccountName == param.AccountName)
                {
                    isFind = true;
                    // Removing while iterating is allowed here only because the loop breaks
                    // immediately afterwards. Without the break, the next MoveNext would throw
                    // because the collection was modified.
                    ContactList.Remove(item);
                    memberCount--;

                    // Announces the removed entry, the one held in ContactList, rather than param,
                    // so receivers get the instance they were given earlier.
                    CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new NewMvvmAction.CreateGroupWindowAction()
                    {
                        Type = NewMvvmAction.CreateGroupWindowActionType.RemoveMember,
                        Param = item
                    });
                    break;
                }
            }

            if (!isFind)
            {
                ContactList.Add(param);
                memberCount++;
            }
        }

        /// <summary>
        /// The whole body runs on a thread-pool thread, so the constructor returns before any
        /// candidates exist. Results leave only through the LoadData message at the end. subGroup
        /// selects the main-chatroom source instead of tags plus all contacts. Enterprise members
        /// may be appended in either case.
        /// </summary>
        private void LoadData(bool subGroup)
        {
            ThreadPool.QueueUserWorkItem((o) =>
            {

            memberCount = 0;

            // Account names already offered as ordinary contacts. The enterprise-member pass uses
            // it to avoid listing the same account twice.
            List<string> selectedList = new List<string>();
            ObservableCollection<CompoundContact> compoundList = new ObservableCollection<CompoundContact>();
            // Current members of the group, parsed from its JSON member list. Each entry is
            // matched through GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT.
            JsonArray alreadyMemberList = CommonUtil.GetJArray(groupInfo.MemberList);
            if (subGroup == false)
            {
                List<TagData> tagData = DBManager.GetInstance().GetTagInfo();
                // Both loops run from the last index down. RemoveAt(err) then shifts only entries
                // that were already visited, so no contact is skipped.
                for (int i = tagData.Count - 1; i >= 0; i--)
                {
                    List<TagContactData> tagContactList = DBManager.GetInstance().GetTagContactInfo(tagData[i].TagId);
                    for (int err = tagContactList.Count - 1; err >= 0; err--)
                    {
                        // Only contacts with ContactType 1 stay. Every other type is removed in
                        // the else branch.
                        if (tagContactList[err].ContactType == 1) // 삭제되지 않은 계정
                        {
                            bool isFind = false;
                            foreach (JsonObject item in alreadyMemberList.OfType<JsonObject>())
                            {
                                // Each existing member entry must contain the account key.
                                // ToString on a missing key would throw inside the worker.
                                string accountName = item[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();
                                if (accountName == tagContactList[err].UserName)
                                {
                                    isFind = true;
                                    break;
                                }
                            }

                            if (isFind == true)
                            {
                                // Accounts that already belong to the group are dropped from the
                                // tag, so a tag lists only people who can still be invited.
                                tagContactList.RemoveAt(err);
                            }
                            else
                            {
                                Contact sc = DataManager.GetInstance().GetContact(tagContactList[err].UserName, false);
                                // Blocked or deleted contacts are also dropped. The survivors get
                                // the display name and thumbnail fields copied from the full
                                // Contact record.
                                if (sc.Block == true || sc.IsDelete == true)
                                {
                                    tagContactList.RemoveAt(err);
                                }
                                else
                                {
                                    tagContactList[err].DisplayName = sc.GetDisplayName();
                                    tagContactList[err].IsGroup = "2";
                                    tagContactList[err].ThumbPath = sc.ThumbPath;
                                    tagContactList[err].DefaultThumbColor = sc.DefaultThumbColor;
                                    tagContactList[err].DefaultThumbText = sc.DefaultThumbText;
                                    // An empty ThumbBmp falls back to ThumbPath. For example,
                                    // ThumbBmp "" with ThumbPath "a.png" gives "a.png".
                                    tagContactList[err].ThumbBmp = sc.ThumbBmp == "" ? sc.ThumbPath : sc.ThumbBmp;
                                }
                            }
                        }
                        else
                        {
                            tagContactList.RemoveAt(err);
                        }
                    }

                    // The tag is added even when every member was filtered out, so empty tags
                    // still appear as entries.
                    tagData[i].TagMembers = tagContactList;
                    compoundList.Add(new CompoundContact(2, null, null, tagData[i]));
                }
            }
            List<string> botAccountNameList = new List<string>();
            // Ids of bots already in the group. Bots in this list are left out of the candidates
            // further down.
            List<long> botIdList = groupInfo.GetBotIds();
            foreach (long botId in botIdList)
            {
                Contact botContact = DBManager.GetInstance().GetContactByUserId(botId, true);
                if (botContact == null)
                {
                    // When a bot in the group is unknown to the local database, a lookup is
                    // requested by id. Its result is not used in this method.
                    Messages.GetMessageManager.GetInstance().GetBotInfoById(botId);
                }
            }

            ObservableCollection<Contact> botModelList = new ObservableCollection<Contact>();
            if (subGroup == true)
            {
                GroupInfo mainChatroom = DataManager.GetInstance().GetGroupInfo(groupInfo.MainChatroomId);
                List<Contact> mainChatRoomMembers = DataManager.GetInstance().GetGroupMember(mainChatroom);
                foreach (Contact item in mainChatRoomMembers)
                {
                    bool isAlreadyMember = false;
                    // Scans backwards so RemoveAt(i) is safe. Each matched member is removed from
                    // alreadyMemberList, which shortens later scans, including the enterprise pass
                    // below.
                    for (int i = alreadyMemberList.Count - 1; i >= 0; i--)
                    {
                        JsonObject alreadyMember = alreadyMemberList[i] as JsonObject;
                        string accountName = alreadyMember[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();
                        if (item.AccountName == accountName)
                        {
                            alreadyMemberList.RemoveAt(i); // 이미 그룹에 포함되어있다면 제외
                            isAlreadyMember = true;
                            break;
                        }

                    }

                    // Current members are skipped. Bots go to botModelList unless already in the
                    // group, and everyone else is listed as a contact.
                    if (isAlreadyMember)
                    {
                        continue;
                    }
                    else if (item.IsBotAccount())
                    {
                        if (!botIdList.Contains(item.UserId))
                        {
                            botModelList.Add(item);
                        }
                    }
                    else
                    {
                        CompoundContact cc = new CompoundContact(0, item, true);
                        // Every main-chatroom member listed here gets the same display status text
                        // from the resource dictionary. Only those with Friend set are recorded in
                        // selectedList.
                        cc.DisplayStatus = Application.Current.Resources["STRING_LABEL_FRIEND_ME"].ToString();
                        compoundList.Add(cc);
                        if (item.Friend == true)
                        {
                            selectedList.Add(item.AccountName);
                        }
                    }
                }
            }
            else
            {
                ObservableCollection<Contact> myCollList = DBManager.GetInstance().GetAllContacts(true);
                foreach (Contact item in myCollList)
                {
                    // Deleted contacts are never offered, and IsSelected is cleared so no earlier
                    // selection carries into this window.
                    if (item.IsDelete == true)
                    {
                        continue;
                    }
                    item.IsSelected = false;
                    bool isAlreadyMember = false;
                    foreach (JsonObject alreadyMember in alreadyMemberList.OfType<JsonObject>())
                    {
                        string accountName = alreadyMember[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();
                        // Collects every existing member's account name once, without duplicates.
                        // The name botAccountNameList does not match its use here, and its final
                        // count becomes memberCount. Because the inner loop stops at the first
                        // match, a name is added only if some contact's scan reaches it. The list
                        // stays empty in the sub-group path.
                        if (botAccountNameList.IndexOf(accountName) == -1)
                        {
                            botAccountNameList.Add(accountName);
                        }

                        if (accountName == item.AccountName)
                        {
                            isAlreadyMember = true;
                            break;
                        }
                    }

                    if (isAlreadyMember == false)
                    {
                        // 봇계정인 경우 별도리스트로 관리
                        if (item.IsBotAccount())
                        {
                            if (!botIdList.Contains(item.UserId))
                            {
                                botModelList.Add(item);
                            }
                        }
                        else
                        {
                            // Non-bot candidates are listed and recorded in selectedList so the
                            // enterprise pass will not add them again.
                            compoundList.Add(new CompoundContact(0, item, null));
                            selectedList.Add(item.AccountName);
                        }
                    }
                }

            }

            // Bots are appended after all people and tags, each with the same resource-based
            // display status.
            foreach (Contact item in botModelList)
            {
                CompoundContact cc = new CompoundContact(0, item, null);
                cc.DisplayStatus = Application.Current.Resources["STRING_LABEL_ENTRIGHT_TITLE"].ToString();
                compoundList.Add(cc);
            }

            if (IsOpUser == true)
            {
                List<Contact> emContactList = new List<Contact>();
                // Fills emContactList through the ref argument. Entries whose account is already
                // in selectedList or already a group member are skipped. The rest are added with
                // kind 4.
                DBManager.GetInstance().GetEnterpriseMemberList(ref emContactList);
                foreach (Contact item in emContactList)
                {
                    if (selectedList.Contains(item.AccountName) == true)
                    {
                        continue;
                    }
                    item.IsSelected = false;
                    bool isAlreadyMember = false;
                    foreach (JsonObject alreadyMember in alreadyMemberList.OfType<JsonObject>())
                    {
                        string accountName = alreadyMember[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();
                        if (accountName == item.AccountName)
                        {
                            isAlreadyMember = true;
                            break;
                        }
                    }

                    if (isAlreadyMember == false)
                    {
                        compoundList.Add(new CompoundContact(4, item, null, null));
                    }
                }

                emContactList.Clear();
            }

            // In the sub-group path this gives 0, because botAccountNameList is filled only in the
            // other branch.
            memberCount = botAccountNameList.Count;

            // With no candidates at all, the add action is disabled before the list is published.
            if (compoundList.Count <= 0)
            {
                EnableAddMember = false;
            }

            // The candidate list is sent as the Param of a LoadData message, sent from the worker
            // thread.
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
            {
                Type = AddGroupMemberWindowActionType.LoadData,
                Param = compoundList
            });
            });
        }

        /// <summary>
        /// Raises a change notification only when the value actually changes. Setting the same
        /// value twice notifies once.
        /// </summary>
        public bool EnableAddMember
        {
            get { return enableAddMember; }
            set
            {
                if (enableAddMember != value)
                {
                    enableAddMember = value;
                    OnPropertyChanged("EnableAddMember");
                }
            }
        }

        public string AppIcon { get; set; }

        /// <summary>
        /// Removes both message registrations made in the constructor. Until this is called, the
        /// object keeps receiving messages for as long as it is alive.
        /// </summary>
        public void Dispose()
        {
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.UnregisterAll(this);
        }

        /// <summary>
        /// Invite arrives from outside. EnableAddMember is sent by this class itself, among other
        /// senders, and is applied to the bound property.
        /// </summary>
        public void Receive(AddGroupMemberWindowAction action)
        {
            switch (action.Type)
            {
                case AddGroupMemberWindowActionType.Invite:
                    // The wait cursor is set through the dispatcher, because the invite flow may
                    // continue on other threads. Each terminal path below clears it the same way.
                    DispatcherUtil.BeginInvoke(new Action(() => { Mouse.OverrideCursor = Cursors.Wait; }));

                    // Disables adding while the request runs. Since this object is registered for
                    // the message, the send reaches the EnableAddMember case below, besides any
                    // other recipients.
                    CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                    {
                        Type = AddGroupMemberWindowActionType.EnableAddMember,
                        Param = false
                    });

                    HandleInvite();

                    break;
                case AddGroupMemberWindowActionType.EnableAddMember:
                    // Param is parsed from its string form, so it must be a bool or a string such
                    // as "True" or "False". Any other value throws.
                    EnableAddMember = bool.Parse(action.Param.ToString());
                    break;
            }
        }

        /// <summary>
        /// Splits the picks into bots and a comma-joined list of everyone else. For example, picks
        /// alice, bot1 and bob give invitee "alice,bob" and bots [bot1]. Bots start their own
        /// invite chain. A non-empty invitee is then sent with or without the group key, depending
        /// on whether one is stored.
        /// </summary>
        private void HandleInvite()
        {
            if (ContactList.Count > 0)
            {
                List<Contact> botContactList = new List<Contact>();
                string invitee = "";
                foreach (Contact item in ContactList)
                {
                    if (item.IsBotAccount())
                    {
                        botContactList.Add(item);
                    }
                    else
                    {
                        // The comma is added only before the second and later names, so the result
                        // has no leading or trailing separator.
                        if (invitee == string.Empty)
                        {
                            invitee += item.AccountName;
                        }
                        else
                        {
                            invitee += ("," + item.AccountName);
                        }
                    }
                }

                if (botContactList.Count > 0)
                {
                    // The first bot is taken out and the rest passed along. InviteBot calls itself
                    // once per remaining bot.
                    Contact botContact = botContactList[0];
                    botContactList.Remove(botContact);
                    InviteBot(groupInfo.ID, botContact, botContactList, invitee);
                }

                // 봇계정 포함하여 모든 계정을 호출했던 경우에도 봇계정만 단독으로 초대하는 경우에는 아래의 구문은 skip 한다.
                if (invitee.Length > 0) 
                {
                    GroupKey groupKey = DataManager.GetInstance().GetGroupKey(groupInfo.ID, groupInfo.HashID);
                    // Without a stored group key, the invite is sent at once with an empty
                    // encrypted key and hash id 0. With a key, the server's public key is fetched
                    // first so the group key can be encrypted for it.
                    if (groupKey == null)
                    {
                        InviteMemeber(groupInfo.ID, invitee, null);
                    }
                    else
                    {
                        DoGetServerPublishKey(groupInfo.ID, invitee, groupKey);
                    }
                }
            }
            else
            {
                // When nothing was picked, no request is made. The UI is restored and
                // InviteSuccess is sent with the empty ContactList.
                DispatcherUtil.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));

                CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                {
                    Type = AddGroupMemberWindowActionType.EnableAddMember,
                    Param = true
                });

                CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                {
                    Type = AddGroupMemberWindowActionType.InviteSuccess,
                    Param = ContactList
                });
            }
        }

        /// <summary>
        /// Asks the server for a public key, authenticated with the account and the Token setting.
        /// On code 1, the key and request id are passed to InviteMemeber. Any other code, and any
        /// failure callback, restores the cursor, re-enables adding and reports ServiceError.
        /// </summary>
        private void DoGetServerPublishKey(long groupId, string invitee, GroupKey groupKey)
        {
            AccountManager.GetInstance().GetServerPublicKey(delegate (object data)
            {
                //서버키 발급 응답
                JsonObject result = data as JsonObject;
                // The response must hold a numeric "code". int.Parse throws on a missing or
                // non-numeric value.
                int resCode = int.Parse(result["code"].ToString());
                if (resCode == 1)
                {
                    //정상응답
                    string publicKey = result["public_key"].ToString();
                    string requestId = result["request_id"].ToString();
                    InviteMemeber(groupId, invitee, groupKey, publicKey, requestId);
                }
                else
                {
                    DispatcherUtil.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));

                    CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                    {
                        Type = AddGroupMemberWindowActionType.EnableAddMember,
                        Param = true
                    });

                    CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                    {
                        Type = AddGroupMemberWindowActionType.ServiceError
                    });
                }
            }, delegate (Exception error)
            {
                DispatcherUtil.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));

                CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                {
                    Type = AddGroupMemberWindowActionType.EnableAddMember,
                    Param = true
                });

                CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                {
                    Type = AddGroupMemberWindowActionType.ServiceError
                });
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        /// <summary>
        /// With a group key, the key is encrypted with the server's RSA public key and sent along
        /// with its HashID and the request id. Without one, these stay empty, 0 and "". Sub
        /// chatrooms use InviteToSubChatroom with a JSON array of names and the ApiJwtTokenV4
        /// setting. Other groups use InviteToChatroom with the comma string and the Token setting.
        /// </summary>
        private void InviteMemeber(long groupId, string invitee, GroupKey groupKey = null, string publicKey = "", string requestId = "")
        {
            string encGroupKeyHex = string.Empty;
            long groupKeyHashId = 0;

            if (groupKey != null)
            {
                try
                {
                    // The server's public key is decoded into an RSA provider. The group key is
                    // then encrypted with it to fill encGroupKeyHex.
                    System.Security.Cryptography.RSACryptoServiceProvider AES256Key = SecureUtil.DecodeRSAPublicKey(publicKey);
                    encGroupKeyHex = SecureUtil.EncodeAESKey(groupKey.Key, AES256Key);
                    groupKeyHashId = groupKey.HashID;
                }
                catch (Exception)
                {

                }
            }

            if (groupInfo.MainChatroomId > 0)
            {
                JsonArray inviteeArray = new JsonArray();
                // The comma list is turned back into separate names. For example, "alice,bob"
                // becomes the JSON array ["alice","bob"].
                string[] splits = invitee.Split(',');
                foreach (string item in splits)
                {
                    inviteeArray.Add(item);
                }
                AccountManager.GetInstance().InviteToSubChatroom(delegate (object data)
                {
                    JsonObject response = data as JsonObject;
                    // A missing "result" reads as 0 and falls into the final else branch, which
                    // reports ServiceError.
                    int isSuccess = CommonUtil.GetIntFromJson(response, "result", 0);
                    if (isSuccess == 1)
                    {
                        // ContactList is edited inside the dispatcher callback, together with the
                        // cursor reset and the re-enable.
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            Mouse.OverrideCursor = null;
                            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                            {
                                Type = AddGroupMemberWindowActionType.EnableAddMember,
                                Param = true
                            });

                            // Accounts the server names in error_list are removed from ContactList
                            // before InviteSuccess is sent. For example, picks alice and bob with
                            // error_list "bob" report only alice. Only the first matching entry
                            // per name is removed.
                            string errorList = CommonUtil.GetStringFromJson(response, "error_list", "");
                            if (errorList.Length > 0)
                            {
                                List<string> errorArray = errorList.Split(',').ToList();
                                for (int i = 0; i < errorArray.Count; i++)
                                {
                                    string accountName = errorArray[i];
                                    for (int j = 0; j < ContactList.Count; j++)
                                    {
                                        if (ContactList[j].AccountName.Equals(accountName))
                                        {
                                            ContactList.RemoveAt(j);
                                            break;
                                        }
                                    }

                                }
                            }
                            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                            {
                                Type = AddGroupMemberWindowActionType.InviteSuccess,
                                Param = ContactList
                            });

                        }), 0);
                    }
                    else if (isSuccess == 56)
                    {
                        // Result 56 clears the cursor and sends OverLimit. This branch sends no
                        // EnableAddMember message.
                        DispatcherUtil.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));
                        // 그룹인원 한계초과
                        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                        {
                            Type = AddGroupMemberWindowActionType.OverLimit
                        });
                    }
                    else if (isSuccess == 31)
                    {
                        // Result 31 clears the cursor and sends ShowNoPermission. Adding is not
                        // re-enabled here either.
                        DispatcherUtil.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));

                        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                        {
                            Type = AddGroupMemberWindowActionType.ShowNoPermission
                        });
                    }
                    else if (isSuccess == 1201 || isSuccess == 1202 || isSuccess == 1203)
                    {
                        // Results 1201 to 1203 send only ServiceError, with no re-enable message.
                        DispatcherUtil.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));

                        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                        {
                            Type = AddGroupMemberWindowActionType.ServiceError
                        });
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));

                        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                        {
                            Type = AddGroupMemberWindowActionType.EnableAddMember,
                            Param = true
                        });

                        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                        {
                            Type = AddGroupMemberWindowActionType.ServiceError
                        });
                    }
                }, delegate (Exception error)
                {
                    DispatcherUtil.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));

                    CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                    {
                        Type = AddGroupMemberWindowActionType.EnableAddMember,
                        Param = true
                    });

                    CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                    {
                        Type = AddGroupMemberWindowActionType.ServiceError
                    });
                }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.ApiJwtTokenV4), groupId, inviteeArray, encGroupKeyHex, groupKeyHashId, requestId);
            }
            else
            {
                // Same response handling as the sub-chatroom branch, except that no separate case
                // exists for 1201 to 1203. Any result other than 1, 56 or 31 re-enables adding and
                // reports ServiceError.
                AccountManager.GetInstance().InviteToChatroom(delegate (object data)
                {
                    JsonObject response = data as JsonObject;
                    int isSuccess = CommonUtil.GetIntFromJson(response, "result", 0);
                    if (isSuccess == 1)
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            Mouse.OverrideCursor = null;
                            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                            {
                                Type = AddGroupMemberWindowActionType.EnableAddMember,
                                Param = true
                            });

                            // Failed accounts are trimmed from ContactList before it is reported,
                            // the same way as in the sub-chatroom branch.
                            string errorList = CommonUtil.GetStringFromJson(response, "error_list", "");
                            if (errorList.Length > 0)
                            {
                                List<string> errorArray = errorList.Split(',').ToList();
                                for (int i = 0; i < errorArray.Count; i++)
                                {
                                    string accountName = errorArray[i];
                                    for (int j = 0; j < ContactList.Count; j++)
                                    {
                                        if (ContactList[j].AccountName.Equals(accountName))
                                        {
                                            ContactList.RemoveAt(j);
                                            break;
                                        }
                                    }

                                }
                            }
                            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                            {
                                Type = AddGroupMemberWindowActionType.InviteSuccess,
                                Param = ContactList
                            });

                        }), 0);
                    }
                    else if (isSuccess == 56)
                    {
                        DispatcherUtil.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));
                        // 그룹인원 한계초과
                        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                        {
                            Type = AddGroupMemberWindowActionType.OverLimit
                        });
                    }
                    else if (isSuccess == 31)
                    {
                        DispatcherUtil.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));

                        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                        {
                            Type = AddGroupMemberWindowActionType.ShowNoPermission
                        });
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));

                        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                        {
                            Type = AddGroupMemberWindowActionType.EnableAddMember,
                            Param = true
                        });

                        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                        {
                            Type = AddGroupMemberWindowActionType.ServiceError
                        });
                    }
                }, delegate (Exception error)
                {
                    DispatcherUtil.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));

                    CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                    {
                        Type = AddGroupMemberWindowActionType.EnableAddMember,
                        Param = true
                    });

                    CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                    {
                        Type = AddGroupMemberWindowActionType.ServiceError
                    });
                }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), groupId, invitee, encGroupKeyHex, groupKeyHashId, requestId);
            }
        }

        /// <summary>
        /// Invites one bot, then on success either recurses with the next bot or, once none are
        /// left, hands the non-bot names to InviteMemeber without a group key. When no names and no
        /// bots remain, the flow finishes with InviteSuccess. botContactList is consumed as the
        /// chain advances.
        /// </summary>
        private void InviteBot(long groupId, Contact botContact, List<Contact> botContactList, string invitee)
        {
            AccountManager.GetInstance().InviteBotToChatroom(delegate (object data)
            {
                JsonObject response = data as JsonObject;
                // Here "result" is parsed directly, so a missing or non-numeric value throws
                // instead of defaulting.
                int isSuccess = int.Parse(response["result"].ToString());
                if (isSuccess == 1)
                {
                    // This is the end of a bots-only invite. The UI is restored and the full
                    // ContactList is reported as successful.
                    if (invitee == string.Empty && botContactList.Count == 0)
                    {
                        DispatcherUtil.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));

                        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                        {
                            Type = AddGroupMemberWindowActionType.EnableAddMember,
                            Param = true
                        });

                        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                        {
                            Type = AddGroupMemberWindowActionType.InviteSuccess,
                            Param = ContactList
                        });
                    }
                    else
                    {
                        if (botContactList.Count == 0)
                        {
                            // After the last bot, the remaining accounts are invited through
                            // InviteMemeber with only groupId and invitee, so the group key
                            // arguments keep their defaults.
                            InviteMemeber(groupId, invitee);
                        }
                        else
                        {
                            Contact botContact = botContactList[0];
                            botContactList.Remove(botContact);
                            InviteBot(groupId, botContact, botContactList, invitee);
                        }

                    }

                }
                else if (isSuccess == 31)
                {
                    // Result 31 ends the chain with ShowNoPermission. Bots still queued are not
                    // invited.
                    DispatcherUtil.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));

                    CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                    {
                        Type = AddGroupMemberWindowActionType.ShowNoPermission
                    });
                }
                else
                {
                    DispatcherUtil.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));

                    CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                    {
                        Type = AddGroupMemberWindowActionType.EnableAddMember,
                        Param = true
                    });

                    CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                    {
                        Type = AddGroupMemberWindowActionType.ServiceError
                    });
                }
            }, delegate (Exception e)
            {
                DispatcherUtil.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));
                CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                {
                    Type = AddGroupMemberWindowActionType.EnableAddMember,
                    Param = true
                });

                CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowAction()
                {
                    Type = AddGroupMemberWindowActionType.ServiceError
                });
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), groupId, botContact.AccountName.Substring(1));
        }

        /// <summary>
        /// Message payload shared by every action type. Param carries whatever the type needs: the
        /// candidate list for LoadData, a bool for EnableAddMember, ContactList for InviteSuccess,
        /// or nothing.
        /// </summary>
        public class AddGroupMemberWindowAction
        {
            public AddGroupMemberWindowActionType Type { get; set; }
            public object Param { get; set; }
        }

        /// <summary>
        /// Of these values, this class sends LoadData, EnableAddMember, InviteSuccess,
        /// ServiceError, ShowNoPermission and OverLimit, and handles only Invite and
        /// EnableAddMember.
        /// </summary>
        public enum AddGroupMemberWindowActionType
        {
            LoadData,
            Invite,
            InviteSuccess,
            EnableAddMember,
            ServiceError,
            ShowAddError,
            ShowNoPermission, 
            OverLimit,
            LoadDataWithGroupMember,
        }
    }
}
