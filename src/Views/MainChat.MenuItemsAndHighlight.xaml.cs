/*
 * Builds the per-message right-click menu entries for the chat view and runs the blue highlight
 * pulse that draws attention to a message. Each AddMenu method checks the message first: its
 * server-assigned GlobalID, type, age, owner, read-to-delete timer or forward origin. Only then
 * does it append a MenuItem whose Click handler hands off to the view model or to a dialog, and
 * the save entry also calls the account API and stores the updated custom sticker list in
 * DataManager. CreateFadeAnimation, myRectangleLoaded, Story_Completed and StopCurrentAnimation
 * share the myRectangle and myStoryboard fields: the overlay is inserted, started once it has
 * loaded, and removed when the pulse completes or a new highlight starts.
 */
using CefSharp;
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.Messaging;
using GiphyDotNet.Model.Parameters;
using LorraRex.Api;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Timers;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using static LorraRex.Api.Account.AccountManager;
using static LorraRex.ViewModel.MainChatViewModel;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ContextMenuService = System.Windows.Controls.ContextMenuService;
using ListViewItem = System.Windows.Controls.ListViewItem;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBlock = System.Windows.Controls.TextBlock;
using UserControl = System.Windows.Controls.UserControl;
using ResourceKey = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views
{
    public partial class MainChat : UserControl, IDisposable, IRecipient<MainChatAction>
    {
        /// <summary>
        /// Adds the save-sticker entry only when the message JSON carries a stickerId that the
        /// stored custom sticker string does not already contain; any exception while parsing or
        /// building the entry is swallowed, and the menu is left without it.
        /// </summary>
        private void AddMenuSave(ContextMenu menu, BaseMessage msg)
        {
            var menuItem = new MenuItem();
            try
            {
                string stickerId = "";
                // The stickerId is read from the Msg JSON with an empty default, so a message
                // without that key returns below with no item added.
                stickerId = CommonUtil.GetStringFromJson(CommonUtil.GetJsonObjectFromString(msg.Msg), "stickerId", "");
                if (stickerId == "" || stickerId == null)
                {
                    return;
                }
                // This is a plain substring check against the serialized list, so a stickerId that
                // appears anywhere in the stored text counts as already saved.
                if (DataManager.GetInstance().GetStickerCustom().Contains(stickerId))
                {
                    return;
                }
                // The list is read again on each click rather than captured when the menu is
                // built, so saves made after the menu opened count toward the limit.
                menuItem.Click += (object sender, RoutedEventArgs e) =>
                {
                    string str = DataManager.GetInstance().GetStickerCustom();
                    // An empty stored string starts a new array; otherwise the stored JSON is
                    // parsed as an array of sticker ids.
                    JsonArray stickerArray = str == "" ? new JsonArray() : (JsonNode.Parse(str) as JsonArray);
                    // At 30 or more entries the save is refused with a toast and no API call is
                    // made; for example, 29 saved ids allow one more, which brings the list to 30.
                    if (stickerArray.Count >= 30)
                    {
                        viewModel.AlertMsg = Application.Current.Resources[ResourceKey.STICKER_ADD_ERR_FULL].ToString();
                        ((Storyboard)this.FindResource("AlertStoryboard")).Begin();
                        return;
                    }
                    // Both callbacks queue their UI work through DispatcherUtil.BeginInvoke before
                    // touching viewModel or dialogs; the request carries the account, the token
                    // and the source stickerId.
                    AccountManager.GetInstance().PostCopyCustomSticker((object data) =>
                    {
                        try
                        {
                            var obj = data as JsonObject;
                            // The response carries its own stickerId for the copy, and that id,
                            // not the source id, is what gets stored.
                            string customStickerId = obj["stickerId"].ToString();
                            if (customStickerId == "" || customStickerId == null)
                            {
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    LogUtil.GetInstance().Debug(typeof(StickerGiphyWindow), "_loadCustomStickerList fail: Error response");
                                    ShowServiceErrorDialog(ResourceKey.STICKER_ADD_ERR_FAILED);
                                });
                                return;
                            }
                            else
                            {
                                // Inserting at index 0 keeps the newest saved sticker first in the
                                // persisted list.
                                stickerArray.Insert(0, customStickerId);
                                // The list is persisted on the callback's own thread, before the
                                // success toast is queued.
                                DataManager.GetInstance().SetStickerCustom(stickerArray.ToString());
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    viewModel.AlertMsg = Application.Current.Resources[ResourceKey.STICKER_ADD_SUCCESS].ToString();
                                    ((Storyboard)this.FindResource("AlertStoryboard")).Begin();
                                });
                            }
                        }
                        catch (Exception err)
                        {
                            // Any failure while reading the response, such as a missing stickerId
                            // key or data that is not a JsonObject, ends in the same failure
                            // dialog as an empty id.
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                LogUtil.GetInstance().Debug(typeof(StickerGiphyWindow), "_loadCustomStickerList fail: " + err.Message);
                                ShowServiceErrorDialog(ResourceKey.STICKER_ADD_ERR_FAILED);
                            });
                        }

                    }, (System.Exception error) =>
                    {
                        // Request errors are logged together with the source stickerId and shown
                        // with the same failure text as a bad response.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            LogUtil.GetInstance().Error(typeof(StickerGiphyWindow), string.Format("将custom sticker保存至API失败。stickerId = {0}, error message = {1}", stickerId, error.Message));
                            ShowServiceErrorDialog(ResourceKey.STICKER_ADD_ERR_FAILED);
                        });
                    }, 
                    DataManager.GetInstance().GetAccount(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token), stickerId);
                };
                menuItem.Header = Application.Current.Resources[ResourceKey.MSG_MENU_SAVE_TO_SAFE_BOX].ToString();
                menu.Items.Add(menuItem);
            }
            catch
            {

            }

        }

        /// <summary>
        /// 读取
        /// </summary>
        private void AddMenuReadInfo(ContextMenu menu, BaseMessage msg)
        {
            // Only message kinds accepted by SupportReadInfo get this entry; its click shows the
            // read status of this message.
            if (SupportReadInfo(msg))
            {
                var menuItemReadInfo = new MenuItem();
                menuItemReadInfo.Click += (object sender, RoutedEventArgs e) => {
                    ShowReadInfo(msg);
                };
                menuItemReadInfo.Header = Application.Current.Resources[ResourceKey.MSG_MENU_READ].ToString();
                menu.Items.Add(menuItemReadInfo);
            }

        }

        private void AddMenuAdminDelete(ContextMenu menu, BaseMessage msg)
        {
            // Admin delete applies only inside a group room. A null room or a room without
            // GroupInfo skips it, and so do unsent messages (GlobalID 0 or less), delete-type
            // messages and users for whom CheckIsSelfAdmin is false.
            GroupInfo groupInfo = viewModel.GetLastroom()?.GroupInfo;
            if (msg.GlobalID > 0 && msg.MsgType != (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE && groupInfo != null
                && DataManager.GetInstance().CheckIsSelfAdmin(groupInfo))
            {
                var menuItem = new MenuItem();
                menuItem.Click += (object sender, RoutedEventArgs e) =>
                {
                    // Nothing is deleted here; the confirmation dialog decides.
                    ShowAdminDeleteConfirmDialog(msg);
                };
                menuItem.Header = Application.Current.Resources[Resource.DIALOG_DELETE_ALL].ToString();
                // Delete entries use the ME_COLOR brush to set them apart from the other items.
                menuItem.Foreground = (Brush)Application.Current.Resources[ResourceKey.ME_COLOR];
                menu.Items.Add(menuItem);
            }
        }

        /// <summary>
        /// Added with no checks on the message at all; the click passes show type 1 to SetShowType.
        /// </summary>
        private void AddMenuDelete(ContextMenu menu, BaseMessage msg)
        {
            var menuItemDelete = new MenuItem();
            menuItemDelete.Click += (object sender, RoutedEventArgs e) =>
            {
                SetShowType(msg, 1);
            };
            menuItemDelete.Header = Application.Current.Resources[ResourceKey.MSG_MENU_DELETE].ToString();
            menuItemDelete.Foreground = (Brush)Application.Current.Resources[ResourceKey.ME_COLOR];
            menu.Items.Add(menuItemDelete);
        }

        private void AddMenuPin(ContextMenu theMenu, BaseMessage msg)
        {
            // Pinning needs a server id, so local-only messages (GlobalID 0 or less) get no entry.
            if (msg.GlobalID > 0)
            {
                var menuItem = new MenuItem();
                menuItem.Click += (object sender, RoutedEventArgs e) =>
                {
                    viewModel.PinMessage(msg);
                };
                menuItem.Header = Application.Current.Resources[ResourceKey.MSG_MENU_PIN].ToString();
                theMenu.Items.Add(menuItem);
            }
        }

        /// <summary>
        /// Edit is offered only to the sender of a server-stored, non-forwarded message less than a
        /// day old; location and HTML messages are excluded before any other check.
        /// </summary>
        private void addMenuEdit(ContextMenu theMenu, BaseMessage msg)
        {
            if (msg.IsLocation || msg.IsHtml)
            {
                return;
            }

            long curTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            // 24 × 60 × 60 × 1000 = 86,400,000 ms; for example, a message sent 25 hours ago gives
            // a difference of 90,000,000 ms and returns early.
            long editMsgOutTime = 24 * 60 * 60 * 1000;   // 发送消息超过24小时不能再编辑
            if (curTime - msg.ServerTime > editMsgOutTime)
            {
                return;
            }

            // Owner is compared with the current user name, so other users' messages get no edit
            // entry.
            if (msg.Owner != viewModel.GetMyUserName())
            {
                return;
            }
            if (msg.GlobalID > 0)
            {
                // Forwarded messages are detected by the FORWARD_FROM key in OriMsg and are never
                // editable.
                if (this.IsForwardMessage(msg.OriMsg))
                {
                    return;
                }
                var menuItem = new MenuItem();
                menuItem.Click += (object sender, RoutedEventArgs e) =>
                {
                    // SetEdit switches the view model to edit mode before LoadEditText fills the
                    // input with the message's current text.
                    viewModel.SetEdit(msg);
                    LoadEditText(msg.Msg);
                };
                menuItem.Header = Application.Current.Resources[ResourceKey.MSG_MENU_EDIT].ToString();
                theMenu.Items.Add(menuItem);
            }
        }

        private void AddMenuQuote(ContextMenu theMenu, BaseMessage msg)
        {
            if (msg.GlobalID > 0)
            {
                var menuItem = new MenuItem();
                menuItem.Click += (object sender, RoutedEventArgs e) =>
                {
                    // Focus moves to the input so the reply can be typed straight away.
                    viewModel.SetUseQuote(msg);
                    textBoxChatRoom.Focus();
                };
                menuItem.Header = Application.Current.Resources[ResourceKey.MSG_MENU_REPLY].ToString();
                theMenu.Items.Add(menuItem);
            }
        }
        private void AddMenuForward(System.Windows.Controls.ContextMenu theMenu, BaseMessage msg)
        {
            // Forwarding requires a server id and no read-to-delete timer (ReadToDeleteTime of 0
            // or less).
            if (msg.GlobalID > 0 && msg.ReadToDeleteTime <= 0)
            {
                var menuItem = new MenuItem();
                menuItem.Click += (object sender, RoutedEventArgs e) =>
                {
                    // The checks run in order on click: an expired message shows a toast, then a
                    // blocked contact or a blocked group shows its dialog, and only when none
                    // apply does SetShowType enter SHARE mode.
                    if (IsForwardExpied(msg.MsgType, msg.ServerTime))
                    {
                        viewModel.AlertMsg = Application.Current.Resources[ResourceKey.MSG_FORWARD_MSG_EXPIRE].ToString();
                        ((Storyboard)this.FindResource("AlertStoryboard")).Begin();
                    }
                    else if(viewModel != null && viewModel.BlockedContact)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            ShowBlockedDialog();
                        });
                    }
                    else if(viewModel != null && viewModel.BlockedGroup)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            ShowBlockedGroupDialog();
                        });
                    }
                    else
                    {
                        SetShowType(msg, ViewModel.MainChatViewModel.SHARE);
                    }
                };
                menuItem.Header = Application.Current.Resources[ResourceKey.MSG_MENU_FORWARD].ToString();
                theMenu.Items.Add(menuItem);
            }
        }

        private void AddMenuCopyMulti(System.Windows.Controls.ContextMenu theMenu, BaseMessage msg)
        {
            // Multi-copy uses the same server-id and timer conditions as forwarding; the click
            // passes show type 5 to SetShowType.
            if (msg.GlobalID > 0 && msg.ReadToDeleteTime <= 0)
            {
                var menuItemMultiCopy = new MenuItem();
                menuItemMultiCopy.Click += (object sender, RoutedEventArgs e) =>
                {
                    SetShowType(msg, 5);
                };
                menuItemMultiCopy.Header = Application.Current.Resources[ResourceKey.MSG_MENU_MULTI_COPY].ToString();
                theMenu.Items.Add(menuItemMultiCopy);
            }
        }

        /// <summary>
        /// Text messages qualify outright; image, file, video and voice qualify when newer than the
        /// cutoff, or when older if their local file still exists. Every other type, messages with
        /// a read-to-delete timer, unsent messages and any exception all yield false.
        /// </summary>
        private bool EnableSaveToSafeBox(BaseMessage msg)
        {
            bool enable = false;
            try
            {
                if (msg.ReadToDeleteTime == 0 && msg.GlobalID > 0)
                {
                    // The cutoff is now minus 2,592,000,000 ms, which is 30 days; for example, an
                    // image from 10 days ago passes directly, while one from 40 days ago passes
                    // only if its file is on disk.
                    long enableTimeSpan = TimeUtil.GetCurrentMilliseconds() - 2592000000L;
                    switch (msg.MsgType)
                    {
                        case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_MSG: enable = true; break;
                        case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_IMAGE:
                            {
                                if (msg.ServerTime > enableTimeSpan)
                                {
                                    enable = true;
                                }
                                else
                                {
                                    // Past the cutoff the result rests on the local copy, whose
                                    // path is derived from OriMsg and the message type.
                                    string path = CommonUtil.GetFilePathFromMsg(msg.OriMsg, msg.MsgType);
                                    enable = File.Exists(path);
                                }
                                break;
                            }
                        case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_FILE:
                            {
                                if (msg.ServerTime > enableTimeSpan)
                                {
                                    enable = true;
                                }
                                else
                                {
                                    string path = CommonUtil.GetFilePathFromMsg(msg.OriMsg, msg.MsgType);
                                    enable = File.Exists(path);
                                }
                                break;
                            }
                        case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_VIDEO:
                            {
                                if (msg.ServerTime > enableTimeSpan)
                                {
                                    enable = true;
                                }
                                else
                                {
                                    string path = CommonUtil.GetFilePathFromMsg(msg.OriMsg, msg.MsgType);
                                    enable = File.Exists(path);
                                }
                                break;
                            }
                        case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_VOICE:
                            {
                                if (msg.ServerTime > enableTimeSpan)
                                {
                                    enable = true;
                                }
                                else
                                {
                                    string path = CommonUtil.GetFilePathFromMsg(msg.OriMsg, msg.MsgType);
                                    enable = File.Exists(path);
                                }
                                break;
                            }
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return enable;
        }

        /// <summary>
        /// Stops any running highlight, inserts a blue rectangle into parentGrid and pulses its
        /// opacity; when the grid holds an album list, it also pulses the mask of the album item
        /// whose GlobalID matches. Returns at once when parentGrid is null, and any exception is
        /// swallowed.
        /// </summary>
        private void CreateFadeAnimation(long globalId)
        {
            if (parentGrid == null)
            {
                return;
            }

            try
            {
                // Stopping first removes and unregisters the previous rectangle, so the same fixed
                // name can be registered again; registering a name twice in one scope throws.
                StopCurrentAnimation();

                myRectangle = new Rectangle();

                myRectangle.Name = "sourceRectangle";
                // The name is registered on this control because the storyboard finds its target
                // by name when it is started with Begin(this).
                this.RegisterName(myRectangle.Name, myRectangle);
                myRectangle.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                myRectangle.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;

                SolidColorBrush myBrush = new SolidColorBrush(Color.FromRgb(47, 173, 234));
                myRectangle.Fill = myBrush;


                DoubleAnimation destRecDoubleAnimation = new DoubleAnimation();

                destRecDoubleAnimation.From = 0.0;
                destRecDoubleAnimation.To = 0.8;
                destRecDoubleAnimation.Duration = new Duration(TimeSpan.FromSeconds(1.5));
                // With AutoReverse and one repeat, opacity runs from 0 to 0.8 and back to 0 over 3
                // seconds, and then the storyboard completes.
                destRecDoubleAnimation.AutoReverse = true;
                destRecDoubleAnimation.RepeatBehavior = new RepeatBehavior(1);

                myStoryboard = new Storyboard();
                myStoryboard.Children.Add(destRecDoubleAnimation);

                Storyboard.SetTargetName(destRecDoubleAnimation, myRectangle.Name);
                Storyboard.SetTargetProperty(destRecDoubleAnimation, new PropertyPath(Rectangle.OpacityProperty));
                // The storyboard starts only once the rectangle has loaded into the visual tree,
                // in myRectangleLoaded.
                myRectangle.Loaded += new RoutedEventHandler(myRectangleLoaded);

                // The overlay is not hit-testable, so it never takes clicks meant for the message.
                myRectangle.IsHitTestVisible = false;

                // Index 0 puts the overlay first in drawing order, behind the grid's other
                // children.
                parentGrid.Children.Insert(0, myRectangle);

                var element = parentGrid.FindName("MsgListBox");
                if (element is System.Windows.Controls.ListView)
                {
                    AlbumMediaData albumMediaData = null;
                    // The list's DataContext is read as a group message when it is one and as a
                    // direct message otherwise, and its AlbumMedias are searched for the requested
                    // GlobalID.
                    if ((element as System.Windows.Controls.ListView).DataContext is LorraRex.DB.Data.GroupMessage)
                    {
                        albumMediaData = (((element as System.Windows.Controls.ListView).DataContext) as LorraRex.DB.Data.GroupMessage).AlbumMedias.FirstOrDefault((x) => x.GlobalID == globalId);
                    }
                    else
                    {
                        albumMediaData = (((element as System.Windows.Controls.ListView).DataContext) as LorraRex.DB.Data.Message).AlbumMedias.FirstOrDefault((x) => x.GlobalID == globalId);
                    }

                    if (albumMediaData == null) return;

                    // ContainerFromItem returns null when no container has been generated for the
                    // item, for instance when it is virtualized off screen; the mask step is then
                    // skipped, but the rectangle pulse still runs.
                    ListViewItem listViewItem = (element as System.Windows.Controls.ListView).ItemContainerGenerator.ContainerFromItem(albumMediaData) as ListViewItem;

                    if (listViewItem == null) return;

                    Border mask = FindChild<Border>(listViewItem, "mask");
                    if (mask == null) return;

                    mask.Visibility = System.Windows.Visibility.Visible;
                    mask.Opacity = 1;
                    DoubleAnimation animation = new DoubleAnimation { From = 0.0, To = 0.8 };
                    animation.Duration = TimeSpan.FromSeconds(1.5);
                    animation.AutoReverse = true;

                    // The mask is hidden again when its own 3-second pulse ends; this animation is
                    // separate from myStoryboard, so StopCurrentAnimation does not stop it.
                    animation.Completed += (object s, EventArgs e) =>
                    {
                        mask.Visibility = System.Windows.Visibility.Hidden;
                    };

                    mask.BeginAnimation(OpacityProperty, animation);
                }


            }
            catch (System.Exception)
            {

            }


        }

        /// <summary>
        /// Depth-first search of the visual tree for the first descendant of type T with the given
        /// Name; each child is tested before its own subtree is searched, and null is returned when
        /// nothing matches.
        /// </summary>
        private T FindChild<T>(DependencyObject parent, string childName)
       where T : FrameworkElement
        {
            T foundChild = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // If the child is not of the request child type child
                T childType = child as T;
                if (childType != null && ((childType as FrameworkElement).Name == childName))
                {
                    return childType;
                }

                // recursively drill down the tree
                foundChild = FindChild<T>(child, childName);

                // If the child is found, break so we do not overwrite the found child. 
                if (foundChild != null) break;
            }

            return foundChild;
        }

        private void myRectangleLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first makes the handler run only once, even if the rectangle is loaded
            // again.
            myRectangle.Loaded -= myRectangleLoaded;
            if (myStoryboard != null)
            {
                // Completed is hooked so the overlay removes itself after the pulse, and
                // Begin(this) resolves the target name in this control's name scope.
                myStoryboard.Completed += Story_Completed;
                myStoryboard.Begin(this);
            }
        }

        private void Story_Completed(object sender, EventArgs e)
        {
            StopCurrentAnimation();
        }

        /// <summary>
        /// Tears down the current highlight by stopping the storyboard, detaching handlers,
        /// removing the rectangle from parentGrid and freeing its registered name. Both fields are
        /// cleared even when a step throws, so the next highlight starts clean.
        /// </summary>
        private void StopCurrentAnimation()
        {
            try
            {
                if (myStoryboard != null)
                {
                    myStoryboard.Stop();
                    myStoryboard.Completed -= Story_Completed;
                }

                if (parentGrid != null && myRectangle != null)
                {
                    parentGrid.Children.Remove(myRectangle);
                }

                if (myRectangle != null)
                {
                    myRectangle.Loaded -= myRectangleLoaded;
                    this.UnregisterName(myRectangle.Name);
                }
            }
            catch (System.Exception)
            {

            }

            myStoryboard = null;
            myRectangle = null;
        }

        /// <summary>
        /// 是否可以显示已读信息
        /// </summary>
        private bool SupportReadInfo(BaseMessage msg)
        {
            // Messages without a server id never show read info.
            if (!(msg.GlobalID > 0))
            {
                return false;
            }

            // Only the listed message types qualify; any other type returns false.
            if (msg.MsgType != (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_MSG &&
                msg.MsgType != (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_IMAGE &&
                msg.MsgType != (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_VOICE &&
                msg.MsgType != (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_FILE &&
                msg.MsgType != (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_STICKER &&
                msg.MsgType != (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_VIDEO &&
                msg.MsgType != (int)LorraRex.Mqtt.MqttMessage.MessageType.LOCATION &&
                msg.MsgType != (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_GIF &&
                msg.MsgType != (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_CALL &&
                msg.MsgType != (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_GROUP_CALL &&
                msg.MsgType != (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_CALL &&
                msg.MsgType != (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_CONTACT_INFO)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 是否可以另存为
        /// </summary>
        private bool CheckHaveFile(BaseMessage msg)
        {
            // True whenever GetFilePath yields a non-empty path for the message.
            string path = GetFilePath(msg);
            return path != string.Empty;
        }

        /// <summary>
        /// Returns true only when OriMsg parses to JSON with a non-null FORWARD_FROM entry; a parse
        /// error yields false.
        /// </summary>
        private bool IsForwardMessage(string oriMsg)
        {
            bool isForward = false;
            try
            {
                var json = CommonUtil.GetJsonObjectFromString(oriMsg);
                if (json[LorraRex.Mqtt.MessageKeyConstant.FORWARD_FROM] != null)
                {
                    isForward = true;
                }
            }
            catch (System.Exception)
            {

            }
            return isForward;
        }

    }
}
