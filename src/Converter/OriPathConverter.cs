/*
 * Chooses a placeholder image path from a server file path and an HTTP status code bound together.
 * A 404 status gives the resource under rDsrc_img_00002. Any other status gives rDsrc_img_00005
 * for a non-empty path and rDsrc_img_00002 for an empty one.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;
using LorraRex.Data;


namespace LorraRex.Converter
{
    ////------------------------------------------------------
    //// 画像取得
    ////------------------------------------------------------
    internal class OriPathConverter : IMultiValueConverter
    {
        /// <summary>
        /// Convert
        /// </summary>
        /// <param name="values"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Stays empty if a cast or resource lookup throws, so the binding then receives an
            // empty string.
            string ret = "";

            try
            {
                // A null path passes this cast and, being unequal to "", selects rDsrc_img_00005
                // unless the status is 404.
                string serverFilePath = (string)values[0];
                // values[1] must be a boxed int; a null or any other numeric type throws here, and
                // the empty string is returned.
                int http_status_code = (int)values[1];

                //404エラー
                if (http_status_code == 404)
                {
                    //パブリック画像
                    ret = Application.Current.Resources["rDsrc_img_00002"].ToString();
                }
                else
                {
                    //画像ダウンロード中
                    if (serverFilePath != "")
                    {
                        //エラー画像
                        ret = Application.Current.Resources["rDsrc_img_00005"].ToString();
                    }
                    else
                    {
                        //パブリック画像
                        ret = Application.Current.Resources["rDsrc_img_00002"].ToString();
                    }
                }
            }
            catch
            {
                return ret;
            }

            return ret;
        }


        /// <summary>
        /// ConvertBack
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetTypes"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
