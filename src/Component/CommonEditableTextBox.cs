/*
 * A user control that puts a gray TextBlock over a TextBox as a placeholder. Every change to the
 * text, whether typed or assigned through Text, hides the hint once the box holds any character
 * and raises TextChanged with the new text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorraRex.Component
{
    /// <summary>
    /// A text box that shows a hint (EmptyHint) while it is empty and tells its text changes (TextChanged).
    /// </summary>
    public class CommonEditableTextBox : UserControl
    {
        public class TextChangedEventArgs : EventArgs
        {
            public string Text { get; set; }
        }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        private readonly TextBox textBox = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Hit testing is off, so clicks on the hint pass through to the text box underneath.
        /// </summary>
        private readonly TextBlock hintText = new TextBlock { Foreground = Brushes.Gray, IsHitTestVisible = false, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

        public CommonEditableTextBox()
        {
            Grid grid = new Grid();
            grid.Children.Add(textBox);
            // The hint is added after the box, so the grid draws it on top of the box.
            grid.Children.Add(hintText);
            Content = grid;
            textBox.TextChanged += (sender, e) =>
            {
                // The hint's visibility is set only here. Assigning the value Text already holds
                // raises no change, so neither the hint nor TextChanged is touched.
                hintText.Visibility = textBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                TextChanged?.Invoke(this, new TextChangedEventArgs { Text = textBox.Text });
            };
        }

        public string Text
        {
            get => textBox.Text;
            set => textBox.Text = value;
        }

        public string EmptyHint
        {
            get => hintText.Text;
            set => hintText.Text = value;
        }

        public void SetFocus()
        {
            textBox.Focus();
        }
    }
}
