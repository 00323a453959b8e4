/*
 * Returns Collapsed when the bound value equals the ConverterParameter and Visible otherwise. The
 * comparison follows the value's runtime type: bool, int, long, string or enum, with the parameter
 * converted or parsed to match. Null and all other types stay Visible.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    class EqualCollapsedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                Visibility visibility = Visibility.Visible;
                if (value is bool)
                {
                    // Convert.ToBoolean accepts a bool or a string such as "True". An unparsable
                    // string throws, and the catch then returns Visible.
                    if ((bool)(value) == System.Convert.ToBoolean(parameter))
                    {
                        visibility = Visibility.Collapsed;
                    }
                }
                else if (value is int)
                {
                    // For example, value 2 with parameter "2" collapses, while value 3 stays
                    // visible.
                    if ((int)(value) == int.Parse(parameter.ToString()))
                    {
                        visibility = Visibility.Collapsed;
                    }
                }
                else if (value is long)
                {
                    if ((long)(value) == long.Parse(parameter.ToString()))
                    {
                        visibility = Visibility.Collapsed;
                    }
                }
                else if (value is string)
                {
                    if (((string)value) == parameter.ToString())
                    {
                        visibility = Visibility.Collapsed;
                    }
                }
                else if (value is System.Enum)
                {
                    // Enums are compared by unboxing to int, which succeeds only for int-backed
                    // enums. The parameter must be the numeric value, such as "1", not the member
                    // name.
                    if ((int)(value) == int.Parse(parameter.ToString()))
                    {
                        visibility = Visibility.Collapsed;
                    }
                }
            
                return visibility;
            }
            catch (Exception ex)
            {
                return Visibility.Visible;
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
