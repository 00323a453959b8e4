/*
 * Handles the kanban window's drag and drop of boards and cards, board title editing, keyboard
 * shortcuts and the opening of card windows. A drop first changes the view-model collections and
 * gives the moved item a new Position placed between its new neighbours. That value is then sent
 * to the server through AccountManager. When the server rejects it, the code shows a dialog and
 * then either reloads the whole kanban with GetKanbanData or puts the old title back. Each success
 * callback first checks that CurrentKanbanData still holds the kanban the request was made for.
 * Member helpers build lists of account names from a room id for the viewer dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using LorraRex.Api;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using NReco.VideoConverter;
using NReco.VideoInfo;
using WPF.ObneTia.ServiceProviders.UI;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using static LorraRex.Messages.GetMessageManager;
using static LorraRex.Mqtt.Event.MqttEvent;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FlowDirection = System.Windows.FlowDirection;
using Grid = System.Windows.Controls.Grid;
using IDataObject = System.Windows.Forms.IDataObject;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using ListView = System.Windows.Controls.ListView;
using MessageBox = System.Windows.MessageBox;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Screen = System.Windows.Forms.Screen;
using Window = System.Windows.Window;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using System.Windows.Shell;
using DataFormats = System.Windows.DataFormats;
using System.Xml.Linq;
using TextBox = System.Windows.Controls.TextBox;
using LorraRex.ViewModel;
using static log4net.Appender.RollingFileAppender;
using Google.Apis.Auth;
using static System.Net.Mime.MediaTypeNames;
using System.Text.Json;

namespace LorraRex.Views
{
	/// <summary>
	/// KanbanBoardWindow.xaml 的互動邏輯
	/// </summary>
	public partial class KanbanBoardWindow : Window
	{
		/// <summary>
		/// Runs when a board column is dropped at a new index. It reorders the board, the parallel
		/// listViews and the dragMgr lists, then saves the board's new Position. Positions are only
		/// sort keys, so the dragged board gets a value between its new neighbours and no other
		/// board has to be renumbered.
		/// </summary>
		private void boardDragMgr_ProcessDrop(object sender, ProcessDropEventArgs<KanbanBoardData> e)
		{
			// 因為開啟特殊狀況看板加做拖曳動作時有問題，於是加入此判斷
			if (e.ItemsSource.Count < Math.Max(e.OldIndex, e.NewIndex) || e.OldIndex == -1 || e.NewIndex == -1)
				return;

			// Count - 2 is the last real board. Example: with 3 boards plus the extra item, Count
			// is 4, so maxIndex is 2, and a drop onto the last slot (3) is clamped to 2.
			int maxIndex = e.ItemsSource.Count - 2; // 因為plus按鈕存在 所以需再扣一
			int newIndex = e.NewIndex > (e.ItemsSource.Count - 2) ? maxIndex : e.NewIndex;

            if (e.OldIndex == newIndex)
                return;
            // removeData is the board being dragged. insertData is the board that currently sits
            // at the target index, and its Position anchors the calculation below.
            KanbanBoardData removeData = e.ItemsSource[e.OldIndex];
            KanbanBoardData insertData = e.ItemsSource[newIndex];

            double position;
            if (newIndex == 0)
            {
                // Moving to the front halves the first board's position. Example: 65535 becomes
                // 32767.5, which sorts before it and stays positive.
                position = insertData.Position / 2;
            }
            else if (newIndex == e.ItemsSource.Count - 2)
            {
                // Moving to the end goes one full step (65535) past the board that is currently
                // last.
                position = insertData.Position + 65535;
            }
            else if (e.OldIndex > newIndex)
            {
                // Moving upward puts the board between the target and the board before it.
                // Example: neighbours at 65535 and 131070 give 131070 - 32767.5 = 98302.5.
                var frontData = e.ItemsSource[newIndex - 1];
                position = insertData.Position - (insertData.Position - frontData.Position) / 2;
            }
            else
            {
                // Moving downward shifts the target up by one, so the board goes between the
                // target and the board after it. Example: 131070 and 196605 give 163837.5.
                var surofData = e.ItemsSource[newIndex + 1];
                position = surofData.Position - (surofData.Position - insertData.Position) / 2;
            }
            // Position is computed before Move, because the indexes read above refer to the order
            // before the move.
            e.ItemsSource.Move(e.OldIndex, newIndex);

            // listview與dragdropmanager的index也要相對應
            if (e.OldIndex > newIndex)
            {
                // Inserting at newIndex pushes the old entry to OldIndex + 1, so that slot is the
                // one removed.
                listViews.Insert(newIndex, listViews[e.OldIndex]);
                listViews.RemoveAt(e.OldIndex + 1);
                dragMgr.Insert(newIndex, dragMgr[e.OldIndex]);
                dragMgr.RemoveAt(e.OldIndex + 1);
            }
            else
            {
                // When moving down, the copy is inserted after the target. The original at
                // OldIndex does not shift, so it is removed at the same index.
                listViews.Insert(newIndex + 1, listViews[e.OldIndex]);
                listViews.RemoveAt(e.OldIndex);
                dragMgr.Insert(newIndex + 1, dragMgr[e.OldIndex]);
                dragMgr.RemoveAt(e.OldIndex);
            }
            // Rebuilds the drag managers so that each one matches the new board order.
            InitDragDropManager(viewModel.KanbanBoardList);
            

            // The local Position keeps its fraction, but the server gets it cast to long. Example:
            // 163837.5 is sent as 163837.
            removeData.Position = position;
            ModifyBoardPosition(CurrentKanbanData.KanbanId, removeData.BoardId, (long)position);
            e.Effects = DragDropEffects.Move;
        }

		/// <summary>
		/// Returns the nearest logical-tree ancestor of type T, or null when the tree ends without
		/// a match. The upward walk happens through recursion, and the loop body returns on its
		/// first pass.
		/// </summary>
		private static T FindParent<T>(FrameworkElement element)
				where T : FrameworkElement
		{
			var parent = LogicalTreeHelper.GetParent(element) as FrameworkElement;

			while (parent != null)
			{
				if (parent is T correctlyTyped)
				{
					return correctlyTyped;
				}
				return FindParent<T>(parent);
			}

			return null;
		}

		/// <summary>
		/// Saves a board's position. The local order has already changed, so any reply other than
		/// status 1 reloads the kanban from the server to undo the move on screen.
		/// </summary>
		private void ModifyBoardPosition(long kanbanId, long boardId, long position)
		{
			AccountManager.GetInstance().KanbanPutBoardPosition((data) =>
			{
                // The user may have switched to a different kanban or closed the current one while
                // the request was running. In that case the reply is ignored.
                if (CurrentKanbanData == null || CurrentKanbanData.KanbanId != kanbanId)
                    return;
				JsonObject rObj = data as JsonObject;
				try
				{
					// A reply that is missing "status" or is not a JsonObject throws here. The
					// catch below then treats it like a failed request.
					int status = int.Parse(rObj["status"].ToString());
					if (status != 1)
					{
						DispatcherUtil.BeginInvoke(() =>
						{
							// 31 shows the no-edit-permission message and 311 shows the ban
							// message. Any other code is shown as a raw service error.
							if (status == 31)
							{
								ShowNoEditPermission(false);
							}
							else if (status == 311)
							{
								ShowCusBan();
							}
							else
							{
								ShowServiceErrorDialog("" + status, false);
							}
							// errorCount is reset before the reload, so the GetKanbanData that
							// follows starts from zero.
							errorCount = 0;
							GetKanbanData(RoomId);
						});
					}
				}
				catch (Exception e)
				{
					DispatcherUtil.BeginInvoke(() =>
					{
						ShowServiceErrorDialog("" + Properties.Resources.kanban_restored, false);
						errorCount = 0;
						GetKanbanData(RoomId);
					});
				}
			}, (e) =>
			{
				DispatcherUtil.BeginInvoke(() =>
				{
					ShowServiceErrorDialog("" + Properties.Resources.kanban_restored, false);
					errorCount = 0;
					GetKanbanData(RoomId);
				});
			},
			DataManager.GetInstance().GetAccountId(),
			DataManager.GetInstance().GetSetting(SettingKeys.Token),
			kanbanId,
			boardId,
			position
			);
		}
		/// <summary>
		/// Saves the board and position of a card after it is dropped. On success, the server's
		/// lastLogTime is stored and broadcast so that other views can follow the card's change of
		/// board.
		/// </summary>
		private void ModifyCardPosition(long kanbanId, long boardId, long cardId, double position)
		{
			AccountManager.GetInstance().KanbanPutCardPosition((data) =>
			{
                if (CurrentKanbanData == null || CurrentKanbanData.KanbanId != kanbanId)
                    return;
				JsonObject rObj = data as JsonObject;
				try
				{
					int status = int.Parse(rObj["status"].ToString());
					if (status == 1)
					{
						// A missing lastLogTime is stored and dispatched as 0.
						long serverLastLogTime = rObj["lastLogTime"] == null ? 0 : (long)rObj["lastLogTime"];
						CurrentKanbanData.LastLogTime = serverLastLogTime;
						MqttEvent.GetInstance().DispatchCardChangeBoardOrArchive(RoomId, boardId, cardId, serverLastLogTime, MqttEventFrom.KanbanBoard, MqttCardChangeType.Board, null);
					}
                    else if (status == 503)
                    {
                        // For status 503, only the destination board's cards are reloaded and no
                        // dialog is shown. This call runs directly in the callback, not through
                        // the dispatcher.
                        RefresgSingleBoardCard(kanbanId, boardId, 0);
					}
					else
					{
						DispatcherUtil.BeginInvoke(() =>
						{
							if (status == 31)
							{
								ShowNoEditPermission(false);
							}
							else if (status == 311)
							{
								ShowCusBan();
							}
							else
							{
								ShowServiceErrorDialog("" + status, false);
							}
							errorCount = 0;
							GetKanbanData(RoomId);
						});
					}
				}
				catch (Exception e)
				{
					DispatcherUtil.BeginInvoke(() =>
					{
						ShowServiceErrorDialog("" + Properties.Resources.kanban_restored, false);
						errorCount = 0;
						GetKanbanData(RoomId);
					});
				}
			}, (e) =>
			{
				DispatcherUtil.BeginInvoke(() =>
				{
					ShowServiceErrorDialog("" + Properties.Resources.kanban_restored, false);
					errorCount = 0;
					GetKanbanData(RoomId);
				});
			},
			DataManager.GetInstance().GetAccountId(),
			DataManager.GetInstance().GetSetting(SettingKeys.Token),
			kanbanId,
			boardId,
			cardId,
			position
			);
		}

        /// <summary>
        /// Escape closes one layer per press, in this order: the activity panel, then the search
        /// panel, then search mode, then card creation or title editing on CurrentNewCardBoard, and
        /// only after all of these the window itself.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
                if (viewModel.ShowActivity)
				{
					viewModel.ShowActivity = false;
				}
                else if (viewModel.ShowSearchPanel)// 搜尋框關閉
				{
					viewModel.ShowSearchPanel = false;
                }
				else if(viewModel.IsSearchMode)// 退出搜尋模式
				{
					ExitSearch_MouseLeftButtonDown(sender, null);
				}
				else
				{
                    if (CurrentNewCardBoard != null)
                    {
                        if (CurrentNewCardBoard.IsCreateCard)
                        {
                            CurrentNewCardBoard.IsCreateCard = false;
                            return;
                        }
                        else if (CurrentNewCardBoard.IsEditingTitle)
                        {
                            CurrentNewCardBoard.IsEditingTitle = false;
                            return;
                        }
                    }
					IsShow = false;
					Close();
				}
            }
			else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
			{
				// While a progress dialog is open, the Ctrl shortcuts do nothing.
				if (progressDialog != null)
					return;
				if (e.Key == Key.F)	// ctrl + f 搜尋
				{
					if (!viewModel.ShowSearchPanel)
					{
						viewModel.ShowSearchPanel = true;
						// An active search keeps its text when the panel is reopened. The text is
						// cleared only when no search is running.
						if (!viewModel.IsSearchMode)
						{
							viewModel.SearchText = "";
						}
						SetSearchSelected();
						// Focus is set later through the dispatcher, after the panel has been
						// shown. The caret is placed at the end of any existing text.
						DispatcherUtil.BeginInvoke(() =>
						{
							textboxSearch.Focus();
							textboxSearch.Select(textboxSearch.Text.Length, 0);
						});
					}
					e.Handled = true;
				}
                if (e.Key == Key.W)
                {
                    e.Handled = true;
                    // Ctrl+W goes through the close handler, so that handler's checks on IsShow
                    // and on an open dialog still apply.
                    btnClose_MouseLeftButtonDown(null, null);
                }
            }
			else if (e.Key == Key.F1)// F1
			{
				if (progressDialog != null)
					return;
				e.Handled = true;
				// F1 opens the settings window as a modal dialog owned by this window. F2 to F5
				// only dispatch events, and each key is ignored while a progress dialog is open.
				SettingWindow win = new SettingWindow(12);
				win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
				win.Owner = DialogUtil.FindOwnerWindow(this);
				win.ShowDialog();
			}
			else if (e.Key == Key.F2)// F2
			{
				if (progressDialog != null)
					return;
				e.Handled = true;
				MqttEvent.GetInstance().DispatchShowMoment(null);
			}
			else if (e.Key == Key.F3) // F3
			{
				if (progressDialog != null)
					return;
				e.Handled = true;
				MqttEvent.GetInstance().DispatchShowMe();
			}
            else if (e.Key == Key.F4)// F4
            {
                if (progressDialog != null)
                    return;
                e.Handled = true;
                MqttEvent.GetInstance().DispatchShowSaveBox();
			}
            else if (e.Key == Key.F5) // F5
			{
                if (progressDialog != null)
                    return;
                e.Handled = true;
                MqttEvent.GetInstance().DispatchShowKanban();
			}
		}

		private void btnClose_MouseLeftButtonDown(object sender, System.Windows.RoutedEventArgs e)
		{
			// Closing is refused while a dialog is open or when the window is already marked as
			// hidden. IsShow is set to false before Close.
			if (!IsShow || dialog != null)
			{
				return;
			}
            IsShow = false;
            Close();
		}

        private void OnTitleDragEnter(object sender, DragEventArgs e)
        {
            // Kanban viewers may not move cards, so the event is handled without setting a Move
            // effect.
            if (viewModel.IsKanbanViewer)
            {
                e.Handled = true;
                return;
            }
            e.Effects = DragDropEffects.Move;
        }

        /// <summary>
        /// A card dropped on a board's title bar moves to the top of that board. This may be a move
        /// within the same board or from another board. Placeholder boards for new boards
        /// (NewBoard) do not accept drops here.
        /// </summary>
        private void OnTitleDrop(object sender, DragEventArgs e)
        {
            var card = e.Data.GetData(typeof(KanbanCardData)) as KanbanCardData;
            if (card == null)
                return;
            var board = (sender as Grid).DataContext as KanbanBoardData;
            if (board == null || board.NewBoard)
                return;
			if (card.BoardId == board.BoardId)
			{
				// The card is already first, so nothing changes and no request is sent.
				if (board.BoardCardList.Count > 0 && board.BoardCardList[0].CardId == card.CardId)
					return;
				// The card is removed from both BoardCardList and ListCard200, so the two lists
				// stay in step.
				board.BoardCardList.Remove(card);
				board.ListCard200.Remove(card);
			}
			else
			{
				foreach (var b in viewModel.KanbanBoardList)
				{
					if (b.BoardId == card.BoardId)
					{
						b.BoardCardList.Remove(card);
						b.ListCard200.Remove(card);
						break;
					}
				}
			}

			// The recount runs while card.BoardId still names the source board, because both the
			// old and the new board id are needed.
			RecountCardAmount(card.BoardId, board.BoardId);

			card.BoardId = board.BoardId;
			// An empty board starts at 65535. Otherwise the card gets half of the first card's
			// position. Example: 65535 becomes 32767.5.
			double position = 65535;
            if (board.BoardCardList.Count > 0)
                position = board.BoardCardList[0].Position / 2;
			card.Position = position;
			board.BoardCardList.Insert(0, card);
			// ListCard200 gets the card only when it already holds items. An empty ListCard200
			// stays empty.
			if (board.ListCard200.Count > 0)
			{
                board.ListCard200.Insert(0, card);
            }

            ModifyCardPosition(CurrentKanbanData.KanbanId, board.BoardId, card.CardId, position);
        }

        /// <summary>
        /// A card dropped on a board's bottom area moves to the end of that board. It uses the same
        /// removal and recount steps as a drop on the title.
        /// </summary>
        private void OnBottomDrop(object sender, DragEventArgs e)
        {
            var card = e.Data.GetData(typeof(KanbanCardData)) as KanbanCardData;
            if (card == null)
                return;
            var board = (sender as Grid).DataContext as KanbanBoardData;
            if (board == null)
                return;
            if (card.BoardId == board.BoardId)
            {
                // The card is already last, so no change or request is needed.
                if (board.BoardCardList.Count > 0 && board.BoardCardList[board.BoardCardList.Count - 1].CardId == card.CardId)
                    return;
                board.BoardCardList.Remove(card);
				board.ListCard200.Remove(card);
            }
            else
            {
                foreach (var b in viewModel.KanbanBoardList)
                {
                    if (b.BoardId == card.BoardId)
                    {
                        b.BoardCardList.Remove(card);
						b.ListCard200.Remove(card);
						break;
                    }
                }
            }

			RecountCardAmount(card.BoardId, board.BoardId);

			card.BoardId = board.BoardId;
            // The card is placed one step past the last card. Example: if the last card is at
            // 196605, the new position is 262140. An empty board gives 65535.
            double position = 65535;
            if (board.BoardCardList.Count > 0)
                position = board.BoardCardList[board.BoardCardList.Count - 1].Position + 65535;
			card.Position = position;
			board.BoardCardList.Add(card);
			if (board.ListCard200.Count > 0)
			{
                board.ListCard200.Add(card);
            }

            ModifyCardPosition(CurrentKanbanData.KanbanId, board.BoardId, card.CardId, position);
        }

        /// <summary>
        /// Finds the list item whose DataContext is the given board and reaches the
        /// textboxEditTitle box in its data template. Any board that was being edited before has
        /// its edit state ended first, and then this board becomes CurrentNewCardBoard.
        /// </summary>
        private void EditTitle_Click(KanbanBoardData sender)
        {
            for (int i = 0; i < listBoard.Items.Count; i++)
            {
				var lvi = listBoard.ItemContainerGenerator.ContainerFromIndex(i) as ListViewItem;
				if (lvi.DataContext == sender)
				{
                    var presenter = FindVisualChild<ContentPresenter>(lvi);
                    var dataTemplate = presenter.ContentTemplate;
                    var textBox = (TextBox)dataTemplate.FindName("textboxEditTitle", presenter);
                    if (CurrentNewCardBoard != null)
                        CurrentNewCardBoard.EnabledEditStatus();
                    sender.IsEditingTitle = true;
					CurrentNewCardBoard = sender;
                    textBox.Focus();
                    // The caret is placed after the existing title so the user can keep typing.
                    textBox.Select(textBox.Text.Length, 0);
                    break;
				}
			}
        }

		private void EditCancel_Click(object sender, RoutedEventArgs e)
		{
			var kanban = (sender as Button).DataContext as KanbanBoardData;
			kanban.IsEditingTitle = false;
		}

		private void EditOk_Click(object sender, RoutedEventArgs e)
		{
            // The code is called either with the board itself or from a button whose DataContext
            // is the board.
            var board = sender is KanbanBoardData ? sender as KanbanBoardData : (sender as Button).DataContext as KanbanBoardData;
            if (board.NewBoard)
            {
                // A placeholder board is created on the thread pool, and the progress dialog is
                // shown while that runs. Its Title is only set on the UI thread after
                // CreateKanbanBoard returns.
                ThreadPool.QueueUserWorkItem((o) =>
                {
                    CreateKanbanBoard(board, board.EditTitle);
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        board.Title = board.EditTitle;
                    });
                });
                ShowProgressDialog();
            }
            else
            {
                // For an existing board, the title is saved before Title is assigned, so
                // SaveKanbanBoardTitle can record the old title for a rollback. The new title is
                // shown right away.
                SaveKanbanBoardTitle(board, board.EditTitle);
                board.Title = board.EditTitle;
            }
			// Editing mode ends at once in both branches, without waiting for the server.
			board.IsEditingTitle = false;

        }

        /// <summary>
        /// Sends a board's new title. On any failure (a non-1 status, a reply that cannot be
        /// parsed, or a failed request), it shows a dialog and restores the title captured before
        /// the call. It does not reload the kanban.
        /// </summary>
        private void SaveKanbanBoardTitle(KanbanBoardData kanbanBoardData, string text)
        {
            var kanbanId = CurrentKanbanData.KanbanId;
			var oldTitle = kanbanBoardData.Title;
            AccountManager.GetInstance().KanbanPutBoardTitle((data) =>
            {
                if (CurrentKanbanData == null || CurrentKanbanData.KanbanId != kanbanId)
                    return;
                JsonObject rObj = data as JsonObject;
                try
                {
					int status = int.Parse(rObj["status"].ToString());
					if (status != 1)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
							if (status == 31)
							{
								ShowNoEditPermission(false);
							}
							else if (status == 311)
							{
								ShowCusBan();
							}
							else
							{
								ShowServiceErrorDialog("" + status, false);
							}
							kanbanBoardData.Title = oldTitle;
						});
                    }
                }
                catch (Exception e)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        ShowServiceErrorDialog("" + Properties.Resources.kanban_restored, false);
						kanbanBoardData.Title = oldTitle;
					});
                }
            }, (e) =>
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    ShowServiceErrorDialog("" + Properties.Resources.kanban_restored, false);
					kanbanBoardData.Title = oldTitle;
				});
            },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            kanbanId,
            kanbanBoardData.BoardId,
			text
            );
        }
        /// <summary>
        /// Remembers which grid received the mouse press. The release handler only treats it as a
        /// click when the press and the release happen on the same grid.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MouseDownObj = sender;
		}
		private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// A release on a different element, or with a ClickCount of 0, cancels the pending
			// click.
			if (e.ClickCount == 0 || sender == null || !sender.Equals(MouseDownObj))
			{
				MouseDownObj = null;
				return;
			}
			MouseDownObj = null;
			KanbanCardData card = (sender as Grid).DataContext as KanbanCardData;
            if (card != null)
                try
                {
					// Opens the window for this card id and passes the board titles and ids in the
					// same order. Exceptions from opening the window are ignored.
					KanbanCardWindow.GetInstance(card.CardId).ShowKanbanCard(CurrentKanbanData.KanbanId, card.BoardId, card.CardId, RoomId, GetBoardTitles(), GetBoardIds(), false, viewModel.RoomTitle, CurrentKanbanData);
				}
				catch (Exception)
                {
				}
		}

		/// <summary>
		/// Opens the card-creation window with a single preset text and file path. Show does not
		/// block, so this returns right away, and exceptions from construction or showing are
		/// ignored.
		/// </summary>
		private void ShowCreateKanbanCardWindow(long kanbanId, long boardId, string roomId, List<string> boardTitles, List<long> boardIds, string addText, string addFilePath, string defaultName)
        {
            try
            {
                using (CreateKanbanCardWindow win = new CreateKanbanCardWindow(kanbanId, boardId, roomId, boardTitles, boardIds, addText, addFilePath, defaultName))
                {
                    win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    win.Show();

                }
			}
			catch (Exception)
			{
			}
        }

		/// <summary>
		/// The same as the single-item overload, but takes lists of texts, file paths and default
		/// names, so several items can be passed at once.
		/// </summary>
		private void ShowCreateKanbanCardWindow(long kanbanId, long boardId, string roomId, List<string> boardTitles, List<long> boardIds, List<string> addText, List<string> addFilePath, List<string> defaultName)
        {
            try
            {
                using (CreateKanbanCardWindow win = new CreateKanbanCardWindow(kanbanId, boardId, roomId, boardTitles, boardIds, addText, addFilePath, defaultName))
                {
                    win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    win.Show();
                }
			}
			catch (Exception)
			{
			}
        }

		/// <summary>
		/// Uses the current kanban, room and boards, and an optional default title.
		/// </summary>
		private void ShowCreateKanbanCardWindow(long boardId, string defaultTitle = "")
		{
            try
            {
                using (CreateKanbanCardWindow win = new CreateKanbanCardWindow(CurrentKanbanData.KanbanId, boardId, RoomId, GetBoardTitles(), GetBoardIds(), defaultTitle))
                {
                    win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    win.Show();
                }
            }
			catch (Exception)
			{
			}
		}

        /// <summary>
        /// Ids and titles come from the same walk over KanbanBoardList, so index i in both lists
        /// refers to the same board.
        /// </summary>
        private List<long> GetBoardIds()
        {
            var boardIds = new List<long>();
            foreach (var b in viewModel.KanbanBoardList)
            {
                boardIds.Add(b.BoardId);
            }
            return boardIds;
        }
        private List<string> GetBoardTitles()
        {
            var boardTitles = new List<string>();
            foreach (var b in viewModel.KanbanBoardList)
            {
                boardTitles.Add(b.Title);
            }
            return boardTitles;
        }

		/// <summary>
		/// A new card always goes to the first board. When there are no boards, nothing happens.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			if (viewModel.KanbanBoardList == null || viewModel.KanbanBoardList.Count <= 0)
			{
				return;
			}
			ShowCreateKanbanCardWindow(viewModel.KanbanBoardList[0].BoardId, "");
		}

		/// <summary>
		/// A room id that contains '-' is read as user ids joined by '-'. Example: "12-34" gives
		/// users 12 and 34. The current account adds its own name, and other users are added only
		/// when they have a local contact. Any other room id is parsed as a group id.
		/// </summary>
		private void AddMembersFromRoomId(List<string> allList, string roomId)
		{
			if (roomId.Contains("-"))
			{
				long accountId = DataManager.GetInstance().GetAccountId();
				var ids = roomId.Split('-');
				foreach (var id in ids)
				{
					// long.Parse throws on any part that is not numeric.
					long userId = long.Parse(id);
					if (accountId == userId)
					{
						allList.Add(DataManager.GetInstance().GetAccount());
						continue;
					}
					Contact contact = DBManager.GetInstance().GetContactByUserId(userId);
					if (contact != null)
					{
						allList.Add(contact.AccountName);
					}
				}
			}
			else
			{
				GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(long.Parse(roomId));
				if (groupInfo != null)
				{
					AddGroupMmebersAccount(allList, groupInfo.MemberList);
				}
			}
		}

        /// <summary>
        /// Reads a JSON array of members and adds each element's account field in array order.
        /// Duplicates are not removed.
        /// </summary>
        private void AddGroupMmebersAccount(List<string> allListt, string memberList)
        {
            var jarray = CommonUtil.GetJArray(memberList);
            for (int j = 0; j < jarray.Count; j++)
            {
                var jobj = jarray[j] as JsonObject;
                var name = jobj[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();
                allListt.Add(name);
            }
        }

		/// <summary>
		/// Returns the cached contact for userName. When there is none, it adds one to the database
		/// with userName used as both names and requests that user's profile.
		/// </summary>
		private Contact GetOrCreateContact(string userName, long userId)
		{
			Contact contact = DataManager.GetInstance().GetContact(userName);
			if (contact == null)
			{
				contact = DBManager.GetInstance().AddContact(userName, userName, userId);
				GetMessageManager.GetInstance().GetUserProfile(userName);
			}
			return contact;
		}

        private void ShowKanbanViewerDialog(long kanbanId, List<string> viewerList, List<string> allList, List<int> editAuthList)
        {
            // Opens the viewer dialog as a modal window owned by the window that DialogUtil finds
            // for this one.
            KanbanViewerDialog win = new KanbanViewerDialog(kanbanId, viewerList, allList, editAuthList);
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            win.Owner = DialogUtil.FindOwnerWindow(this);
            win.ShowDialog();
        }
        private void More_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A left click opens the same menu as the context-menu opening handler.
            More_MenuOpening(sender, e);
        }
    }
}
