/*
 * Shows its element only while all three bound bool flags are false; any flag set collapses it,
 * and a non-bool or missing value throws and also gives Collapsed.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
	public class BurnMsgVisibilityConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
		{
			try
			{
				// Each of the first three values must be a boxed bool; values past the third are
				// ignored.
				bool first = (bool)values[0];
				bool second = (bool)values[1];
				bool third = (bool)values[2];
				bool anySet = first || second || third;
                Visibility result;
                if (anySet)
				{
					result = Visibility.Collapsed;
				}
				else
				{
					result = Visibility.Visible;
				}
				return result;
			}
			catch (Exception)
			{
			}
			return Visibility.Collapsed;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, global::System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
