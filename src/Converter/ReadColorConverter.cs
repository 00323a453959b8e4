/*
 * Maps a boxed integer view kind, matched against ReadTimelineReactionPopupSub.ViewType values, to
 * a color for a one-way WPF binding. Only USER looks its color up in the application resource
 * dictionary. Every other value, the default case and any exception all yield
 * Properties.Resources.LoungeBlue.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    class ReadColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Unboxing throws for null or for a boxed non-int such as a long, and the catch
                // then returns LoungeBlue.
                int view = (int) value;

                switch (view)
                {
                    case (int) ReadTimelineReactionPopupSub.ViewType.USER:
                        // The resource key is the string in Properties.Resources.LoungeQuote. If
                        // no resource has that key, the indexer yields null, ToString throws, and
                        // the catch returns LoungeBlue.
                        return Application.Current.Resources[Properties.Resources.LoungeQuote].ToString();
                    case (int) ReadTimelineReactionPopupSub.ViewType.HEART:
                        return Properties.Resources.LoungeBlue;
                    case (int) ReadTimelineReactionPopupSub.ViewType.EYES:
                        return Properties.Resources.LoungeBlue;
                    case (int) ReadTimelineReactionPopupSub.ViewType.LIKE:
                        return Properties.Resources.LoungeBlue;
                    case (int) ReadTimelineReactionPopupSub.ViewType.CHECK:
                        return Properties.Resources.LoungeBlue;
                    case (int) ReadTimelineReactionPopupSub.ViewType.NG:
                        return Properties.Resources.LoungeBlue;
                    case (int) ReadTimelineReactionPopupSub.ViewType.FLAG:
                        return Properties.Resources.LoungeBlue;
                    case (int) ReadTimelineReactionPopupSub.ViewType.PENCIL:
                        return Properties.Resources.LoungeBlue;
                    case (int) ReadTimelineReactionPopupSub.ViewType.TIP:
                        return Properties.Resources.LoungeBlue;
                    default:
                        return Properties.Resources.LoungeBlue;
                }
            }
            catch
            {
                return Properties.Resources.LoungeBlue;
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            // Writing a color back to a view kind is not supported, so only OneWay bindings can
            // use this converter.
            throw new NotSupportedException();
        }
    }
}
