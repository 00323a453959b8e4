/*
 * Models one item of a checklist for data binding. Each bindable setter raises PropertyChanged
 * only when the new value differs from the stored one, so assigning the same value raises no
 * event. An item is built either from a title and a name, disabled, or from a JSON object with
 * item_id, title, is_checked and position. Fields such as the clicked tag, mouse-over and editing
 * flags hold UI state only.
 */
using System;
using System.ComponentModel;
using System.Text.Json.Nodes;
using static System.Net.Mime.MediaTypeNames;
using System.Text.Json;
using LorraRex.Util;

namespace LorraRex.DB.Data
{
    public class CheckListItemData : INotifyPropertyChanged
    {
        private string title = "";
        private bool isChecked = false;
        private string itemIdName;
        private bool isEditingTitle = false;
        private string isClickedTag = "";
        private bool isMouseOverGrid = false;
        private bool isEnabled = true;
        /// <summary>
        /// Starts at 0. The JSON constructor uses the same value when position is absent.
        /// </summary>
        private double position = 0;
        private string draft = "";

        /// <summary>
        /// No handler can be attached during construction, so setter calls inside either
        /// constructor raise nothing.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// ItemId stays 0 here. IsEnabled is changed from its default of true to false.
        /// </summary>
        public CheckListItemData(string title, string itemIdName)
        {
            this.Title = title;
            this.ItemIdName = itemIdName;
            this.IsEnabled = false;
        }

        public CheckListItemData(JsonObject jsonObject)
        {
            try
            {
                // The explicit cast throws when item_id is absent or not numeric. The catch then
                // skips the remaining assignments, so they keep their defaults.
                this.ItemId = (long)jsonObject["item_id"];
                this.ItemIdName = this.ItemId.ToString();
                this.Title = LorraRex.Util.CommonUtil.GetStringFromJson(jsonObject, "title", "");
                // Only the value 1 counts as checked. The backing field is set directly, which
                // skips the setter.
                this.isChecked = (int)jsonObject["is_checked"] == 1;
                this.Position = LorraRex.Util.CommonUtil.GetDoubleFromJson(jsonObject, "position", 0);
                // Draft starts as the same text read from the title key.
                this.Draft = LorraRex.Util.CommonUtil.GetStringFromJson(jsonObject, "title", "");
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// With no subscribers, the null-conditional call makes this a no-op.
        /// </summary>
        protected void NotifyPropertyChanged(string propName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        public string Title
        {
            get { return this.title; }
            set
            {
                if (this.title != value)
                {
                    this.title = value;
                    this.NotifyPropertyChanged("Title");
                }
            }
        }

        /// <summary>
        /// Plain auto-property: changing it raises no PropertyChanged, so bindings do not see
        /// updates.
        /// </summary>
        public long ItemId { get; set; }

        /// <summary>
        /// Local items receive a given name, while JSON items get the decimal text of ItemId.
        /// </summary>
        public string ItemIdName
        {
            get { return this.itemIdName; }
            set
            {
                if (this.itemIdName != value)
                {
                    this.itemIdName = value;
                    this.NotifyPropertyChanged("ItemIdName");
                }
            }
        }

        public bool IsChecked
        {
            get
            {
                return this.isChecked;
            }
            set
            {
                if (this.isChecked != value)
                {
                    this.isChecked = value;
                    this.NotifyPropertyChanged("IsChecked");
                }
            }
        }

        /// <summary>
        /// A string tag that starts empty rather than a flag. Any differing string raises a change.
        /// </summary>
        public string IsClickedTag
        {
            get { return this.isClickedTag; }
            set
            {
                if (this.isClickedTag != value)
                {
                    this.isClickedTag = value;
                    this.NotifyPropertyChanged("IsClickedTag");
                }
            }
        }

        public bool IsMouseOverGrid
        {
            get { return this.isMouseOverGrid; }
            set
            {
                if (this.isMouseOverGrid != value)
                {
                    this.isMouseOverGrid = value;
                    this.NotifyPropertyChanged("IsMouseOverGrid");
                }
            }
        }

        public bool IsEditingTitle
        {
            get
            {
                return isEditingTitle;
            }
            set
            {
                if (this.isEditingTitle != value)
                {
                    this.isEditingTitle = value;
                    NotifyPropertyChanged("IsEditingTitle");
                }
            }
        }

        public bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
            set
            {
                if (this.isEnabled != value)
                {
                    this.isEnabled = value;
                    NotifyPropertyChanged("IsEnabled");
                }
            }
        }

        /// <summary>
        /// Uses exact double comparison, so NaN never equals itself: assigning NaN again raises the
        /// event every time.
        /// </summary>
        public double Position
        {
            get { return this.position; }
            set
            {
                if (this.position != value)
                {
                    this.position = value;
                    this.NotifyPropertyChanged("Position");
                }
            }
        }

        /// <summary>
        /// Stored apart from Title so the two can differ. Setting one never updates the other.
        /// </summary>
        public string Draft
        {
            get { return this.draft; }
            set
            {
                if (this.draft != value)
                {
                    this.draft = value;
                    this.NotifyPropertyChanged("Draft");
                }
            }
        }
    }
}
