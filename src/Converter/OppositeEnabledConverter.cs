/*
 * Two WPF converters that invert a condition for an enabled-style bool binding. The single-value
 * converter negates a bool. The multi-value converter compares each bound value, in order, with
 * the matching '|'-separated entry of the converter parameter. It returns true at the first value
 * that differs and false when all of them match. Any cast, parse or index failure also yields
 * false.
 */
using System;
using System.Windows.Data;
using System.Globalization;


namespace LorraRex.Converter
{
    ////------------------------------------------------------
    //// 反転(有効)
    ////------------------------------------------------------
    public class OppositeEnabledConverter : IValueConverter
    {
        /// <summary>
        /// Convert
        /// </summary>
        public object Convert(object values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // A null or non-bool value throws here, and the catch then returns false rather
                // than true.
                bool enabledValue = (bool)values;

                return !enabledValue;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// ConvertBack
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


    ////------------------------------------------------------
    //// 反転(有効)
    ////------------------------------------------------------
    public class OppositeEnableMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// Convert
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Entry i of the parameter is the expected value for values[i]; e.g. parameter
                // "True|0" with values {true, 1} matches at index 0 and differs at index 1, so the
                // result is true.
                string[] pm = parameter.ToString().Split('|');

                //true:有効判定、false:反転判定
                bool Ret = false;

                // Values of a type not tested below are skipped and never make the result true. A
                // value array longer than the parameter list throws once it reaches a missing
                // entry, and the catch yields false.
                for (int target = 0; target < values.Length; target++)
                {
                    //上から順番
                    if (values[target] is bool)
                    {
                        // Convert.ToBoolean accepts only "True" or "False" text, in any case; any
                        // other entry throws FormatException and turns the whole result into
                        // false.
                        if ((bool)values[target] != System.Convert.ToBoolean(pm[target]))
                        {
                            Ret = true;
                            break;
                        }
                    }
                    else if (values[target] is int)
                    {
                        if ((int)values[target] != int.Parse(pm[target]))
                        {
                            Ret = true;
                            break;
                        }
                    }
                    else if (values[target] is string)
                    {
                        if (((string)values[target]) != pm[target])
                        {
                            Ret = true;
                            break;
                        }
                    }
                    else if (values[target] is System.Windows.Visibility)
                    {
                        // Visibility is compared by its enum name, so the matching parameter entry
                        // must read e.g. "Collapsed".
                        if (values[target].ToString() != pm[target].ToString())
                        {
                            Ret = true;
                            break;
                        }
                    }
                    else if (values[target] == null)
                    {
                        // Split never produces null entries, so a null value always counts as a
                        // mismatch.
                        if (pm[target] != null)
                        {
                            Ret = true;
                            break;
                        }
                    }
                    else if (values[target] == System.Windows.DependencyProperty.UnsetValue)
                    {
                        // An unresolved binding counts as a mismatch, whatever its parameter entry
                        // says.
                        Ret = true;
                        break;
                    }
                }

                return Ret;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// ConvertBack
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }


    }
}
