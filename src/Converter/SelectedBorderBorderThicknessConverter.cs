/*
 * Maps a selection flag to a border width: true gives a uniform Thickness of 2 and false gives 0.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    class SelectedBorderBorderThicknessConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                
                // A null or non-bool value makes the unboxing cast throw, and the catch then
                // returns 0, the same width as false.
                bool boolValue = (bool)value;
                if (boolValue)
                {
                    return new Thickness(2);
                }
                else
                {
                    return new Thickness(0);
                }
            }
            catch
            {
                return new Thickness(0);
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
