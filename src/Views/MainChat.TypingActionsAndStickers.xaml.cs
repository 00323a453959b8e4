/*
 * Code-behind for the chat view that handles the message box and clicks on message items. Each
 * edit runs through a calculator step that can append the result of an expression ending in "=",
 * then a 5000-character cap, then flags for sticker search and draft saving. Template action
 * buttons are resolved from the message's JSON and dispatched by action type. Sticker clicks
 * either play a frame animation built from cached PNG files, queueing a download when none are
 * cached, or open the sticker's dialog or shop page. The current sticker animation is held in
 * mStickerAnimationBoard and is always torn down by StopStickerAnimation before a new one starts
 * or when it completes.
 */
using CefSharp;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.ViewModel;
using LorraRex.Util;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Timer = System.Timers.Timer;

namespace LorraRex.Views
{
    /// <summary>
    /// MainChat.xaml 的互動邏輯
    /// </summary>
    public partial class MainChat : UserControl, IRecipient<MainChatViewModel.MainChatAction>
    {
        private void ShowKanbanCardWindow(string roomId, long kanbanId, long cardId, JsonObject cardDetailObject, string kanbanTitle, bool checkAuth = true)
        {
            // The work is queued on the dispatcher, so the caller can be on any thread. Clearing
            // the global cursor override restores the normal cursor before the card window is
            // fetched by card ID and shown.
            DispatcherUtil.BeginInvoke(delegate
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
                KanbanCardWindow.GetInstance(cardId).ShowKanbanCard(kanbanId, cardId, roomId, cardDetailObject, kanbanTitle, checkAuth:checkAuth);
            });
        }

