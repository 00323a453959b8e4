/*
 * A reusable WPF dialog window whose XAML binds to the window itself, exposing title, message,
 * button labels, input box, password box, checkbox and button style as change-notifying
 * properties. Callers set these properties and may attach Button1Click, Button2Click and
 * CloseHandler delegates before showing it. Button clicks, the Enter and Escape keys and the close
 * control pass control to those delegates and close the window, each in its own order. Typed text
 * flows through InputText, which applies an optional length limit and keeps the InputTotCount
 * counter current. Password text flows from the password box into Password.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorraRex.Util;

namespace LorraRex
{
    /// <summary>
    /// CustomDialog.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class CustomDialog : Window, INotifyPropertyChanged
    {
        private string dialogMessage;
        private string dialogTitle;
        private string button1Label;
        private string button2Label;
        /// <summary>
        /// Both start false, so the dialog opens without a password box, and the password is masked
        /// when one is used.
        /// </summary>
        private bool usePasswordBox = false;
        private bool showPassword = false;

        /// <summary>
        /// The name passed in must match the property name exactly, or bindings in the XAML keep
        /// showing the old value. With no subscribers, the null-conditional call does nothing.
        /// </summary>
        protected void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public CustomDialog()
        {
            // Runs before InitializeComponent, so whatever LanguageUtil sets up is already in
            // place when the XAML is loaded.
            LanguageUtil.SetLanguage();
            // The dialog is set as its own DataContext before the XAML loads, so every binding
            // resolves against these properties from the start.
            DataContext = this;
            InitializeComponent();
        }

        /// <summary>
        /// Optional caller callbacks. Each is checked for null before it is invoked, so leaving any
        /// of them unset is allowed.
        /// </summary>
        public RoutedEventHandler Button1Click { get; set; }
        public RoutedEventHandler Button2Click { get; set; }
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

        /// <summary>
        /// Public field behind UseInputBox. Writing it directly skips the PropertyChanged
        /// notification that the property raises.
        /// </summary>
        public bool useInputBox = false;

        private string inputText = "";

        /// <summary>
        /// When false, Button1_Click still runs Button1Click but leaves the window open, so closing
        /// is left to the caller.
        /// </summary>
        public bool Button1Close = true;

        private bool cancelBtnVisibility = true;

        public bool CancelBtnVisibility
        {
            get { return cancelBtnVisibility; }
            set
            {
                if (cancelBtnVisibility != value)
                {
                    cancelBtnVisibility = value;
                    NotifyPropertyChanged("CancelBtnVisibility");
                }
            }
        }

        private bool limitInputCount = false;

        public bool LimitInputCount
        {
            get { return limitInputCount; }
            set
            {
                if (limitInputCount != value)
                {
                    limitInputCount = value;
                    NotifyPropertyChanged("LimitInputCount");
                }
            }
        }

        private int limitCount = 0;
        /// <summary>
        /// A positive count turns the limit on and refreshes the counter at once; for example,
        /// setting 20 while InputText is "abc" gives InputTotCount "3/20". Zero or a negative count
        /// clears the backing flag directly, so no LimitInputCount notification is raised for that
        /// change.
        /// </summary>
        public int LimitCount
        {
            get { return limitCount; }
            set
            {
                if (limitCount != value)
                {
                    limitCount = value;
                    if (limitCount > 0)
                    {
                        LimitInputCount = true;
                        InputTotCount = string.Format("{0}/{1}", InputText.Length, LimitCount);
                    }
                    else
                    {
                        limitInputCount = false;
                    }
                    NotifyPropertyChanged("LimitCount");
                }
            }
        }

        /// <summary>
        /// Holds text of the form "typed/limit", kept current by both the InputText and LimitCount
        /// setters.
        /// </summary>
        private string inputTotCount = "";
        public string InputTotCount
        {
            get { return inputTotCount; }
            set
            {
                if (inputTotCount != value)
                {
                    inputTotCount = value;
                    NotifyPropertyChanged("InputTotCount");
                }
            }
        }
        public bool UseInputBox
        {
            get { return useInputBox; }
            set
            {
                if (useInputBox != value)
                {
                    useInputBox = value;
                    NotifyPropertyChanged("UseInputBox");
                }
            }
        }

        private bool checkBoxVisibility = false;

        public bool CheckBoxVisibility
        {
            get { return checkBoxVisibility; }
            set
            {
                if (checkBoxVisibility != value)
                {
                    checkBoxVisibility = value;
                    NotifyPropertyChanged("CheckBoxVisibility");
                }
            }
        }

        private bool optionChecked = false;
        public bool OptionChecked
        {
            get { return optionChecked; }
            set
            {
                if (optionChecked != value)
                {
                    optionChecked = value;
                    NotifyPropertyChanged("OptionChecked");
                }
            }
        }

        public bool UsePasswordBox
        {
            get { return usePasswordBox; }
            set
            {
                if (usePasswordBox != value)
                {
                    usePasswordBox = value;
                    NotifyPropertyChanged("UsePasswordBox");
                }
            }
        }
        public bool ShowPassword
        {
            get { return showPassword; }
            set
            {
                if (showPassword != value)
                {
                    showPassword = value;
                    NotifyPropertyChanged("ShowPassword");
                }
            }
        }

        private string password = "";
        public string Password
        {
            get { return password; }
            set
            {
                if (password != value)
                {
                    password = value;
                    NotifyPropertyChanged("Password");
                }
            }
        }

        /// <summary>
        /// With the limit on, a longer value is ignored entirely, and the text, counter and
        /// notification all stay as they were. For example, with LimitCount 5, assigning "abcdef"
        /// keeps the previous text.
        /// </summary>
        public string InputText
        {
            get { return inputText; }
            set
            {
                if (limitInputCount && (value.Length > LimitCount))
                {
                    return;
                }
                if (inputText != value)
                {
                    inputText = value;
                    // Placing the caret after the last character is handed to DispatcherUtil
                    // instead of being done inline. The lambda reads inputText at the time it
                    // runs.
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        inputBox.Select(inputText.Length, 0);
                    }), 0);

                    // The counter is refreshed even when no limit is set, giving "4/0" for four
                    // characters with LimitCount 0.
                    InputTotCount = string.Format("{0}/{1}", inputText.Length, LimitCount);
                    NotifyPropertyChanged("InputText");
                }
            }
        }

        /// <summary>
        /// Button1Click runs first, and the window then closes only if Button1Close is true.
        /// </summary>
        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            if (Button1Click != null)
                Button1Click(sender, e);
            if (Button1Close == true)
            {
                Close();
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter closes the window and only then invokes Button2Click, the reverse of the order
            // in Button2_Click. Escape does the same with CloseHandler. The delegates receive the
            // key event's sender and its KeyEventArgs.
            if (e.Key == Key.Enter)
            {
                Window.GetWindow(this).Close();
                if (Button2Click != null)
                    Button2Click(sender, e);
            }
            else if (e.Key == Key.Escape)
            {
                Window.GetWindow(this).Close();
                if (CloseHandler != null)
                    CloseHandler(sender, e);
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // 다이얼로그 오픈 시 인풋박스 선택
            if (UseInputBox)
            {
                inputBox.Focus();
            }
        }

        private void Button2_Click(object sender, RoutedEventArgs e)
        {
            // Close is wrapped and handed to DispatcherUtil rather than called inline, while
            // Button2Click is invoked directly after it.
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                Close();
            }), 0);
            if (Button2Click != null)
                Button2Click(sender, e);
        }

        private string windowtitle = "";
        public string WindowTitle
        {
            get { return windowtitle; }
            set
            {
                if (windowtitle != value)
                {
                    windowtitle = value;
                    NotifyPropertyChanged("WindowTitle");
                }
            }
        }

        private bool cancelable = true;
        public bool Cancelable
        {
            get { return cancelable; }
            set
            {
                if (cancelable != value)
                {
                    cancelable = value;
                    NotifyPropertyChanged("Cancelable");
                }
            }
        }

        /// <summary>
        /// The default style is looked up in the application resources when the dialog is
        /// constructed; SetBtnStyle(2) selects the same key again.
        /// </summary>
        private Style btnStyle = (Style)System.Windows.Application.Current.Resources["styleBlueBtn"];

        public Style BtnStyle
        {
            get { return btnStyle; }
            set
            {
                if (btnStyle != value)
                {
                    btnStyle = value;
                    NotifyPropertyChanged("BtnStyle");
                }
            }
        }

        /// <summary>
        /// A supplied CloseHandler replaces the default behavior. Without one, closing behaves like
        /// pressing button 1, which runs Button1Click and honors Button1Close.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (CloseHandler != null)
            {
                CloseHandler(sender, e);
            }
            else
            {
                Button1_Click(sender, e);
            }
        }

        /// <summary>
        /// Toggles between the masked and plain password controls. Focus and the caret are then
        /// moved to the end of whichever control is now shown, through DispatcherUtil.
        /// </summary>
        private void showPwd_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowPassword = !ShowPassword;

            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                if (ShowPassword == true)
                {
                    textPasswordShow.Focus();
                    textPasswordShow.Select(Password.Length, 0);
                }
                else
                {
                    textPassword.Focus();
                    // The caret is placed through a non-public instance method named Select, found
                    // by reflection and called with start Password.Length and length 0. If
                    // GetMethod finds no such method it returns null, and Invoke then throws.
                    textPassword.GetType().GetMethod("Select", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(textPassword, new object[] { Password.Length, 0 });
                }
            }), 0);
        }

        // the box hands what is typed on to Password, which the caller's check reads
        private void textPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Copying only on a difference keeps Password from being reassigned with an equal
            // value on every change event.
            if (Password != textPassword.Password)
            {
                Password = textPassword.Password;
            }
        }

        /// <summary>
        /// 1 selects the styleWaringBtn resource and 2 the styleBlueBtn default; any other number
        /// leaves BtnStyle unchanged.
        /// </summary>
        public void SetBtnStyle(int style)
        {
            switch (style)
            {
                case 1:
                    BtnStyle = (Style)System.Windows.Application.Current.Resources["styleWaringBtn"];
                    break;
                case 2:
                    BtnStyle = (Style)System.Windows.Application.Current.Resources["styleBlueBtn"];
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The default dialog width is 380, exposed for binding through WindowWidth.
        /// </summary>
        private double windowWidth = 380;

        public double WindowWidth
        {
            get { return windowWidth; }
            set
            {
                if (windowWidth != value)
                {
                    windowWidth = value;
                    NotifyPropertyChanged("WindowWidth");
                }
            }
        }
    }
}
