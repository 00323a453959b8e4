/*
 * Two WPF converters that map bound data to Visibility. The single-value converter shows the
 * element only for an empty value (null, an empty string, or an int or long zero) and collapses it
 * for everything else. The multi-value converter compares each bound value in order with the
 * matching '|'-separated parameter entry. It returns Visible at the first mismatch, and Collapsed
 * when every value matches or when parsing, casting or indexing throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace LorraRex.Converter
{
    ////------------------------------------------------------
    //// 表示・非表示の反転
    ////------------------------------------------------------
    public class OppositeVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Convert
        /// </summary>
        public object Convert(object values, Type targetType, object parameter, CultureInfo culture)
        {
            // Collapsed is the default, so any type not tested below, such as a boxed short or a
            // non-empty string, hides the element.
            var ret = Visibility.Collapsed;

            try
            {
                //displayNameがから
                if (values == null)
                {
                    ret = Visibility.Visible;
                }
                else if (values is string && values.ToString() == "")
                {
                    ret = Visibility.Visible;
                }
                else if ((values is int) && ((int)values) == 0)
                {
                    // The int and long checks are separate because a boxed long fails the int test
                    // and the reverse; e.g. 0L reaches only the long branch.
                    ret = Visibility.Visible;
                }
                else if (values is long && (long)values == 0)
                {
                    ret = Visibility.Visible;
                }
            }
            catch
            {
            }

            return ret;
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
    //// 表示・非表示の反転
    ////------------------------------------------------------
    public class OppositeVisibilityMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// Convert
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Parameter "False|Visible" with values {false, Collapsed} matches at index 0 and
                // differs at index 1, so the result is Visible.
                string[] pm = parameter.ToString().Split('|');

                //false:表示、true:非表示
                var Ret = Visibility.Collapsed;

                // DependencyProperty.UnsetValue is not tested here, so an unresolved binding is
                // skipped instead of counted as a mismatch. A value array longer than the
                // parameter list throws at the first missing entry, and the catch returns
                // Collapsed.
                for (int target = 0; target < values.Length; target++)
                {
                    //上から順番
                    if (values[target] is bool)
                    {
                        if ((bool)values[target] != System.Convert.ToBoolean(pm[target]))
                        {
                            Ret = Visibility.Visible;
                            break;
                        }
                    }
                    else if (values[target] is int)
                    {
                        if ((int)values[target] != int.Parse(pm[target]))
                        {
                            Ret = Visibility.Visible;
                            break;
                        }
                    }
                    else if (values[target] is string)
                    {
                        if (((string)values[target]) != pm[target])
                        {
                            Ret = Visibility.Visible;
                            break;
                        }
                    }
                    else if (values[target] is Visibility)
                    {
                        if (values[target].ToString() != pm[target].ToString())
                        {
                            Ret = Visibility.Visible;
                            break;
                        }
                    }
                    else if (values[target] == null)
                    {
                        // Split never produces null entries, so a null value always makes the
                        // result Visible.
                        if (pm[target] != null)
                        {
                            Ret = Visibility.Visible;
                            break;
                        }
                    }
                }

                return Ret;
            }
            catch (Exception)
            {
                //デフォルト反転非表示
                return Visibility.Collapsed;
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
