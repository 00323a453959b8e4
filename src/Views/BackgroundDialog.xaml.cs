/*
 * Lets the user pick a chat or project background from a list whose entry "FilePickBG" opens a
 * file picker, followed by "default" and twenty built-in images. The first constructor collects
 * picked paths into the caller's list. The second records the choice in the caller's number list
 * and writes the final path into the caller's BGPath list. The dialog returns results by changing
 * those caller-owned lists: closing clears them. Image_PreviewMouseUp records each selection, and
 * btnOK_Click turns it into the result, compressing a custom image through ImageUtil.
 */
using log4net.Config;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using LorraRex.DB.Data;
using LorraRex.ViewModel;
using LorraRex.Util;
using Org.BouncyCastle.Asn1.Utilities;

namespace LorraRex.Views
{
    /// <summary>
    /// BackgroundDialog.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class BackgroundDialog : Window
    {
        /// <summary>
        /// Serves as DataContext; DefaultWallpaper holds the list items in display order.
        /// </summary>
        private BackgroundDialogViewModel bgdviewmodel = new BackgroundDialogViewModel();
        /// <summary>
        /// Null in the first constructor's mode, which the handlers test to tell the two modes
        /// apart; otherwise the caller's list, holding one entry: a built-in index, 0 for
        /// "default", or -1 for the default background.
        /// </summary>
        private List<int> SelectedNumList;
        /// <summary>
        /// Replaced by the caller's list in the first constructor, so every appended path is
        /// visible to the caller.
        /// </summary>
        private List<string> FilePathList = new List<string>();
        /// <summary>
        /// Aliases the caller's BGPath in the second constructor; index 0 holds the saved path and,
        /// after OK, the new one.
        /// </summary>
        private List<string> OriBG = new List<string>();

        public BackgroundDialog(List<string> filePathList)
        {
            InitializeComponent();

            DataContext = bgdviewmodel;
            // Index 0 is the file-picker entry and index 1 is "default" until a custom path is
            // placed at index 1.
            bgdviewmodel.DefaultWallpaper = new ObservableCollection<string>();
            bgdviewmodel.DefaultWallpaper.Add("FilePickBG");
            bgdviewmodel.DefaultWallpaper.Add("default");

            // Zero-pads to a fixed width (j=3 gives default_03.jpg, j=12 gives default_12.jpg).
            // Image_PreviewMouseUp and GetSelectedNumByName cut these names at fixed offsets.
            for (int j = 0; j <= 19; j++)
            {
                if (j < 10)
                {
                    bgdviewmodel.DefaultWallpaper.Add("/Images/default/default_0" + j + ".jpg");
                }
                else
                {
                    bgdviewmodel.DefaultWallpaper.Add("/Images/default/default_" + j + ".jpg");
                }
            }

            // Requires the resource key to exist, since a missing key yields null and ToString
            // would throw.
            bgdviewmodel.TitleText = Application.Current.Resources["TmsChat_BackgroundWindow_Title_text"].ToString();
            this.Title = Application.Current.Resources["TmsChat_BackgroundWindow_Title_text"].ToString();
            this.FilePathList = filePathList;
        }

        /// <summary>
        /// BGPath must not be null; an empty list or empty first entry means no saved background.
        /// </summary>
        public BackgroundDialog(List<int> selectedNumList, List<string> BGPath, string windowTitle, bool defaultBGVisibility = false)
        {
            InitializeComponent();

            DataContext = bgdviewmodel;
            SelectedNumList = selectedNumList;

            bgdviewmodel.DefaultWallpaper = new ObservableCollection<string>();
            bgdviewmodel.DefaultWallpaper.Add("FilePickBG");
            // 기본 선택 - 저장된 파일 경로가 있는 경우
            if (BGPath.Count > 0 && BGPath[0].Length > 0)
            {
                if (!BGPath[0].StartsWith("/Images/default/default_") && !BGPath[0].StartsWith("/Images/default/project_"))
                {
                    bgdviewmodel.DefaultWallpaper.Add(BGPath[0]);
                    bgdviewmodel.CurrentDefaultWallpaper = BGPath[0];
                }
                bgdviewmodel.DefaultBG = false;
            }
            else
            {
                // With nothing saved and the default-background option shown, -1 marks the default
                // background as the starting choice.
                if (defaultBGVisibility)
                {
                    SelectedNumList.Add(-1);
                    bgdviewmodel.DefaultBG = true;
                }
            }

            bgdviewmodel.DefaultBGVisibility = defaultBGVisibility;
            bgdviewmodel.DefaultWallpaper.Add("default");

            for (int j = 0; j <= 19; j++)
            {
                if (j < 10)
                {
                    bgdviewmodel.DefaultWallpaper.Add("/Images/default/default_0" + j + ".jpg");
                }
                else
                {
                    bgdviewmodel.DefaultWallpaper.Add("/Images/default/default_" + j + ".jpg");
                }
            }

            // A saved built-in path is matched only after the built-in entries exist. Any "/PC" in
            // it is replaced with "/" first.
            if (BGPath.Count > 0 && BGPath[0].Length > 0 && (BGPath[0].StartsWith("/Images/default/default_") || BGPath[0].StartsWith("/Images/default/project_")))
            {
                bgdviewmodel.CurrentDefaultWallpaper = BGPath[0].Replace("/PC", "/");
            }

            bgdviewmodel.TitleText = windowTitle;
            // The window title comes from resources, while the passed windowTitle goes to the
            // bound TitleText.
            this.Title = Application.Current.Resources["TACO_BackgroundWindow_Title_text"].ToString();

            OriBG = BGPath;
        }

        /// <summary>
        /// Cancels by emptying every caller-shared list, so the caller sees no choice. Enter,
        /// Ctrl+B and an unchanged OK also come here.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedNumList != null)
                SelectedNumList.Clear();

            if (OriBG != null) 
                OriBG.Clear();

            if (FilePathList != null)
                FilePathList.Clear();

            this.Close();
        }

