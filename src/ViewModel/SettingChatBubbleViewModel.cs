/*
 * Backs the chat bubble settings screen. It loads the stored bubble color index, wallpaper value
 * and font size offset through DataManager, then builds one selectable BubbleColor per entry of
 * two parallel color code lists. Choosing a color goes through ReSetBubbleColor, which moves the
 * checked mark and refreshes the preview colors and font color. SetCanSave compares the current
 * index with the stored one. Wallpaper values flow one way: ChatWallPaper resolves into
 * WallPaperDisplayPath, which is copied into ExampleBackgroundWallPaper. Every setter notifies
 * with an empty property name rather than a specific one.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using LorraRex.DB;
using LorraRex.Data;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    internal class SettingChatBubbleViewModel : BindableBase
    {
        /// <summary>
        /// One swatch in the picker. Color1 and Color2 come from the same position in the two color
        /// code lists, and Index is that position in ColorList.
        /// </summary>
        public class BubbleColor : BindableBase
        {
            private bool isChecked = false;

            public Color Color1 { get; set; }

            public Color Color2 { get; set; }

            public bool IsChecked
            {
                get { return isChecked; }
                // Notification fires only when the value becomes true. Clearing it changes the
                // field without notifying, so the view refreshes a swatch when it is checked but
                // not when it is unchecked.
                set
                {
                    isChecked = value;
                    if (isChecked)
                    {
                        OnPropertyChanged("");
                    }
                }
            }

            public int Index { get; set; } = 0;
        }

        /// <summary>
        /// The constructor replaces this collection as a whole. Positions match BubbleColor.Index,
        /// which ReSetBubbleColor relies on when it indexes this collection by ColorIndex.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<BubbleColor> ColorList
        {
            get { return this.colorList; }
            set
            {
                if (this.colorList == value) { return; }
                this.colorList = value;
                this.OnPropertyChanged("");
            }
        }

        public System.Drawing.SolidBrush ColorWhite = new(System.Drawing.Color.White);

        public System.Drawing.SolidBrush ColorBlack = new(System.Drawing.Color.Black);

        /// <summary>
        /// Position of the selected swatch in ColorList. The constructor resets it to 0 when the
        /// stored value is at or past the end of the color list.
        /// </summary>
        public int ColorIndex
        {
            get { return this.colorIndex; }
            set
            {
                if (this.colorIndex == value) { return; }
                this.colorIndex = value;
                this.OnPropertyChanged("");
            }
        }

        private System.Collections.ObjectModel.ObservableCollection<BubbleColor> colorList = new ObservableCollection<BubbleColor>();

        private Color colorExample1;

        private Color colorExample2;

        private string fontColor;

        private bool canSave;

        private int colorIndex = 0;

        /// <summary>
        /// 	背景パスのプロパティを表します
        /// </summary>
        private string exampleBackgroundWallPaper = string.Empty;

        private int fontSize;

        private int customFontSize = 14;

        private string chatWallPaper = "";

        private string wallPaperDisplayPath = "";

        public Color ColorExample1
        {
            get
            {
                return colorExample1;
            }
            set
            {
                if (colorExample1 != value)
                {
                    colorExample1 = value;
                    base.OnPropertyChanged("");
                }
            }
        }

        public Color ColorExample2
        {
            get
            {
                return colorExample2;
            }
            set
            {
                if (colorExample2 != value)
                {
                    colorExample2 = value;
                    base.OnPropertyChanged("");
                }
            }
        }

        public string FontColor
        {
            get
            {
                return fontColor;
            }
            set
            {
                if (fontColor != value)
                {
                    fontColor = value;
                    base.OnPropertyChanged("");
                }
            }
        }

        public bool CanSave
        {
            get
            {
                return this.canSave;
            }
            set
            {
                if (this.canSave == value) { return; }
                this.canSave = value;
                this.OnPropertyChanged("");
            }
        }

        /// <summary>
        /// 	背景パスのプロパティを表します
        /// </summary>
        public string ExampleBackgroundWallPaper
        {
            get
            {
                return exampleBackgroundWallPaper;
            }
            set
            {
                if (exampleBackgroundWallPaper != value)
                {
                    exampleBackgroundWallPaper = value;
                    base.OnPropertyChanged("");
                }
            }
        }

        public int FontSize
        {
            get
            {
                return this.fontSize;
            }
            set
            {
                if (this.fontSize == value) { return; }
                this.fontSize = value;
                // FontSize is an offset from a base of 14, so a stored 2 gives a CustomFontSize of
                // 16 and a stored -2 gives 12.
                this.CustomFontSize = 14 + this.fontSize;
                this.OnPropertyChanged("");
            }
        }

        public int CustomFontSize
        {
            get
            {
                return this.customFontSize;
            }
            set
            {
                if (this.customFontSize == value) { return; }
                this.customFontSize = value;
                this.OnPropertyChanged("");
            }
        }

        public string ChatWallPaper
        {
            get
            {
                return chatWallPaper;
            }
            set
            {
                if (chatWallPaper != value)
                {
                    chatWallPaper = value;
                    // A value longer than two characters is taken as a file path, and "0" means no
                    // wallpaper. Anything else is read as an index into BG_LIST, so for example
                    // "3" shows BG_LIST[3].
                    if (chatWallPaper.Length > 2)
                    {
                        this.WallPaperDisplayPath = chatWallPaper;
                    }
                    else if (chatWallPaper == "0")
                    {
                        this.WallPaperDisplayPath = "";
                    }
                    else
                    {
                        try
                        {
                            // NumberStyles.None accepts digits only, so "-1", " 1" or an empty
                            // string fail to parse. Those values, and indexes past the end of
                            // BG_LIST, land in the catch and clear the display path.
                            this.WallPaperDisplayPath = "" + ConstantUtil.BG_LIST[int.Parse(chatWallPaper, System.Globalization.NumberStyles.None)] + "";
                        }
                        catch
                        {
                            this.WallPaperDisplayPath = "";
                        }
                    }
                }
            }
        }

        public string WallPaperDisplayPath
        {
            get
            {
                return wallPaperDisplayPath;
            }
            set
            {
                if (wallPaperDisplayPath != value)
                {
                    wallPaperDisplayPath = value;
                    // Both branches copy the display path into ExampleBackgroundWallPaper, so the
                    // preview follows the resolved path and is empty when there is none.
                    if (wallPaperDisplayPath != "")
                    {
                        this.ExampleBackgroundWallPaper = wallPaperDisplayPath;
                    }
                    else
                    {
                        this.ExampleBackgroundWallPaper = "";
                    }
                    base.OnPropertyChanged("");
                }
            }
        }

        public SettingChatBubbleViewModel()
        {
            LanguageUtil.SetLanguage();

            this.ColorIndex = DataManager.GetInstance().GetTextBubbleColor();
            this.ChatWallPaper = DataManager.GetInstance().GetChatWallpaper();

            // A path that no longer exists on disk is replaced by "0" and written back, so the
            // next load starts with no wallpaper instead of a missing file.
            if (this.ChatWallPaper.Length > 2)
            {
                if (!System.IO.File.Exists(this.ChatWallPaper))
                {
                    this.ChatWallPaper = "0";
                    DataManager.GetInstance().SetSetting(SettingKeys.ChatWallpaper, this.ChatWallPaper);
                }
            }

            // The index is clamped before the list is built so that an index at or past the end
            // still selects a swatch. For example, a stored 20 with 10 color codes becomes 0.
            if (this.ColorIndex >= ConstantUtil.ColorCodeList1.Count)
            {
                this.ColorIndex = 0;
            }

            ObservableCollection<BubbleColor> colorList = new();
            // ColorCodeList2 is read at the same position, so it must hold at least as many
            // entries as ColorCodeList1.
            for (int i = 0; i < ConstantUtil.ColorCodeList1.Count; i++)
            {
                var bubbleColor = new BubbleColor()
                {
                    Color1 = (Color)ColorConverter.ConvertFromString(ConstantUtil.ColorCodeList1[i]),
                    Color2 = (Color)ColorConverter.ConvertFromString(ConstantUtil.ColorCodeList2[i]),
                    Index = i,
                };

                if (i == this.ColorIndex)
                {
                    bubbleColor.IsChecked = true;
                    this.ColorExample1 = bubbleColor.Color1;
                    this.ColorExample2 = bubbleColor.Color2;
                    // This runs after ColorIndex is settled, because it reads ColorIndex to pick
                    // the font color.
                    this.SetExampleFontColor();
                }

                colorList.Add(bubbleColor);
            }

            this.ColorList = colorList;

            // This runs after clamping. If the stored index was out of range, ColorIndex now
            // differs from it and saving is enabled.
            this.SetCanSave();

            this.FontSize = CommonUtil.ParseToInt(DataManager.GetInstance().GetSetting(SettingKeys.FontSize), 0);
            // The setter's rule is repeated here because FontSize starts at 0, and a stored 0
            // makes the setter return early without touching CustomFontSize.
            this.CustomFontSize = 14 + this.FontSize;
        }

        public void SetExampleFontColor()
        {
            this.FontColor = ConstantUtil.GetFontBubbleColor(this.ColorIndex);
        }

        public void SetCanSave()
        {
            // True only while the selected index differs from the value DataManager holds, so
            // picking the stored color again turns saving off.
            this.CanSave = DataManager.GetInstance().GetTextBubbleColor() != this.ColorIndex;
        }

        public void ReSetBubbleColor(int i)
        {
            // This uses the old ColorIndex, so it must run before the index is updated. The
            // argument i must be a valid position in ColorList.
            this.ColorList[this.ColorIndex].IsChecked = false;
            this.ColorIndex = i;
            this.ColorExample1 = this.ColorList[i].Color1;
            this.ColorExample2 = this.ColorList[i].Color2;
            this.ColorList[i].IsChecked = true;
            this.SetExampleFontColor();
        }
    }
}
