/*
 * Wires the chat view's sticker, message and link clicks to the view model, and drives an embedded
 * browser that works as a rich-text HTML editor. Sticker checks read the sticker and order lists
 * from DataManager and match product ids as strings. The HTML editor keeps one browser in the
 * webBrowser field: newWb replaces it, ColseHtmlMode disposes it, and each formatting button sends
 * a document.execCommand script to it only while it exists. viewModel.HtmlMode says whether the
 * editor is open, and HtmlEditor_Click is the only method here that flips it.
 */
#region

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using Microsoft.Win32;
using TheArtOfDev.HtmlRenderer.WPF;
using static LorraRex.ViewModel.MainChatViewModel;
using Application = System.Windows.Application;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Stream = System.IO.Stream;
using StreamWriter = System.IO.StreamWriter;
using UserControl = System.Windows.Controls.UserControl;
using Clipboard = System.Windows.Clipboard;

#endregion

namespace LorraRex.Views;

/// <summary>
///     MainChat.xaml에 대한 상호 작용 논리
/// </summary>
public partial class MainChat : UserControl, IDisposable, IRecipient<MainChatAction>
{
    private void ShowStickerShop(string productId)
    {
        var window = new StickerGiphyWindow(productId);
        window.SetMainChatViewModel(viewModel);
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Owner = DialogUtil.FindOwnerWindow(this);

        // 종료될 때 쯤 mainWindow의 왼쪽 아래에 생기도록 한다
        var screenPoint = window.Owner.PointToScreen(new Point(0, 0));
        // PointToScreen gives device pixels, so the point is turned back into device-independent
        // units to match the Width, Height, Left and Top values used below.
        var ownerPoint = PresentationSource.FromVisual(window.Owner).CompositionTarget.TransformFromDevice
            .Transform(new Point(screenPoint.X, screenPoint.Y));

        // When the owner is the main window, the width of its side menu is added so the window is
        // placed against the menu's right edge rather than the window's own left edge.
        var widthAdjust = (window.Owner is MainWindow ? (window.Owner as MainWindow).MainMenuControl.ActualWidth : 0);
        // The shop's right edge lines up with that point and its bottom with the owner's bottom.
        // For example, with the owner at X=100, a 60-wide menu and a 400-wide shop, left is
        // 100+60-400 = -240.
        var left = ownerPoint.X + widthAdjust - window.Width;
        var top = ownerPoint.Y + window.Owner.Height - window.Height;

        // Only the left edge is clamped, so -240 becomes 0. The top is not clamped.
        window.Left = left < 0 ? 0 : left;
        window.Top = top;
        window.Show();
    }

    /// <summary>
    /// Does a linear scan of the order list and compares productId with each entry's ToString(). It
    /// returns true on the first match and false for an empty list.
    /// </summary>
    private bool IsInMyOrderList(string productId)
    {
        var isInList = false;
        var list = DataManager.GetInstance().GetMyOrderList();
        for (var i = 0; i < list.Count; i++)
            if (productId.Equals(list[i].ToString()))
            {
                isInList = true;
                break;
            }

        return isInList;
    }

    private void ShowStickerNotFound()
    {
        Window dialog = new SingleCustomDialog
        {
            Title = "",
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Text = Application.Current.Resources["R.String.str_NoStickerFound"].ToString()!
        };
        dialog.Owner = DialogUtil.FindOwnerWindow(this);
        dialog.ShowDialog();
    }

    private void ShowNotFound()
    {
        Window dialog = new SingleCustomDialog
        {
            Title = "",
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Text = Application.Current.Resources["R.String.str_NotFound"].ToString()!
        };
        dialog.Owner = DialogUtil.FindOwnerWindow(this);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Looks in the owned-sticker array first, then in the full sticker info array. A match in
    /// either returns true, so the caller cannot tell which list the id came from.
    /// </summary>
    private bool CheckStickerExists(string showproduct)
    {
        var stickerMine = CommonUtil.GetJArray(DataManager.GetInstance().GetStickerMine());
        for (var i = 0; i < stickerMine.Count; i++)
        {
            var item = stickerMine[i] as JsonObject;
            var productId = item["_id"].ToString();

            if (productId.Equals(showproduct))
                return true;
        }

        var stickerInfo = JsonNode.Parse(DataManager.GetInstance().GetStickerInfo()) as JsonArray;
        for (var i = 0; i < stickerInfo.Count; i++)
        {
            var item = stickerInfo[i] as JsonObject;
            var productId = item["_id"].ToString();

            if (productId.Equals(showproduct))
                //getSAASStickers는 하고 getMystickers 는 안 한 상태임을 알려줌
                //즉, 서버에 저장을 위한 api sendMystickers 호출 필요 / sticker.data.mystickers 를 true로 변경
                return true;
        }

        return false;
    }

    /// <summary>
    /// Uses the same _id string match as CheckStickerExists, but against an array the caller passes
    /// in.
    /// </summary>
    private bool IsStickerMine(string showproduct, JsonArray mineProducts)
    {
        var isStickerMine = false;
        for (var i = 0; i < mineProducts.Count; i++)
        {
            var item = mineProducts[i] as JsonObject;
            var productId = item["_id"].ToString();

            if (productId.Equals(showproduct))
            {
                isStickerMine = true;
                break;
            }
        }

        return isStickerMine;
    }

    private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var quote = (sender as Grid).DataContext as BaseMessage;
        // Only quoted messages with a positive QuoteGlobalId can be scrolled to, so a zero or
        // negative id is ignored.
        if (quote == null || quote.QuoteGlobalId <= 0)
            return;
        viewModel.ScrollToQuote(quote);
    }


