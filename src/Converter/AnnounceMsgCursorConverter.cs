/*
 * Picks the mouse cursor for an announcement message from its int type: the three types listed in
 * Convert get a hand cursor, and all other ints and any value that is not a boxed int get the
 * arrow.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Windows.Input;

namespace LorraRex.Converter
{
	public class AnnounceMsgCursorConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
		{
			try
			{
				int msgType = (int)value;
				bool isClickable = msgType == 712 || msgType == 714 || msgType == 715;
				if (isClickable)
				{
					return Cursors.Hand;
				}
			}
			catch
			{
			}
			return Cursors.Arrow;
		}

		public object ConvertBack(object value, Type targetTypes, object parameter, global::System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
