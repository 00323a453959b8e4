/*
 * Gives the text color for a message's send status as a color string. Only SENDING_MESSAGE uses
 * the fontColor08 resource, turned into text with ToString. Every other status, any unknown value
 * and any failure gives "#707070".
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    class SendingColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // The unboxing cast needs a boxed int; a null, a string or a long throws, and the
                // catch returns the gray.
                int direction = (int)value;
                switch (direction)
                {
                    // If fontColor08 is absent, the resource indexer yields null, ToString throws,
                    // and the catch returns the gray instead.
                    case (int)DataStructures.SEND_MESSAGE_STATUS.SENDING_MESSAGE: return Application.Current.Resources["fontColor08"].ToString();
                    case (int)DataStructures.SEND_MESSAGE_STATUS.SEND_MESSAGE_SUCCESS: return "#707070";
                    case (int)DataStructures.SEND_MESSAGE_STATUS.SEND_MESSAGE_FAILED: return "#707070";
                    case (int)DataStructures.SEND_MESSAGE_STATUS.IMAGE_COMPRESS: return "#707070";
                    case (int)DataStructures.SEND_MESSAGE_STATUS.UPLOADING_IMAGE_TO_FTP: return "#707070";
                    case (int)DataStructures.SEND_MESSAGE_STATUS.UPLOAD_IMAGE_TO_FTP_SUCCESS: return "#707070";
                    case (int)DataStructures.SEND_MESSAGE_STATUS.UPLOAD_IMAGE_TO_FTP_FAILED: return "#707070";
                    case (int)DataStructures.SEND_MESSAGE_STATUS.GENERATING_FILE_MESSAGE: return "#707070";
                    case (int)DataStructures.SEND_MESSAGE_STATUS.SAVED_FILE_MESSAGE: return "#707070";
                    default: return "#707070";
                }
            }
            catch
            {
                return "#707070";
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
