/*
 * Lets the user pick which board tags apply to one kanban card, or to a tag list being built for a
 * card not yet saved, and also create, rename, recolor or delete board tags from a popup. Each
 * server call goes through AccountManager with callbacks that may run off the UI thread, so UI
 * changes are pushed through DispatcherUtil.BeginInvoke. LoadBoardTags is the hub: it rebuilds the
 * shown tag list after the first load and after create, edit and delete, either keeping or seeding
 * the selection. CurrColorPos, CurrentTag and the view model's EditType carry state between the
 * context menu, the edit popup and its OK and cancel handlers. CardId stays -1 in create mode, and
 * that decides whether saving writes into the caller's list or sends the selection to the server.
 */
using CommunityToolkit.Mvvm.Messaging;
using GiphyDotNet.Model.Parameters;
using JWT.Algorithms;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using Microsoft.Win32;
using NReco.VideoConverter;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using StaticLanguage = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views
{
	/// <summary>
	/// KanbanSetTagDialog.xaml 的互動邏輯
	/// </summary>
	public partial class KanbanSetTagDialog : Window, IDisposable
	{
		private ViewModel.KanbanSetTagDialogViewModel viewModel;
		/// <summary>
		/// Card being edited. The value -1, which the list constructor leaves in place, marks
		/// create mode and is checked in btnSaveCard_Click.
		/// </summary>
		private long CardId = -1;
		/// <summary>
		/// Tag the last context menu was opened for. Edit, delete and their error logs all read it,
		/// so it must be set before an item from BuildEditMenu is clicked.
		/// </summary>
		private KanbanCardTag CurrentTag;
		/// <summary>
		/// In list mode this is the caller's own collection, so clearing and refilling it on save
		/// is how the selection reaches the caller.
		/// </summary>
		private ObservableCollection<KanbanCardTag> CreateTagList = new ObservableCollection<KanbanCardTag>();
		/// <summary>
		/// Maps a tag color to a position. Index Color - 1 (or 18 for color 0) yields both the sort
		/// key for board tags and the ColorList slot of the matching swatch. For color 2, index 1
		/// gives 15, and ColorList[15] is built from id 2 in the constructor's id list. Color 0
		/// gives 0, the slot built from id 19.
		/// </summary>
		private List<int> ColorOrderIndex = new List<int>() { 
			16, 15, 18, 17, 13, 11,12,10,9,8,7,4,3,1,2,5,6, 14 , 0
		};
		/// <summary>
		/// Index into viewModel.ColorList of the highlighted swatch. Handlers clear the old slot
		/// before moving it and reset it to 0 when an edit ends.
		/// </summary>
		private int CurrColorPos = 0;

		private long KanbanId;
		private long BoardId;
		public KanbanSetTagDialog(long kanbanId, long boardId, long cardId)
		{
			InitializeComponent();
			this.viewModel = new ViewModel.KanbanSetTagDialogViewModel();
			this.DataContext = this.viewModel;
			this.KanbanId = kanbanId;
			this.BoardId = boardId;
			this.CardId = cardId;
			// Starts the card-detail request; its callback then loads the board tags with the
			// card's current tags preselected.
			LoadCardTags(kanbanId);
			viewModel.NewTagColor = new AppColorData(1);
			ObservableCollection<AppColorData> colorList = new ObservableCollection<AppColorData>();
			// Swatch order for the popup. ColorOrderIndex is laid out so that its value for a
			// color id points at that id's position in this list, so the two lists must change
			// together.
			List<int> idList = new List<int>() { 19, 14, 15, 13, 12,16, 17,11, 10, 9, 8, 6, 7, 5, 18,2, 1, 4, 3, };
			for(int i=0; i < idList.Count; i++)
			{
				AppColorData appColorData = new AppColorData(idList[i]);
				colorList.Add(appColorData);
			}
			// ColorList is assigned through the dispatcher, so it is set after the rest of the
			// constructor's state rather than during it.
			DispatcherUtil.BeginInvoke(() => {
				viewModel.ColorList = colorList;
			});
		}

		/// <summary>
		/// Create-mode constructor: CardId stays -1, and the given tags seed the initial selection
		/// without a card-detail request.
		/// </summary>
		public KanbanSetTagDialog(long kanbanId, long boardId, ObservableCollection<KanbanCardTag> tagList)
		{
			InitializeComponent();
			this.viewModel = new ViewModel.KanbanSetTagDialogViewModel();
			this.DataContext = this.viewModel;
			this.KanbanId = kanbanId;
			this.BoardId = boardId;
			this.CreateTagList = tagList;
			LoadBoardTags(kanbanId, tagList.ToList());
			viewModel.NewTagColor = new AppColorData(1);
			ObservableCollection<AppColorData> colorList = new ObservableCollection<AppColorData>();
			List<int> idList = new List<int>() { 19, 14, 15, 13, 12, 16, 17, 11, 10, 9, 8, 6, 7, 5, 18, 2, 1, 4, 3, };
			for (int i = 0; i < idList.Count; i++)
			{
				AppColorData appColorData = new AppColorData(idList[i]);
				colorList.Add(appColorData);
			}
			DispatcherUtil.BeginInvoke(() => {
				viewModel.ColorList = colorList;
			});
		}



		/// <summary>
		/// Fetches the card's detail and collects its tags (the true flag marks them as card tags),
		/// then hands them to LoadBoardTags as the selection. Status 31 shows the no-permission
		/// notice. Any other status but 1, or any parse failure, shows the service error. In every
		/// failure case the dialog closes.
		/// </summary>
		private void LoadCardTags(long kanbanId)
		{
			AccountManager.GetInstance().KanbanGetCardDetail((data) => {
				JsonObject jsonObject = data as JsonObject;
				try
				{
					// A missing status key or a non-numeric value throws here and lands in the
					// catch.
					int status = int.Parse(jsonObject["status"].ToString());
					if (status == 1)
					{
						JsonObject fullData = CommonUtil.GetJsonObjectFromJson(jsonObject, "content");
						List<KanbanCardTag> tagList = new List<KanbanCardTag>();
						// A card with no tags array still proceeds, with an empty selection.
						if (fullData["tags"] != null)
						{
							JsonArray tagsArray = fullData["tags"] as JsonArray;

							for (int i = 0; i < tagsArray.Count; i++)
							{
								tagList.Add(new KanbanCardTag(tagsArray[i] as JsonObject, true));
							}
						}
						DispatcherUtil.BeginInvoke(() => {
							LoadBoardTags(kanbanId, tagList);
						});

					}
					else
					{
						DispatcherUtil.BeginInvoke(() => {
							if (status == 31)
							{
								ShowNoEditPermission();
							}
							else
							{
							ShowServiceErrorDialog(status.ToString());
							}
							Close();
						});
					}
				}
				catch (Exception ex)
				{
					DispatcherUtil.BeginInvoke(() => {
						ShowServiceErrorDialog(StaticLanguage.ServerStatusAbnormal);
						Close();
					});
				}
			}, (Exception error) => {
				DispatcherUtil.BeginInvoke(() =>
				{
					ShowServiceErrorDialog(StaticLanguage.ServerStatusAbnormal);
					Close();
				});
			}, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), KanbanId, CardId);
		}

		/// <summary>
		/// Fetches every board tag and rebuilds ShowBoardTagList. With selectedTag null, the
		/// selection carries over by TagId from the list being replaced, so reloading after create,
		/// edit or delete keeps the user's picks. With a list, those tags are marked selected on
		/// the fresh list. Tags in selectedTag that the board no longer has are ignored.
		/// </summary>
		private void LoadBoardTags(long kanbanId, List<KanbanCardTag>? selectedTag = null)
		{
			AccountManager.GetInstance().KanbanAllTagsInfo((data) => {
				try
				{
                    JsonObject jo = data as JsonObject;
					LogUtil.GetInstance().Debug(typeof(KanbanSetTagDialog), "AAAA:" + jo.ToRelaxedJson());
                    // Only status parsing runs under this try; the JSON walk below runs on the
                    // thread pool, outside it.
                    int status = int.Parse(jo["status"].ToString());

					if (status == 1)
					{
                        // Building and sorting the tags happens on a pool thread; only the final
                        // assignment goes back to the UI thread.
                        ThreadPool.QueueUserWorkItem(o => {
                            List<KanbanCardTag> tempTagList = new List<KanbanCardTag>();
                            JsonArray tagArray = jo["data"] as JsonArray;
                            for (int i = 0; i < tagArray.Count; i++)
                            {
                                // 非卡片標籤
                                tempTagList.Add(new KanbanCardTag(tagArray[i] as JsonObject, false));

                                // Sort key from ColorOrderIndex, so tags end up grouped in swatch
                                // order. For example, color 1 reads index 0 and gets 16, and color
                                // 0 reads index 18 and gets 0.
                                tempTagList[i].pos = ColorOrderIndex[tempTagList[i].Color == 0 ? 18 : (tempTagList[i].Color - 1)];
                            }
                            if (tempTagList.Count > 0)
                            {
                                // OrderBy is a stable sort, so tags sharing a color keep the
                                // server's order.
                                tempTagList = tempTagList.OrderBy(x => x.pos).ToList();
                            }
                            DispatcherUtil.BeginInvoke(() => {
                                if (selectedTag == null)
                                {
                                    // update from label manager.

                                    List<long> currSelectedTag = viewModel.ShowBoardTagList.Where(x => x.IsSelected).Select(x => x.TagId).ToList();
                                    // The ids read just above come from the list about to be
                                    // replaced. Matching by TagId copies the marks onto the new
                                    // tag objects.
                                    foreach (KanbanCardTag kct in tempTagList)
                                    {
                                        for (int i = 0; i < currSelectedTag.Count; i++)
                                        {
                                            if (kct.TagId == currSelectedTag[i])
                                            {
                                                kct.IsSelected = true;
                                                break;
                                            }
                                        }
                                    }
                                    viewModel.ShowBoardTagList = new ObservableCollection<KanbanCardTag>(tempTagList);
                                    viewModel.ShowBoardTagListcount = tempTagList.Count;
                                }
                                else
                                {
                                    // at first time loading. (selectedTag was provided).
                                    viewModel.ShowBoardTagList = new ObservableCollection<KanbanCardTag>(tempTagList);
                                    viewModel.ShowBoardTagListcount = tempTagList.Count;
                                    // Scans the fresh list once per preselected tag; break stops
                                    // at the first matching TagId.
                                    foreach (KanbanCardTag kct in selectedTag)
                                    {
                                        for (int i = 0; i < viewModel.ShowBoardTagList.Count; i++)
                                        {
                                            if (kct.TagId == viewModel.ShowBoardTagList[i].TagId)
                                            {
                                                viewModel.ShowBoardTagList[i].IsSelected = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                            });
                        });
					}
					else
					{
						// A non-success status is logged and shown as raw text, and the dialog
						// closes.
						DispatcherUtil.BeginInvoke(() => {
							LogUtil.GetInstance().Error(typeof(KanbanSetTagDialog), "S_SUCCESS != " + status);
							ShowServiceErrorDialog("S_SUCCESS != " + status);
							Close();
						});
					}
				}
				catch (Exception e)
				{
					// A parse failure reloads instead of closing and passes no selection, so any
					// picks are taken from the list currently shown.
					DispatcherUtil.BeginInvoke(() =>
					{
						LogUtil.GetInstance().Error(typeof(KanbanSetTagDialog), string.Format("{0}\n KanbanId:{1}\nTagId={2}", e.Message, KanbanId, CurrentTag?.TagId));
						ShowServiceErrorDialog(StaticLanguage.ServerStatusAbnormal);
						LoadBoardTags(KanbanId);
					});
				}
			},(Exception error) =>
			{
				DispatcherUtil.BeginInvoke(()=>
				{
					LogUtil.GetInstance().Error(typeof(KanbanSetTagDialog), string.Format("{0}\n {1}\nKanbanId:{2}", error.Message, error.StackTrace, kanbanId));
					ShowServiceErrorDialog(StaticLanguage.ServerStatusAbnormal);
					Close();
				});
			},DataManager.GetInstance().GetAccountId(),DataManager.GetInstance().GetSetting(SettingKeys.Token),kanbanId);
		}

		/// <summary>
		/// Only drives the garbage collector: a full collection, a wait for finalizers so the
		/// objects they release become collectable, a second collection, then
		/// WaitForFullGCComplete. It releases none of the dialog's own fields.
		/// </summary>
		public void Dispose()
		{
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
			GC.WaitForFullGCComplete();
		}


		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// The error text is shown in parentheses under the dialog's main message, so "abc" appears
		/// as "(abc)". An empty string leaves that line blank.
		/// </summary>
		private void ShowServiceErrorDialog(string errorMsg)
		{
			Window serviceErrorDialog = new ServerErrorDialog(true)
			{
				WindowStartupLocation = WindowStartupLocation.CenterScreen,
				Sub2 = errorMsg == "" ? "" : "(" + errorMsg + ")"
			};
			serviceErrorDialog.Owner = DialogUtil.FindOwnerWindow(this);
			serviceErrorDialog.ShowDialog();
		}
		private void ShowNoEditPermission()
		{
			Window serviceErrorDialog = new SingleCustomDialog()
			{
				Title = Application.Current.Resources["Common_Dialog_Error_Title"].ToString(),
				WindowStartupLocation = WindowStartupLocation.CenterScreen,
				Text = Application.Current.Resources["Kanban_TagManageNoEdit"].ToString(),
			};
			serviceErrorDialog.Owner = DialogUtil.FindOwnerWindow(this);
			serviceErrorDialog.ShowDialog();
		}
		/// <summary>
		/// Fills the resource's {0} placeholder with a fixed code in parentheses.
		/// </summary>
		private void ShowCusBan()
		{
			Window serviceErrorDialog = new SingleCustomDialog()
			{
				Title = Application.Current.Resources["Common_Notice_Text_Title"].ToString(),
				WindowStartupLocation = WindowStartupLocation.CenterScreen,
				Text = string.Format(Application.Current.Resources["Kanban_CusBan"].ToString(), "(312)")
			};
			serviceErrorDialog.Owner = DialogUtil.FindOwnerWindow(this);
			serviceErrorDialog.ShowDialog();
		}

		/// <summary>
		/// Same pattern as ShowCusBan: the resource's {0} placeholder receives a fixed code in
		/// parentheses.
		/// </summary>
		private void ShowReachLimitDialog()
		{
			Window serviceErrorDialog = new SingleCustomDialog()
			{
				Title = Application.Current.Resources["Common_Notice_Text_Title"].ToString(),
				WindowStartupLocation = WindowStartupLocation.CenterScreen,
				Text = string.Format(Application.Current.Resources["Kanban_Limit_LabelFull_Notice"].ToString(), "(803)")
			};
			serviceErrorDialog.Owner = DialogUtil.FindOwnerWindow(this);
			serviceErrorDialog.ShowDialog();
		}

		/// <summary>
		/// Records the clicked tag in CurrentTag before opening the menu, because the menu's click
		/// handlers act on CurrentTag rather than on their own sender.
		/// </summary>
		private void OpenEditTagMenu_Click(object sender, RoutedEventArgs e)
		{
			FrameworkElement gridParent = e.Source as FrameworkElement;
			CurrentTag = (sender as Button).DataContext as KanbanCardTag;
			gridParent.ContextMenu = BuildEditMenu();
			gridParent.ContextMenu.IsOpen = true;

		}

		/// <summary>
		/// Builds a fresh two-item menu on each open. The edit item copies CurrentTag into the
		/// popup in edit mode (EditType 0) and highlights its color slot. The delete item calls
		/// MenuDeleteTag at once.
		/// </summary>
		private ContextMenu BuildEditMenu()
		{
			ContextMenu contextMenu = new ContextMenu();
			MenuItem editItem = new MenuItem();
			editItem.Header = Application.Current.Resources["Kanban_Label_Menu_Edit_Tag"].ToString();
			editItem.Click += (subsender, sube) =>
			{
				// open edit area.

				viewModel.EditLabelTitile = CurrentTag.Title;
				viewModel.EditType = 0;

				// Unhighlights the previously selected swatch before CurrColorPos moves.
				if (CurrColorPos >= 0)
				{
					viewModel.ColorList[CurrColorPos].IsSelected = false;
				}

				// Color 0 maps straight to slot 0. A positive color goes through ColorOrderIndex,
				// so color 3 gives slot 18.
				int colorPos = 0;
				if (CurrentTag.Color > 0)
				{
					colorPos = ColorOrderIndex[CurrentTag.Color - 1];
				}

				if (colorPos >= 0)
				{
					CurrColorPos = colorPos;
					viewModel.ColorList[CurrColorPos].IsSelected = true;

					// Focuses the title box and puts the caret at the end, so typing extends the
					// existing title.
					txtLabelName.Focus();
					txtLabelName.Select(txtLabelName.Text.Length, 0);
					this.ExpandButtonPopup.IsOpen = true;
				}
				else
				{
					ShowServiceErrorDialog("");
				}
			};
			contextMenu.Items.Add(editItem);


			// '刪除'選項
			MenuItem delete_item = new MenuItem();
			delete_item.Header = Application.Current.Resources["Kanban_Label_Menu_Remove_Tag"].ToString();
			delete_item.Foreground = (Brush)Application.Current.Resources["Kanban_Label_Menu_Remove_Tag"];
			delete_item.Click += (subsender, sube) =>
			{
				MenuDeleteTag();
			};
			contextMenu.Items.Add(delete_item);

			return contextMenu;
		}

		/// <summary>
		/// Depth-first, pre-order search of the visual tree. Each child is tested before its own
		/// children, so the first match in child order wins. Returns null when depObj is null or no
		/// descendant is a T.
		/// </summary>
		public static T FindVisualChild<T>(DependencyObject depObj) where T : DependencyObject
		{
			if (depObj != null)
			{
				for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
				{
					DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
					if (child != null && child is T)
					{
						return (T)child;
					}

					T childOfChild = FindVisualChild<T>(child);
					if (childOfChild != null)
						return childOfChild;
				}
			}
			return null;
		}

		/// <summary>
		/// Deletes CurrentTag on the server. On success the row is removed locally at once and the
		/// list is then reloaded. Status 31 or 311 shows its own notice, other codes show the error
		/// with the status appended, and every non-success status closes the dialog. Parse errors
		/// and request failures reload instead of closing.
		/// </summary>
		private void MenuDeleteTag()
		{
			AccountManager.GetInstance().KanbanDeleteTag((data) => {
				JsonObject jsonObject = data as JsonObject;
				try
				{
					int status = int.Parse(jsonObject["status"].ToString());
					if (status == 1)
					{
						DispatcherUtil.BeginInvoke(() => {

							// 刪除卡片上後台標籤
							for (int i = 0; i < viewModel.ShowBoardTagList.Count; i++)
								if (viewModel.ShowBoardTagList[i].TagId == CurrentTag.TagId)
								{
									// Only the first row with that TagId is removed; the reload
									// that follows rebuilds the whole list anyway.
									viewModel.ShowBoardTagList.RemoveAt(i);
									break;
								}
							LoadBoardTags(KanbanId);
						});
					}
					else
					{
						DispatcherUtil.BeginInvoke(() => {
							if (status == 31)
							{
								ShowNoEditPermission();
							}
							else if (status == 311)
							{
								ShowCusBan();
							}
							else
							{
							ShowServiceErrorDialog(StaticLanguage.ServerStatusAbnormal + status.ToString());
								LogUtil.GetInstance().Error(typeof(KanbanSetTagDialog), "S_SUCCESS != " + status);
						}
							Close();
						});
					}
				}
				catch (Exception ex)
				{
					DispatcherUtil.BeginInvoke(() => {
						LogUtil.GetInstance().Error(typeof(KanbanSetTagDialog), string.Format("{0}\n KanbanId:{1}\nTagId={2}", ex.Message, KanbanId, CurrentTag.TagId));
						ShowServiceErrorDialog(StaticLanguage.ServerStatusAbnormal);
						LoadBoardTags(KanbanId);
					});
				}
			}, (Exception ee) => {
				DispatcherUtil.BeginInvoke(() => {
					LogUtil.GetInstance().Error(typeof(KanbanSetTagDialog), string.Format("{0}\n{1}\nkanbanId={2}\ntagId={3}", ee.Message, ee.StackTrace, KanbanId, CurrentTag.TagId));
					ShowServiceErrorDialog(StaticLanguage.ServerStatusAbnormal);
					LoadBoardTags(KanbanId);
				});
			}, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), KanbanId, CurrentTag.TagId);
		}

		/// <summary>
		/// Opens the popup in create mode (EditType 1) with slot 0 highlighted. When a search is
		/// active, the search text becomes the new tag's title.
		/// </summary>
		private void addBoardTag_Click(object sender, RoutedEventArgs e)
		{
			CurrColorPos = 0;
			viewModel.ColorList[CurrColorPos].IsSelected = true;
			viewModel.EditType = 1;
			if (viewModel.Searching)
			{
				viewModel.EditLabelTitile = viewModel.SearchText;
			}
			txtLabelName.Focus();
			txtLabelName.Select(txtLabelName.Text.Length, 0);
			this.ExpandButtonPopup.IsOpen = true;
			
		}

		/// <summary>
		/// Only clears the mark locally; nothing is sent until save.
		/// </summary>
		private void RemoveCardTag_Click(object sender, MouseButtonEventArgs e)
		{
			KanbanCardTag kct = (sender as Image).DataContext as KanbanCardTag;
			kct.IsSelected = false;
		}

		/// <summary>
		/// Creates a board tag from the popup title and the color at CurrColorPos. The arguments
		/// are read when the request starts, so the reset queued in the callback does not change
		/// what was sent. On success the list reloads with current picks kept, the popup closes and
		/// the search clears. On a non-success status the popup stays open.
		/// </summary>
		private void CreateTag()
		{
			AccountManager.GetInstance().KanbanCreateTag((data) => {
				JsonObject jsonObject = data as JsonObject;
				try
				{
					// Queued before the status is checked, so the title and color highlight reset
					// on success and failure alike.
					DispatcherUtil.BeginInvoke(() => {
						viewModel.ColorList[CurrColorPos].IsSelected = false;
						CurrColorPos = 0;
						viewModel.EditLabelTitile = "";
					});
					
					int status = int.Parse(jsonObject["status"].ToString());
					if (status == 1)
					{
						// Called directly from the callback thread. LoadBoardTags only starts a
						// request and marshals its own UI work.
						LoadBoardTags(KanbanId);
						DispatcherUtil.BeginInvoke(() => {
							ExpandButtonPopup.IsOpen = false;
							viewModel.SearchText = "";
							viewModel.Searching = false;
						});
					}
					else
					{
						DispatcherUtil.BeginInvoke(() => {
							if (status == 31)
							{
								ShowNoEditPermission();
							}
							else if (status == 311)
							{
								ShowCusBan();
							}
							else if (status == 803)
							{
								// 803 is the only status with its own limit notice in this method.
								ShowReachLimitDialog();
							}
							else
							{
								ShowServiceErrorDialog(StaticLanguage.ServerStatusAbnormal + status.ToString());
								LogUtil.GetInstance().Error(typeof(KanbanSetTagDialog), "S_SUCCESS != " + status);
							}
						});
					}
				}
				catch (Exception ex)
				{
					DispatcherUtil.BeginInvoke(() => {
						ShowServiceErrorDialog(StaticLanguage.ServerStatusAbnormal);
						LogUtil.GetInstance().Error(typeof(KanbanSetTagDialog), string.Format("{0}\n{1}\nkanbanId={2}\nLabelName={3}\nColor={4}", ex.Message, ex.StackTrace, KanbanId, viewModel.EditLabelTitile, viewModel.ColorList[CurrColorPos].ColorId));
					});
				}
			}, (Exception ee) => {
				// A failed request closes the whole dialog, unlike a failed status, which leaves
				// the popup open.
				DispatcherUtil.BeginInvoke(() => {
					ShowServiceErrorDialog(StaticLanguage.ServerStatusAbnormal);
					LogUtil.GetInstance().Error(typeof(KanbanSetTagDialog), string.Format("{0}\n{1}\nkanbanId={2}\nLabelName={3}\nColor={4}", ee.Message, ee.StackTrace, KanbanId, viewModel.EditLabelTitile, viewModel.ColorList[CurrColorPos].ColorId));
					CurrColorPos = 0;
					viewModel.ColorList[CurrColorPos].IsSelected = false;
					viewModel.SearchText = "";
					Close();
				});
			}, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), KanbanId, viewModel.EditLabelTitile, viewModel.ColorList[CurrColorPos].ColorId);
		}

		/// <summary>
		/// Highlights the clicked swatch by reference equality and clears all others. It does not
		/// move CurrColorPos; Color_MouseLeftButtonDown is the handler that does.
		/// </summary>
		private void SelectNewTagColor_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			AppColorData theSelectColorItem = (sender as Grid).DataContext as AppColorData;

			for (int i = 0; i < viewModel.ColorList.Count; i++)
			{
				if (viewModel.ColorList[i] == theSelectColorItem)
					viewModel.ColorList[i].IsSelected = true;
				else
					viewModel.ColorList[i].IsSelected = false;
			}
			return;
		}

		/// <summary>
		/// Toggles a tag's selection from either its row grid or its icon. Other senders, or a data
		/// context that is not a tag, are ignored.
		/// </summary>
		private void Edit_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			KanbanCardTag kct = null;
			if (sender is Grid)
			{
				kct = (sender as Grid).DataContext as KanbanCardTag;
			}else if(sender is Image)
			{
				kct = (sender as Image).DataContext as KanbanCardTag;
			}

			if (kct == null)
			{
				return;
			}
			kct.IsSelected = !kct.IsSelected;
		}

		/// <summary>
		/// In create mode the picked tags are copied into CreateTagList, the caller's collection,
		/// and the dialog closes with no server call and no DialogResult. With a real card,
		/// SaveTagList sends them.
		/// </summary>
		private void btnSaveCard_Click(object sender, RoutedEventArgs e)
		{
			if (CardId == -1)
			{
				// here is create label
				CreateTagList.Clear();
				foreach (KanbanCardTag kct in viewModel.ShowBoardTagList)
				{
					if (kct.IsSelected)
					{
						CreateTagList.Add(kct);
					}
				}
				Close();
			}
			else
			{
				// here is update label directly.
				SaveTagList();
			}
			return;
			
		}

		/// <summary>
		/// Sends the ids of all selected tags as the card's tag list in one edit request. On
		/// success the response's LastUpdateTime is written to the owner window's kanban and
		/// DialogResult becomes true; Owner must be a KanbanCardWindow for that step. A parse error
		/// leaves the dialog open, and every other failure closes it.
		/// </summary>
		private void SaveTagList()
		{
			// The ids are captured once here, so the log lines below report exactly what was sent.
			List<long> tagIdList = viewModel.ShowBoardTagList.Where(x => x.IsSelected).Select(x => x.TagId).ToList();


			AccountManager.GetInstance().KanbanPutCardEdit((data) =>
			{
				JsonObject jo = data as JsonObject;
				try
				{
					int status = int.Parse(jo["status"].ToString());
					if (status == 1)
					{
						DispatcherUtil.BeginInvoke(() => {
							// Uses JsonNode's explicit long conversion; a missing field yields 0.
							long timeStamp = jo["LastUpdateTime"] == null ? 0 : (long)jo["LastUpdateTime"];
							if ((Owner as KanbanCardWindow).CurrentKanban != null)
							{
								(Owner as KanbanCardWindow).CurrentKanban.LastLogTime = timeStamp;
							}
							this.DialogResult = true;
							Close();
						});
					}
					else
					{
						DispatcherUtil.BeginInvoke(() => {
							if (status == 31)
							{
								ShowNoEditPermission();
							}
							else if (status == 311)
							{
								ShowCusBan();
							}
							else
							{
								ShowServiceErrorDialog(StaticLanguage.ServerStatusAbnormal + status.ToString());
								LogUtil.GetInstance().Error(typeof(KanbanSetTagDialog), "S_SUCCESS != " + status);
							}
							Close();
						});
					}
				}catch (Exception ex)
				{
					DispatcherUtil.BeginInvoke(() => {
						ShowServiceErrorDialog(StaticLanguage.ServerStatusAbnormal);
						LogUtil.GetInstance().Error(typeof(KanbanSetTagDialog), string.Format("{0}\n{1}\nkanbanId={2}\ncardId={3}\narg[7]={4}", ex.Message, ex.StackTrace, KanbanId, CardId, string.Join(",", tagIdList)));
					});
				}
			}, (Exception ee) =>
			{
				DispatcherUtil.BeginInvoke(() => {
					ShowServiceErrorDialog(StaticLanguage.ServerStatusAbnormal);
					LogUtil.GetInstance().Error(typeof(KanbanSetTagDialog), string.Format("{0}\n{1}\nkanbanId={2}\ncardId={3}\narg[7]={4}", ee.Message, ee.StackTrace, KanbanId, CardId, string.Join(",", tagIdList)));
					Close();
				});
			}, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), KanbanId, CardId, null, -1, null, -1, false, null, null, tagIdList, "");
		}



		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
		}

		/// <summary>
		/// Lets the user drag the window by its grid; exceptions from DragMove are swallowed.
		/// </summary>
		private void Grid_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			try
			{
				// 左鍵拖動界面
				if (e.ChangedButton == MouseButton.Left)
					this.DragMove();
			}
			catch (Exception ex) { };
		}

		/// <summary>
		/// Escape closes the edit popup first if it is open, and closes the window only when no
		/// popup is open. Ctrl+W closes the window directly.
		/// </summary>
		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				if (this.ExpandButtonPopup != null && this.ExpandButtonPopup.IsOpen)
				{
					this.ExpandButtonPopup.IsOpen = false;
				}
				else 
				{ 
					Close();
				}
			}
			else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
			{
				if (e.Key == Key.W)
				{
					Close();
				}
			}

		}

		private void ClearSearchText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			viewModel.SearchText = "";
		}

		/// <summary>
		/// Leaving create mode also clears the search text, since addBoardTag_Click may have copied
		/// it into the title. Leaving edit mode keeps the search.
		/// </summary>
		private void CancelEdit_Click(object sender, RoutedEventArgs e)
		{
			viewModel.ColorList[CurrColorPos].IsSelected = false;
			CurrColorPos = 0;
			
			viewModel.EditLabelTitile = "";
			if(viewModel.EditType == 1)
			{
				viewModel.SearchText = "";
			}
			ExpandButtonPopup.IsOpen = false;
		}

		/// <summary>
		/// EditType 0 comes from the context menu's edit item, and 1 comes from addBoardTag_Click.
		/// </summary>
		private void OKEdit_Click(object sender, RoutedEventArgs e)
		{
			if(viewModel.EditType == 0)
			{
				ChangeTagColor();
			}
			else
			{
				CreateTag();
			}
		}

		/// <summary>
		/// Ignores clicks on the swatch already highlighted. Otherwise it moves the highlight and
		/// CurrColorPos to the clicked slot, found through IndexOf.
		/// </summary>
		private void Color_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			AppColorData colorData = (sender as Grid).DataContext as AppColorData;

			if (colorData == null || colorData.IsSelected)
			{
				return;
			}

			if (CurrColorPos >= 0)
			{
				viewModel.ColorList[CurrColorPos].IsSelected = false;
			}

			CurrColorPos = viewModel.ColorList.IndexOf(colorData);

			viewModel.ColorList[CurrColorPos].IsSelected = true;
		}

		/// <summary>
		/// Escape in the search box empties it when it has text.
		/// </summary>
		private void SearchText_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				if(viewModel.SearchText.Length > 0)
				{
					viewModel.SearchText = "";
				}
			}
		}

		/// <summary>
		/// Right-clicking a tag row works like the edit button: it records CurrentTag and opens a
		/// fresh menu on the event source.
		/// </summary>
		private void Tag_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			FrameworkElement gridParent = e.Source as FrameworkElement;
			CurrentTag = (sender as Grid).DataContext as KanbanCardTag;
			gridParent.ContextMenu = BuildEditMenu();
			gridParent.ContextMenu.IsOpen = true;
		}

		private void PopupBackground_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			CloseEditPopup();
			
		}

		/// <summary>
		/// Sends the popup's title and color for CurrentTag, and returns without a request when
		/// neither differs from the tag's current values. On success the list reloads, the local
		/// tag's Color is updated and the popup closes. Failures leave the popup open.
		/// </summary>
		private void ChangeTagColor()
		{
			if (CurrentTag == null || (viewModel.ColorList[CurrColorPos].ColorId == CurrentTag.Color && CurrentTag.Title == viewModel.EditLabelTitile))
			{
				return;
			}
			AccountManager.GetInstance().KanbanEditCardTag((data) =>
			{
				JsonObject jo = data as JsonObject;
				try
				{
					int status = int.Parse(jo["status"].ToString());
					if (status == 1)
					{
						LoadBoardTags(KanbanId);

						DispatcherUtil.BeginInvoke(() => {
							// Updates the object held in CurrentTag; the reload started above
							// replaces the list rows with new objects.
							CurrentTag.Color = viewModel.ColorList[CurrColorPos].ColorId;
							CloseEditPopup();
						});
					}
					else
					{
						DispatcherUtil.BeginInvoke(() => {
							if (status == 31)
							{
								ShowNoEditPermission();
							}
							else if (status == 311)
							{
								ShowCusBan();
							}
							else
							{
							ShowServiceErrorDialog(StaticLanguage.ServerStatusAbnormal + status.ToString());
								LogUtil.GetInstance().Error(typeof(KanbanSetTagDialog), "S_SUCCESS != " + status);
							}
						});
					}
				}
				catch (Exception ex)
				{
					DispatcherUtil.BeginInvoke(() => {
						ShowServiceErrorDialog(StaticLanguage.ServerStatusAbnormal);
						LogUtil.GetInstance().Error(typeof(KanbanSetTagDialog), string.Format("{0}\n{1}\nKanbanId={2}\nTagId={3}\nLabel={4}\nColor={5}", ex.Message, ex.StackTrace, KanbanId, CurrentTag.TagId, CurrentTag.Title, viewModel.ColorList[CurrColorPos].ColorId));
					});
				}
			}, (Exception ee) =>
			{
				DispatcherUtil.BeginInvoke(() => {
					ShowServiceErrorDialog(StaticLanguage.ServerStatusAbnormal);
					LogUtil.GetInstance().Error(typeof(KanbanSetTagDialog), string.Format("{0}\n{1}\nKanbanId={2}\nTagId={3}\nLabel={4}\nColor={5}", ee.Message, ee.StackTrace, KanbanId, CurrentTag.TagId, CurrentTag.Title, viewModel.ColorList[CurrColorPos].ColorId));
				});
			}, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), KanbanId, CurrentTag.TagId, viewModel.EditLabelTitile, viewModel.ColorList[CurrColorPos].ColorId);
		}

		/// <summary>
		/// Resets the highlight, CurrColorPos, the title and the popup. Exceptions during the reset
		/// are ignored.
		/// </summary>
		private void CloseEditPopup()
		{
			try
			{
				viewModel.ColorList[CurrColorPos].IsSelected = false;
				CurrColorPos = 0;
				viewModel.EditLabelTitile = "";
				ExpandButtonPopup.IsOpen = false;
			}catch (Exception e) { }
		}
	}
}
