/*
 * Decides whether a delete control is visible from seven multi-bound values: a deleted flag, a
 * count, a state code, a type code, a creation time in milliseconds, a changed flag and an initial
 * type code. Unless the initial type is 4, a change-and-age rule may hide the control first. After
 * that, a deleted item, a count of zero or less, or a state below 11 hides it. Any cast or index
 * failure also yields Hidden.
 */
using System;
using System.Windows;
using System.Windows.Data;
using LorraRex.Util;

namespace LorraRex.Converter;

public class ReadToDeleteVisibilityConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        try
        {
            // Values must arrive in this order and as exactly these boxed types. Fewer than seven
            // elements or an UnsetValue makes a cast or index throw, and the catch returns Hidden.
            var deleted = (bool)values[0];
            var times = (long)values[1];
            var state = (int)values[2];
            var type = (int)values[3];
            var createdAt = (long)values[4];
            var changed = (bool)values[5];
            var initialType = (int)values[6];

            if (initialType != 4)
            {
                bool hide;

                if (changed)
                {
                    hide = true;
                }
                else
                {
                    switch (type)
                    {
                        case 0:
                        case 2:
                        case 6:
                        case 8:
                        case 33:
                        case 34:
                        case 700:
                        case 701:
                        case 702:
                            // Hides unless the item is under five minutes old or its state is at
                            // least 11, and state 404 hides regardless. For example, created ten
                            // minutes ago with state 5, neither condition holds, so hide is true.
                            // With state 11, hide is false.
                            hide = !(TimeUtil.GetCurrentMilliseconds() - createdAt < 5 * 60 * 1000 || state >= 11) ||
                                   state == 404;
                            break;
                        default:
                            // Other type codes are not hidden by this rule, only by the checks
                            // below.
                            hide = false;
                            break;
                    }
                }

                if (hide) return Visibility.Hidden;
            }

            if (deleted) return Visibility.Hidden;

            // This check applies to every initial type, including 4, so a state below 11 hides the
            // control even when the earlier rule did not.
            if (times <= 0 || state < 11) return Visibility.Hidden;

            return Visibility.Visible;
        }
        catch
        {
            return Visibility.Hidden;
        }
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
        System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
