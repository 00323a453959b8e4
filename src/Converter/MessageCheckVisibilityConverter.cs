/*
 * Decides whether a message row's checkbox is Visible or Hidden for a WPF multi-binding, from the
 * selection mode and the message's id, read-to-delete time, type, server time, JSON body and
 * status. Convert unpacks the bound values and dispatches on the mode: CLEAR shows, COPY asks
 * CommonUtil.CanCopy, and the forward, transfer, save and album modes each call one rule method.
 * The transfer and album rules count media as usable when its server time falls within the last 30
 * days, or when GetFilePath finds a file name in the message JSON. Any error while reading the
 * values gives Hidden.
 */
using System;
using System.Windows;
using System.Windows.Data;
using LorraRex.Data;
using LorraRex.Util;

namespace LorraRex.Converter
{
    public class MessageCheckVisibilityConverter : IMultiValueConverter
    {
        /// <summary>
        /// Expects values in this order: long id, long read-to-delete time, int type, long server
        /// time, int mode, string body, int status, plus an optional int flag; a short array or a
        /// boxed value of another type throws and is caught below.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
               
                long globalId = (long)values[0];
                long readToDeleteTime = (long)values[1];
                int msgType = (int)values[2];
                long serverTime = (long)values[3];
                int checkBoxVisible = (int)values[4];
                // The as cast yields null for a non-string instead of throwing.
                string msg = values[5] as string;
                int status = (int)values[6];

                int isSecondAlbumCheck = 0;
                // The eighth value is optional, so bindings that supply seven values still work
                // and the flag stays 0.
                if (values.Length > 7)
                {
                   isSecondAlbumCheck = (int)values[7];
                }

                // A flag of 1 hides the checkbox in every mode except DELETE, and runs before the
                // mode checks so it also overrides CLEAR and COPY.
                if(checkBoxVisible != (int)MessageVisibilityType.DELETE && isSecondAlbumCheck ==1)
                {
                    return Visibility.Hidden;
                }

                if (checkBoxVisible == (int)MessageVisibilityType.CLEAR)
                {
                    return Visibility.Visible;
                }

                if (checkBoxVisible == (int)MessageVisibilityType.TRANSMISSION)
                {
                    if (CanForward(globalId, readToDeleteTime, msgType, serverTime, status) == true)
                    {
                        return Visibility.Visible;
                    }
                    return Visibility.Hidden;
                }

                // TRANSVALD and SAVE share the same rule.
                if (checkBoxVisible == (int)MessageVisibilityType.TRANSVALD || checkBoxVisible == (int)MessageVisibilityType.SAVE)
                {
                    if (CanTrans(globalId, readToDeleteTime, msgType, serverTime, msg) == true)
                    {
                        return Visibility.Visible;
                    }
                    return Visibility.Hidden;
                }

                if (checkBoxVisible == (int)MessageVisibilityType.TRANSALBUM)
                {
                    if (CanTransAlbum(globalId, readToDeleteTime, msgType, serverTime, msg, status) == true)
                    {

                        return Visibility.Visible;
                    }
                    return Visibility.Hidden;
                }

                if (checkBoxVisible == (int)MessageVisibilityType.COPY)
                {
                    bool canCopy = CommonUtil.CanCopy(msgType);
                    if (canCopy == false)
                    {
                        return Visibility.Hidden;
                    }
                    return Visibility.Visible;

                }

