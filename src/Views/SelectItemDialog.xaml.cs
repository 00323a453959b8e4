/*
 * Dialog window that shows an optional message, an optional list of strings to pick from and two
 * buttons, with itself as DataContext so the XAML binds directly to its properties. Callers set
 * the message, list, labels, styles and the Button1Click and Button2Click handlers before showing
 * it. Picking a row stores its index in SelectedIndex and enables OK. Each button, Enter and
 * Escape close the window and run a handler: Enter maps to button 2 and Escape to button 1.
 */
using ICSharpCode.SharpZipLib.Zip;
using LorraRex.DB.Data;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.ViewModel;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;

namespace LorraRex.Views
{
    public partial class SelectItemDialog : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Property names are passed as literal strings, so they must match the names the XAML
        /// binds to.
        /// </summary>
        protected void NotifyPropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        private string dialogMessage;
        private string button1Label;
        private string button2Label;

        private bool enableDeleteForEveryone = false;
        private string deleteForEveryoneContent;
        private bool isDeleteForEveryone = false;
        /// <summary>
        /// Starts at 0 even before anything is picked, and becomes -1 if the list selection is
        /// cleared.
        /// </summary>
        public int SelectedIndex = 0;

        public SelectItemDialog()
        {
            LanguageUtil.SetLanguage();
            this.InitializeComponent();
            // The window is its own binding source, so it implements INotifyPropertyChanged
            // itself.
            this.DataContext = this;
            // These defaults give the same result as SetBtnStyle(0, 2).
            Btn1Style = (Style)Application.Current.Resources["GreenButton"];
            Btn2Style = (Style)Application.Current.Resources["BlueButton"];
        }

        /// <summary>
        /// Either handler may be null, and then its button only closes the window.
        /// </summary>
        public RoutedEventHandler Button1Click { get; set; }
        public RoutedEventHandler Button2Click { get; set; }

        public string DialogMessage
        {
            get { return dialogMessage; }
            set
            {
                if (dialogMessage != value)
                {
                    dialogMessage = value;
                    // Empty text hides the message area through MsgVisible; the text must not be
                    // null, since its Length is read.
                    MsgVisible = dialogMessage.Length > 0;
                    NotifyPropertyChanged("DialogMessage");
                }
            }
        }

        bool msgVisible = false;
        public bool MsgVisible
        {
            get { return msgVisible; }
            set
            {
                if (msgVisible != value)
                {
                    msgVisible = value;
                    NotifyPropertyChanged("MsgVisible");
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
        /// The handler runs before Close, so the window is still open while it runs; the keyboard
        /// path in Window_KeyDown closes first.
        /// </summary>
        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            Button1Click?.Invoke(sender, e);
            this.Close();
        }

        /// <summary>
        /// Unlike the click handlers, this path closes the window before the handler runs, and the
        /// handler receives KeyEventArgs as its RoutedEventArgs.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Window.GetWindow(this).Close();
                Button2Click?.Invoke(sender, e);
            }
            else if (e.Key == Key.Escape)
            {
                Window.GetWindow(this).Close();
                Button1Click?.Invoke(sender, e);
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Close is handed to DispatcherUtil.BeginInvoke instead of being called directly, and
        /// Button2Click is invoked right after that hand-off.
        /// </summary>
        private void Button2_Click(object sender, RoutedEventArgs e)
        {
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                this.Close();
            }), 0);
            Button2Click?.Invoke(sender, e);
        }

        public Style Btn1Style { get; set; }
        public Style Btn2Style { get; set; }

        /// <summary>
        /// Codes 0 and 1 both select GreenButton and 2 selects BlueButton. Any other code,
        /// including the default -1 for button 2, leaves that style unchanged, so SetBtnStyle(2)
        /// makes button 1 blue and leaves button 2 as it was.
        /// </summary>
        public void SetBtnStyle(int btn1Style, int btn2Style = -1)
        {
            switch (btn1Style)
            {
                case 0: Btn1Style = (Style)Application.Current.Resources["GreenButton"]; break;
                case 1: Btn1Style = (Style)Application.Current.Resources["GreenButton"]; break;
                case 2: Btn1Style = (Style)Application.Current.Resources["BlueButton"]; break;
            }

            switch (btn2Style)
            {
                case 0: Btn2Style = (Style)Application.Current.Resources["GreenButton"]; break;
                case 1: Btn2Style = (Style)Application.Current.Resources["GreenButton"]; break;
                case 2: Btn2Style = (Style)Application.Current.Resources["BlueButton"]; break;
            }
        }

        private bool listVisible = false;
        private ObservableCollection<string> listSelectedItem = new ObservableCollection<string>();
        public ObservableCollection<string> ListSelectedItem 
        {
            get { return listSelectedItem; }
            set
            {
                // The check compares references, so assigning the same instance again does
                // nothing. Adding items to the current collection does not update ListVisible;
                // only assigning a new collection does.
                if (listSelectedItem != value)
                {//인스턴스값도 변경되므로
                    listSelectedItem = value;
                    // The list shows only when the new collection has at least one item: 3 items
                    // show it and an empty collection hides it. The collection must not be null,
                    // since Count is read.
                    ListVisible = listSelectedItem.Count > 0; 
                    NotifyPropertyChanged("ListSelectedItem");
                }
            }
        }
        public bool ListVisible 
        { 
            get { return listVisible; }
            set
            {
                if (listVisible != value)
                {
                    listVisible = value;
                    NotifyPropertyChanged("ListVisible");
                }
            }
        }

        private void ListSelected_Changed(object sender, SelectionChangedEventArgs e)
        {
            SelectedIndex = (sender as ListView).SelectedIndex;
            // Any selection change enables OK, including one that clears the selection to -1, and
            // nothing here turns OK off again.
            OKEnabled = true;
        }

        private bool oKEnabled = false;
        public bool OKEnabled
        {
            get { return oKEnabled; }
            set
            {
                if (oKEnabled != value)
                {
                    oKEnabled = value;
                    NotifyPropertyChanged("OKEnabled");
                }
            }
        }
    }
}
