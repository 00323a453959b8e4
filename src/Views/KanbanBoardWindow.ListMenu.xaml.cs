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

                if (frameworkElement == null)
                {
                    return;
                }
                KanbanBoardData kanban = (((FrameworkElement)sender as Image).DataContext as KanbanBoardData);
                bool IsInList = false;
                foreach(KanbanBoardData k in viewModel.KanbanBoardList)
                {
                    if(k.BoardId == kanban.BoardId)
                        IsInList = true;
                }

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
                e.Handled = true;
                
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

        private ContextMenu BuildMenu(KanbanBoardData kanban)
        {
            ContextMenu menu = new ContextMenu();

            //修改看板
            MenuItem item1 = new MenuItem();
            item1.Click += (sender, e) =>
            {
                EditTitle_Click(kanban);
            };
            item1.Header = Application.Current.Resources["Modify"].ToString();
            menu.Items.Add(item1);

            MenuItem item2 = new MenuItem();
            item2.Header = Application.Current.Resources["SortArrangingRule"].ToString();
            if (kanban.BoardCardList != null && kanban.BoardCardList.Count > 0)
            {
                MenuItem cSubmenuItem1 = new MenuItem();
                cSubmenuItem1.Click += (sender, e) =>
                {
                    if (CurrentKanbanData != null)
                    {
                        KanbanSort(CurrentKanbanData.KanbanId, kanban, 2);
                    }
                };
                cSubmenuItem1.Header = Application.Current.Resources["SortByCreatedTime"].ToString();
                item2.Items.Add(cSubmenuItem1);

                MenuItem cSubmenuItem2 = new MenuItem();
                cSubmenuItem2.Click += (sender, e) =>
                {
                    if (CurrentKanbanData != null)
                    {
                        KanbanSort(CurrentKanbanData.KanbanId, kanban, 1);
                    }
                };
                cSubmenuItem2.Header = Application.Current.Resources["SortByUpdatedTime"].ToString();
                item2.Items.Add(cSubmenuItem2);

                MenuItem cSubmenuItem3 = new MenuItem();
                cSubmenuItem3.Click += (sender, e) =>
                {
                    if (CurrentKanbanData != null)
                    {
                        KanbanSort(CurrentKanbanData.KanbanId, kanban, 4);
                    }
                };
                cSubmenuItem3.Header = Application.Current.Resources["SortByPostponed"].ToString();
                item2.Items.Add(cSubmenuItem3);

                MenuItem cSubmenuItem4 = new MenuItem();
                cSubmenuItem4.Click += (sender, e) =>
                {
                    if (CurrentKanbanData != null)
                    {
                        KanbanSort(CurrentKanbanData.KanbanId, kanban, 3);
                    }
                };
                cSubmenuItem4.Header = Application.Current.Resources["SortByExpiryDate"].ToString();
                item2.Items.Add(cSubmenuItem4);
            }
            else
            {
                item2.IsEnabled = false;
            }
            menu.Items.Add(item2);

           
            menu.Items.Add(new Separator());

            MenuItem item3 = new MenuItem();
            item3.Header = Application.Current.Resources["MoveAllCards"].ToString();
            if (kanban.BoardCardList != null && kanban.BoardCardList.Count > 0)
            {
                item3.Click += (sender, e) =>
                {
                    ObservableCollection<string> cvml = new ObservableCollection<string>();
                    List<long> boardIdList = new List<long>();
                    for (int i = 0; i < CurrentKanbanData.Boards.Count; ++i)
                    {
                        if ((CurrentKanbanData.Boards[i].BoardId != 0) && (CurrentKanbanData.Boards[i].BoardId != kanban.BoardId))
                        {
                            cvml.Add(CurrentKanbanData.Boards[i].Title);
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
                        ListSelectedItem = cvml,
                        ResizeMode = ResizeMode.NoResize
                    };
                    customDialog.Owner = this;
                    customDialog.SetBtnStyle(0, 2);
                    customDialog.Button2Click = (obj, ex) =>
                    {
                        MoveAllCardsTo(kanban, boardIdList[customDialog.SelectedIndex]);
                    };

                    customDialog.ShowDialog();
                };
            }
            else
            {
                item3.IsEnabled = false;
            }
            menu.Items.Add(item3);

            MenuItem item4 = new MenuItem();
            item4.Header = Application.Current.Resources["ArchiveAllCards"].ToString();
            if (kanban.BoardCardList != null && kanban.BoardCardList.Count > 0)
            {
                item4.Click += (sender, e) =>
                {
                    ShowConfirmArchiveAllCardsDialog(kanban);
                };
            }
            else
            {
                item4.IsEnabled = false;
            }
            menu.Items.Add(item4);

            MenuItem item5 = new MenuItem();
            item5.Click += (sender, e) =>
            {
                ShowDeleteListConfirmDialog(kanban);
            };
            item5.Header = Application.Current.Resources["Delete"].ToString();
            item5.Foreground = (Brush)Application.Current.Resources["ColorGradeError"];
            menu.Items.Add(item5);

            return menu;
        }

        private void KanbanSort(long kanbanId, KanbanBoardData kanban, int sortBy)
        {
            AccountManager.GetInstance().KanbanSort(
                (object data) => {
                    JsonObject jo = data as JsonObject;
                    try
                    {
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
                int type = CommonUtil.ParseToInt(item.Substring(0, 1), -1);
                string id = item.Substring(2);
                if (type == 3)
                {
                    title = id;
                }
                else if (type == 1)
                {
                    tagIdList.Add(CommonUtil.ParseToInt(id, 0));
                }
                else if (type == 2)
                {
                    peopleIdList.Add(id);
                }
            }
            AccountManager.GetInstance().SearchKanbanCard(
                data => OnRefreshKanbanCardsSuccess(data, kanbanId, kanban),
                e => OnRefreshKanbanCardsFail(e, kanbanId, kanban),
                DataManager.GetInstance().GetAccount(),
                kanbanId, kanban.BoardId, 0, viewModel.FilterMode == KanbanBoardViewModel.EnumFilterMode.Union ? FILTER_MODE_OR : FILTER_MODE_AND,
                title, peopleIdList, tagIdList
            );
        }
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
                    if (CurrentNewCardBoard != null)
                    {
                        CurrentNewCardBoard.EnabledEditStatus();
                    }
                    kanbanBoardData.IsEditingTitle = true;
                    CurrentNewCardBoard = kanbanBoardData;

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
