/*
 * Describes one selectable emoji, built either from a JSON entry or copied from another instance
 * with a new selection. The JSON constructor reads value, name and keywords and asks
 * FeedbackEmojiManager for the image and PNG paths. Both constructors mark the entry current and
 * give it a one-unit border when its value equals the selected number. ToJson writes back value,
 * name and a cloned keyword array.
 */
using LorraRex.Messages;
using LorraRex.Util;
using System;
using System.ComponentModel;
using System.Text.Json.Nodes;
using System.Windows;

namespace LorraRex.DB.Data
{
    internal class EmojiData : INotifyPropertyChanged
    {

        public int Value { get; set; }
        public string Name { get; set; }
        public JsonArray Keywords;
        public bool IsCurrent { get; set; } = false;

        private string emojiPath = null;
        private string emojiPng = null;
        private string bindingGifUrl = null;
        private Thickness selecetdBorder = new Thickness(0, 0, 0, 0);
        #region 기본 이벤트 
        public event PropertyChangedEventHandler PropertyChanged;

        public EmojiData(JsonObject jObject, int selectedNum)
        {
            // A missing "value" or "name" key makes ToString throw, and the catch then leaves the
            // remaining properties at their defaults. A missing "keywords" key only sets Keywords
            // to null through the as cast.
            try
            {
                this.Value = CommonUtil.ParseToInt(jObject["value"].ToString(), 0);
                this.Name = jObject["name"].ToString();
                this.EmojiPath = FeedbackEmojiManager.GetInstance().GetFeedBackImg(jObject);
                this.EmojiPng = FeedbackEmojiManager.GetInstance().GetFeedBackPng(jObject);
                this.Keywords = jObject["keywords"] as JsonArray;
                // For example, value 3 with selectedNum 3 marks the entry current; otherwise the
                // border keeps its all-zero default.
                this.IsCurrent = this.Value == selectedNum;
                if (this.IsCurrent)
                {
                    this.SelecetdBorder = new System.Windows.Thickness(1, 1, 1, 1);
                }
            }
            catch (Exception ex) { 
              
            }
        }

        public EmojiData(EmojiData emojiData, int selectedNum)
        {
            this.Value = emojiData.Value;
            this.Name = emojiData.Name;
            this.EmojiPath = emojiData.EmojiPath;
            this.EmojiPng = emojiData.EmojiPng;
            // Copies the reference, so both instances share the same JsonArray.
            this.Keywords = emojiData.Keywords;
            this.IsCurrent = this.Value == selectedNum;
            if (this.IsCurrent)
            {
                this.SelecetdBorder = new System.Windows.Thickness(1, 1, 1, 1);
            }
        }

        public string EmojiPath
        {
            get => emojiPath;
            set
            {
                if (emojiPath != value)
                {
                    emojiPath = value;
                    // EmojiGif is computed from emojiPath, so its change is announced together
                    // with EmojiPath.
                    NotifyPropertyChanged("EmojiGif");
                    NotifyPropertyChanged("EmojiPath");
                }
            }
        }

        public string EmojiPng
        {
            get => emojiPng;
            set
            {
                if (emojiPng != value) { 
                    emojiPng = value;
                    NotifyPropertyChanged("EmojiPath");
                }
            }
        }

        public string EmojiGif
        {
            // The test is a case-sensitive suffix check: "smile.gif" is returned and "smile.png"
            // gives null. The setter ignores assigned values.
            get => emojiPath.EndsWith(".gif") ? emojiPath : null;
            set
            {
            }
        }

        public virtual string BindingGifUrl
        {
            get => bindingGifUrl; set
            {
                if (bindingGifUrl != value)
                {
                    bindingGifUrl = value;
                    NotifyPropertyChanged("BindingGifUrl");
                }
            }
        }

        public Thickness SelecetdBorder { get => selecetdBorder; set { 
                if (selecetdBorder != value) {
                    selecetdBorder = value;
                    NotifyPropertyChanged("SelecetdBorder");
                }
            } }

        public JsonObject ToJson()
        {
            // DeepClone is needed because a JsonNode can belong to only one parent. It also
            // requires Keywords to be non-null.
            return new JsonObject
            {
                ["value"] = Value,
                ["name"] = Name,
                ["keywords"] = Keywords.DeepClone()
            };
        }

        protected void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
        #endregion
    }
}