                // Modes not matched above end here.
                return Visibility.Hidden;
            }
            catch (Exception)
            {
                // Failing to read the values hides the checkbox.
                return Visibility.Hidden;
            }
        }


        /// <summary>
        /// Needs a positive id, a zero read-to-delete time and one of six content types; the age of
        /// the message is not checked here.
        /// </summary>
        private bool CanForward(long globalId, long readToDeleteTime, int msgType, long serverTime, int status)
        {
            long timeStamp = TimeUtil.GetCurrentMilliseconds() - 30L * 86400000;
            
            // By && / || precedence, a support card with status at or above AUTHENTICATION_NONE
            // qualifies by that clause alone, without the id and read-to-delete checks.
            bool isView = globalId > 0 && readToDeleteTime == 0 &&
                         (msgType == (int)MessageType.TEXT
                          || msgType == (int)MessageType.GIF
                          || msgType == (int)MessageType.IMAGE
                          || msgType == (int)MessageType.ALBUM_IMAGE
                          || msgType == (int)MessageType.VIDEO
                          || msgType == (int)MessageType.FILE)
                          || (msgType == (int)MessageType.SUPPORT_CARD && status >= (int)LoginCardCode.AUTHENTICATION_NONE);

            return isView;
        }

        private bool CanTrans(long globalId, long readToDeleteTime, int msgType, long serverTime, string msg)
        {
            // 30L * 86400000 is 2,592,000,000 ms, 30 days; the L suffix keeps the product in long,
            // since it exceeds int.MaxValue.
            long timeStamp = TimeUtil.GetCurrentMilliseconds() - 30L * 86400000;
            bool isAlive = false;

            // Only these four media types get a file-name lookup.
            if ((msgType == (int)MessageType.IMAGE
                  || msgType == (int)MessageType.ALBUM_IMAGE
                  || msgType == (int)MessageType.VIDEO
                  || msgType == (int)MessageType.FILE)
                  )
            {
              

                if (GetFilePath(msg, msgType))
                {
                    isAlive = true;
                }
            }

            // Inside the parentheses a true isAlive qualifies by itself, so an image sent 40 days
            // ago still shows when its JSON has an orgFileName, and hides without one; text
            // qualifies at any age.
            bool isView = globalId > 0 && readToDeleteTime == 0 &&
                         (msgType == (int)MessageType.TEXT
                          || (msgType == (int)MessageType.IMAGE && serverTime > timeStamp || isAlive)
                          || (msgType == (int)MessageType.ALBUM_IMAGE && serverTime > timeStamp || isAlive)
                          || (msgType == (int)MessageType.VIDEO && serverTime > timeStamp || isAlive)
                          || (msgType == (int)MessageType.FILE && serverTime > timeStamp || isAlive)
                          // 지원카드 인서트
                          || msgType == (int)MessageType.SUPPORT_CARD && serverTime > timeStamp || isAlive);
            return isView;
        }

        private bool CanTransAlbum(long globalId, long readToDeleteTime, int msgType, long serverTime, string msg, int status)
        {
            long timeStamp = TimeUtil.GetCurrentMilliseconds() - 30L * 86400000;
            bool isAlive = false;
            bool isView = false;

            // The account-level setting decides whether videos count along with images in album
            // transfer.
            if (ConstantUtil.GetEnableNoteAlbumVideo(DataManager.GetInstance().GetAccount()) == false)
            {
                if (msgType == (int)MessageType.IMAGE)
                {


                    if (GetFilePath(msg, msgType))
                    {
                        isAlive = true;
                    }
                }

                // The support card clause sits outside the id and read-to-delete checks and,
                // unlike the image clause, also needs the status test.
                isView = globalId > 0 && readToDeleteTime == 0 &&
                             (msgType == (int)MessageType.IMAGE && serverTime > timeStamp || isAlive)
                              || msgType == (int)MessageType.SUPPORT_CARD && serverTime > timeStamp && status >= (int)LoginCardCode.AUTHENTICATION_NONE;
            }
            else
            {
                if (msgType == (int)MessageType.IMAGE || msgType == (int)MessageType.VIDEO)
                {


                    if (GetFilePath(msg, msgType))
                    {
                        isAlive = true;
                    }
                }

                // Same rule as above with VIDEO added, each media type passing by age or by
                // isAlive.
                isView = globalId > 0 && readToDeleteTime == 0 &&
                            ((msgType == (int)MessageType.IMAGE && serverTime > timeStamp || isAlive)
                            || (msgType == (int)MessageType.VIDEO && serverTime > timeStamp || isAlive))
                            || msgType == (int)MessageType.SUPPORT_CARD && serverTime > timeStamp && status >= (int)LoginCardCode.AUTHENTICATION_NONE;
            }
            return isView;
        }


        /// <summary>
        /// Returns whether the message JSON names a file: fileName for FILE, orgFileName for IMAGE,
        /// VIDEO and ALBUM_IMAGE; any other type returns false.
        /// </summary>
        private bool GetFilePath(string msg, int type)
        {

            bool isAlive = false;

            try
            {
                // A null or malformed body makes Parse throw; the empty catch turns that into
                // false.
                System.Text.Json.Nodes.JsonObject jo = System.Text.Json.Nodes.JsonNode.Parse(msg) as System.Text.Json.Nodes.JsonObject;
                if (type == (int)MessageType.FILE)
                {
                    string fileName = CommonUtil.GetStringFromJson(jo, "fileName", "");
                    if (fileName != "")
                    {
                        isAlive = true;
                    }
                }
                else if (type == (int)MessageType.IMAGE)
                {
                    string fileName = CommonUtil.GetStringFromJson(jo, "orgFileName", "");


                    if (fileName != "")
                    {
                        isAlive = true;
                    }
                }
                else if (type == (int)MessageType.VIDEO)
                {
                    string fileName = CommonUtil.GetStringFromJson(jo, "orgFileName", "");


                    if (fileName != "")
                    {
                        isAlive = true;
                    }
                }
                else if (type == (int)MessageType.ALBUM_IMAGE)
                {
                    string fileName = CommonUtil.GetStringFromJson(jo, "orgFileName", "");
                    if (fileName != "")
                    {
                        isAlive = true;
                    }
                }
            }
            catch
            {
            }

            return isAlive;
        }


        /// <summary>
        /// The binding is one-way, so converting back is not supported.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
