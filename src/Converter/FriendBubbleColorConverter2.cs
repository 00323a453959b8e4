/*
 * Turns a bound pair of values into the background brush of a message bubble: the first value is
 * an int colour number and the second a bool call flag. Call bubbles and any pair that can't be
 * read stay white. Otherwise Convert hands the number to GetColor, which maps 1 through 19 to
 * fixed pastel colours and everything else to white. ConvertBack is not supported and throws.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Windows.Data;
using System.Windows.Media;

namespace LorraRex.Converter
{
    class FriendBubbleColorConverter2 : IMultiValueConverter
    {
        /// <summary>
        /// Viewモデルでバインドされたデータから値を生成
        /// </summary>
        /// <param name="value">バインドされたデータ 配列</param>
        /// <param name="targetType">バインドのターゲット プロパティ（RGB値）</param>
        /// <param name="parameter">コンバーターに渡すパラメーター</param>
        /// <param name="culture">culture 変数として使うカルチャー情報</param>
        /// <returns>Viewにバインドする値</returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // White is the fallback kept when a cast fails, when the call flag is true, or when
            // the number has no colour.
            Color messageColor = Color.FromRgb(255, 255, 255);
            try
            {
                // Both casts are unboxings, so values[0] must be a boxed int and values[1] a boxed
                // bool; a long, a string, DependencyProperty.UnsetValue or a too-short array
                // throws, the exception is swallowed below, and the result stays white.
                int messageColorNo = (int)values[0];
                bool isCall = (bool)values[1];
                // When the call flag is true the colour number is ignored, e.g. (3, true) gives
                // white rather than the Magenta that (3, false) gives.
                if (isCall == false)
                {
                    messageColor = GetColor(messageColorNo);
                }
            }
            catch { }

            // A new brush is created on every call rather than shared between calls.
            return new System.Windows.Media.SolidColorBrush(messageColor);
        }
        /// <summary>
        /// Maps a colour number to an RGB value; 0, negative numbers and anything above 19 reach
        /// the default and give white, the same as an unset colour.
        /// </summary>
        private Color GetColor(int msgBubbleColor)
       {
            switch (msgBubbleColor)
            {
                case 1:
                    //Flamingo
                    return Color.FromRgb(255, 153, 180);
                case 2:
                    //Red
                    return Color.FromRgb(255, 196, 196);
                case 3:
                    //Magenta
                    return Color.FromRgb(255, 189, 251);
                case 4:
                    //CottonCandy
                    return Color.FromRgb(255, 218, 248);
                case 5:
                    //Orange
                    return Color.FromRgb(255, 224, 171);
                case 6:
                    //Banana
                    return Color.FromRgb(251, 252, 139);
                case 7:
                    //Yellow
                    return Color.FromRgb(255, 245, 118);
                case 8:
                    //Lemon
                    return Color.FromRgb(222, 252, 139);
                case 9:
                    //Lime
                    return Color.FromRgb(192, 255, 171);
                case 10:
                    //Basil
                    return Color.FromRgb(168, 242, 198);
                case 11:
                    //Sage
                    return Color.FromRgb(152, 221, 158);
                case 12:
                    //Peacock
                    return Color.FromRgb(203, 240, 248);
                case 13:
                    //Cyan
                    return Color.FromRgb(203, 221, 248);
                case 14:
                    //Azure
                    return Color.FromRgb(194, 206, 255);
                case 15:
                    //Rave
                    return Color.FromRgb(187, 199, 227);
                case 16:
                    //Lavender
                    return Color.FromRgb(231, 204, 255);
                case 17:
                    //Purple
                    return Color.FromRgb(205, 177, 255);
                case 18:
                    //Grape
                    return Color.FromRgb(239, 206, 169);
                case 19:
                    //Grey
                    return Color.FromRgb(208, 208, 208);
                default:
                    //白
                    return Color.FromRgb(255, 255, 255);
            };


        }

        /// <summary>
        /// Viewからの値をViewModelに戻す
        /// </summary>
        /// <param name="value">Viewデータ 配列</param>
        /// <param name="targetType">バインドのターゲット プロパティ（RGB値）</param>
        /// <param name="parameter">コンバーターに渡すパラメーター</param>
        /// <param name="culture">culture 変数として使うカルチャー情報</param>
        /// <returns>Viewにバインドする値</returns>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // The binding is one-way only, so a TwoWay binding would reach this exception.
            throw new NotImplementedException();
        }
    }
}
