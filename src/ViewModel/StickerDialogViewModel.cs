/*
 * Backs a sticker picker dialog by holding the tab and sticker collections, selection, preview
 * values and layout sizes as bindable properties that raise change notifications. Choosing a
 * sticker through CurrentSticker sends it to the main chat view model and records it in the
 * history held by DataManager. SetMainChatViewModel has to be called first for selections and
 * RefreshHasNew to reach the chat view model; before that, a selection is still added to history
 * but not sent. Dispose resets the preview strings and empties both collections in place.
 */
#region usings
using CefSharp.Wpf;
using LorraRex.Data;
using LorraRex.DB.Data;
using System;
using System.Collections.ObjectModel;
using System.Windows;
#endregion

namespace LorraRex.ViewModel
{
    internal class StickerDialogViewModel : BindableBase, IDisposable
    {
        #region Fields
        /// <summary>
        /// 메인 ViewModel
        /// </summary>
        private MainChatViewModel? mainChatViewModel;

        /// <summary>
        /// Backing fields for StickerTabList and StickerList, which are only replaced as whole
        /// collections through those properties.
        /// </summary>
        private ObservableCollection<StickerData>? stickertablist;
        private ObservableCollection<StickerData>? stickerlist;

        private StickerData? currentsticker;
        private StickerData? currenttab;
        private bool shownohistorytext;
        private bool showstickerlistview;
        private int blankWidth;
        private int blankHeight;
        private bool hasNewSticker;

        // 스티커 프리뷰
        private String previewSticker = "";
        /// <summary>
        /// Both preview strings start empty, so an empty assignment raises no notification until a
        /// non-empty value has been set.
        /// </summary>
        private String previewGifSticker = "";
        private Thickness previewMargin = new Thickness(0, 0, 0, 0);
        #endregion

        #region Constructors
        public StickerDialogViewModel()
        {
        }
        // 메인 ViewModel 설정
        public void SetMainChatViewModel(MainChatViewModel viewModel)
        {
            mainChatViewModel = viewModel;
        }
        #endregion

        #region StickerTabList
        public ObservableCollection<StickerData>? StickerTabList
        {
            get => stickertablist;
            // Unlike the other setters there is no equality check, so assigning the same
            // collection again still raises PropertyChanged and makes bindings refresh.
            set
            {
                stickertablist = value;
                OnPropertyChanged(nameof(StickerTabList));
            }
        }
        public ObservableCollection<StickerData>? StickerList
        {
            get => stickerlist;
            set
            {
                stickerlist = value;
                OnPropertyChanged(nameof(StickerList));
            }
        }
        #endregion

        #region CurrentSticker
        public StickerData? CurrentSticker
        {
            get => currentsticker;
            set
            {
                // Only a non-null sticker that differs from the current one is taken. Null is
                // ignored and the previous selection stays, so choosing the same sticker twice in
                // a row sends nothing the second time.
                if (currentsticker != value)
                {
                    if (value != null)
                    {
                        // The field is set and the notification raised before sending, so the chat
                        // view model and any bindings see the new selection at the same point.
                        currentsticker = value;
                        OnPropertyChanged(nameof(CurrentSticker));

                        // The history entry below is added whether or not a main view model is
                        // set, so history can include stickers that were never sent.
                        if (mainChatViewModel != null)
                        {
                            mainChatViewModel.SendStickerData(currentsticker);
                        }
                        DataManager.GetInstance().AddStickerHistoryList(currentsticker);
                    }
                }
            }
        }

        public StickerData? CurrentTab
        {
            get => currenttab;
            set
            {
                if (currenttab != value)
                {
                    currenttab = value;
                    OnPropertyChanged(nameof(CurrentTab));
                }
            }
        }

        /// <summary>
        /// No History 문구 표시 여부
        /// </summary>
        public bool ShowNoHistoryText
        {
            get => shownohistorytext;
            set
            {
                // Like the other flag and size setters, this raises a notification only when the
                // value changes, so repeating a value causes no rebinding.
                if (shownohistorytext != value)
                {
                    shownohistorytext = value;
                    OnPropertyChanged(nameof(ShowNoHistoryText));
                }
            }
        }

        /// <summary>
        /// StickerList 표시 여부
        /// </summary>
        public bool ShowStickerListView
        {
            get => showstickerlistview;
            set
            {
                if (showstickerlistview != value)
                {
                    showstickerlistview = value;
                    OnPropertyChanged(nameof(ShowStickerListView));
                }
            }
        }

        public int BlankWidth
        {
            get => blankWidth;
            set
            {
                if (blankWidth != value)
                {
                    blankWidth = value;
                    OnPropertyChanged(nameof(BlankWidth));
                }
            }
        }
        public int BlankHeight
        {
            get => blankHeight;
            set
            {
                if (blankHeight != value)
                {
                    blankHeight = value;
                    OnPropertyChanged(nameof(BlankHeight));
                }
            }
        }

        /// <summary>
        /// 신규 스티커
        /// </summary>
        public bool HasNewSticker
        {
            get => hasNewSticker;
            set
            {
                if (hasNewSticker != value)
                {
                    hasNewSticker = value;
                    OnPropertyChanged(nameof(HasNewSticker));
                }
            }
        }
        #endregion

        #region 스티커 프리뷰
        /*
         * 스티커를 클릭하면 먼저 미리보기에 해당 스티커가 표시되고 클릭을 떼면 스티커가 전송되도록 한다.
        */
        /// <summary>
        /// 프리뷰 표시 스티커 주소
        /// </summary>
        public String PreviewSticker
        {
            get => previewSticker;
            set
            {
                if (previewSticker != value)
                {
                    previewSticker = value;
                    OnPropertyChanged(nameof(PreviewSticker));
                }
            }
        }
        /// <summary>
        /// 프리뷰 표시 스티커 주소
        /// </summary>
        public String PreviewGifSticker
        {
            get => previewGifSticker;
            set
            {
                if (previewGifSticker != value)
                {
                    previewGifSticker = value;
                    OnPropertyChanged(nameof(PreviewGifSticker));
                }
            }
        }
        /// <summary>
        /// 프리뷰 스티커 위치 관련 Margin
        /// </summary>
        public Thickness PreviewMargin
        {
            get => previewMargin;
            set
            {
                // Thickness compares by value, so a new Thickness with the same four sides raises
                // no notification.
                if (previewMargin != value)
                {
                    previewMargin = value;
                    OnPropertyChanged(nameof(PreviewMargin));
                }
            }
        }
        #endregion

        #region NotifyChange 다이얼로그 닫힐때 호출
        /// <summary>
        /// 신규 스티커 해제
        /// </summary>
        public void RefreshHasNew()
        {
            // This does nothing when no main view model has been set. It leaves this object's
            // HasNewSticker unchanged; clearing the new mark happens in the chat view model.
            if (mainChatViewModel != null)
            {
                mainChatViewModel.RefreshHasNew();
            }
        }
        #endregion

        public void Dispose()
        {
            // These resets go through the property setters rather than the fields, so bound views
            // are notified of the change.
            PreviewGifSticker = null;
            PreviewSticker = null;
            CurrentSticker = null;
            // Clear empties the existing collection objects instead of replacing them, so any view
            // still bound to them sees them empty.
            StickerList.Clear();
            StickerTabList.Clear();
            // A full garbage collection is forced right after the collections are emptied.
            GC.Collect();
        }
    }
}
