/*
 * Builds a TextBlock that shows the trimmed text with the first case-insensitive match of a
 * keyword in bold on a highlight brush. values[0] is the text and values[1] the keyword, and an
 * optional bool in values[2] switches to a wrapping, fixed-height layout. When the match lies far
 * into the text, the shown part starts a few characters before it, behind an ellipsis. Empty text
 * and any exception both give null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace LorraRex.Converter
{
    internal class TextHighlightForSafeBoxConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType,
            object parameter, CultureInfo culture)
        {
            try
            {
                string text = values[0] as string;
                int lines = 1;
                // Only a true third value changes the layout, and lines is used only to pick
                // wrapping and the fixed height below.
                if (values.Length > 2)
                {
                    if ((bool)values[2])
                        lines = 4;
                }

                if (text != null && text != "")
                {
                    text = text.Trim();
                    string keyword = "";
                    TextBlock tb = new TextBlock();
                    tb.TextWrapping = lines > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap;
                    tb.TextTrimming = TextTrimming.CharacterEllipsis;
                    // The parameter is a width string parsed with the thread's current culture. A
                    // non-numeric value throws and the catch returns null; no parameter gives 200.
                    tb.MaxWidth = parameter != null ? double.Parse(parameter as string) : 200;
                    tb.LineHeight = 16;
                    tb.Padding = new Thickness(0);

                    if (lines > 1)
                    {
                        tb.Height = 96;
                    }

                    if (values[1] != null)
                        keyword = values[1] as string;

                    if (keyword == "")
                    {
                        tb.Inlines.Add(new Run(text));
                        return tb;
                    }

                    string original = text;
                    int first = text.IndexOf(keyword, StringComparison.CurrentCultureIgnoreCase);
                    if (first >= 0)
                    {
                        // Keeps ten characters of context before the match and recomputes its
                        // index. Example: in "the quick brown fox jumps" with keyword "fox", first
                        // is 16, the cut text is "ick brown fox jumps" and first becomes 10.
                        if (first > 10)
                        {
                            text = text.Substring(first - 10).Replace(Environment.NewLine, " ");
                            first = text.IndexOf(keyword, StringComparison.CurrentCultureIgnoreCase);
                        }

                        string before = "";
                        // original is the trimmed full text, so a shorter text means the front was
                        // cut and needs the ellipsis.
                        if (text.Length < original.Length)
                        {
                            before = "...";
                        }
                        // NBSP(\ua0) to bypass TrimSpack of Trim() method
                        before += text.Substring(0, first).Replace(" ", "\u00a0").Replace("\r", " ").Replace("\n", " ");

                        tb.Inlines.Add(new Run(before));
                        // The bold run takes its characters from the text itself, so it keeps the
                        // text's casing rather than the keyword's.
                        tb.Inlines.Add(new Run(text.Substring(first, keyword.Length)) { FontWeight = FontWeights.Bold, Background = (Brush)Application.Current.Resources["CoSelectBackgroundEmp"] });

                        if (first + keyword.Length != text.Length)
                        {
                            text = text.Substring(first + keyword.Length);

                            if (text.Length > 0)
                                tb.Inlines.Add(new Run(text));
                        }

                        return tb;
                    }
                    else
                    {
                        tb.Inlines.Add(text);
                        return tb;
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
