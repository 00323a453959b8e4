/*
 * Handles sending typed chat text and turning links inside received message bubbles into clickable
 * hyperlinks, plus cancelling a file transfer when its bubble image is clicked. DoSendMessage
 * reads the input box, handles a few typed commands, wraps the text with the quote or edit header,
 * hands it to the view model and then resets the input, mention list and draft. Link rendering is
 * a three-step handshake on each message TextBox: TextBox_DataContextChanged shrinks MaxWidth to 1
 * when the pattern matches, TextBox_Changed restores 350, and TextBox_SizeChanged then builds a
 * FlowDocument of runs and hyperlinks at the measured width and swaps it into the sibling
 * RichTextBox. Image_MouseUp maps the clicked element back to its Message or GroupMessage and
 * cancels either the upload or the download.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using LorraRex.ViewModel;
using LorraRex.Views;
using Microsoft.Xaml.Behaviors;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Size = System.Windows.Size;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace LorraRex.Views;

/// <summary>
/// MainChat.xaml에 대한 상호 작용 논리
/// </summary>
public partial class MainChat : UserControl, IDisposable, IRecipient<MainChatViewModel.MainChatAction>
{
    /// <summary>
    /// Sends whatever is in textBoxChatRoom through the view model, either as a broadcast or to the
    /// current room. When quoting or editing, it adds header entries first. It returns early,
    /// without sending, for whitespace-only input and for the two command texts handled below.
    /// </summary>
    private void DoSendMessage()
    {
        // Whitespace-only input is not sent and is left in the box. Only the font size is reset to
        // the default of 14.
        if (textBoxChatRoom.Text.Trim().Length == 0)
        {
            viewModel.TextFontSize = 14;
            return;
        }

        // Writes the API count list to a file when GetTestApiCount is on, IsSecretBase is set and
        // the text is the literal shown. There is no return here, so that same text still goes on
        // to be sent as a normal message.
        if (ConstantUtil.GetTestApiCount())
        {
            if (viewModel.IsSecretBase)
            {
                // Unlike the command checks below, this comparison does not trim, so surrounding
                // spaces or a trailing newline stop it from matching.
                if (textBoxChatRoom.Text.Equals(@"전송"))
                {
                    var countList = DataManager.GetInstance().GetApiCountList();
                    // The name is relative, so the file lands in the process's current working
                    // directory. It is apicount_ plus the formatted current time, which keeps one
                    // dump per timestamp, and a same-named file is overwritten.
                    File.WriteAllLines($"{@"apicount_"}{MessageDateTimeConverter.GetDateTimeString(TimeUtil.GetCurrentMilliseconds())}.txt", countList);
                }
            }
        }

        if (viewModel.IsSecretBase)
        {
            // The two slash commands below are only recognised when IsSecretBase is set and the
            // account is in the white list. For anyone else the same text is sent as an ordinary
            // message.
            if (ConstantUtil.IsInWhiteList(DataManager.GetInstance().GetAccount()))
            {
                // Trimmed comparison, so padded input still counts. It switches on
                // TEST_DECODE_FAIL_MODE, clears the input and mentions, and returns before
                // anything is sent.
                if (textBoxChatRoom.Text.Trim() == @"/failoption")
                {
                    ConstantUtil.TEST_DECODE_FAIL_MODE = true;
                    textBoxChatRoom.Text = "";
                    MentionList.Clear();
                    return;
                }

                // Reverses /failoption by turning TEST_DECODE_FAIL_MODE off. It then asks
                // RedoHandler to start a redo pass with false as its argument, again without
                // sending the command text.
                if (textBoxChatRoom.Text.Trim() == @"/recovery")
                {
                    ConstantUtil.TEST_DECODE_FAIL_MODE = false;
                    textBoxChatRoom.Text = "";
                    MentionList.Clear();

                    RedoHandler.GetInstance().StartRedo(false);
                    return;
                }
            }
        }

        var msgList = new List<string>();

        // The first entry is always MSG_TAG followed by the raw, untrimmed input, so leading and
        // trailing whitespace is sent as typed.
        msgList.Add(ConstantUtil.MSG_TAG + textBoxChatRoom.Text);

        // The broadcast path ignores quote and edit state and does not touch the saved draft. It
        // only clears the input, the mentions and the font size.
        if (viewModel.IsBroadcast)
        {
            if (msgList.Count > 0)
            {
                viewModel.SendBroadcastMessages(msgList);
            }

            ClearInputText();
            textBoxChatRoom.Text = "";
            MentionList.Clear();
            viewModel.TextFontSize = 14;
        }
        else
        {
            if (msgList.Count > 0)
            {
                // Quote wins over edit if both flags are set. Each Insert(0) pushes earlier
                // entries down, so the final order is MSG_TAG+UseQuoteAccount, UseQuoteContent,
                // QuoteGlobalId, then MSG_TAG+text. For example, with account A, content C and id
                // 7, the list reads [tag+A, C, "7", tag+text].
                if (viewModel.UseQuote)
                {
                    msgList.Insert(0, viewModel.QuoteGlobalId.ToString());
                    msgList.Insert(0, viewModel.UseQuoteContent);
                    msgList.Insert(0, ConstantUtil.MSG_TAG + viewModel.UseQuoteAccount);
                }
                else if (viewModel.UseEdit)
                {
                    // An edit adds one header entry, MSG_TAG plus the id of the message being
                    // edited, in front of the text entry, giving [tag+EditMsgID, tag+text].
                    msgList.Insert(0, ConstantUtil.MSG_TAG + viewModel.EditMsgID.ToString());
                }

                // MentionList is passed as it was collected while typing and is cleared a few
                // lines below, after this call returns.
                viewModel.SendMessages(msgList, MentionList);
            }
            else
            {
                viewModel.TextFontSize = 14;
            }

            // Quote and edit are cancelled every time, so the next message starts plain whether or
            // not this one carried a header.
            viewModel.CancelQuote();
            viewModel.CancelEdit();
            ClearInputText();
            textBoxChatRoom.Text = "";
            MentionList.Clear();
            // The pending draft-save thread is cancelled first. Then the now-empty input is saved
            // as the draft for the room from GetLastroom, so an older draft is not restored there
            // later.
            CancelSaveDraftThread();
            SaveInputText(viewModel.GetLastroom());
        }
    }

    /// <summary>
    /// A slimmer broadcast send that sends the input as-is. It has no empty check, no mention
    /// clearing and no font-size reset, so callers must do those checks themselves if they need
    /// them.
    /// </summary>
    private void DoSendBroadcastMessage()
    {
        var msgList = new List<string>();

        msgList.Add(ConstantUtil.MSG_TAG + textBoxChatRoom.Text);

        if (msgList.Count > 0)
        {
            viewModel.SendBroadcastMessages(msgList);
        }

        ClearInputText();
        textBoxChatRoom.Text = "";
    }

    /// <summary>
    /// Marking the event handled stops the drag-over from bubbling on to parent elements and their
    /// default handling.
    /// </summary>
    private void FlowDocument_DragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// Runs when a message TextBox is bound to a new item. It shows the plain TextBox again, hides
    /// the sibling RichTextBox left from the previous item, and arms the resize handshake when the
    /// body matches the link pattern.
    /// </summary>
    private void TextBox_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A null new context means the TextBox has no item to show, so its current visibility
        // state is left as it is.
        if (e.NewValue is null)
            return;

        var baseMsg = (sender as TextBox)!.DataContext as BaseMessage;

        // HTML messages are rendered elsewhere and are skipped, so their TextBox and RichTextBox
        // visibility is not changed here.
        if (baseMsg is Message && (baseMsg as Message)!.IsHtml ||
            baseMsg is GroupMessage && (baseMsg as GroupMessage)!.IsHtml)
            return;

        var textBox = sender as TextBox;
     
        // The body comes from the new context's Msg, not from TextBox.Text, because the binding
        // may not have updated the displayed text yet.
        var body = (e.NewValue as BaseMessage)!.Msg.ToString();

        // The leading groups split text into optional scheme, authority and path/query parts,
        // followed by one required final group chosen from the fixed list of alternatives.
        // Matching ignores case and runs in multiline mode. The same pattern is built again in
        // TextBox_SizeChanged, so the two must be kept identical.
        var r = new Regex(@"(?:([^:/?]+):)?(?://([^/?#]*))?([^?#:]*(?:\?([^#]*))?)[^0-9]?((?:a4)|(?:s3)|(?:s3c)|(?:s4t4z)|(?:as3)|(?:dns)|(?:uls)|(?:s4uls)|(?:s4ind)|(?:5020)|(?:s4d4s4)|(?:d4s4d4)|(?:s4d5)|(?:d4s3s4)|(?:s4d4s5)|(?:d4s4)|(?:s5744d)|(?:414815)|(?:5247)|(?:s474771)|(?:s57d1)|(?:d2s361d3t3sp2)|(?:414204)|(?:5248)|(?:d1s2524d4)|(?:d1s252d5)|(?:s2d7)|(?:s4d3)|(?:s5d4)|(?:s4d2d2)|(?:s6521)|(?:s3d3)|(?:s3d2)|(?:sd4d4)|(?:s2d2d4)|(?:d4s3)|(?:d2s3d2)|(?:d2s2d3)|(?:d2s3d5)|(?:d2s2d4)|(?:d2s4d4)|(?:s3d4)|(?:s2d2)|(?:ss636d5)|(?:s4d6)|(?:s4d5)|(?:s434)|(?:ds3434)|(?:ss434)|(?:s4d3)|(?:sd484d9)|(?:d5s4)|(?:d5s2d2)|(?:s6222)|(?:s573)|(?:d4s344)|(?:s53d1)|(?:s26244s3)|(?:s57d1)|(?:s584d1)|(?:s48381s3)|(?:s4d4)|(?:d446d1)|(?:d2s525d3)|(?:s324d1)|(?:s5d1)|(?:ds3534)|(?:ss535d1)|(?:s545d3)|(?:s5d3)|(?:d2s3d3)|(?:d2s3d4)|(?:d2s4)|(?:s674)|(?:d4s3)|(?:d2s352d2)|(?:d2s44)|(?:s2d12d515)|(?:s6d2)|(?:d2s3)|(?:ss555)|(?:s7d5)|(?:d4s3)|(?:37s245s912)|(?:4162s7d4)|(?:d3s432)|(?:s6d3)|(?:s3d43s31)|(?:s33d1)|(?:d512s3d2)|(?:s2d11d6)|(?:d2s82)|(?:d5s2d2)|(?:s46s71)|(?:d1s227d1)|(?:d2s36d1s26d3t3sp2)|(?:s313d2)|(?:s42a9)|(?:s32d42)|(?:s3d45)|(?:s3d43)|(?:s4d23)|(?:s42d3)|(?:s42d5s42d2)|(?:s62d1)|(?:s62d2)|(?:ss535d1)|(?:d2s5332)|(?:s43d1)|(?:s223d21)|(?:as37d11)|(?:s2d3s5d7)|(?:s4d4s5)|(?:s4d4s52)|(?:s42d2)|(?:s42d3)|(?:s43d1)|(?:s46s73)|(?:s46s72)|(?:s46s71)|(?:s46s22)|(?:s54d212)|(?:s46s2)|(?:s42d43)|(?:s52d1s21d3t4sp2)|(?:s526s21d3t4sp2)|(?:s45d2)|(?:s45d3s45d4)|(?:s32d2)|(?:s72d3s73d2)|(?:s72d3s71d2)|(?:s72d3s7d2)|(?:s72d3s12d2)|(?:s72d3s32d2)|(?:s72d3)|(?:s46s3)|(?:s66s51)|(?:s4d5)|(?:s4d3)|(?:s53d1)|(?:s47ds4512)|(?:s4d27d2s272)|(?:d37d1)|(?:s3d3)|(?:lns2d2)|(?:sdsd4d22)|(?:s2sd67d2)|(?:s2sd72s22)|(?:s2sd62s4)|(?:s2sd72s4)|(?:s463d3)|(?:s44d4)|(?:s43d4)|(?:s42d5s62d1d3s1)|(?:s3d3s32)|(?:s4d27d2s2d1s2d17)|(?:s47d4s512)|(?:s44d31s21)|(?:s42d3s4)|(?:s42d2s4)|(?:s5332d2)|(?:d14s44d31s21)|(?:s2d7s572)|(?:s444d1)|(?:s4d3)|(?:s4d4g3)|(?:s2d1s5d7)|(?:s42d3)||(?:s3d6)|(?:s2d51)|(?:s4a7)|(?:s4d1d2)|(?:s4d1d21)|(?:s552d21)|(?:s552d2)|(?:s543d1)|(?:s5d6)|(?:s635d1)|(?:s422d4)|(?:s26tu)|(?:s26s21)|(?:s26d3)|(?:s26d1)|(?:s26d2)|(?:s26a1)|(?:s26a22)|(?:s26222)|(?:sd31t322d5)|(?:s2s35)|(?:s2s353)|(?:s2sd3)|(?:s2s3d7)|(?:s2s3d2)|(?:s2s3732)|(?:s2s38)|(?:s2s32)|(?:s53d1)|(?:s42d1)|(?:s2d322)|(?:d3d2d2)|(?:d3d2d3)|(?:d3d282)|(?:d317d2)|(?:d34d633t2g2)|(?:d32d2)|(?:d21)|(?:s3872)|(?:s4d34)|(?:s42d2)|(?:s3t6d31)|(?:s3d2s31d3)|(?:s3d2s22s1d3)|(?:s3d2s5)|(?:s3d2s323d1)|(?:s3d2s2d1d2s3)|(?:s4d42)|(?:s34d55)|(?:ss263d61)|(?:s4s5d1)|(?:ds264d12d31)|(?:s542d2)|(?:ds556172s2)|(?:as545d13)|(?:d3s62t13)|(?:s44d2)|(?:d4s54)|(?:s32d6s1222)|(?:s52d5)|(?:s364d2s544d4)|(?:s546d1)|(?:s233d12)|(?:ss253d4)|(?:s4d4s1)|(?:s4d4522)|(?:s314d1)|(?:s4d4t3)|(?:s4d4t)|(?:s32d43)|(?:d54472s3)|(?:s664d2)|(?:d1s27381s2)|(?:ss2579d2)|(?:s25622)|(?:d516dd5)|(?:s444d5s442d4)|(?:s544d5)|(?:s44424ds423)|(?:s422d5)|(?:s43d54)|(?:s454d5)|(?:s464d5)|(?:s424d6)|(?:d414d5)|(?:s42d8)|(?:s42d9s45d5)|(?:s414d7d4katt2)|(?:s3d7)|(?:s34d84)|(?:d4s48)|(?:2542s322)|(?:d2s82)|(?:s3d6)|(?:s3d104)|(?:s4584d1)|(?:s42d3)|(?:s43d7)|(?:s414d5dd4)|(?:s523d4)|(?:s434d1)|(?:s443d4)|(?:s43d6)|(?:s429d5)|(?:s44d8)|(?:s4d53s44d5s43d5)|(?:s4d53s44d6s44d4)|(?:s4d53s44d3s44d7)|(?:s4d53s44d1)|(?:s537d3n7e)|(?:s414d5)|(?:s514d8s513d542s513d4181)|(?:s4d7d41)|(?:s4d7d4lag)|(?:s314d8)|(?:s44d5)|(?:s4d2118s44d511)|(?:s44d42d422)|(?:s44d42d421)|(?:s44d42d411)|(?:s44d42d42)|(?:s44d42d4)|(?:s474d2)|(?:s44d42d42dd2)|(?:s44d42d42dd4)|(?:d1d2132s2d1s25)|(?:ad3s42d5)|(?:s44d711)|(?:s44d4)|(?:s222d5)|(?:s3d4s422d4)|(?:s2d5s324d4)|(?:s225d5)|(?:s222d4)|(?:s225d4)|(?:s422d7)|(?:s444d2)|(?:s442d8)|(?:s444d7)|(?:s444d3)|(?:s444d1)|(?:s414d5)|(?:s444d5)|(?:s45)|(?:s56)|(?:s66)|(?:s55)|(?:s77)|(?:s5d3)|(?:s4d5)|(?:s293d1)|(?:s44d19tt)|(?:s32d3t41d2)|(?:s2d5t41)|(?:s233d2)|(?:s2d3)|(?:s5d32f215)|(?:ss93d1227)|(?:s5d53d1)|(?:s5d53d152)|(?:s293d2)|(?:s44d1)|(?:s44d13)|(?:s522d2)|(?:s522d3)|(?:s44d42)|(?:s3d32)|(?:d372s2)|(?:s3d172)|(?:s33d271)|(?:s33d2105)|(?:s33d274)|(?:s3d2)|(?:s3kd4)|(?:d253d25)|(?:s51d72s522)|(?:s52251d313)|(?:s5522d431)|(?:s5522d473)|(?:s4d52)|(?:s424d71)|(?:s5445d7)|(?:s5525d4ss536d1ss535d1)|(?:s5d4d4)|(?:s425d4)|(?:s5d5)|(?:s4d53)|(?:s424d4)|(?:s3d4)|(?:dd5s342)|(?:s54d4d4)|(?:s1d1d9a3)|(?:s57d6)|(?:s572d6)|(?:s3d55)|(?:d443d14d2)|(?:s23d22)|(?:s24d231)|(?:s55d6)|(?:s4d24)|(?:s421242d2)|(?:s424212)|(?:d21281221)|(?:s2d32s42d62d2)|(?:s4d6d33d2)|(?:s33d17)|(?:s33d111)|(?:s244d17)|(?:s521d6)|(?:s614d3)|(?:s34d52)|(?:s422348)|(?:s464d14)|(?:s462d1)|(?:b1s4d3)|(?:s2d13df2d12)|(?:s526d71)|(?:s5333d7)|(?:d125d4c)|(?:d123d25)|(?:ds466d1)|(?:s432d5)|(?:s6521)|(?:s454d51)|(?:d5d1s25)|(?:s2d7)|(?:s3d1222)|(?:d524d31)|(?:d524d51)|(?:s2213122)|(?:s2523121)|(?:s1544d)|(?:s4d2t4)|(?:s425d3)|(?:s42d524d22)|(?:s42d524d31)|(?:s42d524d33)|(?:s42d524d34)|(?:s42d532d3)|(?:s524d5)|(?:s22351ts3)|(?:s22351t)|(?:s3d1s22s524d2)|(?:s72345s22s431d2)|(?:s72345s22s431d31)|(?:s4d421s22s431d1)|(?:ss535d1)|(?:s223d2)|(?:s233d1)|(?:s2d5s4d4)|(?:s311c311d1)|(?:s4155s82)|(?:s3122d4)|(?:s31444d5)|(?:s48383)|(?:s343d5dd4)|(?:s4d5s3)|(?:s4d5s343)|(?:s3522d4)|(?:s52d125)|(?:s5222s512)|(?:s47d3)|(?:s4d3615d2)|(?:d4s1552)|(?:s572s15d2)|(?:s5222s31522d1)|(?:ss565d2)|(?:d4s24621)|(?:s112d65)|(?:s1221d65)|(?:d532d25s55s55s55s55d5)|(?:s522d6)|(?:s411d65)|(?:s224d1)|(?:s522551d2)|(?:s5224d1)|(?:s4522d4lag)|(?:s452s243d33)|(?:s54414d3lag)|(?:s452451d31)|(?:s41d14)|(?:s22d5s2061827182d1)|(?:s22d5s2096172d1)|(?:s22d5s2096181d1)|(?:s3d22)|(?:s23t761d32)|(?:s23t761d4)|(?:s23t761d42)|(?:s23t761644)|(?:s23t7611)|(?:s2d4)|(?:s71592)|(?:s2d2)|(?:s2d1)|(?:s2d3)|(?:s2d49d3)|(?:s4d3)|(?:s2d321)|(?:s2d32d2)|(?:s2d223482)|(?:s2d4s4861s3)|(?:s27d3)|(?:d1d4)|(?:s52d6)|(?:s5861s12)|(?:s31d1)|(?:s33d2)|(?:s4d222)|(?:s3d11d5)|(?:s3d21d5)|(?:s3d101)|(?:s2d12dd2)|(?:s3d11)|(?:s3655d32)|(?:s3d2)|(?:d244d1)|(?:s4925d1s35)|(?:s4d7d1)|(?:s2d111dd31)|(?:s2d112dd31)|(?:s342d2)|(?:s3d211)|(?:ss535d1)|(?:s3d2d52)|(?:s66d61)|(?:s312d211)|(?:s312d2)|(?:s432d1)|(?:s52d1)|(?:s48d4)|(?:s3kd4)|(?:s422d7)|(?:s554d5)|(?:s5d65)|(?:s5d55s44d65s422d1)|(?:s4234d7)|(?:s4224d8)|(?:s4955d7)|(?:s5d5)|(?:s52d5)|(?:s53d5s543d1)|(?:s53d5s234d1)|(?:s53d51)|(?:s53d52)|(?:s433d5)|(?:s4d1)|(?:s35144s73)|(?:s444d3)|(?:s44d25s444d1)|(?:s4d55)|(?:d1s2443)|(?:s2454441)|(?:s35144s13)|(?:s32262d6)|(?:d2s82)|(?:s5d72)|(?:d112112d112112)|(?:s522d13)|(?:ss5351d21r211)|(?:ss535d122)|(?:ss535d1s5351d1)|(?:dd1s595)|(?:s2252s74d1)|(?:s224d1)|(?:d2s52d4d1)|(?:d2s321d1)|(?:sss536d4)|(?:ss535dr)|(?:ss535d1d352)|(?:ss535d1d4131s4141d1)|(?:ss677d2)|(?:ss8411d1)|(?:d2s512d21)|(?:d2s512d211)|(?:sss636d5)|(?:aad132d21)|(?:ss8410d1)|(?:ss535d1s51d22)|(?:d312d2s12d53)|(?:ss535414d3)|(?:s5d512d7)|(?:d214d4)|(?:sss636d5s534d1)|(?:s4d4d13)|(?:s3d22)|(?:s344d1)|(?:s3d1)|(?:d3s3d2)|(?:ss434d3s12d3r3)|(?:d3s443d2)|(?:d3s34r35444d2)|(?:d42235d11)|(?:s843d9s22d12d15)|(?:d311d1s2237d65)|(?:d311d1s2d21)|(?:d311d1s223d1)|(?:d311d1s22d5)|(?:d311d1s2d1)|(?:d311d1s22d2)|(?:d311d1s2d3)|(?:s544391d11)|(?:as447136512d15)|(?:ss8422d7)|(?:ds635s23545d9)|(?:s5d462s16d18)|(?:d52368s625d215)|(?:d52368s625d29)|(?:d52368s625d214)|(?:d52368s625d28)|(?:d57747s5d6)|(?:s4d41158d12)|(?:d2s3612d2s36d3t3sp2)|(?:d3s4d326d11)|(?:s122ds14d1)|(?:d31322d1)|(?:s32ds31d1)|(?:s353d211)|(?:s2643d3)|(?:d22431247214)|(?:d352131p2)|(?:s33d7)|(?:s4d5)|(?:s3d51)|(?:s327t14d52218)|(?:s412d1)|(?:ss767d7)|(?:d3s3d1)|(?:d312s2d43)|(?:d2d41221g72)|(?:s684d1)|(?:d222352135)|(?:dd2s364d512)|(?:s32d2)|(?:s3d35s4d1)|(?:ds322d31)|(?:d512ds42g2)|(?:s362d1)|(?:d22442127m)|(?:d454d483472d2)|(?:s83d3)|(?:d54214141d2)|(?:s61d21)|(?:d515d2s5862d4s2567a2)|(?:s43d5)|(?:s43d7)|(?:d2s3d2)|(?:d2s234d2)|(?:d2s2d52)|(?:d2s364d5s373d1)|(?:s3d12)|(?:s3d22)|(?:s3d13)|(?:s3d23)|(?:s4d32)|(?:s3d52)|(?:s3d62)|(?:s3d32)|(?:s3d42)|(?:s4d232)|(?:s324d22)|(?:s34d22)|(?:s324d52)|(?:s32d42)|(?:s32d4s3)|(?:s343d2)|(?:s332d4)|(?:s332d5)|(?:ss535d1)|(?:s411d4)|(?:s313d25)|(?:s323d25)|(?:d332d1)|(?:s1d3)|(?:s322d1)|(?:s32d3)|(?:s44d2)|(?:s5d4)|(?:s5d7)|(?:s1d413)|(?:s1d414)|(?:s1d418)|(?:s4d47)|(?:s4d48)|(?:s4d415)|(?:s522d4)|(?:s64d3)|(?:ss535d1)|(?:s3d6d41)|(?:s3d6d426)|(?:ss535d1s2d4)|(?:s344d1)|(?:s33d6)|(?:s3d34438)|(?:s33d4)|(?:s33d517181)|(?:s33d59)|(?:s33d34)|(?:s32d1d3)|(?:s35d4)|(?:d35d441)|(?:s37d4)|(?:s32d27)|(?:s3d514d1)|(?:s44d3)|(?:s332d1)|(?:s33d3)|(?:s4d7)|(?:s532d4)|(?:s56d31)|(?:s433d25)|(?:s43d25)|(?:ss535d18)|(?:ss535d163)|(?:ss535d133)|(?:ss535d173)|(?:ss535d1211)|(?:ss535d174)|(?:ss535d18)|(?:s4d6n)|(?:s332d2)|(?:s424d4)|(?:s332d3)|(?:s21054215)|(?:d3d22531)|(?:s2d2)|(?:dd3s4000157)|(?:d622144)|(?:ss151d23)|(?:s2d4)|(?:s2d3d1s252d9)|(?:s5d1d62d11)|(?:s56d323)|(?:d51180t14m)|(?:d51180t14awskafkf)|(?:d2d542212212m)|(?:s34d555d3)|(?:s425d222)|(?:s532d12)|(?:s312d12)|(?:s32d15)|(?:s32d16)|(?:s3d6)|(?:s3d522)|(?:s24d261)|(?:s244d62p2)|(?:d3s3613)|(?:16d2s4d1)|(?:s62d614)|(?:s233d6)|(?:s25d41)|(?:d332d3)|(?:d551s11623d15)|(?:d512s3241d1)|(?:d451214d212)|(?:s23d5)|(?:s3d15)|(?:d22422d4)|(?:s312d1)|(?:d3s453d211)|(?:d2s55d2)|(?:d4s377e221214xy)|(?:s353d2)|(?:s4|d2|d3|d4|d6|d6|d7|d8|d9|d12|d13|d11|d15|d16|d17|d18|d19|d11|d11|d13|d14|d15|d16|d17|d18|d19|d8|d9|d81|d82|d83|d8|d84|d85|d86|d87|d88|d89|d212|d821|d822|d823|d831|d832|d813|d814|d815|d881|d882|d883|d884|d881|d8|d822|d883|d4sxy)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        var matches = r.Match(body);
        int urlCount = 0;
        // The loop body breaks after one pass, so it works as an if. urlCount ends as 1 when the
        // pattern matches anywhere in the body and 0 otherwise.
        while (matches.Success)
        {
            urlCount++;
            break;
        }

        // A recycled TextBox may still be collapsed from an earlier swap. Making it visible again
        // and hiding the RichTextBox ensures the new item's text is shown and measured before any
        // link rendering happens.
        if (textBox!.Visibility == Visibility.Collapsed)
        {
            textBox.Visibility = Visibility.Visible;
            if (textBox.Parent is StackPanel)
            {
                var stackpannel = textBox.Parent as StackPanel;
                // Scans from the last child backwards and hides only the last RichTextBox found
                // among the siblings.
                for (var childIndex = stackpannel!.Children.Count - 1; childIndex >= 0; --childIndex)
                {
                    if (stackpannel.Children[childIndex] is RichTextBox)
                    {
                        (stackpannel.Children[childIndex] as RichTextBox)!.Visibility = Visibility.Collapsed;
                        break;
                    }
                }
            }
            else
            {
                // Any parent that is not a StackPanel is treated as a VirtualizingStackPanel. The
                // parent must be one of those two types for the cast and Children access to work.
                var stackpannel = textBox.Parent as VirtualizingStackPanel;
                for (var childIndex = stackpannel!.Children.Count - 1; childIndex >= 0; --childIndex)
                {
                    if (stackpannel.Children[childIndex] is RichTextBox)
                    {
                        (stackpannel.Children[childIndex] as RichTextBox)!.Visibility = Visibility.Collapsed;
                        break;
                    }
                }
            }
        }

        // Setting MaxWidth to 1 forces a layout change, so a SizeChanged is raised.
        // TextBox_Changed then catches it and continues the handshake.
        if (urlCount > 0)
        {
            textBox.MaxWidth = 1;
            textBox.SizeChanged += TextBox_Changed;
        }

        return;
    }

    /// <summary>
    /// Binds the hyperlink's Foreground one-way to the view model's HyperlinkTextColor, so the link
    /// colour follows later changes to that property without rebuilding the document.
    /// </summary>
    internal static void BindHyperlinkForeground(Hyperlink hyperlink, MainChatViewModel viewModel)
    {
        BindingOperations.SetBinding(hyperlink, TextElement.ForegroundProperty, new Binding(@"HyperlinkTextColor")
            {
                Source = viewModel,
                Mode = BindingMode.OneWay
            }
        );
    }

    /// <summary>
    /// Runs once after TextBox_Changed has restored MaxWidth. It rebuilds the body as a
    /// FlowDocument of plain runs and hyperlinks, sizes it from the new width, and swaps it into
    /// the last sibling RichTextBox while collapsing the TextBox.
    /// </summary>
    private void TextBox_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var baseMsg = (sender as TextBox)!.DataContext as BaseMessage;

        if (baseMsg != null && baseMsg is Message && (baseMsg as Message)!.IsHtml ||
            baseMsg != null && baseMsg is GroupMessage && (baseMsg as GroupMessage)!.IsHtml)
            return;

        var textBox = sender as TextBox;
        // Unsubscribing first makes the rebuild happen once per handshake. Otherwise every later
        // resize, including ones caused by the swap itself, would rebuild the document again.
        textBox!.SizeChanged -= TextBox_SizeChanged;
        
        // Here the displayed text is used, because by now the binding has filled the TextBox.
        string body = textBox.Text;
        var r = new Regex(@"(?:([^:/?]+):)?(?://([^/?#]*))?([^?#:]*(?:\?([^#]*))?)[^0-9]?((?:a4)|(?:s3)|(?:s3c)|(?:s4t4z)|(?:as3)|(?:dns)|(?:uls)|(?:s4uls)|(?:s4ind)|(?:5020)|(?:s4d4s4)|(?:d4s4d4)|(?:s4d5)|(?:d4s3s4)|(?:s4d4s5)|(?:d4s4)|(?:s5744d)|(?:414815)|(?:5247)|(?:s474771)|(?:s57d1)|(?:d2s361d3t3sp2)|(?:414204)|(?:5248)|(?:d1s2524d4)|(?:d1s252d5)|(?:s2d7)|(?:s4d3)|(?:s5d4)|(?:s4d2d2)|(?:s6521)|(?:s3d3)|(?:s3d2)|(?:sd4d4)|(?:s2d2d4)|(?:d4s3)|(?:d2s3d2)|(?:d2s2d3)|(?:d2s3d5)|(?:d2s2d4)|(?:d2s4d4)|(?:s3d4)|(?:s2d2)|(?:ss636d5)|(?:s4d6)|(?:s4d5)|(?:s434)|(?:ds3434)|(?:ss434)|(?:s4d3)|(?:sd484d9)|(?:d5s4)|(?:d5s2d2)|(?:s6222)|(?:s573)|(?:d4s344)|(?:s53d1)|(?:s26244s3)|(?:s57d1)|(?:s584d1)|(?:s48381s3)|(?:s4d4)|(?:d446d1)|(?:d2s525d3)|(?:s324d1)|(?:s5d1)|(?:ds3534)|(?:ss535d1)|(?:s545d3)|(?:s5d3)|(?:d2s3d3)|(?:d2s3d4)|(?:d2s4)|(?:s674)|(?:d4s3)|(?:d2s352d2)|(?:d2s44)|(?:s2d12d515)|(?:s6d2)|(?:d2s3)|(?:ss555)|(?:s7d5)|(?:d4s3)|(?:37s245s912)|(?:4162s7d4)|(?:d3s432)|(?:s6d3)|(?:s3d43s31)|(?:s33d1)|(?:d512s3d2)|(?:s2d11d6)|(?:d2s82)|(?:d5s2d2)|(?:s46s71)|(?:d1s227d1)|(?:d2s36d1s26d3t3sp2)|(?:s313d2)|(?:s42a9)|(?:s32d42)|(?:s3d45)|(?:s3d43)|(?:s4d23)|(?:s42d3)|(?:s42d5s42d2)|(?:s62d1)|(?:s62d2)|(?:ss535d1)|(?:d2s5332)|(?:s43d1)|(?:s223d21)|(?:as37d11)|(?:s2d3s5d7)|(?:s4d4s5)|(?:s4d4s52)|(?:s42d2)|(?:s42d3)|(?:s43d1)|(?:s46s73)|(?:s46s72)|(?:s46s71)|(?:s46s22)|(?:s54d212)|(?:s46s2)|(?:s42d43)|(?:s52d1s21d3t4sp2)|(?:s526s21d3t4sp2)|(?:s45d2)|(?:s45d3s45d4)|(?:s32d2)|(?:s72d3s73d2)|(?:s72d3s71d2)|(?:s72d3s7d2)|(?:s72d3s12d2)|(?:s72d3s32d2)|(?:s72d3)|(?:s46s3)|(?:s66s51)|(?:s4d5)|(?:s4d3)|(?:s53d1)|(?:s47ds4512)|(?:s4d27d2s272)|(?:d37d1)|(?:s3d3)|(?:lns2d2)|(?:sdsd4d22)|(?:s2sd67d2)|(?:s2sd72s22)|(?:s2sd62s4)|(?:s2sd72s4)|(?:s463d3)|(?:s44d4)|(?:s43d4)|(?:s42d5s62d1d3s1)|(?:s3d3s32)|(?:s4d27d2s2d1s2d17)|(?:s47d4s512)|(?:s44d31s21)|(?:s42d3s4)|(?:s42d2s4)|(?:s5332d2)|(?:d14s44d31s21)|(?:s2d7s572)|(?:s444d1)|(?:s4d3)|(?:s4d4g3)|(?:s2d1s5d7)|(?:s42d3)||(?:s3d6)|(?:s2d51)|(?:s4a7)|(?:s4d1d2)|(?:s4d1d21)|(?:s552d21)|(?:s552d2)|(?:s543d1)|(?:s5d6)|(?:s635d1)|(?:s422d4)|(?:s26tu)|(?:s26s21)|(?:s26d3)|(?:s26d1)|(?:s26d2)|(?:s26a1)|(?:s26a22)|(?:s26222)|(?:sd31t322d5)|(?:s2s35)|(?:s2s353)|(?:s2sd3)|(?:s2s3d7)|(?:s2s3d2)|(?:s2s3732)|(?:s2s38)|(?:s2s32)|(?:s53d1)|(?:s42d1)|(?:s2d322)|(?:d3d2d2)|(?:d3d2d3)|(?:d3d282)|(?:d317d2)|(?:d34d633t2g2)|(?:d32d2)|(?:d21)|(?:s3872)|(?:s4d34)|(?:s42d2)|(?:s3t6d31)|(?:s3d2s31d3)|(?:s3d2s22s1d3)|(?:s3d2s5)|(?:s3d2s323d1)|(?:s3d2s2d1d2s3)|(?:s4d42)|(?:s34d55)|(?:ss263d61)|(?:s4s5d1)|(?:ds264d12d31)|(?:s542d2)|(?:ds556172s2)|(?:as545d13)|(?:d3s62t13)|(?:s44d2)|(?:d4s54)|(?:s32d6s1222)|(?:s52d5)|(?:s364d2s544d4)|(?:s546d1)|(?:s233d12)|(?:ss253d4)|(?:s4d4s1)|(?:s4d4522)|(?:s314d1)|(?:s4d4t3)|(?:s4d4t)|(?:s32d43)|(?:d54472s3)|(?:s664d2)|(?:d1s27381s2)|(?:ss2579d2)|(?:s25622)|(?:d516dd5)|(?:s444d5s442d4)|(?:s544d5)|(?:s44424ds423)|(?:s422d5)|(?:s43d54)|(?:s454d5)|(?:s464d5)|(?:s424d6)|(?:d414d5)|(?:s42d8)|(?:s42d9s45d5)|(?:s414d7d4katt2)|(?:s3d7)|(?:s34d84)|(?:d4s48)|(?:2542s322)|(?:d2s82)|(?:s3d6)|(?:s3d104)|(?:s4584d1)|(?:s42d3)|(?:s43d7)|(?:s414d5dd4)|(?:s523d4)|(?:s434d1)|(?:s443d4)|(?:s43d6)|(?:s429d5)|(?:s44d8)|(?:s4d53s44d5s43d5)|(?:s4d53s44d6s44d4)|(?:s4d53s44d3s44d7)|(?:s4d53s44d1)|(?:s537d3n7e)|(?:s414d5)|(?:s514d8s513d542s513d4181)|(?:s4d7d41)|(?:s4d7d4lag)|(?:s314d8)|(?:s44d5)|(?:s4d2118s44d511)|(?:s44d42d422)|(?:s44d42d421)|(?:s44d42d411)|(?:s44d42d42)|(?:s44d42d4)|(?:s474d2)|(?:s44d42d42dd2)|(?:s44d42d42dd4)|(?:d1d2132s2d1s25)|(?:ad3s42d5)|(?:s44d711)|(?:s44d4)|(?:s222d5)|(?:s3d4s422d4)|(?:s2d5s324d4)|(?:s225d5)|(?:s222d4)|(?:s225d4)|(?:s422d7)|(?:s444d2)|(?:s442d8)|(?:s444d7)|(?:s444d3)|(?:s444d1)|(?:s414d5)|(?:s444d5)|(?:s45)|(?:s56)|(?:s66)|(?:s55)|(?:s77)|(?:s5d3)|(?:s4d5)|(?:s293d1)|(?:s44d19tt)|(?:s32d3t41d2)|(?:s2d5t41)|(?:s233d2)|(?:s2d3)|(?:s5d32f215)|(?:ss93d1227)|(?:s5d53d1)|(?:s5d53d152)|(?:s293d2)|(?:s44d1)|(?:s44d13)|(?:s522d2)|(?:s522d3)|(?:s44d42)|(?:s3d32)|(?:d372s2)|(?:s3d172)|(?:s33d271)|(?:s33d2105)|(?:s33d274)|(?:s3d2)|(?:s3kd4)|(?:d253d25)|(?:s51d72s522)|(?:s52251d313)|(?:s5522d431)|(?:s5522d473)|(?:s4d52)|(?:s424d71)|(?:s5445d7)|(?:s5525d4ss536d1ss535d1)|(?:s5d4d4)|(?:s425d4)|(?:s5d5)|(?:s4d53)|(?:s424d4)|(?:s3d4)|(?:dd5s342)|(?:s54d4d4)|(?:s1d1d9a3)|(?:s57d6)|(?:s572d6)|(?:s3d55)|(?:d443d14d2)|(?:s23d22)|(?:s24d231)|(?:s55d6)|(?:s4d24)|(?:s421242d2)|(?:s424212)|(?:d21281221)|(?:s2d32s42d62d2)|(?:s4d6d33d2)|(?:s33d17)|(?:s33d111)|(?:s244d17)|(?:s521d6)|(?:s614d3)|(?:s34d52)|(?:s422348)|(?:s464d14)|(?:s462d1)|(?:b1s4d3)|(?:s2d13df2d12)|(?:s526d71)|(?:s5333d7)|(?:d125d4c)|(?:d123d25)|(?:ds466d1)|(?:s432d5)|(?:s6521)|(?:s454d51)|(?:d5d1s25)|(?:s2d7)|(?:s3d1222)|(?:d524d31)|(?:d524d51)|(?:s2213122)|(?:s2523121)|(?:s1544d)|(?:s4d2t4)|(?:s425d3)|(?:s42d524d22)|(?:s42d524d31)|(?:s42d524d33)|(?:s42d524d34)|(?:s42d532d3)|(?:s524d5)|(?:s22351ts3)|(?:s22351t)|(?:s3d1s22s524d2)|(?:s72345s22s431d2)|(?:s72345s22s431d31)|(?:s4d421s22s431d1)|(?:ss535d1)|(?:s223d2)|(?:s233d1)|(?:s2d5s4d4)|(?:s311c311d1)|(?:s4155s82)|(?:s3122d4)|(?:s31444d5)|(?:s48383)|(?:s343d5dd4)|(?:s4d5s3)|(?:s4d5s343)|(?:s3522d4)|(?:s52d125)|(?:s5222s512)|(?:s47d3)|(?:s4d3615d2)|(?:d4s1552)|(?:s572s15d2)|(?:s5222s31522d1)|(?:ss565d2)|(?:d4s24621)|(?:s112d65)|(?:s1221d65)|(?:d532d25s55s55s55s55d5)|(?:s522d6)|(?:s411d65)|(?:s224d1)|(?:s522551d2)|(?:s5224d1)|(?:s4522d4lag)|(?:s452s243d33)|(?:s54414d3lag)|(?:s452451d31)|(?:s41d14)|(?:s22d5s2061827182d1)|(?:s22d5s2096172d1)|(?:s22d5s2096181d1)|(?:s3d22)|(?:s23t761d32)|(?:s23t761d4)|(?:s23t761d42)|(?:s23t761644)|(?:s23t7611)|(?:s2d4)|(?:s71592)|(?:s2d2)|(?:s2d1)|(?:s2d3)|(?:s2d49d3)|(?:s4d3)|(?:s2d321)|(?:s2d32d2)|(?:s2d223482)|(?:s2d4s4861s3)|(?:s27d3)|(?:d1d4)|(?:s52d6)|(?:s5861s12)|(?:s31d1)|(?:s33d2)|(?:s4d222)|(?:s3d11d5)|(?:s3d21d5)|(?:s3d101)|(?:s2d12dd2)|(?:s3d11)|(?:s3655d32)|(?:s3d2)|(?:d244d1)|(?:s4925d1s35)|(?:s4d7d1)|(?:s2d111dd31)|(?:s2d112dd31)|(?:s342d2)|(?:s3d211)|(?:ss535d1)|(?:s3d2d52)|(?:s66d61)|(?:s312d211)|(?:s312d2)|(?:s432d1)|(?:s52d1)|(?:s48d4)|(?:s3kd4)|(?:s422d7)|(?:s554d5)|(?:s5d65)|(?:s5d55s44d65s422d1)|(?:s4234d7)|(?:s4224d8)|(?:s4955d7)|(?:s5d5)|(?:s52d5)|(?:s53d5s543d1)|(?:s53d5s234d1)|(?:s53d51)|(?:s53d52)|(?:s433d5)|(?:s4d1)|(?:s35144s73)|(?:s444d3)|(?:s44d25s444d1)|(?:s4d55)|(?:d1s2443)|(?:s2454441)|(?:s35144s13)|(?:s32262d6)|(?:d2s82)|(?:s5d72)|(?:d112112d112112)|(?:s522d13)|(?:ss5351d21r211)|(?:ss535d122)|(?:ss535d1s5351d1)|(?:dd1s595)|(?:s2252s74d1)|(?:s224d1)|(?:d2s52d4d1)|(?:d2s321d1)|(?:sss536d4)|(?:ss535dr)|(?:ss535d1d352)|(?:ss535d1d4131s4141d1)|(?:ss677d2)|(?:ss8411d1)|(?:d2s512d21)|(?:d2s512d211)|(?:sss636d5)|(?:aad132d21)|(?:ss8410d1)|(?:ss535d1s51d22)|(?:d312d2s12d53)|(?:ss535414d3)|(?:s5d512d7)|(?:d214d4)|(?:sss636d5s534d1)|(?:s4d4d13)|(?:s3d22)|(?:s344d1)|(?:s3d1)|(?:d3s3d2)|(?:ss434d3s12d3r3)|(?:d3s443d2)|(?:d3s34r35444d2)|(?:d42235d11)|(?:s843d9s22d12d15)|(?:d311d1s2237d65)|(?:d311d1s2d21)|(?:d311d1s223d1)|(?:d311d1s22d5)|(?:d311d1s2d1)|(?:d311d1s22d2)|(?:d311d1s2d3)|(?:s544391d11)|(?:as447136512d15)|(?:ss8422d7)|(?:ds635s23545d9)|(?:s5d462s16d18)|(?:d52368s625d215)|(?:d52368s625d29)|(?:d52368s625d214)|(?:d52368s625d28)|(?:d57747s5d6)|(?:s4d41158d12)|(?:d2s3612d2s36d3t3sp2)|(?:d3s4d326d11)|(?:s122ds14d1)|(?:d31322d1)|(?:s32ds31d1)|(?:s353d211)|(?:s2643d3)|(?:d22431247214)|(?:d352131p2)|(?:s33d7)|(?:s4d5)|(?:s3d51)|(?:s327t14d52218)|(?:s412d1)|(?:ss767d7)|(?:d3s3d1)|(?:d312s2d43)|(?:d2d41221g72)|(?:s684d1)|(?:d222352135)|(?:dd2s364d512)|(?:s32d2)|(?:s3d35s4d1)|(?:ds322d31)|(?:d512ds42g2)|(?:s362d1)|(?:d22442127m)|(?:d454d483472d2)|(?:s83d3)|(?:d54214141d2)|(?:s61d21)|(?:d515d2s5862d4s2567a2)|(?:s43d5)|(?:s43d7)|(?:d2s3d2)|(?:d2s234d2)|(?:d2s2d52)|(?:d2s364d5s373d1)|(?:s3d12)|(?:s3d22)|(?:s3d13)|(?:s3d23)|(?:s4d32)|(?:s3d52)|(?:s3d62)|(?:s3d32)|(?:s3d42)|(?:s4d232)|(?:s324d22)|(?:s34d22)|(?:s324d52)|(?:s32d42)|(?:s32d4s3)|(?:s343d2)|(?:s332d4)|(?:s332d5)|(?:ss535d1)|(?:s411d4)|(?:s313d25)|(?:s323d25)|(?:d332d1)|(?:s1d3)|(?:s322d1)|(?:s32d3)|(?:s44d2)|(?:s5d4)|(?:s5d7)|(?:s1d413)|(?:s1d414)|(?:s1d418)|(?:s4d47)|(?:s4d48)|(?:s4d415)|(?:s522d4)|(?:s64d3)|(?:ss535d1)|(?:s3d6d41)|(?:s3d6d426)|(?:ss535d1s2d4)|(?:s344d1)|(?:s33d6)|(?:s3d34438)|(?:s33d4)|(?:s33d517181)|(?:s33d59)|(?:s33d34)|(?:s32d1d3)|(?:s35d4)|(?:d35d441)|(?:s37d4)|(?:s32d27)|(?:s3d514d1)|(?:s44d3)|(?:s332d1)|(?:s33d3)|(?:s4d7)|(?:s532d4)|(?:s56d31)|(?:s433d25)|(?:s43d25)|(?:ss535d18)|(?:ss535d163)|(?:ss535d133)|(?:ss535d173)|(?:ss535d1211)|(?:ss535d174)|(?:ss535d18)|(?:s4d6n)|(?:s332d2)|(?:s424d4)|(?:s332d3)|(?:s21054215)|(?:d3d22531)|(?:s2d2)|(?:dd3s4000157)|(?:d622144)|(?:ss151d23)|(?:s2d4)|(?:s2d3d1s252d9)|(?:s5d1d62d11)|(?:s56d323)|(?:d51180t14m)|(?:d51180t14awskafkf)|(?:d2d542212212m)|(?:s34d555d3)|(?:s425d222)|(?:s532d12)|(?:s312d12)|(?:s32d15)|(?:s32d16)|(?:s3d6)|(?:s3d522)|(?:s24d261)|(?:s244d62p2)|(?:d3s3613)|(?:16d2s4d1)|(?:s62d614)|(?:s233d6)|(?:s25d41)|(?:d332d3)|(?:d551s11623d15)|(?:d512s3241d1)|(?:d451214d212)|(?:s23d5)|(?:s3d15)|(?:d22422d4)|(?:s312d1)|(?:d3s453d211)|(?:d2s55d2)|(?:d4s377e221214xy)|(?:s353d2)|(?:s4|d2|d3|d4|d6|d6|d7|d8|d9|d12|d13|d11|d15|d16|d17|d18|d19|d11|d11|d13|d14|d15|d16|d17|d18|d19|d8|d9|d81|d82|d83|d8|d84|d85|d86|d87|d88|d89|d212|d821|d822|d823|d831|d832|d813|d814|d815|d881|d882|d883|d884|d881|d8|d822|d883|d4sxy)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        var matches = r.Match(body);
        int urlCount = 0;
        while (matches.Success)
        {
            urlCount++;
            break;
        }

        // Group messages compare the owner against the user's name inside that group. Direct
        // messages compare it against the account, and only the user's own messages get the bound
        // link colour.
        var accountId = baseMsg is GroupMessage ? CommonUtil.GetMyUserName((baseMsg as GroupMessage)!.GroupID, true) : DataManager.GetInstance().GetAccount();
        var isMe = baseMsg != null && baseMsg.Owner == accountId;

        // This is the width the TextBox settled at with MaxWidth 350, and it is used to size the
        // RichTextBox below.
        var width = e.NewSize.Width;
        var flowDocument = new FlowDocument();
        var lastPosition = 0;
        // Matching restarts from the beginning because the earlier Match was only used to set
        // urlCount.
        matches = r.Match(body);
        var paragraph = new Paragraph();
        flowDocument.Blocks.Add(paragraph);

        for (; matches.Success; matches = matches.NextMatch())
        {
            // Group 0 holds the whole match, so it always has one capture on a successful match.
            // The break after handling it means the sub-groups are never visited, and each match
            // is processed as one whole piece.
            for (var i = 0; i < matches.Groups.Count; i++)
            {
                if (matches.Groups[i].Captures.Count > 0)
                {
                    CaptureCollection cc = matches.Groups[i].Captures;
                    for (var j = 0; j < cc.Count; j++)
                    {
                        Capture c = cc[j];
                        // Text between the end of the previous match and this one becomes a plain
                        // Run. For example, with lastPosition 0 and a match at index 4 of length
                        // 10, characters 0 to 3 become a Run, the match becomes a link or run, and
                        // lastPosition becomes 14.
                        var first = body.Substring(lastPosition, c.Index - lastPosition);
                        if (first.Length > 0)
                        {
                            var firstRun = new Run(first);
                            paragraph.Inlines.Add(firstRun);
                        }

                        var link = c.ToString();
                        // Each match is classified in order: a valid URL becomes a Hyperlink to
                        // itself, a mail address becomes a mailto hyperlink, and anything else
                        // stays plain text. This way a pattern match that is not a real link is
                        // still shown, just not clickable.
                        if (CommonUtil.IsValidUrl(link))
                        {
                            var linkRun = new Run(link);
                            var hyper = new Hyperlink(linkRun);
                            hyper.NavigateUri = new Uri(link);
                            if (isMe == true)
                            {
                                BindHyperlinkForeground(hyper, viewModel);
                            }
                            hyper.RequestNavigate += Hyperlink_RequestNavigate;
                            paragraph.Inlines.Add(hyper);
                        }
                        else if (CommonUtil.IsMailUrl(link))
                        {
                            var linkRun = new Run(link);
                            var hyper = new Hyperlink(linkRun);
                            // The mailto scheme is prefixed to the bare address, so the
                            // NavigateUri differs from the displayed text.
                            hyper.NavigateUri = new Uri(@"mailto:" + link);
                            if (isMe == true)
                            {
                                BindHyperlinkForeground(hyper, viewModel);
                            }
                            hyper.RequestNavigate += new RequestNavigateEventHandler(Hyperlink_RequestNavigate);
                            paragraph.Inlines.Add(hyper);
                        }
                        else
                        {
                            var linkRun = new Run(link);
                            paragraph.Inlines.Add(linkRun);
                        }

                        // Advances past the whole match, so the next gap Run starts right after it
                        // and no text is duplicated or dropped.
                        lastPosition = c.Index + link.Length;
                    }

                    break;
                }
            }
        }

        // The text after the last match is appended only when something matched. If nothing
        // matched, the document has no runs at all.
        if (urlCount > 0 && lastPosition < body.Length)
        {
            var last = body.Substring(lastPosition, body.Length - lastPosition);
            var lastRun = new Run(last);
            paragraph.Inlines.Add(lastRun);
        }

        if (textBox.Text == body)
        {
            // Adds 10 to the measured width as slack. Very narrow results under 40 are replaced by
            // the document's own text width plus 20: for example, width 25 gives 35, which is
            // under 40, so a text width of 18 gives 38.
            var widthCalculated = width + 10;
            if (widthCalculated < 40)
            {
                var formattedText = GetFormattedText(flowDocument);
                widthCalculated = formattedText.WidthIncludingTrailingWhitespace + 20;
            }

            // Caps the width at the same 350 that TextBox_Changed restores. For example, a width
            // of 400 gives 410, which is capped to 350.
            if (widthCalculated > 350)
            {
                widthCalculated = 350;
            }

            // Uses the same last-RichTextBox-among-siblings rule as TextBox_DataContextChanged, so
            // the element hidden there is the one filled here.
            var parent = textBox.Parent;
            RichTextBox? richTextBox = null;
            if (parent is StackPanel)
            {
                for (var childIndex = (parent as StackPanel)!.Children.Count - 1; childIndex >= 0; --childIndex)
                {
                    if ((parent as StackPanel)!.Children[childIndex] is RichTextBox)
                    {
                        richTextBox = (parent as StackPanel)!.Children[childIndex] as RichTextBox;
                        break;
                    }
                }
            }
            else
            {
                for (var childIndex = (parent as VirtualizingStackPanel)!.Children.Count - 1; childIndex >= 0; --childIndex)
                {
                    if ((parent as VirtualizingStackPanel)!.Children[childIndex] is RichTextBox)
                    {
                        richTextBox = (parent as VirtualizingStackPanel)!.Children[childIndex] as RichTextBox;
                        break;
                    }
                }
            }

            // The RichTextBox copies the TextBox's margin, padding, foreground and font size so
            // the swap does not shift or restyle the bubble. If no RichTextBox sibling exists, the
            // TextBox stays visible with plain text.
            if (richTextBox != null)
            {
                richTextBox.Document = flowDocument;
                richTextBox.MaxWidth = widthCalculated;
                richTextBox.Margin = textBox.Margin;
                richTextBox.Padding = textBox.Padding;
                richTextBox.Foreground = textBox.Foreground;
                richTextBox.VerticalAlignment = VerticalAlignment.Center;
                richTextBox.HorizontalAlignment = HorizontalAlignment.Left;
                richTextBox.FontSize = textBox.FontSize;
                // Without IsDocumentEnabled, hyperlinks inside a RichTextBox do not respond to
                // clicks, and RequestNavigate would never fire.
                richTextBox.IsDocumentEnabled = true;
                richTextBox.Background = Brushes.Transparent;
                richTextBox.IsReadOnly = true;
                richTextBox.BorderThickness = new Thickness(0);
                richTextBox.Visibility = Visibility.Visible;
                textBox.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// The second step of the handshake, triggered by the MaxWidth of 1. It removes itself,
    /// restores MaxWidth to 350 and subscribes TextBox_SizeChanged, so the next resize, caused by
    /// this restore, does the document build at the natural width.
    /// </summary>
    private void TextBox_Changed(object sender, SizeChangedEventArgs e)
    {
        TextBox? textBox = sender as TextBox;
        textBox!.SizeChanged -= TextBox_Changed;
        textBox.MaxWidth = 350;
        textBox.SizeChanged += TextBox_SizeChanged;
    }
    /// <summary>
    /// Cancels the file transfer of the message whose list item was clicked. The user's own
    /// in-flight upload from this device is marked failed, and anything else is treated as a
    /// download to cancel.
    /// </summary>
    private void Image_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Walks up the visual tree from the clicked element until it reaches the containing
        // ListViewItem. It returns when the click came from outside any item.
        DependencyObject? originalSource = (DependencyObject)e.OriginalSource;
        while ((originalSource != null) && !(originalSource is ListViewItem))
        {
            originalSource = VisualTreeHelper.GetParent(originalSource);
        }

        if (null == originalSource)
            return;

        // ItemFromContainer turns the ListViewItem back into its data item. Message and
        // GroupMessage are handled the same way, and other item types are ignored.
        if (listMessage.ItemContainerGenerator.ItemFromContainer(originalSource) is Message)
        {
            var chat = (Message)listMessage.ItemContainerGenerator.ItemFromContainer(originalSource);
            var body = CommonUtil.GetJsonObjectFromString(chat.Msg);

            // An upload is assumed only when the message is the user's own, was sent from this
            // device's UUID and is still sending. Messages from the same user sent from another
            // device fall through to the download branch.
            if (chat.Owner == viewModel.GetMyUserName() && chat.FromUUID.Equals(DataManager.GetInstance().GetSetting(SettingKeys.UUID)) && chat.IsSending)
            {
                UploadUtil.GetInstance().Cancel(chat);
                DataManager.GetInstance().GetShowWarnList().Add(chat);
                // Status 404 is set both in memory and in the database through
                // UpdateMessageStatusById. Adding the message to the show-warning list and calling
                // NotifyShowWarning updates the bubble's warning display.
                chat.Status = 404;
                chat.Progress = 0;
                chat.NotifyShowWarning();
                DBManager.GetInstance().UpdateMessageStatusById(chat.ID, 404);
            }
            else
            {
                // The download is cancelled by the fileName stored in the message JSON, so that
                // key must be present. A missing key makes the indexer return null, and the
                // ToString call then throws.
                DownloadUtil.GetInstance().Cancel(chat, body[@"fileName"]!.ToString());

                chat.Downloading = false;
                chat.Progress = 0;
            }
        }
        else if (listMessage.ItemContainerGenerator.ItemFromContainer(originalSource) is GroupMessage)
        {
            // This is the same cancel logic as for Message, applied to group messages, so any
            // change to one branch should be made to the other as well.
            var chat = (GroupMessage)listMessage.ItemContainerGenerator.ItemFromContainer(originalSource);
            var body = CommonUtil.GetJsonObjectFromString(chat.Msg);

            if (chat.Owner == viewModel.GetMyUserName() && chat.FromUUID.Equals(DataManager.GetInstance().GetSetting(SettingKeys.UUID)) && chat.IsSending)
            {
                UploadUtil.GetInstance().Cancel(chat);
                DataManager.GetInstance().GetShowWarnList().Add(chat);
                chat.Status = 404;
                chat.Progress = 0;
                chat.NotifyShowWarning();
                DBManager.GetInstance().UpdateMessageStatusById(chat.ID, 404);
            }
            else
            {
                DownloadUtil.GetInstance().Cancel(chat, body[@"fileName"]!.ToString());

                chat.Downloading = false;
                chat.Progress = 0;
            }
        }
    }
}
