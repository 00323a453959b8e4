/*
 * Exposes the chat view's bindable state as properties over backing fields kept in the class's
 * other partial part. Nearly every property passes its value through SetProperty with a ref to its
 * own field, which writes the field and is the path by which bound views hear of a change. The
 * first three are plain auto-properties that skip that path, so code that sets them has no
 * notification to rely on. No property here reads or updates another property, so related values
 * have to be set together by the caller.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LorraRex.DB.Data;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// The bound properties of the chat view over the fields declared in MainChatViewModel.cs.
    /// </summary>
    public partial class MainChatViewModel
    {
        /// <summary>
        /// Plain auto-property: assigning it raises no change notification, so the view will not
        /// refresh on its own when the edited message id changes.
        /// </summary>
        public long EditMsgID { get; set; }

        /// <summary>
        /// Starts as an empty string, not null, so callers can test its length without a null
        /// check; like EditMsgID it notifies nothing when set.
        /// </summary>
        public string ConfirmInviter { get; set; } = "";

        /// <summary>
        /// Has no initializer, so it stays null until some code assigns it, and it raises no change
        /// notification.
        /// </summary>
        public string EmptyLogo { get; set; }
        /// <summary>
        /// From here on each property writes its own backing field through SetProperty; the getter
        /// returns the field directly, so a value written to the field elsewhere without
        /// SetProperty is read back but not announced.
        /// </summary>
        public bool BlockSendMessage { get => blockSendMessage; set => SetProperty(ref blockSendMessage, value); }
        public string InputHint { get => inputHint; set => SetProperty(ref inputHint, value); }
        public bool BlockedContact { get => blockedContact; set => SetProperty(ref blockedContact, value); }
        public bool BlockedGroup { get => blockedGroup; set => SetProperty(ref blockedGroup, value); }
        public bool IsStranger { get => isStranger; set => SetProperty(ref isStranger, value); }
        public bool IsMute { get => isMute; set => SetProperty(ref isMute, value); }
        public bool UseEdit { get => useEdit; set => SetProperty(ref useEdit, value); }
        public bool UseAtSign { get => useAtSign; set => SetProperty(ref useAtSign, value); }
        public string EditMsg { get => editMsg; set => SetProperty(ref editMsg, value); }
        public bool ToBeConfirm { get => tobeconfirm; set => SetProperty(ref tobeconfirm, value); }
        public string Inviter { get => inviter; set => SetProperty(ref inviter, value); }
        /// <summary>
        /// Notification fires only when a different collection is assigned; items added to or
        /// removed from the current collection reach the view through the collection's own change
        /// events instead.
        /// </summary>
        public ObservableCollection<Contact> ListMember { get => listMember; set => SetProperty(ref listMember, value); }
        public bool ScrollBottomVisible { get => scrollBottomVisible; set => SetProperty(ref scrollBottomVisible, value); }
        public bool ShowStickerHint { get => showStickerHint; set => SetProperty(ref showStickerHint, value); }
        /// <summary>
        /// Same rule as ListMember: swapping the list goes through SetProperty, while edits to its
        /// items rely on ObservableCollection events.
        /// </summary>
        public ObservableCollection<StickerData> StickerHintList { get => stickerHintList; set => SetProperty(ref stickerHintList, value); }
        public bool ShowCheck { get => showCheck; set => SetProperty(ref showCheck, value); }
        public int ShowCheckType { get => showCheckType; set => SetProperty(ref showCheckType, value); }
        public string MultiBtnTitle { get => multiBtnTitle; set => SetProperty(ref multiBtnTitle, value); }
        public bool ShowAlertMsg { get => showAlertMsg; set => SetProperty(ref showAlertMsg, value); }
        public string AlertMsg { get => alertMsg; set => SetProperty(ref alertMsg, value); }
        public bool ShowNoteFilter { get => showNoteFilter; set => SetProperty(ref showNoteFilter, value); }
        /// <summary>
        /// SearchStep and SearchMode are separate fields; setting one never changes or checks the
        /// other.
        /// </summary>
        public EnumSearchStep SearchStep { get => searchStep; set => SetProperty(ref searchStep, value); }
        public EnumSearchMode SearchMode { get => searchMode; set => SetProperty(ref searchMode, value); }
        public string ChatBackground { get => chatBackGround; set => SetProperty(ref chatBackGround, value); }
        public bool HtmlMode { get => htmlMode; set => SetProperty(ref htmlMode, value); }
        /// <summary>
        /// The bubble colours are held as strings here, separate from BubbleFontBrush below.
        /// </summary>
        public string BubbleColor1 { get => bubbleColor1; set => SetProperty(ref bubbleColor1, value); }
        public string BubbleColor2 { get => bubbleColor2; set => SetProperty(ref bubbleColor2, value); }
        public string BubbleFontColor { get => bubbleFontColor; set => SetProperty(ref bubbleFontColor, value); }
        /// <summary>
        /// BubbleFontBrush is independent of BubbleFontColor: changing the colour string does not
        /// rebuild the brush, so both must be set when the font colour changes.
        /// </summary>
        public Brush BubbleFontBrush { get => bubbleFontBrush; set => SetProperty(ref bubbleFontBrush, value); }
        public string ForwardImage { get => forwardImage; set => SetProperty(ref forwardImage, value); }
        public string CommentImage { get => commentImage; set => SetProperty(ref commentImage, value); }
        public string VoiceDurationColor { get => voiceDurationColor; set => SetProperty(ref voiceDurationColor, value); }
        public string CallIcon { get => callIcon; set => SetProperty(ref callIcon, value); }
        public string CallCancelIcon { get => callCancelIcon; set => SetProperty(ref callCancelIcon, value); }
        public string VoiceIcon { get => voiceIcon; set => SetProperty(ref voiceIcon, value); }
        public string VoicePauseIcon { get => voicePauseIcon; set => SetProperty(ref voicePauseIcon, value); }
        public string ReadTextColor { get => readTextColor; set => SetProperty(ref readTextColor, value); }
        public string ReadTextColor2 { get => readTextColor2; set => SetProperty(ref readTextColor2, value); }
        /// <summary>
        /// ColorIndex and RectColor are stored separately, and writing the index does not pick a
        /// new brush.
        /// </summary>
        public int ColorIndex { get => colorIndex; set => SetProperty(ref colorIndex, value); }
        public SolidColorBrush RectColor { get => rectColor; set => SetProperty(ref rectColor, value); }
        public long CustomSizeL { get => customSizeL; set => SetProperty(ref customSizeL, value); }
        public long CustomSizeS { get => customSizeS; set => SetProperty(ref customSizeS, value); }
        public bool ShotNoWindow { get => shotNoWindow; set => SetProperty(ref shotNoWindow, value); }
        /// <summary>
        /// Holds a decoded BitmapImage rather than a path, unlike UseQuoteFileIcon on the next
        /// line, which is a string.
        /// </summary>
        public BitmapImage UseQuoteImageData { get => useQuoteImageData; set => SetProperty(ref useQuoteImageData, value); }
        public string UseQuoteFileIcon { get => useQuoteFileIcon; set => SetProperty(ref useQuoteFileIcon, value); }
        public ObservableCollection<BaseMessage> ListSearchHistory { get => listSearchHistory; set => SetProperty(ref listSearchHistory, value); }
        public bool ShowCancelSearchHistory { get => showCancelSearchHistory; set => SetProperty(ref showCancelSearchHistory, value); }
        public bool ShowHistory { get => showHistory; set => SetProperty(ref showHistory, value); }
        public string HistoryResult { get => historyResult; set => SetProperty(ref historyResult, value); }
        public string SearchText { get => searchText; set => SetProperty(ref searchText, value); }
        public bool SearchTextEnabled { get => searchTextEnabled; set => SetProperty(ref searchTextEnabled, value); }
        public bool EnabledSearchMember { get => enabledSearchMember; set => SetProperty(ref enabledSearchMember, value); }
        public string SearchMember { get => searchMember; set => SetProperty(ref searchMember, value); }
        public string SearchMemberDisplay { get => searchMemberDisplay; set => SetProperty(ref searchMemberDisplay, value); }
        /// <summary>
        /// Kept apart from SearchText, so the highlight term can differ from what is currently
        /// typed in the search box.
        /// </summary>
        public string SearchTextForHighlight { get => searchTextForHighlight; set => SetProperty(ref searchTextForHighlight, value); }
        public BaseMessage CurrentHistoryItem { get => currentHistoryItem; set => SetProperty(ref currentHistoryItem, value); }
        public bool SearchDateMode { get => searchDateMode; set => SetProperty(ref searchDateMode, value); }
        public bool ShowMember { get => showMember; set => SetProperty(ref showMember, value); }
        public bool PreviousChat_Enable { get => previousChat_Enable; set => SetProperty(ref previousChat_Enable, value); }
        public bool NextChat_Enable { get => nextChat_Enable; set => SetProperty(ref nextChat_Enable, value); }
        /// <summary>
        /// Only assigning a new array notifies; writing into an element of the existing array
        /// changes what the view will read next without telling it.
        /// </summary>
        public string[] DatesOfSearch { get => datesOfSearch; set => SetProperty(ref datesOfSearch, value); }
    }
}
