/*
 * Builds the right-click menu for one list (board) on the kanban window and carries out what its
 * items choose: sorting the list's cards, moving or archiving all of them, renaming and deleting
 * the list. Edit_ContextMenuOpening first checks that the clicked list is still in
 * viewModel.KanbanBoardList, then BuildMenu creates a fresh menu whose click handlers capture that
 * list. The sort and move actions go through AccountManager with success and failure callbacks,
 * and UI updates and dialogs in those callbacks are handed to DispatcherUtil.BeginInvoke. Status 1
 * means success, 31 and 311 get their own dialogs, and other results end in a service error
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using LorraRex.Api.Account;
using LorraRex.Util;
using LorraRex.ViewModel;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Point = System.Windows.Point;
using System.Collections.ObjectModel;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;

namespace LorraRex.Views
{
    /// <summary>
    ///     KanbanBoardWindow.xaml 的互動邏輯
    /// </summary>
    public partial class KanbanBoardWindow : Window
    {
        /// <summary>
        /// Replaces the default context menu with one built for the list whose icon was clicked. It
        /// walks up the visual tree from OriginalSource until it finds a ListViewItem, reading the
        /// list from the sender Image's DataContext. Any exception on the way goes to the same
        /// error-and-reload path as a list that is no longer present.
        /// </summary>
        private void Edit_ContextMenuOpening(object sender, RoutedEventArgs e)
        {
            try
            {
                var control = e.Source as FrameworkElement;
           
                var frameworkElement = (DependencyObject)e.OriginalSource;
                while (frameworkElement != null && !(frameworkElement is ListViewItem))
                {
                    frameworkElement = VisualTreeHelper.GetParent(frameworkElement);
                }

                // No ListViewItem above the click: return without setting Handled, so no custom
                // menu is built.
                if (frameworkElement == null)
                {
                    return;
                }
                KanbanBoardData kanban = (((FrameworkElement)sender as Image).DataContext as KanbanBoardData);
                // Linear scan by BoardId with no early exit, so the flag is set once any entry
                // matches and later matches leave it true.
                bool IsInList = false;
                foreach(KanbanBoardData k in viewModel.KanbanBoardList)
                {
                    if(k.BoardId == kanban.BoardId)
                        IsInList = true;
                }

                // The list has disappeared from the view model, so show the generic error, reset
                // errorCount and reload the whole kanban with GetKanbanData(RoomId, -1) instead of
                // opening a menu for stale data.
                if(!IsInList)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        ShowServiceErrorDialog("Error_11", false);
                        errorCount = 0;
                        GetKanbanData(RoomId, -1);
                    });
                    return;
                }
                // Marking the event handled stops the default menu from opening, because the menu
                // is opened by hand below.
                e.Handled = true;
                
                // A new menu is assigned on every opening, so its handlers always capture the list
                // that was clicked this time.
                control.ContextMenu = BuildMenu(kanban);
                control.ContextMenu.IsOpen = true;
            }
            catch (Exception _)
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    ShowServiceErrorDialog("Error_11", false);
                    errorCount = 0;
                    GetKanbanData(RoomId, -1);
                });
            }
        }

        /// <summary>
        /// Creates the list's menu: Modify, a Sort submenu, a separator, Move all, Archive all and
        /// Delete. Sort, Move all and Archive all are only enabled when the list has at least one
        /// card, and a null BoardCardList counts as empty. Every handler closes over the kanban
        /// argument.
        /// </summary>
        private ContextMenu BuildMenu(KanbanBoardData kanban)
        {
            ContextMenu menu = new ContextMenu();

            //修改看板
            MenuItem modifyItem = new MenuItem();
            modifyItem.Click += (sender, e) =>
            {
                EditTitle_Click(kanban);
            };
            modifyItem.Header = Application.Current.Resources["Modify"].ToString();
            menu.Items.Add(modifyItem);

            MenuItem sortItem = new MenuItem();
            sortItem.Header = Application.Current.Resources["SortArrangingRule"].ToString();
            // The sort codes sent to KanbanSort are 2 for created time, 1 for updated time, 4 for
            // postponed and 3 for expiry date. Each handler reads CurrentKanbanData when clicked,
            // not when the menu is built, and does nothing if it is null.
            if (kanban.BoardCardList != null && kanban.BoardCardList.Count > 0)
            {
                MenuItem sortByCreatedItem = new MenuItem();
                sortByCreatedItem.Click += (sender, e) =>
                {
                    if (CurrentKanbanData != null)
                    {
                        KanbanSort(CurrentKanbanData.KanbanId, kanban, 2);
                    }
                };
                sortByCreatedItem.Header = Application.Current.Resources["SortByCreatedTime"].ToString();
                sortItem.Items.Add(sortByCreatedItem);

                MenuItem sortByUpdatedItem = new MenuItem();
                sortByUpdatedItem.Click += (sender, e) =>
                {
                    if (CurrentKanbanData != null)
                    {
                        KanbanSort(CurrentKanbanData.KanbanId, kanban, 1);
                    }
                };
                sortByUpdatedItem.Header = Application.Current.Resources["SortByUpdatedTime"].ToString();
                sortItem.Items.Add(sortByUpdatedItem);

                MenuItem sortByPostponedItem = new MenuItem();
                sortByPostponedItem.Click += (sender, e) =>
                {
                    if (CurrentKanbanData != null)
                    {
                        KanbanSort(CurrentKanbanData.KanbanId, kanban, 4);
                    }
                };
                sortByPostponedItem.Header = Application.Current.Resources["SortByPostponed"].ToString();
                sortItem.Items.Add(sortByPostponedItem);

                MenuItem sortByExpiryItem = new MenuItem();
                sortByExpiryItem.Click += (sender, e) =>
                {
                    if (CurrentKanbanData != null)
                    {
                        KanbanSort(CurrentKanbanData.KanbanId, kanban, 3);
                    }
                };
                sortByExpiryItem.Header = Application.Current.Resources["SortByExpiryDate"].ToString();
                sortItem.Items.Add(sortByExpiryItem);
            }
            else
            {
                // With no cards the Sort entry stays visible but disabled and has no sub-items.
                sortItem.IsEnabled = false;
            }
            menu.Items.Add(sortItem);

           
            menu.Items.Add(new Separator());

            MenuItem moveAllItem = new MenuItem();
            moveAllItem.Header = Application.Current.Resources["MoveAllCards"].ToString();
            if (kanban.BoardCardList != null && kanban.BoardCardList.Count > 0)
            {
                moveAllItem.Click += (sender, e) =>
                {
                    // Builds two parallel lists with matching indices: the titles shown in the
                    // dialog and the ids used for the move. BoardId 0 and the source list are
                    // skipped. Example: boards with ids 0, 5, 7 and 9 and a source of 7 give
                    // titles for 5 and 9 and ids [5, 9].
                    ObservableCollection<string> boardTitles = new ObservableCollection<string>();
                    List<long> boardIdList = new List<long>();
                    for (int i = 0; i < CurrentKanbanData.Boards.Count; ++i)
                    {
                        if ((CurrentKanbanData.Boards[i].BoardId != 0) && (CurrentKanbanData.Boards[i].BoardId != kanban.BoardId))
                        {
                            boardTitles.Add(CurrentKanbanData.Boards[i].Title);
                            boardIdList.Add(CurrentKanbanData.Boards[i].BoardId);
                        }
                    }
                    var customDialog = new SelectItemDialog
                    {
                        DialogMessage = "",
                        Button1Label = Application.Current.Resources["Confirm"].ToString(),
                        Button2Label = Application.Current.Resources["Cancel"].ToString(),
                        Title = Application.Current.Resources["DuplicatorMyKanban"].ToString(),
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        ListSelectedItem = boardTitles,
                        ResizeMode = ResizeMode.NoResize
                    };
                    customDialog.Owner = this;
                    customDialog.SetBtnStyle(0, 2);
                    // The dialog's SelectedIndex is used directly as an index into boardIdList, so
                    // the dialog must keep the order of boardTitles. In the example above, index 1
                    // moves the cards to list 9.
                    customDialog.Button2Click = (obj, ex) =>
                    {
                        MoveAllCardsTo(kanban, boardIdList[customDialog.SelectedIndex]);
                    };

                    customDialog.ShowDialog();
                };
            }
            else
            {
                moveAllItem.IsEnabled = false;
            }
            menu.Items.Add(moveAllItem);

            MenuItem archiveAllItem = new MenuItem();
            archiveAllItem.Header = Application.Current.Resources["ArchiveAllCards"].ToString();
            if (kanban.BoardCardList != null && kanban.BoardCardList.Count > 0)
            {
                archiveAllItem.Click += (sender, e) =>
                {
                    ShowConfirmArchiveAllCardsDialog(kanban);
                };
            }
            else
            {
                archiveAllItem.IsEnabled = false;
            }
            menu.Items.Add(archiveAllItem);

            MenuItem deleteItem = new MenuItem();
            deleteItem.Click += (sender, e) =>
            {
                ShowDeleteListConfirmDialog(kanban);
            };
            deleteItem.Header = Application.Current.Resources["Delete"].ToString();
            // The Delete entry takes its text colour from the ColorGradeError brush resource. It
            // stays enabled even when the list is empty.
            deleteItem.Foreground = (Brush)Application.Current.Resources["ColorGradeError"];
            menu.Items.Add(deleteItem);

            return menu;
        }

        /// <summary>
        /// Sends the sort request for one list with the account id, token, kanban id, BoardId and
        /// sort code. On status 1 it reloads the list's cards through RefreshKanbanCards, which is
        /// called straight from the callback rather than through the dispatcher.
        /// </summary>
        private void KanbanSort(long kanbanId, KanbanBoardData kanban, int sortBy)
        {
            AccountManager.GetInstance().KanbanSort(
                (object data) => {
                    JsonObject jo = data as JsonObject;
                    try
                    {
                        // A missing or non-numeric status throws here and ends in the Error_11
                        // dialog in the catch below.
                        int status = int.Parse(jo["status"].ToString());
                        if (status == 1)
                        {
                            RefreshKanbanCards(kanbanId, kanban);
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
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
                                    // Any other status picks the error text by key, so status 5
                                    // looks up "Error_5".
                                    ShowServiceErrorDialog("Error_" + status.ToString(), false);
                                }
                            }); ;
                        }
                    }
                    catch (Exception _)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            ShowServiceErrorDialog("Error_11", false);
                        }); ;
                    }
                },
                (Exception e) => {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        ShowServiceErrorDialog("Error_11", false);
                    }); ;
                }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), kanbanId, kanban.BoardId, sortBy
            );
        }
        /// <summary>
        /// Asks the server to move every card of sourceBoard to targetBoardId. The request uses
        /// CurrentKanbanData.KanbanId as read when the call is made.
        /// </summary>
        private void MoveAllCardsTo(KanbanBoardData sourceBoard, long targetBoardId)
        {
            AccountManager.GetInstance().MoveAllCardsTo(
                (object data) => {
                    var _ = data as JsonObject;
                    try
                    {
                        var status = int.Parse(_["status"].ToString());
                        if (status == 1)
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                // On success only the target list is fetched again. The source
                                // list is emptied locally: both card collections are cleared and
                                // the count set to 0, with no reload, which matches the server
                                // having moved all of its cards.
                                RefresgSingleBoardCard(CurrentKanbanData.KanbanId, targetBoardId, 0);
                                sourceBoard.BoardCardList.Clear();
                                sourceBoard.ListCard200.Clear();
                                sourceBoard.AmountOfCards = 0;
                            });
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                if (status == 31)
                                {
                                    ShowNoEditPermission();
                                }else if (status == 311)
                                {
                                    ShowCusBan();
                                }
                                else
                                {
                                    ShowServiceErrorDialog("Error_11" + status.ToString(), false);
                                    // Non-success statuses other than 31 and 311 are also written
                                    // to the log with the status, as well as shown in a dialog.
                                    LogUtil.GetInstance().Error(typeof(KanbanBoardData), "Error_" + status.ToString());
                                }
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            ShowServiceErrorDialog("Error_11", false);
                            // The log entry for a parse failure also carries the exception, the
                            // kanban id and both list ids.
                            LogUtil.GetInstance().Error(typeof(KanbanBoardData), (string.Format("ErrorLog_39", e.Message, e.StackTrace, CurrentKanbanData.KanbanId, sourceBoard.BoardId, targetBoardId)));
                        });
                    }
                   
                },
                (Exception e) => {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        ShowServiceErrorDialog("Error_11", false);
                        LogUtil.GetInstance().Error(typeof(KanbanBoardData), (string.Format("ErrorLog_39", e.Message, e.StackTrace, CurrentKanbanData.KanbanId, sourceBoard.BoardId, targetBoardId)));
                    });
                }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), CurrentKanbanData.KanbanId, sourceBoard.BoardId, targetBoardId
            );
        }

        private void RefreshKanbanCards(long kanbanId, KanbanBoardData kanban)
        {
            JsonArray tagIdList = new JsonArray();
            JsonArray peopleIdList = new JsonArray();
            string title = "";
            foreach (var item in FilterList)
            {
                // A first character that does not parse gives -1 and matches no branch, so that
                // entry is ignored.
                int type = CommonUtil.ParseToInt(item.Substring(0, 1), -1);
                string id = item.Substring(2);
                if (type == 3)
                {
                    // Only one title is kept: if several type 3 entries exist, the last one wins.
                    title = id;
                }
                else if (type == 1)
                {
                    // Tag ids are sent as integers, and an id that does not parse becomes 0.
                    // People ids stay strings.
                    tagIdList.Add(CommonUtil.ParseToInt(id, 0));
                }
                else if (type == 2)
                {
                    peopleIdList.Add(id);
                }
            }
            // A Union filter mode in the view model maps to FILTER_MODE_OR and any other mode to
            // FILTER_MODE_AND. The 0 passed after the BoardId is part of the search request.
            AccountManager.GetInstance().SearchKanbanCard(
                data => OnRefreshKanbanCardsSuccess(data, kanbanId, kanban),
                e => OnRefreshKanbanCardsFail(e, kanbanId, kanban),
                DataManager.GetInstance().GetAccount(),
                kanbanId, kanban.BoardId, 0, viewModel.FilterMode == KanbanBoardViewModel.EnumFilterMode.Union ? FILTER_MODE_OR : FILTER_MODE_AND,
                title, peopleIdList, tagIdList
            );
        }
        /// <summary>
        /// Modal confirmation before archiving every card of the list. Only Button2Click is wired,
        /// and it calls ArchiveAllCard. Setting Owner to this window is what lets CenterOwner place
        /// the dialog over it.
        /// </summary>
        private void ShowConfirmArchiveAllCardsDialog(KanbanBoardData kanbanBoard)
        {
            var customDialog = new CustomDialog
            {
                WindowTitle = Application.Current.Resources["ArchiveAllCards"].ToString(),
                DialogMessage = Application.Current.Resources["DialogMessage_4"].ToString(),
                Button1Label = Application.Current.Resources["Cancel"].ToString(),
                Button2Label = Application.Current.Resources["Enable"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            customDialog.Owner = this;
            customDialog.Button2Click = (obj, e) =>
            {
                ArchiveAllCard(kanbanBoard);
            };

            customDialog.ShowDialog();
        }
        /// <summary>
        /// Starts editing a list title from its icon. A null DataContext or a viewer-only user just
        /// marks the click handled, so nothing else reacts to it.
        /// </summary>
        private void NewBoard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            KanbanBoardData kanban = (((FrameworkElement)sender as Image).DataContext as KanbanBoardData);
            if (kanban == null || viewModel.IsKanbanViewer)
            {
                e.Handled = true;
                return;
            }
            NewBoard(kanban);
        }
        /// <summary>
        /// Finds the ListViewItem whose DataContext is this exact list object (reference
        /// comparison), then gets the EditTitleTextBox out of its data template through the item's
        /// ContentPresenter. The loop stops at the first match.
        /// </summary>
        private void NewBoard(KanbanBoardData kanbanBoardData)
        {
            for (var i = 0; i < listBoard.Items.Count; i++)
            {
                var item = listBoard.ItemContainerGenerator.ContainerFromIndex(i) as ListViewItem;
                if(item.DataContext == kanbanBoardData)
                {
                    var myContentPresenter = FindVisualChild<ContentPresenter>(item);
                    DataTemplate myDataTemplate = myContentPresenter.ContentTemplate;
                    TextBox textBox = (TextBox)myDataTemplate.FindName("EditTitleTextBox", myContentPresenter);
                    // Before switching, the list currently being edited gets EnabledEditStatus, so
                    // only the list recorded in CurrentNewCardBoard is marked as being edited.
                    if (CurrentNewCardBoard != null)
                    {
                        CurrentNewCardBoard.EnabledEditStatus();
                    }
                    kanbanBoardData.IsEditingTitle = true;
                    CurrentNewCardBoard = kanbanBoardData;

                    // The focus call goes through DispatcherUtil.BeginInvoke instead of running
                    // inline, so it happens after IsEditingTitle and CurrentNewCardBoard have been
                    // updated in this call.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        textBox.Focus();
                    });
                    break;
                }
            }
        }
    }
}
