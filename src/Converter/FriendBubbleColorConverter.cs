using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace LorraRex.Converter
{
    class FriendBubbleColorConverter : IValueConverter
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
            bool isRead = false;
            try
            {
                isRead = (bool)value;
            }
            catch (Exception)
            {

            }

            return isRead ? new SolidColorBrush(Color.FromRgb(255, 255, 255)) : new SolidColorBrush(Color.FromRgb(255, 255, 255)); // isReadならtrue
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