        /// <summary>
        /// 사진 변경
        /// </summary>
        private void Image_PreviewMouseUp(object sender, RoutedEventArgs e)
        {
            string fileName = "";
            // Throws if CurrentDefaultWallpaper is null, which DefaultBG_MouseLeftButtonDown sets.
            if (bgdviewmodel.CurrentDefaultWallpaper.Equals("FilePickBG"))
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "Image Files(*.jpg; *.jpeg; *.bmp; *.gif; *.png)|*.jpg; *.jpeg; *.bmp; *.gif; *.png";
                openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                
                  if (openFileDialog.ShowDialog() == true)
                {
                    fileName = openFileDialog.FileName;
                    // If index 1 already holds a "C:\" path, the new pick is inserted before it.
                    // Otherwise the entry at index 1 is overwritten with the pick.
                    if (bgdviewmodel.DefaultWallpaper.Count > 1 && bgdviewmodel.DefaultWallpaper[1].StartsWith("C:\\"))
                    {
                        bgdviewmodel.DefaultWallpaper.Insert(1, fileName);
                    }
                    else
                    {
                        bgdviewmodel.DefaultWallpaper[1] = fileName;
                    }
                   
                    myList.SelectedIndex = 1;
                }
                else
                {
                    // A cancelled picker leaves every list unchanged.
                    return;
                }
            }
            else
            {
                fileName = bgdviewmodel.CurrentDefaultWallpaper;
            }

            if (SelectedNumList == null)
            {
                FilePathList.Add(fileName);
            }
            else
            {
                SelectedNumList.Clear();

                // Dropping the last 6 characters ("NN.jpg") leaves the built-in prefix. For
                // example, "/Images/default/default_07.jpg" becomes "/Images/default/default_".
                if (fileName.Substring(0, fileName.Length - 6) == "/Images/default/default_")
                {
                    int SelectedNum = GetSelectedNumByName(fileName);

                    SelectedNumList.Add(SelectedNum);
                }
                else if (fileName == "default")
                {
                    int SelectedNum = GetSelectedNumByName(fileName);
                    SelectedNumList.Add(SelectedNum);
                }
                else
                {
                    // Custom files go to FilePathList and leave SelectedNumList empty, which
                    // btnOK_Click reads as "custom image".
                    FilePathList.Add(fileName);
                }
            }

