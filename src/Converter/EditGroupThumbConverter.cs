/*
 * Resolves a group image from three bound values: a thumb path or resource name, an id and a name.
 * Names starting with LanData.avdata load as application resources from the data folder, and paths
 * of existing files load from disk. Anything else falls back to ImageUtil.getGroupPhotoL, built
 * from the id and name. Images that load are cached in the DataManager singleton under the thumb
 * string, and each branch checks that cache first so a thumb is decoded once. A file that exists
 * but fails to load is deleted before falling back.
 */
using System;
using System.IO;
using System.Windows.Data;
using LorraRex.Data;
using LorraRex.Lan;

namespace LorraRex.Converter
{
    public class EditGroupThumbConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // Binding order is fixed: index 0 is the thumb, 1 the id and 2 the name. A
                // non-string at any index becomes null, and fewer than three values throws into
                // the outer catch, which returns null.
                string thumb = values[0] as string;
                string id = values[1] as string;
                string name = values[2] as string;

                if ((thumb != null && thumb.StartsWith(LanData.avdata)))
                {
                    var image = DataManager.GetInstance().GetImage(thumb);
                    if (image != null)
                        return image;
                    image = new System.Windows.Media.Imaging.BitmapImage();
                    try
                    {
                        image.BeginInit();
                        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        // The pack URI points inside the LorraRex assembly, so the thumb string is
                        // read as a relative path under its data folder.
                        image.UriSource = new System.Uri("pack://application:,,,/LorraRex;component/data/" + thumb);
                        image.EndInit();
                        DataManager.GetInstance().AddImage(thumb, image);
                    }
                    catch (Exception ex)
                    {

                    }
                    return image;
                }
                else if (thumb != null && File.Exists(thumb))
                {
                    var image = DataManager.GetInstance().GetImage(thumb);
                    if (image != null)
                        return image;
                    image = new System.Windows.Media.Imaging.BitmapImage();
                    try
                    {
                        using (var stream = File.OpenRead(thumb))
                        {
                            image.BeginInit();
                            image.StreamSource = stream;
                            // OnLoad makes EndInit read the whole stream before the using block
                            // disposes it. Without it, the bitmap would depend on a closed stream.
                            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            image.EndInit();
                        }
                        DataManager.GetInstance().AddImage(thumb, image);
                    }
                    catch (Exception ex)
                    {
                        //파일이 있는데, 정상적으로 읽지를 못할 경우는 파일이 삭제됐을 가능성이 있으므로....
                        DeleteFile(thumb);
                        return Util.ImageUtil.getGroupPhotoL(id, name);
                    }
                    return image;
                }
                else
                {
                    return Util.ImageUtil.getGroupPhotoL(id, name);
                }

            }
            catch
            {
                return null;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Deletion errors are swallowed, so a locked or already missing file never breaks the
        /// conversion.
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
