/*
 * Shows a chatroom's member search list and moves a keyboard selection through it, driven by arrow
 * keys in the list or by SearchMemberAction messages addressed to the same chatroom. The field
 * selectIndex mirrors the list's selection. Enter (through a message) or a left click on a row
 * sends a MainChatAction carrying the chosen contact and the chatroom id to the chat view model.
 * Messages only match after SetOwnerID has set the chatroom id, and showing or hiding the control
 * clears the selection.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using CefSharp;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Util.NewMvvmAction;
using LorraRex.ViewModel;

namespace LorraRex.Views
{
    public partial class SearchMemberControl : UserControl, IDisposable, IRecipient<SearchMemberAction>
    {
        private SearchMemberControlViewModel viewModel;

        public SearchMemberControl()
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new SearchMemberControlViewModel();
            DataContext = viewModel;

            // Registration comes after the view model is assigned because Receive reads
            // viewModel.ChatroomId.
            RegisterMessenger();
        }

        public void SetOwnerID(string id)
        {
            viewModel.ChatroomId = id;
            viewModel.MemberList = null;
        }

        /// <summary>
        /// The messenger keeps only weak references to recipients, so this finalizer can run while
        /// the control is still registered, and it then removes that registration.
        /// </summary>
        ~SearchMemberControl()
        {
            UnregisterMessenger();
        }

        private void RegisterMessenger()
        {
            // SearchMemberAction is inferred from the IRecipient interface, so this registers
            // Receive as the handler for that message type.
            WeakReferenceMessenger.Default.Register(this);
        }

        private void UnregisterMessenger()
        {
            WeakReferenceMessenger.Default.Unregister<SearchMemberAction>(this);
        }

        public void Receive(SearchMemberAction obj)
        {
            // Only messages for this control's chatroom are handled; Type values other than the
            // three listed fall through the switch and do nothing.
            if(viewModel.ChatroomId != obj.ChatroomId) return;

            switch(obj.Type)
            {
                case SearchMemberActionType.SelectionDown:
                    selectMoveDown();
                    break;

                case SearchMemberActionType.SelectionUp:
                    selectMoveUp();
                    break;

                case SearchMemberActionType.SelectionEnter:
                    selectEnter();
                    break;
            }
        }

        public void Dispose()
        {
            viewModel.Dispose();
        }

        /// <summary>
        /// Up and Down go through the same stepping logic as the message path; the event is not
        /// marked handled, so the list still receives the key.
        /// </summary>
        private void listContact_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Up)
            {
                selectMoveUp();
            }
            if(e.Key == Key.Down)
            {
                selectMoveDown();
            }
        }

        private void listContact_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            selectByMouse = true;
        }

        /// <summary>
        /// -1 means no keyboard selection; any other value is the index written to
        /// listContact.SelectedIndex.
        /// </summary>
        private int selectIndex = -1;
        private bool selectByMouse = false;

        /// <summary>
        /// Up never starts a selection, because it returns while selectIndex is -1. From index 0 it
        /// wraps to the last item, so with 5 contacts 0 becomes 4; otherwise it steps back by one.
        /// </summary>
        private void selectMoveUp()
        {
            if(selectIndex == -1) return;

            selectByMouse = false;
            if(selectIndex == -1)
            {
                selectIndex = 0;
            }
            else if(selectIndex > 0)
            {
                selectIndex--;
            }
            else
            {
                selectIndex = viewModel.ContactList.Count-1;
            }
            // ScrollIntoView keeps the newly selected row on screen, and UpdateLayout runs layout
            // at once.
            listContact.SelectedIndex = selectIndex;
            listContact.ScrollIntoView(listContact.Items[selectIndex]);
            listContact.UpdateLayout();
        }

        /// <summary>
        /// Down starts a selection when there is none, since -1 steps to 0. At the last index it
        /// wraps to 0, so with 5 contacts 4 becomes 0.
        /// </summary>
        private void selectMoveDown()
        {
            selectByMouse = false;
            if(selectIndex < viewModel.ContactList.Count-1)
            {
                selectIndex++;
            }
            else
            {
                selectIndex = 0;
            }
            listContact.SelectedIndex = selectIndex;
            listContact.ScrollIntoView(listContact.Items[selectIndex]);    
            listContact.UpdateLayout();
        }

        /// <summary>
        /// The index is cleared before sending, so HasSelection returns false afterwards and the
        /// next Down starts again at 0. The contact sent is read from viewModel.CurrentContactItem
        /// rather than looked up by selectIndex.
        /// </summary>
        private void selectEnter()
        {
            if(selectIndex == -1) return;

            selectIndex = -1;
            selectByMouse = false;

            var selected = viewModel.CurrentContactItem;

            if(selected != null)
            {
                // Keyboard choices reuse the mouse action type, so both paths reach the chat view
                // model the same way, with the contact in Param and the chatroom id in Param2.
                WeakReferenceMessenger.Default.Send<MainChatViewModel.MainChatAction>
                (
                    new MainChatViewModel.MainChatAction()
                    {
                        Type = MainChatViewModel.MainChatActionType.SearchMemberHandleByMouse,
                        Param = selected,
                        Param2 = viewModel.ChatroomId
                    }
                );
            }
        }

        /// <summary>
        /// Item is null when the row's DataContext is not a Contact, and then nothing is sent.
        /// </summary>
        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var source = sender as Grid;
            var Item = source.DataContext as LorraRex.DB.Data.Contact;
            if(Item != null)
            {
                WeakReferenceMessenger.Default.Send<MainChatViewModel.MainChatAction>
                (
                    new MainChatViewModel.MainChatAction()
                    {
                        Type = MainChatViewModel.MainChatActionType.SearchMemberHandleByMouse,
                        Param = Item,
                        Param2 = viewModel.ChatroomId
                    }
                );
            }
        }

        /// <summary>
        /// Runs both when the control appears and when it disappears, so each time it starts with
        /// no selection in the field, the list or the view model.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            selectIndex = -1;
            listContact.SelectedIndex = -1;
            viewModel.CurrentContactItem = null;
        }

        /// <summary>
        /// True only while a keyboard-stepped index is held; selectEnter and any visibility change
        /// set it back to false.
        /// </summary>
        public bool HasSelection()
        {
            return selectIndex > -1;
        }
    }
}
