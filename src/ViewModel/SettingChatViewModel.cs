/*
 * Holds four independent on/off chat preferences: sending with Enter, sending with Alt, showing
 * drafts and previewing URLs. All four start false, and nothing in this class reads them from
 * storage or writes them back, so whoever owns the view model has to fill and persist them. The
 * constructor only applies the language setting. Each setter ignores unchanged values and
 * otherwise notifies with an empty property name rather than the property's own name.
 */
using System.Windows.Controls;
using LorraRex.DB;
using System.Windows;
using System.Windows.Controls.Primitives;
using LorraRex.Data;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    internal class SettingChatViewModel : BindableBase
    {
        /// <summary>
        /// 	SettingChatのModelクラスの初期化メソッド
        /// </summary>
        public SettingChatViewModel()
        {
            // The language setting is applied once here, before any property is read by the view.
            LanguageUtil.SetLanguage();
        }

        /// <summary>
        /// 	メッセージ送信にEnterを使用するのかを表します
        /// </summary>
        public bool MessageSendEnter
        {
            get
            {
                return this.messageSendEnter;
            }
            set
            {
                // The early return skips notification when the same value is assigned again, for
                // example when a binding writes back an unchanged check state.
                if (this.messageSendEnter == value) { return; }
                this.messageSendEnter = value;
                this.OnPropertyChanged("");
            }
        }

        /// <summary>
        /// 	メッセージ送信にAltを使用するのかを表します
        /// </summary>
        public bool MessageSendAlt
        {
            get
            {
                return this.messageSendAlt;
            }
            set
            {
                // Setting this flag does not clear MessageSendEnter. The two flags are independent
                // here, and nothing in this class keeps them exclusive of each other.
                if (this.messageSendAlt == value) { return; }
                this.messageSendAlt = value;
                this.OnPropertyChanged("");
            }
        }

        /// <summary>
        /// 	下書きを表示するかを表します
        /// </summary>
        public bool ShowDraft
        {
            get
            {
                return this.showDraft;
            }
            set
            {
                if (this.showDraft == value) { return; }
                this.showDraft = value;
                this.OnPropertyChanged("");
            }
        }

        /// <summary>
        /// 	URLのプレビューを表示するかを表します
        /// </summary>
        public bool PreviewUrl
        {
            get
            {
                return this.previewUrl;
            }
            set
            {
                // This follows the same pattern as the other flags: an unchanged value returns
                // early and no notification is raised.
                if (this.previewUrl == value) { return; }
                this.previewUrl = value;
                this.OnPropertyChanged("");
            }
        }

        /// <summary>
        /// 	メッセージ送信にEnterを使用するのかを表します
        /// </summary>
        private bool messageSendEnter = false;

        /// <summary>
        /// 	メッセージ送信にAltを使用するのかを表します
        /// </summary>
        private bool messageSendAlt = false;

        /// <summary>
        /// 	下書きを表示するかを表します
        /// </summary>
        private bool showDraft = false;

        /// <summary>
        /// 	URLのプレビューを表示するかを表します
        /// </summary>
        private bool previewUrl = false;
    }
}
