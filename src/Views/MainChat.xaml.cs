/*
 * Code-behind for the chat view control. The constructor builds a MainChatViewModel and makes it
 * the DataContext, sets up paste handling on the chat text box, creates a MediaPlayer with a
 * half-second timer, registers for messenger actions and subscribes to several MQTT events on a
 * shared singleton. A Ctrl+V with an image on the clipboard is taken over and sent as an image,
 * after a confirmation dialog when text is also on the clipboard. Background-change events repaint
 * only when they match the most recently opened room. The many fields hold state for playback,
 * drafts, mentions, context menus and downloads.
 */
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Command;
using LorraRex.Converter;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Properties;
using LorraRex.Util;
using LorraRex.ViewModel;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

using contact = LorraRex.DB.Data.Contact;
using CompoundChatRoom = LorraRex.DB.Data.CompoundChatRoom;
using GroupInfo = LorraRex.DB.Data.GroupInfo;
using BaseMessage = LorraRex.DB.Data.BaseMessage;
using ChatRoom = LorraRex.DB.Data.ChatRoom;
using LorraRex.Messages;
using System.Windows.Media.Effects;
using System.Net;
using System.Threading;
using SelraNor;

using Cursors = System.Windows.Input.Cursors;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using Path = System.IO.Path;
using Size = System.Windows.Size;
using Image = System.Windows.Controls.Image;

namespace LorraRex.Views
{
    public partial class MainChat : UserControl, IDisposable, IRecipient<MainChatViewModel.MainChatAction>
    {
        /// <summary>
        /// The default of 0 never raises the change callback, so the view model flags set in the
        /// instance handler are only updated once a different value is assigned.
        /// </summary>
        public static readonly DependencyProperty SingleWindowProperty = DependencyProperty.Register("SingleWindow", typeof(int), typeof(MainChat), new PropertyMetadata(0, OnSingleWindowChanged));
        public int SingleWindow
        {
            get { return (int)GetValue(SingleWindowProperty); }
            set { SetValue(SingleWindowProperty, value); }
        }

