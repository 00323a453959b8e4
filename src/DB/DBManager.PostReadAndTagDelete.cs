/*
 * Reads and writes per-note read times, and deletes or renames tag records along with their member
 * rows. Each non-V2 public method checks ConstantUtil.USE_TALLERA_STORE. When it is set, the
 * method hands off to a V2 counterpart that runs placeholder-bound statements through the
 * TalleraDb instance from GetDBInstance. Otherwise it builds a SQLite command on a connection from
 * CreateConnection(true). UpdatePostReadTimeV2 and DeleteTagInfoV2 raise the shared isBusy flag
 * while they work, clear it in finally, and log and swallow exceptions.
 */
using System.Linq;
using System;

using LorraRex.DB.Data;
using LorraRex.Model;
using LorraRex.Util;
using WelsaLin;

using System.Data.SQLite;
using log4net.Repository.Hierarchy;
using System.Security.AccessControl;
using static System.Runtime.InteropServices.JavaScript.JSType;
using log4net.Util;
using System.Windows;
using Windows.UI.Popups;
using Windows.UI.Core;
using System.Diagnostics;
using System.IO.Pipes;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /* POST------------------------------------------------------ */
        public long GetPostReadTimeV2(long noteId)
        {
            // Stays 0 when no row matches the note id, so a caller sees the same result for a note
            // with no stored time as for a stored zero.
            long postReadTime = 0;

            string query = $"select {DBSchema.POST_READ_TIME} from {DBSchema.POST_READ_TABLE_NAME} where {DBSchema.POST_NOTE_ID} = ?";
            Value[] value = { new Value.Integer(noteId) };

            TalleraDb talleraDb = GetDBInstance();
            var queryResult = talleraDb.Query(query, value);
            // Only the first column of the first returned row is used; any further rows are
            // ignored.
            if (queryResult.rows.Length > 0)
            {
                postReadTime = DBUtility.GetLongValue(queryResult.rows[0].values[0]);
            }

            return postReadTime;
        }


        public void UpdatePostReadTime(long noteId, long readTime)
        {
            // When the flag is set the V2 call returns here, so the SQLite path below never runs
            // for that call.
            if(ConstantUtil.USE_TALLERA_STORE)
            {
                UpdatePostReadTimeV2(noteId, readTime);
                return;
            }

            SQLiteConnection cnn = CreateConnection(true);
            SQLiteCommand cmd = new SQLiteCommand(cnn);
            // Both values are longs, so they are written into the statement text directly rather
            // than bound as parameters.
            cmd.CommandText = $"insert or replace into {DBSchema.POST_READ_TABLE_NAME} ({DBSchema.POST_NOTE_ID},{DBSchema.POST_READ_TIME}) values ({noteId},{readTime});";
            cmd.ExecuteNonQuery();
        }

        public void UpdatePostReadTimeV2(long noteId, long readTime)
        {
            try
            {
                // Set before any database work and reset in finally, so the flag drops back to
                // false even when Execute throws.
                isBusy = true;
                string query = $"insert or replace into {DBSchema.POST_READ_TABLE_NAME} ({DBSchema.POST_NOTE_ID},{DBSchema.POST_READ_TIME}) values (?, ?)";
                Value[] value = { new Value.Integer(noteId), new Value.Integer(readTime) };

                TalleraDb talleraDb = GetDBInstance();
                talleraDb.Execute(query, value);
            }
            catch (Exception e)
            {
                // The exception is logged at debug level and not rethrown, so the caller gets no
                // signal that the write failed.
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdatePostReadTimeV2() ::::: " + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /* TAG----------------------------------------------------- */
        public void DeleteTagInfo(long tagId)
        {
            if(ConstantUtil.USE_TALLERA_STORE)
            {
                DeleteTagInfoV2(tagId);
                return;
            }

            SQLiteConnection cnn = CreateConnection(true);

            SQLiteCommand cmd = new SQLiteCommand(cnn);
            cmd.CommandText = $"delete from {DBSchema.TAG_TABLE_NAME} where {DBSchema.TAG_ID} = {tagId};";

            // The first statement ends with a semicolon, so appending the second builds one
            // command text; a single ExecuteNonQuery then removes both the tag row and the rows
            // linking members to that tag id.
            cmd.CommandText = cmd.CommandText + $"delete from {DBSchema.TAG_CONTACT_TABLE_NAME} where {DBSchema.TAG_CONTACT_ID} = {tagId}";
            cmd.ExecuteNonQuery();
        }

        public void DeleteTagInfoV2(long tagId)
        {
            try
            {
                isBusy = true;
                TalleraDb talleraDb = GetDBInstance();

                string query = $"delete from {DBSchema.TAG_TABLE_NAME} where {DBSchema.TAG_ID} = ?";
                // The same one-element array is reused for the second delete, because both
                // statements filter on the tag id alone.
                Value[] value = { new Value.Integer(tagId) };
                talleraDb.Execute(query, value);

                // Runs only after the tag row delete succeeds; if the first Execute throws,
                // control jumps to the catch and member rows are left in place.
                query = $"delete from {DBSchema.TAG_CONTACT_TABLE_NAME} where {DBSchema.TAG_CONTACT_ID} = ?";
                talleraDb.Execute(query, value);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "DeleteTagInfoV2() ::::: " + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        public void DeleteTagContact(long tagId, object memberObject)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                DeleteTagContactV2(tagId, memberObject);
                return;
            }

            SQLiteConnection cnn = CreateConnection(true);
            SQLiteCommand cmd = new SQLiteCommand(cnn);

            // Picks the member's user id and type code from its runtime type. An object of any
            // other type, or null, matches no branch, so nothing is deleted.
            if (memberObject is Contact)
            {
                Contact member = memberObject as Contact;
                // Bot accounts are matched under the BOT type code and all other contacts under
                // USER. A bot whose row was stored as USER would therefore not be removed.
                cmd.CommandText = $"delete from {DBSchema.TAG_CONTACT_TABLE_NAME} where {DBSchema.TAG_CONTACT_ID} = {tagId} and {DBSchema.TAG_CONTACT_USER_ID} = {member.UserId} and {DBSchema.TAG_CONTACT_TYPE} = {((member.IsBotAccount()) ? (int)DBConstant.TagContactType.BOT : (int)DBConstant.TagContactType.USER)}";
                cmd.ExecuteNonQuery();
            }
            else if (memberObject is GroupInfo)
            {
                GroupInfo member = memberObject as GroupInfo;
                // Groups use their ID in the user id column with the GROUP type code, so a group
                // and a user sharing the same numeric id stay distinct.
                cmd.CommandText = $"delete from {DBSchema.TAG_CONTACT_TABLE_NAME} where {DBSchema.TAG_CONTACT_ID} = {tagId} and {DBSchema.TAG_CONTACT_USER_ID} = {member.ID} and {DBSchema.TAG_CONTACT_TYPE} = {(int)DBConstant.TagContactType.GROUP}";
                cmd.ExecuteNonQuery();
            }
            else if (memberObject is TagContactData)
            {
                TagContactData member = memberObject as TagContactData;
                // TagContactData carries its own stored type code, which is used as is instead of
                // being derived.
                cmd.CommandText = $"delete from {DBSchema.TAG_CONTACT_TABLE_NAME} where {DBSchema.TAG_CONTACT_ID} = {tagId} and {DBSchema.TAG_CONTACT_USER_ID} = {member.UserId} and {DBSchema.TAG_CONTACT_TYPE} = {member.ContactType}";
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Unlike the other V2 writers, this method has no try/catch and does not touch isBusy, so
        /// exceptions from Execute reach the caller.
        /// </summary>
        public void DeleteTagContactV2(long tagId, object memberObject)
        {
            if (memberObject is Contact)
            {
                Contact member = memberObject as Contact;
                string query = $"delete from {DBSchema.TAG_CONTACT_TABLE_NAME} where {DBSchema.TAG_CONTACT_ID} = ? and {DBSchema.TAG_CONTACT_USER_ID} = ? and {DBSchema.TAG_CONTACT_TYPE} = ?";
                // Three bound values, in placeholder order: tag id, user id, type code. For a bot
                // contact the type code is the BOT value.
                Value[] value = { new Value.Integer(tagId), new Value.Integer(member.UserId), new Value.Integer((member.IsBotAccount()) ? (int)DBConstant.TagContactType.BOT : (int)DBConstant.TagContactType.USER) };
                TalleraDb talleraDb = GetDBInstance();
                talleraDb.Execute(query, value);
            }
            else if (memberObject is GroupInfo)
            {
                GroupInfo member = memberObject as GroupInfo;
                string query = $"delete from {DBSchema.TAG_CONTACT_TABLE_NAME} where {DBSchema.TAG_CONTACT_ID} = ? and {DBSchema.TAG_CONTACT_USER_ID} = ? and {DBSchema.TAG_CONTACT_TYPE} = ?";
                Value[] value = { new Value.Integer(tagId), new Value.Integer(member.ID), new Value.Integer((int)DBConstant.TagContactType.GROUP) };
                TalleraDb talleraDb = GetDBInstance();
                talleraDb.Execute(query, value);
            }
            else if (memberObject is TagContactData)
            {
                TagContactData member = memberObject as TagContactData;
                string query = $"delete from {DBSchema.TAG_CONTACT_TABLE_NAME} where {DBSchema.TAG_CONTACT_ID} = ? and {DBSchema.TAG_CONTACT_USER_ID} = ? and {DBSchema.TAG_CONTACT_TYPE} = ?";
                Value[] value = { new Value.Integer(tagId), new Value.Integer(member.UserId), new Value.Integer(member.ContactType) };
                TalleraDb talleraDb = GetDBInstance();
                talleraDb.Execute(query, value);
            }
        }


        public void UpdateTagName(long tagId, string newTagName)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateTagNameV2(tagId, newTagName);
                return;
            }

            SQLiteConnection cnn = CreateConnection(true);
            SQLiteCommand cmd = new SQLiteCommand(cnn);

            // Only the name is bound through the "?" parameter; the tag id is written into the
            // text as a long.
            cmd.CommandText = $"update {DBSchema.TAG_TABLE_NAME} set {DBSchema.TAG_NAME} = ? " +
                $"where {DBSchema.TAG_ID} = {tagId}";
            cmd.Parameters.AddWithValue("?", newTagName);
            cmd.ExecuteNonQuery();
        }
    }
}
