/*
 * Runs a search over one chat's stored messages and returns the matches as BaseMessage objects,
 * newest first. SearchMessageV2 builds one SQL string piece by piece: it picks a table template by
 * whether search text is given, adds a group or one-to-one conversation filter, a sender filter,
 * an optional one-day range and optional text matching. It then builds the matching list of bound
 * values. It runs the query through GetDBInstance, filters rows by MSGTYPE, and converts each kept
 * row with the group or one-to-one converter.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.SQLite;

using LorraRex.DB.Data;
using LorraRex.Util;

using WelsaLin;

using OpenCC.NET;


namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// An empty content lists messages without text matching, and a datetime of 0 or less
        /// applies no date range; otherwise datetime is a Unix millisecond timestamp that picks a
        /// local calendar day.
        /// </summary>
        public ObservableCollection<BaseMessage> SearchMessageV2(bool isGroup, long chatroomId, string target, string content = "", long datetime = 0)
        {
            // Created before the try, so callers always get a collection, never null, even when
            // the query fails.
            var messages = new ObservableCollection<BaseMessage>();
            try
            {
                var conn = CreateConnection(true);
                string sql = "";
                Value[] values;
                // The template and the "search_" suffix change together: empty content uses the
                // plain im_ template with no suffix, and any other content uses the other template
                // plus "search_".
                string content_sql = "SELECT * FROM im_%1_{0}";
                string search_content_sql;
                if (content == "")
                {
                    search_content_sql = "";
                    content_sql = "SELECT * FROM im_{0}";
                }
                else
                {
                    search_content_sql = "search_";
                }
                // Group chats filter rows by nickname against im_muc_users membership, while
                // one-to-one chats filter on _from/_to pairs; each branch joins two filters with
                // UNION.
                if (isGroup)
                {
                    // 群的会话id
                    sql = "SELECT A.* FROM (" + "SELECT * FROM (" + " WHERE nickname IN (SELECT uname FROM im_muc_users WHERE muc_id = (SELECT muc_id FROM im_group WHERE muc_name = ?))" + "UNION " + " WHERE nickname IN (SELECT uname FROM im_muc_users WHERE muc_id = ?)" + content_sql + search_content_sql + ")";
                }
                else
                {
                    // 单聊的 会话id
                    sql = "SELECT A.* FROM (" + "SELECT * FROM (" + " WHERE _from = ? AND _to = ?" + " UNION " + " WHERE _from = ? AND _to = ?" + content_sql + search_content_sql + ")";
                }
                if (target == string.Empty)
                {
                    // 自己
                    sql += " WHERE realfrom = ?";
                }
                else
                {
                    // 对方
                    sql += " WHERE realfrom = ?";
                }

                // 查询的日期
                long start = 0;
                long end = 0;
                // Turns the timestamp into the bounds of its whole local day: a moment at local
                // 15:30 gives start at local 00:00:00.000 and end at 23:59:59.999 of that same
                // day, both converted back to UTC milliseconds.
                if (datetime > 0)
                {
                    DateTime localtime = DateTimeOffset.FromUnixTimeMilliseconds(datetime).ToLocalTime().DateTime;
                    DateTime st = localtime.Date;
                    DateTime ed = localtime.Date;
                    ed = ed.AddDays(1);
                    ed = ed.AddMilliseconds(-1);

                    start = new DateTimeOffset(st.ToUniversalTime()).ToUnixTimeMilliseconds();
                    end = new DateTimeOffset(ed.ToUniversalTime()).ToUnixTimeMilliseconds();
                    // Both comparisons are strict, so a row whose DUIMSGID equals start or end
                    // exactly is left out.
                    sql += " AND DUIMSGID > ? AND DUIMSGID < ?";
                }

                // The inner query sorts ascending and is aliased A; the outer ORDER BY appended
                // later decides the final order.
                sql += " ORDER BY DUIMSGID ASC) A";
                // 搜索
                if (content == string.Empty)
                {
                    if (datetime > 0)
                    {
                        // The start and end values appear in the list only when the date clause
                        // was appended, keeping the value count in step with the SQL built for
                        // that case.
                        values = [
                            new Value.Integer(0),
                            new Value.Integer(2),
                            new Value.Integer(702),
                            new Value.Integer(902),
                            new Value.Integer(8),
                            new Value.Integer(chatroomId),
                            new Value.Integer(1),
                            new Value.Integer(0),
                            new Value.Text(target),
                            new Value.Integer(start),
                            new Value.Integer(end),
                        ];
                    }
                    else
                    {
                        values = [
                            new Value.Integer(0),
                            new Value.Integer(2),
                            new Value.Integer(702),
                            new Value.Integer(902),
                            new Value.Integer(8),
                            new Value.Integer(chatroomId),
                            new Value.Integer(1),
                            new Value.Integer(0),
                            new Value.Text(target),
                        ];
                    }
                }
                else
                {
                    // Builds the search text one character at a time from content; this branch
                    // only runs for non-empty content, so result is non-empty by the time it is
                    // used.
                    string result = "";
                    try
                    {
                        foreach (char c in content)
                        {
                            if (c == '"')
                            {
                                result += '\"';
                            }
                            else
                            {
                                result += c;
                            }
                        }
                    }
                    catch { }
                    if (content != "")
                    {
                        sql += " WHERE (EXTENDED_INFO LIKE ? OR datastr LIKE ?)";
                    }

                    // The search text is converted to both Traditional and Simplified Chinese, so
                    // a term typed in either script can be matched against text stored in the
                    // other.
                    OpenChineseConverter cc = new("zh-hans");
                    OpenChineseConverter cc1 = new("zh-hans");

                    var cct = cc.ToTraditionalFromSimplified(result == "" ? content : result);
                    var ccs = cc1.ToSimplifiedFromTraditional(result == "" ? content : result);
                    if (datetime > 0)
                    {
                        // 搜索 参数列表
                        values = [
                            new Value.Integer(0),
                            new Value.Integer(2),
                            new Value.Integer(702),
                            new Value.Integer(902),
                            new Value.Integer(8),
                            new Value.Integer(chatroomId),
                            new Value.Integer(1),
                            new Value.Integer(0),
                            new Value.Text(target),
                            new Value.Integer(start),
                            new Value.Integer(end),
                            new Value.Text(result == "" ? content : result), // 普通方式先拿一遍
                            new Value.Text(cct),
                            new Value.Text(ccs),
                        ];
                    }
                    else
                    {
                        // 搜索 参数列表
                        values = [
                            new Value.Integer(0),
                            new Value.Integer(2),
                            new Value.Integer(702),
                            new Value.Integer(902),
                            new Value.Integer(8),
                            new Value.Integer(chatroomId),
                            new Value.Integer(1),
                            new Value.Integer(0),
                            new Value.Text(target),
                            new Value.Text(result == "" ? content : result), // 普通方式先拿一遍
                            new Value.Text(cct),
                            new Value.Text(ccs),
                        ];
                    }

                }

                // Final ordering is by DUIMSGID descending, so the newest matches come first.
                sql += " ORDER BY A.DUIMSGID DESC ";

                var db = GetDBInstance();
                // The query result exposes parallel columns and rows; each row is turned into a
                // column-keyed dictionary before its fields are read.
                var res = db.Query(sql, values);
                for (int i = 0; i < res.rows.Length; i++)
                {
                    var row = res.rows[i];
                    var resp = RowToDictionary(res.columns, row);
                    try
                    {
                        var MSGTYPE = GetIntValue(resp["MSGTYPE"]);
                        switch (MSGTYPE)
                        {
                            // These MSGTYPE values are always kept; any other type is kept only
                            // when both realfrom and realto are non-empty.
                            case 1:
                            case 2:
                            case 3:
                            case 6:
                            case 7:
                            case 9:
                            case 33:
                            case 34:
                            case 102:
                            case 130:
                                break;
                            default:
                                if (GetStringValue(resp["realfrom"]) == "" || GetStringValue(resp["realto"]) == "")
                                {
                                    continue;
                                }
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        // A row whose MSGTYPE or address fields cannot be read is skipped rather
                        // than ending the search.
                        continue;
                    }
                    BaseMessage message;
                    // The converters run outside the inner try, so an exception here skips the
                    // rest of the rows; the outer catch then returns the messages added so far.
                    if (isGroup)
                    {
                        message = GetGroupMessageFromDictionary(resp);
                    }
                    else
                    {
                        message = GetMessageFromDictionary(resp);
                    }
                    messages.Add(message);
                }
            }
            catch (Exception e)
            {
                // Any failure is logged with its message only and not rethrown; if the query
                // itself fails, the returned collection is empty.
                LogUtil.GetInstance().Error(typeof(DBManager), "搜索会话消息出现异常 " + e.Message);
            }

            return messages;
        }
    }
}
