/*
 * Formats a timestamp held as text in values[0] through MessageDateTimeConverter.GetDateDiff,
 * returning an empty string when that fails.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using LorraRex.DB;

namespace LorraRex.Converter
{
    public class ServerTimeMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string time ="";
            try
            {
                // The as string cast turns a boxed number into null, so Int64.Parse throws and the
                // result stays empty, as it also does for non-numeric or overflowing text.
                time = MessageDateTimeConverter.GetDateDiff(Int64.Parse(values[0] as string));
            }
            catch
            {

            }
            return time;
        }

        public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
