/*
 * Builds ContactPQKey, ContactKey, GroupKey and QuoteMessage records from database rows. Each has
 * two forms: one reads the current row of an open SQLiteDataReader by column name, and the other
 * reads a string-keyed dictionary of Value cells. The reader forms turn every cell into text with
 * ToString and then parse it, while the dictionary forms leave conversion to GetStringValue,
 * GetLongValue and GetIntValue. The key builders catch any failure, log its stack trace at debug
 * level and return null, so callers must check for null. The quote builders have no such guard and
 * let exceptions reach the caller.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using LorraRex.DB.Data.Chat;
using LorraRex.Util;
using WelsaLin;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Controls;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Reads only the reader's current row, so the caller must already have called Read. A
        /// missing column, a NULL cell or non-numeric text in the hash, time or info columns makes
        /// the indexer or long.Parse throw; that exception is caught and the method returns null.
        /// </summary>
        public ContactPQKey GetContactPQKeyFromReader(SQLiteDataReader dataReader)
        {
            ContactPQKey contactPQKey = null;
            try
            {
                contactPQKey = new ContactPQKey(
                        dataReader[ContactPQKey.KEY_CATEGORY].ToString(),
                        long.Parse(dataReader[ContactPQKey.KEY_HASH].ToString()),
                        dataReader[ContactPQKey.KEY_PRIVATE].ToString(),
                        dataReader[ContactPQKey.KEY_PUBLIC].ToString(),
                        long.Parse(dataReader[ContactPQKey.KEY_TIME].ToString()),
                        long.Parse(dataReader[ContactPQKey.KEY_INFO].ToString()));
            }
            catch (Exception e)
            {
                // Only the stack trace is logged, not the exception message, and the exception is
                // swallowed, so a null result is the caller's only sign of failure.
                LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
            }
            return contactPQKey;
        }
        /// <summary>
        /// If a column name is absent from rowMap, the indexer throws KeyNotFoundException, which
        /// is caught below. A row missing any of the six entries therefore gives null, never a
        /// partly filled key.
        /// </summary>
        public ContactPQKey GetContactPQKeyFromDictionary(Dictionary<string, Value> rowMap)
        {
            ContactPQKey contactPQKey = null;
            try
            {
                contactPQKey = new ContactPQKey(
                        GetStringValue(rowMap[ContactPQKey.KEY_CATEGORY]),
                        GetLongValue(rowMap[ContactPQKey.KEY_HASH]),
                        GetStringValue(rowMap[ContactPQKey.KEY_PRIVATE]),
                        GetStringValue(rowMap[ContactPQKey.KEY_PUBLIC]),
                        GetLongValue(rowMap[ContactPQKey.KEY_TIME]),
                        GetLongValue(rowMap[ContactPQKey.KEY_INFO])
                    );
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
            }
            return contactPQKey;
        }
        public ContactKey GetContactKeyFromReader(SQLiteDataReader dataReader)
        {
            ContactKey contactKey = null;
            try
            {
                // An empty info cell becomes -1, and ToString also returns an empty string for a
                // database NULL. For example, "" gives -1 and "42" gives 42. The other numeric
                // cells have no such fallback, so a NULL there throws and the method returns null.
                contactKey = new ContactKey(
                        long.Parse(dataReader[ContactKey.KEY_CONTACTID].ToString()),
                        int.Parse(dataReader[ContactIDKey.KEY_VERSION].ToString()),
                        dataReader[ContactKey.KEY_CATEGORY].ToString(),
                        long.Parse(dataReader[ContactKey.KEY_HASH].ToString()),
                        long.Parse(dataReader[ContactIDKey.KEY_TIME].ToString()),
                        int.Parse(dataReader[ContactIDKey.KEY_TIME].ToString()),
                        dataReader[ContactIDKey.KEY_INFO].ToString() == ""? -1 : long.Parse(dataReader[ContactIDKey.KEY_INFO].ToString())
                        );
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
            }
            return contactKey;
        }
        public ContactKey GetContactKeyFromDictionary(Dictionary<string, Value> rowMap)
        {
            ContactKey contactKey = null;
            try
            {
                // Unlike the reader form, info goes straight to GetLongValue with no empty-to--1
                // rule, so an empty or null cell converts however that helper decides.
                contactKey = new ContactKey(
                        GetLongValue(rowMap[ContactKey.KEY_CONTACTID]),
                        GetIntValue(rowMap[ContactIDKey.KEY_VERSION]),
                        GetStringValue(rowMap[ContactKey.KEY_CATEGORY]),
                        GetLongValue(rowMap[ContactKey.KEY_HASH]),
                        GetLongValue(rowMap[ContactIDKey.KEY_TIME]),
                        GetIntValue(rowMap[ContactIDKey.KEY_TIME]),
                        GetLongValue(rowMap[ContactIDKey.KEY_INFO])
                        );
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
            }
            return contactKey;
        }
        public GroupKey GetGroupKeyFromReader(SQLiteDataReader dataReader)
        {
            GroupKey contactKey = null;
            try
            {
                // Built in the same way as a contact key, except that the fifth argument comes
                // from the group id column; the same rule turning empty info into -1 applies.
                contactKey = new GroupKey(
                        long.Parse(dataReader[ContactKey.KEY_CONTACTID].ToString()),
                        int.Parse(dataReader[ContactIDKey.KEY_VERSION].ToString()),
                        dataReader[ContactKey.KEY_CATEGORY].ToString(),
                        long.Parse(dataReader[ContactKey.KEY_HASH].ToString()),
                        long.Parse(dataReader[GroupKey.KEY_GROUP_ID].ToString()),
                        int.Parse(dataReader[ContactIDKey.KEY_TIME].ToString()),
                        dataReader[ContactIDKey.KEY_INFO].ToString()  == "" ? -1 : long.Parse(dataReader[ContactIDKey.KEY_INFO].ToString())
                        );
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
            }
            return contactKey;
        }
        public GroupKey GetGroupKeyFromDictionary(Dictionary<string, Value> rowMap)
        {
            GroupKey contactKey = null;
            try
            {
                // Dictionary counterpart of the group reader; a missing group id or other entry
                // throws KeyNotFoundException, which is caught, so the method returns null.
                contactKey = new GroupKey(
                        GetLongValue(rowMap[ContactKey.KEY_CONTACTID]),
                        GetIntValue(rowMap[ContactIDKey.KEY_VERSION]),
                        GetStringValue(rowMap[ContactKey.KEY_CATEGORY]),
                        GetLongValue(rowMap[ContactKey.KEY_HASH]),
                        GetLongValue(rowMap[GroupKey.KEY_GROUP_ID]),
                        GetIntValue(rowMap[ContactIDKey.KEY_TIME]),
                        GetLongValue(rowMap[ContactIDKey.KEY_INFO])
                        );
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
            }
            return contactKey;
        }
        /// <summary>
        /// There is no try block, so a parse failure or missing column reaches the caller instead
        /// of producing null. isAlbumMedia chooses the column for the second, text argument: true
        /// reads ChatAlbumMedia.KEY_HASH and false reads ChatMedia.KEY_HASH.
        /// </summary>
        public QuoteMessage GetQuoteMessageFromReader(SQLiteDataReader dataReader, bool isAlbumMedia)
        {
            return new QuoteMessage(
                    long.Parse(dataReader[ChatMedia.KEY_ID].ToString()),
                    dataReader[isAlbumMedia ? ChatAlbumMedia.KEY_HASH : ChatMedia.KEY_HASH].ToString(),
                    dataReader[ChatMedia.KEY_NAME].ToString(),
                    int.Parse(dataReader[ChatMedia.KEY_WIDTH].ToString()),
                    int.Parse(dataReader[ChatMedia.KEY_HEIGHT].ToString()),
                    long.Parse(dataReader[ChatAlbumMedia.KEY_HASH].ToString())
                    );
        }
        /// <summary>
        /// Mirrors the reader form on a dictionary row. A missing entry throws KeyNotFoundException
        /// straight to the caller, and isAlbumMedia picks the hash column the same way.
        /// </summary>
        public QuoteMessage GetQuoteMessageFromDictionary(Dictionary<string, Value> rowMap, bool isAlbumMedia)
        {
            return new QuoteMessage(
                    GetLongValue(rowMap[ChatMedia.KEY_ID]),
                    GetStringValue(rowMap[isAlbumMedia ? ChatAlbumMedia.KEY_HASH : ChatMedia.KEY_HASH]),
                    GetStringValue(rowMap[ChatMedia.KEY_NAME]),
                    GetIntValue(rowMap[ChatMedia.KEY_WIDTH]),
                    GetIntValue(rowMap[ChatMedia.KEY_HEIGHT]),
                    GetLongValue(rowMap[ChatAlbumMedia.KEY_HASH])
                    );
        }
    }
}
