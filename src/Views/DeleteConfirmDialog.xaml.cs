/*
 * A confirmation window whose message, button labels and delete-option switches are bindable
 * properties, with the window as its own DataContext so XAML bindings see each change raised
 * through NotifyPropertyChanged. Callers set these properties and the Button1Click and
 * Button2Click handlers before showing it. The window forwards its own button clicks and the Enter
 * and Escape keys to those handlers and closes itself. The radio buttons store the chosen delete
 * option in the public SelectedType field, as an integer parsed from their Tag, and callers read
 * it once a handler fires.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows;
using LorraRex.Util;


namespace LorraRex.Views
{
    public partial class DeleteConfirmDialog : Window, INotifyPropertyChanged
    {
        private string dialogMessage;
        private string button1Label;
        private string button2Label;

        /// <summary>
        /// The option flags start false, so each delete choice stays off until the caller enables
        /// it.
        /// </summary>
        private bool enableDeleteForMe = false;
        private bool enableDeleteForEveryone = false;
        private bool enableAdminDelete = false;
        
        private bool isDeleteForEveryone = false;
        private string deleteForEveryoneContent;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
        /// <summary>
        /// Stays 0 until a radio button with a numeric Tag is checked.
        /// </summary>
        public int SelectedType = 0;

        public DeleteConfirmDialog()
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();           
            // Binding to the window itself lets the XAML read the properties below directly.
            DataContext = this;
        }

        /// <summary>
        /// Supplied by the caller; when left null, the buttons and keys only close the window.
        /// </summary>
        public System.Windows.RoutedEventHandler Button1Click { get; set; }
        public System.Windows.RoutedEventHandler Button2Click { get; set; }

        public string DialogMessage
        {
            get { return dialogMessage; }
            set
            {
                // The equality check keeps PropertyChanged from firing when the same value is
                // assigned again; the other setters follow the same pattern.
                if (dialogMessage != value)
                {
                    dialogMessage = value;
                    NotifyPropertyChanged(nameof(DialogMessage));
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
                    NotifyPropertyChanged(nameof(Button1Label));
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
                    NotifyPropertyChanged(nameof(Button2Label));
                }
            }
        }


        public bool EnableAdminDelete
        {
            get { return this.enableAdminDelete; }
            set
            {
                if (this.enableAdminDelete != value)
                {
                    this.enableAdminDelete = value;
                    NotifyPropertyChanged(nameof(EnableAdminDelete));
                }
            }
        }

        public bool EnableDeleteForMe
        {
            get { return this.enableDeleteForMe; }
            set
            {
                if (this.enableDeleteForMe != value)
                {
                    this.enableDeleteForMe = value;
                    NotifyPropertyChanged(nameof(EnableDeleteForMe));
                }
            }
        }

        public bool EnableDeleteForEveryone
        {
            get { return this.enableDeleteForEveryone; }
            set
            {
                if (this.enableDeleteForEveryone != value)
                {
                    this.enableDeleteForEveryone = value;
                    NotifyPropertyChanged(nameof(EnableDeleteForEveryone));
                }
            }
        }

        

        public bool IsDeleteForEveryone
        {
            get { return this.isDeleteForEveryone; }
            set
            {
                if (this.isDeleteForEveryone != value)
                {
                    this.isDeleteForEveryone = value;
                    NotifyPropertyChanged(nameof(IsDeleteForEveryone));
                }
            }
        }

        public string DeleteForEveryoneContent
        {
            get { return deleteForEveryoneContent; }
            set
            {
                if (deleteForEveryoneContent != value)
                {
                    deleteForEveryoneContent = value;
                    NotifyPropertyChanged(nameof(DeleteForEveryoneContent));
                }
            }
        }

        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            // The caller's handler runs before Close, so it still sees the open window and its
            // SelectedType.
            Button1Click?.Invoke(sender, e);
            this.Close();
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter acts like the second button and Escape like the first; in both cases the
            // window is closed before the handler is invoked.
            if (e.Key == Key.Enter)
            {
                Window.GetWindow(this).Close();
                Button2Click?.Invoke(sender, e);
            }
            if (e.Key == Key.Escape)
            {
                Window.GetWindow(this).Close();
                Button1Click?.Invoke(sender, e);
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // This runs once the content has rendered, so the named radio button exists when it is
            // checked as the default choice.
            if (EnableDeleteForEveryone)
            {
                btnDeleteForEveryone.IsChecked = true;
            }
        }
        
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // A Tag of "2" sets SelectedType to 2. A null or non-numeric Tag throws, the empty
                // catch swallows it, and SelectedType keeps its previous value.
                SelectedType = int.Parse((sender as RadioButton).Tag.ToString());
            }
            catch (Exception)
            {
                
            }
        }
        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            (sender as RadioButton).IsChecked = true;
        }
        private void Button2_Click(object? sender, RoutedEventArgs e)
        {
            // Close goes through DispatcherUtil.BeginInvoke rather than a direct call, and
            // Button2Click is then invoked from this same handler.
            DispatcherUtil.BeginInvoke(() =>
            {
                Close();
            },0);
            Button2Click?.Invoke(sender, e);
            
        }
    }
    
}
