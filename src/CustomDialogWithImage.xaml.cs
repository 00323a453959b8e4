/*
 * Shows a borderless dialog with a title, message, image and two buttons, bound to its own
 * properties because the window is its own DataContext. Every bindable setter compares the new
 * value first and raises PropertyChanged only on a real change, so bindings refresh without
 * redundant events. Callers set the texts, image, sizes and optional Button1Click, Button2Click
 * and CloseHandler delegates before showing it. The button, key and close handlers then run those
 * delegates and close the window in the order each one chooses. Button1Close lets the first button
 * keep the dialog open.
 */
using LorraRex;
using LorraRex.Util;

namespace LorraRex
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.ComponentModel;

    /// <summary>
    /// Interaction logic for CustomDialogWithImage.xaml
    /// </summary>
    public partial class CustomDialogWithImage : Window, INotifyPropertyChanged
    {
        private string dialogMessage;
        private string dialogTitle;
        private string button1Label;
        private string button2Label;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no binding or listener has subscribed.
        /// </summary>
        protected void NotifyPropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        /// <summary>
        /// When false, the first button runs its handler but leaves the dialog open, so a caller
        /// can reject the input.
        /// </summary>
        public bool Button1Close = true;
        private bool cancelBtnVisibility = true;
        private string windowtitle = "";
        private bool cancelable = true;

        /// <summary>
        /// The window is its own DataContext so the XAML can bind to these properties, and BtnStyle
        /// starts as the BtnText resource until SetBtnStyle replaces it.
        /// </summary>
        public CustomDialogWithImage()
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            this.DataContext = this;
            this.BtnStyle = (Style)Application.Current.Resources["BtnText"];
            Button2.Width = 88;
            Button2.Height = 40;
        }

        /// <summary>
        /// Invoked by the first button, the close button when CloseHandler is null, and nothing
        /// else.
        /// </summary>
        public RoutedEventHandler Button1Click { get; set; }

        public RoutedEventHandler Button2Click { get; set; }

        /// <summary>
        /// Run by Escape and by the close button; when null, the close button behaves like the
        /// first button.
        /// </summary>
        public RoutedEventHandler CloseHandler { get; set; }

        public string DialogTitle
        {
            get { return dialogTitle; }
            set
            {
                if (dialogTitle != value)
                {
                    dialogTitle = value;
                    NotifyPropertyChanged("DialogTitle");
                }
            }
        }

        public string DialogMessage
        {
            get { return dialogMessage; }
            set
            {
                if (dialogMessage != value)
                {
                    dialogMessage = value;
                    NotifyPropertyChanged("DialogMessage");
                }
            }
        }

        public string Button1Label
        {
            get { return button1Label; }
            set
            {
                if (button1Label != value)
                {
                    button1Label = value;
                    NotifyPropertyChanged("Button1Label");
                }
            }
        }

        public string Button2Label
        {
            get { return button2Label; }
            set
            {
                if (button2Label != value)
                {
                    button2Label = value;
                    NotifyPropertyChanged("Button2Label");
                }
            }
        }

        public bool CancelBtnVisibility
        {
            get
            {
                return cancelBtnVisibility;
            }
            set
            {
                if (cancelBtnVisibility != value)
                {
                    cancelBtnVisibility = value;
                    this.NotifyPropertyChanged("CancelBtnVisibility");
                }
            }
        }

        /// <summary>
        /// The handler runs while the window is still open, and it closes afterwards only if
        /// Button1Close is true.
        /// </summary>
        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            if (this.Button1Click != null)
            {
                Button1Click(sender, e);
            }
            if (this.Button1Close)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Window.GetWindow(this) is this dialog, so Enter and Escape close it first and then run
        /// Button2Click or CloseHandler respectively.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Window.GetWindow(this).Close();
                if (this.Button2Click != null)
                    this.Button2Click(sender, e);
            }
            if (e.Key == Key.Escape)
            {
                Window.GetWindow(this).Close();
                if (this.CloseHandler != null)
                    this.CloseHandler(sender, e);
            }

        }

        /// <summary>
        /// The close is queued through DispatcherUtil before Button2Click is called, rather than
        /// closing directly.
        /// </summary>
        private void Button2_Click(object sender, RoutedEventArgs e)
        {
            DispatcherUtil.BeginInvoke(() => { this.Close(); }, 0);
            if (this.Button2Click != null)
                this.Button2Click(sender, e);

        }
        /// <summary>
        /// Starts empty; the setter compares before assigning like the other bindable properties.
        /// </summary>
        public string WindowTitle
        {
            get { return windowtitle; }
            set
            {
                if (windowtitle != value)
                {
                    windowtitle = value;
                    NotifyPropertyChanged("DialogTitle");
                }
            }
        }
        /// <summary>
        /// Starts true; this class only stores it and raises the change event.
        /// </summary>
        public bool Cancelable
        {
            get
            {
                return cancelable;
            }
            set
            {
                if (cancelable != value)
                {
                    cancelable = value;
                    this.NotifyPropertyChanged("Cancelable");
                }
            }
        }

        public Style BtnStyle { get; set; }
        /// <summary>
        /// Prefers CloseHandler; without one, the close button runs the first button's handler and
        /// honours Button1Close.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (this.CloseHandler != null)
                this.CloseHandler(sender, e);
            else
                this.Button1_Click(sender, e);
        }

        /// <summary>
        /// Sets the Button Style.
        /// 
        /// Corrently support style: 
        /// 
        /// 0 for Default Style,
        /// 1 for Button Style,
        /// 2 for Red Submit Button.
        /// 
        /// </summary>
        /// <param name="style"></param>
        public void SetBtnStyle(int style)
        {
            // Any value other than 1 or 2, including 0, leaves BtnStyle as it is, and each change
            // raises PropertyChanged by hand because BtnStyle is an auto-property.
            switch (style)
            {
                case 1:
                    BtnStyle = (Style)Application.Current.Resources["BtnStyle"];
                    NotifyPropertyChanged("BtnStyle");
                    break;
                case 2:
                    BtnStyle = (Style)Application.Current.Resources["BtnTextRedSubmit"];
                    NotifyPropertyChanged("BtnStyle");
                    break;
            }
        }

        /// <summary>
        /// Starts empty until the caller supplies an image.
        /// </summary>
        private string imagePath = "";

        public string ImagePath
        {
            get { return imagePath; }
            set
            {
                if (imagePath != value)
                {
                    imagePath = value;
                    NotifyPropertyChanged("ImagePath");
                }
            }
        }

        /// <summary>
        /// Default image size is 56 by 56 until the caller sets ImageWidth or ImageHeight.
        /// </summary>
        private double imageWidth = 56;
        private double imageHeight = 56;

        public double ImageWidth
        {
            get { return imageWidth; }
            set
            {
                if (imageWidth != value)
                {
                    imageWidth = value;
                    NotifyPropertyChanged("ImageWidth");
                }
            }
        }

        /// <summary>
        /// DragMove throws unless the left button is pressed; the empty catch ignores that case.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception ex) { }
        }

        public double ImageHeight
        {
            get { return imageHeight; }
            set
            {
                if (imageHeight != value)
                {
                    imageHeight = value;
                    NotifyPropertyChanged("ImageHeight");
                }
            }
        }
    }
}
