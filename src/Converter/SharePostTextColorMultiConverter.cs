/*
 * Chooses a text brush for a shared post. With null in values[0], it parses values[1] through
 * BrushConverter, so "#FF0000" would give a red brush. Otherwise it uses the fontColor08 resource.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace LorraRex.Converter
{
    public class SharePostTextColorMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (values[0] == null)
                {
                    return new BrushConverter().ConvertFrom(values[1]) as SolidColorBrush;
                }
                else
                {
                    return Application.Current.Resources["fontColor08"] as Brush;
                }
            }
            catch
            {
                // A values[1] that BrushConverter cannot parse throws, and the fontColor01
                // resource is used instead.
                return Application.Current.Resources["fontColor01"] as Brush;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
