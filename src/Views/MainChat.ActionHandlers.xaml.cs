/*
 * Turns view-model action messages into work on the chat view: scrolling and highlighting
 * messages, saving and restoring the draft text, opening dialogs and windows, resizing and closing
 * the host window, and driving the alert banner storyboard. HandleMainchat takes a MainChatAction
 * passed in as a plain object and handles most action types. Receive is the IRecipient entry point
 * for the messenger and covers a smaller set, some of which HandleMainchat also handles. Most
 * branches hand their control work to DispatcherUtil, and values from the action are read before
 * that callback runs. CloseChat and the parameterless SaveInputText wrap the same cleanup and
 * draft-saving steps for callers outside these switches.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Data.SQLite;
using System.Data;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Net.NetworkInformation;

using CefSharp;
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using LorraRex.ViewModel;
using static LorraRex.ViewModel.MainChatViewModel;
using Resource = LorraRex.Util.Resource;


namespace LorraRex.Views
{
    /// <summary>
    /// MainChat.xaml 的互動邏輯
    /// </summary>
    public partial class MainChat : UserControl, IDisposable, IRecipient<MainChatViewModel.MainChatAction>
    {
        /// <summary>
        /// Dispatches one action by its Type; param must be a MainChatAction, because the as-cast
        /// gives null for anything else and action.Type is read at once. Each branch reads Param,
        /// Param2 and Param3 in its own way, listed per case below.
        /// </summary>
        private void HandleMainchat(object param)
        {
            MainChatAction action = param as MainChatAction;
            switch (action.Type)
            {
                // Does nothing on an empty list, so MoveCurrentToLast and ScrollIntoView never run
                // with no current item. ScrollToLast is set together with the time of setting it,
                // in milliseconds.
                case MainChatActionType.SelectLast:
                    DispatcherUtil.InvokeAsync(delegate ()
                    {
                        if (listMessage.Items.Count <= 0)
                        {
                            return;
                        }
                        listMessage.Items.MoveCurrentToLast();
                        listMessage.ScrollIntoView(listMessage.Items.CurrentItem);
                        ScrollToLast = true;
                        ScrollToLastSetTime = TimeUtil.GetCurrentMilliseconds();
                    });
                    break;
                case MainChatActionType.SelectIndex:
                    // a due-date reminder's notification (OpenReminderWindow): the reminder of the message it scrolled to
                    bool openReminder = viewModel.OpenReminderWindow && action.Param3 is long && (long)action.Param3 > 0;
                    // Param is the target index, with -1 meaning the last item; Param2 true asks
                    // for a highlight, and Param3, when present, is a long id passed to the
                    // highlight.
                    DispatcherUtil.InvokeAsync(delegate ()
                    {
                        int index = (int)action.Param;
                        try
                        {
                            if (index == -1)
                            {
                                listMessage.Items.MoveCurrentToLast();
                            }
                            else
                            {
                                listMessage.Items.MoveCurrentToPosition(index);
                            }
                            listMessage.ScrollIntoView(listMessage.Items.CurrentItem);
                            // Forces layout after scrolling so the row's container is generated;
                            // AddAnimation looks it up with ContainerFromItem, which gives no
                            // container for an item that has not been realized yet.
                            listMessage.UpdateLayout();
                            if (action.Param2 != null && action.Param2 is bool && (bool)action.Param2)
                            {
                                if (action.Param3 != null)
                                {
                                    AddAnimation(listMessage.Items.CurrentItem, (long)action.Param3);
                                }
                                else
                                {
                                    AddAnimation(listMessage.Items.CurrentItem);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogUtil.GetInstance().Debug(typeof(MainChat), ex.Message);
                        }
                        ScrollToLast = true;
                        ScrollToLastSetTime = TimeUtil.GetCurrentMilliseconds();
                        // openReminder was worked out before the callback from the view model and
                        // Param3; ShowDialog is modal, so this callback does not finish until the
                        // reminder window is closed.
                        if (openReminder)
                        {
                            RemindWindow remindWindow = new RemindWindow(true, GetTopic(), (long)action.Param3);
                            remindWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            remindWindow.Owner = DialogUtil.FindOwnerWindow(this);
                            remindWindow.ShowDialog();
                        }
                    });
                    break;
                case MainChatActionType.ScrollItemIntoView:
                    DispatcherUtil.InvokeAsync(delegate ()
                    {
                        // Param is the item itself, not an index, and is passed straight to
                        // ScrollIntoView.
                        listMessage.ScrollIntoView(action.Param);
                        ScrollToLast = true;
                        ScrollToLastSetTime = TimeUtil.GetCurrentMilliseconds();
                    });
                    break;
                case MainChatActionType.ServiceError:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        // The service error dialog gets an empty string here and in the
                        // BroadcastLimitDialog fallback below.
                        ShowServiceErrorDialog("");
                    }, 0);
                    break;
                case MainChatActionType.ShowCusBan:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowCusBan();
                    }, 0);
                    break;
                case MainChatActionType.UnActivated:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowUnactivatedDialog();
                    }, 0);
                    break;
                case MainChatActionType.ClearInputText:
                    // The pending draft save is cancelled before saving, so the draft stored for
                    // the current room is the emptied text and a queued save of the old text does
                    // not follow it; mentions are cleared with the text.
                    DispatcherUtil.InvokeAsync(delegate ()
                    {
                        textBoxChatRoom.Text = "";
                        CancelSaveDraftThread();
                        SaveInputText(viewModel.GetLastroom());
                        MentionList.Clear();
                    });
                    break;
                case MainChatActionType.SaveInputText:
                    if (action.Param != null && action.Param is CompoundChatRoom)
                    {
                        // The room is taken from Param before scheduling, so the callback saves
                        // the draft for the room named in the message, whichever room is current
                        // when it runs.
                        CompoundChatRoom chatRoom = action.Param as CompoundChatRoom;
                        DispatcherUtil.InvokeAsync(delegate ()
                        {
                            CancelSaveDraftThread();
                            SaveInputText(chatRoom);
                        });
                    }
                    break;
                case MainChatActionType.LoadInputText:
                    if (action.Param != null && action.Param is CompoundChatRoom)
                    {
                        CompoundChatRoom chatRoom = action.Param as CompoundChatRoom;
                        DispatcherUtil.InvokeAsync(delegate ()
                        {
                            LoadInputText(chatRoom);
                        });
                    }

                    break;
                case MainChatActionType.FocusText:
                    DispatcherUtil.InvokeAsync(delegate ()
                    {
                        // Selecting zero characters at the end puts the caret after the last
                        // character before focus is given.
                        textBoxChatRoom.Select(textBoxChatRoom.Text.Length, 0);
                        textBoxChatRoom.Focus();
                    });
                    break;
                case MainChatActionType.VoiceError:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowVoiceErrorDialog();
                    }, 0);
                    break;
                case MainChatActionType.BlockedContact:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowBlockedDialog();
                    }, 0);
                    break;
                case MainChatActionType.BlockedGroup:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowBlockedGroupDialog();
                    }, 0);
                    break;
                case MainChatActionType.MessageNotFound:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowMessageNotFoundDialog(System.Windows.Application.Current.Resources["common_text_search_item_not_found"].ToString());
                    }, 0);
                    break;
                case MainChatActionType.PinMessageNotFound:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowMessageNotFoundDialog(System.Windows.Application.Current.Resources["common_text_pinned_item_not_found"].ToString());
                    }, 0);
                    break;
                case MainChatActionType.ShowScheduleDialog:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowScheduleDialog();
                    }, 0);
                    break;
                case MainChatActionType.ShowCantScheduleDialog:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowCantScheduleDialog();
                    }, 0);
                    break;
                case MainChatActionType.ShowStickerDialog:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowStickerDialog(LorraRex.Util.Constants.STICKER_HISTORY_PRODUCT_ID);
                    }, 0);
                    break;
                case MainChatActionType.ShowSendScheduleResult:

                    // Param is the result text and Param2 the long room id; a missing id becomes
                    // -1 and is dropped. A break inside the try leaves the whole switch, and any
                    // cast or null error is swallowed, so a bad message shows nothing.
                    try
                    {
                        string content = action.Param.ToString();
                        long roomId = action.Param2 != null ? (long)action.Param2 : -1;
                        if (roomId < 0)
                        {
                            break;
                        }
                        // The result is shown only when it belongs to the room now open in this
                        // view.
                        if (roomId != viewModel.GetRoomId())
                        {
                            break;
                        }
                        DispatcherUtil.BeginInvoke(delegate ()
                        {
                            ShowSendScheduleResult(content);
                        }, 0);
                    }
                    catch
                    {
                    }
                    break;
                case MainChatActionType.AtSignHandleByMouse:
                    {
                        // Param is the picked Contact and Param2 the room id as a long, compared
                        // as a string with GetCurrentRoomId(false). UseAtSign is cleared on both
                        // paths, so a pick for another room only closes the mention picker.
                        Contact contact = (Contact)action.Param;
                        string roomId = ((long)action.Param2).ToString();
                        if (viewModel.GetCurrentRoomId(false) != roomId)
                        {
                            viewModel.UseAtSign = false;
                            break;
                        }
                        AtSignTextHandle(contact);
                        viewModel.UseAtSign = false;
                    }
                    break;
                case MainChatActionType.AtSignHandleByKey:
                    {
                        Contact contact = (Contact)action.Param;
                        string roomId = ((long)action.Param2).ToString();
                        if (viewModel.GetCurrentRoomId(false) != roomId)
                        {
                            viewModel.UseAtSign = false;
                            break;
                        }
                        AtSignTextHandle(contact);
                        viewModel.UseAtSign = false;
                    }
                    break;
                case MainChatActionType.AtSignClose:
                    {
                        // Here Param, not Param2, carries the long room id; the picker state is
                        // cleared only for the current room.
                        string roomId = ((long)action.Param).ToString();
                        if (viewModel.GetCurrentRoomId(false) == roomId)
                        {
                            viewModel.UseAtSign = false;
                        }
                    }
                    break;
                case MainChatActionType.ShowSendContactDialog:
                    {
                        DispatcherUtil.BeginInvoke(delegate ()
                        {
                            ShowSendContactDialog();
                        }, 0);
                    }
                    break;
                case MainChatActionType.ScrollPostToTop:
                    {
                        DispatcherUtil.InvokeAsync(delegate ()
                        {
                            // Guards against a missing posts list or an empty one before scrolling
                            // to the first post.
                            if (listPosts != null && listPosts.Items.Count > 0)
                            {
                                listPosts.ScrollIntoView(listPosts.Items[0]);
                            }
                        });
                    }
                    break;
                case MainChatActionType.BroadcastLimitDialog:
                    // In single-window chat the broadcast limit dialog is not shown at all.
                    // Otherwise a null Param falls back to the service error dialog, and any other
                    // value must be an int limit.
                    if (viewModel.IsSingleWindowChat)
                    {
                        break;
                    }
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        if (action.Param == null)
                        {
                            ShowServiceErrorDialog("");
                        }
                        else
                        {
                            ShowBroadcastLimitDialog((int)action.Param);
                        }
                    }, 0);
                    break;
                case MainChatActionType.ReportSuccess:
                    {
                        DispatcherUtil.BeginInvoke(delegate ()
                        {
                            ShowReportSuccessDialog();
                        }, 0);
                    }
                    break;
                case MainChatActionType.CloseWindow:
                    // A single-window chat closes itself: CloseChat runs at once, and the owner
                    // window is closed later through the dispatcher. In the main window only an
                    // open context menu is closed.
                    if (viewModel.IsSingleWindowChat)
                    {
                        CloseChat();
                        DispatcherUtil.BeginInvoke(delegate ()
                        {
                            DialogUtil.FindOwnerWindow(this).Close();
                        }, 0);
                    }
                    else
                    {
                        CloseContextMenu();
                    }
                    break;
                case MainChatActionType.ResizeWindow:
                    // Runs through DispatcherUtil.Invoke rather than the queued calls used
                    // elsewhere. A maximized window is left alone.
                    DispatcherUtil.Invoke(delegate ()
                    {
                        try
                        {
                            if (DialogUtil.FindOwnerWindow(this).WindowState == WindowState.Maximized)
                            {
                                return;
                            }
                            // Param true widens the owner window by 227 and false narrows it by
                            // the same amount, so a pair of calls restores the width: 800 becomes
                            // 1027, then 800 again. A non-bool Param or a failed lookup is logged
                            // as an error.
                            bool resize = (bool)action.Param;
                            if (resize)
                            {
                                DialogUtil.FindOwnerWindow(this).Width = DialogUtil.FindOwnerWindow(this).Width + 227;
                            }
                            else
                            {
                                DialogUtil.FindOwnerWindow(this).Width = DialogUtil.FindOwnerWindow(this).Width - 227;
                            }
                        }
                        catch (Exception)
                        {
                            LogUtil.GetInstance().Error(typeof(MainChat), "ResizeWindow is failed!");
                        }
                    });
                    break;
                case MainChatActionType.AddUnsendText:
                    {
                        // The text is read from Param before scheduling; a null Param throws here,
                        // outside the callback.
                        string text = action.Param.ToString();
                        DispatcherUtil.BeginInvoke(delegate ()
                        {
                            LoadUnsendText(text);
                        }, 0);
                    }
                    break;
                case MainChatActionType.ActiveWindow:
                    DispatcherUtil.InvokeAsync(delegate ()
                    {
                        // A minimized window is restored first, since Activate alone does not
                        // restore it.
                        if (DialogUtil.FindOwnerWindow(this).WindowState == WindowState.Minimized)
                        {
                            DialogUtil.FindOwnerWindow(this).WindowState = WindowState.Normal;
                        }
                        DialogUtil.FindOwnerWindow(this).Activate();
                    });
                    break;
                case MainChatActionType.ShowKanban:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        // The Kanban window gets the room id from GetCurrentRoomId(true), the
                        // room's display text and -1 as its last argument.
                        ShowKanbanBoardWindow(viewModel.GetCurrentRoomId(true), viewModel.RoomDisplayText, -1);
                    }, 0);
                    break;

                case MainChatActionType.CloseHtmlMode:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        newWb();
                        // The click handler is called directly with null sender and event args, so
                        // it must not depend on either.
                        HtmlEditor_Click(null, null);
                    }, 0);
                    break;

                case MainChatActionType.HandleInSelectedList:
                    // Runs on the caller's thread with the raw Param, without a DispatcherUtil
                    // call.
                    HandleInSelectedList(action.Param);
                    break;
                case MainChatActionType.ShowProgressDialog:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowProgressDialog();
                    }, 0);
                    break;
                case MainChatActionType.HideProgressDialog:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        // The progress dialog field is checked inside the callback, since it may
                        // never have been opened.
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }
                    }, 0);
                    break;
                case MainChatActionType.ShowNewFeedbackEmojiDialog:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowNewFeedbackEmojiDialog();
                    }, 0);
                    break;
                case MainChatActionType.ShowUploadFileError:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        // Param must render as an integer string; int.Parse throws inside the
                        // callback otherwise.
                        ShowUploadFileError(int.Parse(action.Param.ToString()));
                    }, 0);
                    break;
                case MainChatActionType.ShowUnSupportFormat:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowUnSupportFormat();
                    }, 0);
                    break;
                case MainChatActionType.FriendOverLimit:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowErrorDialog(System.Windows.Application.Current.Resources["common_dialog_trylater"].ToString());
                    }, 0);
                    break;
                case MainChatActionType.SetPlayingVoice:
                    if (action.Param != null && action.Param is BaseMessage)
                    {
                        SetPlayingVoice(action.Param as BaseMessage);
                    }
                    break;
                case MainChatActionType.ShowHCaptchaVerify:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        // The captcha window is opened only when DataManager reports Cef as
                        // initialized; otherwise the too-many-tries dialog is shown.
                        if (DataManager.CefInialized)
                        {
                            ShowHCaptchaVerifyWindow();
                        }
                        else
                        {
                            ShowTryTooMuchDialog();
                        }
                    }, 0);
                    break;


                case MainChatActionType.StopVoice:
                    // Runs on the caller's thread: it stops playback, resets the schedule and
                    // calendar flags and then resets the calendar search dates.
                    StopVoice();
                    displayScheduleChange = false;
                    calendarRefresh = false;
                    CalSearchDateIni();
                    break;
                case MainChatActionType.OnceInRoom:
                    if (action.Param != null && action.Param is CompoundChatRoom)
                    {
                        CompoundChatRoom item = action.Param as CompoundChatRoom;
                        if (item == null)
                        {
                            break;
                        }

                        // The "showbc" storyboard is stopped for any room not marked IllegalAlert,
                        // and also when no account name or group id can be found.
                        if (item.IsTalleraOfficial != ConstantUtil.IDENTITY_ICON.IllegalAlert)
                        {
                            ((Storyboard)FindResource("showbc")).Stop();
                            break;
                        }
                        // The key is the contact's AccountName for a one-to-one room or the group
                        // ID for a group; the one-to-one case is tried first.
                        string uidOrgId = "";
                        if (item.ChatRoom != null && item.ChatRoom.Contact != null)
                        {
                            uidOrgId = (item.ChatRoom.Contact != null) ? item.ChatRoom.Contact.AccountName : "";
                        }
                        else if (item.GroupInfo != null)
                        {
                            uidOrgId = item.GroupInfo.ID + "";
                        }
                        if (uidOrgId == "")
                        {
                            ((Storyboard)FindResource("showbc")).Stop();
                            break;
                        }

                        // When DataManager has no alert for the key, the branch ends without
                        // starting or stopping the storyboard.
                        if (!DataManager.GetInstance().GetIllegalAlert(uidOrgId))
                        {
                            break;
                        }

                        DispatcherUtil.BeginInvoke(delegate ()
                        {
                            // AlertMsg is set before the storyboard starts, so the banner shows
                            // the safety hint text as it appears.
                            viewModel.AlertMsg = System.Windows.Application.Current.Resources["ChatRoom_SafeHint"].ToString();
                            ((Storyboard)this.FindResource("showbc")).Begin();
                        }, 0);
                    }
                    break;
                case MainChatActionType.StopStickerAnimation:
                    StopStickerAnimation();
                    break;
            }
        }

        /// <summary>
        /// The menu is checked again inside the callback because it may have closed, or been
        /// replaced, between scheduling and running.
        /// </summary>
        private void CloseContextMenu()
        {
            if (CurrentContextMenu != null && CurrentContextMenu.IsOpen)
            {
                DispatcherUtil.BeginInvoke(delegate ()
                {
                    if (CurrentContextMenu != null && CurrentContextMenu.IsOpen)
                    {
                        CurrentContextMenu.IsOpen = false;
                    }
                }, 0);
            }
        }

        /// <summary>
        /// Highlights one message row: its container is looked up, and the first Grid under it is
        /// found. If the container was not generated, FindGrid gets null and returns null, so
        /// nothing happens. The Grid reaches CreateFadeAnimation only through the parentGrid field,
        /// which must be set before the call; globalId defaults to 0.
        /// </summary>
        private void AddAnimation(object currentItem, long globalId = 0)
        {
            FrameworkElement element = (FrameworkElement)listMessage.ItemContainerGenerator.ContainerFromItem(currentItem);

            Grid grid = FindGrid<Grid>(element);
            if (grid != null)
            {
                this.parentGrid = grid;
                CreateFadeAnimation(globalId);
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree below parent, not counting parent, for the first
        /// Grid. A child that is not a T is searched before its later siblings are looked at. For
        /// example, ContentPresenter &gt; Border &gt; Grid returns that Grid. Returns null for a
        /// null parent or when no Grid is found.
        /// </summary>
        public static T FindGrid<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            T foundChild = null;
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                // If the child is not of the request child type, then
                // search one level deeper.
                T castedChild = child as T;
                if (castedChild == null)
                {
                    foundChild = FindGrid<T>(child);
                    if (foundChild != null)
                    {
                        break;
                    }
                }
                FrameworkElement element = child as FrameworkElement;
                if (element != null)
                {
                    {
                        if (element is Grid)
                        {
                            foundChild = (T)child;
                            break;
                        }
                    }
                }
            }
            return foundChild;
        }

        /// <summary>
        /// Same walk as FindGrid, but it stops at the first TextBox below parent; null parent or no
        /// match gives null.
        /// </summary>
        public static T FindTextBox<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            T foundChild = null;
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                // If the child is not of the request child type, then
                // search one level deeper.
                T castedChild = child as T;
                if (castedChild == null)
                {
                    foundChild = FindTextBox<T>(child);
                    if (foundChild != null)
                    {
                        break;
                    }
                }
                FrameworkElement element = child as FrameworkElement;
                if (element != null)
                {
                    {
                        if (element is TextBox)
                        {
                            foundChild = (T)child;
                            break;
                        }
                    }
                }
            }
            return foundChild;
        }

        /// <summary>
        /// Messenger entry point for MainChatAction; it handles only the types listed here and
        /// ignores the rest. Branches that do not go through DispatcherUtil touch the view model
        /// and controls on the calling thread.
        /// </summary>
        public void Receive(MainChatAction obj)
        {
            switch (obj.Type)
            {
                case MainChatActionType.BlockedContact:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowBlockedDialog();
                    }, 0);
                    break;
                case MainChatActionType.BlockedGroup:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowBlockedGroupDialog();
                    }, 0);
                    break;
                // Same check as in HandleMainchat: Param is the Contact and Param2 the long room
                // id. The picker is closed either way, and the contact is inserted only for the
                // current room.
                case MainChatActionType.AtSignHandleByMouse:
                    {
                        Contact contact = (Contact)obj.Param;
                        string roomId = ((long)obj.Param2).ToString();
                        if (viewModel.GetCurrentRoomId(false) != roomId)
                        {
                            viewModel.UseAtSign = false;
                        }
                        else
                        {
                            AtSignTextHandle(contact);
                            viewModel.UseAtSign = false;
                        }
                    }
                    break;
                case MainChatActionType.SearchMemberHandleByMouse:
                    {
                        // Here the room id comes in Param2 as a string; any other type leaves it
                        // empty, which matches no current room.
                        string roomId = "";
                        if (obj.Param2 is string)
                        {
                            roomId = obj.Param2.ToString();
                        }
                        if (viewModel.GetCurrentRoomId(false) == roomId)
                        {
                            Contact contact = (Contact)obj.Param;
                            this.viewModel.SearchMember = contact.AccountName;
                            // An empty EditDisplayName falls back to DisplayName for the text
                            // shown in the search field.
                            this.viewModel.SearchMemberDisplay = contact.EditDisplayName == "" ? contact.DisplayName : contact.EditDisplayName;
                            this.viewModel.ShowMember = false;

                            this.viewModel.SearchTextEnabled = true;
                            this.txtSearchHistory.Visibility = Visibility.Visible;
                            this.txtSearchHistory.Focus();
                            // After the member is chosen, the search box is shown and focused with
                            // the caret after the current search text, and the search moves to its
                            // text step.
                            this.txtSearchHistory.SelectionStart = this.viewModel.SearchText.Length;
                            this.viewModel.SearchStep = EnumSearchStep.SearchText;
                        }
                    }
                    break;
                case MainChatActionType.SearchNoneMember:
                    try
                    {
                        // A Param that is not a string becomes null and is compared as such;
                        // errors are swallowed.
                        if ((obj.Param as string) == this.viewModel.GetCurrentRoomId(false))
                        {
                            this.viewModel.CloseSearchMember();
                        }
                    }
                    catch (Exception e)
                    {

                    }
                    break;
                case MainChatActionType.ResetSearchMemberId:
                    try
                    {
                        string roomid = (obj.Param as string);
                        if (roomid == this.viewModel.GetCurrentRoomId(false))
                        {
                            // The member search list is pointed at the room id only when it is the
                            // current room.
                            this.SearchMemberList.SetOwnerID(roomid);
                        }
                    }
                    catch (Exception e)
                    {

                    }
                    break;
                case MainChatActionType.AtSignHandleByKey:
                    try
                    {
                        Contact contact = (Contact)obj.Param;
                        string roomId = ((long)obj.Param2).ToString();
                        if (viewModel.GetCurrentRoomId(false) != roomId)
                        {
                            viewModel.UseAtSign = false;
                            // This break is inside the try, so it leaves the switch directly; cast
                            // errors from Param or Param2 are swallowed.
                            break;
                        }
                        AtSignTextHandle(contact);
                        viewModel.UseAtSign = false;
                    }
                    catch (Exception e)
                    {

                    }
                    break;
                case MainChatActionType.AtSignClose:
                    try
                    {
                        // Param carries the long room id for closing the mention picker.
                        string roomId = ((long)obj.Param).ToString();
                        if (viewModel.GetCurrentRoomId(false) == roomId)
                        {
                            viewModel.UseAtSign = false;
                        }
                    }
                    catch (Exception e)
                    {

                    }
                    break;
                case MainChatActionType.BroadcastLimitDialog:
                    // Unlike the HandleMainchat branch, there is no null fallback here; Param must
                    // be an int, and the cast runs inside the callback.
                    if (viewModel.IsSingleWindowChat)
                    {
                        break;
                    }
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowBroadcastLimitDialog((int)obj.Param);
                    }, 0);
                    break;
                case MainChatActionType.ChangeBubbleColor:
                    DispatcherUtil.BeginInvoke(delegate ()
                    {
                        viewModel.SetBubbleColor();
                    }, 0);
                    break;
                case MainChatActionType.ChangeWallPaper:
                    {
                        // Repaints the background for the last room: a group passes its ID, and a
                        // one-to-one room passes the contact's AccountName plus Param as a string.
                        // For a one-to-one room, ChatRoom.Contact must be set.
                        CompoundChatRoom chat = viewModel.GetLastroom();
                        if (chat != null)
                        {
                            if (chat.GroupInfo != null)
                            {
                                viewModel.PaintBackground(0, "", chat.GroupInfo.ID, "");
                            }
                            else if (chat.ChatRoom != null)
                            {
                                viewModel.PaintBackground(0, chat.ChatRoom.Contact.AccountName, 0, obj.Param as string);
                            }
                        }
                    }
                    break;
                case MainChatActionType.ChangeSelfGroupWallPaper:
                    // This type is received but does nothing here.
                    break;
                case MainChatActionType.FontSizeChange:
                    try
                    {
                        // Param is an int offset, and anything else counts as 0. Bubble text gets
                        // 14 plus the offset, and the small and large sizes get 12 and 20 plus it:
                        // an offset of 2 gives 16, 14 and 22. The view-model sizes are set inside
                        // the loop, so with no messages they stay as they were.
                        int size = 0;
                        if (obj.Param is int)
                        {
                            size = (int)obj.Param;
                        }
                        foreach (BaseMessage item in viewModel.Messages)
                        {
                            item.CustomSize = size + 14;
                            viewModel.CustomSizeS = size + 12;
                            viewModel.CustomSizeL = size + 20;
                        }
                    }
                    catch
                    {


                    }



                    break;
            }
        }

        /// <summary>
        /// Passes the check straight to the view model.
        /// </summary>
        internal bool IsSameRoom(long id, bool isGroup)
        {
            return viewModel.IsSameRoom(id, isGroup);
        }

        /// <summary>
        /// Runs at most once per instance because of hasClosed; later calls return at once. Sticker
        /// animation always stops. With a last room, its window entry is removed from DataManager,
        /// where the contact is null for group rooms. A CloseSingleChatroom message carrying the
        /// room is then sent on the default WeakReferenceMessenger.
        /// </summary>
        public void CloseChat()
        {
            if (hasClosed)
            {
                return;
            }
            hasClosed = true;
            StopStickerAnimation();
            CompoundChatRoom room = viewModel.GetLastroom();
            if (room != null)
            {
                Contact contact = room.ChatRoom == null ? null : room.ChatRoom.Contact;
                GroupInfo group = room.GroupInfo;
                DataManager.GetInstance().RemoveChatWindow(contact, group);
                WeakReferenceMessenger.Default.Send(new MainMenuAction() { Type = MainMenuActionType.CloseSingleChatroom, Param = room });
            }
        }

        /// <summary>
        /// Cancels any pending draft save first, so a delayed save cannot overwrite what is saved
        /// now for the last room.
        /// </summary>
        public void SaveInputText()
        {
            CancelSaveDraftThread();
            SaveInputText(viewModel.GetLastroom());
        }
    }
}
