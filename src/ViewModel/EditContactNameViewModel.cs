/*
 * Backs a dialog for editing a contact's display name. The constructor fetches the contact through
 * the DataManager singleton and seeds the original name, the editable copy and NameByFriend from
 * it. The EditDisplayName setter does most of the work: it enforces the NameLimit cap, refreshes
 * the "length/limit" counter and its colour brush, and sets ShowCancelSearch. ClearInputCommand
 * runs ClearInput, which empties the name through that same setter, while the other properties
 * only store state and call OnPropertyChanged when it changes.
 */
using LorraRex.DB.Data;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace LorraRex.ViewModel
{
    class EditContactNameViewModel : BindableBase, IDisposable
    {
        /// <summary>
        /// Maximum accepted name length, read on every EditDisplayName set, so a later change
        /// applies only from the next assignment onward.
        /// </summary>
        public int NameLimit = 60;


        /// <summary>
        /// Counter text of the form "length/limit", left empty until the constructor's first
        /// EditDisplayName assignment fills it.
        /// </summary>
        private string numberCount = $@"";
        public Contact contact = null;
        private string editDisplayName = "";

        /// <summary>
        /// Kept apart from editDisplayName; in this class only the constructor sets it.
        /// </summary>
        private string oriEditDisplayName = "";
        private bool showSave = true;

        private bool contentEnabled = true;

        private string windowTitle = "";

        private string alertMsg = "";

        private string nameByFriend = "";

        /// <summary>
        /// Looked up in application resources when the object is built, so a running WPF
        /// Application holding the SC_CoolGray1 key is needed.
        /// </summary>
        private SolidColorBrush numberCountColor = (SolidColorBrush)Application.Current.Resources["SC_CoolGray1"];

        private bool showCancelSearch = false;

        public EditContactNameViewModel(string accountName)
        {
            // GetContact's result is used at once, so a null contact for this account name throws
            // on the next line.
            contact = Data.DataManager.GetInstance().GetContact(accountName, false);
            OriEditDisplayName = contact.GetDisplayName();
            // Assigned through the property rather than the field, so the counter, its colour and
            // ShowCancelSearch are all set for the loaded name.
            EditDisplayName = OriEditDisplayName;
            NameByFriend = contact.DisplayName;
            ClearInputCommand = new Command.SimpleCommand(ClearInput);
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
                    this.OnPropertyChanged("NumberCount");
                }
            }
        }

        public string EditDisplayName
        {
            get => editDisplayName;
            set
            {
                // A null value throws here. Over-long text is refused by re-assigning the kept
                // text through this setter; that nested call takes the else branch and calls
                // OnPropertyChanged again with the old text. For example, a 61-character value
                // with the limit at 60 leaves the previous name in place.
                if (value.Length > NameLimit)
                {
                    EditDisplayName = editDisplayName;
                }
                else
                {
                    editDisplayName = value;
                    OnPropertyChanged("EditDisplayName");
                    NumberCount = EditDisplayName.Length.ToString() + "/" + NameLimit;
                    // The counter turns red only at exactly the limit: 60 characters gives "60/60"
                    // in red, 59 gives "59/60" in gray, and longer text never reaches this line.
                    if (EditDisplayName.Length == NameLimit)
                    {
                        NumberCountColor = (SolidColorBrush)Application.Current.Resources["SC_Red"];
                    }
                    else
                    {
                        NumberCountColor = (SolidColorBrush)Application.Current.Resources["SC_CoolGray1"];
                    }
                }

                // This check runs after both branches and reads the stored field, so after a
                // refused value the flag reflects the kept text.
                if (editDisplayName.Length > 0)
                {
                    ShowCancelSearch = true;
                }
                else
                {
                    ShowCancelSearch = false;
                }
            }
        }

        public string OriEditDisplayName
        {
            get => oriEditDisplayName;
            set
            {
                if (oriEditDisplayName != value)
                {
                    oriEditDisplayName = value;
                    OnPropertyChanged("OriEditDisplayName");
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

        public string NameByFriend
        {
            get => nameByFriend;
            set
            {
                if (nameByFriend != value)
                {
                    nameByFriend = value;
                    OnPropertyChanged("NameByFriend");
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

        public bool ShowCancelSearch
        {
            get => showCancelSearch;
            set
            {
                if (showCancelSearch != value)
                {
                    showCancelSearch = value;
                    OnPropertyChanged("ShowCancelSearch");
                }
            }
        }

        public System.Windows.Input.ICommand ClearInputCommand { get; set; }

        /// <summary>
        /// Clearing through the setter makes the counter "0/60" at the default limit and turns
        /// ShowCancelSearch off.
        /// </summary>
        private void ClearInput(object obj)
        {
            EditDisplayName = "";
        }

    }
}
