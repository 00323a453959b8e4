/*
 * Maps a schedule-list index to a color string for one-way WPF bindings. The NORMAL entry reads
 * the "newWhite" application resource and returns it as text. Every other index, and any exception
 * while converting, yields the same fixed hex string.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    class ScheduleColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Unboxing needs the bound value to be a boxed int or an int-based enum; a null or
                // any other type throws and is caught below.
                int iIndex = (int)value;

                switch (iIndex)
                {
                    case (int)LsValue.E_ScheduleList.NORMAL:
                        // If the "newWhite" key is absent, the indexer gives null and ToString
                        // throws, so the catch returns the fixed string instead.
                        return Application.Current.Resources["newWhite"].ToString();

                    case (int)LsValue.E_ScheduleList.GOOGLE:
                        return $"#4f95ad";

                    case (int)LsValue.E_ScheduleList.SLACK:
                        return $"#4f95ad";

                    case (int)LsValue.E_ScheduleList.CHATWORK:
                        return $"#4f95ad";

                    case (int)LsValue.E_ScheduleList.DISCORD:
                        return $"#4f95ad";

                    case (int)LsValue.E_ScheduleList.CHATWORK2:
                        return $"#4f95ad";

                    case (int)LsValue.E_ScheduleList.SLACK2:
                        return $"#4f95ad";

                    case (int)LsValue.E_ScheduleList.TEAMS:
                        return $"#4f95ad";

                    case (int)LsValue.E_ScheduleList.WORKSPACE:
                        return $"#4f95ad";

                    default:
                        return $"#4f95ad";
                }
            }
            catch
            {
                // Every exception ends here, so the binding never sees an error from this
                // converter.
                return $"#4f95ad";
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            // Converting back is unsupported, so this converter suits OneWay bindings only.
            throw new NotSupportedException();
        }
    }
}
