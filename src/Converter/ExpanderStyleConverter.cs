/*
 * Picks one of two application-level Expander styles by resource key. A null or empty bound value
 * selects ChatFileSenderExpanderStyle, and any value with non-empty text selects
 * ChatFileSenderMouseOverExpanderStyle.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;
using LorraRex.Util;

namespace LorraRex.Converter
{
    class ExpanderStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                string mouseOverMark = "";
                try
                {
                    // A null value throws here and leaves the mark empty, so null selects the
                    // plain style.
                    mouseOverMark = value.ToString();
                }
                catch (Exception ex)
                {
                }

                return Application.Current.FindResource(mouseOverMark.Equals("") ? "ChatFileSenderExpanderStyle" : "ChatFileSenderMouseOverExpanderStyle");
            }
            catch
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
