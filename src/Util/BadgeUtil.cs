/*
 * Static helpers for a chat client: random lowercase-and-digit strings, string-to-long parsing
 * that yields 0 instead of throwing, email checks by regular expression, filename cleanup,
 * comma-joined receiver lists built from a group's JSON member list, resolving an image control's
 * source URI, and the rule for whether a message may be deleted for everyone. The class holds no
 * fields, so calls need no order. TransferToLong layers a null check over ParseToLong. GetReceiver
 * and EnableDeleteForEveryone compare against the account returned by
 * DataManager.GetInstance().GetAccount().
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using LorraRex.DB.Data;
using Newtonsoft.Json.Linq;
using LorraRex.Data;
using XamlGeneratedNamespace;



namespace LorraRex.Util
{
    class BadgeUtil
    {


        private static void SetBadgeNumber(int num)
        {
        }



        /// <summary>
        /// 生成随机文件名或文件内容
        /// </summary>
        /// <param name="fLength">文件或文件内容长度，程序默认为32位</param>
        public static string GetRandomStr(int fLength = 32)
        {
            string str = "";
            // A new Random is seeded on each call, and the string is built one character per loop
            // pass.
            Random Rdm = new Random();
            int CharOrNum;
            for (int i = 0; i < fLength; i++)
            {
                // Random.Next() is never negative, so the remainder is always 0 to 35.
                CharOrNum = Rdm.Next() % 36;
                // Values 10 to 35 map to 'a' to 'z' (10+87=97, 35+87=122), and 0 to 9 map to '0'
                // to '9' (3+48=51). The result therefore has only lowercase letters and digits.
                if (CharOrNum > 9) CharOrNum += 87;   //如果生成的是大于9的数则变为字母
                else CharOrNum += 48;
                str += System.Convert.ToChar(CharOrNum);
            }
            return str;
        }


        public static bool IsEmojiCharacter(char codePoint)
        {
            return !(codePoint == 0x0 ||
                 codePoint == 0x9 ||
                 codePoint == 0xA ||
                 codePoint == 0xD ||
                 (codePoint >= 0x20 && codePoint <= 0xD7FF) ||
                 (codePoint >= 0xE000 && codePoint <= 0xFFFD) ||
                 (codePoint >= 0x10000 && codePoint <= 0x10FFFF));
        }

        /// <summary>
        /// Returns 0 for empty, malformed or overflowing input. For example, "12a" and
        /// "99999999999999999999" both give 0, because long.Parse throws and the catch keeps the
        /// default.
        /// </summary>
        public static long ParseToLong(string str)
        {
            long cValue = 0;
            // A null string passes this test, but long.Parse then throws ArgumentNullException,
            // which is caught, so null also yields 0.
            if (str != string.Empty)
            {
                try
                {
                    cValue = long.Parse(str);
                }
                catch (Exception e)
                {
                }
            }
            return cValue;
        }

        /// <summary>
        /// 验证电子邮件是否有效
        /// </summary>
        /// <param name="email">要验证的电子邮件</param>
        /// <returns>指示电子邮件是否有效的布尔值</returns>
        public static bool CheckEmail(string email)
        {
            var emailMatchString = @"^((([a-z]|\d|[%._]|[!#$&'*+\-/=?^`{|}~])+" +
      "(\\.([a-z]|\\d|[%._]|[!#$&'*+\\-/=?^`{|}~])+)*)|((\\x22)((((\\x20|\\x09)*" +
      "(\\x0d\\x0a))?(\\x20|\\x09)+)?(([\\x01-\\x08\\x0b\\x0c\\x0e-\\x1f\\x7f]|" +
      "\\x21|[\\x23-\\x5b]|[\\x5d-\\x7e]|[\\u00A0-\\uD7FF\\uF900-\\uFDCF\\uFDF0" +
      "-\\uFFEF])|(\\\\([\\x01-\\x09\\x0b\\x0c\\x0d-\\x7f]|" +
      "[\\u00A0-\\uD7FF\\uF900-\\uFDCF\\uFDF0-\\uFFEF]))))*(((\\x20|\\x09)*" +
      "(\\x0d\\x0a))?(\\x20|\\x09)+)?(\\x22)))@((([a-z]|\\d|" +
      "[\\u00A0-\\uD7FF\\uF900-\\uFDCF\\uFDF0-\\uFFEF])|(([a-z]|\\d|" +
      "[\\u00A0-\\uD7FF\\uF900-\\uFDCF\\uFDF0-\\uFFEF])([a-z]|\\d|-|\\.|_|~|" +
      "[\\u00A0-\\uD7FF\\uF900-\\uFDCF\\uFDF0-\\uFFEF])*([a-z]|\\d|" +
      "[\\u00A0-\\uD7FF\\uF900-\\uFDCF\\uFDF0-\\uFFEF])))\\.)+(([a-z]|" +
      "[\\u00A0-\\uD7FF\\uF900-\\uFDCF\\uFDF0-\\uFFEF])|(([a-z]|" +
      "[\\u00A0-\\uD7FF\\uF900-\\uFDCF\\uFDF0-\\uFFEF])([a-z]|\\d|-|\\.|_|~|" +
      "[\\u00A0-\\uD7FF\\uF900-\\uFDCF\\uFDF0-\\uFFEF])*([a-z]|" +
      "[\\u00A0-\\uD7FF\\uF900-\\uFDCF\\uFDF0-\\uFFEF])))\\.?$";
            // The pattern is anchored with ^ and $ and matched case-insensitively, so at most one
            // match covers the whole address.
            var r = new Regex(               emailMatchString,               RegexOptions.IgnoreCase); var m = r.Match(email);
            int matchCount = 0;
            while (m.Success)
            {

                // Only group 1, the outer local-part alternative before the @, is inspected. Each
                // of its captures is counted and written to the console.
                for (int i = 1; i <= 1; i++)
                {
                    Group g = m.Groups[i];
                    CaptureCollection cc = g.Captures;
                    for (int j = 0; j < cc.Count; j++)
                    {
                        Capture c = cc[j];
                        matchCount++;
                        System.Console.WriteLine("Match" + j + " Capture" + c + " at position" + c.Index);
                    }
                }
                m = m.NextMatch();
            }
            // Valid only when exactly one capture was counted. No match gives 0 and so false.
            return matchCount == 1;
        }
        //强制显示是Image类型
        public static bool SimpleCheckFileIsImage(string path)
        {
            var h = false;
            var f = new string[] { "", "", "", "", "" };
            foreach (var c in f)
            {
                h = h || path.ToLower().EndsWith(c);
            }
            return h;
        }
        //强制显示为视频
        public static bool SimpleCheckFileIsVideo(string path)
        {
            var h = false;
            var f = new string[] { "", "", "", "", "" };
            foreach (var c in f)
            {
                h = h || path.EndsWith(c);
            }
            return h;
        }


        /// <summary>
        /// 安全转换数据到Long类型
        /// </summary>
        /// <param name="value">要转换的字符串对象</param>
        /// <returns>返回转换后的数据</returns>
        public static long TransferToLong(string value)
        {
            // Null is rejected here before ParseToLong is called. ParseToLong already turns parse
            // failures into 0, so this catch is a second guard.
            if (value == null || value == string.Empty)
            {
                return 0;
            }

            long res = 0;
            try
            {
                res = ParseToLong(value);
            }
            catch (Exception e)
            {
            }

            return res;
        }







        // 获取当前群组的接收者
        public static string GetReceiver(GroupInfo gInfo)
        {
            
                        // Returns a comma-separated list of the group's members, leaving out the
                        // current account. With members A, B and the current user, the result is
                        // "A,B".
                        if (gInfo == null)
            {
                return "";
            }
            var ret = "";
            if (gInfo.MemberList != "")
            {
                // MemberList must hold a JSON array. Children<JObject>() visits only object
                // entries, so other array elements are ignored.
                var arr = JArray.Parse(gInfo.MemberList);
                foreach (var m in arr.Children<JObject>())
                {
                    // The entry whose identifier equals the current account is skipped, which
                    // keeps the sender out of its own receiver list.
                    if (((object)m[TextCipher.EncryptText("⣕盿戗涃铖⎡둍뱀", "", 1, 8)]).ToString() == DataManager.GetInstance().GetAccount())
                    {
                        continue;
                    }
                    if (m[""] != null && (int)m[""] == 2)
                    {
                        continue;
                    }
                    // A comma is added only before the second and later identifiers, so the list
                    // has no leading or trailing separator.
                    if (ret != "")
                    {
                        ret += ",";
                    }


                    ret += ((object)m[TextCipher.EncryptText("⣕盿戗涃铖⎡둍뱀", "", 1, 8)]).ToString();
                }
            }

            return ret;

        }


        /// <summary>
        /// Same as GetReceiver, but it does not exclude the current account, so the sender is
        /// included.
        /// </summary>
        public static string GetAllReceivers(GroupInfo gInfo)
        {

                        if (gInfo == null)
            {
                return "";
            }
            var ret = "";
            if (gInfo.MemberList != "")
            {
                var arr = JArray.Parse(gInfo.MemberList);
                foreach (var m in arr.Children<JObject>())
                {
                    if (m[""] != null && (int)m[""] == 2)
                    {
                        continue;
                    }
                    if (ret != "")
                    {
                        ret += ",";
                    }

                    ret += ((object)m[TextCipher.EncryptText("⣕盿戗涃铖⎡둍뱀", "", 1, 8)]).ToString();
                }
            }

            return ret;

        }

        public static string GetValidFilename(string fileName)
        {
            // Null, empty, or longer than 245 characters gives "", and callers must handle that
            // empty result.
            if (string.IsNullOrEmpty(fileName) || fileName.Length > 245)
                return "";
            if (fileName.EndsWith("."))
                fileName = Regex.Replace(fileName, "", "");
            // Every character the platform forbids in file names becomes '_'. For example,
            // "a:b?.txt" becomes "a_b_.txt" on Windows.
            var arrString = Path.GetInvalidFileNameChars();
            foreach (var c in arrString)
            {
                fileName = fileName.Replace(c, '_');
            }
            return fileName;
        }
        /// <summary>
        /// Tries three URI kinds in turn on the same BitmapImage.UriSource text and returns the
        /// first that builds. Only the last attempt lets its exception escape, so a non-BitmapImage
        /// source or a null UriSource ends in a throw.
        /// </summary>
        public static Uri GetUriSource(Image fImg)
            {
                Uri imageUri=null;
            try
            {
                // The cast throws if Source is not a BitmapImage. The catch leaves imageUri null,
                // so the next attempt runs.
                imageUri = new Uri(((BitmapImage)fImg.Source).UriSource.ToString(), UriKind.RelativeOrAbsolute);
            }catch(Exception e)
            {
            }
            if(imageUri!=null)
            {
                return imageUri;
            }
            //第二次解析：相对路径，如果此更改可以解决，说明原路径是绝对路径，否则往下
            try
            {
                imageUri = new Uri(((BitmapImage)fImg.Source).UriSource.ToString(), UriKind.Relative);
            }
            catch(Exception e)
            {
            }
            if (imageUri != null)
            {
                return imageUri;
            }
            //第三次解析：绝对路径
            try
            {
                imageUri = new Uri(((BitmapImage)fImg.Source).UriSource.ToString(), UriKind.Absolute);
            }
            catch(Exception e)
            {
                throw e;
            }
            return imageUri;
        }


        /// <summary>
        /// 判断消息（文件除外）消息是否有效
        /// </summary>
        public static bool EnableDeleteForEveryone(BaseMessage message)
        {
            // Starts as allowed, and any one blocking condition below turns it off.
            var result = true;
            //消息存活时间只有1小时
            var oneHour = TimeUtil.GetCurrentMilliseconds() - 60 * 60 * 1000;
            // A message with ServerTime 6,000,000 that has been read is blocked, but the same
            // message unread stays allowed. Age alone does not block deletion.
            if (message.Owner != DataManager.GetInstance().GetAccount()//不是自己的消息 
                || message.MsgType == MsgType.Grg
                || message.MsgType == MsgType.File
                || ((message.ServerTime < oneHour) && message.IsRead())//发出消息一小时以前，并且对方已读
                || message.FromDevice == 3)//pc发的信息
                result = false;
            // A GlobalID of 0 or below blocks deletion even when every other test passed.
            if (message.GlobalID <= 0)
                result = false;

            return result;
        }
    }

}
