/*
 * Shows who a kanban board is shared with and lets the user invite contacts, remove viewers and
 * change edit rights. The view model holds two collections: ContactList holds contacts that can be
 * invited and KanbanViewerList holds current viewers. The add and remove paths move contacts
 * between them before the server answers, and SetEditAuth sets the flag ahead of its request. If
 * the response status is not 1, cannot be parsed, or the request fails, the callback undoes the
 * change on the dispatcher. Status 31 shows a no-permission warning; any other failure shows a
 * server error dialog and then closes this window. Escape or Ctrl+W closes the window, and
 * dragging the grid moves it.
 */
using LorraRex.Api.Account;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using LorraRex.Data;
using LorraRex.Util;
using log4net;
using static LorraRex.Api.Account.AccountManager;

namespace LorraRex.Views
{
    public partial class KanbanViewerDialog : Window
    {
        private KanbanViewerViewModel? viewModel = null;
        private List<string> ViewerList;
        private List<string> AllList;
        private List<int> EditAuthList;

        /// <summary>
        /// Board id sent with every invite and kick request made from this dialog.
        /// </summary>
        private long KanbanId;

        public KanbanViewerDialog(long kanbanId, List<string> viewerList, List<string> allList, List<int> editAuthList)
        {
            // Runs before InitializeComponent, so whatever it sets is in place when the XAML is
            // loaded.
            LanguageUtil.SetLanguage();
            InitializeComponent();


            this.KanbanId = kanbanId;
            this.ViewerList = viewerList;
            this.AllList = allList;
            this.EditAuthList = editAuthList;
            // The view model gets the incoming lists and becomes the binding source for the whole
            // window.
            this.viewModel = new KanbanViewerViewModel(viewerList, allList, editAuthList);
            this.DataContext = this.viewModel;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // 선택된 연락처 리스트 가져오기
            List<Contact> selectedList = new List<Contact>();
            // Only contacts the user ticked in the popup are invited; ticking is done through
            // ToggleAddMember in Grid_MouseLeftButtonDown.
            foreach(Contact c in viewModel.ContactList)
            {
                if(c.IsSelected)
                {
                    selectedList.Add(c);
                }
            }
            // With nothing selected the list is empty and the invite request is still sent.
            AddKanbanViewer(this.KanbanId, selectedList ,viewModel.EditAuth);
            // The popup closes at once; it does not wait for the server's answer.
            AddViewerPopup.IsOpen = false;
        }

        /// <summary>
        /// An empty message leaves Sub2 empty; otherwise it is wrapped in parentheses, so status 5
        /// shows as "(5)".
        /// </summary>
        private void ShowServiceErrorDialog(string errorMsg = "")
        {
            Window dialog = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Sub2 = errorMsg == "" ? "" : "(" + errorMsg + ")"
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
            // ShowDialog blocks, so this window closes only after the error dialog is dismissed;
            // rollback code placed after this call runs after that close.
            this.Close();
        }
        /// <summary>
        /// Used for status 31; unlike the service error dialog it leaves this window open.
        /// </summary>
        private void ShowNoEditPermission()
        {
            Window dialog = new SingleCustomDialog()
            {
                Title = Application.Current.Resources[Strings.Warning]!.ToString()!,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["ansNoAccountInfo2198"]!.ToString()!
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }


        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The click may land on a text block or border inside the row, so the visual tree is
            // walked upward until the enclosing ListViewItem is found.
            DependencyObject originalSource = (DependencyObject)e.OriginalSource;
            while ((originalSource != null) && !(originalSource is ListViewItem))
            {
                originalSource = VisualTreeHelper.GetParent(originalSource);
            }

            // Reaching the tree root without a ListViewItem means the click was outside any row,
            // so nothing is toggled.
            if (originalSource == null)
                return;

            // Maps the row container back to its bound data item before toggling its selection in
            // the view model.
            if (listContact.ItemContainerGenerator.ItemFromContainer(originalSource) is Contact)
            {
                Contact contact = listContact.ItemContainerGenerator.ItemFromContainer(originalSource) as Contact;
                viewModel.ToggleAddMember(contact);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Escape)
            {
                // Escape closes the open popup first and marks the key handled; only a second
                // Escape closes the window.
                if(AddViewerPopup.IsOpen)
                {
                    AddViewerPopup.IsOpen = false;
                    e.Handled = true;
                }
                else
                    btnClose_Click(sender, e);
            }
            else if(Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // Ctrl+W closes the window the same way the close button does.
                if(e.Key == Key.W)
                {
                    btnClose_Click(sender, e);
                }
            }
        }

