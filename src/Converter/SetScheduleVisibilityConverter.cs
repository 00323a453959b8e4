/*
 * Shows the schedule control only when all four bound flags (date, friend, public and team) are
 * false. Any true flag, or any value that is not a bool, collapses it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    public class SetScheduleVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {

                bool isDate = (bool)values[0];
                bool isFriend = (bool)values[1];
                bool isPublic = (bool)values[2];
                bool isTeam = (bool)values[3];
                
                if(isDate || isFriend || isPublic || isTeam)
                {
                    return Visibility.Collapsed;
                }
                {
                    return Visibility.Visible;
                }
            }
            catch
            {
                return Visibility.Collapsed;
            }
        }

        public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
