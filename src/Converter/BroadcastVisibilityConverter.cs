/*
 * Holds two multi-value converters that reduce several bound values to one Visibility.
 * BroadcastVisibilityConverter shows its element only for one value type when two flags are both
 * off; BtnPanelVisibilityConverter shows its panel only when one flag is set and the other is not.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    public class BroadcastVisibilityConverter : IMultiValueConverter
    {
		public object Convert(object[] values, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
		{
			try
			{
				// All six values must unbox to exactly the types read here, even those not used in
				// the decision; a wrong type or fewer than six values throws and yields Hidden,
				// which keeps layout space unlike Collapsed.
				int value0 = (int)values[0];
				int value1 = (int)values[1];
				long value2 = (long)values[2];
				bool value3 = (bool)values[3];
				int value4 = (int)values[4];
				bool value5 = (bool)values[5];
				Visibility result = Visibility.Hidden;
				// Example: values[4] = 4 with values[3] and values[5] both false gives Visible;
				// any other values[4] stays Hidden.
				bool isTypeFour = value4 == 4;
				if (isTypeFour)
				{
					bool shouldHide = value3 || value5;
					if (shouldHide)
					{
						result = Visibility.Hidden;
					}
					else
					{
						result = Visibility.Visible;
					}
				}
				return result;
			}
			catch (Exception)
			{
			}
			return Visibility.Hidden;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, global::System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	public class BtnPanelVisibilityConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
		{
			try
			{
				// A non-bool or missing value throws and gives Collapsed.
				bool flag = (bool)values[0];
				bool flag2 = (bool)values[1];
				Visibility result = Visibility.Collapsed;
				bool flag3 = flag && !flag2;
				if (flag3)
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
