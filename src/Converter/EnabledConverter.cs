/*
 * Converts a bound bool or int into a bool for enabling a control. A bool passes through, an int
 * is true only when positive, and null or any other type gives false.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    public class EnabledConverter : IValueConverter
    {
        public object Convert(object values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                bool isEnable = false;
                if (values is Boolean)
                {
                    isEnable = (Boolean)values;
                }
                else if (values is int)
                {
                    // For example, 3 gives true, while 0 and -1 give false.
                    isEnable = ((((int)values) <= 0) ? false : true);
                }
                
                return isEnable;
            }
            catch
            {
                return false;
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
