/*
 * Backs the chat panel. Its fields hold the selected room's state: the quote, edit and at-sign
 * modes, history search, pins, posts, the typing indicator, send restrictions and bubble styling,
 * and they back the bindable properties. The constructor binds the commands to their handlers,
 * registers the messenger recipients and starts three dispatcher timers. The half-second timer
 * applies pending group read counts and rebuilds the typing text. The one-second timer refreshes
 * burn-after-read countdowns and lifts an expired send block. It then clears and recreates a temp
 * image directory and applies the stored bubble color scheme. SetSingleWindow queues room
 * selection, and an optional scroll to a message, on the dispatcher.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Command;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using LorraRex.ViewModel;
using Microsoft.Win32;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Xml.Schema;

namespace LorraRex.ViewModel
{
    public partial class MainChatViewModel : BindableBase, IDisposable, IRecipient<MainMenuAction>, IRecipient<MainChatViewModel.MainChatAction>, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
    {
        private const int MESSAGE_LIMIT = 15;
        private const int CHATLIST_MESSAGE_LIMIT = 50;
        public ICommand HandleMainchatAction { get; set; }

        private List<WaitKeyMessage> waitKeyMessage = new List<WaitKeyMessage>();
        private List<string> memberList = new List<string>();
        private CompoundChatRoom lastRoom = null;
        private string chatroomName;
        private bool isJustLoad = false;
        private bool isAtLastMessage = false;
        private bool isBroadcast = false;
        private TagData lastBroadcastTag = null;
        private int firstVisibleIndex = 0;
        private Dictionary<string, bool> chatUnreadMessageEmpty = new Dictionary<string, bool>();
        private Dictionary<string, bool> chatMessageEmpty = new Dictionary<string, bool>();
        private Dictionary<string, bool> chatAnnounceEmpty = new Dictionary<string, bool>();
        private Dictionary<long, bool> groupUnreadMessageEmpty = new Dictionary<long, bool>();
        private Dictionary<long, bool> groupMessageEmpty = new Dictionary<long, bool>();
        private Dictionary<long, long> newKeyID = new Dictionary<long, long>();
        private Dictionary<long, long> newGroupKeyID = new Dictionary<long, long>();
        private object messageLock = new object();
        private object groupMessageLock = new object();
        private FlashWindowHelper helper = new FlashWindowHelper(Application.Current);

        private bool syncing = false;
        private CompoundChatRoom lastCompoundChatroomOnSync = null;
        private bool flashOnSync = false;
        private bool isBusy = false;
        private object syncLock = new object();
        private int chatSelectionIndex = 0;

        private bool dateGridVisibility = false;
        private string dateGridText = "";

        private bool showChatEmpty = true;
        private bool showChatContent = false;

        private bool textBoxEnabled = false;
        private int textFontSize = 14;
        private string showTextSizeBar = "";
        private string showTextSizeBar2 = "";
        private int textSizeBarHeight = 80;
        private int textSizeCanvasTop = 50;
        private bool sendFileEnabled = false;
        private bool sendVideoEnabled = false;
        private bool burnAfterReadEnabled = false;
        private bool isBotAccount = false;
        private bool isSecretBase = false;
        private bool isAnonymous = false;
        private bool isMute = false;
        private bool useQuote = false;
        private string useQuoteTitle = "";
        private string useQuoteContent = "";
        private string useQuoteGifUrl = "";
        private BitmapImage useQuoteImageData = null;
        private string useQuoteFileIcon = "";
        private bool useEdit = false;
        private bool useAtSign = false;
        private string useEditContent = "";
        private string editMsg = "";
        private bool blockedContact = false;
        private bool blockedGroup = false;
        private bool isStranger = false;
        private bool showStickerHint = false;
        private string scheduleCount = "";
        private string hintScheduleCount = "";
        private string duedateText = "";
        private string duedateHint = "";
        private string disbandText = "";
        private string disbandHint = "";
        private bool showPostField = false;
        private bool emptyPostMsgMask = false;
        private bool hasUnreadKanban = false;
        private bool hasUnreadPost = false;
        private bool showBackToMessage = false;
        private BaseMessage BackToMessage = null;
        private bool needLoadPost = false;
        private string inviter = "";
        private ObservableCollection<Contact> listMember = new ObservableCollection<Contact>();
        private ObservableCollection<StickerData> stickerHintList = new ObservableCollection<StickerData>();
        private ObservableCollection<BaseMessage> messages = new ObservableCollection<BaseMessage>();
        private ObservableCollection<BaseMessage> pinMessages = new ObservableCollection<BaseMessage>();
        private ObservableCollection<PostData> postMessages = new ObservableCollection<PostData>();
        private Dictionary<string, ObservableCollection<BaseMessage>> chatAnnounces = new Dictionary<string, ObservableCollection<BaseMessage>>();

        public double LastScrollBarHeight = -1;
        /// <summary>
        /// Both sizes add the FONT_SIZE setting, parsed as an int with 0 as the fallback, to a
        /// fixed base. A setting of "2" gives 22 here and 14 below, and an unparsable value leaves
        /// 20 and 12.
        /// </summary>
        private long customSizeL = 20 + LorraRex.Util.CommonUtil.ParseToInt(DataManager.GetInstance().GetSetting("FONT_SIZE"), 0);
        private long customSizeS = 12 + LorraRex.Util.CommonUtil.ParseToInt(DataManager.GetInstance().GetSetting("FONT_SIZE"), 0);
        /// <summary>
        /// Both bubble colors start from the PRIMARY resource, and SetBubbleColor overwrites them
        /// at the end of the constructor.
        /// </summary>
        private string bubbleColor1 = Application.Current.Resources["PRIMARY"].ToString();
        private string bubbleColor2 = Application.Current.Resources["PRIMARY"].ToString();
        private string bubbleFontColor = ConstantUtil.WHITE;
        private Brush bubbleFontBrush = new BrushConverter().ConvertFromString(ConstantUtil.WHITE) as Brush;
        private string forwardImage = ConstantUtil.GetAssetsImage(ConstantUtil.IC_FORWARD);
        private string commentImage = ConstantUtil.GetAssetsImage(ConstantUtil.IC_MSG);

        private object SendLock = new object();
        public List<long> ReloadList = new List<long>();
        /// <summary>
        /// The intervals are fixed here, and the constructor attaches the Tick handlers and starts
        /// all three timers.
        /// </summary>
        private DispatcherTimer getReadTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        private DispatcherTimer CountDownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private DispatcherTimer CheckIsTypingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };

        public string LastMsgID = "";
        private long LastLoadTime = 0;
        public bool OpenReminderWindow { get; set; } = false;

        private string pinCount = "0";
        private bool isPinExpand = false;
        private bool scrollBottomVisible = false;
        private string burnAfterReadIcon = ConstantUtil.GetAssetsImage(ConstantUtil.SCHEDULE_BURNAFTERREAD_ICON);
        private string scheduleIcon = ConstantUtil.GetAssetsImage(ConstantUtil.SCHEDULE_ICON);

        private long burnAfterReadTime = 0;
        private string burnTimeName = "";
        private string burnTimeColor = ConstantUtil.BLACK;
        public long ScheduleTime = 0;
        public Schedule ScheduleDetail = null;
        private bool canCall = false;
        private bool canVideoCall = false;
        private bool canKanban = false;
        private bool canCreatePost = false;
        private bool canPost = false;
        private bool canAlbum = false;

        public bool IsSingleWindowChat = false;
        public bool IsActive = false;
        private ImageSource chatBackgroundSource = null;
        private bool showInSingleChatWindow = false;
        private bool shotNoWindow = false;
        private BaseMessage UnsentMsg = null;
        private bool hasUnsended = false;
        private bool hasNewSticker = false;
        private bool mIsGetToEmpty = false;
        private string isTypingText = "";
        /// <summary>
        /// Cycles 1, 2, 3 on each typing tick and sets how many dots follow the typing text.
        /// </summary>
        private int isTypingCount = 1;
        private long lastMessageTime = -1;
        private string SearchStickerText = "";
        private Thread SearchStickerThread = null;
        /// <summary>
        /// Maps a name shown in the typing text to the millisecond time it was last seen typing.
        /// GetIsTypingText drops entries more than 5000 ms old.
        /// </summary>
        private Dictionary<string, long> isTypingMap = new Dictionary<string, long>();
        private bool htmlMode = false;
        private SolidColorBrush rectColor = new SolidColorBrush(Color.FromRgb(0, 0, 0));
        private bool tobeconfirm = false;
        private bool showTextBoxHint = true;
        /// <summary>
        /// -1 means no group read update is pending. CheckNeedSetRead applies the window between
        /// OldReadTime and NewReadTime only while the open group's ID equals ReadGroupId, then
        /// resets both times to -1.
        /// </summary>
        private long NewReadTime = -1;
        private long OldReadTime = -1;
        private long ReadGroupId = -1;

        public bool SetByAdmin = false;
        private ObservableCollection<BaseMessage> listSearchHistory = new ObservableCollection<BaseMessage>();
        private bool showCancelSearchHistory = false;
        private bool isOfficial = false;

        public List<BaseMessage> SelectedList = new List<BaseMessage>();
        private bool showCheck = false;
        private string multiBtnTitle = "";
        private bool showAlertMsg = false;
        private string alertMsg = "";
        private bool showHistory = false;
        public int SearchCurrentIndex = 0;
        public int SearchTotalCount = 0;
        private string historyResult = "";
        private string searchText = "";
        private bool searchTextEnabled = true;
        private bool enabledSearchMember = true;
        private string searchMember = "";
        public long SearchDate = 0;
        private string searchMemberDisplay = "";
        private string searchTextForHighlight = "";

        private CompoundChatRoom AutoSendChatRoom = null;
        private bool fullScreenStickerVisibility = false;
        private string voiceDurationColor;
        private string callIcon;
        private string callCancelIcon;
        private string voiceIcon;
        private string voicePauseIcon;
        private string readTextColor;
        private string readTextColor2;
        private int colorIndex;
        private int showCheckType;
        private BaseMessage currentHistoryItem;

        private bool searchDateMode = false;
        private bool showMember = false;
        private bool previousChat_Enable = false;
        private bool nextChat_Enable = false;
        public long QuoteGlobalId;
        private bool burnAfterRead;
        public string chatBackGround;
        private EnumSearchMode searchMode = EnumSearchMode.None;
        private EnumSearchStep searchStep = EnumSearchStep.None;
        private string[] datesOfSearch = new string[31];
        private bool blockSendMessage = false;
        private string inputHint = Application.Current.Resources["SEND_MSG_AREA_HINT"].ToString();
        public string TempImgDir;
        private MainMenuAction currentSingleRoomAction;

        private bool showNoteFilter = false;
        private string currentNoteType = "";
        private string noteTypeTitle = Application.Current.Resources["ALL"].ToString();
        private string thumbPath;
        private LorraRex.Util.ConstantUtil.IDENTITY_ICON isTalleraOfficial = LorraRex.Util.ConstantUtil.IDENTITY_ICON.None;
        private BitmapSource testImg;
        private string displayText;
        private string seedText;
        private MainMenuAction lastAction;
        private string isGroup;
        private string pinTitle;
        private Dictionary<string, long> GroupReadList;
        private CancellationTokenSource searchStickerCts = null;

        /// <summary>
        /// Field initializers have already run when this body starts, so the resource-based
        /// defaults above exist before the commands are bound.
        /// </summary>
        public MainChatViewModel()
        {
            LanguageUtil.SetLanguage();
            SendImageCommand = new SimpleCommand(SendImage);
            SendVideoCommand = new SimpleCommand(SendVideo);
            SendFileCommand = new SimpleCommand(SendFile);
            SendStickerCommand = new SimpleCommand(SendSticker);
            SetBurnAfterReadCommand = new SimpleCommand(SetBurnAfterRead);
            SetScheduleCommand = new SimpleCommand(SetSchedule);
            DropCommand = new SimpleCommand(OnDrop);
            CancelQuoteCommand = new SimpleCommand(o => CancelQuote());
            CancelEditCommand = new SimpleCommand(o => CancelEdit());
            CancelAtSignCommand = new SimpleCommand(CancelAtSign);
            SendContactCommand = new SimpleCommand(SendContact);
            UnblockCommand = new SimpleCommand(UnblockContact);
            BlockStrangerCommand = new SimpleCommand(BlockStranger);
            AddStrangerCommand = new SimpleCommand(AddStranger);
            ScrollToBottomCommand = new SimpleCommand(ScrollToBottom);
            CallCommand = new SimpleCommand(Call);
            VideoCallCommand = new SimpleCommand(VideoCall);
            CollapsePostsCommand = new SimpleCommand(CollapsePosts);
            ShowKanbanCommand = new SimpleCommand(ShowKanban);

            // Timers start only after the recipients are registered, so the first ticks find a
            // fully wired instance.
            RegisterMessenger();
            ReloadList.Clear();
            this.getReadTimer.Tick += new EventHandler(this.getReadTimer_Tick);
            getReadTimer.Start();
            this.CountDownTimer.Tick += new EventHandler(this.CountDownTimer_Tick);
            CountDownTimer.Start();
            CheckIsTypingTimer.Tick += new EventHandler(this.CheckIsTypingTimer_Tick);
            CheckIsTypingTimer.Start();
            // Sets TempImgDir, which may become a numbered fallback folder if the default one
            // cannot be removed.
            CreateTempDir();
            HasUnreadPost = false;
            HasUnreadKanban = false;
            EmptyLogo = ConstantUtil.GetAssetsImage(ConstantUtil.EMPTY_CHAT_LOGO);
            // Replaces the PRIMARY-based initial colors with the user's chosen scheme.
            SetBubbleColor();
        }

        public void SetSingleWindow(Contact contact, GroupInfo groupInfo, int type, long searchId)
        {
            IsSingleWindowChat = true;
            ShowChatEmpty = false;
            // Selection runs later on the dispatcher rather than inline, so the caller returns
            // before the room loads.
            var act = new Action(() =>
            {
                HandleSelectionChange(contact, groupInfo, type);
                // The scroll is queued from inside the selection action, so it runs after
                // HandleSelectionChange has finished. lastRoom.Type == 1 is passed as the group
                // flag.
                if (searchId > 0)
                {
                    LorraRex.Util.DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        ScrollToMessage(searchId, lastRoom.Type == 1 ? true : false, true);
                    }));
                }
            });
            DispatcherUtil.BeginInvoke(act);
        }

        public void SetBubbleColor()
        {
            // The mode indexes ColorCodeList1 and ColorCodeList2 directly, so it must lie within
            // both lists. It also selects the matching icons and text colors.
            int mode = DataManager.GetInstance().GetTextBubbleColor();
            BubbleColor1 = ConstantUtil.ColorCodeList1[mode];
            BubbleColor2 = ConstantUtil.ColorCodeList2[mode];
            BubbleFontColor = ConstantUtil.GetFontBubbleColor(mode);
            ForwardImage = ConstantUtil.GetForwardImage(mode);
            CommentImage = ConstantUtil.GetCommentImage(mode);
            VoiceDurationColor = ConstantUtil.GetVoiceDurationColor(mode);
            VoiceIcon = ConstantUtil.GetVoiceImage(mode);
            VoicePauseIcon = ConstantUtil.GetVoicePauseImage(mode);
            CallIcon = ConstantUtil.GetCallIcon(mode);
            CallCancelIcon = ConstantUtil.GetCallCancelIcon(mode);
            ReadTextColor = ConstantUtil.GetReadTextColor(mode);
            ReadTextColor2 = ConstantUtil.GetReadTextColor2(mode);
            ColorIndex = mode;
            // The brush is built last, from the BubbleFontColor property just assigned, so it
            // always matches the font color string.
            BubbleFontBrush = new BrushConverter().ConvertFromString(BubbleFontColor) as Brush;
        }

        void CheckIsTypingTimer_Tick(object sender, EventArgs e)
        {
            // Pending group read counts are applied on every half-second tick, before the typing
            // text is rebuilt.
            CheckNeedSetRead();
            if (isTypingMap.Count == 0)
            {
                IsTypingText = "";
                isTypingCount = 1;
            }
            else
            {
                string userNames = GetIsTypingText();
                // Every entry may have been stale and pruned, which leaves no names and clears the
                // indicator.
                if (userNames.Length == 0)
                {
                    IsTypingText = "";
                    isTypingCount = 1;
                }
                else
                {
                    IsTypingText = string.Format(Application.Current.Resources["IS_TYPING"].ToString(), userNames) + GetIsTypingLastText();
                }
                // Advances the dot count only while the map is non-empty. A count of 3 wraps to 1,
                // so the text animates ".", "..", "...".
                isTypingCount = (isTypingCount == 3) ? 1 : isTypingCount + 1;
            }
        }

        private bool IsSameCompoundRoom(CompoundChatRoom chatRoom, CompoundChatRoom chatRoom2)
        {
            // Two rooms match when both are non-null and either their ChatRoom IDs or their
            // GroupInfo IDs are equal. The ChatRoom pair is checked first, and a null on either
            // side gives false.
            bool result = false;
            if (chatRoom != null && chatRoom2 != null)
            {
                if (chatRoom.ChatRoom != null && chatRoom2.ChatRoom != null && chatRoom.ChatRoom.ID == chatRoom2.ChatRoom.ID)
                {
                    result = true;
                }
                else if (chatRoom.GroupInfo != null && chatRoom2.GroupInfo != null && chatRoom.GroupInfo.ID == chatRoom2.GroupInfo.ID)
                {
                    result = true;
                }
            }
            return result;
        }

        private void CheckNeedSetRead()
        {
            // Cheap early exit on the timer thread. The same guard repeats inside the queued
            // action and in the loop because the room or pending times can change before and
            // during dispatcher execution.
            if (NewReadTime == -1 || Messages == null || Messages.Count == 0 || lastRoom == null || lastRoom.GroupInfo == null || lastRoom.GroupInfo.ID != ReadGroupId)
            {
                return;
            }
            //for group read
            LorraRex.Util.DispatcherUtil.BeginInvoke(new Action(() =>
            {
                if (NewReadTime == -1 || Messages == null || Messages.Count == 0 || lastRoom == null || lastRoom.GroupInfo == null || lastRoom.GroupInfo.ID != ReadGroupId)
                {
                    return;
                }
                try
                {
                    // Walks from the newest message back and stops at the first one at or before
                    // OldReadTime. Own messages up to NewReadTime get their read count from
                    // GroupReadList. With Old=100 and New=200, messages at 250, 180 (own) and 90
                    // give: 250 skipped, 180 updated, stop at 90.
                    for (int i = Messages.Count - 1; i >= 0; i--)
                    {
                        if (NewReadTime == -1 || Messages == null || Messages.Count == 0 || lastRoom == null || lastRoom.GroupInfo == null || lastRoom.GroupInfo.ID != ReadGroupId)
                        {
                            return;
                        }
                        BaseMessage item = Messages[i];
                        if (item.ServerTime <= OldReadTime)
                            break;
                        if (item.ServerTime <= NewReadTime && item.Owner == GetMyUserName())
                        {
                            SetReadCount(item, GroupReadList);
                        }
                    }
                    // Clearing both times makes the update apply once. If an exception skips this,
                    // the times stay set and the next tick tries again.
                    NewReadTime = -1;
                    OldReadTime = -1;
                }
                catch (Exception ex)
                {
                }
            }));
        }

        private string GetIsTypingLastText()
        {
            // Builds isTypingCount dots, so a count of 2 returns "..".
            string outStr = "";
            // . .. ...
            for (int i = 0; i < isTypingCount; i++)
            {
                outStr += ".";
            }
            return outStr;
        }

        private string GetIsTypingText()
        {
            string outStr = "";
            // Iterates a copy so stale keys can be removed from isTypingMap without invalidating
            // the enumerator.
            Dictionary<string, long> copyMap = new Dictionary<string, long>(isTypingMap);
            foreach (KeyValuePair<string, long> entry in copyMap)
            {
                if ((entry.Value + 5000) < TimeUtil.GetCurrentMilliseconds())
                {
                    isTypingMap.Remove(entry.Key);
                }
                else
                {
                    // Each live name is prepended, so entries enumerated as A then B produce
                    // "B,A".
                    outStr = (outStr.Length == 0) ? entry.Key : entry.Key + "," + outStr;
                }
            }
            // Names longer than 27 characters are cut to 27 and followed by a single ".".
            if (outStr.Length > 27)
            {
                outStr = outStr.Substring(0, 27) + ".";
            }
            return outStr;
        }

        void CountDownTimer_Tick(object sender, EventArgs e)
        {
            // Runs every second, so a send block lifts within about a second of its end.
            CheckBlockSendMessageEnd();
            try
            {
                if (Messages != null && Messages.Count > 0)
                {
                    for (int i = 0; i < Messages.Count; i++)
                    {
                        // Re-checks the index against the live count before each access, and any
                        // exception ends this tick's refresh quietly.
                        if (i >= Messages.Count)
                        {
                            break;
                        }
                        BaseMessage message = Messages[i];
                        if (message.IsBurn)
                        {
                            message.RefreshBurnTimeCountText();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        private void CheckBlockSendMessageEnd()
        {
            // Only acts while sending is blocked. An active ban (BanExpiredTime > 0) or SwitchChat
            // being false keeps the block, and a missing room or group lifts it at once.
            if (BlockSendMessage)
            {
                if (lastRoom == null || lastRoom.GroupInfo == null || (lastRoom.GroupInfo.BanExpiredTime <= 0 && lastRoom.GroupInfo.SwitchChat))
                {
                    // With a speaking frequency, the block ends once now passes LastSendTime plus
                    // SpeakingFrequency, or when the clock reads earlier than LastSendTime. With
                    // LastSendTime 10000 and frequency 30000, now 25000 shows the remaining 15000
                    // in the hint, and now 40001 unblocks.
                    if (lastRoom != null && lastRoom.GroupInfo != null && lastRoom.GroupInfo.SpeakingFrequency > 0)
                    {
                        var now = TimeUtil.GetCurrentMilliseconds();
                        if (now > (lastRoom.GroupInfo.LastSendTime + lastRoom.GroupInfo.SpeakingFrequency) || now < lastRoom.GroupInfo.LastSendTime)
                        {
                            BlockSendMessage = false;
                            // On unblock, a group with GroupType 1 uses its AnonymousDisplayName
                            // as the hint, and other groups get the default send hint.
                            InputHint = (lastRoom.GroupInfo.GroupType == 1) ? lastRoom.GroupInfo.AnonymousDisplayName : Application.Current.Resources["SEND_MSG_AREA_HINT"].ToString();
                        }
                        else
                        {
                            InputHint = GetTimeText(lastRoom.GroupInfo.SpeakingFrequency + lastRoom.GroupInfo.LastSendTime - now);
                        }
                    }
                    else
                    {
                        BlockSendMessage = false;
                        InputHint = Application.Current.Resources["SEND_MSG_AREA_HINT"].ToString();
                    }
                }
            }
        }

        public void CreateTempDir()
        {
            // The directory sits under ZipUtil's temp path and is emptied on every construction by
            // deleting any existing copy.
            string tempDir = Constant.ImgDir;
            string basePath = LorraRex.Util.ZipUtil.GetTempPath("");
            TempImgDir = Path.Combine(basePath, tempDir);
            if (Directory.Exists(TempImgDir))
            {
                try
                {
                    Directory.Delete(TempImgDir, true);
                }
                catch (IOException ex)
                {
                    LogUtil.GetInstance().Debug(GetType(), "TempVoiceDir error");
                    // If deletion throws IOException, numbered siblings are tried in turn:
                    // basePath/1/ImgDir, then basePath/2/ImgDir, and so on. The first one that
                    // does not exist is taken, so when "1" exists the result is basePath/2/ImgDir.
                    int cnt = 1;
                    do
                    {
                        TempImgDir = Path.Combine(basePath, "" + cnt, Constant.ImgDir);
                        cnt++;
                    } while (Directory.Exists(TempImgDir));
                }
            }
            // Also creates any missing parent folders, such as the numbered fallback folder, and
            // does nothing if the directory already exists.
            Directory.CreateDirectory(TempImgDir);
        }
    }
}
