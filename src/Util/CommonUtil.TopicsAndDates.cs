/*
 * Helpers for chat topics, reminder balloons, calendar limits and weekday labels. Topic strings
 * are checked against the group or user prefix and split on '/'; the second segment is then
 * resolved through the shared DataManager singleton to a group ID, a contact ID or a display name.
 * The reminder helper reads settings and the current account from the same singleton. It builds
 * the balloon text from localized resources, shows it in the system tray and broadcasts a
 * NewReminder action through the default WeakReferenceMessenger. The date helpers turn short
 * offset arguments into DatePicker ranges and map weekday inputs to localized names.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using LorraRex.DB.Data;
using LorraRex.Data;
using System.Windows.Controls;
using LorraRex.Const;
using System.Text.RegularExpressions;
using LorraRex.DB;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.ViewModel;

namespace LorraRex.Util
{
    public partial class CommonUtil
    {
        /// <summary>
        /// Any exception from File.Delete is swallowed, so callers get no signal when a file is
        /// locked or the path is invalid. File.Delete itself does not throw when the file simply
        /// does not exist.
        /// </summary>
        public static void DeleteFile(string filePath)
        {
            try
            {
                System.IO.File.Delete(filePath);
            }
            catch (Exception)
            {

            }
        }
        public static List<string> ParseUrlLink(string text)
        {
            List<string> urlList = new List<string>();

            string urlRegex = @"\b(?:(?:https?|ftp|file):\/\/|www\.|ftp\.)[-A-Z0-9+&@#\/%=~_|$?!:,.]*[A-Z0-9+&@#\/%=~_|$]";

            // IgnoreCase is needed because the character classes list only upper-case A-Z.
            Regex r = new Regex(urlRegex, RegexOptions.IgnoreCase | RegexOptions.Multiline);

            for (Match m = r.Match(text); m.Success; m = m.NextMatch())
            {
                Group g = m.Groups[1];
                CaptureCollection cc = g.Captures;

                for (int j = 0; j < cc.Count; j++)
                {
                    Capture c = cc[j];

                    string urlStr = c.ToString();

                    if (IsValidUrl(urlStr))
                    {
                        urlList.Add(urlStr);
                    }
                }
            }
            return urlList;
        }
        /// <summary>
        /// type 400 selects the text-message wording and any other value selects the voice wording.
        /// groupId is the group ID when isGroup is true and the chat room ID otherwise.
        /// </summary>
        public static void ReminderShowBolloonMsg(string sender, bool isGroup, long msgId, long groupId = 0, string msg = "", int type = 400)
        {
            string msgText = "";
            string displayName = "";
            string title = "";

            // Only the exact setting value "1" turns on the detailed balloon text; any other
            // value, including a missing one, gives the generic wording.
            bool enableDisplay = DataManager.GetInstance().GetSetting(SettingKeys.BalloonDisplayText) == "1";

            // Messages from the current account get a "you sent" text here and skip the reminder
            // flag and sender-name text below.
            bool isMine = sender == DataManager.GetInstance().GetAccount();
            if (isMine)//내가보낸 메시지일때 display를 활성화되어 있으면
            {
                if(enableDisplay)
                {
                    if (type == 400)
                    {
                        // With display enabled and a non-empty msg, the message content is
                        // formatted into the resource string; an empty msg falls back to the plain
                        // "you sent" text.
                        msgText = msg == "" ? Application.Current.Resources[StringKeys.Balloon_You_Send_Text]+"" : string.Format(Application.Current.Resources[StringKeys.Balloon_You_Send_Text_WithMsg]+"", msg);
                    }
                    else
                    {
                        msgText = msg == "" ? Application.Current.Resources[StringKeys.Balloon_You_Send_Voice]+"" : string.Format(Application.Current.Resources[StringKeys.Balloon_You_Send_Voice_WithMsg]+"", msg);
                    }
                }
                else
                {
                    if (type == 400)
                    {
                        msgText = (Application.Current.Resources[StringKeys.Balloon_You_Send_Text]+"");
                    }
                    else
                    {
                        msgText = (Application.Current.Resources[StringKeys.Balloon_You_Send_Voice]+"");
                    }
                }
                
            }

            if (isGroup)
            {
                GroupInfo group = null;
                group = DataManager.GetInstance().GetGroupInfo(groupId);

                // An unknown group ends the method silently, with no balloon and no reminder
                // action.
                if (group == null)
                    return;

                // The reminder flag is set only for messages from others.
                if(!isMine)
                    group.HaveReminderMsg = 1;
                
                title = group.DisplayGroupTitle;
                if (group != null)
                {
                    displayName = DataManager.GetInstance().GetGroupMemberDisplayName(group, sender);
                }
                // For others' messages the balloon text names the sender's group display name only
                // when detailed display is enabled.
                if(!isMine)
                {
                    if (enableDisplay)
                    {
                        msgText = displayName + (Application.Current.Resources[StringKeys.Balloon_Send_Message]+"");
                    }
                    else
                    {
                        msgText = (Application.Current.Resources[StringKeys.Balloon_Send_Message_Direct]+"");
                    }
                }
                // The group object is passed so the balloon can refer back to the group.
                SystemTrayUtil.ShowBolloon(500, title, msgText, group, msgId, true);
                // Listeners of the main chat view model receive the group as the NewReminder
                // parameter.
                WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction() { Type = MainChatViewModel.MainChatActionType.NewReminder, Param = group });
            }
            else
            {
                ChatRoom room = null;

                if (msgId == -1 && groupId > 0)
                {
                    room = DataManager.GetInstance().GetChatRoomByID(groupId);
                }
                else
                {
                    room = DataManager.GetInstance().GetChatRoomByID(groupId);
                }

                // A room found for another sender gets the reminder flag; a missing room ends the
                // method before any balloon is shown.
                if (room != null && !isMine)
                {
                    room.HaveReminderMsg = 1;
                }
                else if (room == null)
                {
                    return;
                }

                // For one-to-one rooms the contact's display name serves both as balloon title and
                // as sender name in the message text.
                title = room.Contact.GetDisplayName();
                if (!isMine)
                {
                    if (enableDisplay)
                    {
                        msgText = title + (Application.Current.Resources[StringKeys.Balloon_Send_Message]+"");
                    }
                    else
                    {
                        msgText = (Application.Current.Resources[StringKeys.Balloon_Send_Message_Direct]+"");
                    }
                }
                SystemTrayUtil.ShowBolloon(500, title, msgText, room.Contact, msgId, true);
                // The parameter is the room looked up again by groupId, not the room variable used
                // above.
                WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction() { Type = MainChatViewModel.MainChatActionType.NewReminder, Param = DataManager.GetInstance().GetChatRoomByID(groupId) });
            }
        }

        /// <summary>
        /// Returns -1 for an empty topic, a topic with neither prefix, an unparsable group segment
        /// or an unknown user. A group topic yields the number in its second '/'-separated segment;
        /// for example, a second segment of "42" returns 42. A user topic yields the matching
        /// contact's ID.
        /// </summary>
        public static long GetIDFromTopic(string topic)
        {
            long result = -1;
            if (topic == "")
                return result;

            // 혹시모를 예외처리
            try
            {
                if (topic.StartsWith(Prefix.GROUP_TOPIC))
                {
                    long groupID = -1;
                    if (long.TryParse(topic.Split('/')[1], out groupID))
                    {
                        result = groupID;
                    }
                }
                else if (topic.StartsWith(Prefix.USER_TOPIC))
                {
                    
                    Contact contact = DataManager.GetInstance().GetContact(topic.Split('/')[1], false);
                    if(contact != null)
                    {
                        result =  contact.ID;
                    }
                }
               
                return result;
            }
            catch (Exception)
            {
                return result;
            }
            
        }
        /// <summary>
        /// isGroup is set to true before the name is read, so if GetGroupInfo returns null the
        /// NullReferenceException is caught with isGroup already true and an empty name.
        /// </summary>
        public static string GetChatroomNameFromTopic(string topic,out bool isGroup)
        {
            string result = "";
            isGroup = false;

            if (topic == "")
                return result;

            // 혹시모를 예외처리
            try
            {
                if(topic.StartsWith(Prefix.GROUP_TOPIC))
                {
                    long groupID = -1;
                    if(long.TryParse(topic.Split('/')[1], out groupID))
                    {
                        GroupInfo info = DataManager.GetInstance().GetGroupInfo(groupID);
                        isGroup = true;
                        result = info.GroupName;
                    }
                }
                else if(topic.StartsWith(Prefix.USER_TOPIC))
                {
                    Contact contact = DataManager.GetInstance().GetContact(topic.Split('/')[1], false);
                    if (contact != null)
                    {
                        result = contact.GetDisplayName();
                    }
                }
            }
            catch (Exception)
            {
                return result;
            }
            return result;
        }

        /// <summary>
        /// Same lookup as the overload above without reporting whether the topic is a group; any
        /// failure returns an empty string.
        /// </summary>
        public static string GetChatroomNameFromTopic(string topic)
        {
            string result="";
            
            if (topic == "")
                return result;

            // 혹시모를 예외처리
            try
            {
                if (topic.StartsWith(Prefix.GROUP_TOPIC))
                {
                    long groupID = -1;
                    if (long.TryParse(topic.Split('/')[1], out groupID))
                    {
                        GroupInfo info = DataManager.GetInstance().GetGroupInfo(groupID);
                        
                        result = info.GroupName;
                    }
                }
                else if (topic.StartsWith(Prefix.USER_TOPIC))
                {
                    Contact contact = DataManager.GetInstance().GetContact(topic.Split('/')[1], false);
                    if (contact != null)
                    {
                        result = contact.GetDisplayName();
                    }
                }
            }
            catch (Exception)
            {
                return result;
            }
            return result;
        }
        /// <summary>
        /// 캘린더 선택 제한 기능 구현 4depth로 컨트럴에 달려있어서 XAML에서 설정하기 어렵다 일단 callback완료시점에서 동적으로 설정
        /// </summary>
        /// <param name="startArg">시작날짜 인수 10000D 10000글자까지 선택할수 있다 D-day,M-month, Y-year</param>
        /// <param name="endArg">종료날짜 인수</param>
        public static void SetCalendarLimit(DatePicker picker, string startArg, string endArg)
        {
            // Each argument is a number followed by a single type character: the last character
            // picks days, months or years and the rest goes to int.Parse. An empty argument keeps
            // today as the start, and for the end falls back to one year ahead.
            try
            {
                int startNum = 0;
                string startType = "";

                if (startArg != "")
                {
                    startType = startArg.Substring(startArg.Length - 1, 1);
                    startNum = int.Parse(startArg.Substring(0, startArg.Length - 1));
                }

                DateTime startDay = DateTime.Now;
                switch (startType)
                {
                    case StringKeys.DAY:
                        startDay = DateTime.Now.AddDays(startNum);
                        break;
                    case StringKeys.MONTH_SHORT:
                        startDay = DateTime.Now.AddMonths(startNum);
                        break;
                    case StringKeys.YEAR:
                        startDay = DateTime.Now.AddYears(startNum);
                        break;
                }

                // The calendar shows the whole start month, and the days before the start day are
                // blacked out instead. For example, a start on the 15th shows the month from the
                // 1st with the 1st to the 14th blacked out.
                picker.DisplayDateStart = new DateTime(startDay.Year, startDay.Month, 1);//20221109 달력선택 첫날부터 노출관련 이슈
                // No blackout is added when the start is the 1st, since the range would end before
                // it begins.
                if(startDay.Day!=1) picker.BlackoutDates.Add(new CalendarDateRange(new DateTime(startDay.Year, startDay.Month, 1), new DateTime(startDay.Year, startDay.Month, startDay.Day - 1)));


                int endNum = 0;
                string endType = "";
                if (endArg != "")
                {
                    endType = endArg.Substring(endArg.Length - 1, 1);
                    endNum = int.Parse(endArg.Substring(0, endArg.Length - 1));
                }

                DateTime endDay = DateTime.Now;
                switch (endType)
                {
                    case StringKeys.DAY:
                        endDay = DateTime.Now.AddDays(endNum);
                        break;
                    case StringKeys.MONTH_SHORT:
                        endDay = DateTime.Now.AddMonths(endNum);
                        break;
                    case StringKeys.YEAR:
                        endDay = DateTime.Now.AddYears(endNum);
                        break;
                    default:
                        // An empty or unknown end type gives a one-year window.
                        endDay = DateTime.Now.AddYears(1);//기본은 1년
                        break;
                }
                int endMaxDay = DateTime.DaysInMonth(endDay.Year, endDay.Month);
                // The calendar is extended to the last day of the end month, and the days after
                // the end day are blacked out. For example, an end on June 20 shows June up to the
                // 30th with the 21st to the 30th blacked out.
                DateTime lastDateTmp = new DateTime(endDay.Year, endDay.Month, endMaxDay);
                picker.DisplayDateEnd = lastDateTmp;
                if(endDay.Day!= endMaxDay) picker.BlackoutDates.Add(new CalendarDateRange(endDay.AddDays(1),lastDateTmp));
            }
            catch(Exception)
            {
                // A parse failure, such as a non-numeric prefix or a one-character argument like
                // "D", falls back to a range from today to one year ahead.
                picker.DisplayDateStart = DateTime.Now;
                picker.DisplayDateEnd = DateTime.Now.AddYears(1);
            }
        }

        /// <summary>
        /// 0 to 6 follow the DayOfWeek numbering, Sunday first; any other value returns an empty
        /// string.
        /// </summary>
        public static string GetDayOfWeek(int day)
        {
            string result = "";
            switch(day)
            {
                case 0:
                    // Concatenating with "" turns the resource object into a string, and a missing
                    // resource into an empty string.
                    result = Application.Current.Resources[Const.StringKeys.SUNDAY]+"";
                    break;
                case 1:
                    result = Application.Current.Resources[Const.StringKeys.MONDAY]+"";
                    break;
                case 2:
                    result = Application.Current.Resources[Const.StringKeys.TUESDAY]+"";
                    break;
                case 3:
                    result = Application.Current.Resources[Const.StringKeys.WEDNESDAY]+"";
                    break;
                case 4:
                    result = Application.Current.Resources[Const.StringKeys.THURSDAY]+"";
                    break;
                case 5:
                    result = Application.Current.Resources[Const.StringKeys.FRIDAY]+"";
                    break;
                case 6:
                    result = Application.Current.Resources[Const.StringKeys.SATURDAY]+"";
                    break;
            }

            return result;
        }
        /// <summary>
        /// Only the exact upper-case two-letter codes are matched; lower-case or unknown codes
        /// return an empty string.
        /// </summary>
        public static string GetDayOfWeek(string day)
        {
            string result = "";
            switch(day)
            {
                case "SU":
                    result = Application.Current.Resources[Const.StringKeys.SUNDAY]+"";
                    break;
                case "MO":
                    result = Application.Current.Resources[Const.StringKeys.MONDAY]+"";
                    break;
                case "TU":
                    result = Application.Current.Resources[Const.StringKeys.TUESDAY]+"";
                    break;
                case "WE":
                    result = Application.Current.Resources[Const.StringKeys.WEDNESDAY]+"";
                    break;
                case "TH":
                    result = Application.Current.Resources[Const.StringKeys.THURSDAY]+"";
                    break;
                case "FR":
                    result = Application.Current.Resources[Const.StringKeys.FRIDAY]+"";
                    break;
                case "SA":
                    result = Application.Current.Resources[Const.StringKeys.SATURDAY]+"";
                    break;
            }
            return result;
        }

        /// <summary>
        /// Same localized names as the integer overload, keyed by the .NET DayOfWeek enum.
        /// </summary>
        public static string GetDayOfWeek(DayOfWeek day)
        {
            string result = "";
            switch (day)
            {
                case DayOfWeek.Sunday:
                    result = Application.Current.Resources[Const.StringKeys.SUNDAY]+"";
                    break;
                case DayOfWeek.Monday:
                    result = Application.Current.Resources[Const.StringKeys.MONDAY]+"";
                    break;
                case DayOfWeek.Tuesday:
                    result = Application.Current.Resources[Const.StringKeys.TUESDAY]+"";
                    break;
                case DayOfWeek.Wednesday:
                    result = Application.Current.Resources[Const.StringKeys.WEDNESDAY]+"";
                    break;
                case DayOfWeek.Thursday:
                    result = Application.Current.Resources[Const.StringKeys.THURSDAY]+"";
                    break;
                case DayOfWeek.Friday:
                    result = Application.Current.Resources[Const.StringKeys.FRIDAY]+"";
                    break;
                case DayOfWeek.Saturday:
                    result = Application.Current.Resources[Const.StringKeys.SATURDAY]+"";
                    break;
            }

            return result;
        }
    }

}
