/*
 * Two WPF converters turn image references into image sources and reuse bitmaps through the image
 * cache exposed by DataManager.GetInstance(). ThumbBmpConveter passes bitmaps through, then looks
 * a path up in that cache and then in a second bitmap store, and falls back to the path itself.
 * ThumbPathConverter tests a profile reference in a fixed order: packaged /steps/res resources,
 * sizes starting with "S", the packaged file icon, files on disk, and finally a thumbnail from
 * DataManager.GetThumb. Each bitmap it loads is added to the cache under its reference, and
 * failures fall back to a default profile image or the file icon.
 */
using LorraRex.Data;
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace LorraRex.Converter
{
	internal class ThumbBmpConveter : IValueConverter
	{
		public object Convert(object value, Type targetType,
			object parameter, CultureInfo culture)
		{
			try
			{
				if (value is BitmapSource)
				{
					return value as BitmapSource;
				}

				string path = value as string;
				if (path == string.Empty)
				{
					return path;
				}

				BitmapImage img = DataManager.GetInstance().GetImage(path);
				if (img != null)
				{
					return img;
				}

				BitmapSource bmp = DataManager.GetInstance().GetBmp(path);
				if (bmp != null)
				{
					return bmp;
				}

				// When neither store holds the path, the path string itself is the result.
				return path;
			}
			catch
			{
				// Any exception, including one from the DataManager lookups, yields an empty
				// string.
				return "";
			}
		}

		public object ConvertBack(object value, Type targetTypes,
			object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

    /// <summary>
    /// Expects, in order, a profile reference, a thumbnail key, a size, an optional "Y"/"N"
    /// user-cache flag and an optional name width.
    /// </summary>
    public class ThumbPathConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType,
           object parameter, CultureInfo culture)
        {
            try
            {
                BitmapImage img;
                string profileUrl = values[0] as string;
                string key = values[1] as string;
                string size = values[2].ToString();
                // A missing fourth value counts as "N". A non-string one becomes null through as,
                // and the check below also turns that into "N".
                string isUserCache = values.Length < 4 ? "N" : values[3] as string;
                // The fifth value is parsed as text with the current culture; without it the width
                // defaults to 11.
                float nameWidth = values.Length < 5 ? 11 : float.Parse(values[4].ToString());
                if (isUserCache == null)
                {
                    isUserCache = "N";
                }

                // for gif chat
                if (profileUrl != null && profileUrl.StartsWith("/steps/res"))
                {
                    // This branch runs before the size test, so a /steps/res reference is served
                    // here for every size.
                    img = DataManager.GetInstance().GetImage(profileUrl);
                    if (img != null)
                    {
                        return img;
                    }

                    img = new BitmapImage();
                    // A load failure is swallowed here, and img is returned without being added to
                    // the cache.
                    try
                    {
                        img.BeginInit();
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        // The reference is appended to the application pack base, so it must be a
                        // path rooted in the application's resources.
                        img.UriSource = new Uri("pack://application:,,," + profileUrl);
                        img.EndInit();
                        DataManager.GetInstance().AddImage(profileUrl, img);
                    }
                    catch (Exception ex)
                    {
                    }

                    return img;
                }

                // A size starting with "S" is handled before the file icon and disk checks. In
                // that case a local path is loaded through an absolute URI rather than a file
                // stream.
                if (size != null && size.StartsWith("S"))
                {
                    if (profileUrl.StartsWith("/steps/res"))
                    {
                        img = DataManager.GetInstance().GetImage(profileUrl);
                        if (img != null)
                        {
                            return img;
                        }

                        img = new BitmapImage();
                        try
                        {
                            img.BeginInit();
                            img.CacheOption = BitmapCacheOption.OnLoad;
                            img.UriSource = new Uri(Application.Current.Resources["ProfileTwoEmp"].ToString());
                            img.EndInit();
                            DataManager.GetInstance().AddImage(profileUrl, img);
                        }
                        catch (Exception ex)
                        {
                            return getOfficialThumb();
                        }

                        return img;
                    }
                    else
                    {
                        img = DataManager.GetInstance().GetImage(profileUrl);
                        if (img != null)
                        {
                            return img;
                        }

                        img = new BitmapImage();
                        try
                        {
                            img.BeginInit();
                            // No cache option is set, so WPF's default caching applies to this
                            // image.
                            img.UriSource = new Uri(profileUrl, UriKind.Absolute);
                            img.EndInit();
                            DataManager.GetInstance().AddImage(profileUrl, img);
                        }
                        catch (Exception ex)
                        {
                            return getOfficialThumb();
                        }

                        return img;
                    }
                }
                else if (profileUrl != null && profileUrl.Equals("/res/profile/file_icon.png"))
                {
                    img = DataManager.GetInstance().GetImage(profileUrl);
                    if (img != null)
                    {
                        return img;
                    }

                    img = new BitmapImage();
                    try
                    {
                        img.BeginInit();
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        img.UriSource = new Uri("pack://application:,,," + profileUrl);
                        img.EndInit();
                        DataManager.GetInstance().AddImage(profileUrl, img);
                    }
                    catch (Exception ex)
                    {
                        return getOfficialThumb();
                    }

                    return img;
                }

                else if (profileUrl != null && File.Exists(profileUrl))
                {
                    img = DataManager.GetInstance().GetImage(profileUrl);
                    if (img != null)
                    {
                        return img;
                    }

                    img = new BitmapImage();
                    try
                    {
                        // OnLoad makes EndInit read the whole stream, so the bitmap stays usable
                        // after the using block closes the file.
                        using (var imgStream = File.OpenRead(profileUrl))
                        {
                            img.BeginInit();
                            img.StreamSource = imgStream;
                            img.CacheOption = BitmapCacheOption.OnLoad;
                            img.EndInit();
                        }

                        DataManager.GetInstance().AddImage(profileUrl, img);
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be opened or decoded is deleted before the fallback.
                        // This fallback passes a fixed width of 11 rather than nameWidth.
                        DeleteFile(profileUrl);
                        if (isUserCache == "Y")
                            return getOfficialThumb();

                        return DataManager.GetInstance().GetThumb(key, size, isUserCache == "Y", 11f);
                    }

                    return img;
                }
                else
                {

                    if (isUserCache == "Y")
                        return getOfficialThumb();

                    // The user-cache flag passed here is always false, because the "Y" case has
                    // already returned above.
                    return DataManager.GetInstance().GetThumb(key, size, isUserCache == "Y", nameWidth);
                }
            }
            catch
            {

                // Any exception in the main path, such as too few values, falls back to the
                // packaged file icon, which is cached under its path. If that load also fails, the
                // result is null.
                try
                {
                    string path = "/res/profile/file_icon.png";
                    BitmapImage img = DataManager.GetInstance().GetImage(path);
                    if (img != null)
                    {
                        return img;
                    }

                    img = new BitmapImage();
                    img.BeginInit();
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.UriSource = new Uri("pack://application:,,," + path);
                    img.EndInit();
                    DataManager.GetInstance().AddImage(path, img);
                    return img;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the default profile image from the cache, loading and caching it on first use.
        /// If loading fails, the path string is returned instead.
        /// </summary>
        private object getOfficialThumb()
        {
            var path = "/Resources/profile/s_profile.png";
            BitmapImage img = DataManager.GetInstance().GetImage(path);
            if (img != null)
            {
                return img;
            }
            else
            {
                img = new BitmapImage();
                try
                {
                    img.BeginInit();
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.UriSource = new Uri("/Resources/profile/s_profile.png", UriKind.RelativeOrAbsolute);
                    img.EndInit();
                    DataManager.GetInstance().AddImage(path, img);
                    return img;
                }
                catch (Exception ex)
                {
                    return "/Resources/profile/s_profile.png";
                }
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes,
            object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Deletion errors, such as a file in use, are ignored so that the caller's fallback still
        /// runs.
        /// </summary>
        private void DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
            }
        }
    }
}
