/*
 * View model for the group creation window. The constructor applies the language setting,
 * registers this instance with the default WeakReferenceMessenger for CreateGroupWindowAction
 * messages, and reads the app icon name. Each incoming message of the EnableCreateGroup type is
 * parsed into a bool and stored in EnableCreateGroup, which the view binds to. Dispose unregisters
 * the instance so no further messages reach it.
 */
using CommunityToolkit.Mvvm.Messaging;
using log4net;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using System;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// グループ作成を行う
    /// </summary>
    public class CreateGroupWindowViewModel : BindableBase, IDisposable, IRecipient<CreateGroupWindowAction>
    {

        /// <summary>
        /// Backing field for EnableCreateGroup; starts false, so the create button stays disabled
        /// until a message enables it.
        /// </summary>
        bool enableCreateGroup = false;

        public CreateGroupWindowViewModel()
        {
            LanguageUtil.SetLanguage();

            //Messanger登録
            RegisterMessenger();

            AppIcon = AppUtil.GetAppIconName();
        }


        /// <summary>
        /// メッセンジャー登録
        /// </summary>
        public void RegisterMessenger()
        {
            // The weak reference messenger does not keep this view model alive, but Dispose still
            // needs to be called to stop delivery explicitly.
            WeakReferenceMessenger.Default.Register<CreateGroupWindowAction>(this);
        }

        /// <summary>
        /// Messange受信処理
        /// </summary>
        /// <param name="obj"></param>
        public void Receive(CreateGroupWindowAction obj)
        {
            switch (obj.Type)
            {
                case CreateGroupWindowActionType.EnableCreateGroup:
                    // bool.Parse accepts only "True" or "False" text, ignoring case and
                    // surrounding whitespace, so any other Param text throws FormatException here.
                    EnableCreateGroup = bool.Parse(obj.Param.ToString());
                    break;

            }
        }

        /// <summary>
        /// グループ作成ボタンを押せる状態か
        /// </summary>
        public bool EnableCreateGroup
        {
            get
            {
                return enableCreateGroup;
            }
            set
            {
                // Notification is raised only on an actual change, so repeated identical messages
                // cause no UI refresh.
                if (!enableCreateGroup.Equals(value))
                {
                    enableCreateGroup = value;
                    this.OnPropertyChanged(nameof(EnableCreateGroup));
                }
            }
        }

        /// <summary>
        /// Messenger登録解除
        /// </summary>
        public void UnregisterMessenger()
        {
            WeakReferenceMessenger.Default.Unregister<CreateGroupWindowAction>(this);
        }

        public void Dispose()
        {
            UnregisterMessenger();
        }

        public string AppIcon { get; set; }

        /// <summary>
        /// The messenger dispatches through the single-argument IRecipient method, so this overload
        /// runs only when called directly, and it reacts to the CropImage type.
        /// </summary>
        public void Receive(CreateGroupWindowAction obj, int option)
        {
            switch (obj.Type)
            {
                case CreateGroupWindowActionType.CropImage:
                    EnableCreateGroup = bool.Parse(obj.Param.ToString());
                    break;
            }
        }
    }
}
