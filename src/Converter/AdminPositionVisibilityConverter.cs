/*
 * Shows an element only for the group admin position: an int equal to ConstantUtil.GROUP_ADMIN_POS
 * gives Visible, while any other number, a null or a non-int value falls through to Collapsed.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    class AdminPositionVisibilityConverter : IValueConverter
    {

		public object Convert(object value, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
		{
			try
			{
				int position = (int)value;
				bool isAdmin = position == LorraRex.Util.ConstantUtil.GROUP_ADMIN_POS;
				if (isAdmin)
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
