/*
 * Picks an image resource path for a WPF binding. The bound value counts as 1 when it is true, the
 * int 1, or an enum whose value is 1, and then the value under resource key rDsrc_img_00059 is
 * returned. Every other value returns the value under rDsrc_img_00061. ConvertBack is not
 * supported.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace LorraRex.Converter
{
    ////------------------------------------------------------
    //// 本人確認アイコン
    ////
    //// 0:なし　1:あり
    ////------------------------------------------------------
    public class OfficialIconConverter : IValueConverter
    {
        /// <summary>
        /// Convert
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // 本人確認アイコンパス　カラー
            string mImgPath = Application.Current.Resources["rDsrc_img_00061"].ToString();

            try
            {
                // The value -1 stands for a value that is neither bool, int nor enum, so such
                // values fall through to the default path.
                int ivalue = -1;

                //-1:処理なし
                if (value is bool)
                {
                    ivalue = (bool)value ? 1 : 0;
                }
                else if (value is int || value is Enum)
                {
                    // Unboxing an enum straight to int only works for enums with an int underlying
                    // type; other enums throw, and the catch returns the default path.
                    ivalue = (int)value;
                }

                //あり
                if (ivalue == 1)
                {
                    mImgPath = Application.Current.Resources["rDsrc_img_00059"].ToString();
                }
            }
            catch (Exception)
            {
                return mImgPath;
            }

            return mImgPath;
        }

        /// <summary>
        /// ConvertBack
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

}
