/*
 * Shows an element only when the bound value is a string other than "" or "0". Null or a
 * non-string such as the int 0 collapses it.
 */
using System;
using System.Windows;
using System.Windows.Data;


namespace LorraRex.Converter
{
    ////------------------------------------------------------
    //// ピン
    ////------------------------------------------------------
    internal class PinCountToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Convert
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                var mPinMark = value as string;
                // The test compares text, so "00" or " 0" still counts as set and is shown.
                if (mPinMark != null && mPinMark != "" && mPinMark != "0")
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
