/*
 * Builds and shows the chat view's dialogs and secondary windows. Most helpers create a dialog,
 * set its Owner through DialogUtil.FindOwnerWindow and show it modally. The confirmation dialogs
 * do their work in the confirm-button handler: they either post a MainMenuAction through the
 * messenger or call an AccountManager request. On success they update the database, the
 * DataManager cache and the view model, then dispatch an MQTT event, with UI work posted through
 * DispatcherUtil.BeginInvoke. The progress helpers share the progressDialog field, and several
 * small members simply forward to viewModel.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Util.NewMvvmAction;
using LorraRex.Util;

namespace LorraRex.Views
{
    /// <summary>
    /// MainChat.xaml 的互動邏輯
    /// </summary>
    public partial class MainChat : UserControl, IRecipient<ViewModel.MainChatViewModel.MainChatAction>, IDisposable
    {
        /// <summary>
        /// Asks for confirmation only; on confirm it broadcasts a DeleteChat MainMenuAction
        /// carrying the chat as Param, and whichever recipient is registered for MainMenuAction
        /// carries out the deletion.
        /// </summary>
        private void ShowDeleteChatDialog(DB.Data.CompoundChatRoom chat)
        {
            CustomDialog dialog = new()
            {
                DialogMessage = Application.Current.Resources["str_details_delete_confirm_message"].ToString(),
                Button1Label = Application.Current.Resources["str_btn_cancel"].ToString(),
                Button2Label = Application.Current.Resources["str_btn_send"].ToString(),
                Button2Click = delegate (object obj, RoutedEventArgs e)
                {
                    // WeakReferenceMessenger delivers only to currently registered recipients;
                    // with none registered the send has no effect.
                    WeakReferenceMessenger.Default.Send<MainMenuAction>(new MainMenuAction
                    {
                        Type = MainMenuActionType.DeleteChat,
                        Param = chat
                    });
                },
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            dialog.SetBtnStyle(1);
            // Owner is assigned before ShowDialog because CenterOwner positions against it, and
            // ShowDialog blocks until the dialog closes.
            dialog.Owner = Util.DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }


        

        /// <summary>
        /// On confirm it asks the server to remove accountName as a friend, using the current
        /// account and token; both outcomes are handled back on the UI dispatcher.
        /// </summary>
        private void ShowUnfriendDialog(string accountName)
        {
            CustomDialog dialog = new()
            {
                Title = Application.Current.Resources["str_dialog_title_message"].ToString(),
                DialogMessage = Application.Current.Resources["str_friend_detail_delete_friend"].ToString(),
                Button1Label = Application.Current.Resources["str_btn_cancel"].ToString(),
                Button2Label = Application.Current.Resources["str_btn_delete"].ToString(),
                Button2Click = delegate (object obj, RoutedEventArgs e)
                {
                    Api.Account.AccountManager.GetInstance().DeleteUnFriend(new Api.Account.AccountManager.OnRequestSuccessHandler((object data) =>
                    {
                        Util.DispatcherUtil.BeginInvoke(new System.Action(() =>
                        {
                            // Clears any cursor override first, so the cursor is restored even
                            // when the response fails to parse below.
                            Mouse.OverrideCursor = null;
                            try
                            {
                                // A response that is not a JsonObject, lacks action_status or
                                // holds a non-numeric value throws, and the catch shows the
                                // service error dialog. An action_status other than 1 shows
                                // nothing at all.
                                JsonObject response = data as JsonObject;
                                int action_status = int.Parse(response["action_status"].ToString());
                                if (action_status == 1)
                                {
                                    // If the contact is not found in the DataManager cache, no
                                    // local state changes even though the server accepted the
                                    // request.
                                    DB.Data.Contact contact = Data.DataManager.GetInstance().GetContact(accountName, false);
                                    if (contact != null)
                                    {
                                        // The in-memory contact and the view model are updated
                                        // first. The stored row and cached copy follow, and the
                                        // MQTT change event is dispatched last, after the database
                                        // and cache already hold the non-friend state.
                                        contact.Friend = false;
                                        viewModel.IsStranger = true;

                                        DB.DBManager.GetInstance().UpdateContactFriend(accountName, false);
                                        Data.DataManager.GetInstance().RefreshContact(accountName);

                                        Mqtt.Event.MqttEvent.GetInstance().DispatchContactChange(Mqtt.Event.MqttEvent.MqttEventFrom.MainChat,
                                            Mqtt.Event.MqttEvent.MqttContactChangeType.Friend,
                                            accountName, false);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                ShowServiceErrorDialog();
                            }
                        }));
                    }), new Api.Account.AccountManager.OnRequestFailHandler((Exception err) =>
                    {
                        Util.DispatcherUtil.BeginInvoke(new System.Action(() =>
                        {
                            Mouse.OverrideCursor = null;
                            // A failed request only clears the cursor and shows the generic
                            // service error; no local state is touched.
                            ShowServiceErrorDialog();
                        }));
                    }),
                    Data.DataManager.GetInstance().GetAccount(),
                    Data.DataManager.GetInstance().GetSetting(DB.SettingKeys.Token),
                    accountName);
                },
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            dialog.Owner = Util.DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }


        /// <summary>
        /// On confirm it deletes the tag on the server, identified by account id, token and TagId;
        /// only a response with action_status 1 has any effect.
        /// </summary>
        private void ShowDeleteTagDialog(DB.Data.TagData tagData)
        {
            CustomDialog dialog = new()
            {
                DialogMessage = Application.Current.Resources["str_btn_delete_confirm"].ToString(),
                Button1Label = Application.Current.Resources["str_btn_cancel"].ToString(),
                Button2Label = Application.Current.Resources["str_btn_delete"].ToString(),
                Button2Click = delegate (object obj, RoutedEventArgs e)
                {
                    Api.Account.AccountManager.GetInstance().DeleteTag(new Api.Account.AccountManager.OnRequestSuccessHandler((object data) =>
                    {
                        JsonObject response = data as JsonObject;
                        // GetIntFromJson falls back to 0 when the key is missing, so a malformed
                        // response simply skips the deletion instead of throwing.
                        int action_status = Util.CommonUtil.GetIntFromJson(response, "action_status", 0);
                        if (action_status == 1)
                        {
                            // The local tag row is deleted inside the success handler itself; only
                            // the view-model and event work below is posted to the dispatcher.
                            DB.DBManager.GetInstance().DeleteTagInfo(tagData.TagId);
                            Util.DispatcherUtil.BeginInvoke(new System.Action(() =>
                            {
                                // After the tag is gone, the chat content is hidden and the empty
                                // state shown before the broadcast-tag deletion event goes out.
                                viewModel.ShowChatContent = false;
                                viewModel.ShowChatEmpty = true;
                                Mqtt.Event.MqttEvent.GetInstance().DispatchDeleteBroadcastTag(tagData.TagId);
                            }));
                        }
                        
                    }), new Api.Account.AccountManager.OnRequestFailHandler((Exception error) =>
                    {
                    }),
                    Data.DataManager.GetInstance().GetAccountId(),
                    Data.DataManager.GetInstance().GetSetting(DB.SettingKeys.Token),
                    tagData.TagId);
                },
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            // SetBtnStyle(1) is applied here as in the delete-chat dialog, but not in the unfriend
            // dialog.
            dialog.SetBtnStyle(1);
            dialog.Owner = Util.DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }



        /// <summary>
        /// content is used as a format string: {0} becomes the current ChatRoomName, e.g. "Nothing
        /// found in {0}" with room "Team" gives "Nothing found in Team"; the title resource is
        /// formatted the same way.
        /// </summary>
        private void ShowMessageNotFoundDialog(string content)
        {
            var dialog = new SingleCustomDialog()
            {
                Title = string.Format(Application.Current.Resources["str_group_filter_message_not_found_title"].ToString(), viewModel.ChatRoomName),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = String.Format(content, viewModel.ChatRoomName)
            };
            dialog.Owner = Util.DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        /// <summary>
        /// The schedule dialog receives the same view model as this view, so it works on the
        /// current room's state.
        /// </summary>
        private void ShowScheduleDialog()
        {
            var dialog = new ScheduleDialog()
            {
                Title = Application.Current.Resources["str_schedule_title"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            dialog.SetMainViewModel(viewModel);

            // Escape, or W while Control is held, closes the dialog; Keyboard.Modifiers is read
            // when the key arrives, so Control must still be down.
            dialog.KeyDown += new KeyEventHandler((s, ev) =>
            {
                // Close window
                if (ev.Key == Key.Escape)
                {
                    dialog.Close();
                }
                else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    if (ev.Key == Key.W)
                    {
                        dialog.Close();
                    }
                }
            });

            dialog.Owner = Util.DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Opens the sticker window non-modally and places it by hand rather than centring it;
        /// defaultProductId is passed through unchanged, "0" when omitted.
        /// </summary>
        private void ShowStickerDialog(string defaultProductId = "0")
        {
            var dialog = new StickerGiphyWindow(defaultProductId);
            dialog.SetMainChatViewModel(viewModel);

            dialog.WindowStartupLocation = WindowStartupLocation.Manual;
            dialog.Owner = Util.DialogUtil.FindOwnerWindow(this);

            // The owner's top-left corner comes back in device pixels, and TransformFromDevice
            // converts it into the device-independent units that Left and Top use.
            Point point = dialog.Owner.PointToScreen(new Point(0, 0));
            PresentationSource source = PresentationSource.FromVisual(dialog.Owner);
            Point relativePoint = source.CompositionTarget.TransformFromDevice.Transform(new Point(point.X, point.Y));

            MainWindow? owner = dialog.Owner as MainWindow;
            // If the owner is not a MainWindow, the menu width counts as 0 and the window aligns
            // to the owner's left edge instead.
            double menuWidth = owner != null ? owner.MainMenuControl.ActualWidth : 0;
            // The right edge lines up with the right edge of the main menu and the bottom with the
            // owner's bottom. Example: owner X 100, menu 70, dialog 400 wide gives left = -230.
            double left = relativePoint.X + menuWidth - dialog.Width;
            double top = relativePoint.Y + dialog.Owner.Height - dialog.Height;

            // With several screens, the screen whose horizontal span contains the menu's right
            // edge is found, and left is clamped to that screen's scaled X. If no screen matches,
            // Left is not assigned.
            if (Data.DataManager.GetInstance().ScreenRect != null && Data.DataManager.GetInstance().ScreenRect.Length > 1)
            {
                foreach (System.Drawing.Rectangle rect in Data.DataManager.GetInstance().ScreenRect)
                {
                    double x = rect.X * Data.DataManager.GetInstance().DpiX;

                    if (x <= (relativePoint.X + menuWidth) && (relativePoint.X + menuWidth) <= (x + rect.Width))
                    {
                        dialog.Left = left < x ? x : left;
                        break;
                    }
                }
            }
            else
            {
                // With one screen or none recorded, a negative left is clamped to 0, so the -230
                // above becomes 0.
                dialog.Left = left < 0 ? 0 : left;
            }

            // Top is not clamped on either path.
            dialog.Top = top;

            // Show rather than ShowDialog, so the chat stays usable while the sticker window is
            // open.
            dialog.Show();
        }

        /// <summary>
        /// A new progress dialog is created only while progressDialog is null. This method never
        /// resets the field, so while it holds a dialog, later calls do nothing; ShowDialog blocks
        /// until the dialog closes.
        /// </summary>
        private void ShowProgressDialog()
        {
            if (progressDialog == null)
            {
                progressDialog = new ProgressDialog();

                progressDialog.Owner = Util.DialogUtil.FindOwnerWindow(this);
                progressDialog.ShowDialog();
            }
        }

        /// <summary>
        /// Same guard as ShowProgressDialog, but it shows a cancel button whose click calls func;
        /// closing the dialog or clearing the field is left to func or other code.
        /// </summary>
        private void ShowProgressDialogCanCancel(DelegateFunc func)
        {
            if (progressDialog == null)
            {
                progressDialog = new ProgressDialog();

                progressDialog.Owner = Util.DialogUtil.FindOwnerWindow(this);

                progressDialog.SetCancelVisibility(true);
                progressDialog.BtnCancel_Click = delegate (object obj, EventArgs e)
                {
                    func();
                };

                progressDialog.ShowDialog();
            }
        }

        /// <summary>
        /// The contact link constant is substituted into the resource text. Any exception, e.g. a
        /// missing resource key making ToString fail, is swallowed and no dialog appears.
        /// </summary>
        private void ShowNewFeedbackEmojiDialog()
        {
            try
            {
                var dialog = new SingleCustomDialog()
                {
                    Title = "",
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Text = String.Format(Application.Current.Resources["str_quick_emoji_dialog_content"].ToString(), Constants.CONTACT_SERVICE_LINK)
                };
                dialog.Owner = Util.DialogUtil.FindOwnerWindow(this);
                dialog.ShowDialog();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A style below 0, the default -1, keeps the dialog's own button style; any value 0 or
        /// above is passed to SetBtnStyle before the modal call.
        /// </summary>
        private void ShowInfoDialog(string title, string content = "", int style = -1)
        {
            var dialog = new SingleCustomDialog()
            {
                Title = title,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = content
            };
            dialog.Owner = Util.DialogUtil.FindOwnerWindow(this);

            if (style >= 0)
            {
                dialog.SetBtnStyle(style);
            }

            dialog.ShowDialog();
        }

        /// <summary>
        /// Shows the upload-failed text unformatted under the generic message title; exceptions are
        /// swallowed.
        /// </summary>
        private void ShowUnSupportFormat()
        {
            try
            {
                var dialog = new SingleCustomDialog()
                {
                    Title = Application.Current.Resources["str_dialog_title_message"].ToString(),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Text = Application.Current.Resources["str_upload_failed"].ToString()
                };
                dialog.Owner = Util.DialogUtil.FindOwnerWindow(this);
                dialog.ShowDialog();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Exactly 1 uses the single-file text and more than 1 the multi-file text, both formatted
        /// with the count (e.g. 3 fills {0} with 3); 0 or a negative count shows nothing.
        /// </summary>
        private void ShowUploadFileError(int errorCount)
        {
            try
            {
                if (errorCount == 1)
                {
                    var dialog = new SingleCustomDialog()
                    {
                        Title = Application.Current.Resources["str_file_widget_alert_title"].ToString(),
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Text = String.Format(Application.Current.Resources["str_upload_failed"].ToString(), errorCount)
                    };
                    if (dialog != null)
                    {
                        dialog.Owner = Util.DialogUtil.FindOwnerWindow(this);
                        dialog.ShowDialog();
                    }
                }
                else if (errorCount > 1)
                {
                    var dialog = new SingleCustomDialog()
                    {
                        Title = Application.Current.Resources["str_file_widget_alert_title"].ToString(),
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Text = String.Format(Application.Current.Resources["str_upload_file_failed"].ToString(), errorCount)
                    };
                    if (dialog != null)
                    {
                        dialog.Owner = Util.DialogUtil.FindOwnerWindow(this);
                        dialog.ShowDialog();
                    }
                }
            }
            catch (Exception) { }
        }

        private void ShowKanbanBoardWindow(string roomId, string roomDisplayText, int boardId = -1)
        {
            // The window is obtained through KanbanBoardWindow.GetInstance for roomId and then
            // told to load that room's board posts; boardId is passed as given, -1 when omitted.
            KanbanBoardWindow kanbanBoardWindow = KanbanBoardWindow.GetInstance(roomId);
            kanbanBoardWindow.LoadBoardPostDetail(roomId, roomDisplayText, boardId);
        }


        #region CloseRoom
        /// <summary>
        /// Call the MainChatViewModel method
        /// This is used by MainWindow closing to perform cleanup
        /// </summary>
        /// <returns>true if can close</returns>
        public bool CloseRoom()
        {
            // The result comes straight from the view model; the view adds no checks of its own.
            return viewModel.CloseRoom();
        }
        #endregion

        /// <summary>
        /// The contact-sending dialog works on this view's view model, so its choice applies to the
        /// current room.
        /// </summary>
        private void ShowSendContactDialog()
        {
            var dialog = new SendContactDialog();
            dialog.SetMainChatViewModel(viewModel);
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.Owner = Util.DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        internal bool CancelAtSign()
        {
            // Forwards to the view model and returns its result unchanged.
            return viewModel.CancelAtSign();
        }

        private void ShowForwardContactDialog(List<DB.Data.BaseMessage> forwardList)
        {
            // banList starts empty and is handed to the forward dialog. It is examined only after
            // the modal ShowDialog returns, so any contacts the dialog added to this same list
            // instance trigger the follow-up notice.
            List<DB.Data.CompoundContact> banList = new();
            var dialog = new ForwardContactDialog(forwardList, banList);
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.Owner = Util.DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();

            if (banList != null && banList.Count > 0)
            {
                // The notice states how many targets were banned, e.g. 3 formats the message with
                // 3. Button1Close is false, and Button1 opens BanGroupListWindow over the notice
                // to list them.
                CustomDialog banDialog = new()
                {
                    Title = Application.Current.Resources["str_ban_info_title"].ToString(),
                    DialogMessage = string.Format(Application.Current.Resources["str_forward_ban_message"].ToString(), banList.Count),
                    Button1Label = Application.Current.Resources["str_info"].ToString(),
                    Button2Label = Application.Current.Resources["str_btn_close"].ToString(),
                    Button1Close = false,
                    Button1Click = delegate (object obj, RoutedEventArgs e)
                    {
                        var dialog = new BanGroupListWindow(banList);
                        dialog.Owner = Util.DialogUtil.FindOwnerWindow(this);
                        dialog.ShowDialog();
                    },
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize
                };
                banDialog.Owner = Util.DialogUtil.FindOwnerWindow(this);
                banDialog.ShowDialog();
            }
        }

        internal void Deactivated(object sender)
        {
            // Only forwards the deactivation to the view model.
            viewModel.Deactivated(sender);
        }

        internal void Activated(object sender)
        {
            // Activation is forwarded first, and the check-action timer is started afterwards.
            viewModel.Activated(sender);
            StartCheckActionTimer();
        }

        private void ShowSendScheduleResult(string content)
        {
            // The title resource is formatted with the current room name; content is shown as
            // given, without formatting.
            var dialog = new SingleCustomDialog()
            {
                Title = String.Format(Application.Current.Resources["str_schedule_send_title"].ToString(), viewModel.ChatRoomName),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = content
            };
            dialog.Owner = Util.DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        private void ShowEditScheduleWindow(DB.Data.CompoundChatRoom room)
        {
            long id; bool isGroup;
            // Only Friend and Group rooms open the editor; a null room or any other type returns
            // without showing anything. A Group room must have GroupInfo set.
            if (room != null && room.Type == DB.Data.CompoundChatRoom.CompoundType.Friend)
            {
                id = room.ChatRoom.ID; isGroup = false;
            }
            else if (room != null && room.Type == DB.Data.CompoundChatRoom.CompoundType.Group)
            {
                id = room.GroupInfo.ID; isGroup = true;
            }
            else
            {
                return;
            }
            var dialog = new EditScheduleWindow(room);
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.Owner = Util.DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        private void ShowCreatePostDialog(DB.Data.MomentData? momentData, string type)
        {
            // An empty room id aborts.
            string? roomId = viewModel.GetCurrentRoomId();
            if (roomId == string.Empty)
            {
                return;
            }

            // The wait cursor is set below while a note-state request is pending, so a second call
            // during that request returns here instead of starting another.
            if (Mouse.OverrideCursor == Cursors.Wait)
            {
                return;
            }

            // New posts are keyed as roomId_type and edits as roomId_NoteId (e.g. "r1_42"), which
            // lets an already open editor for the same target be found and activated instead of
            // duplicated.
            string indentify = momentData == null ? (roomId + "_" + type) : (roomId + "_" + momentData.NoteId);

            // Diary posts open without a server check; every other type first asks the server how
            // many notes the room holds.
            if (type == Constants.NOTE_TYPE_DIARY)
            {
                CreateMomentWindow createPostWindow = Data.DataManager.GetInstance().GetCreateMomentWindow(indentify);
                if (createPostWindow != null)
                {
                    createPostWindow.Activate();
                }
                else
                {
                    CreateMomentWindow createWindow = new CreateMomentWindow(momentData, type, viewModel.RoomDisplayText, roomId);
                    createWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    createWindow.Show();
                }
            }
            else
            {
                Mouse.OverrideCursor = Cursors.Wait;
                Api.Account.AccountManager.GetInstance().GetNoteState(new Api.Account.AccountManager.OnRequestSuccessHandler((object data) =>
                {
                    Util.DispatcherUtil.BeginInvoke(new System.Action(() =>
                    {
                        Mouse.OverrideCursor = null;
                        JsonObject response = data as JsonObject;
                        try
                        {
                            JsonObject room_section = Util.CommonUtil.GetJsonObjectFromJson(response, Constants.ROOM_NOTE_SECTION);
                            var note_count = Util.CommonUtil.GetIntFromJson(room_section, Constants.NOTE_COUNT, 0);
                            // The limit is strict: a count of 49 still allows a new post, 50 or
                            // more shows the limit error. Any exception while reading the response
                            // shows the service error.
                            if (note_count < 50)
                            {
                                CreateMomentWindow createPostWindow = Data.DataManager.GetInstance().GetCreateMomentWindow(indentify);
                                if (createPostWindow != null)
                                {
                                    createPostWindow.Activate();
                                }
                                else
                                {
                                    // An open editor is looked up again here, since one may have
                                    // opened while the request was pending.
                                    ShowCreatePostDialog(roomId, momentData, type);
                                }
                            }
                            else
                            {
                                ShowErrorDialog(Application.Current.Resources["str_create_note_12_error_message"].ToString());
                            }
                        }
                        catch (Exception)
                        {
                            ShowServiceErrorDialog();
                        }
                    }));
                }), new Api.Account.AccountManager.OnRequestFailHandler((Exception e) =>
                {
                    Util.DispatcherUtil.BeginInvoke(new System.Action(() =>
                    {
                        Mouse.OverrideCursor = null;
                        ShowServiceErrorDialog();
                    }));
                }),
                Data.DataManager.GetInstance().GetAccount(),
                Data.DataManager.GetInstance().GetSetting(DB.SettingKeys.Token),
                roomId);
            }
        }

        /// <summary>
        /// Opens the editor non-modally, centred on the screen and without an Owner, so it is
        /// independent of the main window.
        /// </summary>
        private void ShowCreatePostDialog(string roomId, DB.Data.MomentData? momentData, string type)
        {
            CreateMomentWindow createWindow = new CreateMomentWindow(momentData, type, viewModel.RoomDisplayText, roomId);
            createWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            createWindow.Show();
        }

        private void ShowReportIllegallog()
        {
            // The report dialog works on this view's view model and is shown modally over the
            // owner window.
            var dialog = new IllegalTypeDialog();
            dialog.SetMainChatViewModel(viewModel);

            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.Owner = Util.DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }
    }
}