        /// <summary>
        /// A new menu is built for each click so that its Remove action captures the contact of
        /// that row.
        /// </summary>
        private ContextMenu BuildViewerMenu(Contact contact)
        {
            ContextMenu contextMenu = new ContextMenu();

            MenuItem menuDelete = new MenuItem();
            menuDelete.Header = Application.Current.Resources[Strings.Remove]!.ToString()!;
            menuDelete.Click += (sender1, e1) =>
            {
                RemoveKanbanViewer(this.KanbanId, contact);
            };
            contextMenu.Items.Add(menuDelete);
            return contextMenu;
        }
        private void RemoveKanbanViewer(long kanbanId, Contact removeContact)
        {
            List<long> invitedList = new List<long>();
            invitedList.Add(removeContact.UserId);

            // The UI move is queued on the dispatcher: the contact returns to the candidate list
            // unselected and leaves the viewer list.
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                viewModel.ContactList.Add(removeContact);
                removeContact.IsSelected = false;
                viewModel.KanbanViewerList.Remove(removeContact);
            }));

            // Asks the server to drop this single user from the board, sending the account id and
            // stored token.
            AccountManager.GetInstance().KanbanPutShareKick(new OnRequestSuccessHandler(data =>
            {
                var body = data as JsonObject;
                try
                {
                    // A body that is not a JsonObject, a missing "status" key or a non-numeric
                    // value throws here and is handled by the catch below.
                    int status = int.Parse(body["status"].ToString());
                    // Status 1 means success; the lists were already updated, so nothing more is
                    // done.
                    if (status == 1)
                    {

                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            if (status == 31)
                            {
                                ShowNoEditPermission();
                            }
                            else
                            {
                                ShowServiceErrorDialog(status.ToString());
                            }
                            // Any other status moves the contact back into the viewer list.
                            viewModel.ContactList.Remove(removeContact);
                            viewModel.KanbanViewerList.Add(removeContact);
                        }));
                    }
                }
                catch (Exception)
                {
                    // A response that cannot be read is treated like a rejected one: error dialog,
                    // then the contact is moved back into the viewer list.
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        ShowServiceErrorDialog("ansInvalidResponse2177");
                        viewModel.ContactList.Remove(removeContact);
                        viewModel.KanbanViewerList.Add(removeContact);
                    }));
                }
            }),
            new OnRequestFailHandler(ee =>
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    ShowServiceErrorDialog("ansInvalidResponse2177");
                    viewModel.ContactList.Remove(removeContact);
                    viewModel.KanbanViewerList.Add(removeContact);
                }));
            }),
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            kanbanId,
            invitedList
            );
        }

        /// <summary>
        /// Unlike removal, the move happens synchronously on the calling thread before the request,
        /// and each contact gets the chosen edit flag.
        /// </summary>
        private void AddKanbanViewer(long kanbanId, List<Contact> addList, bool editAuth)
        {
            List<long> invitedList = new List<long>();
            foreach (Contact c in addList)
            {
                invitedList.Add(c.UserId);
                c.EditAuth = editAuth;
                viewModel.ContactList.Remove(c);
                viewModel.KanbanViewerList.Add(c);
            }

            // The edit flag is sent as 1 or 0 along with the ids of all invited users in one
            // request.
            AccountManager.GetInstance().KanbanPutShareInvite(new OnRequestSuccessHandler(data =>
            {
                var body = data as JsonObject;
                try
                {
                    int status = int.Parse(body["status"].ToString());
                    if (status == 1)
                    {

                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            if (status == 31)
                            {
                                ShowNoEditPermission();
                            }
                            else
                            {
                                ShowServiceErrorDialog(status.ToString());
                            }
                            // A rejection moves every invited contact back to the candidates;
                            // their EditAuth keeps the value set above.
                            foreach (Contact c in addList)
                            {
                                viewModel.ContactList.Add(c);
                                viewModel.KanbanViewerList.Remove(c);
                            }
                        }));
                    }
                }
                catch (Exception)
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        ShowServiceErrorDialog("ansInvalidResponse2177");
                        foreach (Contact c in addList)
                        {
                            viewModel.ContactList.Add(c);
                            viewModel.KanbanViewerList.Remove(c);
                        }
                    }));
                }
            }),
            new OnRequestFailHandler(ee =>
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    // On a failed request the text passed as the message is the Strings.Warning
                    // value.
                    ShowServiceErrorDialog(Strings.Warning);
                    foreach (Contact c in addList)
                    {
                        viewModel.ContactList.Add(c);
                        viewModel.KanbanViewerList.Remove(c);
                    }
                }));
            }),
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            kanbanId,
            invitedList,
            editAuth ? 1 : 0
            );
        }

        /// <summary>
        /// Changes one viewer's edit right by resending the invite request for that single user
        /// with the new flag.
        /// </summary>
        private void SetEditAuth(long kanbanId, Contact contact, bool editAuth)
        {
            List<long> invitedList = new List<long>();
            invitedList.Add(contact.UserId);

            // The flag is changed on the dispatcher ahead of the request so the UI reflects it
            // immediately.
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                
                contact.EditAuth = editAuth;
              
            }));

            AccountManager.GetInstance().KanbanPutShareInvite(new OnRequestSuccessHandler(data =>
            {
                var body = data as JsonObject;
                try
                {
                    int status = int.Parse(body["status"].ToString());
                    if (status == 1)
                    {

                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            if (status == 31)
                            {
                                ShowNoEditPermission();
                            }
                            else
                            {
                                ShowServiceErrorDialog(status.ToString());
                            }
                                
                            // Rejection inverts the flag back; with editAuth true the contact ends
                            // with false.
                            contact.EditAuth = !editAuth;
                        }));
                    }
                }
                catch (Exception ex)
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        // Here the exception's own message is shown, unlike the fixed key used by
                        // the other two methods.
                        ShowServiceErrorDialog(ex.Message);

                        contact.EditAuth = !editAuth;                            
                    }));
                }
            }),
            new OnRequestFailHandler(ee =>
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    ShowServiceErrorDialog(ee.Message);

                    contact.EditAuth = !editAuth;
                        
                }));
            }),
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            kanbanId,
            invitedList,
            editAuth ? 1 : 0
            );
        }
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException when the left button is not down, and
                // any exception from it is ignored.
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception) { }
            
        }

        private void CloseMemberPopup_Click(object sender, RoutedEventArgs e)
        {
            this.AddViewerPopup.IsOpen = false;
            // Marked handled so the click does not reach handlers further up the tree.
            e.Handled = true;
        }

        private void EditAuth_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Toggles the edit right that AddKanbanViewer gives to the next batch of invited
            // contacts.
            viewModel.EditAuth = !viewModel.EditAuth;
        }

        private void AddViewer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.AddViewerPopup.IsOpen = true;
            // Marked handled so the same click does not reach handlers further up the tree.
            e.Handled = true;
        }

        private void imgMore_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The image sits inside a viewer row, so its DataContext is that row's Contact; any
            // other context stops here.
            Contact? contact = (sender as Image).DataContext as Contact;
            e.Handled = true;

            // The menu is assigned and opened on left click, so it appears without a right click.
            if (contact == null)
                return;

            (sender as Image).ContextMenu = BuildViewerMenu(contact);
            (sender as Image).ContextMenu.IsOpen = true;
        }

        private void ClearSearchText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Resets the view model's SearchText to an empty string.
            viewModel.SearchText = "";
        }
    }
}
