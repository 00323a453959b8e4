/*
 * Chooses a group icon string from the application resources: a bound value of exactly int 1
 * selects group_01 when a converter parameter is given and group_00 when it is not, and any other
 * value selects group_10.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.Converter
{
    class GroupIconConverter : IValueConverter
    {
        /// <summary>
        /// Viewモデルでバインドされたデータから値を生成
        /// </summary>
        /// <param name="value">バインドされたデータ</param>
        /// <param name="targetType">バインドのターゲット プロパティ</param>
        /// <param name="parameter">コンバーターに渡すパラメーター</param>
        /// <param name="culture">culture 変数として使うカルチャー情報</param>
        /// <returns>Viewにバインドする値</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // -1 marks that no parameter was given; int.TryParse overwrites it even when parsing
            // fails, setting it to 0, so a non-numeric parameter such as "abc" still counts as
            // given and leads to group_01.
            int gType = -1;
            try
            {
                if (parameter != null) {
                    int.TryParse(parameter.ToString(), out gType);
                }
                // The is-int test keeps a boxed long 1 or a string "1" from matching; those fall
                // through to group_10.
                if (value != null && value is int && (int)value == 1)
                {
                    if (gType != -1)
                    {
                        return Application.Current.Resources["group_01"].ToString();
                    }
                    else
                    {
                        return Application.Current.Resources["group_00"].ToString();
                    }
                }
            }
            catch (Exception)
            {
            }
            // This lookup sits outside the try, so an exception thrown here is not swallowed.
            return Application.Current.Resources["group_10"].ToString();
        }

        /// <summary>
        /// Viewからの値をViewModelに戻す
        /// </summary>
        /// <param name="value">Viewデータ</param>
        /// <param name="targetType">バインドのターゲット プロパティ</param>
        /// <param name="parameter">コンバーターに渡すパラメーター</param>
        /// <param name="culture">culture 変数として使うカルチャー情報</param>
        /// <returns>Viewにバインドする値</returns>
        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
