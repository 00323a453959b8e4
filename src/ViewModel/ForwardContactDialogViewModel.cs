/*
 * Backs a dialog for choosing contacts and groups to forward messages to, and performs those
 * forwards. A worker thread loads the contact and group list, the dispatcher assigns it and sets
 * up the WPF default view for filtering, grouping and sorting, and recent chat rooms are appended
 * when a LatestChatroomsResult arrives through WeakReferenceMessenger. Static helpers forward one
 * chat, group or safe-box message to one target: attachments go through FileManager first, and
 * only a reply with error_code 1 leads to a local database save, new-message events and a send
 * through SendMessageManager. For a batch of safe-box messages, SelectedList and ForwardSafeBoxMsg
 * must be set before Prepare2File, which converts items one at a time and sends them all once
 * every item has finished. The constructor registers with the messenger, so Dispose must be called
 * to end that registration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.Messages;
using LorraRex.Util.NewMvvmAction;
using System.Collections.ObjectModel;
using System.Threading;
using MessageType = LorraRex.Util.Constants.MessageType;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// WeakReferenceMessenger delivers ForwardContactAction messages to Receive through IRecipient;
    /// the registration lasts from the constructor until Dispose.
    /// </summary>
    class ForwardContactDialogViewModel : BindableBase, IRecipient<ForwardContactAction>, IDisposable
    {
        /// <summary>
        /// Stays null until the worker queued by LoadContact assigns ContactList on the dispatcher,
        /// so code that reads it earlier sees null.
        /// </summary>
        private ObservableCollection<CompoundContact> contactList;
        /// <summary>
        /// Read by DoSendSafeBoxMsg as the list of targets. Nothing in this class adds to it;
        /// ToggleAddMember only flips IsSelected flags on ContactList entries.
        /// </summary>
        public List<CompoundContact> SelectedList { get; set; } = new();
        /// <summary>
        /// Has no default value, so it must be assigned before Prepare2File enumerates it. Its
        /// Count also decides what happens when a conversion fails: with exactly one message the
        /// error dialog is shown, and otherwise the chain moves on to the next item.
        /// </summary>
        public List<SafeBoxMessage> ForwardSafeBoxMsg { get; set; }

        private string searchText = "";
        private string btnSendText = "";
        /// <summary>
        /// Set once on the dispatcher thread just before DoSendSafeBoxMsg runs, and never reset
        /// here. The batch send therefore runs at most once per instance, even if MakeSafeBox2File
        /// reaches the all-finished state more than once.
        /// </summary>
        private bool handleSendSafeBoxMsg = false;
        private bool showCancelSearch = false;
        /// <summary>
        /// Starts false, which matches the SetBtnSendText(0) call in the constructor.
        /// </summary>
        private bool enabledSend = false;
        private string alertMsg = "";
        /// <summary>
        /// The constructor replaces this initial true with the value stored in DataManager.
        /// </summary>
        private bool showForwardFrom = true;
        private bool enableForwardFrom = false;
        public List<object> favoritePointer = new();

        //for search
        private PropertyGroupDescription groupDescription = new PropertyGroupDescription("Type");
        /// <summary>
        /// The three sort descriptions are added in this order, so rows sort by SortOrder first,
        /// then by DisplayName, then by DisplayStatus to break ties.
        /// </summary>
        private SortDescription sortDescription1 = new SortDescription("SortOrder", ListSortDirection.Ascending);
        private SortDescription sortDescription2 = new SortDescription("DisplayName", ListSortDirection.Ascending);
        private SortDescription sortDescription3 = new SortDescription("DisplayStatus", ListSortDirection.Ascending);

        /// <summary>
        /// The flags are passed straight to LoadContact. withSecretBase adds the secret-base
        /// contact at the top of the list, and withAnonymous keeps groups whose GroupType is 1.
        /// </summary>
        public ForwardContactDialogViewModel(bool withSecretBase, bool withAnonymous, bool enableForwardFrom)
        {
            this.EnableForwardFrom = enableForwardFrom;
            // This goes through the property setter. A stored false differs from the field's
            // initial true, so it is written straight back through SetShowForwardFrom and raises a
            // change notification. A stored true causes neither.
            this.ShowForwardFrom = DataManager.GetInstance().GetShowForwardFrom();
            // LoadContact only queues work on the thread pool, so ContactList is still null when
            // the constructor returns.
            LoadContact(withSecretBase, withAnonymous);
            // A count of zero gives the plain send label with no number and leaves sending
            // disabled.
            SetBtnSendText(0);
            // Registration comes last, after the load has been queued. Any LatestChatroomsResult
            // can only arrive in reply to the request that the load sends later.
            WeakReferenceMessenger.Default.Register<ForwardContactAction>(this);
        }

        public void Dispose()
        {
            // Without this call the messenger keeps delivering ForwardContactAction messages to
            // the instance for as long as it stays alive.
            WeakReferenceMessenger.Default.Unregister<ForwardContactAction>(this);
        }

        /// <summary>
        /// Handles only LatestChatroomsResult and ignores every other action type. Param is cast
        /// directly, so a payload that is not a List&lt;CompoundContact&gt; throws
        /// InvalidCastException on the sender's thread.
        /// </summary>
        public void Receive(ForwardContactAction obj)
        {
            switch (obj.Type)
            {
                case ForwardContactActionType.LatestChatroomsResult:
                    {
                        List<CompoundContact> latestList = (List<CompoundContact>)obj.Param;
                        // The additions are queued on the dispatcher so the bound
                        // ObservableCollection changes only on the UI thread. ContactList is
                        // already set by this point, because LoadContact assigns it synchronously
                        // before it sends the request that this message answers.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            for (int i = 0; i < latestList.Count; i++)
                            {
                                // Every recent entry gets SortNum 6, the localized
                                // ForwardList_Header_Latest_Chatroom text as DisplayStatus, and
                                // its index as SortNum2. For example, a reply with three rooms
                                // gives them SortNum2 values 0, 1 and 2, in the order received.
                                latestList[i].SortNum = 6;
                                latestList[i].DisplayStatus = Application.Current.Resources["ForwardList_Header_Latest_Chatroom"].ToString();
                                latestList[i].SortNum2 = i;
                                // Nothing checks for an existing entry, so a contact or group can
                                // appear both in its normal row and in the recent section.
                                ContactList.Add(latestList[i]);
                            }
                        });
                        break;
                    }
            }
        }

        /// <summary>
        /// Equals compares references here, so only a different collection instance raises the
        /// notification. A new collection has its own default view, and SetContactDescriptions must
        /// run again for that view, as LoadContact does.
        /// </summary>
        public ObservableCollection<CompoundContact> ContactList
        {
            get { return contactList; }

            set
            {
                if (!Equals(contactList, value))
                {
                    contactList = value;
                    OnPropertyChanged("ContactList");
                }
            }
        }

        /// <summary>
        /// A change shows or hides the cancel-search control and refreshes the view so SearchFilter
        /// runs again with the new text. The value must not be null, because its Length is read.
        /// </summary>
        public string SearchText
        {
            get { return searchText; }

            set
            {
                if (searchText != value)
                {
                    searchText = value;
                    OnPropertyChanged("SearchText");
                    // Any non-empty text, even a single character, shows the cancel control;
                    // setting the text back to "" hides it.
                    ShowCancelSearch = searchText.Length > 0;
                    SearchTextChange();
                }
            }
        }

        /// <summary>
        /// Each change is saved at once through DataManager, so the choice persists beyond this
        /// dialog.
        /// </summary>
        public bool ShowForwardFrom
        {
            get { return showForwardFrom;}
            set
            {
                if (!Equals(showForwardFrom,value))
                {
                    showForwardFrom = value;
                    OnPropertyChanged("ShowForwardFrom");
                    DataManager.GetInstance().SetShowForwardFrom(showForwardFrom);
                }
            }
        }

        public bool EnableForwardFrom
        {
            get { return enableForwardFrom; }
            set
            {
                if (!Equals(enableForwardFrom, value))
                {
                    enableForwardFrom = value;
                    OnPropertyChanged("EnableForwardFrom");
                }

            }
        }

        /// <summary>
        /// Refresh makes the default view call SearchFilter again for every item and reapply the
        /// group and sort descriptions. It reads the backing field, so it depends on the list
        /// having loaded.
        /// </summary>
        private void SearchTextChange()
        {
            CollectionViewSource.GetDefaultView(contactList).Refresh();
        }

        /// <summary>
        /// Flips IsSelected on every ContactList entry that matches param: by AccountName for types
        /// 0 and 3, and by GroupInfo.ID for type 1. A param of any other type flips nothing and
        /// only recounts. Favorites are listed twice, and recent chat rooms can repeat an entry, so
        /// every matching copy flips together.
        /// </summary>
        public void ToggleAddMember(CompoundContact param)
        {
            int result = 0;
            foreach (var contact in ContactList)
            {
                // Matching requires both entries to have the same Type, so a type 0 contact never
                // matches a type 3 entry that has the same AccountName.
                if(param.Type == 0 && contact.Type == 0)
                {
                    if (contact.Contact.AccountName == param.Contact.AccountName)
                    {
                        contact.IsSelected = !contact.IsSelected;
                    }
                }
                else if (param.Type == 3 && contact.Type == 3)
                {
                    if (contact.Contact.AccountName == param.Contact.AccountName)
                    {
                        contact.IsSelected = !contact.IsSelected;
                    }
                }
                else if (param.Type == 1 && contact.Type == 1)
                {
                    if (contact.GroupInfo.ID == param.GroupInfo.ID)
                    {
                        contact.IsSelected = !contact.IsSelected;
                    }
                }
                // The count covers every selected row, duplicates included. For example, selecting
                // one favorite contact that has two rows, and nothing else, gives a count of 2 on
                // the send button.
                if (contact.IsSelected)
                {
                    result++;
                }
            }
            SetBtnSendText(result);
        }

        /// <summary>
        /// Database reads run on a thread-pool thread. The finished list is handed to the UI
        /// thread, and only then are the recent chat rooms requested.
        /// </summary>
        private void LoadContact(bool withSecretBase, bool withAnonymous)
        {
            ThreadPool.QueueUserWorkItem((o) =>
            {
                ObservableCollection<CompoundContact> temp = GetCompoundContactList(withAnonymous);
                if (withSecretBase)
                {
                    // The secret-base contact is inserted at index 0 as a type 0, non-favorite
                    // entry. Where it appears on screen still depends on the view's sort
                    // descriptions.
                    temp.Insert(0, new CompoundContact(0,
                        DataManager.GetInstance().GetSecretBaseContact(), null, false));
                }
                // Every freshly built entry starts unselected, whatever IsSelected held when it
                // was constructed.
                foreach (var item in temp)
                {
                    item.IsSelected = false;
                }
                // Invoke blocks this worker until the collection is assigned and its view is
                // configured. That guarantees the list exists before the request below can produce
                // a reply.
                DispatcherUtil.Invoke(() =>
                {
                    ContactList = temp;
                    SetContactDescriptions();
                });
                // The request carries the same withSecretBase and withAnonymous flags the list was
                // built with. Receive handles the LatestChatroomsResult reply.
                WeakReferenceMessenger.Default.Send(new MainMenuAction()
                {
                    Type = MainMenuActionType.GetLatestChatrooms,
                    Param = 10,
                    Param2 = withSecretBase,
                    Param3 = withAnonymous
                });
            });
        }

        /// <summary>
        /// Builds rows from every contact in the database except the signed-in account and deleted
        /// contacts, then adds the groups that pass the relation and anonymity check. Contacts come
        /// first and groups after, in the order the database returns them.
        /// </summary>
        private ObservableCollection<CompoundContact> GetCompoundContactList(bool withAnonymous)
        {
            ObservableCollection<CompoundContact> contactList = new();
            ObservableCollection<Contact> contacts = DBManager.GetInstance().GetAllContacts(true);

            foreach (Contact contact in contacts)
            {
                // The signed-in account is left out, so users cannot forward to themselves.
                if (contact.AccountName == DataManager.GetInstance().GetAccount())
                    continue;
                if(contact.IsDelete)
                    continue;

                CompoundContact cContact = new CompoundContact(0, contact, null, false);
                // A favorite gets two rows. The first passes contact.Favorite as the constructor's
                // last argument. The second passes false there and then has its Favorite property
                // set to true.
                if (contact.Favorite)
                {
                    contactList.Add(new CompoundContact(0, contact, null, contact.Favorite));
                    cContact.Favorite = true;
                }
                contactList.Add(cContact);
            }

            ObservableCollection<GroupInfo> groupList = DBManager.GetInstance().GetGroupList(true);
            foreach (GroupInfo group in groupList)
            {
                // Only groups with Relation 1 are listed. A group whose GroupType is 1 is kept
                // only when withAnonymous is true. For example, a group with Relation 1 and
                // GroupType 1 is dropped when withAnonymous is false.
                if ((group.Relation == 1) && (withAnonymous || (group.GroupType != 1)))
                {
                    CompoundContact cGroup = new CompoundContact(1, null, group, false);
                    if (group.Favorite)
                    {
                        contactList.Add(new CompoundContact(1, null, group, group.Favorite));
                        cGroup.Favorite = true;
                    }
                    contactList.Add(cGroup);
                }
            }
            return contactList;
        }

        /// <summary>
        /// Attaches the filter and adds the group and sort descriptions to the current collection's
        /// default view. Each call adds them again, so it should run exactly once for each new
        /// collection.
        /// </summary>
        private void SetContactDescriptions()
        {
            ((CollectionView)CollectionViewSource.GetDefaultView(ContactList)).Filter = SearchFilter;
            ((CollectionView)CollectionViewSource.GetDefaultView(ContactList)).GroupDescriptions.Add(groupDescription);
            CollectionViewSource.GetDefaultView(ContactList).SortDescriptions.Add(sortDescription1);
            CollectionViewSource.GetDefaultView(ContactList).SortDescriptions.Add(sortDescription2);
            CollectionViewSource.GetDefaultView(ContactList).SortDescriptions.Add(sortDescription3);
        }

        /// <summary>
        /// Empty search text shows every row, and any item that is not a CompoundContact is hidden.
        /// Matching is a case-insensitive substring search; for example, "abc" matches a
        /// DisplayName of "xABCx".
        /// </summary>
        private bool SearchFilter(object item)
        {
            if (string.IsNullOrEmpty(searchText))
            {
                return true;
            }
            else
            {
                if (item is CompoundContact)
                {
                    switch ((item as CompoundContact).Type)
                    {
                        case 0:
                        case 3:
                            // The expression is !(a < 0 && b < 0) || c >= 0. A person row matches
                            // when the text occurs in DisplayName, in Contact.EditDisplayName, or
                            // in Contact.AccountName. These types need a non-null Contact.
                            return !((item as CompoundContact).DisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0 &&
                                (item as CompoundContact).Contact.EditDisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0) ||
                                ((item as CompoundContact).Contact.AccountName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);

                        case 1:
                            // Group rows match on GroupInfo.GroupName only.
                            return ((item as CompoundContact).GroupInfo.GroupName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);

                        default:
                            // Any other type matches on DisplayName alone.
                            return ((item as CompoundContact).DisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);
                    }
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Forwards a group message to a group. IMAGE, VIDEO and FILE go through ForwardFileV2 with
        /// keys built by makeFileKey, and the local copy is saved and sent only when the reply's
        /// error_code is 1. MSG builds forward JSON and sends it directly. Every other type is
        /// ignored.
        /// </summary>
        public static void Group2Group(GroupMessage groupmsg, CompoundContact contact)
        {
            bool hasAttachment = ((groupmsg.MsgType == MessageType.IMAGE) ||
                      (groupmsg.MsgType == MessageType.VIDEO) ||
                      (groupmsg.MsgType == MessageType.FILE));
            if (hasAttachment)
            {
                FileManager accountManager = new FileManager();
                accountManager.ForwardFileV2(delegate (object data)
                {
                    var dataJson = data as JsonObject;
                    try
                    {
                        // error_code is parsed from its text form. A missing key or a payload that
                        // is not a JsonObject throws, and the empty catch swallows it, so nothing
                        // is saved, sent or logged.
                        int errorCode = int.Parse(dataJson["error_code"].ToString());
                        if (errorCode == 1)
                        {
                            LogUtil.GetInstance().Debug(typeof(ForwardContactDialogViewModel), "Forward Sucesss.result=" + dataJson.ToRelaxedJson());
                            // The local row is saved first because the send call below gets only
                            // its id, with an empty string in place of the message body.
                            long messageId = SaveMediaGroupMessage(contact.GroupInfo, groupmsg.MsgType, groupmsg.OriMsg, GetForwardFrom(contact.GroupInfo.ID, groupmsg.GroupID, groupmsg.Owner));
                            SendMessageManager.SendGroupMessage("", contact.GroupInfo, MsgTypeConverter(groupmsg.MsgType), messageId, "");
                        }
                        else
                        {
                            LogUtil.GetInstance().Debug(typeof(ForwardContactDialogViewModel), "error_code != 1 . is " + errorCode.ToString());
                        }
                    }
                    catch (Exception)
                    { }
                },
                delegate (Exception e)
                {
                    // A transport failure is only logged with its stack trace; the user sees no
                    // dialog.
                    LogUtil.GetInstance().Debug(typeof(ForwardContactDialogViewModel), "Forward fail = " + e.StackTrace);
                },
                DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), makeFileKey(groupmsg.MsgType, groupmsg.Msg)
                );
            }
            else if (groupmsg.MsgType == MessageType.MSG)
            {
                // Text messages skip the file server: the forward JSON is built from OriMsg and
                // sent with message id 0.
                string json = MqttMessage.CreateJsonForwardMessage(groupmsg.OriMsg,GetForwardFrom(contact.GroupInfo.ID, groupmsg.GroupID, groupmsg.Owner));
                SendMessageManager.SendGroupMessage(json, contact.GroupInfo, MqttMessage.MessageType.MSG, 0, "");
            }
        }

        /// <summary>
        /// Returns owner unless either id belongs to an anonymous group, in which case it returns
        /// the literal "1". Callers pass -1 for the side that is a one-to-one chat.
        /// </summary>
        private static string GetForwardFrom(long id1,long id2,string owner)
        {
            return (!CommonUtil.IsAnonymousGroup(id1) && !CommonUtil.IsAnonymousGroup(id2)) ? owner : "1";
        }

        /// <summary>
        /// Forwards a group message to one contact, following the same path as Group2Group. The
        /// copy is saved in the contact's chat room and sent with SendMessage; the destination side
        /// of GetForwardFrom is -1.
        /// </summary>
        public static void Group2Contact(GroupMessage groupmsg, CompoundContact contact)
        {
            bool hasAttachment = ((groupmsg.MsgType == MessageType.IMAGE) ||
                          (groupmsg.MsgType == MessageType.VIDEO) ||
                          (groupmsg.MsgType == MessageType.FILE));
            if(hasAttachment)
            {
                FileManager accountManager = new FileManager();
                accountManager.ForwardFileV2(delegate (dynamic data)
                {
                    var dataJson = data as JsonObject;
                    try
                    {
                        int errorCode = int.Parse(dataJson["error_code"].ToString());
                        if (errorCode == 1)
                        {
                            // The forwarded-from value still depends on whether the source group
                            // is anonymous, because groupmsg.GroupID is checked.
                            long messageId = SaveMediaMessage(contact.Contact, groupmsg.MsgType, groupmsg.OriMsg, GetForwardFrom(-1,groupmsg.GroupID, groupmsg.Owner));
                            SendMessageManager.SendMessage("", contact.Contact, MsgTypeConverter(groupmsg.MsgType), messageId, "");
                        }
                        else
                        {
                            LogUtil.GetInstance().Debug(typeof(ForwardContactDialogViewModel), "error_code != 1 . is " + errorCode.ToString());
                        }
                    }
                    catch (Exception)
                    { }
                },
                delegate (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(ForwardContactDialogViewModel), "Forward fail = " + e.StackTrace);
                },
                DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), makeFileKey(groupmsg.MsgType, groupmsg.Msg));
            }
            else if (groupmsg.MsgType == MessageType.MSG)
            {
                string json = MqttMessage.CreateJsonForwardMessage(groupmsg.OriMsg, GetForwardFrom(-1,groupmsg.GroupID, groupmsg.Owner));
                SendMessageManager.SendMessage(json, contact.Contact, MqttMessage.MessageType.MSG, 0, "");
            }
        }


        /// <summary>
        /// Forwards a one-to-one message to a group, following the same attachment and text paths.
        /// The source side of GetForwardFrom is -1, so only the destination group can turn the
        /// owner into "1".
        /// </summary>
        public static void Contact2Group(Message message, CompoundContact contact)
        {
            bool hasAttachment = ((message.MsgType == MessageType.IMAGE) ||
                          (message.MsgType == MessageType.VIDEO) ||
                          (message.MsgType == MessageType.FILE));
            if (hasAttachment)
            {
                FileManager accountManager = new FileManager();
                accountManager.ForwardFileV2(delegate (dynamic data)
                {
                    var dataJson = data as JsonObject;
                    try
                    {
                        int errorCode = int.Parse(dataJson["error_code"].ToString());
                        if (errorCode == 1)
                        {
                            long messageId = SaveMediaGroupMessage(contact.GroupInfo, message.MsgType, message.OriMsg, GetForwardFrom(contact.GroupInfo.ID,-1, message.Owner));
                            SendMessageManager.SendGroupMessage("", contact.GroupInfo, MsgTypeConverter(message.MsgType), messageId, "");
                        }
                        else
                            LogUtil.GetInstance().Debug(typeof(ForwardContactDialogViewModel), "error_code != 1 . is " + errorCode.ToString());
                    }
                    catch (Exception)
                    { }
                },
                delegate (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(ForwardContactDialogViewModel), "Forward fail = " + e.StackTrace);
                },
                DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), makeFileKey(message.MsgType, message.Msg));
            }
            else if (message.MsgType == MessageType.MSG)
            {
                string json = MqttMessage.CreateJsonForwardMessage(message.OriMsg, GetForwardFrom(contact.GroupInfo.ID, -1, message.Owner));
                SendMessageManager.SendGroupMessage(json, contact.GroupInfo, MqttMessage.MessageType.MSG, 0, "");
            }
        }

        /// <summary>
        /// Forwards a one-to-one message to another contact. No group is involved, so message.Owner
        /// is passed straight through as the forwarded-from value and GetForwardFrom is not used.
        /// </summary>
        public static void Contact2Contact(Message message, CompoundContact contact)
        {
            var hasAttachment = ((message.MsgType == MessageType.IMAGE) ||
                          (message.MsgType == MessageType.VIDEO) ||
                          (message.MsgType == MessageType.FILE));
            if (hasAttachment)
            {
                FileManager accountManager = new FileManager();
                accountManager.ForwardFileV2(delegate (dynamic data)
                {
                    var dataJson = data as JsonObject;
                    try
                    {
                        int errorCode = int.Parse(dataJson["error_code"].ToString());
                        if(errorCode == 1)
                        {
                            long messageId = SaveMediaMessage(contact.Contact, message.MsgType, message.OriMsg, message.Owner);
                            SendMessageManager.SendMessage("", contact.Contact, MsgTypeConverter(message.MsgType), messageId, "");
                        }
                        else
                        {
                            LogUtil.GetInstance().Debug(typeof(ForwardContactDialogViewModel), "error_code != 1 . is " + errorCode.ToString());
                        }
                    }
                    catch (Exception)
                    { }
                },
                delegate (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(ForwardContactDialogViewModel), "Forward fail = "+e.StackTrace);
                },
                DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), makeFileKey(message.MsgType, message.Msg));
            }
            else if (message.MsgType == MessageType.MSG)
            {
                string json = MqttMessage.CreateJsonForwardMessage(message.OriMsg, message.Owner);
                SendMessageManager.SendMessage(json, contact.Contact, MqttMessage.MessageType.MSG, 0, "");
            }
        }

        /// <summary>
        /// Builds the list of server-side keys sent with a forward. Each key is taken up to its
        /// first '.', so "abc.dat" becomes "abc"; a key with no dot, or with the dot at position 0,
        /// is left out. Types other than IMAGE, VIDEO and FILE give an empty array.
        /// </summary>
        private static JsonArray makeFileKey(int type,string msg)
        {
            JsonArray array = new JsonArray();
            // msg must parse as a JSON object that holds the key fields for its type; a missing
            // key makes the ToString calls throw.
            JsonObject j = JsonNode.Parse(msg) as JsonObject;
            if (type == MessageType.IMAGE)
            {
                 string v1 = j[MessageKeyConstant.IMAGE_KEY].ToString();
                 int pos = v1.IndexOf(".");
                 if (pos > 0)
                    array.Add(v1.Substring(0, pos));
                 v1 = j[MessageKeyConstant.IMAGE_KEY].ToString();
                 pos = v1.IndexOf(".");
                 if (pos > 0)
                    array.Add(v1.Substring(0, pos));
                // The image thumbnail key is optional: an empty result adds nothing.
                string s = CommonUtil.GetStringFromJson(j, MessageKeyConstant.IMAGE_THUMB_KEY);

                if(s.Length > 0)
                {
                    pos = s.IndexOf(".");
                    if (pos > 0)
                        array.Add(s.Substring(0, pos));
                }
            }
            else if (type == MessageType.VIDEO)
            {
                // Videos add the file key first and then the thumbnail key, both trimmed the same
                // way.
                string v2 = j[MessageKeyConstant.VIDEO_KEY].ToString();
                int pos = v2.IndexOf(".");
                if (pos > 0)
                    array.Add(v2.Substring(0, pos));
                v2 = j[MessageKeyConstant.VIDEO_THUMB_KEY].ToString();
                pos = v2.IndexOf(".");
                if (pos > 0)
                    array.Add(v2.Substring(0, pos));
            }
            else if (type == MessageType.FILE)
            {
                string v3 = j[MessageKeyConstant.FILE_KEY].ToString();
                int pos = v3.IndexOf(".");
                if (pos > 0)
                    array.Add(v3.Substring(0, pos));
            }
            return array;

        }

        /// <summary>
        /// Maps a stored message type to the matching MQTT type; anything not IMAGE, VIDEO or FILE,
        /// STICKER included, becomes MSG.
        /// </summary>
        private static MqttMessage.MessageType MsgTypeConverter(int dbMsgType)
        {
            if (dbMsgType == MessageType.IMAGE)
                return MqttMessage.MessageType.IMAGE;
            else if (dbMsgType == MessageType.VIDEO)
                return MqttMessage.MessageType.VIDEO;
            else if (dbMsgType == MessageType.FILE)
                return MqttMessage.MessageType.FILE;
            return MqttMessage.MessageType.MSG;
        }

        /// <summary>
        /// Rebuilds a file message for the local chat room from the original's FILE_NAME, FILE_KEY
        /// and FILE_SIZE fields and forwardFrom. It saves the message as an outgoing, already-read
        /// FILE row with status Uploaded, raises the new-message and message-arrived events, and
        /// returns the new row id.
        /// </summary>
        private static long SaveFileMessage(Contact contact,  string oriMsg,string forwardFrom)
        {
            long SaveMessageId = -1;
            ChatRoom ChatRoom = DataManager.GetInstance().GetOrCreateChatRoom(contact.AccountName);
            JsonObject j = JsonNode.Parse(oriMsg) as JsonObject;
            string content = MqttMessage.CreateLocalFileMessage(
                CommonUtil.GetStringFromJson(j, MessageKeyConstant.FILE_NAME),
                "",
                "", CommonUtil.GetStringFromJson(j, MessageKeyConstant.FILE_KEY),
                CommonUtil.GetLongFromJson(j, MessageKeyConstant.FILE_SIZE),
                (j[MessageKeyConstant.VIDEO_ZIP_PASSWORD] == null)?null: j[MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString(), 0,forwardFrom,"");
            // One timestamp fills every time field of the row, so they all agree.
            long ts = TimeUtil.GetCurrentMilliseconds();
            SaveMessageId = DBManager.GetInstance().SaveMessage(ChatRoom.ID, MessageType.FILE, 1, -1, DataManager.GetInstance().GetAccount(), content, ts, 0, "", (int)MessageReadStatus.Read, true, ts, 0, ts, DataManager.GetInstance().GetSetting(SettingKeys.UUID), 0, -1, (int)MqttMessage.FileStatus.Uploaded, "", 0, -1);
            // The saved row is read back from the database, so listeners receive it in its stored
            // form.
            MqttEvent.GetInstance().DispatchNewMessage(contact.AccountName, DBManager.GetInstance().GetMessageByID(SaveMessageId));
            MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(0, ChatRoom, null), false);
            return SaveMessageId;

        }

        /// <summary>
        /// The group version of SaveFileMessage. The sender name comes from
        /// CommonUtil.GetMyUserName, and the row takes the group's ReadToDeleteMillisecond, status
        /// GroupMessageStatus.Send and the group-message events.
        /// </summary>
        private static long SaveGroupFileMessage(GroupInfo groupinfo, string oriMsg, string forwardFrom)
        {
            long SaveMessageId = -1;
            JsonObject j = JsonNode.Parse(oriMsg) as JsonObject;
            string content = MqttMessage.CreateLocalFileMessage(
                CommonUtil.GetStringFromJson(j, MessageKeyConstant.FILE_NAME),
                "",
                "", CommonUtil.GetStringFromJson(j, MessageKeyConstant.FILE_KEY),
                CommonUtil.GetLongFromJson(j, MessageKeyConstant.FILE_SIZE),
                (j[MessageKeyConstant.VIDEO_ZIP_PASSWORD] == null) ? null : j[MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString(), 
                0, forwardFrom, "");
            long ts = TimeUtil.GetCurrentMilliseconds();
            SaveMessageId = DBManager.GetInstance().SaveGroupMessage(groupinfo.ID, MessageType.FILE, -1, CommonUtil.GetMyUserName(groupinfo.ID, true), "", content, (int)MessageReadStatus.Read, 0, "", ts, true, (int)MessageReadStatus.Read, ts, 0, ts, DataManager.GetInstance().GetSetting(SettingKeys.UUID), -1, groupinfo.ReadToDeleteMillisecond, (int)MqttMessage.GroupMessageStatus.Send, "", 0, -1);
            MqttEvent.GetInstance().DispatchNewGroupMessage(groupinfo.ID, DBManager.GetInstance().GetGroupMessageByID(SaveMessageId));
            MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(1, null, groupinfo), false);
            return SaveMessageId;

        }

        /// <summary>
        /// Saves a safe-box message into a contact's chat room after rewriting its JSON for the
        /// type. fileKey and thumbKey are the Keep2File reply keys with ".dat" added, and filePath
        /// and thumbPath are the local files they came from.
        /// </summary>
        private static long SaveMediaMessage(string thumbKey, string fileKey, string thumbPath, string filePath, SafeBoxMessage safeBoxMsg, Contact contact)
        {

            long SaveMessageId = -1;
            ChatRoom ChatRoom = DataManager.GetInstance().GetOrCreateChatRoom(contact.AccountName);

            JsonObject JsonObject = JsonNode.Parse(safeBoxMsg.Msg) as JsonObject;
            // Only MSG, IMAGE, VIDEO and FILE are rewritten. STICKER and any other type keep the
            // safe-box JSON unchanged.
            switch (safeBoxMsg.MessageType)
            {
                case MessageType.MSG:
                    {
                        // For text messages, the forwarding, room-name and adjust_code fields are
                        // stripped, so the copy carries no earlier forwarding details.
                        if (JsonObject["forward_from"] != null)
                        {
                            JsonObject.Remove("forward_from");
                        }

                        if (JsonObject["forward_display_name"] != null)
                        {
                            JsonObject.Remove("forward_display_name");
                        }

                        if (JsonObject["forward_from"] != null)
                        {
                            JsonObject.Remove("forward_from");
                        }
                        if (JsonObject["chatroom_name"] != null)
                        {
                            JsonObject.Remove("chatroom_name");
                        }
                        if (JsonObject["group_name"] != null)
                        {
                            JsonObject.Remove("group_name");
                        }
                        if (JsonObject["adjust_code"] != null)
                        {
                            JsonObject.Remove("adjust_code");
                        }
                    }

                    break;
                case MessageType.IMAGE:
                    // Images point at the new file key and local path and carry the message's zip
                    // password. Any thumbnail fields are removed.
                    JsonObject["file_key"] = fileKey;
                    JsonObject["file_path"] = filePath;
                    JsonObject["file_key"] = fileKey;
                    JsonObject["file_path"] = filePath;
                    JsonObject["file_password"] = safeBoxMsg.GetZipPassword();
                    if (JsonObject["thumb_key"] != null) { JsonObject.Remove("thumb_key"); }
                    if (JsonObject["thumb_path"] != null) { JsonObject.Remove("thumb_path"); }
                    break;
                case MessageType.VIDEO:
                    // Videos carry both the new thumbnail and the new file keys and paths.
                    JsonObject["thumb_key"] = thumbKey;
                    JsonObject["thumb_path"] = thumbPath;
                    JsonObject["file_key"] = fileKey;
                    JsonObject["file_path"] = filePath;
                    JsonObject["file_password"] = safeBoxMsg.GetZipPassword();

                    break;
                case MessageType.FILE:
                    // Files keep their key in "souce_id", spelled as in the JSON, and get an empty
                    // thumb_key.
                    JsonObject["souce_id"] = "";
                    JsonObject["thumb_key"] = "";
                    JsonObject["souce_id"] = fileKey;
                    JsonObject["file_password"] = safeBoxMsg.GetZipPassword();
                    break;
            }


            long ts = TimeUtil.GetCurrentMilliseconds();
            // VIDEO rows are stored with FileStatus.Download and all other types with
            // FileStatus.Uploaded.
            SaveMessageId = DBManager.GetInstance().SaveMessage(ChatRoom.ID, safeBoxMsg.MessageType, 1, -1, DataManager.GetInstance().GetAccount(), JsonObject.ToRelaxedJson(), ts, 0, "", (int)MessageReadStatus.Read, true, ts, 0, ts, DataManager.GetInstance().GetSetting(SettingKeys.UUID), 0, -1, ((safeBoxMsg.MessageType == MessageType.VIDEO) ? (int)MqttMessage.FileStatus.Download : (int)MqttMessage.FileStatus.Uploaded), "", 0, -1);
            MqttEvent.GetInstance().DispatchNewMessage(contact.AccountName, DBManager.GetInstance().GetMessageByID(SaveMessageId));
            MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(0, ChatRoom, null), false);
            return SaveMessageId;

        }


        /// <summary>
        /// The group version of the safe-box save. The JSON is rewritten the same way, then stored
        /// with the group's sender name, ReadToDeleteMillisecond and status Send.
        /// </summary>
        private static long SaveGroupMediaMessage(string thumbKey, string fileKey, string thumbPath, string filePath, SafeBoxMessage safeBoxMsg, GroupInfo groupInfo)
        {
            long SaveMessageId = -1;

            JsonObject JsonObject = JsonNode.Parse(safeBoxMsg.Msg) as JsonObject;
            switch (safeBoxMsg.MessageType)
            {
                case MessageType.MSG:
                    {
                        if (JsonObject["forward_from"] != null)
                        {
                            JsonObject.Remove("forward_from");
                        }

                        if (JsonObject["forward_display_name"] != null)
                        {
                            JsonObject.Remove("forward_display_name");
                        }

                        if (JsonObject["forward_from"] != null)
                        {
                            JsonObject.Remove("forward_from");
                        }
                        if (JsonObject["chatroom_name"] != null)
                        {
                            JsonObject.Remove("chatroom_name");
                        }
                        if (JsonObject["group_name"] != null)
                        {
                            JsonObject.Remove("group_name");
                        }
                        if (JsonObject["adjust_code"] != null)
                        {
                            JsonObject.Remove("adjust_code");
                        }
                    }

                    break;
                case MessageType.IMAGE:
                    JsonObject["file_key"] = fileKey;
                    JsonObject["file_path"] = filePath;
                    JsonObject["file_key"] = fileKey;
                    JsonObject["file_path"] = filePath;
                    JsonObject["file_password"] = safeBoxMsg.GetZipPassword();
                    if (JsonObject["thumb_key"] != null) { JsonObject.Remove("thumb_key"); }
                    if (JsonObject["thumb_path"] != null) { JsonObject.Remove("thumb_path"); }
                    break;
                case MessageType.VIDEO:
                    JsonObject["thumb_key"] = thumbKey;
                    JsonObject["thumb_path"] = thumbPath;
                    JsonObject["file_key"] = fileKey;
                    JsonObject["file_path"] = filePath;
                    JsonObject["file_password"] = safeBoxMsg.GetZipPassword();

                    break;
                case MessageType.FILE:
                    JsonObject["souce_id"] = "";
                    JsonObject["thumb_key"] = "";
                    JsonObject["souce_id"] = fileKey;
                    JsonObject["file_password"] = safeBoxMsg.GetZipPassword();
                    break;
            }


            long ts = TimeUtil.GetCurrentMilliseconds();
            // The same timestamp fills every time argument of the group row.
            SaveMessageId = DBManager.GetInstance().SaveGroupMessage(groupInfo.ID, safeBoxMsg.MessageType, -1, CommonUtil.GetMyUserName(groupInfo.ID, true), "", JsonObject.ToRelaxedJson(), (int)MessageReadStatus.Read, 0, "", ts, true, (int)MessageReadStatus.Read, ts, 0, ts, DataManager.GetInstance().GetSetting(SettingKeys.UUID), -1, groupInfo.ReadToDeleteMillisecond, (int)MqttMessage.GroupMessageStatus.Send, "", 0, -1);
            MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, DBManager.GetInstance().GetGroupMessageByID(SaveMessageId));
            MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(1, null, groupInfo), false);
            return SaveMessageId;

        }


        /// <summary>
        /// Saves a forwarded media message for a contact, and hands FILE to SaveFileMessage.
        /// Referenced local files are copied to fresh random names so the new row has its own
        /// copies. A path whose file no longer exists is cleared to "". forward_from and the
        /// forward display name are then set before saving.
        /// </summary>
        private static long SaveMediaMessage(Contact contact, int msgtype, string oriMsg,string forwardFrom)
        {
            if (msgtype == MessageType.FILE)
                return SaveFileMessage(contact, oriMsg,forwardFrom);

            long SaveMessageId = -1;
            var ChatRoom = DataManager.GetInstance().GetOrCreateChatRoom(contact.AccountName);

            JsonObject j = JsonNode.Parse(oriMsg) as JsonObject;

            // Copy the file, when resending message will not break!
            string file_path = CommonUtil.GetStringFromJson(j, "file_path", "");
            if (File.Exists(file_path))
            {
                var dir = System.IO.Path.GetDirectoryName(file_path);
                string newPath;
                // New names are drawn until none exists. File.Copy without overwrite still throws
                // if a file appears at that name before the copy.
                do
                {
                    newPath = System.IO.Path.Combine(dir, CommonUtil.GetRandomStr(32) + ".dat");
                } while (File.Exists(newPath));

                File.Copy(file_path, newPath);
                j["file_path"] = newPath;
            }
            else
            {
                j["file_path"] = "";
            }

            // Thumbnail
            if (!CommonUtil.GetStringFromJson(j, "file_path", "").Equals(string.Empty))
            {
                var oldThumb = CommonUtil.GetStringFromJson(j, "file_path", "");

                // Copy the file, when resending message will not break!
                if (File.Exists(oldThumb))
                {
                    var dir = System.IO.Path.GetDirectoryName(oldThumb);
                    string newPath;
                    do
                    {
                        newPath = System.IO.Path.Combine(dir, CommonUtil.GetRandomStr(32) + ".dat");
                    } while (File.Exists(newPath));

                    File.Copy(oldThumb, newPath);
                    j["file_path"] = newPath;
                }
                else
                {
                    j["file_path"] = "";
                }
            }

            // Sticker
            if (j["source_path"] != null && !j["source_path"].ToString().Equals(string.Empty))
            {
                var newSticker = j["source_path"].ToString();

                // Copy the file, when resending message will not break!
                if (File.Exists(newSticker))
                {
                    var dir = System.IO.Path.GetDirectoryName(newSticker);
                    string newPath;
                    do
                    {
                        newPath = System.IO.Path.Combine(dir, CommonUtil.GetRandomStr(32) + ".dat");
                    } while (File.Exists(newPath));

                    File.Copy(newSticker, newPath);
                    j["source_path"] = newPath;
                }
                else
                {
                    j["source_path"] = "";
                }
            }

            // Video
            if (!CommonUtil.GetStringFromJson(j, "file_path", "").Equals(string.Empty))
            {
                var oldFile = CommonUtil.GetStringFromJson(j, "file_path", "");

                // Copy the file, when resending message will not break!
                if (File.Exists(oldFile))
                {
                    var dir = System.IO.Path.GetDirectoryName(oldFile);
                    string newPath;
                    // Copies made in this step keep the original file's extension instead of
                    // ".dat".
                    string extension = System.IO.Path.GetExtension(oldFile);
                    do
                    {
                        newPath = System.IO.Path.Combine(dir, CommonUtil.GetRandomStr(32) + extension);
                    } while (File.Exists(newPath));

                    File.Copy(oldFile, newPath);
                    j["file_path"] = newPath;
                }
                else
                {
                    j["file_path"] = "";
                }


                j["file_path"] = oldFile;
            }

            // forward_from ends up equal to forwardFrom whether or not the key was present.
            // AddForwardDisplayName then receives forwardFrom, an empty string and the JSON.
            if (j["forward_from"] == null)
                j.Add("forward_from", forwardFrom);
            else
                j["forward_from"] = forwardFrom;
            MqttMessage.AddForwardDisplayName(forwardFrom, "", j);
            long ts = TimeUtil.GetCurrentMilliseconds();
            // VIDEO is stored with FileStatus.Download and IMAGE or any other type with
            // FileStatus.Uploaded. Events then announce the row to the chat list.
            SaveMessageId = DBManager.GetInstance().SaveMessage(
                ChatRoom.ID, msgtype, 1, -1,
                DataManager.GetInstance().GetAccount(), j.ToRelaxedJson(), ts, 0, "", (int)MessageReadStatus.Read,
                true, ts, 0, ts, DataManager.GetInstance().GetSetting(SettingKeys.UUID), 0, -1, ((msgtype == MessageType.VIDEO) ? (int)MqttMessage.FileStatus.Download : (int)MqttMessage.FileStatus.Uploaded), "", 0, -1);
            MqttEvent.GetInstance().DispatchNewMessage(contact.AccountName, DBManager.GetInstance().GetMessageByID(SaveMessageId));
            MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(0, ChatRoom, null), false);
            return SaveMessageId;
        }

        /// <summary>
        /// The group version of the forward save. It copies files the same way, sets forward_from,
        /// and stores the row with the group's sender name, ReadToDeleteMillisecond and status
        /// Send. FILE goes to SaveGroupFileMessage.
        /// </summary>
        private static long SaveMediaGroupMessage(GroupInfo groupinfo, int msgtype, string oriMsg, string forwardFrom)
        {
            if (msgtype == MessageType.FILE)
                return SaveGroupFileMessage(groupinfo, oriMsg,forwardFrom);

            long SaveMessageId = -1;
            JsonObject j = JsonNode.Parse(oriMsg) as JsonObject;

            // Copy the file, when resending message will not break!
            string file_path = CommonUtil.GetStringFromJson(j, "file_path", "");
            if (File.Exists(file_path))
            {
                var dir = System.IO.Path.GetDirectoryName(file_path);
                string newPath;
                do
                {
                    newPath = System.IO.Path.Combine(dir, CommonUtil.GetRandomStr(32) + ".dat");
                } while (File.Exists(newPath));

                File.Copy(file_path, newPath);
                j["file_path"] = newPath;
            }
            else
            {
                j["file_path"] = "";
            }

            // Thumbnail
            if (!CommonUtil.GetStringFromJson(j, "file_path", "").Equals(string.Empty))
            {
                var oldThumb = CommonUtil.GetStringFromJson(j, "file_path", "");

                // Copy the file, when resending message will not break!
                if (File.Exists(oldThumb))
                {
                    var dir = System.IO.Path.GetDirectoryName(oldThumb);
                    string newPath;
                    do
                    {
                        newPath = System.IO.Path.Combine(dir, CommonUtil.GetRandomStr(32) + ".dat");
                    } while (File.Exists(newPath));

                    File.Copy(oldThumb, newPath);
                    j["file_path"] = newPath;
                }
                else
                {
                    j["file_path"] = "";
                }
            }

            // Sticker
            if (j["source_path"] != null && !j["source_path"].ToString().Equals(string.Empty))
            {
                var newSticker = j["source_path"].ToString();

                // Copy the file, when resending message will not break!
                if (File.Exists(newSticker))
                {
                    var dir = System.IO.Path.GetDirectoryName(newSticker);
                    string newPath;
                    do
                    {
                        newPath = System.IO.Path.Combine(dir, CommonUtil.GetRandomStr(32) + ".dat");
                    } while (File.Exists(newPath));

                    File.Copy(newSticker, newPath);
                    j["source_path"] = newPath;
                }
                else
                {
                    j["source_path"] = "";
                }
            }

            // Video
            if (!CommonUtil.GetStringFromJson(j, "file_path", "").Equals(string.Empty))
            {
                var oldFile = CommonUtil.GetStringFromJson(j, "file_path", "");

                // Copy the file, when resending message will not break!
                if (File.Exists(oldFile))
                {
                    var dir = System.IO.Path.GetDirectoryName(oldFile);
                    string newPath;
                    string extension = System.IO.Path.GetExtension(oldFile);
                    do
                    {
                        newPath = System.IO.Path.Combine(dir, CommonUtil.GetRandomStr(32) + extension);
                    } while (File.Exists(newPath));

                    File.Copy(oldFile, newPath);
                    j["file_path"] = newPath;
                }
                else
                {
                    j["file_path"] = "";
                }


                j["file_path"] = oldFile;
            }

            // This adds or replaces forward_from, as in the contact version.
            if (j["forward_from"] == null)
                j.Add("forward_from", forwardFrom);
            else
                j["forward_from"] = forwardFrom;
            MqttMessage.AddForwardDisplayName(forwardFrom, "", j);

            long ts = TimeUtil.GetCurrentMilliseconds();
            SaveMessageId = DBManager.GetInstance().SaveGroupMessage(
                groupinfo.ID, msgtype, -1,
                CommonUtil.GetMyUserName(groupinfo.ID, true), "", j.ToRelaxedJson(),
                (int)MessageReadStatus.Read, 0, "", ts,
                true, (int)MessageReadStatus.Read, ts, 0, ts,
                DataManager.GetInstance().GetSetting(SettingKeys.UUID), -1, groupinfo.ReadToDeleteMillisecond,
                (int)MqttMessage.GroupMessageStatus.Send, "", 0, -1);
            MqttEvent.GetInstance().DispatchNewGroupMessage(groupinfo.ID, DBManager.GetInstance().GetGroupMessageByID(SaveMessageId));
            MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(1, null, groupinfo), false);
            return SaveMessageId;

        }

        /// <summary>
        /// The send button's label, built by SetBtnSendText from the current selection count.
        /// </summary>
        public string BtnSendText
        {
            get { return btnSendText; }

            set
            {
                if (btnSendText != value)
                {
                    btnSendText = value;
                    OnPropertyChanged("BtnSendText");
                }
            }
        }

        /// <summary>
        /// Drives the cancel-search control. Only the SearchText setter changes it: true for any
        /// non-empty text.
        /// </summary>
        public bool ShowCancelSearch
        {
            get { return showCancelSearch; }

            set
            {
                if (!Equals(showCancelSearch, value))
                {
                    showCancelSearch = value;
                    OnPropertyChanged("ShowCancelSearch");
                }
            }
        }

        /// <summary>
        /// Holds the state of one safe-box message in a batch. Status moves from None to Process to
        /// Success or Fail. After a successful conversion, the key and path properties carry the
        /// server keys and local files that DoSendSafeBoxMsg sends.
        /// </summary>
        private class SafeBoxMsgTempInfo
        {
            public SafeBoxMessage SafeBoxMsg { get; set;}
            public string ThumbKey { get; set;}
            public string FileKey { get; set;}
            public string ThumbPath { get; set;}
            public string MsgText { get; set;}
            public string FilePath { get; set;}
            public ToFileStatus Status { get; set;} = ToFileStatus.None;
        }

        /// <summary>
        /// MakeSafeBox2File counts both Success and Fail as finished. Only entries in None or
        /// Process hold back the batch send.
        /// </summary>
        private enum ToFileStatus
        {
            None,
            Process,
            Success,
            Fail
        }

        /// <summary>
        /// Used by the dispatcher thread and by Keep2File callbacks, which may run on other
        /// threads. DoSendSafeBoxMsg clears it once the batch is sent.
        /// </summary>
        private List<SafeBoxMsgTempInfo> TempInfoList = new List<SafeBoxMsgTempInfo>();
        /// <summary>
        /// Adds one entry per message in ForwardSafeBoxMsg and starts the conversion chain. An
        /// empty ForwardSafeBoxMsg starts nothing and raises no finish event, and a null one
        /// throws. Calling again before a batch finishes appends to the entries still pending.
        /// </summary>
        public void Prepare2File()
        {
            foreach (SafeBoxMessage safeboxmsg in ForwardSafeBoxMsg)
            {
                TempInfoList.Add(new SafeBoxMsgTempInfo() { SafeBoxMsg = safeboxmsg });
            }
            if(TempInfoList.Count > 0)
            {
                MakeSafeBox2File();
            }
        }

        /// <summary>
        /// Runs one step of a chain that converts items one at a time. If every entry is finished,
        /// it schedules the send once. Otherwise it marks the first None entry as Process and
        /// starts its conversion, whose callback calls this method again. With three entries, call
        /// one starts entry 0, calls two and three start entries 1 and 2, and call four schedules
        /// the send.
        /// </summary>
        private void MakeSafeBox2File()
        {
            if (TempInfoList.Count == 0)
                return;
            bool allFinish = true;
            foreach(SafeBoxMsgTempInfo v in TempInfoList)
            {
                if(v.Status == ToFileStatus.None || v.Status == ToFileStatus.Process)
                {
                    allFinish = false;
                    break;
                }
            }
            if(allFinish)
            {
                // The send is queued on the dispatcher, so it runs on the UI thread even when this
                // step was reached from a Keep2File callback on another thread.
                DispatcherUtil.BeginInvoke(() =>
                {
                    if (!handleSendSafeBoxMsg)
                    {
                        handleSendSafeBoxMsg = true;
                        DoSendSafeBoxMsg();
                    }
                });
                return;
            }

            SafeBoxMsgTempInfo item = null;
            // If the scan reaches the last entry without finding a None and that entry is
            // finished, the method returns. The callback of the entry still in Process then
            // continues the chain.
            for (int i=0;i< TempInfoList.Count; i++)
            {
                if(TempInfoList[i].Status == ToFileStatus.None)
                {
                    TempInfoList[i].Status = ToFileStatus.Process;
                    item = TempInfoList[i];
                    break;
                }else if(i == TempInfoList.Count -1 && (TempInfoList[i].Status == ToFileStatus.Success || TempInfoList[i].Status == ToFileStatus.Fail))
                {
                    return;
                }
            }

            // STICKER is converted here as well, unlike in the single-message SafeBox2Contact and
            // SafeBox2Group paths.
            if (item.SafeBoxMsg.MessageType == MessageType.IMAGE
                    || item.SafeBoxMsg.MessageType == MessageType.VIDEO
                    || item.SafeBoxMsg.MessageType == MessageType.FILE
                    || item.SafeBoxMsg.MessageType == MessageType.STICKER)
            {
                string thumbPath = "";
                string message_thumb_key = "";
                string ext = CommonUtil.GetKeepExt(item.SafeBoxMsg);
                // The local file path is the data folder, a '/', the message's ObjectId and the
                // extension from GetKeepExt.
                string filePath = DataManager.GetInstance().GetFolder() + "/" + item.SafeBoxMsg.ObjectId + ext;
                // Only videos get a thumbnail here. It is generated from the local file,
                // compressed, and zipped with the message's zip password, and the value ZipUtil
                // returns is passed to Keep2File as the thumbnail argument. Other types pass "".
                if (item.SafeBoxMsg.MessageType == MessageType.VIDEO)
                {
                    thumbPath = CreateThumbFile(filePath);
                    message_thumb_key = ZipUtil.DoZipFile(thumbPath, item.SafeBoxMsg.GetZipPassword());
                }

                FileManager file = new FileManager();
                file.Keep2File(DataManager.GetInstance().GetAccountId(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    message_thumb_key,
                    item.SafeBoxMsg.ObjectId,
                    delegate (dynamic result) {
                        try
                        {
                            // Success is set before the reply is parsed, on the callback's thread.
                            // The failure branches below overwrite it with Fail on the dispatcher.
                            item.Status = ToFileStatus.Success;
                            JsonObject dataJson = JsonNode.Parse(result.ToString()) as JsonObject;
                            // Casting the node to int throws when error_code is missing or not a
                            // number. The catch below treats that as a failure.
                            int errorCode = (int)(dataJson["error_code"]);
                            if (errorCode == 1)
                            {
                                // ".dat" is added to each returned key; a reply without thumb_key
                                // gives an empty thumbnail key.
                                string data_file_key = dataJson["file_key"].ToString() + ".dat";
                                string data_thumb_key = (dataJson["thumb_key"] == null) ? "": dataJson["thumb_key"].ToString() + ".dat";

                                item.ThumbKey = data_thumb_key;
                                item.FileKey = data_file_key;
                                item.ThumbPath = thumbPath;
                                item.FilePath = filePath;
                                // On success the next step runs directly on the callback's thread.
                                // The final send is still queued onto the dispatcher by the
                                // all-finished branch.
                                MakeSafeBox2File();
                            }
                            else
                            {
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    item.Status = ToFileStatus.Fail;
                                    // With one message, a failure shows the server error dialog
                                    // and the chain ends without sending. With several messages,
                                    // it moves on to the next entry.
                                    if (ForwardSafeBoxMsg.Count == 1)
                                    {
                                        ShowServiceErrorDialog();
                                    }
                                    else
                                    {
                                        MakeSafeBox2File();
                                    }
                                });
                            }
                        }
                        catch (Exception)
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                item.Status = ToFileStatus.Fail;
                                if (ForwardSafeBoxMsg.Count == 1)
                                {
                                    ShowServiceErrorDialog();
                                }
                                else
                                {
                                    MakeSafeBox2File();
                                }
                            });
                        }
                    },
                    delegate (dynamic result)
                    {
                        // A transport failure takes the same path as an error reply: Fail, then
                        // the dialog for a single message or the next step for a batch.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            item.Status = ToFileStatus.Fail;
                            if (ForwardSafeBoxMsg.Count == 1)
                            {
                                ShowServiceErrorDialog();
                            }
                            else
                            {
                                MakeSafeBox2File();
                            }
                        });

                    });
            }
            else if (item.SafeBoxMsg.MessageType == MessageType.MSG)
            {
                // Text items need no server call. The JSON is built locally, the item is marked
                // finished, and the next step runs at once.
                string json = MqttMessage.CreateJsonMessage(item.SafeBoxMsg.Msg, "", "", -1, true, MessageType.MSG, false);
                item.Status = ToFileStatus.Success;
                item.MsgText = json;
                MakeSafeBox2File();
                return;

            }

        }
        /// <summary>
        /// Sends each batch item to each selected target: type 0 targets get HandleSendMessage and
        /// type 1 targets get HandleSendGroupMessage. Targets of any other type are skipped. The
        /// list is then cleared and the forward-finish event is raised for the safe box.
        /// </summary>
        private void DoSendSafeBoxMsg()
        {
            try
            {
                foreach(CompoundContact sendObj in SelectedList)
                {
                    foreach(SafeBoxMsgTempInfo v in TempInfoList)
                    {
                        if(sendObj.Type == 0)
                        {
                            HandleSendMessage(v.ThumbKey, v.FileKey, v.ThumbPath, v.FilePath, v.SafeBoxMsg, sendObj.Contact);
                        }else if(sendObj.Type == 1)
                        {
                            HandleSendGroupMessage(v.ThumbKey, v.FileKey, v.ThumbPath, v.FilePath, v.SafeBoxMsg, sendObj.GroupInfo);
                        }
                    }
                }
            }
            catch
            {
                MqttEvent.GetInstance().DispatchForwardFinish(MqttEvent.MqttEventFrom.SafeBox, false);
            }
            finally
            {
                // Clearing the list lets a later Prepare2File start from an empty list.
                TempInfoList.Clear();
                MqttEvent.GetInstance().DispatchForwardFinish(MqttEvent.MqttEventFrom.SafeBox, true);
            }
        }

        /// <summary>
        /// Forwards one safe-box message to one contact without batch tracking. IMAGE, VIDEO and
        /// FILE are converted through Keep2File and then saved and sent. MSG is sent directly. Any
        /// other type, STICKER included, does nothing.
        /// </summary>
        public static void SafeBox2Contact(SafeBoxMessage safeBoxMsg, CompoundContact contact)
        {
            if(safeBoxMsg.MessageType == MessageType.IMAGE
                    || safeBoxMsg.MessageType == MessageType.VIDEO
                    || safeBoxMsg.MessageType == MessageType.FILE)
            {
                string thumbPath = "";
                string message_thumb_key = "";
                string ext = CommonUtil.GetKeepExt(safeBoxMsg);
                string filePath = DataManager.GetInstance().GetFolder() + "/" + safeBoxMsg.ObjectId + ext;
                if(safeBoxMsg.MessageType == MessageType.VIDEO)
                {
                    // The video thumbnail is prepared exactly as in MakeSafeBox2File, before the
                    // Keep2File request.
                    thumbPath = CreateThumbFile(filePath);
                    message_thumb_key = ZipUtil.DoZipFile(thumbPath, safeBoxMsg.GetZipPassword());
                }

                FileManager file = new FileManager();
                file.Keep2File(DataManager.GetInstance().GetAccountId(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    message_thumb_key,
                    safeBoxMsg.ObjectId,
                    delegate (dynamic result) {
                        try
                        {
                            JsonObject dataJson = JsonNode.Parse(result.ToString()) as JsonObject;
                            int errorCode = (int)(dataJson["error_code"]);
                            if (errorCode == 1)
                            {
                                string data_file_key = dataJson["file_key"].ToString() + ".dat";
                                string data_thumb_key = (dataJson["thumb_key"] == null) ? "" : dataJson["thumb_key"].ToString() + ".dat";

                                // With error_code 1, the item is saved and sent to the contact
                                // from the callback's thread, using the returned keys with ".dat"
                                // added.
                                HandleSendMessage(data_thumb_key, data_file_key, thumbPath, filePath,safeBoxMsg,contact.Contact);
                            }
                            else
                            {
                                // An error reply, an unreadable reply and a transport failure all
                                // show the server error dialog, queued onto the UI thread.
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    ShowServiceErrorDialog();
                                });
                            }
                        }
                        catch (Exception)
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                ShowServiceErrorDialog();
                            });
                        }
                    },
                    delegate (dynamic result)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            ShowServiceErrorDialog();
                        });
                    });
            }
            else if (safeBoxMsg.MessageType == MessageType.MSG)
            {
                // The text is wrapped by CreateJsonMessage and sent with message id 0; no local
                // row is saved here first.
                string json = MqttMessage.CreateJsonMessage(safeBoxMsg.Msg, "", "", -1, true, MessageType.MSG, false);
                SendMessageManager.SendMessage(json, contact.Contact, MqttMessage.MessageType.MSG, 0, "");
                return;

            }
         
        }

        /// <summary>
        /// The group version of SafeBox2Contact. It follows the same conversion and error handling,
        /// then saves and sends to contact.GroupInfo.
        /// </summary>
        public static void SafeBox2Group(SafeBoxMessage safeBoxMsg, CompoundContact contact)
        {
            if (safeBoxMsg.MessageType == MessageType.IMAGE
                   || safeBoxMsg.MessageType == MessageType.VIDEO
                   || safeBoxMsg.MessageType == MessageType.FILE)
            {
                string thumbPath = "";
                string message_thumb_key = "";
                string ext = CommonUtil.GetKeepExt(safeBoxMsg);
                string filePath = DataManager.GetInstance().GetFolder() + "/" + safeBoxMsg.ObjectId + ext;
                if (safeBoxMsg.MessageType == MessageType.VIDEO)
                {
                    thumbPath = CreateThumbFile(filePath);
                    message_thumb_key = ZipUtil.DoZipFile(thumbPath, safeBoxMsg.GetZipPassword());
                }

                FileManager file = new FileManager();
                file.Keep2File(DataManager.GetInstance().GetAccountId(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    message_thumb_key,
                    safeBoxMsg.ObjectId,
                    delegate (dynamic result) {
                        try
                        {
                            JsonObject dataJson = JsonNode.Parse(result.ToString()) as JsonObject;
                            int errorCode = (int)(dataJson["error_code"]);
                            if (errorCode == 1)
                            {
                                string data_file_key = dataJson["file_key"].ToString() + ".dat";
                                string data_thumb_key = (dataJson["thumb_key"] == null) ? "" : dataJson["thumb_key"].ToString() + ".dat";

                                // The group save and send run on the callback's thread once the
                                // reply succeeds.
                                HandleSendGroupMessage(data_thumb_key, data_file_key, thumbPath, filePath, safeBoxMsg, contact.GroupInfo);
                            }
                            else
                            {
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    ShowServiceErrorDialog();
                                });
                            }
                        }
                        catch (Exception)
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                ShowServiceErrorDialog();
                            });
                        }
                    },
                    delegate (dynamic result)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            ShowServiceErrorDialog();
                        });
                    });
            }
            else if (safeBoxMsg.MessageType == MessageType.MSG)
            {
                // Text goes straight to the group with message id 0, without a local save here.
                string json = MqttMessage.CreateJsonMessage(safeBoxMsg.Msg, "", "", -1, true, MessageType.MSG, false);
                SendMessageManager.SendGroupMessage(json, contact.GroupInfo, MqttMessage.MessageType.MSG, 0, "");
                return;

            }

        }

        /// <summary>
        /// Saves the safe-box item into the group first, then sends only the new row's id, with an
        /// empty body and the MQTT type from MsgTypeConverter.
        /// </summary>
        private static void HandleSendGroupMessage(string thumbKey, string fileKey, string thumbPath, string filePath, SafeBoxMessage safeBoxMsg, GroupInfo groupInfo)
        {
            long messageId = SaveGroupMediaMessage(thumbKey, fileKey, thumbPath, filePath, safeBoxMsg, groupInfo);
            SendMessageManager.SendGroupMessage("", groupInfo, MsgTypeConverter(safeBoxMsg.MessageType), messageId, "");
        }

        /// <summary>
        /// The contact version: save into the contact's chat room, then send only the new row's id.
        /// </summary>
        private static void HandleSendMessage(string thumbKey, string fileKey, string thumbPath, string filePath,SafeBoxMessage safeBoxMsg, Contact contact)
        {
            long messageId = SaveMediaMessage(thumbKey, fileKey, thumbPath, filePath, safeBoxMsg, contact);
            SendMessageManager.SendMessage("", contact, MsgTypeConverter(safeBoxMsg.MessageType), messageId, "");
        }

        /// <summary>
        /// Gets a thumbnail path for the video at filePath from VideoConverter, passes it through
        /// ImageUtil.CompressThumb with 20, and returns the path that call gives back.
        /// </summary>
        private static string CreateThumbFile(string filePath)
        {
            VideoConverter videoConverter = new VideoConverter();
            string thumbpath = videoConverter.GetVideoThumbnail(filePath);
            thumbpath = ImageUtil.CompressThumb(thumbpath, 20);
            return thumbpath;
        }

        /// <summary>
        /// Shows a modal server error dialog centred on the main window. It must run on the UI
        /// thread, which is why every caller queues it through DispatcherUtil. ShowDialog blocks
        /// until the dialog is closed.
        /// </summary>
        private static void ShowServiceErrorDialog()
        {
            ServerErrorDialog errorDialog = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            errorDialog.Owner = Application.Current.MainWindow;
            errorDialog.ShowDialog();
        }

        /// <summary>
        /// The label gets the count with a space on each side when it is non-zero. For example, a
        /// count of 3 gives the localized label followed by " 3 ", and 0 gives the label alone.
        /// Sending is enabled only for a count above zero.
        /// </summary>
        private void SetBtnSendText(int count)
        {
            BtnSendText = Application.Current.Resources["ForwardList_Send_Button"].ToString() + (count == 0 ? "" : (" " + count.ToString() + " "));
            EnabledSend = count > 0;
        }

        public string AlertMsg
        {
            get { return alertMsg; }

            set
            {
                if (alertMsg != value)
                {
                    alertMsg = value;
                    OnPropertyChanged("ForwardList_Send_Button");
                }
            }
        }

        /// <summary>
        /// Binds the send button's enabled state; within this class only SetBtnSendText changes it.
        /// </summary>
        public bool EnabledSend
        {
            get { return enabledSend; }

            set
            {
                if (!Equals(enabledSend, value))
                {
                    enabledSend = value;
                    OnPropertyChanged("EnabledSend");
                }
            }
        }
    }
}
