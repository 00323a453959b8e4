/*
 * Returns true when the bound value is null or its ToString() is empty, so a binding can tell
 * whether no value was supplied.
 */
using System;
using System.Windows.Data;

namespace LorraRex.Converter
{
    public class DefaultThumbConverter : IValueConverter
    {
        public object Convert(object values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (values == null || values.ToString() == "");
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
