/*
 * Shows the identity icon only for levels 0 to 2, the same levels for which IdentityIconConverter
 * names an image, and collapses it otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    public class IdentityIconVisibilityConverter : IValueConverter
    {
        public object Convert(object values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // A null or non-int value fails this unboxing and is collapsed in the catch, e.g.
                // a boxed long 1 gives Collapsed while int 1 gives Visible.
                int nIdentITlevel = (int)values;
                if (nIdentITlevel is >= 0 and <= 2)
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

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
