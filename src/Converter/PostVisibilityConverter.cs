/*
 * Shows an element only when both bound values are boolean true. If either is false, or is not a
 * bool (such as an unresolved binding), the element is collapsed.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    ////------------------------------------------------------
    //// バルーン表示
    ////------------------------------------------------------
    public class PostVisibilityConverter : IMultiValueConverter
    {
        /// <summary>
        /// Convert
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // 自分の発言
                var value = (bool)values[0];
                bool value1 = (bool)values[1];
 
                // Both bools are already read, so & and && give the same result here. Fewer than
                // two bindings throws IndexOutOfRange, and the catch collapses the element.
                if (value & value1) 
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
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }


    }
}
