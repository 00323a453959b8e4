/*
 * Sets up the chat view model whenever the user opens a one-to-one chat, a group chat or a
 * broadcast tag, and loads the posts panel for that room. HandleChatroomSetting and
 * HandleBroadcastChatroom reset the shared input, call and post flags, then record the room in
 * lastRoom (or lastBroadcastTag) before anything reads them. GetCurrentRoomId and GetRoomId build
 * the room key that post, kanban and note requests use: "smaller-larger" user ids for a contact,
 * or the group ID. GetPostData shows cached posts first and refreshes them through
 * GetRoomNoteList, whose reply is parsed on a thread-pool thread and passed to LoadPostMessages.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Google.Apis.Auth.OAuth2.Responses;
using log4net.Plugin;
using LorraRex.Api;
using LorraRex.Api.Account;
using LorraRex.Converter;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Model;
using LorraRex.Properties;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using System.Windows.Documents;
using System.Windows.Media;
using static LorraRex.Util.ConstantUtil;
using Brushes = System.Windows.Media.Brushes;
using Contact = LorraRex.DB.Data.Contact;
using Size = System.Drawing.Size;

namespace LorraRex.ViewModel
{
    public partial class MainChatViewModel : BindableBase, IDisposable,
        IRecipient<MainMenuAction>, IRecipient<MainChatViewModel.MainChatAction>, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
    {
        /// <summary>
        /// Resets every per-room flag to its default first, so nothing from the previous room
        /// survives, then fills them from vContact or vGroupInfo. Contact is checked first, so if
        /// both are given the group is ignored. If both are null, only the reset runs, and lastRoom
        /// keeps the previous room for the StopStickerAnimation action at the end. type 0 is the
        /// only value that can make a contact a stranger, and type 1 the only one that can ask to
        /// confirm joining a group.
        /// </summary>
        private void HandleChatroomSetting(int type, Contact? vContact, GroupInfo? vGroupInfo)
        {
            ClearReloadList();
            ScrollBottomVisible = false;
            HandleDateText(0);
            ShowChatContent = true;
            ShowChatEmpty = false;
            TextBoxEnabled = true;
            SendFileEnabled = true;
            SendVideoEnabled = true;
            BurnAfterReadEnabled = true;
            UseQuote = false;
            UseEdit = false;
            ScheduleCount = "";
            DuedateText = "";
            SetScheduleTime(0);
            IsBroadcast = false;
            if (vContact != null)
            {
                // Bot accounts lose posts, albums, kanban and calls below, and the derived flags
                // depend on this value being set first.
                IsBotAccount = vContact.IsBotAccount();

                IsSecretBase =vContact.IsSecretBase();

                //for contact
                IsAnonymous = false;

                // Voice calls need CEF to be initialized, and they are also excluded for
                // secret-base contacts and any contact whose Official value is not 0; video calls
                // skip only that last check.
                CanCall = DataManager.CefInialized && !IsBotAccount  && !IsSecretBase && vContact.Official==0;

                CanVideoCall = DataManager.CefInialized && !IsBotAccount && !IsSecretBase;

                CanKanban = !IsBotAccount && !IsSecretBase;
                CanCreatePost = !IsBotAccount;
                CanPost = !IsBotAccount;
                CanAlbum = !IsBotAccount;
                ChatRoomName = vContact.GetDisplayName();
                IsMute = vContact.Mute;
                BlockedContact = vContact.Block;
                BlockedGroup = false;
                // Marks a contact as a stranger only in a type 0 room, when it is neither a friend
                // nor blocked, is not a secret base, and is not the one official identity value
                // tested here.
                IsStranger = type == 0 && !vContact.Friend && !vContact.Block && !IsSecretBase && vContact.IsTalleraOfficial!= IDENTITY_ICON.TalleraOfficial;
                SetThumbPath(vContact.ThumbPath, vContact.GetDisplayName(), vContact.AccountName, DataManager.CHAT_ROOM_TYPE_USER);
                SwitchBurnAfterRead(GetBurnSelection(vContact.ReadToDeleteMillisecond));

                // lastRoom must be replaced before posts, pins and messages load, because
                // GetCurrentRoomId and the later actions read the current room from it.
                lastRoom = new CompoundChatRoom(type, DataManager.GetInstance().GetOrCreateChatRoom(vContact.AccountName), null);

                // Without post rights the post list and its flags are cleared at once, so posts
                // from the previous room cannot stay visible.
                if (CanPost)
                {
                    CurrentNoteType = ALL_NOTE_TYPE;
                    ShowNoteFilter = false;
                    GetPostData(GetRoomId(vContact), -1);
                }
                else
                {
                    PostMessages.Clear();
                    needLoadPost = false;
                    HasUnreadPost = false;
                    EmptyPostMsgMask = false;
                }
                if (CanKanban)
                {
                    // The unread kanban lookup runs only when the contact is not the signed-in
                    // account itself.
                    if (vContact.UserId != DataManager.GetInstance().GetAccountId())
                    {
                        SetHasUnreadKanban(GetRoomId(vContact));
                    }
                }
                else
                {
                    HasUnreadKanban = false;
                }
                LoadPinMessages(vContact);
                LoadMessage(type, vContact);
                isTypingMap.Clear();
                lastMessageTime = -1;
                ToBeConfirm = false;
                Inviter = "";
                // Runs after GetPostData, so for bots, strangers and type 3 rooms it overrides any
                // unread-post flag that the cache path has just set.
                if (IsBotAccount || IsStranger || type==3)
                {
                    HasUnreadPost = false;
                }
                SetListMember(null);
                DisbandText = "";
                IsTalleraOfficial = vContact.IsTalleraOfficial;
                IsOfficial = IsTalleraOfficial == IDENTITY_ICON.TalleraOfficial || IsTalleraOfficial == IDENTITY_ICON.CommonOfficial || IsTalleraOfficial == IDENTITY_ICON.IllegalAlert;
                BlockSendMessage = false;
                // Contacts always get the default input hint here. For groups, SetBlockSendMessage
                // decides instead, after BlockSendMessage is first reset to false.
                InputHint = (string)App.Current.Resources["String_InputHint"];
            }
            else if (vGroupInfo != null)
            {
                
                IsBotAccount = false;


                IsSecretBase = false;

                //for group
                IsAnonymous = vGroupInfo.GroupType == 1;
                // A suspended group blocks calls, post creation, posting and albums below,
                // whatever rights the group itself grants.
                BlockedGroup = vGroupInfo.IsSuspend();
                CanCall = DataManager.CefInialized && vGroupInfo.CanCall() && !BlockedGroup;
                CanVideoCall = false;
                CanKanban = vGroupInfo.CanKanban() ;
                // Creating a post is allowed when the group allows it or when the signed-in user
                // is an admin of it, but never while the group is suspended.
                CanCreatePost = (vGroupInfo.CanCreatePost() || DataManager.GetInstance().CheckIsSelfAdmin(vGroupInfo)) && !BlockedGroup;
                CanPost = vGroupInfo.CanPost() && !BlockedGroup;
                CanAlbum = vGroupInfo.CanPost() && !BlockedGroup;
                ChatRoomName = vGroupInfo.DisplayGroupTitle;
                IsMute = vGroupInfo.Mute;
                IsStranger = false;
                BlockedContact = false;
                SetThumbPath(vGroupInfo.ThumbPath, vGroupInfo.GroupName, vGroupInfo.ID.ToString(), DataManager.CHAT_ROOM_TYPE_USER);
                SwitchBurnAfterRead(GetBurnSelection(vGroupInfo.ReadToDeleteMillisecond));

                lastRoom = new CompoundChatRoom(type, null, vGroupInfo);

                if (CanPost)
                {
                    CurrentNoteType = ALL_NOTE_TYPE;
                    ShowNoteFilter = false;
                    GetPostData(vGroupInfo.ID.ToString(), -1);
                }
                else
                {
                    PostMessages.Clear();
                    needLoadPost = false;
                    HasUnreadPost = false;
                    EmptyPostMsgMask = false;
                }
                if (CanKanban)
                {
                    SetHasUnreadKanban(vGroupInfo.ID.ToString());
                }
                else
                {
                    HasUnreadKanban = false;
                }
                LoadPinMessages(vGroupInfo);
                LoadMessage(type, vGroupInfo);
                isTypingMap.Clear();
                lastMessageTime = -1;
                // A group whose Relation is 0 is treated as not yet joined: in a type 1 room the
                // join confirmation shows, unread posts are hidden, and SetListMember fills the
                // member preview.
                ToBeConfirm = type == 1 && vGroupInfo.Relation == 0;
                Inviter = vGroupInfo.Inviter;
                if (Inviter != "")
                {
                    ConfirmInviter = string.Format((string)App.Current.Resources["String_ConfirmEnterGroup"], Inviter);
                    // A change notification is raised here because ConfirmInviter is set directly,
                    // with no notifying setter.
                    OnPropertyChanged("ConfirmInviter");
                }
                if (vGroupInfo.Relation == 0 || vGroupInfo.GroupType == 1)
                {
                    HasUnreadPost = false;
                }
                SetListMember(vGroupInfo);
                SetDisbandView(vGroupInfo);
                IsOfficial = vGroupInfo.IsOfficial == 1;
                // The group's official flag takes priority over the illegal-alert flag, so a group
                // with both shows only the official icon.
                if (IsOfficial)
                {
                    IsTalleraOfficial = IDENTITY_ICON.CommonOfficial;
                }
                else if (vGroupInfo.IllegalAlert == 1)
                {
                    IsTalleraOfficial = IDENTITY_ICON.IllegalAlert;
                }
                else
                {
                    IsTalleraOfficial = IDENTITY_ICON.None;
                }
                BlockSendMessage = false;
                SetBlockSendMessage();
            }
            // Sent in every case, even when both arguments are null; in that case Param is still
            // the previous room.
            HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.StopStickerAnimation, Param=lastRoom});
            // The text box gets focus only if sending is not blocked and neither the contact nor
            // the group is blocked.
            if (BlockSendMessage==false && BlockedGroup==false && BlockedContact==false)
            {
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.FocusText });
            }
        }

        /// <summary>
        /// Fills ListMember with at most four member contacts, as a preview for a group the user
        /// has not joined (Relation 0); for any other argument it only clears the list. The old
        /// list is cleared on the UI dispatcher because the view is bound to it.
        /// </summary>
        private void SetListMember(GroupInfo? groupInfo)
        {
            if (ListMember != null)
            {
                DispatcherUtil.Invoke(() => { 
                    ListMember.Clear();
                });
            }
            if (groupInfo != null &&  groupInfo.Relation == 0)
            {
                try
                {
                    // MemberList is a JSON array of objects with a "userName" field. Any parse or
                    // lookup error is swallowed, and ListMember stays as the cleared old
                    // collection.
                    JsonArray memberJarr = JsonNode.Parse(groupInfo.MemberList) as JsonArray;
                    ObservableCollection<Contact> list = new ObservableCollection<Contact>();
                    for (int i = 0; i < memberJarr.Count; i++)
                    {
                        string userName = memberJarr[i]["userName"].ToString();
                        // The signed-in account is skipped. For example, members [me, a, b, c, d,
                        // e] give the preview a, b, c, d.
                        if (userName == DataManager.GetInstance().GetAccount())
                        {
                            continue;
                        }
                        // Falls back to a contact built from the group's data when the user has no
                        // local contact for this member, and drops the member if both lookups
                        // return null.
                        Contact toMember = DataManager.GetInstance().GetContact(userName, false);
                        if (toMember == null)
                        {
                            toMember = DataManager.GetInstance().GetGroupContact(groupInfo, userName);
                            if (toMember == null)
                            {
                                continue;
                            }
                        }
                        CommonUtil.SetThumbBmp(toMember);
                        list.Add(toMember);
                        // Stops scanning once four contacts are found, so large member lists are
                        // not walked in full.
                        if (list.Count >= 4)
                        {
                            break;
                        }
                    }
                    // A new collection is assigned instead of filling the old one, so bindings
                    // pick it up through the property setter.
                    ListMember = list;
                }
                catch (Exception e)
                {

                }
            }
        }

        /// <summary>
        /// Returns "" when no room is open (including broadcast mode, where lastRoom is null), for
        /// a contact with no positive UserId, and for any room type other than 0 or 1.
        /// </summary>
        public string GetCurrentRoomId(bool ignoreSameUserId=false)
        {
            if(lastRoom==null)
            {
                return "";
            }
            string roomId = "";
            if (lastRoom.Type==0 && lastRoom.ChatRoom!=null && lastRoom.ChatRoom.Contact != null)
            {
                Contact contact = lastRoom.ChatRoom.Contact;
                if(contact.UserId>0)
                {
                    // The smaller user id always comes first, so both sides compute the same key.
                    // For example, account 42 with contact 17 gives "17-42", and account 5 with
                    // contact 17 gives "5-17".
                    if (DataManager.GetInstance().GetAccountId() > contact.UserId)
                    {
                        roomId = contact.UserId + "-" + DataManager.GetInstance().GetAccountId();
                    }
                    else
                    {
                        // For a chat with one's own account, the flag makes the method return ""
                        // instead of "42-42".
                        if (ignoreSameUserId && DataManager.GetInstance().GetAccountId() == contact.UserId)
                        {
                            //do nothing
                        }
                        else
                        {
                            roomId = DataManager.GetInstance().GetAccountId() + "-" + contact.UserId;
                        }
                    }
                }
            }
            else if (lastRoom.Type== 1 && lastRoom.GroupInfo!=null)
            {
                roomId = lastRoom.GroupInfo.ID.ToString();
            }
            return roomId;
        }

        /// <summary>
        /// Switches the view into broadcast mode for a tag. The previous room's input text is saved
        /// first, because lastRoom is set to null further down.
        /// </summary>
        private void HandleBroadcastChatroom(long tagId)
        {
            HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.SaveInputText, Param=lastRoom});
            CanPost = false;
            CanAlbum = false;
            PostMessages.Clear();
            needLoadPost = false;
            HasUnreadPost = false;
            EmptyPostMsgMask = false;

            // Loads the tag and its member contacts from the local database, so LoadBrocastMessage
            // gets a tag with TagMembers already filled.
            TagData tag = DBManager.GetInstance().GetTagInfo(tagId);
            tag.TagMembers = DBManager.GetInstance().GetTagContactInfo(tagId);

            LogUtil.GetInstance().Debug(typeof(MainChatViewModel), tag.TagName + "-" + tag.TagId);
            ClearReloadList();
            ScrollBottomVisible = false;
            HandleDateText(0);
            ShowChatContent = true;
            ShowChatEmpty = false;
            TextBoxEnabled = true;
            SendFileEnabled = true;
            SendVideoEnabled = true;
            BurnAfterReadEnabled = true;
            UseQuote = false;
            UseEdit = false;
            ScheduleCount = "";
            // Broadcast mode has a fixed background image and turns off calls, kanban, post
            // creation, posting and albums.
            ChatBackground = "/Images/broadcast_chat.jpg";
            IsBroadcast = true;
            IsBotAccount = false;
            CanCall = false;
            CanVideoCall = false;
            CanKanban = false;
            CanCreatePost = false;
            ChatRoomName = tag.TagName;
            IsMute = false;
            BlockedContact = false;
            BlockedGroup = false;
            // Clearing lastRoom makes GetCurrentRoomId return "" while a broadcast is open; the
            // tag is kept in lastBroadcastTag instead.
            lastRoom = null;
            lastBroadcastTag = tag;
            PostMessages.Clear();
            PinMessages.Clear();
            isTypingMap.Clear();
            PinCount = "";
            ToBeConfirm = false;
            HasUnreadPost = false;
            HasUnreadKanban = false;
            IsStranger = false;
            // Replaces the "" set a few lines above, so the schedule count shows "-" in broadcast
            // mode.
            ScheduleCount = "-";
            DuedateText = "";
            DisbandText = "";
            IsOfficial = false;
            IsTalleraOfficial = IDENTITY_ICON.None;
            HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ClearInputText});
            LoadBrocastMessage(tag);
            SetListMember(null);

            // An open search is closed, because its results belonged to the previous room.
            if(SearchStep != EnumSearchStep.None)
            {
                CloseSearchMode();
            }
        }

        /// <summary>
        /// NotBroadcast is derived from the same field, so both change notifications are raised
        /// together.
        /// </summary>
        public bool IsBroadcast
        {
            get => isBroadcast;
            set
            {
                if (isBroadcast != value)
                {
                    isBroadcast = value;
                    OnPropertyChanged("NotBroadcast");
                    OnPropertyChanged("IsBroadcast");
                }
            }
        }

        /// <summary>
        /// Read-only in practice: the setter ignores its value, and changes come only through
        /// IsBroadcast.
        /// </summary>
        public bool NotBroadcast
        {
            get => !isBroadcast;
            set
            {
            }
        }

        public TagData? GetLastBroadcastTag()
        {
            return lastBroadcastTag;
        }


        /// <summary>
        /// Builds the same "smaller-larger" key as GetCurrentRoomId but for any contact, not only
        /// the open one, and has no same-user exception. A contact with no positive UserId gives
        /// "".
        /// </summary>
        string GetRoomId(Contact contact)
        {
            string roomId = "";
            if (contact.UserId > 0)
            {
                if (DataManager.GetInstance().GetAccountId() > contact.UserId)
                {
                    roomId = contact.UserId + "-" + DataManager.GetInstance().GetAccountId();
                }
                else
                {
                    roomId = DataManager.GetInstance().GetAccountId() + "-" + contact.UserId ;
                }
            }
            return roomId;
        }

        /// <summary>
        /// Tells callers whether there are posts to load, as set by GetPostData and
        /// HandleChatroomSetting.
        /// </summary>
        public bool NeedLoadPost()
        {
            return needLoadPost;

        }
        /// <summary>
        /// Toggles the post panel. The command parameter is ignored; all side effects run in the
        /// ShowPostField setter.
        /// </summary>
        void CollapsePosts(object value)
        {
            if (ShowPostField)
            {
                ShowPostField = false;
            }
            else
            {
                ShowPostField = true;
            }
        }

        public bool EmptyPostMsgMask
        {
            get => emptyPostMsgMask;
            set
            {
                if (emptyPostMsgMask != value)
                {
                    emptyPostMsgMask = value;
                    OnPropertyChanged("EmptyPostMsgMask");
                }
            }
        }

        /// <summary>
        /// Besides notifying, the setter resizes the window. A separate chat window resizes itself;
        /// the main window is told through a message.
        /// </summary>
        public bool ShowPostField
        {
            get => showPostField;
            set
            {
                if (showPostField != value)
                {
                    showPostField = value;
                    OnPropertyChanged("ShowPostField");
                    if (showPostField)
                    {
                        if (IsSingleWindowChat)
                        {
                            HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ResizeWindow, Param = true });
                        }
                        else
                        {
                            WeakReferenceMessenger.Default.Send(new MainWindow.MainWindowAction() { Type = MainWindow.MainWindowActionType.OpenPostField, Param = true });
                        }
                    }
                    else
                    {
                        if (IsSingleWindowChat)
                        {
                            HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ResizeWindow, Param = false });
                        }
                        else
                        {
                            WeakReferenceMessenger.Default.Send(new MainWindow.MainWindowAction() { Type = MainWindow.MainWindowActionType.OpenPostField, Param = false });
                        }
                    }
                    // The panel's open state is saved as a user setting only from the main window
                    // and outside broadcast mode, so that state is what gets persisted.
                    if(!IsBroadcast && !IsSingleWindowChat)
                    {
                        Properties.Settings.Default.ShowPostField = value;
                        Properties.Settings.Default.Save();
                    }
                }
            }
        }


        /// <summary>
        /// Looks up the room's unread flag in a copy of the kanban list, so the loop is not
        /// affected if the shared list changes. The first entry whose RoomId matches wins, and no
        /// match gives false.
        /// </summary>
        private void SetHasUnreadKanban(string roomId)
        {
            var list = new List<KanbanSimpleData>(DataManager.GetInstance().GetKanbanList());
            bool hasUnread = false;
            foreach (var item in list)
            {
                if (item.RoomId.Equals(roomId))
                {
                    hasUnread = item.HasUnread;
                    break;
                }
            }
            // The flag is set through the dispatcher because this method may run off the UI
            // thread.
            DispatcherUtil.BeginInvoke(() => { HasUnreadKanban = hasUnread; }, 0);
        }

        /// <summary>
        /// With needClear, cached posts are shown at once and a server request follows only when
        /// there is no cache or the cache is stale. Without needClear, the server is asked
        /// directly, starting from lastNoteId.
        /// </summary>
        private void GetPostData(string roomId, long lastNoteId, bool needClear=true)
        {
            if (needClear==true)
            {
                var postCacheData = DataManager.GetInstance().GetPostCache(roomId);

                //use cache
                if (postCacheData == null)
                {
                    // Without a cache the list empties at once and waits for the server reply.
                    DispatcherUtil.Invoke(() => { PostMessages.Clear(); });
                    HasUnreadPost = false;
                    EmptyPostMsgMask = false;
                    GetRoomNoteList(roomId, lastNoteId);
                }
                else
                {
                    ObservableCollection<PostData> postMessages;
                    // The cached list is used only for the "all" filter. For any other note type,
                    // only matching unfinished posts are shown until the server reply arrives.
                    if (CurrentNoteType == ALL_NOTE_TYPE)
                    {
                        postMessages = new ObservableCollection<PostData>(postCacheData.PostList);
                    }
                    else
                    {
                        postMessages = new ObservableCollection<PostData>();
                    }
                    // Posts that have not finished uploading are placed at the top, unless the
                    // list already contains them.
                    var unfisedPosts = UploadNoteUtil.GetInstance().GetUnfinishedPostsByRoomId(roomId);
                    for (int i = 0; i < unfisedPosts.Count; i++)
                    {
                        if (CurrentNoteType == ALL_NOTE_TYPE || unfisedPosts[i].Type == CurrentNoteType)
                        {
                            if (!postMessages.Contains(unfisedPosts[i]))
                            {
                                postMessages.Insert(0, unfisedPosts[i]);
                            }
                        }
                    }
                    PostMessages = postMessages;
                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ScrollPostToTop });
                    HasUnreadPost = postCacheData.HaveUnread;
                    // Both flags are true whenever the list has at least one post, so with an
                    // empty cache for a filtered type both are false.
                    EmptyPostMsgMask = PostMessages.Count > 0;
                    needLoadPost = PostMessages.Count > 0;

                    // Stale after 60 seconds. For example, ModifyTime 1,000,000 ms and now
                    // 1,070,000 ms: 1,060,000 < 1,070,000, so posts are fetched again.
                    if (postCacheData.ModifyTime + (60 * 1000) < TimeUtil.GetCurrentMilliseconds())
                    {
                        GetRoomNoteList(roomId, lastNoteId);
                    }
                }
            }
            else
            {
                GetRoomNoteList(roomId, lastNoteId);
            }
        }

        /// <summary>
        /// Requests one page of room notes and hands the JSON array to LoadPostMessages on a
        /// thread-pool thread. An empty room id, which GetRoomId gives for a contact with no
        /// positive UserId, makes no request.
        /// </summary>
        public void GetRoomNoteList(string roomId, long lastNoteId)
        {
            if ( roomId == "")
            {
                return;
            }
            // The filter is copied before the request, so the reply is processed with the type
            // that was requested, even if CurrentNoteType changes while the request is pending.
            string noteType = CurrentNoteType;
            AccountManager.GetInstance().GetRoomNoteList(
                  new AccountManager.OnRequestSuccessHandler((object data) =>
                  {
                      try
                      {
                          JsonObject response = data as JsonObject;
                          int code = (int)response[Constants.STATUS];
                          // Only status 1 counts as success. Other codes, parse errors and request
                          // failures are all ignored, so the list keeps what it showed before.
                          if (code == 1)
                          {
                              ThreadPool.QueueUserWorkItem(o =>
                              { 
                                  long version = (long)response[Constants.KEY_VERSION];
                                  var postJarr = response[Constants.RESPONSE_KEY_NOTE_LIST] as JsonArray;
                                  string postCache = postJarr.ToString();
                                  LoadPostMessages(postCache, roomId, true, false, noteType);
                              });
                          }
                      }
                      catch (Exception e)
                      {
                      }
                  })
                  , new AccountManager.OnRequestFailHandler((Exception e) =>
                  {
                  })
                  , DataManager.GetInstance().GetAccountId()
                  , DataManager.GetInstance().GetSetting(SettingKeys.Token)
                  , roomId
                  , false
                  , lastNoteId
                  , noteType);
        }

        /// <summary>
        /// Sends the same request as GetRoomNoteList. The only difference is that the fourth
        /// argument to LoadPostMessages is true here instead of false, and it does no empty room id
        /// check.
        /// </summary>
        private void AddPostData(string roomId, long lastNoteId)
        {
            string postCache = "";
            string noteType = CurrentNoteType;
            AccountManager.GetInstance().GetRoomNoteList(
                   new AccountManager.OnRequestSuccessHandler((object data) =>
                   {
                       try
                       {
                           JsonObject response = data as JsonObject;
                           int code = (int)response[Constants.STATUS];
                           if (code == 1)
                           {
                               ThreadPool.QueueUserWorkItem(o =>
                               { 
                                   long version = (long)response[Constants.KEY_VERSION];
                                   var postJarr = response[Constants.RESPONSE_KEY_NOTE_LIST] as JsonArray;
                                   // The array is passed on as a JSON string, read at the moment
                                   // the thread-pool item runs.
                                   postCache = postJarr.ToString();
                                   LoadPostMessages(postCache, roomId, true, true, noteType);
                               });
                           }
                       }
                       catch (Exception e)
                       {
                       }
                   })
                   , new AccountManager.OnRequestFailHandler((Exception e) =>
                   {
                   })
                   , DataManager.GetInstance().GetAccountId()
                   , DataManager.GetInstance().GetSetting(SettingKeys.Token)
                   , roomId
                   , false
                   , lastNoteId
                   , noteType);
        }
    }
}
