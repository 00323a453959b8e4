/*
 * Holds the state behind a dialog that sets tags on a kanban card. The state covers a bindable
 * list of board tags narrowed by search text, a color list, an edit mode that picks the OK button
 * text from application resources, and a tag-title field capped at 60 characters with a length
 * counter. Setting SearchText attaches SearchFilter to the default collection view of
 * ShowBoardTagList, refreshes that view and updates Searching and ShowCancelSearch.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Data;

namespace LorraRex.ViewModel
{
	internal class KanbanSetTagDialogViewModel : BindableBase
	{
		private ObservableCollection<AppColorData> colorList;
		private string searchText;
		private ObservableCollection<KanbanCardTag> showBoardTagList = new ObservableCollection<KanbanCardTag>();

		private ObservableCollection<KanbanCardTag> newTagList = new ObservableCollection<KanbanCardTag>();

		private int showBoardTagListcount = 0;

		private bool searching = false;

		private AppColorData newTagColor = null;

		public List<KanbanCardTag> SelectedTagList { get; set; } = new List<KanbanCardTag>();

		private bool showCancelSearch = false;

		private string textBtnOK = "";

		/// <summary>
		/// Starts at -1 so that setting EditType to 0 or to any other value counts as a change and
		/// sets the button text.
		/// </summary>
		private int editType = -1;

		private string editLabelTitile = "";

		private string labelNameCount = "";
		public KanbanSetTagDialogViewModel()
		{

		}

		/// <summary>
		/// Keeps the caller's collection reference rather than a copy, so changes made through
		/// newTagList are visible to the caller.
		/// </summary>
		public KanbanSetTagDialogViewModel(ObservableCollection<KanbanCardTag> cardTag)
		{
			newTagList = cardTag;
		}


		public ObservableCollection<KanbanCardTag> ShowBoardTagList
		{
			get => showBoardTagList;
			set
			{
				if (showBoardTagList != value)
				{
					showBoardTagList = value;
					OnPropertyChanged();
				}
			}
		}


		public int ShowBoardTagListcount
		{
			get => showBoardTagListcount;
			set {
				if(showBoardTagListcount != value)
				{
					showBoardTagListcount = value;
					OnPropertyChanged();
				}
			}
		}

		public ObservableCollection<AppColorData> ColorList
		{
			get => colorList;
			set
			{
				colorList = value;
				OnPropertyChanged();
			}
		}

		public bool Searching
		{
			get => searching;
			set
			{
				if (searching != value)
				{
					searching = value;
					OnPropertyChanged();
				}
			}
		}

		public string SearchText
		{
			get => searchText;
			set
			{
				if (searchText != value)
				{
					searchText = value;
					// Worked out before the change notification so that the cancel-search button
					// state already matches when bindings re-read SearchText.
					ShowCancelSearch = searchText.Length > 0 ? true : false;
					OnPropertyChanged();
					SearchTextChange();
				}
			}
		}

		public bool ShowCancelSearch
		{
			get => showCancelSearch;
			set
			{
				if (showCancelSearch != value)
				{
					showCancelSearch = value;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// An empty search accepts every item; otherwise an item passes only if it is a
		/// KanbanCardTag whose Title contains the text, ignoring case, e.g. "bug" matches "Bugfix".
		/// </summary>
		private bool SearchFilter(object item)
		{
			if (string.IsNullOrEmpty(searchText))
			{
				return true;
			}
			else
			{
				if (item is KanbanCardTag)
				{
					return (item as KanbanCardTag).Title.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
				}
				else
				{
					return false;
				}
			}
		}

		/// <summary>
		/// The filter is set again on every change because it belongs to the default view of
		/// whichever list ShowBoardTagList holds now. If the list is replaced, the next search
		/// binds the new one, and Refresh then re-runs the filter.
		/// </summary>
		private void SearchTextChange()
		{
			((CollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(ShowBoardTagList)).Filter = SearchFilter;
			System.Windows.Data.CollectionViewSource.GetDefaultView(showBoardTagList).Refresh();

			if (SearchText.Length > 0)
			{
				Searching = true;

			}
			else
			{
				Searching = false;
			}
		}

		public AppColorData NewTagColor
		{
			get => newTagColor;
			set
			{
				if (newTagColor != value)
				{
					newTagColor = value;
					OnPropertyChanged();
				}
			}
		}
		public string TextBtnOK
		{
			get => textBtnOK;
			set
			{
				if (textBtnOK != value)
				{
					textBtnOK = value;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// A value of 0 selects the "kanbanEditLabel" resource text and any other value selects
		/// "kanbanAddLabel". TextBtnOK is updated before EditType raises its own notification.
		/// </summary>
		public int EditType
		{
			get => editType;
			set
			{
				if (editType != value)
				{
					editType = value;
					if (editType == 0)
					{
						TextBtnOK = System.Windows.Application.Current.Resources["kanbanEditLabel"].ToString();
					}
					else
					{
						TextBtnOK = System.Windows.Application.Current.Resources["kanbanAddLabel"].ToString();
					}
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// A value longer than 60 characters is dropped without notice, so the previous title
		/// stays. An accepted value also sets the counter, e.g. a 12-character title gives "12/60".
		/// </summary>
		public string EditLabelTitile
		{
			get => editLabelTitile;
			set
			{
				if (editLabelTitile != value)
				{
					if (value.Length > 60)
					{
						return;
					}
					editLabelTitile = value;
					LabelNameCount = editLabelTitile.Length + "/60";
					OnPropertyChanged();
				}
			}
		}

		public string LabelNameCount
		{
			get => labelNameCount;
			set
			{
				if (labelNameCount != value)
				{
					labelNameCount = value;
					OnPropertyChanged();
				}
			}
		}
	}
}
