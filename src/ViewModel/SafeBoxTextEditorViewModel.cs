/*
 * Backs a text editor with a character cap, a live character count, an underline brush and an
 * edit-or-read-only mode. Each change to TextData enforces TextLimit and raises a notice when the
 * cap is exceeded. The same change then recolours LineBrush and rewrites NumberCount. Setting
 * ShowSave switches ContentReadOnly to the opposite value, so showing save makes the content
 * editable.
 */
using LorraRex.Mqtt.Event;
using System;
using System.Windows;
using System.Windows.Media;

namespace LorraRex.ViewModel
{
    class SafeBoxTextEditorViewModel : BindableBase, IDisposable
    {
        private string numberCount;


        /// <summary>
        /// Maximum number of characters accepted by TextData.
        /// </summary>
        public int TextLimit {get;set;} = 5000;  
        private Brush lineBrush = (Brush)Application.Current.Resources["LTMainGreyNew"];
        private String textData = "";
        private bool showSave = true;
        private bool contentReadOnly = true;
        private string alertMsg = "";
        private double mainTextAreaHeight = 258;

    public SafeBoxTextEditorViewModel()
        {
            LanguageUtil.SetLanguage();
        }

        public void Dispose()
        {
        }

        public Brush LineBrush
        {
            get
            {
                return lineBrush;
            }
            set
            {
                if (lineBrush != value)
                {
                    lineBrush = value;
                    OnPropertyChanged("LineBrush");
                }
            }
        }


        /// <summary>
        /// Text over TextLimit is rejected when the editor already holds text. In an empty editor
        /// it is cut to the first TextLimit characters. Either way the limit notice is dispatched.
        /// </summary>
        public String TextData
        {
            get
            {
                return textData;
            }
            set
            {
                if (textData != value)
                {
                    if ( value.Length > TextLimit )
                    {
                        if (textData.Length > 0)
                        {
                            // Assigning the unchanged current value fails the inequality check in
                            // the nested call, so the stored text stays as it was.
                            TextData = textData;
                        }
                        else
                        {
                            // For example, pasting 6000 characters into an empty editor keeps the
                            // first 5000, and NumberCount becomes "5000".
                            textData = value.Substring(0, TextLimit);
                        }
                        MqttEvent.GetInstance().DispatchShowAnime(typeof(SafeBoxTextEditorViewModel), ((string)Application.Current.Resources["SafeText_Noti_Limit"]).ToString(), "");
                    } else
                    {
                        textData = value;
                        OnPropertyChanged("TextData");
                    }


                    // The underline is blue when text is present and grey when the editor is
                    // empty. This runs after both the accepted and the capped paths.
                    if (textData.Length > 0)
                    {
                        LineBrush = (Brush)Application.Current.Resources["LTMainBlueMid"];
                    }
                    else
                    {
                        LineBrush = (Brush)Application.Current.Resources["LTMainGreyNew"];
                    }
                    NumberCount = TextData.Length.ToString();
                }
            }
        }

        public String NumberCount
        {
            get
            {
                return numberCount;
            }
            set
            {
                if (numberCount != value)
                {
                    numberCount = value;
                    OnPropertyChanged("NumberCount");
                }
            }
        }

        /// <summary>
        /// Only a real change flips ContentReadOnly to the opposite of the new value.
        /// </summary>
        public bool ShowSave
        {
            get
            {
                return showSave;
            }
            set
            {
                if ( showSave != value )
                {
                    showSave = value;
                    if ( showSave )
                    {
                        ContentReadOnly = false;
                    }
                    else
                    {
                        ContentReadOnly = true;
                    }
                    OnPropertyChanged("ShowSave");
                }
            }
        }

        public bool ContentReadOnly
        {
            get
            {
                return contentReadOnly;
            }
            set
            {
                if ( contentReadOnly != value )
                {
                    contentReadOnly = value;
                    OnPropertyChanged("ContentReadOnly");
                }
            }
        }

        public String AlertMsg
        {
            get
            {
                return alertMsg;
            }
            set
            {
                if (alertMsg != value)
                {
                    alertMsg = value;
                    OnPropertyChanged("AlertMsg");
                }
            }
        }

        public double MainTextAreaHeight
        {
            get
            {
                return mainTextAreaHeight;
            }
            set
            {
                if (mainTextAreaHeight != value)
                {
                    mainTextAreaHeight = value;
                    OnPropertyChanged("MainTextAreaHeight");
                }
            }
        }
    }
}
