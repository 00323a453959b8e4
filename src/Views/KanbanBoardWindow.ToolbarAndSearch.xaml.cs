/*
 * Manages the toolbar actions, list and card editing, and card search for the kanban board window.
 * Server calls go through AccountManager with a success callback and a failure callback. Those
 * callbacks run off the UI thread, so every UI change is sent back through
 * DispatcherUtil.BeginInvoke. The search and delete paths share the errorCount field: failures
 * count toward MAX_ERROR_COUNT, and a fresh GetKanbanData reload resets it to zero. Card search
 * loads the first OneTimeLoadLimit cards on the dispatcher and builds the rest on a thread-pool
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using LorraRex.Api.Account;
using LorraRex.Api.Account.Data;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using TalleraString = LorraRex.Util.ResourceKeys;
using CommonString = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views
{
    public partial class KanbanBoardWindow : Window
    {
        private void ShowDeleteListConfirmDialog(KanbanBoardData kanbanBoard)
        {
            // Asks the user to confirm deleting a list. The "delete for everyone" option is turned
            // off, and the dialog is centered on the owner found by DialogUtil.
            var dialog = new DeleteConfirmDialog()
            {
                Title = Application.Current.Resources[TalleraString.Common_Confirm].ToString(), 
                DialogMessage = Application.Current.Resources[TalleraString.Kanban_ConfirmDeleteListMessage].ToString(), 
                Button1Label = Application.Current.Resources[TalleraString.Common_Cancel].ToString(), 
                Button2Label = Application.Current.Resources[TalleraString.Kanban_Delete].ToString(), 
                EnableDeleteForEveryone = false, 
                IsDeleteForEveryone = false, 
                WindowStartupLocation = WindowStartupLocation.CenterOwner, 
                ResizeMode = ResizeMode.NoResize
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            // Deletes optimistically: the list leaves viewModel.KanbanBoardList first, and only
            // then is the server asked to delete the board. If the server refuses, the whole
            // kanban is reloaded so the removed list comes back.
            dialog.Button2Click = delegate 
            {
                DispatcherUtil.BeginInvoke(() => 
                {
                    viewModel.KanbanBoardList.Remove(kanbanBoard);
                    // Drag and drop is set up again on a thread-pool thread about 300 ms after the
                    // removal. Join on the current thread cannot finish early, so it only waits
                    // out its timeout, and the pause lets the list view update before the handlers
                    // are attached again.
                    ThreadPool.QueueUserWorkItem(o => 
                    {
                        Thread.CurrentThread.Join(300);
                        InitDragDropManager(viewModel.KanbanBoardList);
                    });
                }, 0);
                AccountManager.GetInstance().KanbanDeleteBoard(
                    data => 
                    {
                        var json = data as JsonObject;
                        try
                        {
                            var status = int.Parse(json[Constants.STATUS].ToString());
                            // Status 1 means success. The list is already gone from the UI, so
                            // nothing more needs to happen.
                            if (status == 1)
                            {
                            }
                            else
                            {
                                DispatcherUtil.BeginInvoke(() => 
                                {
	                                // Status 31 shows the no-edit-permission message and status
	                                // 311 shows the ban notice. Any other status shows a generic
	                                // error with the status number appended. All three cases end
	                                // by reloading the kanban.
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
	                                    ShowServiceErrorDialog(TalleraString.Common_Error + status.ToString());
                                    }

	                                //reget kanban data
	                                errorCount = 0;
	                                GetKanbanData(RoomId);
                                }, 0);
                            }
                        }
                        catch (Exception)
                        {
                            // A missing or non-numeric status field makes int.Parse throw. That
                            // case lands here and gets the same error dialog and reload as a
                            // failed status.
                            DispatcherUtil.BeginInvoke(() => 
                            {
                            ShowServiceErrorDialog(TalleraString.Common_Error);

                            //reget kanban data
                            errorCount = 0;
                            GetKanbanData(RoomId);
                            }, 0);
                        }
                    },
                    ee => 
                    {
                        // A transport failure is handled the same way as a bad response: show the
                        // error and reload the kanban to restore the list.
                        DispatcherUtil.BeginInvoke(() => 
                        {
                        ShowServiceErrorDialog(TalleraString.Common_Error);

                        //reget kanban data
                        errorCount = 0;
                        GetKanbanData(RoomId);
			            }, 0);
                    }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), CurrentKanbanData.KanbanId, kanbanBoard.BoardId);
            };
            dialog.ShowDialog();
        }

        private void editBoardTitleBox_PreviewTextInput(Object sender, TextCompositionEventArgs e)
        {
            var textBox = sender as TextBox;
            // The check uses the text already in the box, before the new character is added. A
            // title of 30 characters still accepts one more keystroke and reaches 31; after that,
            // every character is refused and the tip animation plays.
            if (textBox.Text.Length > 30)
            {
                e.Handled = true;
                //show tips (fixed 30 characters)
                viewModel.AlertMsg = Application.Current.Resources["Common_Limit20Char"].ToString();
                ((Storyboard)(FindResource("anime_tip_alert"))).Begin();
            }
        }

        private void KanbanBoardWindow_OnChangeLanguage()
        {
            // A language change closes the window by calling the close-button handler directly
            // with null sender and args.
            btnClose_MouseLeftButtonDown(null, null);
        }

        private void txtNewCardName_PreviewTextInput(Object sender, TextCompositionEventArgs e)
        {
            var kanbanBoard = (sender as TextBox).DataContext as KanbanBoardData;
            // The limit comes from the board the TextBox is bound to, so each list can have its
            // own card-name length limit.
            if ((sender as TextBox).Text.Length > kanbanBoard.NewCardNameLimit)
            {
                e.Handled = true;
                //show tips (fixed 30 characters)
                viewModel.AlertMsg = Application.Current.Resources["Common_Limit20Char"].ToString();
                ((Storyboard)(FindResource("anime_tip_alert"))).Begin();
                // The text is reset to the bound NewCardName and the caret moves back one place,
                // clamped at 0. For example, a caret at 5 ends up at 4, and a caret at 0 stays at
                // 0.
                var cursorPosition = (sender as TextBox).SelectionStart;
                (sender as TextBox).Text = kanbanBoard.NewCardName;
                (sender as TextBox).SelectionStart = cursorPosition > 0 ? cursorPosition - 1 : 0;
            }
        }

        /// <summary>
        /// Moves one card's worth of count from the source list to the destination list after a
        /// drag. For example, with from=5 holding 3 cards and dest=8 holding 0, the counts become 2
        /// and 1. The source count never drops below zero.
        /// </summary>
        private void RecountCardAmount(long from, long dest)
        {
            var count = 0;
            foreach (var kanbanBoard in CurrentKanbanData.Boards)
            {
                if (kanbanBoard.BoardId == from)
                {
                    if (kanbanBoard.AmountOfCards > 0)
                    {
                        kanbanBoard.AmountOfCards--;
                    }
                    count++;
                }
                else if (kanbanBoard.BoardId == dest)
                {
                    kanbanBoard.AmountOfCards++;
                    count++;
                }
                // The loop stops once both boards have been found. If from equals dest, only the
                // first branch matches, so count reaches 1 and the loop scans every board.
                if (count >= 2)
                {
                    break;
                }
            }
        }
        
        /// <summary>
        /// 1. Kanban Favorite
        /// </summary>
        private void Favorite_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentKanbanData == null) return;
            AccountManager.GetInstance().KanbanFavorite(
                data => 
                {
                    var json = data as JsonObject;
                    try
                    {
                        // The server receives the favorite value from before the toggle. Only a
                        // status of 1 flips the local state.
                        var status = int.Parse(json[Constants.STATUS].ToString());
                        if (status == 1)
                        {
                            if (CurrentKanbanData != null)
                            {
                                CurrentKanbanData.Favorite = !CurrentKanbanData.Favorite;
                            }
                            // viewModel.Favorite has not been updated yet at this point, so
                            // negating it gives the new favorite value that is broadcast to other
                            // listeners of the room.
                            MqttEvent.GetInstance().DispatchKanbanFavoriteChange(RoomId, !viewModel.Favorite, true);

                            DispatcherUtil.BeginInvoke(() => 
                            {
                                // The view model is synced from CurrentKanbanData on the UI
                                // thread, after the model itself has been toggled.
                                viewModel.Favorite = CurrentKanbanData.Favorite;
                            }, 0);
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(() => 
                            {
                                LogUtil.GetInstance().Debug(typeof(KanbanSimpleData), "api request fail, status " + status.ToString());
                                ShowServiceErrorDialog(TalleraString.Common_Error + status.ToString());
                            }, 0);
                        }
                    }
                    catch (Exception ex)
                    {
                        DispatcherUtil.BeginInvoke(() => 
                        {
                            LogUtil.GetInstance().Debug(typeof(KanbanSimpleData), "api request fail, exception "  + ex.Message);
                            ShowServiceErrorDialog(CommonString.Common_Error_Message_Default);
                        }, 0);
                    }
                },
                ee => 
                {
                    DispatcherUtil.BeginInvoke(() => 
                    {
                        LogUtil.GetInstance().Debug(typeof(KanbanSimpleData), "api request fail, exception " + ee.Message);
                        ShowServiceErrorDialog(CommonString.Common_Error_Message_Default);
                    }, 0);
                }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), 
                CurrentKanbanData.KanbanId, CurrentKanbanData.Favorite);
        }

        /// <summary>
        /// 2. Kanban Search
        /// </summary>
        private void Search_Click(object sender, RoutedEventArgs e)
        {
            // The button toggles the search panel. The text and focus below are set only when the
            // panel opens.
            viewModel.ShowSearchPanel = !viewModel.ShowSearchPanel;
            if (viewModel.ShowSearchPanel)
            {
                // The search text is restored only when the first saved search entry is a
                // KanbanSearchData of type 3. Otherwise the box starts empty.
                if (viewModel.SearchDataList != null && viewModel.SearchDataList.Count > 0 &&
                    viewModel.SearchDataList[0] is KanbanSearchData &&
                    (viewModel.SearchDataList[0] as KanbanSearchData).SearchDataType == 3)
                {
                    viewModel.SearchText = (viewModel.SearchDataList[0] as KanbanSearchData).DisplayText;
            	}
            	else
                {
                    viewModel.SearchText = "";
                }

                SetSearchSelected();

            	// Focus is given through the dispatcher so the panel is shown first. Selecting
            	// zero characters at the end puts the caret after the existing text.
            	DispatcherUtil.BeginInvoke(() => 
                {
                    textboxSearch.Focus();
                    textboxSearch.Select(textboxSearch.Text.Length, 0);
                }, 0);
            }
        }

        /// <summary>
        /// 3. Kanban Share
        /// </summary>
        private void Share_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentKanbanData == null) return;

            var kanbanId = CurrentKanbanData.KanbanId;

            //prepare data for show dialog
            //existing viewers
            List<string> idList = new List<string>();
            List<int> existViewerAuthList = new List<int>();
            foreach (var viewerData in CurrentKanbanData.ViewerDatas)
            {
                existViewerAuthList.Add(viewerData.EditAuth);
                idList.Add(viewerData.UserName);

                // A contact entry is made sure to exist for each current viewer, so the dialog can
                // show each viewer.
                GetOrCreateContact(viewerData.UserName, viewerData.UserId);
            }
            var contactNamesToBeExclude = new List<string>();
            // Members of the current room are collected so the dialog can leave them out as share
            // candidates.
            AddMembersFromRoomId(contactNamesToBeExclude, RoomId);

            ShowKanbanViewerDialog(kanbanId, idList, contactNamesToBeExclude, existViewerAuthList);
            
            //re-get kanban data
            errorCount = 0;
            // The kanban is reloaded after the dialog call so any change to the viewer list is
            // shown.
            GetKanbanData(RoomId);
        }

        private void ArchivedCards_Click(object sender, RoutedEventArgs e)
        {
            ShowArchivedCards();
        }

        /// <summary>
        /// 5. Kanban Background
        /// </summary>
        private void KanbanBackground_Click(object sender, RoutedEventArgs e)
        {
            // Boards without data, and users who are only viewers, cannot change the background.
            // The event is simply marked handled.
            if (CurrentKanbanData == null || viewModel.IsKanbanViewer)
            {
                //Not allow 
                e.Handled = true;
        	} else
                ShowSelectBackgroundDialog();
        }

        private void LeaveKanban_Click(Object sender, RoutedEventArgs e)
        {
            ShowConfirmLeaveKanbanDialog();
        }

        private void Activity_MouseLeftButtonDown(Object sender, MouseButtonEventArgs e)
        {
            if (CurrentKanbanData == null) return;
            // Only one activity window is kept. A second click brings the open window to the front
            // instead of making a new one.
            DispatcherUtil.BeginInvoke(() =>
            {
                if(activityWindow != null)
                {
                    activityWindow.Activate();
            	} else
                {
            		activityWindow = new KanbanActivityWindow(RoomId, viewModel.RoomTitle, CurrentKanbanData.KanbanId, CurrentKanbanData.ReadLogTime);
            		activityWindow.Owner = this;
            		// Clearing the field when the window closes lets the next click create a fresh
            		// window.
            		activityWindow.Closed += (s, args) => activityWindow = null;
            		activityWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            		activityWindow.Show();
				}
                
            }, 0);
        }

        private void CreateCard_Click(Object sender, RoutedEventArgs e)
        {
            //editbox setfocus not workable so for now use button to new Card
            var currentListBoard = (sender as Button).DataContext as KanbanBoardData;
            // Viewers and buttons with no list bound to them cannot create cards.
            if (currentListBoard == null || viewModel.IsKanbanViewer)
            {
                //Not allow 
                e.Handled = true;
        	}
            else 
            {
                //close per lastest new card editbox
                if (CurrentNewCardBoard != null)
                {
                    // Only one list at a time shows the new-card box. The list that had it before
                    // is reset before this one takes over.
                    CurrentNewCardBoard.EnabledEditStatus();
                }
                CurrentNewCardBoard = currentListBoard;

                TextBox editBoardTitleObj = null;
                // Goes through the list containers to find the one bound to this board. Then it
                // looks up the txtNewCardName box inside that container's data template, so the
                // box can get focus.
                for (int j = 0; j < listBoard.Items.Count; j++)
                {
                    ListViewItem currentListView = listBoard.ItemContainerGenerator.ContainerFromIndex(j) as ListViewItem;
                    if(currentListView.DataContext == CurrentNewCardBoard)
                    {
                        ContentPresenter templatedParent = FindVisualChild<ContentPresenter>(currentListView);

                        DataTemplate lvItemTemplate = templatedParent.ContentTemplate;
                        editBoardTitleObj = (TextBox)lvItemTemplate.FindName("txtNewCardName", templatedParent);
                        break;
                    }
                }

                // IsCreateCard is set even if no TextBox was found, so the input area can appear
                // through binding.
                currentListBoard.IsCreateCard = true;
                if (editBoardTitleObj != null)
                {
                    // The box is stored as MouseDownObj, gets focus both logically and from the
                    // keyboard, and its caret is placed after any existing text.
                    MouseDownObj = editBoardTitleObj;
                    (MouseDownObj as TextBox).Focus();
                    System.Windows.Input.Keyboard.Focus(MouseDownObj as UIElement);
                    editBoardTitleObj.Select(editBoardTitleObj.Text.Length, 0);
                }
			}
        }

        /// <summary>
        /// Loads one list's cards through the server-side filter, starting after afterPosition.
        /// When the server returns a failure status or an exception, it retries itself until
        /// errorCount reaches MAX_ERROR_COUNT.
        /// </summary>
        private void Search(KanbanData kanbanData, KanbanBoardData board, double afterPosition)
        {
            var assignedIdList = new JsonArray();
            var tagIdList = new JsonArray();
            var filterDueDate = "";
            foreach (var searchString in FilterList)
            {
                // Each filter string holds its type digit at index 0, and its value starts at
                // index 2, so index 1 is skipped. Type 1 is a tag id, type 2 is an assignee, and
                // type 3 is a due-date filter. Unknown types, and digits that do not parse (which
                // become -1), are ignored.
                var searchType = CommonUtil.ParseToInt(searchString.Substring(0, 1), -1);
                var searchContent = searchString.Substring(2);
                switch (searchType)
                {
                    case 1:
                        tagIdList.Add(CommonUtil.ParseToInt(searchContent, 0));
                        break;
                    case 2:
                        assignedIdList.Add(searchContent);
                        break;
                    case 3:
                        // Only one due-date filter is sent. If there are several type-3 entries,
                        // the last one wins.
                        filterDueDate = searchContent;
                        break;
                }
            }

            AccountManager.GetInstance().SearchKanbanCard(data => 
            {
                // The response is dropped if the window has moved to another kanban, or cleared
                // it, while the request was running.
                if (CurrentKanbanData != null && CurrentKanbanData.KanbanId == kanbanData.KanbanId)
                {
                    //not deleted yet
                
                    var json = data as JsonObject;
                    try
                    {
                        var status = int.Parse(json[Constants.STATUS].ToString());
                        if (status == 1)
                        {
                            var boardCardArray = json[Constants.KEY_INFO] as JsonArray;
                            DispatcherUtil.BeginInvoke(() => 
                            {
                                if (board.BoardCardList == null)
                                {
                                    board.BoardCardList = new ObservableCollection<KanbanCardData>();
                                }
                                board.BoardCardList.Clear();
                                board.ListCard200.Clear();
                                var buffer = new ObservableCollection<KanbanCardData>();
                                // Only the first OneTimeLoadLimit cards are built here. For
                                // example, with a limit of 50 and 120 cards, cards 0 to 49 go into
                                // BoardCardList and also into ListCard200. LoadListCard200 then
                                // adds cards 50 to 119 in the background.
                                for (var i = 0; i < boardCardArray.Count; i++)
                                {
                                    if (i >= OneTimeLoadLimit)
                                    {
                                        ThreadPool.QueueUserWorkItem(o => LoadListCard200(board, boardCardArray));
                                        break;
                                    }

                                    var card = new KanbanCardData(RoomId, boardCardArray[i] as JsonObject);
                                    card.BoardId = board.BoardId;
                                    card.BoardPosition = board.Position;
                                    // ListCard200 is filled only when the result is larger than
                                    // the limit. For smaller results it stays empty after the
                                    // Clear above.
                                    if (boardCardArray.Count > OneTimeLoadLimit)
                                    {
                                        board.ListCard200.Add(card);
                                    }

                                    if (i < OneTimeLoadLimit)
                                    {
                                        buffer.Add(card);
                                    }
                                }
                                
                                // BoardCardList is swapped for the new collection in one step
                                // instead of being filled item by item. An empty result keeps the
                                // cleared list.
                                if (buffer.Count > 0)
                                {
                                    board.BoardCardList = buffer;
                                }

                                if (json[Constants.KEY_TOTAL_AMOUNT] != null)
                                {
                                    // The server's total count is used when present, so
                                    // AmountOfCards can be higher than the number of cards loaded.
                                    board.AmountOfCards = int.Parse(json[Constants.KEY_TOTAL_AMOUNT].ToString());
                                }

                                // Marks this list as loaded and lets CheckKanbanCardFinish check
                                // the kanban as a whole.
                                board.HasLoadCards = true;
                                CheckKanbanCardFinish(kanbanData);
                            }, 0);
                        } else if (status == 31)
                        {
                    		DispatcherUtil.BeginInvoke(() => 
                            {
                    			ShowNoEditPermission(true);
                    		}, 0);
                    	}
                        else
                        {
                            // errorCount is shared with the other loads. Once it reaches
                            // MAX_ERROR_COUNT an error dialog is shown and retrying stops.
                            errorCount++;
                            if (errorCount >= MAX_ERROR_COUNT)
                            {
                                DispatcherUtil.BeginInvoke(() => 
                                {
                                ShowServiceErrorDialog(TalleraString.Common_Error + status.ToString(), true);
                                }, 0);

                                return;
                        	}
                        	//Retry to load list card 
			                ThreadPool.QueueUserWorkItem(o => 
                            {
			                    // Retries run on a thread-pool thread after a one-second pause,
			                    // using the same arguments.
			                    Thread.CurrentThread.Join(1000);
			                    Search(kanbanData, board, afterPosition);
                            });
                        }
                    }
                    catch (Exception e)
                    { 
                        errorCount++;
                        if (errorCount >= MAX_ERROR_COUNT)
                        {
                            DispatcherUtil.BeginInvoke(() => 
                            {
                            ShowServiceErrorDialog(TalleraString.Common_Error, true);
                            }, 0);

                            return;
                        	}
                        	//Retry to load list card 
			                ThreadPool.QueueUserWorkItem(o => 
                            {
                                LogUtil.GetInstance().Error(typeof(KanbanBoardWindow), string.Format("Search failed {0}, kanbanId = {1}, boardId = {2}", e.Message, kanbanData.KanbanId, board.BoardId));
			                    Thread.CurrentThread.Join(1000);
			                    Search(kanbanData, board, afterPosition);
                            });
                    }
                }
            }, 
            ee => 
            {
                // Connection failures use the same counter but wait two seconds before retrying.
                errorCount++;
                if (errorCount >= MAX_ERROR_COUNT)
                {
                    DispatcherUtil.BeginInvoke(() => 
                    {
                        ShowServiceErrorDialog(TalleraString.Common_Error, true);
                    }, 0);

                    return;
                }
                //Connection failed Retry to load list card 
                ThreadPool.QueueUserWorkItem(o => 
                {
                    LogUtil.GetInstance().Error(typeof(KanbanBoardWindow), string.Format("Search failed {0}, kanbanId = {1}, boardId = {2}", ee.Message, kanbanData.KanbanId, board.BoardId));
                    Thread.CurrentThread.Join(2000);
                    Search(kanbanData, board, afterPosition);
                });
            },
            DataManager.GetInstance().GetAccount(), kanbanData.KanbanId, board.BoardId, afterPosition, 
            viewModel.FilterMode == KanbanBoardViewModel.EnumFilterMode.Union ? FILTER_MODE_OR : FILTER_MODE_AND,
            filterDueDate, assignedIdList, tagIdList);
        }

        /// <summary>
        /// Builds the cards past OneTimeLoadLimit on the calling thread. It is only reached when
        /// the array is longer than the limit, so the starting capacity is positive.
        /// </summary>
        private void LoadListCard200(KanbanBoardData board, JsonArray boardCardArray)
        {
            var buffer = new List<KanbanCardData>(boardCardArray.Count - OneTimeLoadLimit);
            for (var j = OneTimeLoadLimit; j < boardCardArray.Count; j++)
            {
                var card = new KanbanCardData(RoomId, boardCardArray[j] as JsonObject);
                card.BoardId = board.BoardId;
                card.BoardPosition = board.Position;
                buffer.Add(card);
            }

            //Use Dispatcher to avoid InvalidOperationException: Collection was modified; enumeration operation may not execute
            DispatcherUtil.BeginInvoke(() => 
            {
                // The built cards are appended to ListCard200 in one dispatcher call, after the
                // first-page cards already added by Search.
                foreach(var card in buffer)
                {
                    board.ListCard200.Add(card);
                }
            }, 0);
        }
        
        private void FilterMode_MouseLeftButtonUp(Object sender, MouseButtonEventArgs e)
        {
            var buttonObj = e.Source as FrameworkElement;
            // A new menu is built each time and set as the clicked element's context menu, which
            // then opens at once.
            buttonObj.ContextMenu = BuildFilterModeMenu();
            buttonObj.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Each menu item sets both the label and the FilterMode enum. The enum decides whether
        /// Search asks the server to combine the filters with OR or AND.
        /// </summary>
        private ContextMenu BuildFilterModeMenu()
        {
			var menu = new ContextMenu();
            MenuItem menuItem = new MenuItem();
            menuItem.Header = Application.Current.Resources["Kanban_Union"].ToString();
            menuItem.Click += delegate(object sender, RoutedEventArgs e)
            {
                viewModel.StrFilterMode = Application.Current.Resources["Kanban_Union"].ToString();
                viewModel.FilterMode = KanbanBoardViewModel.EnumFilterMode.Union;
            };
            menu.Items.Add(menuItem);
            menuItem = new MenuItem();
            menuItem.Header = Application.Current.Resources["Kanban_Intersect"].ToString();
            menuItem.Click += delegate(object sender, RoutedEventArgs e)
            {
                // The menuItem variable refers to the second item by the time this runs, so its
                // header is the intersect label.
                viewModel.StrFilterMode = menuItem.Header.ToString();
                viewModel.FilterMode = KanbanBoardViewModel.EnumFilterMode.Intersect;
            };
            menu.Items.Add(menuItem);
			return menu;
		}
		
        private void btnFilterMode_Click(Object sender, RoutedEventArgs e)
        {
            var buttonObj = e.Source as FrameworkElement;
            // Does the same as the mouse-up handler, for the button's Click event.
            buttonObj.ContextMenu = BuildFilterModeMenu();
            buttonObj.ContextMenu.IsOpen = true;
		}
    }
}
