/*
 * Shows a selectable list of contacts, groups and tags, and reports each selection change to the
 * group window by sending CreateGroupWindowAction messages through WeakReferenceMessenger.
 * Clicking a tag entry opens a popup of the tag's members. Confirming that popup carries each
 * member's checked state over to the matching list entries. The DoSelectTag flag, set by the
 * confirm handler and read in Popup_Closed, decides whether the popup's selections are kept or
 * discarded when it closes. The control also receives AddMemberAction messages to show an error
 * dialog; Dispose must be called to unregister it and clear contact selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using Microsoft.Toolkit.Uwp.Notifications;
using static LorraRex.ViewModel.AddMemberListViewModel;
using LorraRex.Util.NewMvvmAction;

namespace LorraRex.Views
{
    /// <summary>
    /// AddMemberList.xaml の相互作用ロジック
    /// </summary>
    public partial class AddMemberList : UserControl, IDisposable, IRecipient<AddMemberAction>
    {
        /// <summary>
        /// Created in the constructor and set as DataContext, so XAML bindings and these handlers
        /// share the same lists and flags.
        /// </summary>
        private AddMemberListViewModel viewModel;
        
        /// <summary>
        /// Set only by TagSelectOK_Click just before the popup closes, so Popup_Closed keeps the
        /// confirmed tag selection; Popup_Closed clears it again for the next opening.
        /// </summary>
        private Boolean DoSelectTag = false;
        /// <summary>
        /// Blocks SelectAll_MouseLeftButtonDown from re-entering; the finally block resets it even
        /// on an early return or an exception.
        /// </summary>
        private Boolean IsBusy = false;
        
        public AddMemberList()
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            
            this.viewModel = new AddMemberListViewModel();
            this.DataContext = viewModel;
            // Receive is called for every AddMemberAction sent while registered; Dispose removes
            // the registration.
            WeakReferenceMessenger.Default.Register<AddMemberAction>(this);
        }
        public void Dispose()
        {
            WeakReferenceMessenger.Default.Unregister<AddMemberAction>(this);
            // Clears the selection flag on every contact in ContactList.
            foreach (Contact contact in viewModel.ContactList)
            {
                contact.IsSelected = false;
            }
        }
        
        public void Receive(AddMemberAction obj)
        {
            switch(obj.Type)
            {
                case AddMemberActionType.ShowAddError:
                    // Queues the dialog through DispatcherUtil instead of opening it inside the
                    // message handler.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        ShowAddErrorDialog();
                    });
                    break;
                // Every other action type is ignored.
                default:
                    break;
            }
        }

        private void ShowAddErrorDialog()
        {
            var dialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["DIALOG_TITLE_CONFIRM"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["Could_not_add_member"].ToString()
            };
            // The owner is looked up from this control so that CenterOwner centers the dialog on
            // that window; ShowDialog blocks until the dialog is closed.
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }
        
        void SearchText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the search box clears any existing filter text.
            viewModel.SearchText = "";
        }
        
        public void ResetScrollPos()
        {
            try
            {
                // Scrolls only when the list has items; any exception from the scroll is caught
                // and ignored.
                if (listContact.Items.Count > 0)
                {
                    listContact.ScrollIntoView(listContact.Items[0]);
                }
            }
            catch (Exception ev)
            {}
        }
        
        private void ClosePopup_Click(object sender, RoutedEventArgs e)
        {
            PopupOpenTag.IsOpen = false;
        }

        private void TagSelectOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // For each tag member, finds the first list entry that matches it: a Type 0 entry
                // by AccountName against UserName, a Type 1 entry by GroupInfo.ID against UserId.
                // The entry is then set to the member's checked state. A toggle message is sent
                // only when that state actually changes, so every message matches one flip. For
                // example, if A is checked and B is not, an unselected entry A becomes selected
                // with one message, and an already unselected B sends nothing.
                foreach (TagContactData tagContact in viewModel.NowTagContactList)
                {
                    foreach (CompoundContact contact in viewModel.CompoundContactList)
                    {
                        if (tagContact.IsSelected)
                        {
                            if ((contact.Type == 0 && contact.Contact.AccountName.Equals(tagContact.UserName)) ||
                                (contact.Type == 1 && contact.GroupInfo.ID == tagContact.UserId))
                            {
                                if (!contact.IsSelected)
                                {
                                    contact.IsSelected = true;
                                    WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
                                    {
                                        Type = CreateGroupWindowActionType.ToggleAddMember,
                                        Param = contact.Contact
                                    });
                                }
                                // Stops at the first matching entry, so a duplicate match further
                                // down the list is left as it was.
                                break;
                            }
                        }
                        else
                        {
                            if ((contact.Type == 0 && contact.Contact.AccountName.Equals(tagContact.UserName)) ||
                                (contact.Type == 1 && contact.GroupInfo.ID == tagContact.UserId))
                            {
                                if (contact.IsSelected)
                                {
                                    contact.IsSelected = false;
                                    WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
                                    {
                                        Type = CreateGroupWindowActionType.ToggleAddMember,
                                        Param = contact.Contact
                                    });
                                }
                                break;
                            }
                        }
                    }
                }
                // Stores the popup's list, with its checked flags, back on the tag in a new list,
                // so the next opening of this tag starts from these states.
                viewModel.NowTagData.TagMembers = new List<TagContactData>(viewModel.NowTagContactList);
                ResetTagContactSelect(false);
                // Must be set before IsOpen is cleared so that Popup_Closed does not wipe the
                // selection just confirmed.
                DoSelectTag = true;
                PopupOpenTag.IsOpen = false;
            }
            catch (Exception ex)
            {
                // On an exception the popup stays open, because the closing line is never reached.
                LogUtil.GetInstance().Debug(GetType(), "TagSelectOK_Click" + ex.Message);
            }
        }
        private void Select_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is either a plain Contact or a CompoundContact.
            var obj = (sender as Button).DataContext;
            if (obj is Contact)
            {
                Contact contact = obj as Contact;
                // A plain Contact's IsSelected is not changed here; only the toggle message is
                // sent.
                WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
                {
                    Type = CreateGroupWindowActionType.ToggleAddMember,
                    Param = contact
                });
            }
            if (obj is CompoundContact)
            {
                CompoundContact cContact = obj as CompoundContact;
                // Type 2 entries are tags. The popup opens only if the tag has at least one member
                // and SetTagContactList returns true.
                if (cContact.Type == 2)
                {
                    if (cContact.TagData.TagMembers.Count > 0)
                    {
                        if (viewModel.SetTagContactList(cContact.TagData))
                        {
                            PopupOpenTag.IsOpen = true;
                        }
                    }
                }
                else
                {
                    // Flips the entry's own state, then sends a toggle message for its contact
                    // whichever way it flipped.
                    cContact.IsSelected = !cContact.IsSelected;
                    if (cContact.IsSelected)
                    {
                        WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
                        {
                            Type = CreateGroupWindowActionType.ToggleAddMember,
                            Param = cContact.Contact
                        });
                    }
                    else
                    {
                        if(cContact.Type != 2)
                            WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
                            {
                                Type = CreateGroupWindowActionType.ToggleAddMember,
                                Param = cContact.Contact
                            });
                    }
                }
            }
        }
        void SelectAll_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (IsBusy)
                {
                    return;
                }
                IsBusy = true;
                // Flips IsSelectAll even when no tag list is loaded. In that case no member flags
                // change.
                viewModel.IsSelectAll = !viewModel.IsSelectAll;
                if(viewModel.NowTagContactList == null)
                {
                    return;
                }
                // Sets every tag member's checked flag to the new IsSelectAll value.
                if (!viewModel.IsSelectAll)
                {
                    foreach (TagContactData data in viewModel.NowTagContactList)
                    {
                        data.IsSelected = false;
                    }
                }
                else
                {
                    foreach (TagContactData data in viewModel.NowTagContactList)
                    {
                        data.IsSelected = true;
                    }
                }
            }
            finally
            {
                IsBusy = false;
            }
        }
        void TagContact_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TagContactData data = (sender as Grid).DataContext as TagContactData;
            data.IsSelected = !data.IsSelected;
            // The select-all mark turns on only when this click checked a member and every member
            // is now checked. For example, with 3 members and 2 checked, checking the third gives
            // 3 == 3 and turns it on. Unchecking any member turns it off.
            if (data.IsSelected && viewModel.NowTagContactList.Where(x => x.IsSelected).Count() == viewModel.NowTagContactList.Count)
            {
                viewModel.IsSelectAll = true;
            }
            else
            {
                viewModel.IsSelectAll = false;
            }
        }
        private void ResetTagContactSelect(Boolean reset = true)
        {
            // Does nothing when reset is false or no list is loaded. Otherwise it unchecks every
            // member and drops the list.
            if(viewModel.NowTagContactList != null && reset)
            {
                foreach (TagContactData data in viewModel.NowTagContactList)
                {
                    data.IsSelected = false;
                }
                viewModel.NowTagContactList = null;
            }
        }
        private void Popup_Closed(object sender, EventArgs e)
        {
            // A close without confirming discards the popup's selections. A close after confirming
            // keeps them and clears the flag.
            if (!DoSelectTag)
            {
                ResetTagContactSelect(true);
            }
            else
            {
                DoSelectTag = false;
            }
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // SubGroupSelectAll decides the direction. Selecting sets memberCount to the full list
            // size and sends SelectAll with the whole list. Deselecting sets memberCount to 0 and
            // sends CancelAll with no parameter.
            if(!viewModel.SubGroupSelectAll)
            {
                foreach (Contact contact in viewModel.ContactList)
                {
                    if (!contact.IsSelected)
                    {
                        contact.IsSelected = true;
                    }
                }
                viewModel.SubGroupSelectAll = true;
                viewModel.memberCount = viewModel.ContactList.Count;
                WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
                {
                    Type = CreateGroupWindowActionType.SelectAll,
                    Param = viewModel.ContactList
                });
            }
            else
            {
                foreach (Contact contact in viewModel.ContactList)
                {
                    if (contact.IsSelected)
                    {
                        contact.IsSelected = false;
                    }
                }
                viewModel.SubGroupSelectAll = false;
                viewModel.memberCount = 0;
                WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
                {
                    Type = CreateGroupWindowActionType.CancelAll,
                    Param = null
                });
            }
        }
    }
}
