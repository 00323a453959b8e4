/*
 * Sends clipboard images as chat image messages, turns rich-text pastes into plain text, and
 * builds context menus for message rows in the chat view. On paste, a bitmap, or RTF that also
 * carries a bitmap, is saved as a PNG under the view model's temp image folder. Its path, prefixed
 * with the image tag, is then sent as a broadcast or normal message, and the textbox paste is
 * cancelled. The context-menu handler finds the selected text from an HtmlLabel, RichTextBox or
 * TextBox and passes it with the row's data context to BuildMenu. The resulting menu is opened and
 * kept in CurrentContextMenu.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using CefSharp;
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using LorraRex.Command;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using TheArtOfDev.HtmlRenderer.WPF;
using Point = System.Windows.Point;
using Binding = System.Windows.Data.Binding;
using System.Windows.Documents.Serialization;
using Microsoft.Win32;
using System.Windows.Threading;
using LorraRex.Views;
using GiphyDotNet.Model.Results;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Interop;
using System.Security.Cryptography;
using System.CodeDom;
using Message = LorraRex.DB.Data.Message;
using HtmlLabel = TheArtOfDev.HtmlRenderer.WPF.HtmlLabel;
using System.Windows.Media.Effects;
using FormsSize = System.Drawing.Size;
using System.Diagnostics;
using System.Web;
using FlowDocument = System.Windows.Documents.FlowDocument;
using static LorraRex.Util.LogUtil;

namespace LorraRex.Views
{
    /// <summary>
    /// MainChat.xaml の相互作用ロジック
    /// </summary>
    public partial class MainChat : UserControl, IRecipient<MainChatViewModel.MainChatAction>, IDisposable
    {
        /// <summary>
        /// Shows a modal notice, with its title and text taken from application resources, and
        /// blocks until the user closes it.
        /// </summary>
        private void ShowReportSuccessDialog()
        {
            Window singleCustomDialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["TXT_MSG_NOTIFICATION_HEADER_REPORTS_COMPLETE"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["TXT_MSG_NOTIFICATION_REPORTS_COMPLETE"].ToString()
            };
            // CenterOwner needs an owner to center on, so the owner is set before ShowDialog.
            singleCustomDialog.Owner = DialogUtil.FindOwnerWindow(this);
            singleCustomDialog.ShowDialog();
        }

        /// <summary>
        /// Runs before the chat textbox applies pasted data, so it can reroute images or change the
        /// format that gets inserted.
        /// </summary>
        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            try
            {
                // Cancelling the command stops the textbox from inserting the bitmap after it has
                // already been sent as an image message.
                if (e.FormatToApply == DataFormats.Bitmap)
                {
                    SendImageFromClipBoard();
                    e.CancelCommand();
                    return;
                }
                // check pasted data (rtf) contains image 
                if (e.FormatToApply == DataFormats.Rtf && e.SourceDataObject.GetDataPresent(DataFormats.Bitmap, true))
                {
                    // Send image
                    SendImageFromClipBoard();
                    // cancel TextBox paste
                    e.CancelCommand();
                    return;
                }
                // The FormatToApply setter rejects a format that the source data does not hold, so
                // plain Text is tried when UnicodeText is refused.
                if (e.FormatToApply == DataFormats.Xaml || e.FormatToApply == DataFormats.Rtf)
                {
                    // HTML will fail, RTF will bring back formatting (such as bold and color).
                    try
                    {
                        e.FormatToApply = DataFormats.UnicodeText;
                    }
                    catch (Exception)
                    {
                        e.FormatToApply = DataFormats.Text;
                    }
                }
                // Only non-image pastes reach this line, and the box is switched to accept line
                // breaks before the paste goes ahead.
                textBoxChatRoom.AcceptsReturn = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the clipboard through Windows Forms, and does nothing when the clipboard holds no
        /// image.
        /// </summary>
        public void SendImageFromClipBoard()
        {
            System.Drawing.Image clipboardImage = System.Windows.Forms.Clipboard.GetImage();
            if (clipboardImage != null)
            {
                try
                {
                    // The temp folder is created on demand, so the first image saved after the
                    // folder is removed still has a place to go.
                    if (!Directory.Exists(viewModel.TempImgDir))
                    {
                        viewModel.CreateTempDir();
                    }
                    // 保存名作成
                    var fileName = Guid.NewGuid().ToString() + ".png";
                    // 保存先@Path作成
                    var filePath = Path.Combine(viewModel.TempImgDir, fileName);
                    // A new GUID name is drawn for as long as a file with the current name exists,
                    // so an existing image is never overwritten.
                    while (File.Exists(filePath))
                    {
                        fileName = Guid.NewGuid().ToString() + ".png";
                        filePath = Path.Combine(viewModel.TempImgDir, fileName);
                    }
                    // クリップボードから取得した画像を保存
                    clipboardImage.Save(filePath, ImageFormat.Png);
                    //画像をメッセージに送信
                    if (viewModel.IsBroadcast)
                    {
                        // The message body is the image tag followed by the full local file path.
                        // Broadcast mode sends it through the broadcast path, and otherwise it
                        // goes as a normal message.
                        viewModel.SendBroadcastMessages(new List<string>
                        {
                            LorraRex.Util.ConstantUtil.IMG_TAG + filePath
                        });
                    }
                    else
                    {
                        viewModel.SendMessages(new List<string>
                        {
                            LorraRex.Util.ConstantUtil.IMG_TAG + filePath
                        }, null);
                    }
                }
                catch (Exception exception)
                {
                    // A failure while saving or sending is logged with its stack trace, and an
                    // error dialog is queued on the dispatcher.
                    LogUtil.GetInstance().Debug(typeof(MainChat), "SendImage exception:" + exception.Message + "=>" + exception.StackTrace);
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        ShowServiceErrorDialog("");
                    });
                }
            }
        }
        /// <summary>
        /// Builds the menu per right-click, so its items can depend on the clicked message and on
        /// any text selected inside it.
        /// </summary>
        private void Grid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                // While rows are in check-selection mode, no menu is shown at all.
                if (viewModel.ShowCheck)
                {
                    e.Handled = true;
                    return;
                }
                string selectedText = "";
                // HtmlLabel keeps its own text selection, so its SelectedText is read directly.
                if (e.OriginalSource is HtmlLabel label)
                {
                    selectedText = label.SelectedText;
                }
                else
                {

                    DependencyObject element = (DependencyObject)e.OriginalSource;

                    // Run, Hyperlink, Paragraph and FlowDocument are content elements outside the
                    // visual tree, so they are walked up through their logical parent. Other
                    // elements use the visual parent. The walk stops at a RichTextBox or at the
                    // top of the tree.
                    if (element is Run || element is Hyperlink || element is FlowDocument || element is Paragraph)
                    {
                        while (element != null && !(element is RichTextBox))
                        {
                            if (element is Run || element is Hyperlink || element is FlowDocument || element is Paragraph)
                            {
                                element = LogicalTreeHelper.GetParent(element);
                            }
                            else
                            {
                                element = VisualTreeHelper.GetParent(element);
                            }
                        }
                        var fwElement = element as FrameworkElement;
                        if (fwElement is TextBox T_B)
                        {
                            selectedText = T_B.SelectedText;
                        }
                        else if (fwElement is RichTextBox R_B)
                        {
                            selectedText = R_B.Selection.Text;
                        }
                    }
                    else
                    {
                        // For other sources, the element that raised the event is checked for a
                        // text selection instead.
                        FrameworkElement fe_source = e.Source as FrameworkElement;
                        if (fe_source is TextBox T_B)
                        {
                            selectedText = T_B.SelectedText;
                        }
                        else if (fe_source is RichTextBox R_B)
                        {
                            selectedText = R_B.Selection.Text;
                        }
                    }
                }
                // The row's data context decides which menu is built, and rows without one get no
                // custom menu.
                var dataContext = (sender as FrameworkElement).DataContext;
                if (dataContext == null)
                {
                    return;
                }
                // Only these five message kinds get a built menu. Any other data context leaves
                // the event unhandled, so the default behaviour applies.
                if (dataContext is LorraRex.DB.Data.Message || dataContext is GroupMessage || dataContext is Announce || dataContext is BroadcastMessage || dataContext is AlbumMediaData)
                {
                    e.Handled = true;
                    (sender as FrameworkElement).ContextMenu = BuildMenu(dataContext, selectedText);
                    // An empty or null menu is never opened, which avoids showing a blank popup.
                    if ((sender as FrameworkElement).ContextMenu is not null && (sender as FrameworkElement).ContextMenu.Items.Count > 0)
                    {

                        // Called with the clicked message and false before the menu opens.
                        CheckUnselectAll(dataContext as BaseMessage, false);

                        (sender as FrameworkElement).ContextMenu.IsOpen = true;
                        // The open menu is kept in CurrentContextMenu so other handlers can reach
                        // it.
                        CurrentContextMenu = (sender as FrameworkElement).ContextMenu;
                    }
                }
            }
            catch
            {
                // Any exception while building the menu still marks the event handled, so no
                // default menu appears in its place.
                e.Handled = true;
            }
        }
    }
}
