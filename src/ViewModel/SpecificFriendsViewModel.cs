/*
 * Backs a window that picks friends and tags to put into a tag, either from a list of receiver ids
 * or from an existing tag. A constructor queues a background load that builds the entries from the
 * local database, marks the preselected ones, then hands both lists to the UI thread and sets up
 * grouping, sorting and the search filter on the list's default view. Typing into SearchText
 * refreshes that view. CreateTag sends the selected people to the server as a new or edited tag,
 * updates the local database on success and reports the outcome through WeakReferenceMessenger as
 * a CreateTagWindowAction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LogUtil = LorraRex.Util.LogUtil;

namespace LorraRex.ViewModel
{
    internal class SpecificFriendsViewModel : BindableBase
    {
        /// <summary>
        /// Set only by the TagData constructor. LoadContact(TagData) and the edit path of CreateTag
        /// read it, so both need this instance to have been built from a tag.
        /// </summary>
        private TagData Tag;

        private ObservableCollection<TagContactData> contactList = new ObservableCollection<TagContactData>();
        private ObservableCollection<TagContactData> selectedContactList = new ObservableCollection<TagContactData>();
        private TagContactData currentContact;

        /// <summary>
        /// Applied to the default view of each ContactList in SetContactDescriptions: rows are
        /// grouped by GroupSortBy, then sorted by DisplayName and, for equal names, by SortNum
        /// ascending.
        /// </summary>
        PropertyGroupDescription groupDescription = new PropertyGroupDescription("GroupSortBy");
        SortDescription sortDescription1 = new SortDescription("DisplayName", ListSortDirection.Ascending);
        SortDescription sortDescription2 = new SortDescription("SortNum", ListSortDirection.Ascending);

        /// <summary>
        /// Starts at -1. Person rows are built with a TagId of -1, so passing one to
        /// SetTagContactList before any tag is loaded matches this value and takes the early-return
        /// path.
        /// </summary>
        public long NowTagID = -1;

        private string tagName;
        private string searchText;
        private ObservableCollection<TagContactData> nowTagContactList = new ObservableCollection<TagContactData>();
        private string btnText;
        private bool isSelectAll = false;

        /// <summary>
        /// Maps each UserName in the last tag loaded by SetTagContactList to that row's IsSelected
        /// value at load time. It is cleared and refilled on each load.
        /// </summary>
        public Dictionary<string, bool> OriTagData = new Dictionary<string, bool>();

        /// <summary>
        /// Builds the list with every tag and contact and preselects the rows whose UserId is in
        /// receiverList. AppIcon is set only by this constructor; the TagData one leaves it null.
        /// </summary>
        public SpecificFriendsViewModel(List<long> receiverList)
        {
            LoadContact(receiverList);
            bool isTemp = false;
            AppIcon = (isTemp ? "Images/TempGroup/img_TempGroup_30_n.png" : "Images/Person/label_profile_n.png");
        }

        /// <summary>
        /// Tag must be assigned before LoadContact runs, because the queued work reads Tag, not
        /// only its argument.
        /// </summary>
        public SpecificFriendsViewModel(TagData tagData)
        {
            this.Tag = tagData;
            LoadContact(tagData);
        }

        private void RegisterMessenger()
        {

        }

        private void UnregisterMessenger()
        {
        }

        private void HandleCreateTagWindowAction(CreateTagWindowAction obj)
        {

        }

        /// <summary>
        /// Does nothing when nothing is selected. It sends only rows whose ContactType is 1 or 2,
        /// so tag rows (type 3) are dropped. For example, a selection of a type 1 row with UserId
        /// 10, a tag row and a type 2 row with UserId 20 gives idList [10, 20] and typeList [1, 2].
        /// newTag false edits Tag and so needs the TagData constructor.
        /// </summary>
        public void CreateTag(bool newTag = true)
        {
            if (SelectedContactList.Count == 0) return;

            List<long> idList = new List<long>();
            List<int> typeList = new List<int>();
            List<object> memberList = new List<object>();

            for (int i = 0; i < SelectedContactList.Count; i++)
            {
                if (SelectedContactList[i].ContactType == 1)
                {
                    idList.Add(SelectedContactList[i].UserId);
                    typeList.Add(1);
                    memberList.Add(SelectedContactList[i]);
                }
                else if (SelectedContactList[i].ContactType == 2)
                {
                    idList.Add(SelectedContactList[i].UserId);
                    typeList.Add(2);
                    memberList.Add(SelectedContactList[i]);
                }
            }

            if (newTag)
            {
                // On a status of 1, the server's TAG_ID becomes the local tag id for the new
                // members. Only the error callback sends CreateTagFail here.
                AccountManager.GetInstance().SetTag((data) =>
                {
                    JsonObject json = data as JsonObject;
                    LogUtil.GetInstance().Debug(typeof(CreateTagWindowViewModel), "set tag : " + json);
                    int resultcode = int.Parse(json[Constants.STATUS].ToString());
                    if (resultcode == 1)
                    {
                        int inserted = int.Parse(json[KanbanKeys.TAG_ID].ToString());
                        DBManager.GetInstance().CreateTagMember(inserted, TagName, memberList, 0);
                        WeakReferenceMessenger.Default.Send<CreateTagWindowAction>(new CreateTagWindowAction { Type = CreateTagWindowActionType.CreateTagSuccess });
                    }
                }, (error) =>
                {
                    WeakReferenceMessenger.Default.Send<CreateTagWindowAction>(new CreateTagWindowAction { Type = CreateTagWindowActionType.CreateTagFail });
                }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), TagName, idList, typeList);
            }
            else
            {
                // Every outcome of an edit sends either success or failure. A status other than 1
                // and a false result from InitTagContactStatusById both count as failure.
                AccountManager.GetInstance().PutTag((data) =>
                {
                    JsonObject json = data as JsonObject;
                    LogUtil.GetInstance().Debug(typeof(CreateTagWindowViewModel), "set tag : " + json);
                    int resultcode = int.Parse(json[Constants.STATUS].ToString());
                    if (resultcode == 1)
                    {
                        // The local steps run in a fixed order. Statuses for the tag are reset
                        // first, SyncTagMember writes the current members with status 1,
                        // DeleteTagMemberByStatus then acts on what those two calls left, and the
                        // name is updated last.
                        if (DBManager.GetInstance().InitTagContactStatusById(Tag.TagId))
                        {
                            DBManager.GetInstance().SyncTagMember(Tag.TagId, TagName, memberList, 1);
                            DBManager.GetInstance().DeleteTagMemberByStatus();
                            DBManager.GetInstance().UpdateTagName(Tag.TagId, TagName);
                            WeakReferenceMessenger.Default.Send<CreateTagWindowAction>(new CreateTagWindowAction { Type = CreateTagWindowActionType.CreateTagSuccess });
                        }
                        else
                        {
                            WeakReferenceMessenger.Default.Send<CreateTagWindowAction>(new CreateTagWindowAction { Type = CreateTagWindowActionType.CreateTagFail });
                        }
                    }
                    else
                    {
                        WeakReferenceMessenger.Default.Send<CreateTagWindowAction>(new CreateTagWindowAction { Type = CreateTagWindowActionType.CreateTagFail });
                    }
                }, (error) =>
                {
                    WeakReferenceMessenger.Default.Send<CreateTagWindowAction>(new CreateTagWindowAction { Type = CreateTagWindowActionType.CreateTagFail });
                }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), Tag.TagId, TagName, idList, typeList);
            }
        }

        /// <summary>
        /// The view setup in SetContactDescriptions belongs to the default view of one collection
        /// instance. Assigning a new collection here does not carry it over, so the loaders call
        /// SetContactDescriptions after each assignment.
        /// </summary>
        public ObservableCollection<TagContactData> ContactList
        {
            get => contactList;
            set
            {
                if (contactList != value)
                {
                    contactList = value;
                    OnPropertyChanged(nameof(ContactList));
                }
            }
        }

        public ObservableCollection<TagContactData> SelectedContactList
        {
            get => selectedContactList;
            set
            {
                if (selectedContactList != value)
                {
                    selectedContactList = value;
                    OnPropertyChanged(nameof(SelectedContactList));
                }
            }
        }

        /// <summary>
        /// Null is ignored, so the name can be replaced but never cleared to null. The same holds
        /// for CurrentContact.
        /// </summary>
        public string TagName
        {
            get => tagName;
            set
            {
                if (value != null)
                {
                    tagName = value;
                    OnPropertyChanged(nameof(TagName));
                }
            }
        }
        public TagContactData CurrentContact
        {
            get => currentContact;
            set
            {
                if (value != null)
                {
                    currentContact = value;
                    OnPropertyChanged(nameof(CurrentContact));
                }
            }
        }
        
        /// <summary>
        /// The database work runs on a pool thread. The collections are assigned only inside
        /// DispatcherUtil.BeginInvoke, which keeps the bound properties from being replaced off the
        /// UI thread.
        /// </summary>
        private void LoadContact(TagData tag)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                var temp = GetContactList(tag);
                var tagMembers = new ObservableCollection<TagContactData>(Tag.TagMembers);
                var selectedList = new ObservableCollection<TagContactData>();

                // For each tag member, the first non-tag row with the same UserId is marked
                // selected. The outer loop stops once the number of matches equals
                // Tag.MemberCount, so a tag with 3 members stops after the third match.
                foreach (var tagMember in tagMembers)
                {
                    foreach (var tmp in temp)
                    {
                        if (tmp.ContactType == 3) continue;
                        else if (tmp.UserId == tagMember.UserId)
                        {
                            tmp.IsSelected = true;
                            selectedList.Add(tmp);
                            break;
                        }
                    }

                    if (selectedList.Count == Tag.MemberCount) break;
                }

                DispatcherUtil.BeginInvoke(() =>
                {
                    ContactList = temp;
                    SelectedContactList = selectedList;

                    SetContactDescriptions();
                }, 0);
            });
        }
        /// <summary>
        /// Every row is given an explicit IsSelected value, true when its UserId is in receiverList
        /// and false otherwise. Each call therefore resets the marks.
        /// </summary>
        private void LoadContact(List<long> receiverList)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                var temp = GetContactList();
                var selectedList = new ObservableCollection<TagContactData>();

                foreach (var person in temp)
                {
                    if (receiverList.Contains(person.UserId))
                    {
                        person.IsSelected = true;
                        selectedList.Add(person);
                    }
                    else
                    {
                        person.IsSelected = false;
                    }
                }

                DispatcherUtil.BeginInvoke(() =>
                {
                    ContactList = temp;
                    SelectedContactList = selectedList;

                    SetContactDescriptions();
                }, 0);
            });
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Builds tag rows first and then person rows. The tag being edited is skipped, so a tag
        /// cannot be added to itself. Person rows here get no SortNum, unlike those from the
        /// parameterless overload.
        /// </summary>
        private ObservableCollection<TagContactData> GetContactList(TagData tag)
        {
            ObservableCollection<TagContactData> list = new ObservableCollection<TagContactData>();

            List<TagData> tags = DBManager.GetInstance().GetTagInfo();
            foreach (TagData t in tags)
            {
                if (t.TagId == tag.TagId)
                {
                    continue;
                }
                TagContactData data = new TagContactData(t.TagId, t.TagName, t.TagId, 3, 1, 0, true);
                data.ContactType = 3;
                data.DisplayName = t.TagName;
                data.DisplayStatus = Application.Current.Resources["TAG_ADD_STATUS"].ToString();
                data.ThumbPath = "Images/Catalog/img_Catalog_Subject_n.png";
                data.SetThumbBmp();

                list.Add(data);
            }

            ObservableCollection<Contact> contacts = DBManager.GetInstance().GetAllContacts(true);
            foreach (Contact contact in contacts)
            {
                // The signed-in account, bot accounts and deleted contacts never appear in the
                // list.
                if (contact.AccountName == DataManager.GetInstance().GetAccount())
                {
                    continue;
                }

                if (contact.IsBotAccount() || contact.IsDelete) continue;

                // Each kept contact is also handed to DataManager, keyed by its account name.
                DataManager.GetInstance().SetContact(contact.AccountName, contact);

                TagContactData data = new TagContactData(-1, contact.AccountName, contact.UserId, 1, 1, contact.Official, true);
                if(contact.NewFriend)
                {
                    data.DisplayStatus = Application.Current.Resources["NEW_CONTACT_FOLDER_NAME"].ToString();
                }
                else
                {
                    if (contact.IsBotAccount())
                    {
                        data.DisplayStatus = (contact.Favorite ? Application.Current.Resources["BOT_FRIEND_FAVORITES_STATUS"] : Application.Current.Resources["BOT_FRIEND_ADD_STATUS"]).ToString();
                    }
                    else
                    {
                        data.DisplayStatus = (contact.Favorite ? Application.Current.Resources["PERSON_FRIEND_FAVORITES_STATUS"] : Application.Current.Resources["PERSON_FRIEND_ADD_STATUS"]).ToString();
                    }
                }
                // A non-empty EditDisplayName wins over DisplayName for the shown and sorted name.
                // DisplayText still keeps the contact's own DisplayName.
                data.DisplayName = (contact.EditDisplayName == string.Empty || contact.EditDisplayName == "") ? contact.DisplayName : contact.EditDisplayName;
                data.IsGroup = "1";
                data.SeedText = contact.AccountName;
                data.DisplayText = contact.DisplayName;
                data.ThumbPath = contact.ThumbPath;
                // Math.Min keeps Substring in range. "Ann" gives "A", and an empty DisplayText
                // gives an empty string instead of throwing.
                data.DefaultThumbText = data.DisplayText.Substring(0, Math.Min(data.DisplayText.Length, 1));
                // The avatar background comes from the account name through GetTxtNum and is
                // converted from a System.Drawing color to a WPF color channel by channel.
                System.Drawing.Color c = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(contact.AccountName));
                data.DefaultThumbColor = System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
                data.SetThumbBmp();
                data.Relation = contact.Block;

                list.Add(data);
            }

            return list;
        }

        /// <summary>
        /// Looks only at rows with ContactType below 2, so tag rows are never compared. It returns
        /// true at the first UserName equal to the contact's AccountName.
        /// </summary>
        private bool IsContactInTag(Contact contact, List<TagContactData> tagMembers)
        {
            bool isInTag = false;
            foreach (TagContactData temp in tagMembers)
            {
                if (temp.ContactType < 2)
                {
                    if (temp.UserName.Equals(contact.AccountName))
                    {
                        isInTag = true;
                        break;
                    }
                }
            }
            return isInTag;
        }

        /// <summary>
        /// Same rows as the tag overload, but no tag is excluded, and SortNum is set for the second
        /// sort key. Tags get 0, new friends 2, favorites 5 and other people 11, so among rows with
        /// the same DisplayName a tag sorts before a favorite, and a favorite before a plain
        /// contact.
        /// </summary>
        private ObservableCollection<TagContactData> GetContactList()
        {
            var list = new ObservableCollection<TagContactData>();

            List<TagData> tags = DBManager.GetInstance().GetTagInfo();
            foreach (TagData t in tags)
            {
                TagContactData data = new TagContactData(t.TagId, t.TagName, t.TagId, 3, 1, 0, true);
                data.ContactType = 3;
                data.DisplayName = t.TagName;
                data.DisplayStatus = Application.Current.Resources["TAG_ADD_STATUS"].ToString();
                data.SortNum = 0;
                data.ThumbPath = "Images/Catalog/img_Catalog_Subject_n.png";
                data.SetThumbBmp();

                list.Add(data);
            }

            ObservableCollection<Contact> contacts = DBManager.GetInstance().GetAllContacts(true);
            foreach (Contact contact in contacts)
            {
                if (contact.AccountName == DataManager.GetInstance().GetAccount())
                {
                    continue;
                }

                if (contact.IsBotAccount() || contact.IsDelete) continue;

                DataManager.GetInstance().SetContact(contact.AccountName, contact);

                TagContactData data = new TagContactData(-1, contact.AccountName, contact.UserId, 1, 1, contact.Official, true);
                if(contact.NewFriend)
                {
                    data.DisplayStatus = Application.Current.Resources["NEW_CONTACT_FOLDER_NAME"].ToString();
                    data.SortNum = 2;
                }
                else
                {
                    if (contact.IsBotAccount())
                    {
                        data.DisplayStatus = (contact.Favorite ? Application.Current.Resources["BOT_FRIEND_FAVORITES_STATUS"] : Application.Current.Resources["BOT_FRIEND_ADD_STATUS"]).ToString();
                        data.SortNum = contact.Favorite ? 5 : 7;
                    }
                    else
                    {
                        data.DisplayStatus = (contact.Favorite ? Application.Current.Resources["PERSON_FRIEND_FAVORITES_STATUS"] : Application.Current.Resources["PERSON_FRIEND_ADD_STATUS"]).ToString();
                        data.SortNum = contact.Favorite ? 5 : 11;
                    }
                }
                data.DisplayName = (contact.EditDisplayName == string.Empty || contact.EditDisplayName == "") ? contact.DisplayName : contact.EditDisplayName;
                data.IsGroup = "1";
                data.SeedText = contact.AccountName;
                data.DisplayText = contact.DisplayName;
                data.ThumbPath = contact.ThumbPath;
                data.DefaultThumbText = data.DisplayText.Substring(0, Math.Min(data.DisplayText.Length, 1));
                System.Drawing.Color c = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(contact.AccountName));
                data.DefaultThumbColor = System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
                data.SetThumbBmp();
                data.Relation = contact.Block;

                list.Add(data);
            }

            return list;
        }
        /// <summary>
        /// Called once per new ContactList. The group and sort descriptions are appended, so
        /// calling it twice on the same collection would add them twice.
        /// </summary>
        private void SetContactDescriptions()
        {
            CollectionViewSource.GetDefaultView(ContactList).Filter = new Predicate<object>(SearchFilter);
            CollectionViewSource.GetDefaultView(ContactList).GroupDescriptions.Add(groupDescription);
            CollectionViewSource.GetDefaultView(ContactList).SortDescriptions.Add(sortDescription1);
            CollectionViewSource.GetDefaultView(ContactList).SortDescriptions.Add(sortDescription2);
        }

        /// <summary>
        /// An empty or null search shows every row. Otherwise a TagContactData row stays when
        /// DisplayName or UserName contains the text, ignoring case, so "ki" keeps a row named
        /// "Nikita". Any other item type is hidden.
        /// </summary>
        private bool SearchFilter(object item)
        {
            if (string.IsNullOrEmpty(searchText))
            {
                return true;
            }
            else
            {
                if (item is TagContactData)
                {
                    return (item as TagContactData).DisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0 || ((item as TagContactData).UserName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);
                }
            }
            return false;
        }

        public string SearchText
        {
            get { return searchText; }
            set
            {
                if (searchText != value)
                {
                    searchText = value;
                    OnPropertyChanged(nameof(SearchText));
                    // The filter reads searchText directly, so the field must be updated before
                    // the view is refreshed.
                    SearchTextChange();
                }
            }
        }

        public string BtnText
        {
            get { return btnText; }
            set
            {
                if (btnText != value)
                {
                    btnText = value;
                    OnPropertyChanged(nameof(BtnText));
                }
            }
        }

        private void SearchTextChange()
        {
            // contactList is the same instance that ContactList returns, so this refreshes the
            // view that the filter was attached to.
            CollectionViewSource.GetDefaultView(contactList).Refresh();
        }

        public string AppIcon { get; set; }

        public ObservableCollection<TagContactData> NowTagContactList
        {
            get => nowTagContactList;
            set
            {
                if (nowTagContactList != value)
                {
                    nowTagContactList = value;
                    OnPropertyChanged(nameof(NowTagContactList));
                }
            }
        }
        public bool IsSelectAll
        {
            get { return isSelectAll; }
            set
            {
                if (isSelectAll != value)
                {
                    isSelectAll = value;
                    OnPropertyChanged(nameof(ContactList));
                }
            }
        }
        /** 태그 선택 */
        public bool SetTagContactList(TagContactData data)
        {
            // Selecting the tag that is already loaded does not reload it. It only reports whether
            // its member list has rows.
            var check = false;
            if (NowTagID == data.TagId)
            {
                return NowTagContactList != null && NowTagContactList.Count > 0;
            }
            else
            {
                try
                {
                    // NowTagID and TagName change before the lookup, so a later failure still
                    // leaves the new tag marked as current.
                    OriTagData.Clear();
                    NowTagID = data.TagId;
                    TagName = data.DisplayName;
                    ObservableCollection<TagContactData> temp = new ObservableCollection<TagContactData>();
                    List<TagContactData> NowContact = DBManager.GetInstance().GetTagContactInfo(NowTagID);
                    // Each stored member is matched to the first row in ContactList with the same
                    // UserName. Members with no matching row are left out of temp.
                    foreach (TagContactData NowTagData in NowContact)
                    {
                        foreach (TagContactData person in ContactList)
                        {
                            if (person.UserName.Equals(NowTagData.UserName))
                            {
                                temp.Add(person);
                                // Dictionary.Add throws on a repeated UserName. The catch below
                                // logs it and the method returns false.
                                OriTagData.Add(person.UserName, person.IsSelected);
                                break;
                            }
                        }
                    }
                    if (temp.Count > 0)
                    {
                        NowTagContactList = temp;

                        // IsSelectAll becomes true only when every row in the loaded list is
                        // selected. With 4 rows and 3 selected, it is false.
                        if (NowTagContactList.Where(x => x.IsSelected).Count() == NowTagContactList.Count)
                        {
                            IsSelectAll = true;
                        }
                        else
                        {
                            IsSelectAll = false;
                        }

                        check = true;
                    }
                    else
                    {
                        // Clearing leaves the existing collection instance in place, so bindings
                        // to NowTagContactList see an empty list without a property change.
                        NowTagContactList.Clear();
                        check = false;
                    }
                }
                catch (Exception ex)
                {
                    Util.LogUtil.GetInstance().Debug(typeof(SpecificFriendsViewModel), "태그 조회 오류: " + ex.Message);
                }
                return check;
            }
        }

        /// <summary>
        /// Follows the same lookup and matching as the single-argument overload. Only the branch
        /// that decides between clearing the list and keeping temp differs.
        /// </summary>
        public bool SetTagContactList(TagContactData data, int type)
        {
            var check = false;
            if (NowTagID == data.TagId)
            {
                return NowTagContactList != null && NowTagContactList.Count > 0;
            }
            else
            {
                try
                {
                    OriTagData.Clear();
                    NowTagID = data.TagId;
                    TagName = data.DisplayName;
                    ObservableCollection<TagContactData> temp = new ObservableCollection<TagContactData>();
                    List<TagContactData> NowContact = DBManager.GetInstance().GetTagContactInfo(NowTagID);
                    foreach (TagContactData NowTagData in NowContact)
                    {
                        foreach (TagContactData person in ContactList)
                        {
                            if (person.UserName.Equals(NowTagData.UserName))
                            {
                                temp.Add(person);
                                OriTagData.Add(person.UserName, person.IsSelected);
                                break;
                            }
                        }
                    }
                    if (temp.Count == 6)
                    {
                        NowTagContactList.Clear();
                        check = false;
                    }
                    else
                    {
                        NowTagContactList = temp;
                        
                        // As in the other overload, IsSelectAll is true only when all loaded rows
                        // are selected, and a zero-row temp also gives true, since 0 equals 0.
                        if (NowTagContactList.Where(x => x.IsSelected).Count() == NowTagContactList.Count)
                        {
                            IsSelectAll = true;
                        }
                        else
                        {
                            IsSelectAll = false;
                        }

                        check = true;
                    }
                }
                catch (Exception ex)
                {
                    Util.LogUtil.GetInstance().Debug(typeof(SpecificFriendsViewModel), "태그 조회 오류: " + ex.Message);
                }
                return check;
            }
        }
    }
}
