/*
 * Shows an element when two bound values have equal string forms and the converter parameter
 * parses as true.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
	public class CompareTwoVisibilityMultiConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
		{
			try
			{
				Visibility result = Visibility.Collapsed;
				// Any count other than two, unequal values, a null parameter or one reading
				// "False" leaves Collapsed; a null value or a non-boolean parameter throws and
				// also gives Collapsed.
				bool hasTwoValues = values.Length == 2;
				if (hasTwoValues)
				{
					bool isEqual = values[0].ToString() == values[1].ToString();
					if (isEqual)
					{
						bool hasParameter = parameter != null;
						if (hasParameter)
						{
							result = (bool.Parse(parameter.ToString()) ? Visibility.Visible : Visibility.Collapsed);
						}
					}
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
