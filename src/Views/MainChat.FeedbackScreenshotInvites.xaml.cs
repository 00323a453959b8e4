/*
 * Drives the chat room's actions beyond typing: sending or clearing the rich-text composer hosted
 * in an embedded browser, showing and opening per-message feedback on hover, opening read-receipt
 * info, running screen captures, and acting on an unconfirmed group (block, join, leave, or fetch
 * its QR-code token to show, copy or forward an invite). The handlers share state kept on the
 * partial class, notably MentionList, isSetFeedbackShow, LastClickedObject, _screenCaputre and
 * _lastSize. Server requests go through AccountManager with a success and a failure callback. Any
 * UI work those callbacks do is queued through DispatcherUtil.BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using GiphyDotNet.Manager;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using SelraNor;

namespace LorraRex.Views
{
    public partial class MainChat : UserControl, IRecipient<MainChatViewModel.MainChatAction>
    {
        /// <summary>
        /// Returns true only when the focused element is a TextBox named textBoxChatRoom and it
        /// held text. In that case the text and MentionList are both cleared. Any exception is
        /// swallowed and yields false, so a false result means nothing was cleared.
        /// </summary>
        public bool EmptyChatBox()
        {
            var rt = false;
            try
            {
                var tfocus = Keyboard.FocusedElement;
                // The match is made on the focused TextBox's Name, not on the textBoxChatRoom
                // field itself.
                if (tfocus != null && tfocus is System.Windows.Controls.TextBox && tfocus is System.Windows.Controls.TextBox && (tfocus as System.Windows.Controls.TextBox).Name == "textBoxChatRoom")
                {
                    if (textBoxChatRoom.Text != "")
                    {
                        textBoxChatRoom.Text = "";
                        MentionList.Clear();
                        rt = true;
                    }
                }
            }
            catch { }
            return rt;
        }
        /// <summary>
        /// Reads the composer HTML through a browser script and strips empty lines and marker
        /// elements. It then builds the message in the view model and asks the page to clear itself
        /// with the final content. The message is added only when that script returns true.
        /// MentionList and the plain text box are cleared afterwards even when sending is blocked.
        /// </summary>
        async void SentHtmlMsg()
        {
            string html = (string)(await webBrowser.EvaluateScriptAsync("window._webView._store.getMsgContent()")).Result;
            // Drops empty paragraphs and divs, which are what blank lines look like in the
            // editor's HTML.
            html = html.Replace("<p><br></p>", "");
            html = html.Replace("<div><br></div>", "");
            string innerHtml = html.Replace("<code id=\"result\"></code>", "");
            innerHtml = innerHtml.Replace("<code id=\"sendMsg\"></code>", "");
            // Turns single quotes into double quotes, so <a href='x'> becomes <a href="x">. Only
            // the copy wrapped into the sendMsg code element gets this change; innerHtml keeps its
            // original quotes.
            string safeHtml = innerHtml.Replace("'", "\"");
            if (!viewModel.BlockSendMessage)
            {
                var code = "<code id=\"sendMsg\">" + safeHtml + "</code>";
                var htmlMessage = viewModel.GenerateMsgFromTextBox(innerHtml, code);
                // The mention list is attached only when the text contains an "@" or an embedded
                // <object element. Otherwise the message keeps whatever GenerateMsgFromTextBox
                // gave it.
                if ((MentionList != null && innerHtml.Contains("@")) || innerHtml.Contains("<object"))
                {
                    htmlMessage.MsgUserList = MentionList;
                }
                // Unwraps the generated content again and swaps quotes, because it is passed as a
                // single-quoted string literal inside the clearText script.
                code = htmlMessage.Content.Replace("<code id=\"sendMsg\">", "");
                code = code.Replace("</code>", "");
                code = code.Replace("'", "\"");
                // The script result is cast straight to bool. A true value is the only path that
                // adds the message to the view model.
                var ret = (bool)(await webBrowser.EvaluateScriptAsync("window._webView._store.clearText('" + code + "')")).Result;
                if (ret)
                {
                    viewModel.AddMsg(htmlMessage);
                }
            }
            // Runs whether or not the message was sent, so mentions never carry over to the next
            // message.
            MentionList.Clear();
            if (textBoxChatRoom != null)
            {
                textBoxChatRoom.Text = "";
            }
        }
        /// <summary>
        /// Flags the hovered message with IsMouseOverGrid so its feedback controls can show. This
        /// happens only when sending isn't blocked, check mode is off and EnableFeedback accepts
        /// the message.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            var grid = sender as Grid;
            var msg = grid.DataContext as BaseMessage;
            if (msg == null)
            {
                return;
            }
            // 單圖引言 (single-image quotes) are excluded before any type lookup.
            if (msg is AlbumMediaData && (msg as AlbumMediaData).IsSingleImage)
            {
                //單圖引言不顯示回饋
                return;
            }
            // An album holding exactly one item is judged by that item. For example, a one-photo
            // album uses the photo's MsgType and GlobalID rather than the album's own.
            var msgType = msg.AlbumMedias.Count == 1 ? msg.AlbumMedias[0].MsgType : msg.MsgType;
            long globalId = msg.AlbumMedias.Count == 1 ? msg.AlbumMedias[0].GlobalID : msg.GlobalID;
            if (!viewModel.BlockSendMessage && CommonUtil.EnableFeedback(msgType, globalId))
            {
                if (!viewModel.ShowCheck)
                {
                    msg.IsMouseOverGrid = true;
                }
            }
        }
        /// <summary>
        /// Hides the feedback controls when the pointer leaves, except while the feedback dialog is
        /// open. That dialog is modal, and letting the flag drop while it is open would hide the
        /// button it belongs to.
        /// </summary>
        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            var grid = sender as Grid;
            var msg = grid.DataContext as BaseMessage;
            if (msg == null || isSetFeedbackShow)
            {
                return;
            }
            msg.IsMouseOverGrid = false;

            //Workaround: 滑鼠進出Grid可能觸發TextBlock顯示選取狀態
            if (LastClickedObject != null && StartMsg != null && e.LeftButton == MouseButtonState.Pressed)
            {
                DependencyObject curParent = (DependencyObject)sender;
                // Content elements such as Run, Hyperlink, Paragraph and FlowDocument are not
                // Visuals. They must be walked with LogicalTreeHelper, because
                // VisualTreeHelper.GetParent accepts only visual objects.
                if (curParent is System.Windows.Documents.Run || curParent is System.Windows.Documents.Hyperlink || curParent is System.Windows.Documents.FlowDocument || curParent is System.Windows.Documents.Paragraph)
                {
                    while (curParent != null && !(curParent is RichTextBox))
                    {
                        if (curParent is System.Windows.Documents.Run || curParent is System.Windows.Documents.Hyperlink || curParent is System.Windows.Documents.FlowDocument || curParent is System.Windows.Documents.Paragraph)
                            curParent = LogicalTreeHelper.GetParent(curParent);
                        else curParent = VisualTreeHelper.GetParent(curParent);
                    }
                }
                
                // Climbs to the ListViewItem holding the message. If the climb reaches the root
                // without finding one, nothing is raised.
                while (curParent != null && !(curParent is ListViewItem))
                {
                    if (curParent is System.Windows.Documents.Run || curParent is System.Windows.Documents.Hyperlink || curParent is System.Windows.Documents.FlowDocument || curParent is System.Windows.Documents.Paragraph)
                        curParent = LogicalTreeHelper.GetParent(curParent);
                    else curParent = VisualTreeHelper.GetParent(curParent);
                }
                if (curParent == null)
                {
                    return;
                }
                // A synthetic left-button-down stamped with the current tick count. Raising it on
                // the item routes it through the item's normal mouse-down handling.
                var missAction = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                {
                    RoutedEvent = UIElement.MouseLeftButtonDownEvent
                };
                (curParent as ListViewItem).RaiseEvent(missAction);

                // Cleared so the replay happens at most once per pending click.
                LastClickedObject = null;
            }
        }
        /// <summary>
        /// Opens the reaction dialog next to the clicked button, seeded with the current user's
        /// latest feedback on the message. Blocked contacts and groups get an explanatory dialog
        /// instead. Albums with more than one item are ignored.
        /// </summary>
        private void ButtonFeedback_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel != null && viewModel.BlockedContact)
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    ShowBlockedDialog();
                }));
                return;
            }
            if (viewModel != null && viewModel.BlockedGroup)
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    ShowBlockedGroupDialog();
                }));
                return;
            }
            var btn = sender as Button;
            var msg = btn.DataContext as BaseMessage;
            if (msg == null) return;
            // Taken before msg may be replaced by its single album item, so the group flag comes
            // from the album itself when there is one.
            var IsGroup = msg is AlbumMediaData ? (msg as AlbumMediaData).IsGroup : msg is GroupMessage;
            if (msg.MsgType == MsgType.Media)
            {
                if (msg.AlbumMedias.Count == 1)
                {
                    msg = msg.AlbumMedias[0];
                }
                else return;
            }
            // The dialog is 310 wide, scaled by the button's zoom. For example, a button at X=500
            // with ActualWidth 30 and Width 30 gives zoom 1 and x = 500 + 15 - 155 = 360. In a
            // 600-wide window, 360 + 310 = 670 overflows, so x becomes 600 - 310 = 290.
            int setWidth = 310;
            Point btnPoint = btn.TransformToAncestor(DialogUtil.FindOwnerWindow(this)).Transform(new Point(0, 0));
            var zoomScale = btn.ActualWidth / btn.Width;
            var x = btnPoint.X + (btn.ActualWidth / 2) - ((setWidth * zoomScale) / 2);//視窗全啟動時的正中間
            if ((x + (setWidth * zoomScale)) > DialogUtil.FindOwnerWindow(this).ActualWidth)
            {
                x = DialogUtil.FindOwnerWindow(this).ActualWidth - (setWidth * zoomScale);
            }
            // Places the dialog 37 (scaled) above the button and clamps it to the top edge. For
            // example, a button at Y=20 gives -17, which becomes 0.
            var y = btnPoint.Y - (37 * zoomScale);
            if (y < 0)
            {
                y = 0;
            }
            // When the user has no earlier feedback, an empty FeedbackMessage is used. The dialog
            // edits this object in place, and HasChanged below tells whether anything was picked.
            var lastFeedback = DBManager.GetInstance().GetLastFeedbackMessageByOwner(viewModel.GetMyUserName(), msg.GlobalID, IsGroup);
            if (lastFeedback == null)
            {
                lastFeedback = new FeedbackMessage();
            }
            SetFeedbackDialog dialog = new SetFeedbackDialog(lastFeedback)
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                Owner = DialogUtil.FindOwnerWindow(this)
            };
            dialog.SetWindowSize(x, y);
            // The flag spans the modal ShowDialog so Grid_MouseLeave leaves the hover state alone.
            // The hover state is then reset by hand, because the leave event was ignored while the
            // dialog was open.
            isSetFeedbackShow = true;
            dialog.ShowDialog();
            isSetFeedbackShow = false;
            msg.IsMouseOverGrid = false;
            // Only a changed feedback is sent and recorded in the emoji history.
            if (lastFeedback != null && lastFeedback.HasChanged)
            {
                viewModel.SendFeedbackMessage(msg, lastFeedback);
                // the recent emojis FeedbackMoreDialog offers first
                FeedbackEmojiManager.GetInstance().AddEmojiHistory(lastFeedback.FeedbackValue);
            }
        }

        /// <summary>
        /// The handler is shared by Border and ListView senders. Both carry the message as their
        /// DataContext.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BaseMessage msg = null;
            if (sender is Border)
            {
                msg = (sender as Border).DataContext as BaseMessage;
            }
            else if (sender is ListView)
            {
                msg = (sender as ListView).DataContext as BaseMessage;
            }
            if (msg == null)
            {
                return;
            }
            ShowReadInfo(msg);
        }
        /// <summary>
        /// Uses the same album rule as the feedback button: a one-item album shows its item, and
        /// larger albums show nothing. The dialog is modeless, so several can be open at once.
        /// </summary>
        private void ShowReadInfo(BaseMessage msg)
        {
            if (msg.MsgType == MsgType.Media)
            {
                if (msg.AlbumMedias.Count == 1)
                {
                    msg = msg.AlbumMedias[0];
                }
                else return;
            }

            ReadInfoDialog dialog = new ReadInfoDialog(msg);
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.Show();
        }
        /// <summary>
        /// When ShotNoWindow is set, the host window is hidden before capturing. The capture starts
        /// in a queued action with a 200 delay argument.
        /// </summary>
        private void ScreenShot_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.BlockSendMessage)
            {
                return;
            }
            Window mainWin = null;
            if (viewModel.ShotNoWindow)
            {
                mainWin = Window.GetWindow(this);
                mainWin.Hide();
            }

            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                _screenCaputre.StartCaputre(30, _lastSize, this, mainWin);

                // Removing each handler before adding it keeps a single subscription per event,
                // however many times the button is clicked.
                _screenCaputre.ScreenCaputred -= OnScreenCaputred;
                _screenCaputre.ScreenCaputred += OnScreenCaputred;
                _screenCaputre.ScreenCaputreCancelled -= OnScreenCaputreCancelled;
                _screenCaputre.ScreenCaputreCancelled += OnScreenCaputreCancelled;
            }), 200);
        }
        /// <summary>
        /// Stores the captured size in _lastSize for the next capture. The bitmap is then shown as
        /// the background of a new fixed-size window that fits it exactly.
        /// </summary>
        private void OnScreenCaputred(object sender, ScreenCaputredEventArgs e)
        {
            _lastSize = new Size(e.Bmp.Width, e.Bmp.Height);
            var bitmapSource = e.Bmp;
            // 新增一個Window
            Window win = new Window()
            {
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize
            };
            Canvas baseCanvas = new Canvas()
            {
                Width = bitmapSource.Width,
                Height = bitmapSource.Height,
                // 將圖檔設定為視窗背景
                Background = new ImageBrush(bitmapSource)
            };
            win.Content = baseCanvas;
            win.Show();
        }

        /// <summary>
        /// A cancelled capture returns keyboard focus to this control.
        /// </summary>
        private void OnScreenCaputreCancelled(object sender, System.EventArgs e) => this.Focus();
        private void ScreenShotMenu_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.BlockSendMessage)
            {
                return;
            }
            ShotPopup.IsOpen = true;
        }
        /// <summary>
        /// Persists the hide-window choice to the database so later captures use it, then closes
        /// the options popup.
        /// </summary>
        private void ShotNoWindow_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ShotNoWindow = (sender as CheckBox).IsChecked.Value;
            DBManager.GetInstance().SetScreenShotSetting(viewModel.ShotNoWindow);
            ShotPopup.IsOpen = false;
        }

        /// <summary>
        /// Blocks the current room's group. No contact is passed, only the group info, with the
        /// flag set to true.
        /// </summary>
        private void BlockGroup(object sender, RoutedEventArgs e)
        {
            var room = viewModel.GetLastroom();
            viewModel.BlockOrUnblock(null, room.GroupInfo, true);
        }
        /// <summary>
        /// Accepts the current group's invite on the server. On status 1, the group's stored
        /// relation becomes 1, the chatroom data is refetched, the main menu reloads, and the title
        /// and invite state are updated on the dispatcher. Other statuses change nothing, and a
        /// request failure shows the ERR051 service error.
        /// </summary>
        private void JoinGroup(object sender, RoutedEventArgs e)
        {
            var currentRoom = viewModel.GetLastroom();
            AccountManager.GetInstance().AddFriend(delegate (object data)
            {
                var response = data as JsonObject;
                var status = (int)response["status"];
                if (status == 1)
                {
                    //接受
                    var uri = DBManager.GetInstance().UpdateGroupRelation(currentRoom.GroupInfo.ID, 1);
                    DBManager.GetInstance().UpdateGroupData(uri);
                    currentRoom.GroupInfo.Relation = 1;
                    currentRoom.GroupInfo.NewInvite = true;
                    currentRoom.GroupInfo.ConfirmDate = TimeUtil.GetCurrentMilliseconds();
                    GetMessageManager.GetInstance().GetChatroomData(currentRoom.GroupInfo.ID.ToString());
                    WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction
                    {
                        Type = NewMvvmAction.MainMenuActionType.ReloadMenu
                    });
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        viewModel.ChatRoomName = currentRoom.GroupInfo.DisplayGroupTitle;
                        viewModel.AcceptGroupInvite(currentRoom.GroupInfo);
                    }));
                }
            }, delegate (Exception ex)
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    ShowServiceErrorDialog("ERR051");
                }));
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), currentRoom.GroupInfo.ID.ToString(), 2);
        }
        private void LeaveUnconfirmedGroup(object sender, RoutedEventArgs e)
        {
            var currentRoom = viewModel.GetLastroom();
            // Only rooms of Type 1 are left; other room types do nothing.
            if (currentRoom.Type == 1)
            {
                MqttEvent.GetInstance().DispatchLeaveGroup(currentRoom.GroupInfo, true);
            }
        }

        //QRCode detect
        private void GetQRCodeToken(int actionType)
        {
            // Fetches the group's QR-code token and acts on actionType. A value of 2 opens the QR
            // window, and any other value builds an invite text and passes it to PostDetectInfo. A
            // missing token shows the QR-off dialog.
            CompoundChatRoom currentRoom = viewModel.GetLastroom();
            AccountManager.GetInstance().GetChatrooms(delegate (object data)
            {
                var response = data as JsonObject;
                int status = int.Parse(response["status"].ToString());
                if (status == 1)
                {
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        // Enterprise groups (GroupType 1) read the EntGroup array and all others
                        // read chatroom. In both cases only the first entry is used.
                        JsonObject chatroom = (currentRoom.GroupInfo.GroupType == 1 ? (response["EntGroup"] as JsonArray) : (response["chatroom"] as JsonArray))[0] as JsonObject;
                        string qrcodeToken = (chatroom["qrcode_token"] == null) ? "" : chatroom["qrcode_token"].ToString();
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            if (qrcodeToken == "")
                            {
                                ShowQrCodeOffDialog();
                            }
                            else if (actionType == 2)
                            {//Show QRCode .
                                JsonObject config = new JsonObject
                                {
                                    ["qrcode_token"] = qrcodeToken,
                                    ["background_color"] = System.Windows.Application.Current.Resources["BackColor"].ToString(),
                                    ["foreground_color"] = System.Windows.Application.Current.Resources["PrimaryColor"].ToString()
                                };
                                JsonObject content = new JsonObject()
                                {
                                    ["CommandCode"] = 1,
                                    ["Info"] = config
                                };
                                // GetInstance may return null, and the window is shown only when
                                // it doesn't.
                                QRCodeWindow window = QRCodeWindow.GetInstance(viewModel.GetLastroom().GroupInfo == null ? null : viewModel.GetLastroom().GroupInfo, qrcodeToken);
                                if (window != null)
                                {
                                    window.Show();
                                }
                            }
                            else
                            {
                                // Builds the invite text from the token and two localized resource
                                // strings. The result is sent on for upload and later copying or
                                // forwarding.
                                PostDetectInfo(actionType,
                                    CommonUtil.GetGroupInviteContent(qrcodeToken
                                    , string.Format($"{System.Windows.Application.Current.Resources["QRCODE_SEND"]}", "Inviter"), string.Format($"{System.Windows.Application.Current.Resources["Inviter"]}", "Inviter")));


                            }
                        }));
                    });
                }//管理者token不能入群
                //管理者token已被停用
                else if (status == 3 || status == 4)
                {
                    // Statuses 3 and 4 are only logged with the full response. Any other non-1
                    // status, and a request failure, are silently ignored.
                    LogUtil.GetInstance().Debug(typeof(GetMessageManager), "Inviter" + response.ToRelaxedJson());
                }
            }, delegate (Exception error)
            {
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), currentRoom.GroupInfo.ID.ToString());
        }

        /// <summary>
        /// Uploads the invite text, then turns the returned key into a shareable line. The progress
        /// dialog opened at the end of this method is closed on every path: success, bad status,
        /// parse error and request failure.
        /// </summary>
        private void PostDetectInfo(int actionType, string info)
        {
            AccountManager.GetInstance().PostDetectInfo(delegate (object data)
            {
                var response = data as JsonObject;
                try
                {
                    // A missing or non-numeric status throws here and ends in the same error
                    // dialog as a failed status.
                    int status = int.Parse(response["status"].ToString());
                    if (status == 1)
                    {
                        var key = CommonUtil.GetStringFromJson(response, "key", "");
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            CloseProgressDialog();
                            // The line is a resource text, then "//", the detect domain, "//" and
                            // the key. For example, key k1 with domain d gives "<text>//d//k1".
                            string jsonDataStr = string.Format($"{System.Windows.Application.Current.Resources["SCREENSHOTCOPY"]}", "Inviter") + "//";
                            jsonDataStr += ServerConstant.GetDetectWebDomain();
                            jsonDataStr += "//" + key;

                            // actionType 0 copies the line to the clipboard; every other value
                            // opens the forward dialog.
                            if (actionType == 0)
                            {
                                Clipboard.SetText(jsonDataStr);
                            }
                            else
                            {
                                // Only the forward dialog holds banList. Anything in it after the
                                // modal dialog closes was added there, and it drives the summary
                                // below.
                                List<CompoundContact> banList = new List<CompoundContact>();
                                ForwardContactDialog forwardDialog = new ForwardContactDialog("", jsonDataStr, banList, ForwardContactDialog.ForwardDataType.ScreenShot);
                                forwardDialog.ShowDialog();
                                if (banList != null && banList.Count > 0)
                                {
                                    // Button1Close is false, so opening the ban list through the
                                    // first button keeps this summary dialog open behind it.
                                    CustomDialog CustomDialog = new CustomDialog()
                                    {
                                        Title = $"{System.Windows.Application.Current.Resources["Title"]}",
                                        DialogMessage = string.Format($"{System.Windows.Application.Current.Resources["SCREENSHOTFORWARD"]}", banList.Count),
                                        Button1Label = $"{System.Windows.Application.Current.Resources["BACKGROUND"]}",
                                        Button2Label = $"{System.Windows.Application.Current.Resources["SHOW_DETAIL"]}",
                                        Button1Close = false,
                                        Button1Click = delegate (object obj, RoutedEventArgs e)
                                        {
                                            BanGroupListWindow ban = new BanGroupListWindow(banList);
                                            ban.Owner = DialogUtil.FindOwnerWindow(this);
                                            ban.ShowDialog();
                                        },
                                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                        ResizeMode = ResizeMode.NoResize
                                    };
                                    CustomDialog.Owner = DialogUtil.FindOwnerWindow(this);
                                    CustomDialog.ShowDialog();
                                }
                            }

                        }));
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            CloseProgressDialog();
                            ShowServiceErrorDialog("");
                        }));
                    }
                }
                catch (Exception)
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        CloseProgressDialog();
                        ShowServiceErrorDialog("");
                    }));
                }
            }, delegate (Exception e)
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    CloseProgressDialog();
                    ShowServiceErrorDialog("");
                }));
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), info);
            // Shown after the request is issued and closed from whichever callback runs.
            ShowProgressDialog();

        }
    }
}
