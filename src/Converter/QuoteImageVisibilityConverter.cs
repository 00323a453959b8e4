/*
 * Decides a Visibility from three bindings: a string, any object and a second string. The element
 * is collapsed when the first string is empty, or when the object is null and the second string is
 * empty; otherwise it is shown. Any cast or index failure also collapses it.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    /// <summary>
    /// Needs at least three bindings; fewer throws IndexOutOfRange, and the element is collapsed.
    /// </summary>
    public class QuoteImageVisibilityConverter : IMultiValueConverter
    {
        /// <summary>
        /// Convert
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // 内容
                var value = (string)values[0];
                // メッセージ
                object value1 = values[1];
                // 引用ファイル名
                var value2 = (string)values[2];

                //画像ない
                if (value == "" || (value1 == null && value2 == ""))
                { 
                        return Visibility.Collapsed;
                    
                }
                // A null string is not equal to "", so e.g. {null, null, null} passes both tests
                // and is Visible.
                return Visibility.Visible;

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
