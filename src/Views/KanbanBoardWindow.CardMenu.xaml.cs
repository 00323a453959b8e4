/*
 * Handles card actions in the kanban board window: marking the kanban read, building a card's
 * right-click menu (archive, copy, move to another board, share), archiving one or all cards of a
 * board, and showing error, permission and ban dialogs. The archive methods first change the
 * in-memory board lists on the dispatcher, then call the server. On a non-1 status, a parse
 * exception or the error callback, they show a dialog, reset errorCount and reload the whole board
 * through GetKanbanData. The shared `dialog` field stops the error and permission dialogs from
 * stacking on top of each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Util;

namespace LorraRex.Views
{
	/// <summary>
	/// KanbanBoardWindow.xaml에 대한 상호 작용 논리
	/// </summary>
	public partial class KanbanBoardWindow : Window
	{
		/// <summary>
		/// Posts a read mark for the current kanban. Only a status of 1 stamps ReadTime, stores it
		/// through DataManager and sends a read-change event for the room. Parse failures and the
		/// error callback are ignored, so a failed request leaves ReadTime unchanged.
		/// </summary>
		private void ReadKanban() {
            if (CurrentKanbanData == null) return;

            AccountManager.GetInstance().KanbanPostRead(
                data => {
                    JsonObject jo = data as JsonObject;
                    try {
                        // A null response or a missing "status" throws here and is swallowed by
                        // the empty catch.
                        int status = int.Parse(jo["status"].ToString());

						if(status == 1) {
							CurrentKanbanData.ReadTime = TimeUtil.GetCurrentMilliseconds();
							DataManager.GetInstance().UpdateReadTime(CurrentKanbanData.KanbanId, CurrentKanbanData.ReadTime);
							MqttEvent.GetInstance().DispatchKanbanReadChange(RoomId);
						}
                    } catch (Exception) {
                    }
                },
                err => {
                },
                DataManager.GetInstance().GetAccountId(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                CurrentKanbanData.KanbanId,
                0
            );
        }

		private void ShowServiceErrorDialog(string errorMsg = "", bool closeWindow = false) {
			// Does nothing while the window is hidden or while another dialog is held in the
			// shared field, so several failures arriving together open at most one dialog. The
			// cursor override is cleared only when the window is about to close.
			if (!IsShow || dialog != null) return;
			if (closeWindow) Mouse.OverrideCursor = null;

			/// 서버 통신 오류: {errorMsg}
			dialog = new ServerErrorDialog(true) { Sub2 = errorMsg == "" ? "" : "\"" + errorMsg + "\"" };
			dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			dialog.Owner = DialogUtil.FindOwnerWindow(this);
			dialog.ShowDialog();
			// ShowDialog blocks until the dialog closes, and clearing the field afterwards lets
			// the next error dialog open.
			dialog = null;

			if (closeWindow) {
				// Closes the window by calling the close-button handler with null arguments.
				btnClose_MouseLeftButtonDown(null, null);
			}
		}

		/// <summary>
		/// 편집권한이 없습니다 알림창
		/// </summary>
		private void ShowNoEditPermission(bool closeWindow = false, string msg = "")
		{
			// Uses the same guard as ShowServiceErrorDialog. An empty msg falls back to the
			// default permission-alert resource text.
			if (!IsShow || dialog != null) return;
			if (closeWindow) Mouse.OverrideCursor = null;

			dialog = new SingleCustomDialog
			{
				Title = Application.Current.Resources[StringKey.STR_DIALOG_EDIT_PERMISSION_TITLE].ToString(),
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				Text = msg == "" ? Application.Current.Resources[StringKey.STR_EDIT_PERMISSION_ALERT_DESCRIPTION_TEXT].ToString() : msg
			};
			dialog.Owner = DialogUtil.FindOwnerWindow(this);
			dialog.ShowDialog();
			dialog = null;

			if (closeWindow)
			{
				btnClose_MouseLeftButtonDown(null, null);
			}
		}

		private void ShowCusBan()
		{
			// This local variable hides the `dialog` field, so the ban dialog skips the one-dialog
			// guard, and the null assignment below clears only the local.
			var dialog = new SingleCustomDialog
			{
				Title = Application.Current.Resources[StringKey.STR_DIALOG_CUS_BAN_TITLE].ToString(),
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				Text = string.Format(Application.Current.Resources[StringKey.STR_DIALOG_CUS_BAN_TEXT].ToString(), Properties.Resources.CUS_NAME)
			};
			dialog.Owner = DialogUtil.FindOwnerWindow(this);
			dialog.ShowDialog();
			dialog = null;
		}

		/// <summary>
		/// Walks the items from last to first and returns the first index whose container overlaps
		/// the viewport given as sender. For 10 items with items 3 to 6 on screen, the loop starts
		/// at 9 and returns 6. When no container is visible it returns Count-1, and for an empty
		/// list it returns -1.
		/// </summary>
		private int GetLastVisibleIndex(object sender, ListView lists)
		{
			int lastVisible = lists.Items.Count - 1;
			if (lists.Items.Count > 0)
			{
				FrameworkElement scrollViewer = sender as FrameworkElement;
				for (var i = lists.Items.Count - 1; i >= 0; i--)
				{
					// Items without a generated container give null here, which
					// IsFullyOrPartiallyVisible treats as not visible.
					FrameworkElement listItem = lists.ItemContainerGenerator.ContainerFromItem(lists.Items[i]) as FrameworkElement;
					if (IsFullyOrPartiallyVisible(listItem, scrollViewer))
					{
						lastVisible = i;
						break;
					}
				}

			}
			return lastVisible;
		}
		bool IsFullyOrPartiallyVisible(FrameworkElement child, FrameworkElement scrollViewer)
		{
			if (child == null) return false;

			// TransformToAncestor throws if scrollViewer is not a visual ancestor of child. The
			// item's bounds are mapped into the viewport's coordinates so that the two rectangles
			// below can be compared.
			GeneralTransform listItemTransToOuterGridTransform = child.TransformToAncestor(scrollViewer);
			Rect listItemRect = listItemTransToOuterGridTransform.TransformBounds(new Rect(new Point(), child.RenderSize));
			Rect listRect = new Rect(new Point(), scrollViewer.RenderSize);

			// IntersectsWith is also true for partial overlap, so a half-scrolled item counts as
			// visible.
			return listRect.IntersectsWith(listItemRect);
		}

		private void Grid_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
			// Viewers get no menu; marking the event handled stops any default ContextMenu from
			// opening.
			if (viewModel.IsKanbanViewer) {
				e.Handled = true;
				return;
			}

			KanbanCardData kanbanCardData = ((sender as Grid)!).DataContext as KanbanCardData;
			if (kanbanCardData == null) {
				return;
			}

			// The menu is rebuilt on every opening, so the move submenu always matches the current
			// board list and the card's current board.
			e.Handled = true;

			((sender as Grid)!).ContextMenu = BuildCardMenu(kanbanCardData);
			((sender as Grid)!).ContextMenu.IsOpen = true;
		}

		private ContextMenu BuildCardMenu(KanbanCardData kanbanCardData) {
			ContextMenu contextMenu = new ContextMenu();

			/// 아카이브
			MenuItem arichInMenu = new MenuItem();
			arichInMenu.Header = Application.Current.Resources[StringKey.STR_MENU_ITEM_ARCHIVE_IN].ToString();
			arichInMenu.Click += (s1, e1) => { ShowConfirmArchiveDialog(kanbanCardData); };
			contextMenu.Items.Add(arichInMenu);
			/// 카드 생성
			MenuItem copyMenu = new MenuItem();
			copyMenu.Header = Application.Current.Resources[StringKey.STR_KANBAN_CREATE].ToString();
			copyMenu.Click += (s1, e1) => {
                // The kanban id is read at click time and passed into the deferred call instead of
                // being read again later.
                if (CurrentKanbanData == null) return;
                long kanbanId = CurrentKanbanData.KanbanId;
                DispatcherUtil.BeginInvoke(() => {
                    ShowCopyCardDialog(kanbanId, kanbanCardData);
                });
            };
			contextMenu.Items.Add(copyMenu);
			/// 카드 이동
			MenuItem moveMenu = new MenuItem();
			if (viewModel.KanbanBoardList != null) {
				var boardList = viewModel.KanbanBoardList;
				moveMenu.Header = Application.Current.Resources[StringKey.STR_KANBAN_MOVE].ToString();
				for (int i = 0; i < boardList.Count; i++) {
					// The card's own board and any board with id 0 are left out of the move
					// targets.
					if (boardList[i].BoardId == kanbanCardData.BoardId || boardList[i].BoardId == 0) {
						continue;
					}

					MenuItem subMenu = new MenuItem();
					subMenu.Header = boardList[i].Title!;
					subMenu.Tag = boardList[i];
					subMenu.Click += (subsender, sube) => {
                        if (CurrentKanbanData == null) return;

                        // The source board is found by the card's old BoardId, so BoardId must be
                        // reassigned only after that match. Doing it earlier would make the loop
                        // look in the target board instead.
                        for (int i = 0; i < boardList.Count; i++) {
							if (boardList[i].BoardId == kanbanCardData.BoardId) {
								// Removal from ListCard200 is skipped when that list is empty.
								if (boardList[i].ListCard200.Count > 0) {
									boardList[i].ListCard200.Remove(kanbanCardData);
								}
								kanbanCardData.BoardId = ((subsender as MenuItem).Tag as KanbanBoardData).BoardId;
								boardList[i].BoardCardList.Remove(kanbanCardData);

								AddCardForCardChange((subsender as MenuItem).Tag as KanbanBoardData, kanbanCardData);
                                // The new BoardId and -1 as the position are sent to
                                // ModifyCardPosition after the card has been added to the target
                                // board.
                                ModifyCardPosition(CurrentKanbanData.KanbanId, kanbanCardData.BoardId, kanbanCardData.CardId, -1);
                                break;
							}
						}
					};
					moveMenu.Items.Add(subMenu);
				}
				contextMenu.Items.Add(moveMenu);
			}
			/// 카드 공유
			MenuItem shareMenu = new MenuItem();
			shareMenu.Header = Application.Current.Resources[StringKey.STR_KANBAN_SHARE].ToString();
			shareMenu.Click += (s1, e1) => {
                if (CurrentKanbanData == null) return;
                long kanbanId = CurrentKanbanData.KanbanId;
                DispatcherUtil.BeginInvoke(() => {
                    ShareCard(kanbanId, kanbanCardData);
                });
            };
			contextMenu.Items.Add(shareMenu);
			return contextMenu;
		}

		private void ShareCard(long kanbanId, KanbanCardData kanbanCardData) {
			// The list starts empty and is handed to ForwardContactDialog. Entries found in it
			// after that dialog closes make up the summary dialog below.
			List<CompoundContact> banList = new List<CompoundContact>();

			String title = GetKanbanTitleForShare(RoomId);
			var dialog = new ForwardContactDialog(kanbanId, kanbanCardData.CardId, title, banList);
			dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			dialog.Owner = DialogUtil.FindOwnerWindow(this);
			dialog.ShowDialog();

			if (banList != null && banList.Count > 0) {
				var dialog2 = new CustomDialog
				{
					Title = Application.Current.Resources[StringKey.STR_KANBAN_BAN_TITLE].ToString(),
					/// 금지어가 포함되었거나 보낼 수 없는 파일이 포함된
					///  사용자에게는 공유하지 않았습니다(N명)
					DialogMessage = string.Format(Application.Current.Resources[StringKey.STR_KANBAN_BAN_DESC].ToString(), banList.Count),
					Button1Label = Application.Current.Resources[StringKey.STR_BTN_LIST].ToString(),
					Button2Label = Application.Current.Resources[StringKey.STR_BTN_CLOSE].ToString(),
					Button1Close = false,
					Button1Click = (obj, e) => {
						// Button1Close is false, so the summary stays open behind the list window.
						var dialog = new BanGroupListWindow(banList);
						dialog.Owner = DialogUtil.FindOwnerWindow(this);
						dialog.ShowDialog();
					},
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					ResizeMode = ResizeMode.NoResize
				};
				dialog2.Owner = DialogUtil.FindOwnerWindow(this);
				dialog2.ShowDialog();
			}
		}

		/// <summary>
		/// A roomId containing "-" is read as two numeric user ids. Each side becomes your own
		/// nickname or the contact's DisplayName, joined by "-": for "12-34" with account 12 the
		/// result is "&lt;nickname&gt;-&lt;contact name&gt;". An unknown contact on either side
		/// returns GetKanbanTitle instead. Any other roomId is parsed as a group id, and long.Parse
		/// throws on text that is not a number.
		/// </summary>
		private string GetKanbanTitleForShare(string roomId) {
			String title = "";
			if (roomId.Contains("-")) {
				long user1 = long.Parse(roomId.Split('-')[0]);
				long user2 = long.Parse(roomId.Split('-')[1]);
				long account = DataManager.GetInstance().GetAccountId();

				if (user1 == account) {
					title += DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
				} else {
					Contact c = DBManager.GetInstance().GetContactByUserId(user1);
					if (c == null) {
						return DataManager.GetInstance().GetKanbanTitle(roomId);
					}
					title = c.DisplayName!;
				}
				if (user2 == account) {
					title = title + "-" + DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
				} else {
					Contact c = DBManager.GetInstance().GetContactByUserId(user2);
					if (c == null) {
						return DataManager.GetInstance().GetKanbanTitle(roomId);
					}
					title = title + "-" + c.DisplayName!;
				}

			} else {
				GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(long.Parse(roomId));
				if (groupInfo != null) {
					title = groupInfo.GroupName!;
				}
			}
			// Falls back to the stored kanban title when neither a group name nor user names
			// produced any text.
			if (title.Length == 0) {
				title = DataManager.GetInstance().GetKanbanTitle(roomId);
			}
			return title;
		}

		/// <summary>
		/// Removes the card locally before the server call, matching ListCard200 by CardId and
		/// BoardCardList by reference, and never lets AmountOfCards drop below 0. On success it
		/// records logTime and sends an archive event. On status 31 it shows the permission dialog,
		/// on 311 the ban dialog, and otherwise the error code. After any failure it reloads the
		/// board from the server, which replaces the local removal.
		/// </summary>
		private void ArchiveCard(KanbanCardData kanbanCard) {
			if (CurrentKanbanData == null) return;
            DispatcherUtil.BeginInvoke(() => {
				foreach (var board in viewModel.KanbanBoardList!) {
					if (board.BoardId == kanbanCard.BoardId) {
						var findData = board.ListCard200.Where(x => x.CardId == kanbanCard.CardId).FirstOrDefault();
						if (findData != null) {
							board.ListCard200.Remove(findData);
						}
						board.BoardCardList!.Remove(kanbanCard);
						if(board.AmountOfCards > 0) {
							board.AmountOfCards--;
						}
						break;
					}
				}
			});
			AccountManager.GetInstance().KanbanPutCardArchive(
				data => {
					JsonObject jo = data as JsonObject;
					try {
						int status = int.Parse(jo["status"].ToString());
						if (status == 1) {
							DispatcherUtil.BeginInvoke(() => {
								// A missing logTime is stored and sent as 0.
								long logTime = jo["logTime"] == null ? 0 : (long)jo["logTime"];
								CurrentKanbanData.LastLogTime = logTime;
								MqttEvent.GetInstance().DispatchCardChangeBoardOrArchive(RoomId, kanbanCard.BoardId, kanbanCard.CardId, logTime, MqttEvent.MqttEventFrom.KanbanBoard, MqttEvent.MqttCardChangeType.Archive, null);
							});
						} else {
							DispatcherUtil.BeginInvoke(() => {
								if (status == 31) /// editPermission
								{
									ShowNoEditPermission(false);
								}
								else if (status == 311)
								{
									ShowCusBan();
								} 
								else 
								{
									ShowServiceErrorDialog("Error Code: " + status.ToString(), false);
								}
								errorCount = 0;
								GetKanbanData(RoomId, -1);
							});
						}
					} catch (Exception ex) {
						DispatcherUtil.BeginInvoke(() => {
							ShowServiceErrorDialog("데이터 에러", false);
							LogUtil.GetInstance().Debug(typeof(KanbanCardData), "ArchiveCard Error: " + ex.Message);
							errorCount = 0;
							GetKanbanData(RoomId, -1);
						});
					}

				},
				ee => {
					DispatcherUtil.BeginInvoke(() => {
						ShowServiceErrorDialog("데이터 에러", false);
						errorCount = 0;
						GetKanbanData(RoomId, -1);
					});
				},
				DataManager.GetInstance().GetAccountId(),
				DataManager.GetInstance().GetSetting(SettingKeys.Token),
				CurrentKanbanData.KanbanId,
				kanbanCard.CardId
			);
		}

		/// <summary>
		/// Clears BoardCardList and sets the count to 0 for the matching board; ListCard200 is not
		/// touched. A status of 1 then does nothing more: no event is sent and LastLogTime stays
		/// the same. Failures are handled and reloaded as in ArchiveCard.
		/// </summary>
		private void ArchiveAllCard(KanbanBoardData kanbanBoard) {
            if (CurrentKanbanData == null) return;
            DispatcherUtil.BeginInvoke(() => {
				foreach (var board in viewModel.KanbanBoardList!) {
					if (board.BoardId == kanbanBoard.BoardId) {
						board.BoardCardList.Clear();
						board.AmountOfCards = 0;
						break;
					}
				}
			});
			AccountManager.GetInstance().KanbanPutAllCardArchive(
				data => {
					JsonObject jo = data as JsonObject;
					try {
						int status = int.Parse(jo["status"].ToString());
						if (status == 1) {
						} else {
							DispatcherUtil.BeginInvoke(() => {
								if (status == 31) /// editPermission
								{
									ShowNoEditPermission(false);
								}
								else if (status == 311)
								{
									ShowCusBan();	
								} 
								else 
								{
									ShowServiceErrorDialog("Error Code: " + status.ToString(), false);
								}
								errorCount = 0;
								GetKanbanData(RoomId, -1);
							});
						}
					} catch (Exception) {
						DispatcherUtil.BeginInvoke(() => {
							ShowServiceErrorDialog("데이터 에러", false);
							errorCount = 0;
							GetKanbanData(RoomId, -1);
						});
					}

				},
				ee => {
					DispatcherUtil.BeginInvoke(() => {
						ShowServiceErrorDialog("데이터 에러", false);
						errorCount = 0;
						GetKanbanData(RoomId, -1);
					});
				},
				DataManager.GetInstance().GetAccountId(),
				DataManager.GetInstance().GetSetting(SettingKeys.Token),
				CurrentKanbanData.KanbanId,
				kanbanBoard.BoardId
			);
		}

		private void KanbanLog_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			// A ClickCount of 0 ends the handler here.
			if (e.ClickCount == 0) {
				//once event 처리
				return;
			}
            KanbanCardDetailData kanbanCardDetailData = ((Grid)sender).DataContext as KanbanCardDetailData;
            // Only log rows that refer to a card (LogCardId > 0) open a card window. Any exception
            // while opening it, including a null CurrentKanbanData, is swallowed.
            if (kanbanCardDetailData != null && kanbanCardDetailData.LogCardId > 0) {
                try {
                    KanbanCardWindow.GetInstance(kanbanCardDetailData.LogCardId).ShowKanbanCard(CurrentKanbanData.KanbanId, kanbanCardDetailData.LogCardId, RoomId, null, viewModel.RoomTitle, CurrentKanbanData);
                } catch (Exception) {
                }
            }
        }

		private void btnMinmun_MouseLeftButtonDown(object sender, RoutedEventArgs e) {
			this.WindowState = WindowState.Minimized;
		}

		private void btnMaxmum_MouseLeftButtonDown(object sender, RoutedEventArgs e) {
			// A Normal window maximizes; a Maximized or Minimized one returns to Normal.
			if (this.WindowState == WindowState.Normal) {
				this.WindowState = WindowState.Maximized;
			} else {
				this.WindowState = WindowState.Normal;
			}
		}

		private void Edit_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			// Viewers are blocked. Other users have the left press passed on to
			// Edit_ContextMenuOpening.
			if (viewModel.IsKanbanViewer) {
				e.Handled = true;
				return;
			}

			Edit_ContextMenuOpening(sender, e);
		}
	}
}
