/*
 * Dialog that lists a group's banned members and lets the user unban the ones they select.
 * Clicking a row toggles that contact's IsSelected flag and keeps the view model's EnabledUnban in
 * step. The unban button collects the selected account names into a JSON array and passes them to
 * the account manager. A reply whose status field parses to 1 dispatches the ban-status change,
 * removes the contacts from the view model, reloads the chatroom data and broadcasts
 * BannedListChange. Any other status, a parse error or the failure callback shows the server error
 * dialog.
 */
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;

namespace LorraRex.Views
{
	public partial class BannedMemberListDialog : Window
	{
		private BannedMemberListViewModel viewModel;

		public BannedMemberListDialog(GroupInfo groupInfo)
		{
			LanguageUtil.SetLanguage();
			InitializeComponent();
			viewModel = new BannedMemberListViewModel(groupInfo);
			DataContext = viewModel;
		}

		protected override void OnClosed(EventArgs e)
		{
			viewModel.Dispose();
			base.OnClosed(e);
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// DragMove throws unless the left button is down, and any such exception is swallowed.
		/// </summary>
		private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				if (e.ChangedButton == MouseButton.Left)
				{
					DragMove();
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Reuses the context-menu logic so a left press also opens the row menu.
		/// </summary>
		private void Menu_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			Menu_ContextMenuOpening(sender, e);
		}

		private void Menu_ContextMenuOpening(object sender, RoutedEventArgs e)
		{
			// The menu is attached to the element that owns the handler, not to the clicked child.
			FrameworkElement frameworkElement = e.Source as FrameworkElement;
			DependencyObject dependencyObject = (DependencyObject)e.OriginalSource;
			// Walks up the visual tree from the clicked element to its ListViewItem; a click
			// outside any item reaches null and does nothing.
			while (dependencyObject != null && !(dependencyObject is ListViewItem))
			{
				dependencyObject = VisualTreeHelper.GetParent(dependencyObject);
			}
			if (dependencyObject == null)
			{
				return;
			}
			if (listContact.ItemContainerGenerator.ItemFromContainer(dependencyObject) is Contact)
			{
				// Marking the event handled stops the default context-menu handling.
				e.Handled = true;
				Contact contact = (Contact)listContact.ItemContainerGenerator.ItemFromContainer(dependencyObject);
				// A contact with a zero or negative UserId gets the error dialog instead of a
				// menu.
				if (contact.UserId <= 0)
				{
					ShowServiceErrorDialog();
					return;
				}
				frameworkElement.ContextMenu = BuildMenu(contact);
				// BuildMenu adds one item, so the menu opens whenever a contact row was hit.
				if (frameworkElement.ContextMenu.Items.Count > 0)
				{
					frameworkElement.ContextMenu.IsOpen = true;
				}
			}
		}

		private ContextMenu BuildMenu(Contact contact)
		{
			ContextMenu contextMenu = new ContextMenu();
			contextMenu.Items.Add(MenuItemApprove(contact));
			return contextMenu;
		}

		private MenuItem MenuItemApprove(Contact contact)
		{
			MenuItem menuItem = new MenuItem();
			menuItem.Click += delegate
			{
			};
			menuItem.Header = Application.Current.Resources[__Internals.dbzi.ro9grkz0("", "", 2, 10)].ToString();
			return menuItem;
		}

		private void ApproveGroupMemberToSpeak()
		{
			// The group id is copied into a local, so the callback uses the id the request was
			// made with.
			long gid = viewModel.GroupInfo.ID;
			System.Text.Json.Nodes.JsonArray jsonArray = new System.Text.Json.Nodes.JsonArray();
			// banList holds the same selected contacts as jsonArray, in the same order; with
			// nothing selected, an empty array is sent.
			List<Contact> banList = new List<Contact>();
			foreach (Contact contact in viewModel.ContactList)
			{
				if (contact.IsSelected)
				{
					jsonArray.Add((System.Text.Json.Nodes.JsonNode?)contact.AccountName);
					banList.Add(contact);
				}
			}
			// The final argument passes GroupType == 1 as a boolean.
			Api.Account.AccountManager.GetInstance().ApproveGroupMemberToSpeak(
			delegate(object data)
			{
				System.Text.Json.Nodes.JsonObject jsonObject = data as System.Text.Json.Nodes.JsonObject;
				try
				{
					// If data is not a JsonObject, or the field is missing or not an integer, the
					// exception is caught and the error dialog appears.
					int num = int.Parse(jsonObject[__Internals.dbzi.ro9grkz0("", "", 1, 6)].ToString());
					if (num == 1)
					{
						// The dispatch receives its own copy of the list.
						Mqtt.Event.MqttEvent.GetInstance().DispatchChangeBanStatus(gid, "", false, new List<Contact>(banList));
						viewModel.Unban(banList);
						Messages.GetMessageManager.GetInstance().GetChatroomData(gid.ToString());
						WeakReferenceMessenger.Default.Send(new AnonymousEditData.AnonymousDataFeeback
						{
							Type = AnonymousEditData.AnonymousDataFeebackType.BannedListChange
						});
					}
					else
					{
						ShowServiceErrorDialog();
					}
				}
				catch (Exception)
				{
					ShowServiceErrorDialog();
				}
			}, delegate
			{
				ShowServiceErrorDialog();
			}, Data.DataManager.GetInstance().GetAccount(), Data.DataManager.GetInstance().GetSetting(SettingKeys.Token), gid, jsonArray, viewModel.GroupInfo.GroupType == 1);
		}

		/// <summary>
		/// Errors while showing the dialog are swallowed, so a failure inside a callback does not
		/// propagate.
		/// </summary>
		private void ShowServiceErrorDialog()
		{
			try
			{
				ServerErrorDialog serverErrorDialog = new ServerErrorDialog(true);
				serverErrorDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
				serverErrorDialog.Owner = this;
				serverErrorDialog.ShowDialog();
			}
			catch
			{
			}
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				btnClose_Click(sender, e);
			}
		}

		private void btnUnBan_Click(object sender, RoutedEventArgs e)
		{
			ApproveGroupMemberToSpeak();
		}

		private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// The null-forgiving operator only silences the compiler; a sender that is not a
				// Grid, or a row without a Contact, throws and is caught.
				Contact contact = (sender as Grid)!.DataContext as Contact;
				contact.IsSelected = !contact.IsSelected;
				if (contact.IsSelected)
				{
					viewModel.EnabledUnban = true;
					return;
				}
				// Deselecting rescans the list. With two contacts selected, deselecting one leaves
				// the button enabled; deselecting the last one disables it.
				foreach (Contact contact2 in viewModel.ContactList)
				{
					if (contact2.IsSelected)
					{
						viewModel.EnabledUnban = true;
						return;
					}
				}
				viewModel.EnabledUnban = false;
			}
			catch
			{
				ShowServiceErrorDialog();
			}
		}
	}
}
