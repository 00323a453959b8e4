/*
 * Maps a bound value to Visibility: null hides the element but keeps its layout space, and any
 * other value, even an empty string or zero, shows it.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    class DataVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if ((value == null))
            {
                return Visibility.Hidden;
            }
            else
            {
                return Visibility.Visible;
            }

        }


        /// <summary>
        /// The binding must be one-way, because writing back through this converter throws.
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
