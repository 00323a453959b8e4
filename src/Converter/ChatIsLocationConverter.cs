/*
 * Shows an element when the bound value is true and collapses it when false; a value that is not a
 * boxed bool, including null, throws inside the try and also gives Collapsed.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    internal class ChatIsLocationConverter : IValueConverter
    {
		public object Convert(object values, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
		{
			try
			{
                bool isLocation = (bool)values;
                Visibility result;
                if (isLocation)
                {
                    result = Visibility.Visible;
                }
                else
                    result = Visibility.Collapsed;
                return result;
            }
			catch (Exception)
			{
			}
			return Visibility.Collapsed;
		}

		/// <summary>
		/// Conversion is one-way; a binding that calls back throws.
		/// </summary>
		public object ConvertBack(object value, Type targetTypes, object parameter, global::System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
