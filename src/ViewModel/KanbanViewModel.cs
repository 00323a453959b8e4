/*
 * Exposes the kanban list and an unread flag for binding and reads the app icon resource when
 * constructed. Dispose empties the list and then forces garbage collection.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using System;
using System.Collections.ObjectModel;

namespace LorraRex.ViewModel
{
	internal class KanbanViewModel : BindableBase, IDisposable
	{


		private ObservableCollection<KanbanSimpleData> kanbanList;

		private bool hasUnreadKanban = false;

		public string AppIcon { get; set; }

		public KanbanViewModel()
		{
			AppIcon = System.Windows.Application.Current.Resources["appIcon"].ToString();
		}
		public ObservableCollection<KanbanSimpleData> KanbanList
		{
			get => kanbanList;
			set
			{
				if (kanbanList != value)
				{
					kanbanList = value;
					OnPropertyChanged();
				}
			}
		}

		public bool HasUnreadKanban
		{
			get => hasUnreadKanban;
			set
			{
				if (hasUnreadKanban != value)
				{
					hasUnreadKanban = value;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Clear raises a reset on any views bound to the list. Errors from clearing are swallowed,
		/// and the finally block still runs two collections with finalizers run in between.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if (this.KanbanList != null)
				{
					this.KanbanList.Clear();
				}
			}
			catch (Exception ex)
			{
			}
			finally
			{
				System.GC.Collect();
				System.GC.WaitForPendingFinalizers();
				System.GC.Collect();
				System.GC.WaitForFullGCComplete();
			}
		}
	}
}
