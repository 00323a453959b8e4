/*
 * Shows an element only for the group creator position: an int equal to
 * ConstantUtil.GROUP_CREATOR_POS gives Visible, and any other number, null or non-int value gives
 * Collapsed.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    internal class CreatorPositionVisibilityConverter : IValueConverter
    {
		public object Convert(object value, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
		{
			try
			{
				int position = (int)value;
				bool isCreator = position == LorraRex.Util.ConstantUtil.GROUP_CREATOR_POS;
				if (isCreator)
				{
					return Visibility.Visible;
				}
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