            bgdviewmodel.DefaultBG = false;
        }

        /// <summary>
        /// Returns 0 for "default" and for any name not found. The search starts at index 1, so a
        /// match always gives 1 or more.
        /// </summary>
        private int GetSelectedNumByName(string filename)
        {
            if(filename.Equals("default"))
            {
                return 0;
            }

            int selectNum = 0;
            // Characters 16 to 25 of a built-in path are the bare name. For example,
            // "/Images/default/default_07.jpg" gives "default_07".
            string FILENAME = filename.Substring(16, 10);

            for(int i = 1; i < ConstantUtil.BG_LIST.Length; i++)
            {
                if(ConstantUtil.BG_LIST[i].Equals(FILENAME))
                {
                    selectNum = i;
                    break;
                }
            }

            return selectNum;
        }

        /// <summary>
        /// 대화상자에서 키보드로 닫기 처리
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // ENTER 입력 => 닫기
            if (e.Key == Key.Enter)
            {
                btnClose_Click(sender, e);
            }

            // Control + B 입력 => 닫기
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.B)
                {
                    btnClose_Click(sender, e);
                }
            }
        }

        /// <summary>
        /// Same as the saved path leads to cancel. A number in SelectedNumList clears OriBG so the
        /// caller uses the number. Otherwise the selected file is compressed and its new path
        /// stored at OriBG[0]. Nothing selected with the default background on clears OriBG.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (myList.SelectedIndex != -1)
            {
                if (SelectedNumList != null)
                {
                    if (OriBG.Count > 0 && myList.SelectedItem.ToString() == OriBG[0])
                    {
                        btnClose_Click(sender, e);
                    }

                    else
                    {
                        if (SelectedNumList.Count > 0)
                        {
                            OriBG.Clear();
                        }

                        else
                        {
                            try
                            {
                                string NewBG = "";
                                NewBG = ImageUtil.CompressImageTempSave(myList.SelectedItem.ToString(), 100);
                                if (OriBG.Count > 0)
                                {
                                    OriBG[0] = NewBG;
                                }
                                else
                                {
                                    OriBG.Add(NewBG);
                                }

                            }
                            catch (Exception ex)
                            {
                                // On failure no path is returned: OriBG is emptied, the error
                                // logged and the window closed.
                                OriBG.Clear();
                                LogUtil.GetInstance().Debug(typeof(BackgroundDialogViewModel), "" + ex.Message);
                                this.Close();
                            }
                        }
                    }
                }

            }
            else if (bgdviewmodel.DefaultBGVisibility && bgdviewmodel.DefaultBG)
            {
                // 기본 배경으로 적용
                OriBG.Clear();
            }

            // DialogResult is set only when the default-background option is shown; otherwise the
            // caller reads only the shared lists.
            if (bgdviewmodel.DefaultBGVisibility)
            {
                DialogResult = true;

            }

            this.Close();
        }

        /// <summary>
        /// gridMain마우스로 클릭하여 이동시 포커스 관련 예외처리
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void gridMain_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is not down, and that exception is swallowed.
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// 기본 배경 mouseleftbuttondown 이벤트
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DefaultBG_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Turning the default background on replaces the selection with -1 and clears the
            // current wallpaper. SelectedNumList must not be null here.
            bgdviewmodel.DefaultBG = !bgdviewmodel.DefaultBG;

            if (bgdviewmodel.DefaultBG)
            {
                SelectedNumList.Clear();
                SelectedNumList.Add(-1);
                bgdviewmodel.CurrentDefaultWallpaper = null;
            }
        }
    }
}