    private void BackToMessage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        viewModel.ScrollToBackMessage();
    }

    private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Sending is blocked entirely while the view model forbids messages, so the input box is
        // left untouched too.
        if (viewModel.BlockSendMessage)
            return;

        var data = (sender as Image).DataContext as StickerData;

        if (data != null)
        {
            viewModel.SendStickerData(data);
            textBoxChatRoom.Text = "";
            MentionList.Clear();
            // The pending draft save is cancelled before the now-empty input is stored for the
            // last room, so the stored draft matches the cleared text box.
            CancelSaveDraftThread();
            SaveInputText(viewModel.GetLastroom());
            viewModel.ShowStickerHint = false;
        }
    }

    private void resizeHtmlMsgPanel(object sender, EventArgs e)
    {
        if (sender is HtmlPanel)
        {
            var htmlPanel = (sender as HtmlPanel);
            var width = htmlPanel.ActualWidth;
            // Widths up to 340 grow by 10 and anything wider is set to 350. For example, 200
            // becomes 210, and both 340 and 345 become 350, so the panel never exceeds 350.
            htmlPanel.Width = width <= 340 ? width + 10 : 350;
        }
    }

    private void HtmlLabel_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.C && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            try
            {
                // Clipboard access can throw when another process holds the clipboard, so any
                // failure is swallowed and the copy does nothing.
                Clipboard.SetDataObject(((sender as HtmlLabel) as HtmlControl).SelectedText);
            }
            catch (Exception)
            {
            }
    }

    private void HtmlLable_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Focus is taken only when text is selected, so that the Ctrl+C KeyDown handler above
        // receives the key.
        if (((sender as HtmlLabel) as HtmlControl).SelectedText != "") (sender as HtmlLabel).Focus();
    }

    private void Grid_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
    {
        // The sender here is the Border that holds the link preview, not a Grid.
        var message = (sender as Border).DataContext as BaseMessage;
        if (message == null)
            return;

        var link = "";

        // Only Message and GroupMessage carry a UrlLink. Any other message type leaves link empty,
        // so nothing is opened.
        switch (message)
        {
            case Message msg:
                link = msg.UrlLink;
                break;
            case GroupMessage groupMsg:
                link = groupMsg.UrlLink;
                break;
        }

        if (link.Length > 0)
            try
            {
                if (CommonUtil.IsValidUrl(link))
                {
                    var uri = new Uri(link);
                    var info = new ProcessStartInfo(uri.AbsoluteUri);
                    // UseShellExecute is needed to hand a URL to the default browser. Without it
                    // Process.Start treats the string as an executable path.
                    info.UseShellExecute = true;
                    Process.Start(info);
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(MainChat), "[LinkClick] Exception:" + ex.Message);
            }
    }