        /// <summary>
        /// Forwards to the instance overload; the cast assumes the property is set on a MainChat,
        /// which the owner type registered above ensures for normal use.
        /// </summary>
        private static void OnSingleWindowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as MainChat).OnSingleWindowChanged(e);
        }

        private void OnSingleWindowChanged(DependencyPropertyChangedEventArgs e)
        {
            // Only the value 2 turns single-window mode on; 0, 1 or any other value turns it off.
            viewModel.IsSingleWindowChat = ((int)e.NewValue == 2) ? true : false;
            // ShowPostField is read again from the saved settings on every change, so a settings
            // edit made since the last change is picked up here.
            viewModel.ShowPostField = Settings.Default.ShowPostField;
        }

        private bool ScrollToLast = false;
        private long ScrollToLastSetTime = 0;
        /// <summary>
        /// Expressed in milliseconds, so 5000 is five seconds.
        /// </summary>
        private const long SCROLL_TO_LAST_TIMEOUT_MS = 5000;
        private bool isAtLastMessage = false;

        private Dictionary<string, List<string>> inputTextMap = new Dictionary<string, List<string>>();
        private BaseMessage playingItem = null;
        private MediaPlayer soundPlayer = null;
        private long playDuration = 0;
        private long totalDuration = 0;
        /// <summary>
        /// Ticks every 0.5 seconds; its Tick handler is attached in the constructor, and the timer
        /// does nothing until it is started.
        /// </summary>
        private DispatcherTimer playCountTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(0.5) };
        private MainChatViewModel viewModel = null;
        //@候補リスト
        private List<string> AtNames = new List<string>();
        private long lastTypingTime = 0; // 最後の入力時間
        private double OriMsgHeight = 0;
        private double NewMsgHeight = 0;
        private bool isSetFeedbackShow = false;
        private int AtStartPointer = -1;
        private string AtFilterText = "";
        private int waitForAudioCount = 0;
        private bool hasClosed = false;

        private readonly ScreenCaputre _screenCaputre = new ScreenCaputre();

        private Thread SaveDraftThread = null;
        private CancellationTokenSource _saveDraftCts = null;

        //チェックユーザーアクション
        private DispatcherTimer checkActionTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(0.5) };
        private long lastTextChanged = 0;
        private System.Windows.Point _startPoint;
        private bool checkSaveDraft = false;
        private bool checkSearchSticker = false;
        private StickerManager stickerManager = null;

        public ChromiumWebBrowser webBrowser;
        private Size? _lastSize;

        private BaseMessage StartMsg = null;
        private UIElement LastClickedObject = null;
        /// <summary>
        /// Each list in this group is a fixed set of integers for one kind of message; every list
        /// contains 21, and the two anonymous lists are written out of ascending order.
        /// </summary>
        private List<int> MenuMsg = [0, 1, 2, 3, 6, 7, 8, 9, 11, 12, 15, 20, 21];
        private List<int> MenuCall = [6, 21];
        private List<int> MenuImg = [0, 2, 4, 5, 6, 8, 9, 10, 11, 12, 13, 15, 20, 21];
        private List<int> MenuVoice = [0, 2, 6, 8, 9, 11, 12, 13, 15, 20, 21];
        private List<int> MenuVideo = [0, 2, 6, 8, 9, 10, 11, 12, 13, 15, 20, 21];
        private List<int> MenuSticker = [0, 15, 20, 21];
        private List<int> MenuCustomSticker = [0, 14, 15, 20, 21];
        private List<int> MenuFile = [0, 2, 6, 8, 9, 11, 12, 13, 15, 20, 21];
        private List<int> MenuContact = [2, 8, 15, 20, 21];
        private List<int> MenuCommon = [15, 21];
        private List<int> MenuKanbanOrPost = [0, 15, 21];
        private List<int> MenuNewComment = [0, 3, 15, 21];
        private List<int> MenuDecodeFail = [0, 21];
        private List<int> MenuAnonyMsg = [0, 12, 3, 20, 6, 1, 7, 2, 15, 21];
        private List<int> MenuAnonyFile = [20, 0, 12, 3, 6, 2, 15, 21];


        private List<BaseMessage> DownloadingBaseMsgs = new List<BaseMessage>();
        private Dictionary<string, string> DownloadingList = new Dictionary<string, string>();  //key MsgId, value Filepath
        private bool StopAddToProcess = false;
        private bool ProcessExpired = false;

        // Mentionする人リスト
        private List<contact> MentionList = new List<contact>();
        private ContextMenu CurrentContextMenu = null;

        private Storyboard myStoryboard;
        private Grid parentGrid;
        private Rectangle myRectangle;
        private Storyboard mStickerAnimationBoard = null;

        private ProgressDialog progressDialog;
        private bool _dragging = false;
        private bool _buttonDowning = false;
        private bool validInput = false;
        private bool calendarRefresh = false;
        private bool displayScheduleChange = false;

        /// <summary>
        /// The language is applied before InitializeComponent so the XAML is built after the
        /// language setting is in place.
        /// </summary>
        public MainChat()
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();

            // ServicePointManager is process-wide, so this choice of TLS protocol affects every
            // ServicePointManager-based connection in the application, not just this control.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            viewModel = new MainChatViewModel();
            // Bindings in the XAML resolve against this view model from here on, so it must exist
            // before any binding-dependent setup.
            DataContext = viewModel;

            textBoxChatRoom.SelectionChanged += TextBoxChatRoom_SelectionChanged;
            //固定レイアウトの設定
            DateGrid.Margin = new Thickness(0, 8, 0, 0);
            // Together with the preview command handlers added below, this puts two separate hooks
            // on paste for the same text box.
            DataObject.AddPastingHandler(textBoxChatRoom, OnPaste);
            soundPlayer = new MediaPlayer();
            soundPlayer.MediaEnded += SoundPlayer_MediaEnded;
            playCountTimer.Tick += PlayCountTimer_Tick;

            // The path is built by plain concatenation, so it relies on GetFolder returning a
            // value that ends with a separator; the folder is created only when missing.
            if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "temp/"))
            {
                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "temp/");
            }

            ReadBackgroundSetting();

            // The weak messenger holds only a weak reference, so this registration alone does not
            // keep the control alive; actions arrive through the IRecipient interface.
            WeakReferenceMessenger.Default.Register<MainChatViewModel.MainChatAction>(this);
            viewModel.HandleMainchatAction = new SimpleCommand(HandleMainchat);

            viewModel.ShotNoWindow = DBManager.GetInstance().GetScreenShotSetting();

            StartCheckActionTimer();

            CommandManager.AddPreviewExecutedHandler(textBoxChatRoom, onPreviewExecuted);
            CommandManager.AddPreviewCanExecuteHandler(textBoxChatRoom, onPreviewCanExecute);

            //背景 Mqttイベント
            MqttEvent.GetInstance().OnSetSelfBG += ChangeBackground;

            // These handlers are attached to a singleton and capture this instance, so the
            // singleton keeps the control reachable for as long as they stay subscribed.
            MqttEvent.GetInstance().OnRefreshScheduleCount += RefreshScheduleCount;

            MqttEvent.GetInstance().OnChangeGroupPos += OnChangeGroupPos;
            MqttEvent.GetInstance().OnContactChange += ContactChange;
            MqttEvent.GetInstance().OnGroupChange += OnGroupChange;
        }

        //ペースト
        private void onPreviewCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Paste is always reported as executable and marked handled, whatever the clipboard
            // holds, so the text box's own check cannot disable it.
            if (e.Command == ApplicationCommands.Paste)
            {
                e.CanExecute = true;
                e.Handled = true;
            }
        }

        //ペースト
        private void onPreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Ctrl + V イベント
            if (e.Command == ApplicationCommands.Paste)
            {

                // Only clipboard images are taken over; a text-only paste leaves e.Handled
                // untouched and the text box pastes normally.
                if (Clipboard.ContainsImage())
                {
                    // When the clipboard holds both an image and text, the user is asked whether
                    // to send the image.
                    if (Clipboard.ContainsText())
                    {
                        bool sendIimage = false;

                        CustomDialog r = new()
                        {
                            Title = Application.Current.Resources[LanguageUtil.SEKISHIMEDIATITLE_LABEL].ToString(),
                            WindowTitle = "",
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            DialogMessage = Application.Current.Resources[LanguageUtil.SEKISHIMEDIATITLE_LABEL].ToString(),
                            Button1Label = Application.Current.Resources[LanguageUtil.BUTTON_CANCEL].ToString(),
                            Button2Label = Application.Current.Resources[LanguageUtil.BUTTON_SEND].ToString(),
                            Button2Click = new RoutedEventHandler((obj, ee) =>
                            {
                                // Only the send button sets the flag; cancelling leaves it false,
                                // and the dialog is marked not cancelable.
                                sendIimage = true;
                            }),
                            ResizeMode = ResizeMode.NoResize,
                            Cancelable = false
                        };

                        r.Owner = DialogUtil.FindOwnerWindow(this);
                        r.ShowDialog();

                        if (!sendIimage)
                        {
                            // Declining returns the paste to the text box, which then inserts the
                            // text part.
                            e.Handled = false;
                            return;
                        }
                    }

                    // While sending is blocked nothing is sent, yet e.Handled is still set below,
                    // so the paste is swallowed without inserting anything.
                    if (!viewModel.BlockSendMessage)
                    {
                        // Outside broadcast mode, further sends are blocked before the image goes
                        // out; broadcasts skip this step.
                        if (!viewModel.IsBroadcast)
                        {
                            viewModel.TrueBlockSendMessage();
                        }

                        SendImageFromClipBoard();
                    }

                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// A groupId other than -1 marks a group event; otherwise a non-empty accountName marks a
        /// one-to-one event, and with neither nothing happens. For example, groupId 42 repaints
        /// only if the last room is a group with ID 42, calling PaintBackground(1, "", 42, bgPath).
        /// </summary>
        private void ChangeBackground(long groupId, string accountName, string bgPath)
        {
            //一つ前に開いていた部屋
            CompoundChatRoom chatRoom = viewModel.GetLastroom();

            if (groupId != -1L)
            {
                // A group event is ignored unless the last room is a group that has group info.
                if (chatRoom.IsGroup != CompoundChatRoom.CHATROOM_GROUP || chatRoom.GroupInfo == null)
                {
                    return;
                }

                if (chatRoom.GroupInfo.ID != groupId)
                {
                    return;
                }

                viewModel.PaintBackground(1, "", chatRoom.GroupInfo.ID, bgPath);
            }
            else if (accountName != "")
            {
                // A one-to-one event is ignored when the last room is a group or has no ChatRoom.
                if (chatRoom.IsGroup == CompoundChatRoom.CHATROOM_GROUP || chatRoom.ChatRoom == null)
                {
                    return;
                }

                if (chatRoom.ChatRoom.Contact == null)
                {
                    return;
                }

                // The match is made on the room's AccountName, while the call below passes the
                // contact's AccountName, which is why a null Contact is rejected first.
                if (chatRoom.ChatRoom.AccountName != accountName)
                {
                    return;
                }

                // The one-to-one repaint passes 0 and a group ID of 0, where the group branch
                // passes 1 and the group's ID.
                viewModel.PaintBackground(0, chatRoom.ChatRoom.Contact.AccountName, 0L, bgPath);
            }
        }

    }
}
