/*
 * Hides an element when a bound count is empty or zero and shows it otherwise, accepting the count
 * as a string, int or long.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    internal class CountToVisibilityConverter : IValueConverter
    {
		public object Convert(object value, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
		{
			try
			{
				// Other types leave this empty text, so they collapse.
				string text = "";
				bool isString = value is string;
				if (isString)
				{
					text = (value as string);
				}
				else
				{
					bool isInt = value is int;
					if (isInt)
					{
						text = ((int)value).ToString();
					}
					else
					{
						bool isLong = value is long;
						if (isLong)
						{
							text = ((long)value).ToString();
						}
					}
				}
				// Only the exact text "0" counts as zero, so "00" or "-1" is Visible; a null
				// string also collapses.
				bool isEmpty = text == null || text == string.Empty || text == "" || text == "0";
				if (isEmpty)
				{
					return Visibility.Collapsed;
				}
				return Visibility.Visible;
			}
			catch
			{
				return Visibility.Collapsed;
			}
		}

		public object ConvertBack(object value, Type targetTypes, object parameter, global::System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