#region HTML Editor

    private void HtmlEditor_Click(object sender, RoutedEventArgs e)
    {
        if (viewModel.BlockSendMessage)
            return;

        // A fresh browser is built only when entering HTML mode. When leaving, the flag is just
        // flipped back and the browser stays in place.
        if (!viewModel.HtmlMode)
            newWb();

        viewModel.HtmlMode = !viewModel.HtmlMode;
    }

    ///<summary>
    ///새로운 Browser 생성
    ///</summary> 
    public void newWb()
    {
        //webBrowser 해제
        try
        {
            // The old browser is unhooked, removed from the grid and disposed before being
            // replaced. Any error during teardown is ignored so that creating the new one still
            // goes ahead.
            if (webBrowser != null)
            {
                webBrowser.IsBrowserInitializedChanged -= WebBrowser_IsBrowserInitializedChanged;

                gridWebBrowser.Children.Remove(webBrowser);
                webBrowser.Dispose();
                webBrowser = null;
            }
        }
        catch
        {
        }


        // The factory returns null if the browser cannot be created and reports the exception
        // through the logging callback, so every later use checks webBrowser for null.
        webBrowser = RtcCallWindowNewBrowserFactory.TryCreateBrowser(DataManager.CefInialized, null,
            ex => LogUtil.GetInstance().Error(typeof(MainChat), $"Could not instantiate WebView. Exception: {ex}"));
        if (webBrowser != null)
        {
            var htmlHeader = LorraRex.Util.CommonUtil.GetWebBrowserHtmlHeader();
            webBrowser.IsBrowserInitializedChanged += WebBrowser_IsBrowserInitializedChanged;
            gridWebBrowser.Children.Add(webBrowser);

            webBrowser.LoadHtml(htmlHeader);

            // A new editor starts with the heading label on paragraph and the colour indicator on
            // black, matching a blank document.
            txtHeading.Text = "p";
            viewModel.RectColor = new SolidColorBrush(Color.FromRgb(0, 0, 0));
        }
    }

    private void WebBrowser_IsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Focus is moved only once the browser reports it is initialized. The webBrowser check is
        // repeated inside the deferred call because the browser may be disposed before that call
        // runs.
        if ((bool)e.NewValue && webBrowser != null)
            DispatcherUtil.BeginInvoke(
                () =>
                {
                    if (webBrowser != null)
                    {
                        webBrowser.Focus();
                        webBrowser.ExecuteScriptAsync("document.body.focus()");
                    }
                }, 0);
    }

    /// <summary>
    /// This and the following buttons apply a browser editing command to the current selection.
    /// They do nothing while no browser exists.
    /// </summary>
    private void SettingsBold_Click(object sender, RoutedEventArgs e)
    {
        if (webBrowser != null)
            webBrowser.ExecuteScriptAsync("document.execCommand('bold', false)");
    }

    private void SettingsItalic_Click(object sender, RoutedEventArgs e)
    {
        if (webBrowser != null)
            webBrowser.ExecuteScriptAsync("document.execCommand('italic', false)");
    }


    private void SettingsUnderLine_Click(object sender, RoutedEventArgs e)
    {
        if (webBrowser != null)
            webBrowser.ExecuteScriptAsync("document.execCommand('underline', false)");
    }


    private void SettingsStrike_Click(object sender, RoutedEventArgs e)
    {
        if (webBrowser != null)
            webBrowser.ExecuteScriptAsync("document.execCommand('strikethrough', false);");
    }


    private void SettingsInsertOrderedList_Click(object sender, RoutedEventArgs e)
    {
        if (webBrowser != null)
            webBrowser.ExecuteScriptAsync("document.execCommand('insertOrderedList', false);");
    }

    private void SettingsBullets_Click(object sender, RoutedEventArgs e)
    {
        if (webBrowser != null)
            webBrowser.ExecuteScriptAsync("document.execCommand('insertUnorderedList', false);");
    }

    private void BtnHeadingMenu_Click(object sender, RoutedEventArgs e)
    {
        PopupMenu.IsOpen = !PopupMenu.IsOpen;
    }

    private void SettingHeading(object sender, RoutedEventArgs e)
    {
        // Each heading button supplies its label through Content and the block tag to apply
        // through Uid.
        var heading = (sender as Button).Content.ToString();
        var value = (sender as Button).Uid;
        if (webBrowser != null)
        {
            webBrowser.ExecuteScriptAsync("document.execCommand('formatBlock', false,'" + value + "');");
            txtHeading.Text = heading;
        }
    }

    private void SettingsFontColor_Click(object sender, RoutedEventArgs e)
    {
        // The WinForms colour dialog returns a System.Drawing colour, so its channels are copied
        // into a WPF Color for the indicator brush.
        var color = new System.Windows.Media.Color();

        using (var colorDlg = new System.Windows.Forms.ColorDialog())
        {
            colorDlg.AllowFullOpen = false;
            colorDlg.FullOpen = false;
            var showDialog = colorDlg.ShowDialog();
            if (showDialog == System.Windows.Forms.DialogResult.OK)
            {
                color.A = colorDlg.Color.A;
                color.B = colorDlg.Color.B;
                color.G = colorDlg.Color.G;
                color.R = colorDlg.Color.R;
                if (webBrowser != null)
                {
                    // Only R, G and B are sent, so the alpha channel is dropped. For example, pure
                    // red gives rgb(255, 0, 0).
                    var value = string.Format("{0}, {1}, {2}", color.R, color.G, color.B);
                    webBrowser.ExecuteScriptAsync("document.execCommand('forecolor', false,'rgb(" + value + ")');");
                    viewModel.RectColor = new SolidColorBrush(color);
                }
            }
        }
    }


    /// <summary>
    /// Returns true if HTML mode was open and has now been closed, and false if there was nothing
    /// to close.
    /// </summary>
    public bool ColseHtmlMode()
    {
        if (viewModel.HtmlMode)
        {
            PopupMenu.IsOpen = false;
            if (webBrowser != null)
            {
                // Uses the same teardown as newWb, so no browser stays alive after the editor
                // closes.
                webBrowser.IsBrowserInitializedChanged -= WebBrowser_IsBrowserInitializedChanged;
                gridWebBrowser.Children.Remove(webBrowser);
                webBrowser.Dispose();
                webBrowser = null;
            }

            // With HtmlMode still true, this handler skips newWb and just flips the flag off.
            HtmlEditor_Click(null, null);
            return true;
        }
        else
        {
            return false;
        }
    }

#endregion
}
