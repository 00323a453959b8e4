/*
 * Applies simple arithmetic to a bound number using a parameter of the form
 * operator|operand|fallback and returns a double.
 */
using System;
using System.Windows.Data;

namespace LorraRex.Converter
{
	internal class CalculatorConverter : IValueConverter
	{

		public object Convert(object value, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
		{
			double result = 0.0;
			try
			{
				double number = double.Parse(value.ToString());
				// Example: value 10 with "*|0.5" gives 5; an operator other than -, + or * leaves
				// 0.
				string[] array = parameter.ToString().Split('|', StringSplitOptions.None);
				try
				{
					string operatorText = array[0];
					string op = operatorText;
					if (!(op == "-"))
					{
						if (!(op == "+"))
						{
							if (op == "*")
							{
								result = number * double.Parse(array[1]);
							}
						}
						else
						{
							result = number + double.Parse(array[1]);
						}
					}
					else
					{
						result = number - double.Parse(array[1]);
					}
				}
				catch
				{
					// If the operand is missing or unparseable, a third part such as "-|x|8"
					// supplies the result 8; TryParse sets 0 when the fallback also fails.
					bool hasFallback = array.Length == 3;
					if (hasFallback)
					{
						double.TryParse(array[2], out result);
					}
				}
			}
			catch
			{
			}
			// An unparseable value or a null parameter ends here with 0.
			return result;
		}

		public object ConvertBack(object value, Type targetTypes, object parameter, global::System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
