/*
 * A WPF control for picking a group member after an at sign is typed, steered by Up and Down keys
 * or by AtSignAction messages from the default messenger. It keeps its own selection index, wraps
 * it around both ends of the view model's ContactList and copies it onto listContact. Enter or a
 * left click on a row sends a MainChatAction carrying the chosen contact and the view model's
 * GroupId, tagged by whether a key or the mouse chose it. Each visibility change clears the
 * selection, so every showing starts with nothing picked.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using LorraRex.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorraRex.Views
{
    public partial class AtSignMemberList : UserControl, IDisposable, IRecipient<AtSignMemberListViewModel.AtSignAction>
    {
        AtSignMemberListViewModel viewModel;
        /// <summary>
        /// Index into viewModel.ContactList, kept apart from the list box; -1 means nothing is
        /// chosen yet, and HasSelection and selectEnter test for it.
        /// </summary>
        private int selectIndex = -1;
        private bool selectByMouse = false;

        public AtSignMemberList()
        {
            LanguageUtil.SetLanguage();
            this.InitializeComponent();
            viewModel = new AtSignMemberListViewModel();
            this.DataContext = viewModel;
            RegisterMessenger();
        }

        /// <summary>
        /// Unregisters from the default messenger only when the control is collected; Dispose
        /// releases just the view model.
        /// </summary>
        ~AtSignMemberList()
        {
            UnregisterMessenger();
        }

        private void RegisterMessenger()
        {
            WeakReferenceMessenger.Default.Register<AtSignMemberListViewModel.AtSignAction>(this);
        }

        private void UnregisterMessenger()
        {
            WeakReferenceMessenger.Default.Unregister<AtSignMemberListViewModel.AtSignAction>(this);
        }

        /// <summary>
        /// Maps each message type to the same move or enter step a key press would take; any other
        /// type is ignored.
        /// </summary>
        public void Receive(AtSignMemberListViewModel.AtSignAction obj)
        {
            switch (obj.Type)
            {
                case AtSignMemberListViewModel.AtSignActionType.SelectionDown:
                    selectMoveDown();
                    break;
                case AtSignMemberListViewModel.AtSignActionType.SelectionUp:
                    selectMoveUp();
                    break;
                case AtSignMemberListViewModel.AtSignActionType.SelectionEnter:
                    selectEnter();
                    break;
            }
        }

        public void Dispose()
        {
            viewModel.Dispose();
        }

        /// <summary>
        /// Only Up and Down are handled here; in this control Enter reaches selectEnter through a
        /// SelectionEnter message.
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
        /// From no selection an up step lands on the first item, and from the first item it wraps
        /// to the last: with 5 contacts, 0 goes to 4, then 3.
        /// </summary>
        private void selectMoveUp()
        {
            selectByMouse = false;
            if (selectIndex == -1)
            {
                selectIndex = 0;
            }
            else
            {
                if (selectIndex > 0)
                {
                    selectIndex--;
                }
                else
                {
                    selectIndex = viewModel.ContactList.Count - 1;
                }
            }
            // ScrollIntoView followed by UpdateLayout brings the chosen row on screen and lays it
            // out before the next step.
            listContact.SelectedIndex = selectIndex;
            listContact.ScrollIntoView(listContact.Items[selectIndex]);
            listContact.UpdateLayout();
        }
        private void selectMoveDown()
        {
            // A down step does nothing until an up step has chosen a first item; at the last item
            // it wraps, so with 3 contacts 2 goes to 0.
            if (selectIndex == -1) return;

            selectByMouse = false;
            if (selectIndex < viewModel.ContactList.Count - 1)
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
        private void selectEnter()
        {
            if (selectIndex == -1) return;

            selectByMouse = false;
            // Sends the view model's CurrentContactItem rather than reading ContactList at
            // selectIndex; nothing is sent while it is null.
            Contact contact = viewModel.CurrentContactItem;
            if (contact != null)
            {
                WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction()
                {
                    Type = MainChatViewModel.MainChatActionType.AtSignHandleByKey,
                    Param = contact,
                    Param2 = viewModel.GroupId
                });
            }
        }

        /// <summary>
        /// A row click skips selectIndex and sends the clicked row's own Contact, marked as chosen
        /// by mouse.
        /// </summary>
        private void Grid_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var contact = ((Grid)sender).DataContext as Contact;
            if (contact != null)
            {
                WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction()
                {
                    Type = MainChatViewModel.MainChatActionType.AtSignHandleByMouse,
                    Param = contact,
                    Param2 = viewModel.GroupId
                });
            }
        }

        /// <summary>
        /// Runs on both hiding and showing, and clears the index, the list selection and the
        /// current item together so an earlier pick can't be sent.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            selectIndex = -1;
            listContact.SelectedIndex = -1;
            viewModel.CurrentContactItem = null;
        }

        public bool HasSelection()
        {
            return selectIndex > -1;
        }
    }
}
