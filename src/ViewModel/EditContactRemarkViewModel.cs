/*
 * Backs a dialog for editing a remark capped at RemarkLimit characters. The constructor first
 * calls LanguageUtil.SetLanguage, then assigns the starting remark through the Remark setter. That
 * setter enforces the cap and refreshes the "length/limit" counter text and its colour brush. The
 * other properties only store view state and call OnPropertyChanged when their value changes.
 */
using LorraRex.DB.Data;
using System;
using System.Windows;
using System.Windows.Media;

namespace LorraRex.ViewModel
{
    class EditContactRemarkViewModel : BindableBase, IDisposable
    {

        /// <summary>
        /// Null until the constructor's Remark assignment sets it, for example to "0/500" for the
        /// default empty remark.
        /// </summary>
        private string numberCount;
        public int RemarkLimit = 500;

        private string remark = "";

        private bool showSave = true;

        private bool contentEnabled = true;

        private string windowTitle = "";

        private string alertMsg = "";

        /// <summary>
        /// Looked up in application resources at construction, so the SC_CoolGray1 key must be
        /// present then.
        /// </summary>
        private SolidColorBrush numberCountColor = (SolidColorBrush)Application.Current.Resources["SC_CoolGray1"];
        public EditContactRemarkViewModel(string remark = "")
        {

            // Called before Remark is assigned, so it completes before this object first calls
            // OnPropertyChanged.
            LanguageUtil.SetLanguage();

            Remark = remark;

        }

        public void Dispose()
        {
        }

        public string NumberCount
        {
            get => numberCount;
            set
            {
                if (numberCount != value)
                {
                    numberCount = value;
                    OnPropertyChanged("NumberCount");
                }
            }
        }

        public string Remark
        {
            get => remark;
            set
            {
                // A null value throws here. Text over the cap is refused by re-setting the kept
                // remark through this setter, whose nested call notifies bindings again with the
                // old text.
                if (value.Length > RemarkLimit)
                {
                    Remark = remark;
                }
                else
                {
                    remark = value;
                    OnPropertyChanged("Remark");

                    NumberCount = Remark.Length.ToString() + "/" + RemarkLimit;


                    // The counter turns red only at exactly the cap: 500 characters gives
                    // "500/500" in red, and 120 gives "120/500" in gray.
                    if (Remark.Length == RemarkLimit)
                    {
                        NumberCountColor = (SolidColorBrush)Application.Current.Resources["SC_Red"];
                    }
                    else
                    {
                        NumberCountColor = (SolidColorBrush)Application.Current.Resources["SC_CoolGray1"];

                    }

                }
            }
        }

        public bool ShowSave
        {
            get => showSave;
            set
            {
                if (showSave != value)
                {
                    showSave = value;
                    OnPropertyChanged("ShowSave");
                }
            }
        }

        public bool ContentEnabled
        {
            get => contentEnabled;
            set
            {
                if (contentEnabled != value)
                {
                    contentEnabled = value;
                    OnPropertyChanged("ContentEnabled");
                }
            }
        }

        public string WindowTitle
        {
            get => windowTitle;
            set
            {
                if (windowTitle != value)
                {
                    windowTitle = value;
                    OnPropertyChanged("WindowTitle");
                }
            }
        }

        public string AlertMsg
        {
            get => alertMsg;
            set
            {
                if (alertMsg != value)
                {
                    alertMsg = value;
                    OnPropertyChanged("AlertMsg");
                }
            }
        }

        public SolidColorBrush NumberCountColor
        {
            get => numberCountColor;
            set
            {
                if (numberCountColor != value)
                {
                    numberCountColor = value;
                    OnPropertyChanged("NumberCountColor");
                }
            }
        }
    }
}
