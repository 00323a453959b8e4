/*
 * Turns several bound values into one Visibility by matching each against the expected entry at
 * the same index in a '|'-separated converter parameter. The result stays Visible only while every
 * checked value matches; the first mismatch collapses it and ends the loop, and any exception,
 * such as a missing or unparseable entry, also gives Collapsed.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
	public class BooleanVisibilityMultiConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
		{
            try
            {
                // Empty pieces are dropped and each piece is trimmed, so "True | 2 " yields
                // ["True", "2"]; with values [true, 2] the result is Visible, with [true, 3] it is
                // Collapsed. A null parameter throws and collapses.
                string[] array = parameter.ToString().Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                Visibility result = Visibility.Visible;
                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i] is bool)
                    {
                        // Convert.ToBoolean accepts "True" or "false" in any case; other text
                        // throws a FormatException and ends in Collapsed.
                        if ((bool)values[i] != System.Convert.ToBoolean(array[i]))
                        {
                            result = Visibility.Collapsed;
                            break;
                        }
                    }
                    else if (values[i] is int)
                    {
                        if ((int)values[i] != int.Parse(array[i]))
                        {
                            result = Visibility.Collapsed;
                            break;
                        }
                    }
                    else if (values[i] is string)
                    {
                        if (values[i].ToString() != array[i])
                        {
                            result = Visibility.Collapsed;
                            break;
                        }
                    }
                    else if (values[i] is Visibility)
                    {
                        if (values[i].ToString() != array[i].ToString())
                        {
                            result = Visibility.Collapsed;
                            break;
                        }
                    }
                    else if (values[i] == null)
                    {
                        // A null value collapses the result, and a null value with no entry left
                        // throws and collapses too.
                        if (array[i] != null)
                        {
                            result = Visibility.Collapsed;
                            break;
                        }
                    }
                    else if (values[i] == DependencyProperty.UnsetValue)
                    {
                        result = Visibility.Collapsed;
                        break;
                    }
                    else if (values[i] is Enum)
                    {
                        // Unboxing to int works only for enums whose underlying type is int;
                        // others throw and collapse. The entry must be the enum's numeric value,
                        // not its name.
                        if ((int)values[i] != int.Parse(array[i]))
                        {
                            result = Visibility.Collapsed;
                            break;
                        }
                    }
                    else if (values[i] is long)
                    {
                        if ((long)values[i] != long.Parse(array[i]))
                        {
                            result = Visibility.Collapsed;
                            break;
                        }
                    }
                }
                // Values of any type not tested above are skipped and do not affect the result.
                return result;
            }
            catch (Exception)
            {
                return Visibility.Collapsed;
            }
        }

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, global::System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
