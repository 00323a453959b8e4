/*
 * Code-behind for the chat bubble and appearance settings, backed by a SettingChatBubbleViewModel
 * used as DataContext. A bubble colour is picked locally with Color_Click and only committed by
 * Save_Click, which sends it to the server on a pool thread while a modal progress dialog blocks
 * the UI. Only on a result of 1 is the colour then stored and announced. Wallpaper and font size
 * are applied immediately: each is written with SetSetting and announced to the main chat through
 * WeakReferenceMessenger as a MainChatAction, with the new value as Param.
 */
using LorraRex.ViewModel;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Text.Json.Nodes;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;

using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Util;
using CommunityToolkit.Mvvm.Messaging;
using static LorraRex.ViewModel.SettingChatBubbleViewModel;
using CommunityToolkit.Mvvm.Messaging.__Internals;
using LorraRex.Util.NewMvvmAction;

namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for SettingChatBubble.xaml
    /// </summary>
    public partial class SettingChatBubble : UserControl
    {
        SettingChatBubbleViewModel viewModel;

        /// <summary>
        /// Opened by ShowProgressDialog and closed from the UpdateProfile callbacks through the
        /// dispatcher.
        /// </summary>
        Window progressDialog;

        public SettingChatBubble()
        {
            InitializeComponent();

            viewModel = new SettingChatBubbleViewModel();
            DataContext = viewModel;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The request runs on the thread pool because ShowProgressDialog below blocks this
            // thread in ShowDialog until a callback closes the dialog.
            ThreadPool.QueueUserWorkItem(o =>
            {
                Api.Account.AccountManager.GetInstance().UpdateProfile(
                    data =>
                    {
                        JsonObject json = data as JsonObject;

                        try
                        {
                            // A missing key or a non-numeric value throws and ends in the catch
                            // below, which is handled the same way as a rejected result.
                            int result = int.Parse(json[dbzi.ro9grkz0("", "", 1, 6)].ToString());
                            if (result == 1)
                            {
                                // ColorIndex is read when the response arrives, and the message
                                // below is sent from the callback's thread, not through the
                                // dispatcher.
                                int bubbleColorIndex = viewModel.ColorIndex;
                                DataManager.GetInstance().SetTextBubbleColor(bubbleColorIndex);

                                WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction()
                                {
                                    Type = MainChatViewModel.MainChatActionType.ChangeBubbleColor
                                });

                                // UI work is marshalled back with DispatcherUtil.BeginInvoke
                                // because this code runs on the callback's thread.
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    viewModel.SetCanSave();

                                    progressDialog?.Close();
                                });
                            }
                            else
                            {
                                // Any result other than 1 closes the progress dialog first, so the
                                // error dialog can be shown modally.
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    progressDialog?.Close();

                                    ShowServiceErrorDialog();
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                progressDialog?.Close();

                                ShowServiceErrorDialog();
                            });
                        }
                    }, ex =>
                    {
                        // Transport failure reported by UpdateProfile's error callback is handled
                        // exactly like a rejected result.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            progressDialog?.Close();

                            ShowServiceErrorDialog();
                        });
                    }, DataManager.GetInstance().GetAccountId()
                    , DataManager.GetInstance().GetSetting(SettingKeys.Token)
                    , null
                    , null
                    , viewModel.ColorIndex);
            });

            // Modal: execution stays here until the dialog is closed by one of the callbacks
            // above.
            ShowProgressDialog();
        }

        private void Color_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when the radio button ends up checked; each button's DataContext is the
            // BubbleColor it represents, whose index and two example colours are copied into the
            // view model.
            if ((sender as RadioButton).IsChecked.GetValueOrDefault())
            {
                BubbleColor color = (sender as RadioButton).DataContext as BubbleColor;

                viewModel.ColorIndex = color.Index;
                viewModel.ColorExample1 = color.Color1;
                viewModel.ColorExample2 = color.Color2;
                viewModel.SetExampleFontColor();

                // Enables saving; nothing is persisted until Save_Click succeeds.
                viewModel.SetCanSave();
            }
        }

        private void WallPaper_Click(object sender, MouseButtonEventArgs e)
        {
            List<int> selectedBgs = new List<int>();
            List<string> selectedWallpaper = new List<string>();

            // A value longer than two characters is treated as a wallpaper file path, a shorter
            // non-empty one as an index into ConstantUtil.BG_LIST. For example "3" builds a path
            // around BG_LIST[3], while a non-number or an out-of-range index falls back to an
            // empty entry.
            if (viewModel.ChatWallPaper.Length > 2)
            {
                // new
                selectedWallpaper.Add(viewModel.ChatWallPaper);
            }
            else
            {
                if (viewModel.ChatWallPaper.Length > 0)
                {
                    try
                    {
                        // old
                        selectedWallpaper.Add(dbzi.ro9grkz0("", "", 3, 21) + ConstantUtil.BG_LIST[int.Parse(viewModel.ChatWallPaper)] + dbzi.ro9grkz0("", "", 1, 4));
                    }
                    catch
                    {
                        selectedWallpaper.Add("");
                    }
                }
                else
                {
                    // none
                    selectedWallpaper.Add("");
                }
            }

            // The two lists carry the current selection into the modal dialog and are read back
            // after it closes.
            BackgroundDialog dialog = new BackgroundDialog(selectedBgs, selectedWallpaper, Application.Current.Resources[dbzi.ro9grkz0("", "", 2, 13)].ToString(), false);
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();

            // selectedWallpaper already holds one entry before the dialog opens, so the copy
            // branch runs unless the dialog empties that list.
            if (selectedBgs.Count > 0 || selectedWallpaper.Count > 0)
            {
                // save new bg to runtime workspace (copy)
                string newBg = "";

                if (selectedWallpaper.Count > 0)
                {
                    try
                    {
                        // The chosen file is copied into a subfolder of the DataManager folder,
                        // created on first use.
                        newBg = DataManager.GetInstance().GetFolder() + dbzi.ro9grkz0("", "", 2, 12);

                        if (!Directory.Exists(newBg))
                        {
                            Directory.CreateDirectory(newBg);
                        }

                        // The copy gets a fixed base name plus the source extension, and File.Copy
                        // overwrites, so a later pick with the same extension replaces the earlier
                        // copy.
                        newBg = newBg + dbzi.ro9grkz0("", "", 3, 23) + Path.GetExtension(selectedWallpaper[0]);
                        File.Copy(selectedWallpaper[0], newBg, true);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(MainChat), dbzi.ro9grkz0("", "", 2, 11) + ex.Message);

                        // An empty entry makes File.Copy throw, which lands here; the error is
                        // logged and the stored wallpaper stays unchanged.
                        return;
                    }
                }
                else
                {
                    // Choosing the same built-in background again does nothing.
                    if (selectedBgs[0].ToString() == viewModel.ChatWallPaper)
                    {
                        return;
                    }

                    newBg = selectedBgs[0].ToString();
                }

                // The view model, the stored ChatWallpaper setting and the main chat all receive
                // the same value, either the copied file path or the index as text.
                viewModel.ChatWallPaper = newBg;
                DataManager.GetInstance().SetSetting(SettingKeys.ChatWallpaper, newBg);

                WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction()
                {
                    Type = MainChatViewModel.MainChatActionType.ChangeWallPaper,
                    Param = newBg
                });
            }
        }

        private void ShowProgressDialog()
        {
            progressDialog = new ProgressDialog();
            progressDialog.Owner = DialogUtil.FindOwnerWindow(this);
            // Blocks until Close is called on progressDialog.
            progressDialog.ShowDialog();
        }

        private void ShowServiceErrorDialog()
        {
            // Modal error dialog centred on the window that owns this control.
            Window dialog = new ServerErrorDialog(true);
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        private void FontSize_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A fresh menu is built on every click and attached to the element that raised the
            // event before it is opened.
            FrameworkElement menuButton = e.Source as FrameworkElement;
            menuButton.ContextMenu = BuildMenu();
            menuButton.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Four items, each shown in the font size it selects; the stored value is that size minus
        /// 14, so 12, 14, 16 and 20 give -2, 0, 2 and 6.
        /// </summary>
        private ContextMenu BuildMenu()
        {
            ContextMenu menu = new ContextMenu();

            MenuItem item = new MenuItem();
            item.Header = Application.Current.Resources[dbzi.ro9grkz0("", "", 2, 16)].ToString();
            item.FontSize = 12;
            item.Click += (subsender, sube) =>
            {
                viewModel.FontSize = -2;
                // Saved as text in settings, but sent as an int in the message Param.
                DataManager.GetInstance().SetSetting(SettingKeys.FontSize, viewModel.FontSize.ToString());

                WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction()
                {
                    Type = MainChatViewModel.MainChatActionType.FontSizeChange,
                    Param = viewModel.FontSize
                });
            };
            menu.Items.Add(item);

            item = new MenuItem();
            item.Header = Application.Current.Resources[dbzi.ro9grkz0("", "", 2, 16)].ToString();
            item.FontSize = 14;
            item.Click += (subsender, sube) =>
            {
                viewModel.FontSize = 0;
                DataManager.GetInstance().SetSetting(SettingKeys.FontSize, viewModel.FontSize.ToString());

                WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction()
                {
                    Type = MainChatViewModel.MainChatActionType.FontSizeChange,
                    Param = viewModel.FontSize
                });
            };
            menu.Items.Add(item);

            item = new MenuItem();
            item.Header = Application.Current.Resources[dbzi.ro9grkz0("", "", 2, 16)].ToString();
            item.FontSize = 16;
            item.Click += (subsender, sube) =>
            {
                viewModel.FontSize = 2;
                DataManager.GetInstance().SetSetting(SettingKeys.FontSize, viewModel.FontSize.ToString());

                WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction()
                {
                    Type = MainChatViewModel.MainChatActionType.FontSizeChange,
                    Param = viewModel.FontSize
                });
            };
            menu.Items.Add(item);

            item = new MenuItem();
            item.Header = Application.Current.Resources[dbzi.ro9grkz0("", "", 3, 17)].ToString();
            item.FontSize = 20;
            item.Click += (subsender, sube) =>
            {
                viewModel.FontSize = 6;
                DataManager.GetInstance().SetSetting(SettingKeys.FontSize, viewModel.FontSize.ToString());

                WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction()
                {
                    Type = MainChatViewModel.MainChatActionType.FontSizeChange,
                    Param = viewModel.FontSize
                });
            };
            menu.Items.Add(item);

            return menu;
        }

        private void CancelSave_Click(object sender, RoutedEventArgs e)
        {
            // Discards an unsaved pick by restoring the colour last stored through
            // SetTextBubbleColor.
            viewModel.CanSave = false;

            viewModel.ReSetBubbleColor(DataManager.GetInstance().GetTextBubbleColor());
        }
    }
}
