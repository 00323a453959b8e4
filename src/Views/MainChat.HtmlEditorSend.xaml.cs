/*
 * Sends the contents of the embedded Chromium HTML editor as a chat message. SendHtmlEditorContent
 * runs two scripts in webBrowser: first one for the plain text, then one for the HTML. It sends
 * only when the text is not blank and the HTML is not empty. The message list goes to the view
 * model's broadcast or normal send, depending on IsBroadcast, and afterwards newWb and
 * HtmlEditor_Click reset the editor.
 */
using CefSharp;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using GiphyDotNet.Model.Parameters;
using LetsControls;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace LorraRex.Views
{
    /// <summary>
    /// MainChat.xaml 
    /// </summary>
    public partial class MainChat : UserControl, IRecipient<MainChatViewModel.MainChatAction>
    {

        private delegate void DelegateFunc();

        private async void SendHtmlEditorContent()
        {
            if (webBrowser == null)
                return;
            try
            {
                JavascriptResponse textResponse = await webBrowser.EvaluateScriptAsync("EDITOR_TEXT_SCRIPT");
                string text = textResponse?.Result?.ToString() ?? string.Empty;
                // Whitespace-only text ends the method here, with nothing sent and the editor left
                // as it is; the text is used only for this check.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    JavascriptResponse htmlResponse = await webBrowser.EvaluateScriptAsync("EDITOR_HTML_SCRIPT");
                    string html = htmlResponse?.Result?.ToString() ?? string.Empty;
                    if (!string.IsNullOrEmpty(html))
                    {
                        html = html.Trim();
                        if (html.StartsWith("FIRST_PREFIX") || html.StartsWith("SECOND_PREFIX"))
                        {
                            html = html.Replace("OLD_PREFIX", "FIRST_PREFIX").Replace("OLD_PREFIX", "SECOND_PREFIX");
                        }
                        List<string> messages = new List<string>();
                        messages.Add(html);
                        // After this line and the next, the list holds two items: index 0 is
                        // MESSAGE_HEADER alone and index 1 is MESSAGE_HEADER followed by the
                        // trimmed HTML, so "<p>hi</p>" becomes ["MESSAGE_HEADER",
                        // "MESSAGE_HEADER<p>hi</p>"].
                        messages[0] = messages[0].Insert(0, "MESSAGE_HEADER");
                        messages.Insert(0, "MESSAGE_HEADER");
                        if (viewModel.IsBroadcast)
                            viewModel.SendBroadcastMessages(messages);
                        else
                            viewModel.SendMessages(messages, null);
                        newWb();
                        HtmlEditor_Click(null, null);
                    }
                }
            }
            catch (Exception ex)
            {
                // A script or send error gets the same reset as a successful send, and only the
                // exception message is logged.
                newWb();
                HtmlEditor_Click(null, null);
                LorraRex.Util.LogUtil.GetInstance().Debug(typeof(MainChat), ex.Message);
            }
        }
    }
}
