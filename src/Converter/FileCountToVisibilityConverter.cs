/*
 * Collapses an element when a bound count is zero and shows it for any other int or long, negative
 * values included. Null and every other type, such as a short or a numeric string, also collapse.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    class FileCountToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (value is int)
                {
                    int count = (int)value;
                    if (count == 0)
                    {
                        return Visibility.Collapsed;
                    }
                    else
                    {
                        return Visibility.Visible;
                    }
                }
                else if (value is long)
                {
                    long t = (long)value;
                    if (t == 0)
                    {
                        return Visibility.Collapsed;
                    }
                    else
                    {
                        return Visibility.Visible;
                    }
                }
                else
                {
                    // Anything that is not an int or long counts as having nothing to show.
                    return Visibility.Collapsed;
                }
                
            }
            catch
            {
                return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
