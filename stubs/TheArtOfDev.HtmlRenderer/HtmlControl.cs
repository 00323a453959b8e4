// Stands in for TheArtOfDev.HtmlRenderer.WPF.HtmlControl (HTML Renderer for WPF, which can't be had here).
// Plain stand-in: no HTML rendering; it shows the text of its HTML without tags, and selects nothing.
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TheArtOfDev.HtmlRenderer.WPF
{
    public class HtmlControl : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(HtmlControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure, OnTextChanged));

        private readonly TextBlock textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };

        public HtmlControl()
        {
            AddVisualChild(textBlock);
        }

        /// <summary>The HTML shown.</summary>
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>The text the user selected: none, as this stand-in has no selection.</summary>
        public string SelectedText => "";

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => textBlock;

        protected override Size MeasureOverride(Size constraint)
        {
            textBlock.Measure(constraint);
            return textBlock.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            textBlock.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            string html = e.NewValue as string ?? "";
            html = Regex.Replace(html, @"<br\s*/?>|</p>|</div>", "\n", RegexOptions.IgnoreCase);
            ((HtmlControl)d).textBlock.Text = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
        }
    }
}
