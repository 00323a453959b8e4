/*
 * Maps a bound bool to a font weight: true gives bold and false gives normal.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    class EditFontWeigthConverter : IValueConverter
    {
        public object Convert(object values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // The cast throws for null or any value that is not a bool.
                if ((bool)values)
                {
                    return FontWeights.Bold;
                }
                else
                {
                    return FontWeights.Normal;
                }
            }
            catch (Exception ex)
            {
                return FontWeights.Normal;
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
