/*
 * Picks a text color string: opaque white when the bound value is non-null, otherwise the value of
 * the rCenterTitleColor resource.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace LorraRex.Converter
{
    ////------------------------------------------------------
    //// 最終投稿日時 
    ////------------------------------------------------------
    internal class PostTextColorConverter : IValueConverter
    {
        /// <summary>
        /// Convert
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string mTextColor = Application.Current.Resources["rCenterTitleColor"].ToString();

            try
            {
                // Any non-null value counts here, even an empty string or a zero.
                if (value != null)
                {
                    // ARGB hex; the leading FF is full alpha, so this is fully opaque white.
                    mTextColor = "#FFFFFFFF";
                }
            }
            catch
            {
            }

            return mTextColor;
        }

        /// <summary>
        /// ConvertBack
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
}
