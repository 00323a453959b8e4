/*
 * Holds the bindable state for a WPF view that edits one text value with a length limit, a
 * thumbnail and derived widths. The ControlContent setter does most of the work: it enforces
 * Limit, refreshes StrLength, ContentEditing and DefaultThumbText, and posts AnonymousDataFeeback
 * messages through WeakReferenceMessenger.Default when ContentType is below 2. ContentEditing
 * compares the text against OriContent, and setting OriContent clears that flag. The remaining
 * properties raise change notification only when their value differs, and BorderWidth and
 * ContentEnabled also update the properties that depend on them.
 */
using CommunityToolkit.Mvvm.Messaging;

namespace LorraRex.ViewModel
{
    public class AnonymousEditDataViewModel :
        BindableBase, System.IDisposable
    {
        /// <summary>
        /// Plain field with no change notification; ControlContent sends its feedback messages only
        /// while this is below 2.
        /// </summary>
        public int ContentType = 0;
        /// <summary>
        /// Public field created empty so it is never null by default; this class does not read or
        /// write it.
        /// </summary>
        public LorraRex.DB.Data.ThumbDatas ThumbData = new LorraRex.DB.Data.ThumbDatas();

        public AnonymousEditDataViewModel() { }

        /// <summary>
        /// Dispose does nothing, so disposing does not change any state.
        /// </summary>
        public void Dispose() { }

        #region [ViewModel 프로퍼티]
        string controlContent = "";        
        public string ControlContent
        {
            get { return this.controlContent; }
            set
            {
                if (this.controlContent != value)
                {
                    // The EmptyContent message is sent before the length check, so blank input
                    // triggers it even when Limit then rejects the value.
                    if (value == "" || value.Trim() == "")
                    {
                        if (this.ContentType < 2)
                        {
                            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new
                                LorraRex.Views.AnonymousEditData.AnonymousDataFeeback()
                            { Type = LorraRex.Views.AnonymousEditData.AnonymousDataFeebackType.EmptyContent, Param = this.ContentType });
                        }
                    }
                    // Keeps the previous text so the empty-to-non-empty check further down can
                    // compare against it after the field is overwritten.
                    string ctx = this.controlContent;
                    // Limit is a double compared against the character count, and its default of 0
                    // accepts only the empty string until Limit is raised.
                    if (value.Length <= this.Limit)
                    {
                        this.controlContent = value;
                        this.OnPropertyChanged();
                        this.StrLength = this.controlContent.Length;
                        this.OnPropertyChanged("StrLength");
                    }
                    else
                    {                        
                        // The over-long value is not stored: the current text is passed back, so
                        // the inequality check makes this inner call do nothing.
                        this.ControlContent = this.controlContent;
                    }
                    // ContentEditing is true only when the trimmed text is non-blank and differs
                    // from OriContent; for example, with OriContent "abc", the value " abc "
                    // counts as unedited.
                    if (this.controlContent.Trim() == this.OriContent || this.controlContent.Trim() == "")
                    {
                        this.ContentEditing = false;
                        this.OnPropertyChanged("ContentEditing");
                    }
                    else
                    {
                        this.ContentEditing = true;
                        this.OnPropertyChanged("ContentEditing");
                    }
                    // Takes up to two leading characters, so "Hello" gives "He", "A" gives "A" and
                    // the empty string gives an empty string.
                    this.DefaultThumbText = this.controlContent.Substring(0,System.Math.Min(this.controlContent.Length,2));
                    this.OnPropertyChanged("DefaultThumbText");
                    
                    // ContentChange is sent only on the transition from empty to non-empty text,
                    // not on every later keystroke.
                    if(ctx == "" && this.controlContent != "")
                    {
                        if (this.ContentType < 2)
                        {
                            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new
                                LorraRex.Views.AnonymousEditData.AnonymousDataFeeback()
                            { Type = LorraRex.Views.AnonymousEditData.AnonymousDataFeebackType.ContentChange, Param = this.ContentType });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Auto-property without notification of its own; ControlContent and OriContent raise
        /// "ContentEditing" for it.
        /// </summary>
        public bool ContentEditing { get; set; }

        string oriContent = "";
        public string OriContent
        {
            get { return this.oriContent; }
            set
            {
                if (this.oriContent != value)
                {
                    this.oriContent = value;
                    this.OnPropertyChanged();
                    // Changing the baseline clears the editing flag without re-comparing it to the
                    // current text; the next ControlContent change computes it again.
                    this.ContentEditing = false;
                    this.OnPropertyChanged("ContentEditing");
                }
            }
        }

        /// <summary>
        /// Set only by ControlContent, which raises the notification for it.
        /// </summary>
        public int StrLength { get; set; }        

        /// <summary>
        /// Default line colour as a hex colour string for the view to bind to.
        /// </summary>
        string lineColor = "#e1e6f5";
        public string LineColor
        {
            get { return this.lineColor; }
            set
            {
                if (this.lineColor != value)
                {
                    this.lineColor = value;
                    this.OnPropertyChanged();
                }
            }
        }
        System.Windows.Visibility editFocus = System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility EditFocus
        {
            get { return this.editFocus; }
            set
            {
                if (this.editFocus != value)
                {
                    this.editFocus = value;
                    this.OnPropertyChanged();
                }
            }
        }
        string thumbPath = "";

        public string ThumbPath
        {
            get { return this.thumbPath; }
            set
            {
                if (this.thumbPath != value)
                {
                    this.thumbPath = value;
                    this.OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// These two widths are derived from BorderWidth and have no notifying setters of their
        /// own.
        /// </summary>
        public double DisplayNameWidth { get; set; }
        public double GridWidth { get; set; }
        double borderWidth = 0.00;
        public double BorderWidth
        {
            get { return this.borderWidth; }
            set
            {
                if (this.borderWidth != value)
                {
                    this.borderWidth = value;
                    this.OnPropertyChanged();
                    // Each width is derived from the previous one; a BorderWidth of 300 gives a
                    // GridWidth of 268 and a DisplayNameWidth of 232, and any BorderWidth below 68
                    // makes DisplayNameWidth negative.
                    this.GridWidth = this.BorderWidth - 32;
                    this.OnPropertyChanged("GridWidth");
                    this.DisplayNameWidth = this.GridWidth - 36;
                    this.OnPropertyChanged("DisplayNameWidth");
                }
            }
        }
        /// <summary>
        /// Maximum character count that ControlContent accepts, compared as a double.
        /// </summary>
        double limit = 0.00;
        public double Limit
        {
            get { return this.limit; }
            set
            {
                if (this.limit != value)
                {
                    this.limit = value;
                    this.OnPropertyChanged();
                }
            }
        }
        string seedText = "";
        public string SeedText
        {
            get { return this.seedText; }
            set
            {
                if (this.seedText != value)
                {
                    this.seedText = value;
                    this.OnPropertyChanged();
                }
            }
        }
        System.Windows.Media.Imaging.BitmapImage thumbBmp = null;
        public System.Windows.Media.Imaging.BitmapImage ThumbBmp
        {
            get { return this.thumbBmp; }
            set
            {
                if (this.thumbBmp != value)
                {
                    this.thumbBmp = value;
                    this.OnPropertyChanged();
                }
            }
        }
        bool canEditPhoto = false;
        public bool CanEditPhoto
        {
            get { return this.canEditPhoto; }
            set
            {
                if (this.canEditPhoto != value)
                {
                    this.canEditPhoto = value;
                    this.OnPropertyChanged();
                }
            }
        }
        bool contentEnabled = false;
        public bool ContentEnabled
        {
            get { return contentEnabled; }
            set
            {
                if (contentEnabled != value)
                {
                    // ContentReadOnly is kept as the inverse of ContentEnabled and is updated
                    // before the enabled flag is stored and announced.
                    if (value == true)
                    {
                        this.ContentReadOnly = false;
                    }
                    else
                    {
                        this.ContentReadOnly = true;
                    }
                    this.contentEnabled = value;
                    this.OnPropertyChanged("ContentEnabled");
                }
            }
        }
        /// <summary>
        /// Starts as true to match the initial ContentEnabled value of false.
        /// </summary>
        bool contentReadOnly = true;
        public bool ContentReadOnly
        {
            get { return contentReadOnly; }
            set
            {
                if (contentReadOnly != value)
                {
                    this.contentReadOnly = value;
                    this.OnPropertyChanged();
                }
            }
        }
        string sub1 = "";
        public string Sub1
        {
            get { return sub1; }
            set
            {
                if (sub1 != value)
                {
                    sub1 = value;
                    this.OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Left at the default Color value until it is assigned.
        /// </summary>
        private System.Windows.Media.Color defaultThumbColor;
        public System.Windows.Media.Color DefaultThumbColor
        {
            get { return defaultThumbColor; }
            set
            {
                if (defaultThumbColor != value)
                {
                    defaultThumbColor = value;
                    this.OnPropertyChanged();
                }
            }
        }   
        /// <summary>
        /// Normally written by ControlContent, which passes the first two characters of the text.
        /// </summary>
        string defaultThumbText = "";
        public string DefaultThumbText
        {
            get { return this.defaultThumbText; }
            set
            {
                if(this.defaultThumbText != value)
                {
                    this.defaultThumbText = value;
                    this.OnPropertyChanged();
                }
            }
        }
        #endregion
    }
}
