/*
 * Handles input in the card detail window: cover editing, the content text box, checklist title
 * editing, checklist drag-and-drop reordering, the board-move menu for attachments, the delegate
 * popups and card copying. Most handlers first return early when viewModel.Auth is below 2, and
 * most read or write the first entry of viewModel.KanbanCardDetailMessages. Several handlers share
 * window fields and depend on call order. PreviewMouseLeftButtonDown stores startPoint before
 * MouseMove, MouseMove sets startIndex before Drop uses it, and Grid_PreviewMouseLeftButtonUp sets
 * NowGrid before EditCheckListItem_Click reads it. Server writes are made through AccountManager
 * callbacks, which hand their results back to the UI thread with DispatcherUtil.BeginInvoke.
 */
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.ComponentModel;
using log4net.Util;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using NReco.VideoConverter;
using NReco.VideoInfo;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Linq;
using static System.Net.Mime.MediaTypeNames;
using Clipboard = System.Windows.Clipboard;
using Image = System.Windows.Controls.Image;
using TextBox = System.Windows.Controls.TextBox;
using APPLICATION_CODE = LorraRex.Util.ResourceKeys;
using CONFIG = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views
{
    /// <summary>
    /// カンバンのカード詳細　「KanbanCardWindow.xaml」　の相互作用ロジック
    /// </summary>
    public partial class KanbanCardWindow : Window, IRecipient<MyAtSignAction>, IDisposable
    {
        /// <summary>
        /// 表紙カードの編集画面を開く
        /// </summary>
        private void EditCardPattern_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // An Auth value below 2 blocks cover editing; marking the event handled keeps other
            // handlers from acting on this click.
            if (viewModel.Auth < 2)
            {
                e.Handled = true;
                return;
            }

            //カードの編集画面を開く
            try
            {
                // CoverData is how this method and the modal KanbanCardPattern dialog pass values
                // to each other. Slot 0 holds the cover object and slot 1 holds the cover path.
                // After the dialog closes, the code reads slot 0, slot 1 and an optional slot 2 to
                // decide what to do.
                List<string> CoverData = new List<string>();
                List<KanbanFileData> KanbanFiles = new List<KanbanFileData>();

                CoverData.Add(viewModel.ViewCoverObject);
                // A null CoverPath is stored as an empty string, so the later CoverData[1] != ""
                // check treats a missing path as no direct link.
                CoverData.Add(viewModel.CoverPath != null ? viewModel.CoverPath : "");

                // Only image attachments are offered as cover choices. The number later read from
                // CoverData[2] is therefore an index into this filtered KanbanFiles list, not into
                // FileList.
                for (int i = 0; i < viewModel.KanbanCardDetailMessages[0].FileList.Count; i++)
                {
                    if (viewModel.KanbanCardDetailMessages[0].FileList[i].IsImage == true)
                    {
                        KanbanFiles.Add(viewModel.KanbanCardDetailMessages[0].FileList[i]);
                    }
                }

                var item = (sender as System.Windows.Controls.ContentControl).DataContext as KanbanFileData;
                KanbanCardPattern cardPattern = new KanbanCardPattern(CoverData, KanbanFiles, null);
                cardPattern.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                cardPattern.Owner = DialogUtil.FindOwnerWindow(this);
                cardPattern.ShowDialog();

                // Branch order matters: CLEAR comes first, then an attachment index, then a direct
                // link, then a color. Slot 2 is checked only when the dialog added a third entry,
                // so CoverData[2] is never read on a two-item list.
                if (CoverData[0] == "CLEAR")//カバーカードを削除
                {
                    SetCover(null, "CLEAR");
                }
                else if (CoverData.Count > 2 && CoverData[2] != "")//添付ファイルから「もし必要なら直リンカをリクエスト」
                {
                    // SetCover for an attachment is queued to the thread pool, and the progress
                    // dialog is shown right after. The UI thread therefore keeps running while the
                    // cover is resolved.
                    ThreadPool.QueueUserWorkItem(o => {
                        SetCover(KanbanFiles[int.Parse(CoverData[2])], "");
                    });
                    ShowProgressDialog();
                }
                else if (CoverData[1] != "")//直リンク
                {
                    // The direct-link path is wrapped as a single EditPostFile so that it goes
                    // through the same GetPresignedKanbanFileLinks call used for other attachment
                    // lists.
                    List<EditPostFile> fileList = new List<EditPostFile>();
                    fileList.Add(new EditPostFile(CoverData[1], true, null, false));

                    ThreadPool.QueueUserWorkItem(o => {
                        //直リンクから「もし必要なら直リンカをリクエスト」
                        GetPresignedKanbanFileLinks(fileList, true);
                    });
                    ShowProgressDialog();
                }
                else if (CoverData[0] != "")//カバーカードの色
                {
                    SetCover(null, CoverData[0]);
                }
            }
            catch (Exception ee)
            {
                // Any failure, such as a non-numeric slot 2, is logged and reported with a generic
                // service error dialog.
                LogUtil.GetInstance().Debug(typeof(KanbanFileData), APPLICATION_CODE.INFO_Str_System_Kanban_Card_Edit_Cancel + ee.Message);
                ShowServiceErrorDialog("");
            }
        }

        //テキストボックス: プレビューキー
        private void textEditContent_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // The length is checked before the typed text is added. Input is refused, and the
            // limit animation is shown, once the current text is already longer than ContentLimit.
            if((sender as TextBox).Text.Length > viewModel.ContentLimit)
            {
                e.Handled = true;
                ShowAnime(((System.Windows.Application.Current.Resources[CONFIG.CONTENT] as System.Object).ToString()), true);
            }
        }

        //テキストボックス: キー
        private void textEditContent_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            //Shift/Ctrlと一緒のEnterで改行する
            (sender as TextBox).AcceptsReturn = Keyboard.Modifiers.HasFlag(ModifierKeys.Control)||Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            // When Shift+Enter is pressed, a single space is inserted at the caret and the caret
            // moves one position past it. The key is marked handled so nothing else reacts to this
            // Enter.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && e.Key == Key.Enter)
            {
                TextBox t = sender as TextBox;
                // pos is computed from SelectionStart before the insert. For example, with the
                // caret at 5, the space goes at index 5 and the caret moves to 6.
                int pos = t.SelectionStart+1;
                t.Text = t.Text.Insert(t.SelectionStart, " ");
                t.Select(pos, 0);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // A plain Enter saves the content. It needs a KanbanCardDetailData DataContext; if
                // the DataContext is anything else, the key is ignored.
                var item = (sender as TextBox).DataContext as KanbanCardDetailData;
                if (item == null)
                {
                    return;
                }
                SaveKanbanCardContent(item);
            }
        }

        //テキストボックス: キーを押した後
        private void textEditContent_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            //Enterで改行する
            (sender as TextBox).AcceptsReturn = true;
        }

        //テキストボックス: キーを押す前
        private void textEditContent_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            (sender as TextBox).AcceptsReturn = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        }

        /// <summary>
        ///下位のビジュアルツリーを検索して指定した型の最初のオブジェクトを取得する
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject depObj) where T : DependencyObject
        {
            // Depth-first search that returns the first match in child order. A direct child of
            // type T wins over deeper ones only when it comes before them in sibling order,
            // because each child's subtree is searched before moving on to the next sibling.
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {//取得した子がNotNull且つ指定した型
                        return (T)child;
                    }

                    T childOfChild = FindVisualChild<T>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }

            // Returns null both for a null root and when no descendant of type T exists.
            return null;
        }

        /// <summary>
        /// 名前指定でビジュアルツリーからテキストボックスを検索するメソッド
        /// </summary>
        /// <typeparam name="T">探している子要素の型</typeparam>
        /// <param name="depObj">検索を始める親要素</param>
        /// <param name="name">探している子要素のName属性の値</param>
        /// <returns>見つけた子要素 見当たらなかったらnull</returns>
        public static object FindVisualChildByName<T>(DependencyObject depObj, string name)
        {
            // Only TextBox elements are compared by Name. Every child, matching or not, has its
            // own subtree searched before the next sibling is checked.
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is TextBox)
                    {
                        if ((child as TextBox).Name.Equals(name))
                        {
                            return child;
                        }
                    }
                    object obj = FindVisualChildByName<T>(child, name);
                    if (obj != null)
                        return obj;
                }
            }
            // Returns null when no TextBox with that exact, case-sensitive name is found.
            return null;
        }
       
        //タイトル編集
        private void Grid_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Users with Auth below 2 cannot edit checklist titles.
            if (viewModel.Auth < 2)
            {
                e.Handled = true;
                return;
            }

            try
            {
                //前回の編集中の項目の「編集状態フラグ」を戻した
                if (NowGrid!=null)
                {
                    // Only one checklist title is edited at a time: the item in the previous
                    // NowGrid leaves edit mode before a new NowGrid is taken.
                    if ((NowGrid.DataContext as CheckListItemData).IsEditingTitle == true)
                    {
                        (NowGrid.DataContext as CheckListItemData).IsEditingTitle = false;
                    }
                }

                //今回処理中の項目として作業する
                NowGrid = sender as Grid;
                var item = NowGrid.DataContext as CheckListItemData;
                if (item == null)
                {
                    return;
                }
                // Clicking a title closes the add-new-item input, but only when the card detail's
                // DataType is 0.
                if (viewModel.KanbanCardDetailMessages.Count > 0)
                {
                    KanbanCardDetailData detail = viewModel.KanbanCardDetailMessages[0];
                    if (detail.DataType == 0)
                    {
                        if (detail.IsAddNewItem == true)
                        {
                            detail.IsAddNewItem = false;
                        }
                    }
                }
                // The clicked Grid's parent holds the editor. Searching its children from last to
                // first picks the last Border, whose Child is expected to be the editing TextBox.
                Grid grid = (sender as Grid).Parent as Grid;

                for (int i = grid.Children.Count - 1; i >= 0; i--)
                {
                    if (grid.Children[i] is Border)
                    {
                        item.IsEditingTitle = true;
                        Edited = 3;

                        //編集用テキストボックスにフォーカスを移す
                        Border border = grid.Children[i] as Border;
                        TextBox textBox = border.Child as TextBox;
                        // Focus and caret placement are put on the dispatcher so they run after
                        // this mouse event finishes. The caret goes after the last character, for
                        // example index 4 for "Task".
                        DispatcherUtil.BeginInvoke(() => {
                            textBox.Focus();
                            textBox.Select(textBox.Text.Length, 0);
                        });
                        break;
                    }
                }
            }
            catch (Exception ee)
            {
                // On failure, the stack trace is logged and Edited is set to -1 instead of 3.
                LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), ee.StackTrace);
                Edited = -1;
            }
        }

        //最小化ボタンを押したとき
        private void btnMinmun_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        //閉じるボタンを押したとき
        private void btnClose_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            Close();
        }

        //ウインドウ移動
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A double-click on the title bar goes to the maximize handler, which is passed
                // null event args. A single left press starts a window drag.
                if (e.ClickCount == 2)
                {
                    //最大サイズを押下処理に転送する
                    btnMaxmum_Click(sender, null);
                }
                else if (e.ChangedButton == MouseButton.Left)
                {
                    // DragMove throws when the left button is no longer pressed, so exceptions
                    // here are swallowed.
                    this.DragMove();
                }
            }
            catch (System.Exception)
            {

            }
        }

        //編集中のテキスト
        private void TextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter commits the title through the same path as the edit button. Escape cancels and
            // is marked handled so that it goes no further.
            if (e.Key == Key.Enter)
            {
                EditCheckListItem_Click(null, null);
            }
            else if (e.Key == Key.Escape)
            {
                ButtonCheckListCancel_Click(null, null);
                e.Handled = true;
            }
        }

        //リスト項目情報書き換え用APIを使って情報更新させる
        private void EditCheckListItem_Click(object sender, System.Windows.RoutedEventArgs e )
        {
            try
            {
                // Nothing is saved unless a title edit is active. NowGrid is set only by
                // Grid_PreviewMouseLeftButtonUp.
                if (NowGrid != null)
                {
                    TextBox textBox = null;

                    TextBlock textBlock = null;
                    Grid nowPanel = NowGrid.Parent as Grid;

                    // Scans the children of the row that holds NowGrid, in order. The scan stops
                    // at the first Border and takes its TextBox as the source of the new title.
                    for (int i = 0; i < (NowGrid.Parent as Grid).Children.Count; i++)
                    {
                        if ((nowPanel.Children[i] is Grid))
                        {
                            Grid InnerGrid = nowPanel.Children[i] as Grid;
                            for (int j = 0; j < InnerGrid.Children.Count; j++)
                            {
                                if (InnerGrid.Children[j] is TextBlock)
                                {
                                    textBlock = InnerGrid.Children[j] as TextBlock;
                                }
                            }
                        } 
                        else if (nowPanel.Children[i] is Border)
                        {
                            textBox = (nowPanel.Children[i] as Border).Child as TextBox;
                            break;
                        }
                    }

                    CheckListItemData item = NowGrid.DataContext as CheckListItemData;                   
                    // If no Border was found, textBox is still null here. The resulting exception
                    // is caught below, and NowGrid stays set.
                    SetCheckListItemTitle(item, textBox.Text);

                    // Clearing NowGrid marks the edit as finished, so a second Enter does nothing
                    // until another title is clicked.
                    NowGrid = null;
                }
            }
            catch(Exception)
            {

            }
        }

        //ウインドウのタイトル設定
        public void SetWindowTitle(string title)
        {
            Title = title;
        }

        //表紙スロット イベント
        private void Cover_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Opening is skipped when ViewCoverObject has two or fewer characters or when
            // CoverPath is empty.
            if (viewModel.ViewCoverObject.Length <= 2 || viewModel.CoverPath == "")
            {
                return;
            }
            // File.Exists returns false for a null or missing path, so only a local file that is
            // actually present is opened.
            if (!System.IO.File.Exists(viewModel.CoverPath))//ファイルがない
            {
                return;
            }

            //表紙ファイルを開く
            OpenFileUtil.OpenFile(viewModel.CoverPath);
        }

        //親要素をたどってリストビューアイテムにアクセスする
        private static T FindAnchestor<T>(DependencyObject current)
            where T : DependencyObject
        {
            // The starting element itself is tested first, then each visual parent in turn. For
            // example, a TextBlock inside a ListViewItem returns that ListViewItem.
            do
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            while (current != null);
            // Returns null after reaching the top of the visual tree without finding T.
            return null;
        }

        //ドラッグ マウスムーブ
        private void lstView_MouseMove(object sender, MouseEventArgs e)
        {
            //左ボタンを押していることを条件とする
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                // Moves with no button pressed never start a drag.
                return;
            }

            // Both this point and startPoint come from GetPosition(null), so they share one
            // coordinate space and their difference is a true distance.
            Point point = e.GetPosition(null);

            //チェックリストのメニューが開いているときはドラッグしない
            try
            {
                // While the checklist item's menu image is under the pointer and its context menu
                // is open, no drag starts. Any lookup failure here is ignored so the drag check
                // can go on.
                if (Mouse.DirectlyOver is Image)
                {
                    if ((Mouse.DirectlyOver as Image).Name == "btnCheckListMenu")
                    {
                        if (((Mouse.DirectlyOver as Image).Parent as StackPanel).ContextMenu.IsOpen)
                        {
                            return;
                        }
                    }
                }
            }
            catch(System.Exception)
            {

            }

            //現在位置から移動量を計算する
            Vector diff = startPoint - point;

            // 左ボタンでドラッグしているとき、かつ、一定以上移動したら
            if (e.LeftButton == MouseButtonState.Pressed 
                && (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                // ドラッグ＆ドロップ開始
                ListView listView = sender as ListView;
                // The hit element may be a child inside a row, so the search walks up to the row
                // container. Moves outside any row do nothing.
                ListViewItem listViewItem =
                    FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);

                if (listViewItem == null) return;

                // ドラッグしているデータをListViewItemから取得する
                CheckListItemData item = (CheckListItemData)listView.ItemContainerGenerator.
                    ItemFromContainer(listViewItem);

                // Rows whose title is being edited cannot be dragged, so dragging does not disturb
                // an open title edit.
                if (item == null) return;

                //編集中に動かしたりしない
                if(item.IsEditingTitle)
                {
                    return;
                }

                // ドラッグしているデータのインデックスを記録しておく
                startIndex = listView.SelectedIndex;

                //ドラッグ＆ドロップ用のデータ作成
                DataObject data = new DataObject("myFormat", item);

                //ドラッグを実行する
                DragDrop.DoDragDrop(listViewItem, data, DragDropEffects.Copy | DragDropEffects.Move);
            }
        }

        //ドラッグドラップ エンター
        private void lstView_DragEnter(object sender, DragEventArgs e)
        {
            // Only "myFormat" data whose drag source is this same ListView is accepted. Anything
            // else shows the no-drop effect.
            if (!e.Data.GetDataPresent("myFormat") ||
                sender != e.Source)
            {
                // ドラッグしてきたものがlistViewItemでないならエンドエフェクトを「無」にする
                e.Effects = DragDropEffects.None;
            }
        }

        //ドラッグドロップ　ドロップ
        private void lstView_Drop(object sender, DragEventArgs e)
        {
            // index stays -1 unless the drop lands on a row.
            int index = -1;
            if (e.Data.GetDataPresent("myFormat") &&
                sender == e.Source)
            {
                // ドラッグされてきたものを取得
                ListView listView = sender as ListView;

                ListViewItem listViewItem =
                    FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);

                //ドロップ先がなければエンドエフェクトを「無」にする
                if (listViewItem == null)
                {
                    e.Effects = DragDropEffects.None;
                }
                else
                {
                    // ドロップ先のデータを取得
                    CheckListItemData item = (CheckListItemData)listView.ItemContainerGenerator.
                        ItemFromContainer(listViewItem);

                    // エンドエフェクトを「移動する」にする
                    e.Effects = DragDropEffects.Move;

                    //ドロップ先のインデックスを取る
                    index = viewModel.KanbanCardDetailMessages[0].CheckItemList.IndexOf(item);

                    //ドラッグ元とドロップ先のインデックスが有効なら
                    if (startIndex >= 0 && index >= 0)
                    {
                        //ポジション計算
                        ObservableCollection<CheckListItemData> list = viewModel.KanbanCardDetailMessages[0].CheckItemList;
                        CheckListItemData target = list[index];
                        double pos;

                        // The new position is a value between the neighbours at the target slot.
                        // For example, with positions 100, 200, 300, 400: dropping on index 0
                        // gives 50, and dropping on the last index gives 400 + 65535 = 65935.
                        if (index == 0)//先頭に持ってきた場合　先頭のポジションの半分
                        {
                            pos = target.Position / 2;
                        }
                        else if(index == viewModel.KanbanCardDetailMessages[0].CheckItemList.Count - 1)//最後尾に持ってきた場合　最後尾のポジションに一定値を足す
                        {
                            pos = target.Position + 65535;
                        }
                        else if (startIndex > index)//上に移動 : 一つ上との中間
                        {
                            CheckListItemData target2 = list[index - 1];
                            pos = target.Position - (target.Position - target2.Position) / 2;
                        }
                        else//下に移動 : 一つ下との中間
                        {
                            CheckListItemData target2 = list[index + 1];
                            pos = target2.Position - (target2.Position - target.Position) / 2;
                        }

                        // ドラッグしてきたものを移動 送信に成功したら移動する
                        ChangeCheckItemPosition(startIndex, index, pos);
                    }
                    // startIndexを直す
                    startIndex = -1;
                }
            }
        }

        /// <summary>
        /// ドラッグ用　左クリック押下
        /// </summary>
        private void lstView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //現在座標をキープ
            startPoint = e.GetPosition(null);
        }

        /// <summary>
        /// Sends the new position of the item at oldIndex to the server. Only when the reply has
        /// status 1 are the local CheckItemList and the item's Position updated, on the UI thread.
        /// </summary>
        private void ChangeCheckItemPosition(int oldIndex, int newIndex, double pos)
        {
            AccountManager.GetInstance().KanbanCardEditCheckList(delegate (Object data)
            {
                //成功        
                JsonObject jsonObject = data as JsonObject;
                try
                {
                    // A missing or non-numeric status throws and ends up in the parse-error branch
                    // below.
                    int status = int.Parse(jsonObject["status"].ToString());
                    if (status == 1)
                    {
                        //書き込み成功

                        long serverTime = jsonObject["lastLogTime"] == null ? 0 : (long)jsonObject["lastLogTime"];

                        DispatcherUtil.BeginInvoke(
                        () =>
                        {                            
                            //サーバ時刻更新
                            viewModel.KanbanCardDetailMessages[0].LastLogTime = serverTime;

                            //項目移動
                            viewModel.KanbanCardDetailMessages[0].CheckItemList.Move(oldIndex, newIndex);
                            viewModel.KanbanCardDetailMessages[0].CheckItemList[newIndex].Position = pos;
                        });     
                    }
                    else
                    {
                        // Any status other than 1 leaves the list unchanged and shows the status
                        // code in an error dialog.
                        DispatcherUtil.BeginInvoke(
                        () =>
                        {    
                            //書き込み失敗エラー
                            ShowServiceErrorDialog(APPLICATION_CODE.INFO_Str_System_Kanban_Card_Checklist_Change_Fail + status.ToString());
                        });     
                    }
                }
                catch (Exception  ee)
                {
                    DispatcherUtil.BeginInvoke(
                        () =>
                        {                            
                            LogUtil.GetInstance().Debug(typeof(KanbanFileData), APPLICATION_CODE.INFO_Str_System_Kanban_Card_Checklist_Change_Parse_Err + ee.Message);
                            ShowServiceErrorDialog(APPLICATION_CODE.INFO_Str_System_Kanban_Card_Checklist_Change_Fail);
                        });     
                }
            },
            delegate (Exception ee)
            {
                //エラー

                DispatcherUtil.BeginInvoke(
                () =>
                {                            
                    LogUtil.GetInstance().Debug(typeof(KanbanFileData), APPLICATION_CODE.INFO_Str_System_Kanban_Card_Checklist_Change_Parse_Err + ee.Message);
                    ShowServiceErrorDialog(APPLICATION_CODE.INFO_Str_System_Kanban_Card_Checklist_Change_Fail);
                });     
            },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            viewModel.KanbanId,
            viewModel.CardId,
            viewModel.KanbanCardDetailMessages[0].CheckItemList[oldIndex].ItemId,
            null, 
            -1,
            pos
            );
        }
        #region 添付ファイル

        //添付ファイル一覧　ボードへ移動
        private void InList_Click(object sender, RoutedEventArgs e)
        {
            // Moving a card to another board is blocked for archived cards and for Auth below 2.
            if ((viewModel.IsArchived == true || viewModel.Auth == 0)||
                viewModel.Auth < 2)
            {
                e.Handled = true;
                return;
            }

            try
            {
                Button nowButton = sender as Button;
                // The menu is rebuilt on every click so it reflects the current BoardIds. It opens
                // below the btnInList text block, shifted 10 pixels to the left.
                nowButton.ContextMenu = BuildMenu();
                nowButton.ContextMenu.PlacementTarget = (nowButton.Parent as StackPanel).FindName("btnInList") as TextBlock;
                nowButton.ContextMenu.Placement = PlacementMode.Bottom;
                nowButton.ContextMenu.HorizontalOffset = -10;
                nowButton.ContextMenu.IsOpen = true;
            }
            catch (System.Exception)
            {

            }
        }

        //ボード変更メニュー構成
        private ContextMenu BuildMenu()
        {
            ContextMenu cm = new ContextMenu();

            // BoardIds and BoardTitles are parallel lists read by the same index. The current
            // board and ID 0 are left out of the menu.
            for (int i = 0; i < BoardIds.Count; i++)
            {
                if (BoardIds[i] != viewModel.BoardId && BoardIds[i] != 0)
                {
                    MenuItem mi = new MenuItem();
                    mi.Header = BoardTitles[i];
                    // The ID is copied into a local variable so each menu item's handler captures
                    // its own board ID. All handlers share the loop variable i, which would equal
                    // BoardIds.Count once the loop ends.
                    var newBoardId = BoardIds[i];
                    mi.Click += (sender1, e1) => {
                        MoveKanbanCardBoardId(newBoardId);
                    };
                    cm.Items.Add(mi);
                }
            }

            return cm;
        }

        //リボンの添付ファイルボタン: 閲覧ならば添付ファイル追加
        private void AddFile_Click(object sender, RoutedEventArgs e)
        {
            // A KanbanId of -1 or Auth below 2 blocks adding attachments.
            if(viewModel.KanbanId == -1 || viewModel.Auth < 2)
            {
                e.Handled = true;
                return;
            }
            // DoAddFile is deferred to the dispatcher instead of being called inside the click
            // handler.
            DispatcherUtil.BeginInvoke(
            () =>
            {
                DoAddFile();
            });
        }
        #endregion

        #region デリゲート

        //デリゲート情報
        private void DelegateInfo_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Image o = (sender as Image);
            // Disabled info icons still raise mouse events, so they are filtered out here.
            if(o.IsEnabled == false)
            {
                return;
            }
            // Only one delegate popup is kept open: any earlier one is closed before the next is
            // found.
            if (EditPopup != null)
            {
                EditPopup.IsOpen = false;
            }
            DependencyObject parentObject = (DependencyObject)e.OriginalSource;
            DependencyObject targetGrid = null;
            //親を辿って操作対象のグリッド取得
            parentObject = (DependencyObject)e.OriginalSource;

            // The walk starts at the parent of the clicked element and stops at the first Grid
            // ancestor, whose namescope must contain "PopupItem".
            while (parentObject != null && targetGrid == null)
            {
                parentObject = VisualTreeHelper.GetParent(parentObject);
                if (parentObject is Grid)
                {
                    targetGrid = parentObject;
                }
            }
            if (targetGrid == null)
            {
                return;
            }
            // The popup is kept in EditPopup so the close handler and the next click can find it.
            EditPopup = (targetGrid as Grid).FindName("PopupItem") as Popup;
            EditPopup.IsOpen = true;
            
        }

        //デリゲート編集解除
        private void CloseDelegateInfoPopUp_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (EditPopup != null)
            {
                EditPopup.IsOpen = false;
                EditPopup = null;
            }
        }

        //デリゲート取消
        private void BtnRemoveDelegate_Click(object sender, RoutedEventArgs e)
        {
            // Removal works by sending the full delegate list minus the clicked entry. The entry
            // is matched by reference, so only that one object is dropped.
            var deliDelegate = (sender as Button).DataContext as KanbanDelegateData;

            List<string> userNames = new List<string>();
            List<long> userIds = new List<long>();

            foreach (var item in viewModel.DelegateList)
            {
                if (item == deliDelegate)
                {
                    continue;
                }
                userNames.Add(item.UserName);
                userIds.Add(item.UserId);
            }

            // The remaining names and IDs are sent as parallel lists in the order of
            // viewModel.DelegateList.
            EditKanbanCardDelegate(userNames, userIds);
        }

        //デリゲート追加(ボタン
        private void AddDelegate_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.Auth < 2)
            {
                e.Handled = true;
                return;
            }
            //処理は編集画面で行ったクリックと同じにするため
            EditDelegate_MouseLeftButtonDown(null, null);
        }
        #endregion

        #region コピー
        //コピーダイアログ表示
        private void Copy_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (viewModel.Auth < 2)
            {
                e.Handled = true;
                return;
            }

            // The list carries the KanbanId, BoardId and RoomId into the modal copy dialog, which
            // edits the same list.
            List<string> copy = new List<string>();
            copy.Add(viewModel.KanbanId.ToString());
            copy.Add(viewModel.BoardId.ToString());
            copy.Add(RoomId);
            KanbanCardCopyDialog copyDialog = new KanbanCardCopyDialog(copy);
            copyDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            copyDialog.Owner = DialogUtil.FindOwnerWindow(this);
            copyDialog.ShowDialog();

            // The copy runs only if the dialog leaves the list non-empty. An emptied list means
            // nothing is copied.
            if (copy.Count > 0)
            {
                CopyCard(viewModel.KanbanId, new KanbanCardData(RoomId, viewModel.KanbanCardDetailMessages[0]), copy);
            }
        }
        #endregion
    }
}