        private void BtnShowHere_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ShowHere();
        }

        private void BtnShowSeparate_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ShowSeparate();
        }

        private void ButtonUnsend_Click(object sender, RoutedEventArgs e)
        {
            // The checks below run only while sending is blocked; otherwise the unsend goes
            // straight ahead.
            if (viewModel.BlockSendMessage)
            {
                bool checkShowAlert = false;
                GroupInfo currentGroupInfo = viewModel.GetLastroom().GroupInfo;
                // Any exception in this block is swallowed and leaves checkShowAlert as it was, so
                // an error before an alert is decided lets the unsend proceed.
                try
                {
                    if (currentGroupInfo != null)
                    {
                        // A positive ban expiry alone is enough to show the alert.
                        if (currentGroupInfo.BanExpiredTime > 0)
                        {
                            checkShowAlert = true;
                        }
                        else
                        {
                            var checkIsSelfAdmin = !DataManager.GetInstance().CheckIsSelfAdmin(viewModel.GetLastroom().GroupInfo);
                            if ((viewModel.GetLastroom().GroupInfo.SwitchChat == false || currentGroupInfo.SpeakingFrequency > 0) && !checkIsSelfAdmin)
                            {
                                checkShowAlert = true;
                            }
                        }
                    }
                } catch
                {

                }

                // When the alert applies, the storyboard shows the message and the unsend is
                // abandoned.
                if (checkShowAlert)
                {
                    viewModel.AlertMsg = Application.Current.Resources["AlertNotSend"].ToString();
                    (FindResource("AlertStart") as Storyboard).Begin();
                    return;
                }
            }
            // The button sits inside a list item's template, so the visual tree is walked upward
            // from the clicked element to the ListViewItem container to find which message was
            // clicked.
            DependencyObject parent = e.OriginalSource as DependencyObject;

            while (parent != null && !(parent is ListViewItem))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            // A click outside any list item does nothing.
            if (parent == null) return;

            if (listMessage.ItemContainerGenerator.ItemFromContainer(parent) is BaseMessage)
            {
                BaseMessage message = (BaseMessage)listMessage.ItemContainerGenerator.ItemFromContainer(parent);
                viewModel.UnsendMessage(message);
            }
        }

        private void textBoxChatRoom_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // The handler can fire before the view model is set, for example while the control
                // is initialising.
                if (viewModel == null)
                {
                    return;
                }
                // When the calculator step rewrites the text, that assignment raises this event
                // again. The outer call stops here and the nested call does the length, sticker
                // and draft bookkeeping.
                if (CalculateChangeResult(e))
                {
                    return;
                }
                // The text is cut to 5000 characters and the caret is placed at the end of the
                // kept text before the alert shows. Setting Text re-enters this handler, which
                // then finds the length within range.
                if (textBoxChatRoom.Text.Length > 5000)
                {
                    textBoxChatRoom.Text = textBoxChatRoom.Text.Substring(0, 5000);
                    textBoxChatRoom.Select(5000, 0);
                    textBoxChatRoom.Focus();
                    viewModel.AlertMsg = Application.Current.Resources["AlertTooLongSend"].ToString();
                    (FindResource("AlertStart") as Storyboard).Begin();
                    return;
                }
                // -2 acts as an "unset" marker; the first edit after it is reset records the caret
                // position as the start of an @ mention.
                if (AtStartPointer == -2)
                {
                    AtStartPointer = textBoxChatRoom.SelectionStart;
                }
                // Sticker search is tracked only when not editing an existing message. Empty text
                // clears the search at once. Text under 500 characters flags a search, and longer
                // text leaves the flag unchanged.
                if (!viewModel.UseEdit)
                {
                    if (textBoxChatRoom.Text.Length == 0)
                    {
                        checkSearchSticker = false;
                        viewModel.ClearSearchSticker();
                    }
                    else
                    {
                        if (textBoxChatRoom.Text.Length < 500)
                        {
                            checkSearchSticker = true;
                        }
                    }
                }
                if (ConstantUtil.GetShowDraft())
                {
                    checkSaveDraft = true;
                }
                // The time of the latest edit is kept in lastTextChanged for the draft and
                // sticker-search flags set above.
                lastTextChanged = TimeUtil.GetCurrentMilliseconds();
            }
            catch (Exception error)
            {
                LogUtil.GetInstance().Debug(typeof(MainChat), error.Message);
            }
        }

        /// <summary>
        /// Returns true only when it has inserted a calculated result into the text box. Every
        /// other path, including any exception, returns false so the caller handles the edit
        /// normally.
        /// </summary>
        private bool CalculateChangeResult(TextChangedEventArgs e)
        {
            try
            {
                // Only the last change in the event is examined, and only when it added text
                // ending in an ASCII or full-width equals sign.
                TextChange? changes = e.Changes.Last();
                if (changes != null && changes.AddedLength > 0)
                {
                    var add = textBoxChatRoom.Text.Substring(changes.Offset, changes.AddedLength);
                    if (add.EndsWith("=") || add.EndsWith("＝"))
                    {
                        // temp becomes the text from the start up to and including the typed "=",
                        // then is cut back past the last space and the last newline so that only
                        // the trailing token is evaluated.
                        int endP = changes.Offset + changes.AddedLength;
                        string temp = textBoxChatRoom.Text.Substring(0, endP);
                        int lastS = temp.LastIndexOf(" ");
                        if (lastS > 0)
                        {
                            temp = temp.Substring(lastS + 2);
                        }
                        lastS = temp.LastIndexOf("\n");
                        if (lastS > 0)
                        {
                            temp = temp.Substring(lastS + 2);
                        }
                        // A lone "=" has nothing to evaluate.
                        if (temp.Length <= 1) return false;
                        temp = CommonUtil.ToNarrow(temp);
                        Regex re = new Regex(@"[0-9 \+\-*/()=.]");
                        // The scan runs backwards from the character just before the "=". An
                        // earlier "=" means the expression was already evaluated, so nothing
                        // happens. A character outside digits, spaces, operators, brackets and the
                        // decimal point ends the expression only if a space follows it. Otherwise
                        // the token mixes text and arithmetic and is ignored.
                        for (int i = temp.Length - 2; i >= 0; i--)
                        {
                            if (temp[i] == '=') return false;
                            var r = re.Match(temp[i].ToString());
                            if (!r.Success)
                            {
                                if (i != temp.Length - 2 && temp[i + 1] == ' ')
                                {
                                    temp = temp.Substring(i + 1);
                                    break;
                                }
                                return false;
                            }
                        }
                        // After the scan at least two characters besides "=" must remain. The
                        // trailing "=" is then removed and the rest must contain an operator, so a
                        // bare number such as "42=" is left alone.
                        if (temp.Length <= 2) return false;
                        temp = temp.Remove(temp.Length - 1, 1);
                        if (temp.Contains('=') ||
                            !(temp.Contains('+') || temp.Contains('-') || temp.Contains('*') || temp.Contains('/')))
                        {
                            return false;
                        }
                        // CheckNumberValid takes temp by reference and may rewrite it before
                        // evaluation.
                        if (CommonUtil.CheckNumberValid(ref temp))
                        {
                            // For "1+2=", the scan accepts '2', '+' and '1', the trailing "=" is
                            // dropped to leave "1+2", and if Evaluate returns "3" the box then
                            // reads "1+2=3". Results above 9999999999999.99 are not inserted.
                            String result = CommonUtil.Evaluate(temp);
                            if (double.Parse(result) <= 9999999999999.99)
                            {
                                String show = CommonUtil.GetDisplayCalcResult(result);
                                // A full-width "=" gets its result passed through ToNarrow before
                                // insertion.
                                if (add.EndsWith("＝"))
                                {
                                    show = CommonUtil.ToNarrow(show);
                                }
                                if (textBoxChatRoom.Text.Length + changes.AddedLength > 5000)
                                {
                                    return false;
                                }
                                textBoxChatRoom.Text = textBoxChatRoom.Text.Insert(changes.Offset + changes.AddedLength, show);
                                // The caret is moved after the inserted result on a later
                                // dispatcher pass, after the text assignment and its nested
                                // TextChanged have run.
                                DispatcherUtil.BeginInvoke(delegate
                                {
                                    textBoxChatRoom.Select(changes.Offset + changes.AddedLength + show.Length, 0);
                                    textBoxChatRoom.Focus();
                                });

                                return true;
                            }
                        }
                    }
                }
            } catch (Exception e2)
            {
                Console.Write(e2.Message);
            }
            return false;
        }

        private void ActionClick(object sender, MouseButtonEventArgs e)
        {
            // The Border's Tag holds the index of the action in the template's actions array, and
            // its DataContext is the message the action belongs to. A non-numeric Tag throws here.
            int tag = int.Parse(((sender as Border).Tag).ToString());
            BaseMessage message = (sender as Border).DataContext as BaseMessage;
            if (message == null)
            {
                return;
            }
            DoAction(tag, message);
        }

        private void DoAction(int tag, BaseMessage message)
        {
            try
            {
                // The template is read from the raw OriMsg JSON. Messages without a template are
                // ignored, and any parse error or out-of-range tag is swallowed.
                JsonObject oriObject = CommonUtil.GetJsonObjectFromString(message.OriMsg);
                if (oriObject[ConstantUtil.TEMPLATE] != null)
                {
                    JsonObject template = CommonUtil.GetJsonObjectFromJson(oriObject, ConstantUtil.TEMPLATE);
                    JsonArray actions = CommonUtil.GetJArrayFromJson(template, ConstantUtil.ACTIONS);
                    JsonObject action = actions[tag] as JsonObject;
                    DoActionType(action);
                }
            }
            catch (Exception)
            {
            }
        }

        private void DoActionType(JsonObject action)
        {
            try
            {
                // The action's type string selects the behaviour. Unknown types do nothing, and a
                // missing key throws and is swallowed by the catch.
                string type = action[ConstantUtil.TYPE].ToString();
                switch (type)
                {
                    case ConstantUtil.URI:
                        {
                            string uri = action[ConstantUtil.URI].ToString();
                            // Only a URI that passes IsValidUrl is opened, through the shell's
                            // default handler.
                            if (CommonUtil.IsValidUrl(uri))
                            {
                                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                            }
                        }
                        break;
                    case ConstantUtil.POSTBACK:
                        {
                            // Postback and input actions both take their data payload from the URI
                            // key. The postback sends the action's text together with that
                            // payload.
                            string text = action[ConstantUtil.TEXT].ToString();
                            string data = action[ConstantUtil.URI].ToString();
                            viewModel.SendPostbackMessage(text, data);
                        }
                        break;
                    case ConstantUtil.INPUT:
                        {
                            string label = action[ConstantUtil.LABEL].ToString();
                            string data = action[ConstantUtil.URI].ToString();
                            // Dialogs are queued on the dispatcher so that the modal ShowDialog
                            // runs after the current handler has returned.
                            DispatcherUtil.BeginInvoke(delegate
                            {
                                ShowInputTextDialog(label, data);
                            });
                        }
                        break;
                    case ConstantUtil.CAMERA:
                        {
                            DispatcherUtil.BeginInvoke(delegate
                            {
                                ShowNotSupportDialog();
                            });
                        }
                        break;
                    case ConstantUtil.ACTIVITY:
                        {
                            DispatcherUtil.BeginInvoke(delegate
                            {
                                ShowActivityLimitedDialog();
                            });
                        }
                        break;
                    case ConstantUtil.QRCODE:
                        {
                            string data = action[ConstantUtil.URI].ToString();
                            // The QR code payload is also read from the URI key and passed with an
                            // empty second argument.
                            GetQRCodeInfo(data, "");
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows a modal, untitled, centred notice with the ActivityLimit resource text, owned by
        /// the window that contains this control.
        /// </summary>
        private void ShowActivityLimitedDialog()
        {
            SingleCustomDialog customDialog = new SingleCustomDialog
            {
                Title = "",
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["ActivityLimit"].ToString(),
            };
            customDialog.Owner = DialogUtil.FindOwnerWindow(this);
            customDialog.ShowDialog();
        }

        /// <summary>
        /// Same modal notice as above, but with the MobileOpenIt resource text for camera actions.
        /// </summary>
        private void ShowNotSupportDialog()
        {
            SingleCustomDialog customDialog = new SingleCustomDialog
            {
                Title = "",
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["MobileOpenIt"].ToString(),
            };
            customDialog.Owner = DialogUtil.FindOwnerWindow(this);
            customDialog.ShowDialog();
        }

        /// <summary>
        /// Prompts for free text with the action's label as the message, owned by the application's
        /// main window. Only the second (send) button triggers a postback.
        /// </summary>
        private void ShowInputTextDialog(string label, string data)
        {
            CustomDialog customDialog = new CustomDialog
            {
                DialogMessage = label,
                UseInputBox = true,
                Button1Label = System.Windows.Application.Current.Resources["CustomCancel"].ToString(),
                Button2Label = System.Windows.Application.Current.Resources["FilterSend"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            customDialog.Owner = Application.Current.MainWindow;
            customDialog.Button2Click = (object obj, RoutedEventArgs e) =>
            {
                var text = customDialog.InputText;
                // Empty input sends nothing; otherwise the typed text goes out with the action's
                // data.
                if (text.Equals(""))
                {
                    return;
                }
                viewModel.SendPostbackMessage(text, data);
            };
            customDialog.ShowDialog();
        }

        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BaseMessage? message = (sender as TextBlock).DataContext as BaseMessage;
            // Clicking a sender name inserts an @ mention only in group messages.
            if (message != null && message is GroupMessage)
            {
                // In anonymous rooms the sender is resolved through the room's anonymous contact
                // mapping rather than the normal contact list. A contact with a negative ID gets
                // no mention.
                Contact contact = viewModel.IsAnonymous ? DataManager.GetInstance().GetAnonymousContact(viewModel.GetLastroom().GroupInfo, message.Owner) : DataManager.GetInstance().GetContact(message.Owner);
                if (contact != null && contact.ID >= 0)
                {
                    // The name is appended between two AT markers and recorded in AtNames.
                    // UseAtSign is cleared because the mention is complete, and the caret is moved
                    // to the end on a later dispatcher pass.
                    textBoxChatRoom.Text += ConstantUtil.AT + contact.GetDisplayNameForOther() + ConstantUtil.AT;
                    AtNames.Add(contact.GetDisplayNameForOther());
                    viewModel.UseAtSign = false;
                    DispatcherUtil.BeginInvoke(delegate
                    {
                        textBoxChatRoom.Select(textBoxChatRoom.Text.Length, 0);
                        textBoxChatRoom.Focus();
                    });
                }
            }
        }

        private void StickerImage_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BaseMessage? message = (sender as Image).DataContext as BaseMessage;
            // The sticker message's Msg is JSON carrying the product and sticker IDs. A missing
            // product ID throws, while a missing sticker ID falls back to an empty string.
            JsonObject stickerObject = CommonUtil.GetJsonObjectFromString(message.Msg);
            string productId = stickerObject[ConstantUtil.PRODUCTID].ToString();
            string stickerId = CommonUtil.GetStringFromJson(stickerObject, ConstantUtil.STICKERID, "");
            // Product "0" stickers do nothing when clicked.
            if (productId == "0")
            {
                return;
            }
            // Sticker IDs starting with "0" are played as animations; others open the product, or
            // a not-found notice when the product doesn't exist.
            if (stickerId.StartsWith("0"))
            {
                PlayStickerAnimation(message, productId, stickerId);
            }
            else
            {
                if (CheckStickerExists(productId))
                {
                    DispatcherUtil.BeginInvoke(delegate
                    {
                        // Owned products open the sticker dialog; others open the shop page for
                        // that product.
                        if (IsInMyOrderList(productId))
                        {
                            ShowStickerDialog(productId);
                        }
                        else
                        {
                            ShowStickerShop(productId);
                        }
                    });
                }
                else
                {
                    ShowStickerNotFound();
                }
            }
        }

        private void PlayStickerAnimation(BaseMessage message, string productId, string stickerId)
        {
            // Frames are cached under stickerAnimation\<productId>\<stickerId>\ in the app data
            // folder.
            string path = DataManager.GetInstance().GetFolder() + @"\stickerAnimation\" + productId + @"\" + stickerId + @"\";
            // The IDs come from message JSON, so the combined path is rejected if it resolves
            // outside the stickerAnimation folder, for example when an ID contains "..".
            if (!IsInsideFolder(DataManager.GetInstance().GetFolder() + @"\stickerAnimation\", path))
            {
                return;
            }
            DirectoryInfo directoryInfo = new DirectoryInfo(path);
            // With no folder, or a folder without PNG files, a download into animation.png is
            // queued and nothing plays on this click.
            if (!directoryInfo.Exists)
            {
                string url = string.Format(ServerConstant.GetStickerAnimationDomain(), productId, stickerId);
                string outputPath =
                    DataManager.GetInstance().GetFolder() + @"\stickerAnimation\" + productId + @"\" + stickerId + @"\animation.png";
                DownloadStickerUtil.GetInstance().Add(url, outputPath, productId, stickerId);
            }
            else
            {
                FileInfo[] images = directoryInfo.GetFiles("*.png", SearchOption.TopDirectoryOnly);
                if (images.Length == 0)
                {
                    string url = string.Format(ServerConstant.GetStickerAnimationDomain(), productId, stickerId);
                    string outputPath =
                        DataManager.GetInstance().GetFolder() + @"\stickerAnimation\" + productId + @"\" + stickerId + @"\animation.png";
                    DownloadStickerUtil.GetInstance().Add(url, outputPath, productId, stickerId);
                }
                else
                {
                    // Each PNG is one frame shown for 0.2 s, and the animation plays twice. With
                    // 10 frames one cycle lasts 2 s and the whole animation 4 s.
                    ObjectAnimationUsingKeyFrames mStickerAnimation = new ObjectAnimationUsingKeyFrames {
                        Duration = TimeSpan.FromSeconds(images.Length * 0.2),
                        RepeatBehavior = new RepeatBehavior(2)
                    };
                    for (int i = 0; i < images.Length; i++)
                    {
                        // GetFiles with "*.png" can also match extensions that only start with
                        // .png, so only names ending exactly in ".png" become frames.
                        if (images[i].FullName.EndsWith(".png"))
                        {
                            BitmapImage tmpImage =
                                        new BitmapImage(new Uri(images[i].FullName, UriKind.RelativeOrAbsolute));
                            DiscreteObjectKeyFrame keyFrame =
                                    new DiscreteObjectKeyFrame(tmpImage, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(i * 0.2)));
                            mStickerAnimation.KeyFrames.Add(keyFrame);
                        }
                    }
                    // The frames are set as the Source of the full-screen sticker image.
                    Storyboard.SetTarget(mStickerAnimation, FullScreenSticker);
                    Storyboard.SetTargetProperty(mStickerAnimation, new PropertyPath("Source"));
                    // Any running animation is stopped and detached first, so only one board is
                    // alive at a time.
                    StopStickerAnimation();
                    mStickerAnimationBoard = new Storyboard();
                    // Completion after the second repeat hides the full-screen sticker through
                    // Storyboard_Completed.
                    mStickerAnimationBoard.Completed += Storyboard_Completed;
                    mStickerAnimationBoard.Children.Add(mStickerAnimation);
                    mStickerAnimationBoard.Begin();
                    viewModel.FullScreenStickerVisibility = true;
                    // A message flagged to play its animation is cleared in memory and marked as
                    // keyword-checked in the database, with the flag telling the database whether
                    // it is a group message.
                    if (message.NeedPlayAnimation)
                    {
                        message.NeedPlayAnimation = false;
                        message.IsCheckedKeyword = true;
                        DBManager.GetInstance().UpdateMessageCheckedKeyword(message.ID, true, message is GroupMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute and the base gets a trailing separator before the prefix
        /// test, so a sibling such as "stickerAnimationX" does not count as inside
        /// "stickerAnimation". The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string fullBase = Path.GetFullPath(baseFolder);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullBase += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs when the animation finishes its repeats. It releases the board and hides the
        /// sticker overlay.
        /// </summary>
        private void Storyboard_Completed(object? sender, EventArgs e)
        {
            StopStickerAnimation();
            viewModel.FullScreenStickerVisibility = false;
        }

        /// <summary>
        /// Public so other code can end playback. The Completed handler is detached before Stop and
        /// Remove so the discarded board can no longer call back. Remove also releases the animated
        /// Source, and the field is cleared so the next animation starts fresh. The overlay is
        /// hidden even when no board exists.
        /// </summary>
        public void StopStickerAnimation()
        {
            if (mStickerAnimationBoard != null)
            {
                mStickerAnimationBoard.Completed -= Storyboard_Completed;
                mStickerAnimationBoard.Stop();
                mStickerAnimationBoard.Remove();
                mStickerAnimationBoard = null;
            }
            viewModel.FullScreenStickerVisibility = false;
        }
    }
}
