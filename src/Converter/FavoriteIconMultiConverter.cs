/*
 * Chooses an image for a favorite from bound values whose positions are given by
 * ChattingFriendFavoriteImageType members, so the MultiBinding order must match that enum. It
 * returns one of those image values only when is_me is true. Otherwise, and on any cast error, it
 * returns null. ConvertBack throws, so the binding must be one-way.
 */
using System;
using System.Drawing;
using System.Windows.Data;
using LorraRex.Lan;

namespace LorraRex.Converter
{
    public class FavoriteIconMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // The value at is_me must be a boxed bool. The type must be a boxed int, and both
                // times must be boxed longs, because unboxing any other type throws into the
                // catch.
                bool isMe = (bool)values[(int)ChattingFriendFavoriteImageType.is_me];
                // A null type becomes -1.
                int favoriteImageType = values[(int)ChattingFriendFavoriteImageType.favorite_image_type] == null ? -1 : (int)values[(int)ChattingFriendFavoriteImageType.favorite_image_type];
                long modTime = values[(int)ChattingFriendFavoriteImageType.mod_time] == null ? 0 : (long)values[(int)ChattingFriendFavoriteImageType.mod_time];
                // The favorite mod time is read only when a type was supplied. A null type or a
                // null time gives 0.
                long favoriteModTime = favoriteImageType == -1 ? 0 : values[(int)ChattingFriendFavoriteImageType.favorite_mod_time] == null ? 0 : (long)values[(int)ChattingFriendFavoriteImageType.favorite_mod_time];

                if (isMe)
                {
                    switch (favoriteImageType)
                    {
                        case (int)ChattingFriendFavoriteImageType.None:
                            return values[(int)ChattingFriendFavoriteImageType.None_Image];
                        case (int)ChattingFriendFavoriteImageType.Default:
                            return values[(int)ChattingFriendFavoriteImageType.Default_Image];
                        case (int)ChattingFriendFavoriteImageType.Image:
                            // For the Image type, a positive modTime picks the modified image.
                            // Otherwise a positive favoriteModTime picks the global image, and
                            // failing both, the value at index 5 is used. For example, modTime 0
                            // with favoriteModTime 1 returns the global image.
                            if (modTime > 0) // 변경한 이미지가 있는 경우
                            {
                                return values[(int)ChattingFriendFavoriteImageType.Modified_Image];
                            }
                            else if (favoriteModTime > 0) // 즐겨찾기에 글로벌 이미지가 있을 경우
                            {
                                return values[(int)ChattingFriendFavoriteImageType.Global_Image];
                            }
                            else // default 이미지 사용
                            {
                                return values[5];
                            }
                        default:
                            return null;
                    }
                }
                else
                {
                    return null;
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
    }
}
