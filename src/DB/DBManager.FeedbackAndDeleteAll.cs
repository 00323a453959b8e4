/*
 * Collects group messages whose feedback is still pending, and clears the local database tables.
 * Each task goes through one of two storage back ends, chosen by ConstantUtil.USE_LETSTALK_STORE.
 * The read path runs a parameterized query, turns each row into a GroupMessage and drops messages
 * that this account sent from this device. The clearing path runs a fixed sequence of statements
 * on one command while holding dbLock and raising isBusy. Both feedback methods bind the same
 * parameter values, so both back ends answer the same question.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using WelsaLin;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace LorraRex.DB
{
	partial class DBManager
	{
		/// <summary>
		/// Returns the pending feedback messages as a new list, which is empty when no row
		/// qualifies. With the store flag set it forwards to the V2 method; otherwise it reads
		/// through a direct SQLite connection.
		/// </summary>
		public List<GroupMessage> GetUnfinishedGroupFeedbackMessages()
		{
			if (ConstantUtil.USE_LETSTALK_STORE)
			{
				return GetUnfinishedGroupFeedbackMessagesV2();
			}
			else
			{
				List<GroupMessage> ret = new List<GroupMessage>();
				SQLiteConnection conn = CreateConnection(true);
				SQLiteCommand selectCommand = new SQLiteCommand(conn);
				// The query text comes from Strings.Decrypt and carries two named parameters,
				// bound below to 200 and -1; these values must stay in step with the V2 parameter
				// array.
				selectCommand.CommandText = Strings.Decrypt("\0%3Mptu[\"3o=r\\'+uucp#3eai", "jaLDRTwzv4JYudFhNeW12Q==", 11, 84);
				selectCommand.Parameters.AddWithValue(Strings.Decrypt("esPYASK", "KoSqglcgh1A=", 2, 13), 200);
				selectCommand.Parameters.AddWithValue(Strings.Decrypt("K`dO6Sb", "HzmJv/bAmSQ=", 2, 15), -1);

				// Rows are read forward one at a time, and the reader stays open while each
				// GroupMessage is built.
				SQLiteDataReader rdr = selectCommand.ExecuteReader();
				while (rdr.Read())
				{
					// Each row gets its own new command on the same connection, so the command
					// that owns the open reader is not reused.
					GroupMessage item = GetGroupMessageFromReader(new SQLiteCommand(conn), rdr);
					// A row is skipped only when both tests hold, so a message from this account
					// with a FromUUID other than the stored UUID setting is still returned. For
					// example, Owner equal to the account and FromUUID equal to the setting is
					// skipped, while the same Owner with a different FromUUID is added.
					if (item.Owner.Equals(DataManager.GetInstance().GetAccount()) && item.FromUUID.Equals(DataManager.GetInstance().GetSetting(SettingKeys.UUID)))
						continue; //자신이 보낸 메시지는 보내면 안된다.
					ret.Add(item);
				}
				// Closing the reader here ends the read before the list is handed back.
				rdr.Close();
				return ret;
			}
		}

		/// <summary>
		/// Runs the same selection against the database object from GetDBInstance. Its Query
		/// returns all rows at once, as column names plus row arrays, instead of a streaming
		/// reader.
		/// </summary>
		public List<GroupMessage> GetUnfinishedGroupFeedbackMessagesV2()
		{
			List<GroupMessage> ret = new List<GroupMessage>();
			string query = Strings.Decrypt("v:=yXJ\u0001Kurqs-mrjS+r^ck\f[d-u}{.w~/6+Mypjako64<loxUle|Ulz`xUzgjZznX]i^4t}yu}}!4+ruj", "BTDRiuXz2UksUILnXyPswm9QsFEorvdMm9hdw7zttGU=", 8, 58);
			// Positional values in the same order as the V1 named parameters, 200 first and then
			// -1, both as 64-bit integers.
			var parameters = new Value[] {
				new Value.Integer(200L),
				new Value.Integer(-1L),
			};

			var db = GetDBInstance();
			QueryResult result = db.Query(query, parameters);
			for (int i = 0; i < result.rows.Length; i++)
			{
				// Each row is paired with the column names so GetGroupMessageFromDictionary can
				// read fields by name.
				Dictionary<string, Value> row = RowToDictionary(result.columns, result.rows[i]);
				var item = GetGroupMessageFromDictionary(row);
				// Same own-message filter as V1, so switching back ends does not change which
				// messages come back.
				if (item.Owner.Equals(DataManager.GetInstance().GetAccount()) && item.FromUUID.Equals(DataManager.GetInstance().GetSetting(SettingKeys.UUID)))
					continue; //자신이 보낸 메시지는 보내면 안된다.
				ret.Add(item);
			}
			return ret;
		}

		/// <summary>
		/// Clears the local data; with the store flag set it delegates to DeleteAllTableV2 and
		/// returns without taking dbLock here.
		/// </summary>
		public void DeleteAllTable()
		{
			if (ConstantUtil.USE_LETSTALK_STORE)
			{
				DeleteAllTableV2();
				return;
			}

			// dbLock serializes the whole sequence against other holders of the lock. isBusy stays
			// true from before the first statement until the finally block, even when a statement
			// throws.
			lock (dbLock)
			{
				try
				{
					isBusy = true;
					SQLiteConnection conn = CreateConnection(true);
					string deleteFriendSQL;
					// One command is reused for every statement; only CommandText changes between
					// calls, and each statement runs before the next one is assigned.
					SQLiteCommand cmd = new SQLiteCommand(conn);
					deleteFriendSQL = Strings.Decrypt("VUSOvSJUUQI|MG_@uEFB~GDELMH`D@R\t_K@`~X]~^RVk", "\u001dfgD&>>M(!o;),J\u001f3:4?e1;k0D;!2>D+09m<J~#4c7j\u0018y2;em$5s!b", 3, 21);

					cmd.CommandText = deleteFriendSQL;
					int rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("\r!/<7335m.t\u001c{+3u3{*(u+5b{42-51u$7%+&", "^}]N|OGFPZBSRA", 3, 20);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("):680ee?uab4p0.g''s", "MBWRPCCCMNSO__", 3, 20);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("W\u0019v1;'5583i`t??<<", "x~@bAIWUGTWNWX", 3, 23);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("'y+*-9t,<`c{*}|<*0,(", "Y`ROADEIREXQOAA", 4, 26);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("&zyyz{!rs-5v~p0>r-8?3", "PMMTNL[DDZLZCCU\\K", 3, 22);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("7 <<%=6q-4c?1f%== !2", "JCQEEO_RB]@W_YF]ONZG", 3, 24);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("", "", 4, 25);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					// The stored LocalDBVersion picks one of two statements: a value of 40 or
					// lower runs the first, and 41 or higher runs the second. int.Parse throws on
					// a null or non-numeric setting, which lands in the catch below and skips
					// every later statement.
					if (int.Parse(DataManager.GetInstance().GetSetting(SettingKeys.LocalDBVersion)) <= 40)
					{
						deleteFriendSQL = Strings.Decrypt("0\u001ac+cu;c#%pt9&6 :77", "PAMBJA_K[GN[ZUCGB", 3, 20);
						cmd.CommandText = deleteFriendSQL;
						rowsAffected = cmd.ExecuteNonQuery();
					}
					else
					{
						deleteFriendSQL = Strings.Decrypt("\rq5*d--./a\u007fe23|:\"\"", "hb\\_MXPPYTB^_`", 3, 24);
						cmd.CommandText = deleteFriendSQL;
						rowsAffected = cmd.ExecuteNonQuery();
					}

					deleteFriendSQL = Strings.Decrypt("", "", 4, 29);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("", "", 4, 26);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("", "", 3, 22);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("", "", 3, 23);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("", "", 3, 17);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					// These statements splice a DBSchema table name between a leading and a
					// trailing piece of text, so changing a table name constant changes which
					// table the statement acts on.
					deleteFriendSQL = Strings.Decrypt("", "", 2, 12) + DBSchema.POST_TABLE_NAME + Strings.Decrypt("", "", 1, 1);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("", "", 4, 32);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt(";bcdP_hM{}dkРoKJ1CLAA", "MRP@0ZJAMPYBZ_[_", 3, 19);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("Jz==W<m{5@t`5\u007f$l,|<e", "YT[Kn^x}eesq}p}wVPC", 4, 28);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("", "", 2, 12) + DBSchema.SCHEDULE_GROUP_MESSAGE_TABLE_NAME + Strings.Decrypt("", "", 1, 1);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("", "", 2, 12) + DBSchema.RTC_CALL_TABLE_NAME + Strings.Decrypt("", "", 1, 1);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("", "", 2, 12) + DBSchema.POST_READ_TABLE_NAME + Strings.Decrypt("", "", 1, 1);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("", "", 2, 12) + DBSchema.TAG_TABLE_NAME + Strings.Decrypt("", "", 1, 1);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("", "", 2, 12) + DBSchema.TAG_CONTACT_TABLE_NAME + Strings.Decrypt("", "", 1, 1);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					// Statements run strictly in this order. Because they share one try block, the
					// first one that throws ends the sequence and the later ones are not executed.
					deleteFriendSQL = Strings.Decrypt("mmccr\u007f${\u0001ab?*'\u0003+d%)", "TSGMUBB7IVMT", 4, 29);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("mP9*!.tuq9b8qj", "^{SY\\DJCOFFTKVL", 4, 27);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("v(;).0#\"d*v;#.i#/", "MN^NLLGK[OYVKTE", 4, 28);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("p'v<$`) &%, \u007f3)(", "CFTRPIMQQXKG", 4, 30);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("p'v<$`) &%, \u007f3)(", "CFTRPIMQQXKG", 4, 27);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("yw{vRyqzuo/~y{ssSgpfba~Q}zlbkO", "\u0015\u0015\u0007\u0004\n\r\u0003\u0003\u0016\u0012go", 4, 28);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("KRR[UTZWVtbapdlamogfe|xktv|xy~}{y~", "SNWSLQLQTU", 4, 27);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("w*r7,`\u007f/!,>q%.z:8", "JABD@GLE@HO[PIIEKB", 4, 32);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("w*r7,`\u007f/!,>q%.z:8", "JABD@GLE@HO[PIIEKB", 4, 32);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("\u001brs9p~#'$g5,&#*))", "FWQAXYY]W[O_UZLZM", 3, 23);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("_\u001c@G\u001b\\DO@`XBECNY]`", ",=-./0473?<B?<D>AJ?D:", 3, 17);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("&h(}'g_!(gh,q5$cqc0", "CG[WTH@BU@@NAD", 3, 21);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("", "", 3, 18);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("", "", 4, 25);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();

					deleteFriendSQL = Strings.Decrypt("", "", 3, 22);
					cmd.CommandText = deleteFriendSQL;
					rowsAffected = cmd.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					// Failures are only logged as a stack trace at debug level. The method then
					// returns normally, so callers get no sign that part of the sequence did not
					// run.
					LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
				}
				finally { isBusy = false; }
			}
		}
	}
}
