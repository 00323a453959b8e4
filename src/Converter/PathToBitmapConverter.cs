/*
 * Turns a bound path string into a BitmapImage, using the DataManager image cache keyed by that
 * string. An existing local file is decoded from a file stream, and a string starting with "http"
 * is loaded from its URI. Anything else gets a fallback image from a pack resource. Each branch
 * asks the cache first and stores a freshly built image, so later bindings to the same key reuse
 * one bitmap. On failure the converter returns a string instead of an image: the rDsrc_img_00017
 * resource, or the URL itself in the http branch.
 */
using System;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Globalization;
using LorraRex.Data;
using System.Windows;

namespace LorraRex.Converter
{
    ////------------------------------------------------------
    //// パス→イメージ
    ////------------------------------------------------------
    public class PathToBitmapConverter : IValueConverter
    {
        /// <summary>
        /// Convert
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-string value becomes null here and ends in the last branch.
            var url = value as string;

            // ローカルファイルの場合
            if (url != null && File.Exists(url))
            {
                //登録画像あり
                BitmapImage BitmapImageOut = DataManager.GetInstance().GetImage(url);
                if (BitmapImageOut != null)
                {
                    return BitmapImageOut;
                }
                else
                {

                    var BitmapImage = new BitmapImage();
                    try
                    {
                        // The stream is closed when this using block ends, so the pixels must be
                        // decoded first; the OnLoad cache option makes EndInit read the whole
                        // stream at once.
                        using (var fs = File.OpenRead(url))
                        { // urlがBitmapのローカルファイルを示しているとき
                            BitmapImage.BeginInit();
                            BitmapImage.StreamSource = fs;
                            BitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                            BitmapImage.EndInit();
                        }
                        // Only an image that was decoded without throwing goes into the cache.
                        DataManager.GetInstance().AddImage(url, BitmapImage);
                    }
                    catch
                    {
                        // A local file that cannot be opened or decoded is deleted. If the delete
                        // succeeds, the next bind of the same path fails File.Exists and gets the
                        // fallback branch instead.
                        DeleteFile(url);
                        return (string)Application.Current.Resources["rDsrc_img_00017"];
                    }

                    return BitmapImage;
                }
            }
            // HTTPサーバのファイルの場合
            else if (url != null && url.Length>4 && url.Substring(0,4)=="http")
            {
                //登録画像あり
                BitmapImage BitmapImageOut = DataManager.GetInstance().GetImage(url);

                // The branch test is a case-sensitive prefix check on "http", so https addresses
                // also qualify; a string of exactly four characters fails the length test.
                if (BitmapImageOut != null)
                {
                    return BitmapImageOut;
                }
                else
                {
                    var BitmapImage = new BitmapImage();
                    try
                    {
                        BitmapImage.BeginInit();
                        BitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        BitmapImage.UriSource = new Uri(url);
                        BitmapImage.EndInit();

                        DataManager.GetInstance().AddImage(url, BitmapImage);

                        return BitmapImage;
                    }
                    catch
                    {
                        // An invalid address throws from new Uri and ends here; the raw URL string
                        // is then handed back to the binding target.
                        return url;
                    }
                }
            }
            else
            {
                //エラー画像
                BitmapImage BitmapImageOut = DataManager.GetInstance().GetImage((string)Application.Current.Resources["rDsrc_img_00017"]);
                // Null, empty, non-file and non-http strings all come to this branch.
                if (BitmapImageOut != null)
                {
                    return BitmapImageOut;
                }
                else
                {
                    var BitmapImage = new BitmapImage();
                    try
                    {
                        BitmapImage.BeginInit();
                        BitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        BitmapImage.UriSource = new Uri("pack://application:,,,/LorraRex;component/Resources/Images/img_00110.png");
                        BitmapImage.EndInit();

                        DataManager.GetInstance().AddImage(url, BitmapImage);

                        return BitmapImage;
                    }
                    catch
                    {
                        return (string)Application.Current.Resources["rDsrc_img_00017"];
                    }
                }
            }
        }

        /// <summary>
        /// ファイル削除
        /// </summary>
        /// <param name="path"></param>
        private void DeleteFile(string path)
        {
            // Errors from the delete, such as a locked file, are swallowed so that the caller
            // still returns its fallback.
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// ConvertBack
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetTypes"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
}
