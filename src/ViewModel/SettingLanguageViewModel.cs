/*
 * Drives the language picker in settings. LoadLanguages builds an entry for each of four fixed
 * language names and marks the saved one selected. Selection messages arrive through
 * WeakReferenceMessenger, and SelectLang updates each entry's IsSelected on the dispatcher and
 * remembers the choice. Nothing is saved until SetLanguageCommand runs SetLanguage, which stores
 * the choice, reapplies the language and broadcasts the change through MqttEvent. Dispose
 * unregisters from the messenger.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using LorraRex.Command;
using LorraRex.Util;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;

namespace LorraRex.ViewModel
{
    class SettingLanguageViewModel : BindableBase, IDisposable, IRecipient<SettingLanguageViewModel.SettingLanguageAction>
    {
        public enum ActionType
        {
            SelectLanguage = 0,
        }

        /// <summary>
        /// Message payload sent through the messenger; for SelectLanguage, Param must be the
        /// language name as a string.
        /// </summary>
        public class SettingLanguageAction
        {
            public ActionType Type { get; set; }
            public object Param { get; set; }
        }

        private ObservableCollection<LanguageData> langaugeList;

        public SettingLanguageViewModel()
        {
            LanguageUtil.SetLanguage();
            LoadLanguages();

            SetLanguageCommand = new SimpleCommand(SetLanguage);

            WeakReferenceMessenger.Default.Register<SettingLanguageAction>(this);
        }

        public ICommand SetLanguageCommand { get; set; }

        public ObservableCollection<LanguageData> LanguageList
        {
            get => langaugeList;
            set
            {
                if (langaugeList != value)
                {
                    langaugeList = value;
                    OnPropertyChanged(nameof(LanguageList));
                }
            }
        }

        /// <summary>
        /// Current choice, seeded from the saved setting in LoadLanguages and replaced by
        /// SelectLang; it reaches the settings only through SetLanguage.
        /// </summary>
        public string selectedLang = "";

        public void SetLanguage(object obj)
        {
            // The command argument is ignored; the value saved is whatever LoadLanguages or
            // SelectLang last stored in selectedLang.
            Properties.Settings.Default.LanguageSetting = selectedLang;
            Properties.Settings.Default.Save();

            LanguageUtil.SetLanguage();

            Mqtt.Event.MqttEvent.GetInstance().DispatchChangeLanguage();
        }

        public void Receive(SettingLanguageAction obj)
        {
            OnChangeActionType(obj.Type, obj.Param);
        }

        private void OnChangeActionType(ActionType type, object obj)
        {
            switch (type)
            {
                case ActionType.SelectLanguage:
                    // as String yields null for a non-string Param, which matches no entry.
                    SelectLang(obj as String);
                    break;
            }
        }

        /// <summary>
        /// Marks the matching entry selected and all others unselected, queuing each change on the
        /// dispatcher only when the flag differs. A name that matches no entry deselects everything
        /// and leaves selectedLang unchanged.
        /// </summary>
        private void SelectLang(string lang)
        {
            foreach (var language in LanguageList)
            {
                if (lang == language.LanguageStr)
                {
                    if (language.IsSelected == false)
                    {
                        DispatcherUtil.BeginInvoke(() => { language.IsSelected = true; });
                    }

                    selectedLang = lang;
                }
                else
                {
                    if (language.IsSelected == true)
                    {
                        DispatcherUtil.BeginInvoke(() => { language.IsSelected = false; });
                    }
                }
            }
        }

        /// <summary>
        /// These names are compared with LanguageStr, the saved LanguageSetting and incoming
        /// message params, so they must match exactly.
        /// </summary>
        private static string[] languages = { "Korean", "English", "Japanese", "Chinese" };

        private void LoadLanguages()
        {
            var temp = new ObservableCollection<LanguageData>();
            foreach (var item in languages)
            {
                temp.Add(new LanguageData(item));
            }

            selectedLang = Properties.Settings.Default.LanguageSetting;

            foreach (var item in temp)
            {
                item.IsSelected = selectedLang == item.LanguageStr;
            }

            // The list is published through the dispatcher, so LanguageList is set only once the
            // queued call runs.
            DispatcherUtil.BeginInvoke(() => { LanguageList = temp; });
        }

        public void Dispose()
        {
            // Unregisters so this instance stops receiving selection messages.
            WeakReferenceMessenger.Default.Unregister<SettingLanguageAction>(this);
            GC.SuppressFinalize(this);
        }
    }
}
