/*
 * Turns a thumbnail path, a user id and a table path into a BitmapImage for a search result,
 * sharing one image cache keyed by path string through DataManager.GetInstance().GetImage and
 * AddImage. A web path is served from the cache or, depending on the table path's first character,
 * mapped to the dummyThumbImg resource. A local file is decoded from disk and cached. Anything
 * else falls to ImageUtil.getPhotoL. When any step throws, the outer catch returns a cached
 * pack-URI dummy image, or null when even that fails.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using LorraRex.Data;
using LorraRex.Util;

namespace LorraRex.Converter
{
    public class SearchThumbPathConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // All three inputs are read with as, so a value of another type becomes null
                // rather than throwing.
                string thumbPath = values[0] as string;
                string userId = values[1] as string;
                string userTablePath = values[2] as string;
                if (thumbPath != null && thumbPath.StartsWith("http"))
                {
                    BitmapImage bitmap = DataManager.GetInstance().GetImage(thumbPath);
                    if (bitmap != null)
                    {
                        return bitmap;
                    }
                    else if (userTablePath != null && userTablePath.StartsWith("С"))
                    {
                        // An uncached web path reaches this point only when the table path starts
                        // with the character checked here. The placeholder is cached under the web
                        // path, so later calls for that path return it from the cache instead of
                        // building it again.
                        bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(Application.Current.Resources["dummyThumbImg"].ToString());
                        bitmap.EndInit();
                        DataManager.GetInstance().AddImage(thumbPath, bitmap);
                        return bitmap;
                    }
                }                
                // An uncached web path whose table path lacks that prefix also arrives here and
                // takes the else branch. File.Exists is false for a web address, so it ends in
                // ImageUtil.getPhotoL.
                if(userTablePath != null && userTablePath.StartsWith("С"))
                {
                    if (thumbPath.StartsWith("http"))
                    {
                        BitmapImage bitmap = DataManager.GetInstance().GetImage(thumbPath);
                        if (bitmap != null)
                        {
                            return bitmap;
                        }
                        else
                        {
                            bitmap = new BitmapImage();
                            bitmap.BeginInit();
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            bitmap.UriSource = new Uri(Application.Current.Resources["dummyThumbImg"].ToString());
                            bitmap.EndInit();
                            DataManager.GetInstance().AddImage(thumbPath, bitmap);
                            return bitmap;
                        }
                    }
                    else
                    {
                        BitmapImage bitmap = DataManager.GetInstance().GetImage(thumbPath);
                        if (bitmap != null)
                        {
                            return bitmap;
                        }
                        else
                        {
                            bitmap = new BitmapImage();
                            bitmap.BeginInit();
                            // UriKind.Absolute makes a relative path throw UriFormatException,
                            // which the outer catch turns into the dummy image.
                            bitmap.UriSource = new Uri(thumbPath, UriKind.Absolute);
                            bitmap.EndInit();
                            DataManager.GetInstance().AddImage(thumbPath, bitmap);
                            return bitmap;
                        }
                    }
                    
                }
                else
                {
                    // File.Exists returns false for null, missing or inaccessible paths, and all
                    // of those go to ImageUtil.getPhotoL.
                    if (thumbPath != null && File.Exists(thumbPath))
                    {
                        BitmapImage bitmap = DataManager.GetInstance().GetImage(thumbPath);
                        if (bitmap != null)
                        {
                            return bitmap;
                        }
                        bitmap = new BitmapImage();
                        try
                        {
                            using (FileStream stream = File.OpenRead(thumbPath))
                            {
                                bitmap.BeginInit();
                                bitmap.StreamSource = stream;
                                // OnLoad makes EndInit read the whole stream at once; without it
                                // the bitmap would try to read after the using block has closed
                                // the stream.
                                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                bitmap.EndInit();
                            }
                            // A bitmap is cached here only after it has decoded without an
                            // exception.
                            DataManager.GetInstance().AddImage(thumbPath, bitmap);
                        }
                        catch (Exception)
                        {
                            // A file that fails to open or decode is deleted, so the next
                            // conversion for this path finds no file and goes straight to
                            // ImageUtil.getPhotoL.
                            DeleteFile(thumbPath);
                            return ImageUtil.getPhotoL(userId, userTablePath);
                        }           
                        
                        return bitmap;
                    }
                    else
                    {
                        return ImageUtil.getPhotoL(userId, userTablePath);                       
                    }
                }
                
            }
            catch
            {
                try
                {
                    // The dummy is cached under this relative path, and the pack URI built from it
                    // addresses an application resource.
                    string img = "/resource/images/dummy.png";
                    BitmapImage bitmap = DataManager.GetInstance().GetImage(img);
                    if (bitmap != null)
                    {
                        return bitmap;
                    }
                    bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri("pack://application:,,," + img);
                    bitmap.EndInit();
                    DataManager.GetInstance().AddImage(img, bitmap);
                    return bitmap;
                }
                catch
                {
                    // Returning null leaves the bound image empty instead of letting the exception
                    // reach the binding.
                    return null;
                }
            }
        }

        private void DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only the source-to-target direction is supported; any write-back through this converter
        /// throws.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
