/*
 * Turns a long time value into local date text. CommonUtil.GetTimeSpan maps the value to an
 * offset, which is added to 1970-01-01 as UTC and then converted to the local time zone.
 */
using LorraRex.Util;
using System;
using System.Windows;
using System.Globalization;
using System.Windows.Data;

namespace LorraRex.Converter
{
	class TimeToTextConverter : IValueConverter
	{
		public object Convert(object value, Type targetType,
			object parameter, CultureInfo culture)
		{
			try
			{
				// The value must be a boxed long. Any other type, or any later failure, ends in
				// the catch and gives an empty string.
				long time = (long)value;
				TimeSpan span = CommonUtil.GetTimeSpan(time);
				DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(
					DateTime.SpecifyKind(new DateTime(1970, 1, 1).Add(span), DateTimeKind.Utc), TimeZoneInfo.Local);

				if (parameter != null)
				{
					// "Date" puts a label from the application resources before the date,
					// "DateTime" adds hours and minutes, and any other parameter gives the date
					// alone.
					switch (parameter as string)
					{
						case "Date":
							return (Application.Current.Resources["LblChatDateEmp"]).ToString() + " " + localTime.ToString("yyyy.MM.dd");
						case "DateTime":
							return localTime.ToString("yyyy.MM.dd HH:mm");
						default:
							return localTime.ToString("yyyy.MM.dd");
					}
				}
				else
				{
					return localTime.ToString("yyyy.MM.dd");
				}
			}
			catch
			{
				return "";
			}
		}

		public object ConvertBack(object value, Type targetTypes,
			object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
