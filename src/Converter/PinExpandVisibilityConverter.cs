/*
 * Combines a bool, a string and an optional third bool into a Visibility. The result is Visible
 * only when the first bool is true, the string is neither null, "" nor "0", and the third bool is
 * false or absent. Every other case collapses the element, including a failed cast such as an
 * unresolved binding.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    ////------------------------------------------------------
    //// ピン
    ////------------------------------------------------------
    public class PinExpandVisibilityConverter : IMultiValueConverter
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
                // 宣言したかフラグ
                var value3 = false;
                // Two bindings are enough, because the third is read only when supplied; leaving
                // it out behaves like passing false.
                if (values.Length > 2)
                {
                    value3 = (bool)values[2];
                }
                // E.g. {true, "3", false} is Visible, while {true, "3", true} and {false, "3"} are
                // both Collapsed.
                if (value2 != null && value2 != "" && value2 != "0" && value3 == false)
                {
                    if (value1)
                    {
                        return Visibility.Visible;
                    }

                    return Visibility.Collapsed;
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
