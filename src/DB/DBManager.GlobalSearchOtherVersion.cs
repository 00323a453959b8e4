/*
 * Runs a global search for a text by building a pipe-separated query string and an ordered list of
 * bound values, passing both to the database instance's Query, and folding the returned rows into
 * GlobalSearchData items. Each row's "type" column decides whether it becomes a standalone result,
 * is filtered against the current account, or is a message row merged into the entry for its
 * session. A single-character or empty search text drops some segments from the query string.
 * Failures are logged and whatever was collected before the failure is returned.
 */
namespace LorraRex.DB
{
    internal class DBManager
    {
        public System.Collections.ObjectModel.ObservableCollection<LorraRex.DB.Data.GlobalSearchData> GlobalSearchV2(string searchText)
        {
            // A search text of at most one character leaves out two optional segments of the query
            // string below. A null searchText throws here, before the try block, so the exception
            // reaches the caller.
            bool flag = searchText.Length <= 1;
            System.Collections.ObjectModel.ObservableCollection<LorraRex.DB.Data.GlobalSearchData> observableCollection = new System.Collections.ObjectModel.ObservableCollection<LorraRex.DB.Data.GlobalSearchData>();
            try
            {
                // Single quotes in the search text are doubled before it is formatted into the
                // "account_number_search_hint" resource, together with "#", and embedded directly
                // in the query string.
                string sqlBase = (-1).ToString() + "|" + (-999).ToString() + "|" + string.Format(
                    System.Windows.Application.Current.Resources["account_number_search_hint"].ToString(),
                    "#", searchText.Replace("'", "''")) + "|" + 8.ToString() + "|" + 14.ToString() + "|" + (-1).ToString();
                if (!flag)
                {
                    sqlBase += "|8|10|7";
                }
                sqlBase = sqlBase + "|" + 10.ToString() + "|" + 8.ToString() + "|" + 9.ToString();
                if (!flag)
                {
                    sqlBase = sqlBase + "|4|7|" + 13.ToString();
                }
                sqlBase += "|16|3|17";
                string text = "";
                string key;
                WelsaLin.Value[] values;
                try
                {
                    // Copies the search text while dropping every double-quote character; other
                    // characters are kept in order.
                    foreach (char c in searchText)
                    {
                        if (c == '"')
                            text += "";
                        else
                            text += c;
                    }
                }
                catch { }
                // If stripping quotes left nothing (for example a search text of just "\"\""), the
                // raw search text is used instead, so key is never empty when searchText is not.
                key = text == "" ? searchText : text;
                // text3 and text4 are variants of the same key produced by two OpenCC converters,
                // so the search can match differently written forms of the same characters.
                string text3 = new OpenCC.NET.OpenChineseConverter("jp2t").ToTraditionalFromSimplified(text == "" ? searchText : text);
                string text4 = new OpenCC.NET.OpenChineseConverter("s2t").ToSimplifiedFromTraditional(text == "" ? searchText : text);
                // These values are handed to Query in exactly this order together with the query
                // string, so reordering, adding or removing any of them changes what the query
                // receives.
                values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(0L),
                    new WelsaLin.Value.Text(key),
                    new WelsaLin.Value.Text(key),
                    new WelsaLin.Value.Text(key),
                    new WelsaLin.Value.Text(text3),
                    new WelsaLin.Value.Text(text4),
                    new WelsaLin.Value.Text(key),
                    new WelsaLin.Value.Text(text3),
                    new WelsaLin.Value.Text(text4),
                    new WelsaLin.Value.Text(key),
                    new WelsaLin.Value.Text(text3),
                    new WelsaLin.Value.Text(text4),
                    new WelsaLin.Value.Integer(0L),
                    new WelsaLin.Value.Integer(2L),
                    new WelsaLin.Value.Integer(702L),
                    new WelsaLin.Value.Integer(902L),
                    new WelsaLin.Value.Integer(8L),
                    new WelsaLin.Value.Text(key),
                    new WelsaLin.Value.Text(text3),
                    new WelsaLin.Value.Text(text4),
                    new WelsaLin.Value.Integer(1L),
                    new WelsaLin.Value.Integer(0L),
                    new WelsaLin.Value.Integer(0L),
                    new WelsaLin.Value.Integer(2L),
                    new WelsaLin.Value.Integer(702L),
                    new WelsaLin.Value.Integer(902L),
                    new WelsaLin.Value.Integer(8L),
                    new WelsaLin.Value.Text(key),
                    new WelsaLin.Value.Text(text3),
                    new WelsaLin.Value.Text(text4),
                    new WelsaLin.Value.Integer(1L),
                    new WelsaLin.Value.Integer(0L),
                    new WelsaLin.Value.Integer(0L),
                    new WelsaLin.Value.Text(key),
                    new WelsaLin.Value.Text(text3),
                    new WelsaLin.Value.Text(text4)
                };
                // Holds the entry currently being built; it survives across loop iterations so
                // that consecutive message rows of one session can be merged into it.
                LorraRex.DB.Data.GlobalSearchData globalSearchData = null;
                // Session id of the last message group started; an empty value means no group has
                // been started yet.
                string last_group_name = "";
                // The logged-in account is used to keep the user's own account out of the -1, 7,
                // 11 and 14 results.
                string account = LorraRex.Data.DataManager.GetInstance().GetAccount();
                WelsaLin.TalleraDb dBInstance = GetDBInstance();
                WelsaLin.QueryResult qr = dBInstance.Query(sqlBase, values);
                int row = 0;
                while (row < qr.rows.Length)
                {
                    System.Collections.Generic.Dictionary<string, WelsaLin.Value> dictionary = RowToDictionary(qr.columns, qr.rows[row]);
                    int intValue = GetIntValue(dictionary["type"]);
                    bool skipLast = false;
                    switch (intValue)
                    {
                        case -1:
                        case 7:
                        case 11:
                            {
                                globalSearchData = GetSearchDataFromDictionary(dictionary);
                                // The entry is added only when its account name differs from the
                                // current account.
                                if (!globalSearchData.AccountName.Equals(account))
                                    observableCollection.Add(globalSearchData);
                                break;
                            }
                        case 8:
                        case 9:
                        case 10:
                            {
                                globalSearchData = GetSearchDataFromDictionary(dictionary);
                                observableCollection.Add(globalSearchData);
                                break;
                            }
                        case 13:
                            {
                                // Consecutive type-13 rows with the same sessionid are merged into
                                // one entry. With rows for sessions A, A, B, the first A creates
                                // an entry, the second A is appended to it, and B starts a new
                                // entry.
                                if (last_group_name != "" && last_group_name == GetStringValue(dictionary["sessionid"]))
                                {
                                    if (globalSearchData != null)
                                    {
                                        globalSearchData.AppendMsgList(searchText, GetLongValue(dictionary["seq"]), GetStringValue(dictionary["event"]), MessageDateTimeConverter.GetOutputDateTimeString(GetLongValue(dictionary["tim"])), GetStringValue(dictionary["extra"]), GetStringValue(dictionary["display_name"]), GetStringValue(dictionary["sessionid"]));
                                        globalSearchData.SetLastMessage();
                                        // The merged entry was already added to the collection
                                        // when its group started, so skipLast stops it from being
                                        // added again after the switch.
                                        skipLast = true;
                                    }
                                }
                                else
                                {
                                    globalSearchData = GetSearchDataFromDictionary(dictionary);
                                    // A row that yields no entry, or a group entry whose group is
                                    // not in the cache, is dropped and no new group is recorded.
                                    if (globalSearchData == null || (globalSearchData.IsGroup && LorraRex.Data.DataManager.GetInstance().GetGroupInfoFromCache(globalSearchData.GroupId) == null))
                                    {
                                        skipLast = true;
                                    }
                                    else
                                    {
                                        globalSearchData.AppendMsgList(searchText, GetLongValue(dictionary["seq"]), GetStringValue(dictionary["event"]), MessageDateTimeConverter.GetOutputDateTimeString(GetLongValue(dictionary["tim"])), GetStringValue(dictionary["extra"]), GetStringValue(dictionary["display_name"]), GetStringValue(dictionary["sessionid"]));
                                        // Recording the session id lets the following rows of the
                                        // same session take the merge branch above.
                                        last_group_name = GetStringValue(dictionary["sessionid"]);
                                    }
                                }
                                break;
                            }
                        case 14:
                            {
                                // Finishes the previous entry with its last message and adds it
                                // before this row replaces it.
                                if (globalSearchData != null && globalSearchData.AllMsgList != null)
                                {
                                    globalSearchData.SetLastMessage();
                                    observableCollection.Add(globalSearchData);
                                }
                                globalSearchData = GetSearchDataFromDictionary(dictionary);
                                if (!globalSearchData.AccountName.Equals(account))
                                    observableCollection.Add(globalSearchData);
                                break;
                            }
                        default:
                            break;
                    }
                    // After the switch, any current entry that has a message list gets its last
                    // message set and is added, unless the branch above already dealt with it.
                    if (!skipLast && globalSearchData != null && globalSearchData.AllMsgList != null)
                    {
                        globalSearchData.SetLastMessage();
                        observableCollection.Add(globalSearchData);
                    }
                    row++;
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from the query or from row handling ends the loop; it is logged
                // with its message, and the rows added before it stay in the result.
                LorraRex.Util.LogUtil.GetInstance().Error(typeof(LorraRex.DB.DBManager), "SELECT GlobalSearchV2 query failed; " + ex.Message);
            }
            // Returns an empty collection when nothing matched or when the query failed before
            // adding any rows.
            return observableCollection;
        }
    }
}
