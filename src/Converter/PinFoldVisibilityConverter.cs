/*
 * Counterpart of the expand converter. When values[1] is a string other than null, "" or "0", the
 * element is shown if the bool in values[0] is false and hidden if it is true. Without such a
 * string, or when a cast fails, the element is collapsed.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    ////------------------------------------------------------
    //// ピン
    ////------------------------------------------------------
    public class PinFoldVisibilityConverter : IMultiValueConverter
    {
        /// <summary>
        /// Convert
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // 表示状態1
                var value1 = (bool)values[0];
                // メッセージ
                var value2 = (string)values[1];

                //デフォルトは表示
                if (value2 != null && value2 != "" && value2 != "0")
                {
                    // For the same non-empty string, this converter and
                    // PinExpandVisibilityConverter without its third flag give opposite results:
                    // true gives Collapsed here and Visible there.
                    if (value1)
                    {
                        return Visibility.Collapsed;
                    }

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
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }

    }
}
