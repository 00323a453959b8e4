/*
 * Builds the right-click context menu for one item in the chat view, picking its entries from the
 * item's runtime type, the account kind and the room's state. Bot accounts get a small fixed set
 * of copy, raw-view or delete entries built inline. Other accounts look up an ordered list of menu
 * ids for the message type and walk it, turning each id into an entry through the AddMenu helpers.
 * Once a resend entry is added, most entries that come later in the same list are switched off, so
 * the order of ids in each list decides what appears. Group messages then go through the
 * ban/approve step, which adds an entry only for a group admin.
 */
using System.Windows.Documents;
using System.IO.Compression;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.View;
using LorraRex.ViewModel;
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Message = LorraRex.DB.Data.Message;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Controls.Ribbon;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MultiLanguage = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views;

public partial class MainChat : UserControl, IDisposable, IRecipient<MainChatViewModel.MainChatAction>
{
    #region Right Click Menu (On Send Trade Message)
    /// <summary>
    /// Returns null rather than an empty menu when the view is not in broadcast mode and the last
    /// room is blocked, so callers must handle null. Otherwise it returns a ContextMenu that can
    /// still have no items, for example a Message whose type is outside the accepted set. strCopy,
    /// when not empty, is what the copy entries put on the clipboard in place of the whole message
    /// text. Every entry's work is a click closure over the item and strCopy, so nothing runs until
    /// the user picks it.
    /// </summary>
    private ContextMenu BuildMenu(object data, string strCopy)
    {
        // The broadcast check comes first, so a blocked last room never hides the menu while
        // broadcasting.
        if (!viewModel.IsBroadcast && viewModel.GetLastroom().Block)
            return null;
        var Menu = new ContextMenu();
        // Bot accounts never reach the per-type id lists below; each item kind gets its entries
        // built directly here.
        if (viewModel.IsBotAccount)
        {
            //봇데이터에서는 복사 보기만 제공한다.
            if (data is Message)
            {
                Message msg = data as Message;
                // Only plain text messages get a copy entry, while every Message gets the raw-view
                // entry below.
                if (msg.MsgType == MsgType.Text)
                {
                    var menuItemCopyMsg = new MenuItem();
                    menuItemCopyMsg.Click += (sender, e) =>
                    {
                        if (msg.Msg == null) return;
                        // The handler returns early whenever msg.Msg is null, even if strCopy
                        // holds text; otherwise an empty strCopy falls back to the whole message
                        // text.
                        Clipboard.SetDataObject(strCopy != "" ? strCopy : msg.Msg);
                    };
                    // Menu text comes from the application resources by key, so the label follows
                    // whatever resource set is loaded.
                    menuItemCopyMsg.Header = Application.Current.Resources[MultiLanguage.CHAT_MENU_COPY].ToString();
                    Menu.Items.Add(menuItemCopyMsg);
                }
                var menuItemViewMode = new MenuItem();
                menuItemViewMode.Click += (sender, e) =>
                {
                    // Switches how this message is rendered to the raw form through SetShowType;
                    // the menu itself does no formatting.
                    SetShowType(msg, (int)CommonDefine.ShowType.RAW);
                };
                menuItemViewMode.Header = Application.Current.Resources[MultiLanguage.MENUITEM_TITLE_VIEWRAWDATA].ToString();
                // The foreground brush is read from the application resources at build time, so
                // the raw-view entry takes the theme's title colour.
                menuItemViewMode.Foreground = (Brush)Application.Current.Resources[MultiLanguage.TITLE_TEXT_COLOR];
                Menu.Items.Add(menuItemViewMode);
            }
            else if (data is BroadcastMessage)
            {
                // Same copy and raw-view pair as for Message, but here the copy entry is added
                // with no message-type check.
                BroadcastMessage msg = data as BroadcastMessage;
                var menuItemCopyMsg = new MenuItem();
                menuItemCopyMsg.Click += (sender, e) =>
                {
                    if (msg.Msg == null) return;
                    Clipboard.SetDataObject(strCopy != "" ? strCopy : msg.Msg);
                };
                menuItemCopyMsg.Header = Application.Current.Resources[MultiLanguage.CHAT_MENU_COPY].ToString();
                Menu.Items.Add(menuItemCopyMsg);

                var menuItemViewMode = new MenuItem();
                menuItemViewMode.Click += (sender, e) =>
                {
                    SetShowType(msg, (int)CommonDefine.ShowType.RAW);
                };
                menuItemViewMode.Header = Application.Current.Resources[MultiLanguage.MENUITEM_TITLE_VIEWRAWDATA].ToString();
                menuItemViewMode.Foreground = (Brush)Application.Current.Resources[MultiLanguage.TITLE_TEXT_COLOR];
                Menu.Items.Add(menuItemViewMode);
            }
            else if (data is AlbumMediaData)
            {
                AlbumMediaData msg = data as AlbumMediaData;
                // Album items in bot mode offer only deletion.
                AddMenuDelete(Menu, msg);
            }
        }
        else
        {
            if (data is Message)
            {
                var msg = data as Message;
                // menus holds the ordered id list to render. OnlyReminderSetting starts false and
                // becomes true once a resend entry is added, after which the loop adds only delete
                // entries.
                List<int> menus = null;
                var OnlyReminderSetting = false;
                var albumAdd = false;
                // albumAdd here only decides whether the resend entry appears. The message must be
                // mine by both user name and the UUID setting, and then either older than 300000
                // ms with Status below 11, or Status exactly 404, since && binds tighter than ||.
                // Example: TrTime 1,000,000 and now 1,400,000 give 400,000 > 300,000, so Status 5
                // qualifies while Status 11 does not; Status 404 qualifies at any age.
                if (msg.Owner == viewModel.GetMyUserName() && msg.FromUUID.Equals(DataManager.GetInstance().GetSetting(SettingKeys.UUID)) && 
                    (TimeUtil.GetCurrentMilliseconds() - msg.TrTime > 300000 && msg.Status < 11 || msg.Status == 404)) albumAdd = true;
                // Only these message types get entries at all; for any other type a Message leaves
                // Menu empty. Types accepted here that match no case label below fall to
                // MenuCommon.
                if (msg.MsgType is 0 or 2 or 3 or 6 or 8 or 7 or 33 or 504 or 34 or 1
                    or 700 or 702 or 701 or 710 or 711 or 712 or 713 or 714 or 715 or 800
                    or 900 or 901 or 902 or 903 or 904 or 905 or 906 or 907 or 909
                    or 402)
                {
                    // A message selected for drawing, while the multi-select checkboxes are
                    // hidden, gets the fixed id list {3, 21} instead of its type's list.
                    if (msg.IsDrawSelected && !viewModel.ShowCheck)
                    {
                        menus = new List<int>() { 3, 21 };
                    }
                    else
                    {
                        // Each case points menus at one of the class's shared id lists without
                        // copying it; the loop below only reads it.
                        switch (msg.MsgType)
                        {
                            case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_MSG: menus = MenuMsg; break;
                            case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_CALL: menus = MenuCall; break;
                            case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_IMAGE: menus = MenuImg; break;
                            case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_VOICE: menus = MenuVoice; break;
                            case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_VIDEO: menus = MenuVideo; break;
                            case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_STICKER:
                            case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_GIF:
                                // Stickers and GIFs keep JSON in Msg, and an Entry_Group value
                                // starting with "wc_sticker" selects the custom-sticker list.
                                // Invalid JSON or a null Msg makes JsonDocument.Parse throw, and
                                // nothing in this method catches it.
                                var jmesg = JsonDocument.Parse(msg.Msg);
                                if (CommonUtil.GetStringFromJson(jmesg, "Entry_Group", "").StartsWith("wc_sticker"))
                                {
                                    menus = MenuCustomSticker;
                                }
                                else
                                {
                                    menus = MenuSticker;
                                }

                                break;
                            case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_FILE: menus = MenuFile; break;
                            case 34: //Contact
                                menus = MenuContact; break;
                            case 700:
                            case 701:
                            case 710:
                            case 711:
                            case 712:
                            case 713:
                            case 714:
                            case 715:
                            case 900:
                            case 901:
                            case 903:
                            case 904:
                            case 905:
                            case 906:
                            case 907:
                            case 909:
                                // All of these types share MenuKanbanOrPost, while 702 and 902,
                                // though in the same ranges, use MenuNewComment.
                                menus = MenuKanbanOrPost; break;
                            case 702:
                            case 902:
                                menus = MenuNewComment; break;
                            case 402: menus = MenuDecodeFail; break;
                            default: menus = MenuCommon; break;
                        }
                    }
                    // Walks the ids in list order; each id maps to at most one branch, ids with no
                    // branch add nothing, and an id listed twice adds its entry twice.
                    foreach (var tt in menus)
                    {
                        if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_QUOTE)
                        {
                            // Most entries are skipped once the resend branch has set
                            // OnlyReminderSetting, so only those placed before RESEND in the list
                            // survive on a resendable message.
                            if (!OnlyReminderSetting)
                                AddMenuQuote(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_COPY
                                 || tt == (int)CommonDefine.MainMenu.CHAT_MENU_COPY_FILE)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuCopy(Menu, msg, strCopy);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_COPY_MSG)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuCopyMsg(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_PIN)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuPin(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_FORWARD)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuForward(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_POST)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuPost(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_BOARD)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuKanban(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_READINFO)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuReadInfo(Menu, msg);
                        }
                        else if (tt.Equals((int)CommonDefine.MainMenu.CHAT_MENU_DEL))
                        {
                            // Delete ignores OnlyReminderSetting, so it is offered even on a
                            // message that shows resend.
                            AddMenuDelete(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_REMINMDERSETTING)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuReminder(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_TOSAVEBOX)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuToSaveBox(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_COPYMULTI)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuCopyMulti(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_EDITMSG)
                        {
                            if (!OnlyReminderSetting)
                                addMenuEdit(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_LINE)
                        {
                            // Separators follow the same rule, so none are added after a resend
                            // entry.
                            if (!OnlyReminderSetting)
                                Menu.Items.Add(new Separator());
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_SAVE_AS)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuSaveAs(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.RESEND)
                        {
                            // Resend appears only when albumAdd is true, and adding it raises
                            // OnlyReminderSetting so every later id except delete is skipped.
                            // Example: with a list ordered RESEND, COPY, DEL on an eligible
                            // message, the menu gets resend and delete only.
                            if (albumAdd)
                            {
                                OnlyReminderSetting = true;
                                AddMenuResend(Menu, msg);
                            }
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_SAVE)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuSave(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_ALBUM)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuAlbum(Menu, msg);
                        }
                    }
                }
            }
            else if (data is GroupMessage)
            {
                // Same flow as the Message branch with two additions: viewModel.BlockSendMessage
                // also hides quote, pin, post, board, edit, resend and admin delete, and types
                // outside the accepted set still get delete entries.
                GroupMessage msg = data as GroupMessage;
                List<int> menus = null;
                var resendVisible = false;
                var OnlyReminderSetting = false;
                // resendVisible uses the same ownership and age/status test as albumAdd in the
                // Message branch.
                if (msg.Owner == viewModel.GetMyUserName() && msg.FromUUID.Equals(DataManager.GetInstance().GetSetting(SettingKeys.UUID))
                    && (TimeUtil.GetCurrentMilliseconds() - msg.TrTime > 300000 && msg.Status < 11 || msg.Status == 404)) resendVisible = true;
                // Compared with the Message branch, this accepted set adds 101 to 105 and does not
                // include 1.
                if (msg.MsgType is 0 or 2 or 3 or 6 or 8 or 7 or 33 or 504 or 34
                    or 101 or 102 or 103 or 104 or 105
                    or 700 or 702 or 701 or 710 or 711 or 712 or 713 or 714 or 715 or 800
                    or 900 or 901 or 902 or 903 or 904 or 905 or 906 or 907 or 909
                    or 402)
                {
                    if (msg.IsDrawSelected && !viewModel.ShowCheck)
                    {
                        menus = new List<int>() { 3, 21 };
                    }
                    else
                    {
                        switch (msg.MsgType)
                        {
                            case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_MSG: menus = MenuMsg; break;
                            case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_CALL: menus = MenuCall; break;
                            case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_IMAGE: menus = MenuImg; break;
                            case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_VOICE: menus = MenuVoice; break;
                            case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_VIDEO: menus = MenuVideo; break;
                            case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_STICKER:
                            case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_GIF:
                                var json = JsonDocument.Parse(msg.Msg);
                                if (CommonUtil.GetStringFromJson(json, "Entry_Group", "").StartsWith("wc_sticker"))
                                {
                                    menus = MenuCustomSticker;
                                }
                                else
                                {
                                    menus = MenuSticker;
                                }

                                break;
                            case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_FILE: menus = MenuFile; break;
                            case 34: //Contact
                                menus = MenuContact; break;
                            case 700:
                            case 701:
                            case 710:
                            case 711:
                            case 712:
                            case 713:
                            case 714:
                            case 715:
                            case 900:
                            case 901:
                            case 903:
                            case 904:
                            case 905:
                            case 906:
                            case 907:
                            case 909:
                                menus = MenuKanbanOrPost; break;
                            case 702:
                            case 902:
                                menus = MenuNewComment; break;
                            case 402: menus = MenuDecodeFail; break;
                            default: menus = MenuCommon; break;
                        }
                    }
                    foreach (var tt in menus)
                    {
                        if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_QUOTE)
                        {
                            if (!OnlyReminderSetting && !viewModel.BlockSendMessage)
                                AddMenuQuote(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_COPY || tt == (int)CommonDefine.MainMenu.CHAT_MENU_COPY_FILE)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuCopy(Menu, msg, strCopy);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_COPY_MSG)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuCopyMsg(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_PIN)
                        {
                            if (!OnlyReminderSetting && !viewModel.BlockSendMessage)
                                AddMenuPin(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_FORWARD)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuForward(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_POST)
                        {
                            if (!OnlyReminderSetting && !viewModel.BlockSendMessage)
                                AddMenuPost(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_BOARD)
                        {
                            if (!OnlyReminderSetting && !viewModel.BlockSendMessage)
                                AddMenuKanban(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_READINFO)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuReadInfo(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_DEL)
                        {
                            // Admin delete hangs off the same DEL id as normal delete and, like
                            // it, ignores OnlyReminderSetting; only BlockSendMessage hides it.
                            AddMenuDelete(Menu, msg);
                            if (!viewModel.BlockSendMessage)
                                AddMenuAdminDelete(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_REMINMDERSETTING)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuReminder(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_TOSAVEBOX)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuToSaveBox(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_COPYMULTI)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuCopyMulti(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_EDITMSG)
                        {
                            if (!OnlyReminderSetting && !viewModel.BlockSendMessage)
                                addMenuEdit(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_LINE)
                        {
                            if (!OnlyReminderSetting)
                                Menu.Items.Add(new Separator());
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_SAVE_AS)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuSaveAs(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.RESEND)
                        {
                            // Resend needs both eligibility and a room that allows sending; with
                            // BlockSendMessage set the flag is never raised, so later entries stay
                            // visible.
                            if (resendVisible && !viewModel.BlockSendMessage)
                            {
                                OnlyReminderSetting = true;
                                AddMenuResend(Menu, msg);
                            }
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_SAVE)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuSave(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_ALBUM)
                        {
                            if (!OnlyReminderSetting)
                                AddMenuAlbum(Menu, msg);
                        }
                    }
                }
                else
                {
                    // Types outside the accepted set still get both delete entries, regardless of
                    // BlockSendMessage.
                    AddMenuDelete(Menu, msg);
                    AddMenuAdminDelete(Menu, msg);
                }

                // Runs for every group message, whatever its type, and may append a ban or approve
                // entry after everything else.
                CheckAddMenuBan(Menu, msg);
            }
            else if (data is Announce)
            {
                Announce msg = data as Announce;
                // Only announcement text gets a copy entry, and it copies msg.Msg without using
                // strCopy.
                if (msg.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_ANNOUNCE_MSG)
                {
                    var menuItemCopyMsg = new MenuItem();
                    menuItemCopyMsg.Click += (sender, e) =>
                    {
                        if (msg.Msg == null) return;
                        Clipboard.SetDataObject(msg.Msg);
                    };
                    menuItemCopyMsg.Header = Application.Current.Resources[MultiLanguage.CHAT_MENU_COPY].ToString();
                    Menu.Items.Add(menuItemCopyMsg);
                }

                // Every Announce gets the raw-view entry, whatever its type.
                var menuItemViewMode = new MenuItem();
                menuItemViewMode.Click += (sender, e) =>
                {
                    SetShowType(msg, (int)CommonDefine.ShowType.RAW);
                };
                menuItemViewMode.Header = Application.Current.Resources[MultiLanguage.MENUITEM_TITLE_VIEWRAWDATA].ToString();
                menuItemViewMode.Foreground = (Brush)Application.Current.Resources[MultiLanguage.TITLE_TEXT_COLOR];
                Menu.Items.Add(menuItemViewMode);
            }
            else if (data is BroadcastMessage)
            {
                BroadcastMessage msg = data as BroadcastMessage;
                // Resend is offered only for a broadcast that CommonUtil.IsFailedBroadcast reports
                // as failed, and it goes through viewModel.ResentMessage rather than
                // AddMenuResend.
                if (CommonUtil.IsFailedBroadcast(msg))
                {
                    var menuResend = new MenuItem();
                    menuResend.Click += (sender, e) =>
                    {
                        viewModel.ResentMessage(msg);
                    };
                    // This header key is a literal string, unlike the ResourceKeys constants used
                    // for the other entries.
                    menuResend.Header = Application.Current.Resources["menu_resend"].ToString();
                    Menu.Items.Add(menuResend);
                }

                var menuItemViewMode = new MenuItem();
                menuItemViewMode.Click += (sender, e) =>
                {
                    SetShowType(msg, (int)CommonDefine.ShowType.RAW);
                };
                menuItemViewMode.Header = Application.Current.Resources[MultiLanguage.MENUITEM_TITLE_VIEWRAWDATA].ToString();
                menuItemViewMode.Foreground = (Brush)Application.Current.Resources[MultiLanguage.TITLE_TEXT_COLOR];
                Menu.Items.Add(menuItemViewMode);
            }
            else if (data is AlbumMediaData)
            {
                AlbumMediaData msg = data as AlbumMediaData;
                List<int> menus = null;
                var resendVisible = false;
                // alreadyAdmin plays the role OnlyReminderSetting plays above: once resend sets
                // it, every later entry except the delete pair is hidden.
                var alreadyAdmin = false;
                // Unlike the message branches, album items pass this resend test with no ownership
                // check; only age over 300000 ms with Status below 11, or Status 404, counts.
                if (TimeUtil.GetCurrentMilliseconds() - msg.TrTime > 300000 && msg.Status < 11 || msg.Status == 404) resendVisible = true;
                // Only images and videos get a per-type list, so the switch below always sets
                // menus before the loop reads it.
                if (msg.MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_IMAGE || msg.MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_VIDEO)
                {
                    switch (msg.MsgType)
                    {
                        case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_IMAGE: menus = MenuImg; break;
                        case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_VIDEO: menus = MenuVideo; break;
                    }

                    // The album loop has no branch for the edit or save ids, so those ids add
                    // nothing here even if the image or video list holds them.
                    foreach (var tt in menus)
                    {
                        if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_QUOTE)
                        {
                            if (!alreadyAdmin)
                                AddMenuQuote(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_COPY
                                 || tt == (int)CommonDefine.MainMenu.CHAT_MENU_COPY_FILE)
                        {
                            if (!alreadyAdmin)
                                AddMenuCopy(Menu, msg, strCopy);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_COPY_MSG)
                        {
                            if (!alreadyAdmin)
                                AddMenuCopyMsg(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_PIN)
                        {
                            if (!alreadyAdmin)
                                AddMenuPin(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_FORWARD)
                        {
                            if (!alreadyAdmin)
                                AddMenuForward(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_POST)
                        {
                            if (!alreadyAdmin)
                                AddMenuPost(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_BOARD)
                        {
                            if (!alreadyAdmin)
                                AddMenuKanban(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_READINFO)
                        {
                            if (!alreadyAdmin)
                                AddMenuReadInfo(Menu, msg);
                        }
                        else if (tt.Equals((int)CommonDefine.MainMenu.CHAT_MENU_DEL))
                        {
                            // Both delete entries are added for every album image or video, with
                            // no BlockSendMessage check.
                            AddMenuDelete(Menu, msg);
                            AddMenuAdminDelete(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_REMINMDERSETTING)
                        {
                            if (!alreadyAdmin)
                                AddMenuReminder(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_TOSAVEBOX)
                        {
                            if (!alreadyAdmin)
                                AddMenuToSaveBox(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_COPYMULTI)
                        {
                            if (!alreadyAdmin)
                                AddMenuCopyMulti(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_LINE)
                        {
                            if (!alreadyAdmin)
                                Menu.Items.Add(new Separator());
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_SAVE_AS)
                        {
                            if (!alreadyAdmin)
                                AddMenuSaveAs(Menu, msg);
                        }
                        else if (tt == (int)CommonDefine.MainMenu.RESEND)
                        {
                            if (resendVisible)
                            {
                                alreadyAdmin = true;
                                AddMenuResend(Menu, msg);
                            }
                        }
                        else if (tt == (int)CommonDefine.MainMenu.CHAT_MENU_ALBUM)
                        {
                            if (!alreadyAdmin)
                                AddMenuAlbum(Menu, msg);
                        }
                    }
                }
                else
                {
                    // Album items of any other type get only the two delete entries.
                    AddMenuDelete(Menu, msg);
                    AddMenuAdminDelete(Menu, msg);
                }
            }
        }
        // The menu can be empty here, for example for a Message whose type is not accepted, and it
        // is still returned rather than null.
        return Menu;
    }

    /// <summary>
    /// Adds at most one entry: ban for a member with no recorded ban expiry, or approve for one who
    /// has one. It acts only when a group record exists for msg.GroupID and the current user is an
    /// admin of it.
    /// </summary>
    private void CheckAddMenuBan(ContextMenu theMenu, GroupMessage msg)
    {
        var groupInfo = DataManager.GetInstance().GetGroupInfo(msg.GroupID);
        if (groupInfo != null && DataManager.GetInstance().CheckIsSelfAdmin(groupInfo))
        {
            // Messages whose Owner equals the value CheckGroupOwner returns for the group never
            // get either entry.
            if (msg.Owner != DataManager.GetInstance().CheckGroupOwner(groupInfo))
            {
                // An expiry of 0 leads to the ban entry and a positive one to the approve entry; a
                // negative value adds nothing.
                var bantime = groupInfo.GetBanExpiredTime(msg.Owner);
                // The ban entry also skips the user's own messages, compared by the name
                // CommonUtil.GetMyUserName returns for this group.
                if (bantime == 0 && msg.Owner != CommonUtil.GetMyUserName(groupInfo, true))
                {
                    //관리자인 상태에서는 차단이 불가능함.
                    if (!CommonUtil.IsGroupAdmin(groupInfo, msg.Owner))
                    {
                        var menuBan = new MenuItem();
                        menuBan.Click += (sender, e) =>
                        {
                            // The click uses the groupInfo object fetched when the menu was built,
                            // not a fresh lookup.
                            BanGroupMemberToSpeak(groupInfo, msg.Owner);
                        };
                        menuBan.Header = Application.Current.Resources[MultiLanguage.GROUP_CHAT_ENABLE_TO_BAN].ToString();
                        theMenu.Items.Add(menuBan);
                    }
                }
                else if (bantime > 0)
                {
                    // Approve has no admin or own-name check, only the positive expiry, beyond the
                    // outer admin and owner tests.
                    var menuApprove = new MenuItem();
                    menuApprove.Click += (sender, e) =>
                    {
                        ApproveGroupMemberToSpeak(groupInfo, msg.Owner);
                    };
                    menuApprove.Header = Application.Current.Resources[MultiLanguage.GROUP_CHAT_ENABLE_TO_APPROVE].ToString();
                    theMenu.Items.Add(menuApprove);
                }
            }
        }
    }
    #endregion
}
