/*
 * Picks a person icon resource for a group from up to five bound values: [0] whether an icon
 * exists, [1] the group type, [2] the creator user ID, [3] a loading marker and [4] a staff type.
 * While the loading marker is present and not "1", it shows a loading image or nothing. Otherwise
 * group type 1 uses person_02 or person_00, type 0 checks the staff type and then the creator ID,
 * and other types or any failure end at person_03. Unlike GroupIconConverter, it returns the
 * resource object itself rather than its string.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using LorraRex.Util;

namespace LorraRex.Converter
{
    public class GroupIconMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {

            const string LOADING = "1";

            
            try
            {
                // マイアイコンの存在
                bool existIcon = false;
                if (values[0] != null)
                {
                    if (values[0] is bool)
                    {
                        existIcon = (bool)values[0];
                    }
                    else
                    {
                        // Non-bool values, such as a string, are parsed by CommonUtil.ParseToBool
                        // with false passed as the default.
                        existIcon = CommonUtil.ParseToBool(values[0].ToString(), false);
                    }
                }

                // グループの種類
                int groupType = Int32.Parse(values[1].ToString());

                // 作成者ユーザID
                long createUserId = 0;
                // The creator ID is only read for groups other than type 1; the cast is an
                // unboxing, so a boxed int or a null leaves it at 0, which type 0 treats as having
                // no creator.
                if (groupType != 1)
                {
                    try
                    {
                        createUserId = (long)values[2];
                    }
                    catch
                    {

                    }
                }

                // 開発時エラー避け.xamlデザイン時のみエラー回避
                bool isOutsideCall = true;
                // With three or fewer values the marker is absent and the normal icon path runs;
                // with four or more, any value whose text isn't "1" (including "0") switches to
                // the loading branch, and a null marker throws and ends at person_03.
                if (values.Length > 3)
                {
                    isOutsideCall = values[3].ToString() == LOADING ? true : false;
                }

                //起動中はロード画像にしておく
                if (!isOutsideCall)
                {
                    if (existIcon)
                    {
                        return Application.Current.Resources["accountLoadingPng"];
                    }
                    // Without an icon, nothing is shown while loading.
                    return null;
                }



                switch (groupType)
                {
                    // マイグループ
                    case 1:
                        if (existIcon)
                        {
                            return Application.Current.Resources["person_02"];
                        }
                        else
                        {
                            return Application.Current.Resources["person_00"];
                        }
                    case 0:
                        //サポート団体
                        // 作成者はユーザーIDに対しての作成者or管理者権限なのでまずそれを確かめる
                        if (values.Length > 4)
                        {
                            // A positive staff type takes precedence over the creator check, e.g.
                            // staff type 2 with an icon gives person_00; a value that isn't a
                            // boxed long throws, is ignored, and the creator check runs instead.
                            try
                            {
                                var staffType = (long)values[4];
                                if (staffType > 0)
                                {
                                    if (existIcon)
                                    {
                                        return Application.Current.Resources["person_00"];
                                    }
                                    else
                                    {
                                        return Application.Current.Resources["person_01"];
                                    }
                                }
                            }
                            catch
                            {

                            }
                        }
                        // グループの作成者
                        if (createUserId > 0)
                        {
                            if (existIcon)
                            {
                                return Application.Current.Resources["person_01"];
                            }
                            else
                            {
                                return Application.Current.Resources["person_10"];
                            }
                        }
                        else
                        {
                            if (existIcon)
                            {
                                return Application.Current.Resources["person_11"];
                            }
                            else
                            {
                                return Application.Current.Resources["person_03"];
                            }
                        }
                    // Group types other than 0 and 1 drop out here to the person_03 fallback.
                    default:
                        break;
                }
            }
            catch (Exception)
            {
            }
            return Application.Current.Resources["person_03"];
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
