/*
 * Inverts a bool into visibility: true collapses the element and false shows it, while a null or
 * non-bool value throws inside the try and is also Collapsed.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace LorraRex.Converter
{
	public class CustomBoolConverter : IValueConverter
	{
		public object Convert(object values, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
		{
			try
			{
				bool isSet = (bool)values;
				Visibility result;
				if (isSet)
				{
					result = Visibility.Collapsed;
				}
				else
				{
					result = Visibility.Visible;
				}
				return result;
			}
			catch
			{
			}
			return Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetTypes, object parameter, global::System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
