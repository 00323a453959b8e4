/*
 * Picks one of several bound values for a chat row from its row type and its position within a
 * message group. values[1] is the row type and values[0] is the order. values[2] to values[9] are
 * the choices for each named order, values[12] is the choice for date, plus-send and schedule
 * rows, and values[13] is the fallback.
 */
using LorraRex.Data;
using System;
using System.Globalization;
using System.Windows.Data;

namespace LorraRex.Converter
{
    public class SelectedMsgOrderMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Parsing ToString lets the row type arrive either as a number or as numeric text.
                // Null or non-numeric input throws and ends in values[13].
                Int32 rowType = Int32.Parse(values[1].ToString());
                if (rowType == (int)DatabaseIndex.ROW_TYPE.PLUS_SEND_ROW || rowType == (int)DatabaseIndex.ROW_TYPE.ROW_DATE || rowType == (int)DatabaseIndex.ROW_TYPE.ME_SCHEDULE || rowType == (int)DatabaseIndex.ROW_TYPE.YOU_SCHEDULE)
                {
                    return values[12];
                }

                Int32 rowOrder = values[0] == null ? -1 : (Int32)values[0];
                if (rowOrder > -1)
                {
                    switch (rowOrder)
                    {
                        case (int)DatabaseIndex.MESSAGE_ROW_ORDER.ONLY_ONE: return values[2];
                        case (int)DatabaseIndex.MESSAGE_ROW_ORDER.FIRST: return values[3];
                        case (int)DatabaseIndex.MESSAGE_ROW_ORDER.LAST: return values[4];
                        case (int)DatabaseIndex.MESSAGE_ROW_ORDER.MIDDLE: return values[5];
                        case (int)DatabaseIndex.MESSAGE_ROW_ORDER.REPLY_ONLY_ONE: return values[6];
                        case (int)DatabaseIndex.MESSAGE_ROW_ORDER.REPLY_FIRST: return values[7];
                        case (int)DatabaseIndex.MESSAGE_ROW_ORDER.REPLY_LAST: return values[8];
                        case (int)DatabaseIndex.MESSAGE_ROW_ORDER.REPLY_MIDDLE: return values[9];
                        // An order not named above but below 10 picks values[order + 2], so 8
                        // would pick values[10]. An order of 10 or more picks values[13].
                        default: return rowOrder < 10 ? values[rowOrder + 2] : values[13];
                    }
                }
                else
                {
                    return values[13];
                }
            }
            catch
            {
                return values[13];
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
