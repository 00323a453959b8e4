/*
 * Shows an element when the bound value is a non-empty string, and collapses it for null, "" or
 * any non-string value.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    ////------------------------------------------------------
    //// 引用
    ////------------------------------------------------------
    internal class QuoteVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Convert
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                var mQuoteMark = value as string;
                // Unlike PinCountToVisibilityConverter, "0" counts as present here and is shown,
                // and so does a string of spaces.
                if (mQuoteMark != null && mQuoteMark != "")
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
            catch
            {
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// ConvertBack
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }

    }
}
