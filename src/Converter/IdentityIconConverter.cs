/*
 * Maps an identity level to the name of an image resource rather than to the image itself: level 0
 * gives accountsHighPng, levels 1 and 2 both give accountsLainPng, and anything else gives an
 * empty string. ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LorraRex.Converter
{
    public class IdentityIconConverter : IValueConverter
    {

        /// <summary>
        /// Viewモデルでバインドされたデータから値を生成
        /// </summary>
        /// <param name="value">バインドされたデータ</param>
        /// <param name="targetType">バインドのターゲット プロパティ（RGB値）</param>
        /// <param name="parameter">コンバーターに渡すパラメーター</param>
        /// <param name="culture">culture 変数として使うカルチャー情報</param>
        /// <returns>Viewにバインドする値</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The empty string is what the view receives for levels outside 0–2 and for values
            // that are not a boxed int, such as null or a long, whose cast throws and is
            // swallowed.
            string resName = "";
            try
            {
                var nIdentitleveL = (int)value;
                switch (nIdentitleveL)
                {
                    case 0:
                        resName = "accountsHighPng";
                        break;
                    case 1:
                        resName = "accountsLainPng";
                        break;
                    case 2:
                        resName = "accountsLainPng";
                        break;
                }
            }
            catch (Exception)
            {

            }
            // The 0–2 range here matches the range that IdentityIconVisibilityConverter treats as
            // visible.
            return resName;
        }

        /// <summary>
        /// Viewからの値をViewModelに戻す
        /// </summary>
        /// <param name="value">Viewデータ</param>
        /// <param name="targetType">バインドのターゲット プロパティ（RGB値）</param>
        /// <param name="parameter">コンバーターに渡すパラメーター</param>
        /// <param name="culture">culture 変数として使うカルチャー情報</param>
        /// <returns>Viewにバインドする値</returns>
        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
