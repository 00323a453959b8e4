/*
 * A modal picker lets the user choose a card cover, either a color from a fixed palette, a picture
 * file from disk, or one of the card's attached files. The caller's CoverData list is shared by
 * reference and acts as the return channel: slot 0 holds a color id or a marker string, slot 1 a
 * picture path, and a selected attachment index is appended after them. The constructor reads the
 * incoming values and then blanks both slots, so closing without a save hands back empty strings.
 * Every pick routes through btnSaveCard_Click, which writes the result and closes the window at
 * once.
 */
using LorraRex.DB.Data;
using LorraRex.DB;
using LorraRex.ViewModel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace LorraRex.Views
{
    /// <summary>
    /// KanbanCardPattern.xaml 的互動邏輯
    /// </summary>
    public partial class KanbanCardPattern : Window, IDisposable
    {
        /// <summary>
        /// Index into viewModel.ColorList of the selected color, or -1 when a file or picture is
        /// the cover instead.
        /// </summary>
        private KanbanCardPatternViewModel viewModel;
        private int CurrColor = 0;
        /// <summary>
        /// Attachment that was already the picture cover when the window opened, so reselecting it
        /// does not trigger a save.
        /// </summary>
        private KanbanFileData NowCoverPicPath = null;
        private EditPostFile NowCreateFileCover = null;
        private List<string> CoverData = new List<string>();
        private string NewUpdatePic = "";
        private bool RemoveCover = false;
        /// <summary>
        /// CoverData must hold at least two entries. kanbanFiles takes priority over postFiles and
        /// selects edit mode; passing neither leaves both lists empty.
        /// </summary>
        public KanbanCardPattern(List<string> coverData, List<KanbanFileData> kanbanFiles = null, List<EditPostFile> postFiles = null)
        {
            InitializeComponent();
            viewModel = new KanbanCardPatternViewModel();
            DataContext = viewModel;
            CoverData = coverData;
            int CurrentDefaultColor = -1;
            try
            {
                // A short value in slot 0 with an empty slot 1 is read as a color id, for example
                // "12" becomes 12. Parse or index failures are swallowed and leave -1.
                if (CoverData[0].Length < 3 && (CoverData[1] == "" || CoverData[1] == null))
                {
                    CurrentDefaultColor = int.Parse(CoverData[0]);
                }
            }
            catch { }
            ObservableCollection<AppColorData> ColorList = new ObservableCollection<AppColorData>();
            // Display order of the palette ids.
            List<int> DefaultOrder = new List<int>() { 19, 14, 15, 13, 12, 16, 17, 11, 10, 9, 8, 7, 6, 5, 18, 2, 1, 4, 3 };
            for (int i = 0; i < DefaultOrder.Count; i++)
            {
                AppColorData AddColor = new AppColorData(DefaultOrder[i]);
                ColorList.Add(AddColor);
                // With a default of 12, the match is found at position 4, so CurrColor becomes 4.
                // If nothing matches, CurrColor keeps its initial 0, so saving without another
                // pick writes the first id, 19.
                if (DefaultOrder[i] == CurrentDefaultColor)
                {
                    AddColor.IsSelected = true;
                    CurrColor = ColorList.IndexOf(AddColor);
                }
            }
            viewModel.ColorList = ColorList;

            if (kanbanFiles != null)
            {
                viewModel.CreateMode = false;
                if (kanbanFiles.Count > 0)
                {
                    for (int i = 0; i < kanbanFiles.Count; i++)
                    {
                        viewModel.UploadList.Add(kanbanFiles[i]);
                        // If several files are flagged as cover, the last one wins.
                        if (kanbanFiles[i].IsCover == true)
                        {
                            viewModel.CurrentUploadPath = kanbanFiles[i];
                            viewModel.HasCover = true;
                        }
                    }
                }
                // Only a non-empty picture path in slot 1 means the flagged file is the current
                // cover.
                if (CoverData[1] != "" && CoverData[1] != null)
                {
                    NowCoverPicPath = viewModel.CurrentUploadPath;
                }
            }
            else if (postFiles != null)
            {
                viewModel.CreateMode = true;
                if (postFiles.Count > 0)
                {
                    for (int i = 0; i < postFiles.Count; i++)
                    {
                        viewModel.CreateModeFileList.Add(postFiles[i]);
                        if (postFiles[i].IsCover == true)
                        {
                            viewModel.CurrentCreateFilePath = postFiles[i];
                            viewModel.HasCover = true;
                        }
                    }
                }
                if (CoverData[1] != "" && CoverData[1] != null)
                {
                    NowCreateFileCover = viewModel.CurrentCreateFilePath;
                }
            }
            // Blanked so that closing without a save returns empty values to the caller.
            CoverData[0] = "";
            CoverData[1] = "";
        }

        /// <summary>
        /// Forces a full collection cycle: collect, run pending finalizers, then collect again.
        /// </summary>
        public void Dispose()
        {
            // 垃圾回收
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
            System.GC.WaitForFullGCComplete();
        }

        private void Color_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var ColorData = (sender as Grid).DataContext as AppColorData;
            if (ColorData == null)
            {
                return;
            }
            else if (ColorData.IsSelected == true)
            {
                return;
            }
            else
            {
                if (CurrColor >= 0)
                    viewModel.ColorList[CurrColor].IsSelected = false;
                CurrColor = viewModel.ColorList.IndexOf(ColorData);
                viewModel.ColorList[CurrColor].IsSelected = true;
                RemoveCover = false;
                // Drops any attachment selection so the save reports only the color.
                if (FileList.SelectedItem != null)
                {
                    viewModel.CurrentUploadPath = null;
                    FileList.SelectedItem = null;
                }
                btnSaveCard_Click(null, null);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CoverData[0] = "";
            CoverData[1] = "";
            Close();
        }

        private void btnSaveCard_Click(object sender, RoutedEventArgs e)
        {
            // Removal ignores any color or picture and writes only the marker in slot 0, leaving
            // slot 1 as it was.
            if (RemoveCover)
            {
                CoverData[0] = "8!@MA(s"; // 移除封面訊息設定
            }
            else
            {
                if (NewUpdatePic != "")
                {
                    CoverData[1] = NewUpdatePic;
                }
                else
                {
                    CoverData[1] = "";
                }
                // Writes the palette id as text, or an empty string when CurrColor is -1, as after
                // a file or picture pick.
                CoverData[0] = (CurrColor >= 0 ? viewModel.ColorList[CurrColor].ColorId.ToString() : ""); //設定顏色
            }
            Close();
        }

        /// <summary>
        /// Choosing an attachment clears the color. Because NewUpdatePic is empty and CurrColor is
        /// -1, the caller receives two empty strings followed by the list index, for example "",
        /// "", "3".
        /// </summary>
        private void File_SslsectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FileList.SelectedItem != null)
            {
                if (CurrColor >= 0)
                {
                    viewModel.ColorList[CurrColor].IsSelected = false;
                    CurrColor = -1;
                }
                viewModel.CurrentUploadPath = FileList.SelectedItem as KanbanFileData;
                // The comparison is by reference against the cover captured at open.
                if (NowCoverPicPath != viewModel.CurrentUploadPath)
                {
                    CoverData.Add(FileList.SelectedIndex.ToString());
                    btnSaveCard_Click(null, null);
                }
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();//窗體拖動
            }
            catch (Exception) { }
        }

        private void RemoveCover_Click(object sender, RoutedEventArgs e)
        {
            // CurrColor is not reset here because the removal branch of the save does not read it.
            if (CurrColor >= 0 && viewModel.ColorList.Count > 0)
            {
                viewModel.ColorList[CurrColor].IsSelected = false;
            }
            if (viewModel.CurrentUploadPath != null)
            {
                viewModel.CurrentUploadPath = null;
            }
            RemoveCover = true;
            btnSaveCard_Click(null, null);
        }

        private void AddPhoto_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog GetPath = new OpenFileDialog();
                GetPath.Filter = "圖像(*.JPEG;*.JPG;*.PNG;*.GIF;*.BMP;)|*.JPEG;*.JPG;*.PNG;*.GIF;*.BMP;";
                GetPath.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                if (GetPath.ShowDialog() == true)
                {
                    if (CurrColor >= 0)
                    {
                        viewModel.ColorList[CurrColor].IsSelected = false;
                        CurrColor = -1;
                    }
                    // The chosen path goes to slot 1 and slot 0 becomes empty because CurrColor is
                    // now -1.
                    NewUpdatePic = GetPath.FileName;
                    btnSaveCard_Click(null, null);
                }
                else
                {
                    NewUpdatePic = "";
                    // Cancelling returns before e.Handled is set, and the window stays open.
                    return;
                }
            }
            catch (Exception) { }
            e.Handled = true;
        }

        /// <summary>
        /// This is the create-mode counterpart of File_SslsectionChanged and works on EditPostFile
        /// items with the same CoverData shape.
        /// </summary>
        private void CreateModeFile_SslsectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CreateModeFileList.SelectedItem != null)
            {
                if (CurrColor >= 0)
                {
                    viewModel.ColorList[CurrColor].IsSelected = false;
                    CurrColor = -1;
                }
                viewModel.CurrentCreateFilePath = CreateModeFileList.SelectedItem as EditPostFile;
                if (NowCreateFileCover != viewModel.CurrentCreateFilePath)
                {
                    CoverData.Add(CreateModeFileList.SelectedIndex.ToString());
                    btnSaveCard_Click(null, null);
                }
            }
        }

        /// <summary>
        /// Esc and Ctrl+W both close without saving, which leaves both CoverData slots empty.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) //按鍵Esc
            {
                btnClose_Click(null, null);
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) //快捷鍵Ctrl
            {
                if (e.Key == Key.W)  //按鍵Ctrl+W
                {
                    btnClose_Click(null, null);
                }
            }
        }
    }
}
