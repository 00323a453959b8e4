/*
 * Writes single columns of the user and contact tables for the one row picked by id. Each public
 * Update method checks ConstantUtil.USE_TALLERA_STORE. When the flag is set, it hands the same
 * arguments to its V2 twin, which sends a positional-parameter statement through the object
 * returned by GetDBInstance. Otherwise it builds a System.Data.SQLite command on the connection
 * from CreateConnection(true). Both paths set the shared isBusy flag while working and clear it in
 * finally, so the flag drops back to false even when the statement throws. Errors are logged and
 * swallowed, never rethrown to the caller.
 */
using System;
using System.Data.SQLite;
using LorraRex.DB.Data;
using LorraRex.DB.ResultSet;
using LorraRex.Entity;
using LorraRex.Util;
using Microsoft.VisualBasic.FileIO;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using FileAttribute = LorraRex.DB.Data.FileAttribute;
using LorraRex.DB.View;
using View_Conversation = LorraRex.DB.View.Conversation;
using View_Message = LorraRex.DB.View.Message;
using View_ContactConversation = LorraRex.DB.View.ContactConversation;
using Data_Attachment = LorraRex.DB.Data.Attachment;

namespace LorraRex.DB;

internal partial class DBManager
{
    /// <summary>
    /// Returns how many user rows the update changed. The result is 0 both when no row has this id
    /// and when the statement throws, so callers cannot tell those cases apart. With the store flag
    /// set, the count comes from UpdatePKeyCreateDateV2 instead.
    /// </summary>
    public int UpdatePKeyCreateDate(long id, long default_key_create_date)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            return UpdatePKeyCreateDateV2(id, default_key_create_date);
        }

        var result = 0;
        var oconn = CreateConnection(true);
        try
        {
            isBusy = true;
            var cmdQuery = new SQLiteCommand(oconn);

            // Only the new date is bound as a parameter. The id is a long, so its ToString becomes
            // a plain integer literal in the WHERE clause, for example "where id = 42;".
            var strQuery = "update user set default_key_create_date = @default_key_create_date where id = " +
                           id + ";";
            cmdQuery.CommandText = strQuery;

            cmdQuery.Parameters.AddWithValue("@default_key_create_date", default_key_create_date);

            // ExecuteNonQuery returns the number of rows the UPDATE matched, and that number
            // becomes the method's return value.
            result = cmdQuery.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // Only the stack trace is logged, not the message, and result keeps its initial 0.
            LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
        }
        finally
        {
            isBusy = false;
        }

        return result;
    }

    /// <summary>
    /// Gets its count differently from the SQLite path: RETURNING id makes the UPDATE yield one row
    /// per updated record, so rows.Length equals the number of changed rows. An unknown id gives an
    /// empty result and therefore 0, and a thrown exception also leaves 0.
    /// </summary>
    public int UpdatePKeyCreateDateV2(long id, long default_key_create_date)
    {
        var result = 0;
        try
        {
            isBusy = true;
            var query = "UPDATE user SET default_key_create_date = ? WHERE id = ? RETURNING id";
            // Positional ? markers are filled in array order. The date must stay first for SET and
            // the id second for WHERE; swapping them would write the id into
            // default_key_create_date and match on the date.
            var values = new WelsaLin.Value[]
            {
                new WelsaLin.Value.Integer(default_key_create_date),
                new WelsaLin.Value.Integer(id)
            };
            var db = GetDBInstance();
            var talleraResult = db.Query(query, values);
            result = talleraResult.rows.Length;
        }
        catch (Exception ex)
        {
            LogUtil.GetInstance().Debug(typeof(DBManager), "UpdatePKeyCreateDateV2(): " + ex.Message);
        }
        finally
        {
            isBusy = false;
        }

        return result;
    }

    /// <summary>
    /// Void, so the caller gets no signal when the update fails or when no contact has contact.ID.
    /// Only contact.ID is read from the object; its other fields are ignored.
    /// </summary>
    public void UpdateStatusMessage(Contact contact, string statusMessage)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            UpdateStatusMessageV2(contact, statusMessage);
        }
        else
        {
            var oconn = CreateConnection(true);
            try
            {
                isBusy = true;
                var cmdQuery = new SQLiteCommand(oconn);

                // Only the new text is bound; contact.ID is pasted into the statement as a number.
                var strQuery = "update contact set status_message = @status_message where id = " + contact.ID + ";";
                cmdQuery.CommandText = strQuery;
                cmdQuery.Parameters.AddWithValue("@status_message", statusMessage);
                cmdQuery.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }
    }

    /**
     * update status_message of 'contact'
     * @param contact contact(id, status_message)
     * @param statusMessage message
     */
    public void UpdateStatusMessageV2(Contact contact, string statusMessage)
    {
        try
        {
            isBusy = true;
            var query = "UPDATE contact SET status_message = ? WHERE id = ? ";
            // Array order must match the ? markers: Text(statusMessage) fills SET and
            // Integer(contact.ID) fills WHERE.
            var values = new WelsaLin.Value[]
            {
                new WelsaLin.Value.Text(statusMessage),
                new WelsaLin.Value.Integer(contact.ID)
            };
            var db = GetDBInstance();
            // Execute's outcome is not read, so unlike UpdatePKeyCreateDateV2 no changed-row count
            // is available here.
            db.Execute(query, values);
        }
        catch (Exception ex)
        {
            LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateStatusMessageV2(): " + ex.Message);
        }
        finally
        {
            isBusy = false;
        }
    }

    /// <summary>
    /// colorNum is stored exactly as given, with no range check against the colours available.
    /// </summary>
    public void UpdateTextBubbleColor(Contact contact, int colorNum)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            UpdateTextBubbleColorV2(contact, colorNum);
        }
        else
        {
            var oconn = CreateConnection(true);
            try
            {
                isBusy = true;
                var cmdQuery = new SQLiteCommand(oconn);

                var strQuery = "update contact set text_bubble_color = @text_bubble_color where id = " + contact.ID +
                               ";";
                cmdQuery.CommandText = strQuery;

                // AddWithValue binds the int as an integer column value.
                cmdQuery.Parameters.AddWithValue("@text_bubble_color", colorNum);

                cmdQuery.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }
    }

    /**
     * update text_bubble_color of 'contact'
     * @param contact contact(id)
     * @param colorNum colorPicker index
     */
    public void UpdateTextBubbleColorV2(Contact contact, int colorNum)
    {
        try
        {
            isBusy = true;
            var query = "UPDATE contact SET text_bubble_color = ? WHERE id = ? ";
            // Integer takes colorNum widened to long. SET gets the colour and WHERE gets the id,
            // in that order.
            var values = new WelsaLin.Value[]
            {
                new WelsaLin.Value.Integer(colorNum),
                new WelsaLin.Value.Integer(contact.ID)
            };
            var db = GetDBInstance();
            db.Execute(query, values);
        }
        catch (Exception ex)
        {
            LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateTextBubbleColorV2(): " + ex.Message);
        }
        finally
        {
            isBusy = false;
        }
    }

    /// <summary>
    /// Writes isDelete into the deleted column and never removes the row itself. Any int is
    /// accepted unchecked, so for example 1 and 0 are stored as given.
    /// </summary>
    public void UpdateContactIsDelete(Contact contact, int isDelete)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            UpdateContactIsDeleteV2(contact, isDelete);
        }
        else
        {
            var oconn = CreateConnection(true);
            try
            {
                isBusy = true;
                var cmdQuery = new SQLiteCommand(oconn);

                var strQuery = "update contact set deleted = @deleted where id = " + contact.ID + ";";
                cmdQuery.CommandText = strQuery;

                cmdQuery.Parameters.AddWithValue("@deleted", isDelete);

                cmdQuery.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }
    }

    /**
     * update deleted of 'contact'
     * @param contact id, deleted(platform)
     * @param isDelete deleted
     */
    public void UpdateContactIsDeleteV2(Contact contact, int isDelete)
    {
        try
        {
            isBusy = true;
            var query = "UPDATE contact SET deleted = ? WHERE id = ? ";
            var values = new WelsaLin.Value[]
            {
                new WelsaLin.Value.Integer((long)isDelete),
                new WelsaLin.Value.Integer(contact.ID)
            };
            var db = GetDBInstance();
            db.Execute(query, values);
        }
        catch (Exception ex)
        {
            LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateContactIsDeleteV2() : " + ex.Message);
        }
        finally
        {
            isBusy = false;
        }
    }

    /// <summary>
    /// Writes official into the contact's official column with no validation of the value.
    /// </summary>
    public void UpdateContactOfficial(Contact contact, int official)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            UpdateContactOfficialV2(contact, official);
        }
        else
        {
            var oconn = CreateConnection(true);
            try
            {
                isBusy = true;
                var cmdQuery = new SQLiteCommand(oconn);

                var strQuery = "update contact set official = @official where id = " + contact.ID + ";";
                cmdQuery.CommandText = strQuery;

                cmdQuery.Parameters.AddWithValue("@official", official);

                cmdQuery.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }
    }

    /**
     * update official of 'contact'
     * @param contact contact(id, official)
     * @param official official
     */
    public void UpdateContactOfficialV2(Contact contact, int official)
    {
        try
        {
            isBusy = true;
            var query = "UPDATE contact SET official = ? WHERE id = ? ";
            var values = new WelsaLin.Value[]
            {
                new WelsaLin.Value.Integer((long)official),
                new WelsaLin.Value.Integer(contact.ID)
            };
            var db = GetDBInstance();
            db.Execute(query, values);
        }
        catch (Exception ex)
        {
            LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateContactOfficialV2() : " + ex.Message);
        }
        finally
        {
            isBusy = false;
        }
    }

    /// <summary>
    /// Replaces the remark column for the contact's id. The remark string is stored as passed.
    /// </summary>
    public void UpdateRemark(Contact contact, string remark)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            UpdateRemarkV2(contact, remark);
        }
        else
        {
            var oconn = CreateConnection(true);
            try
            {
                isBusy = true;
                var cmdQuery = new SQLiteCommand(oconn);

                var strQuery = "update contact set remark = @remark where id = " + contact.ID + ";";
                cmdQuery.CommandText = strQuery;

                cmdQuery.Parameters.AddWithValue("@remark", remark);

                cmdQuery.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }
    }

    /**
     * update remark of 'contact'
     * @param contact contact(id, remark)
     * @param remark remark
     */
    public void UpdateRemarkV2(Contact contact, string remark)
    {
        try
        {
            isBusy = true;
            var query = "UPDATE contact SET remark = ? WHERE id = ? ";
            // Text(remark) must stay before Integer(contact.ID) to match the SET and WHERE
            // markers.
            var values = new WelsaLin.Value[]
            {
                new WelsaLin.Value.Text(remark),
                new WelsaLin.Value.Integer(contact.ID)
            };
            var db = GetDBInstance();
            db.Execute(query, values);
        }
        catch (Exception ex)
        {
            // Unlike most V2 methods here, this logs the stack trace after the prefix rather than
            // ex.Message.
            LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateRemarkV2(): " + ex.StackTrace);
        }
        finally
        {
            isBusy = false;
        }
    }

    /// <summary>
    /// Replaces custom_id for the contact's row. On the SQLite path a failure is logged only as a
    /// stack trace.
    /// </summary>
    public void UpdateCustomId(Contact contact, string customId)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            UpdateCustomIdV2(contact, customId);
        }
        else
        {
            var oconn = CreateConnection(true);
            try
            {
                isBusy = true;
                var cmdQuery = new SQLiteCommand(oconn);

                var strQuery = "update contact set custom_id = @custom_id where id = " + contact.ID + ";";
                cmdQuery.CommandText = strQuery;

                cmdQuery.Parameters.AddWithValue("@custom_id", customId);

                cmdQuery.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }
    }

    /**
         * update custom_id of 'contact'
         * @param contact contact(id, custom_id)
         * @param customId contact custom_id
         */
    public void UpdateCustomIdV2(Contact contact, string customId)
    {
        try
        {
            isBusy = true;
            var query = "UPDATE contact SET custom_id = ? WHERE id = ? ";
            var values = new WelsaLin.Value[]
            {
                new WelsaLin.Value.Text(customId),
                new WelsaLin.Value.Integer(contact.ID)
            };
            var db = GetDBInstance();
            db.Execute(query, values);
        }
        catch (Exception ex)
        {
            // Logs only the message, without the method-name prefix the other V2 methods add.
            LogUtil.GetInstance().Debug(typeof(DBManager), ex.Message);
        }
        finally
        {
            isBusy = false;
        }
    }

    /// <summary>
    /// The nickname argument is what lands in the display_name column on both paths.
    /// </summary>
    public void UpdateDisplayName(Contact contact, string nickname)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            UpdateDisplayNameV2(contact, nickname);
        }
        else
        {
            var oconn = CreateConnection(true);
            try
            {
                isBusy = true;
                var cmdQuery = new SQLiteCommand(oconn);

                var strQuery = "update contact set display_name = @display_name where id = " + contact.ID + ";";
                cmdQuery.CommandText = strQuery;

                cmdQuery.Parameters.AddWithValue("@display_name", nickname);

                cmdQuery.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }
    }

    /**
     * update display_name of 'contact'
     * @param contact contact(id, display_name)
     * @param nickname contact display_name
     */
    public void UpdateDisplayNameV2(Contact contact, string nickname)
    {
        try
        {
            isBusy = true;
            var query = "UPDATE contact SET display_name = ? WHERE id = ? ";
            // Text(nickname) fills SET and Integer(contact.ID) fills WHERE; the order of the array
            // decides which marker each value binds to.
            var values = new WelsaLin.Value[]
            {
                new WelsaLin.Value.Text(nickname),
                new WelsaLin.Value.Integer(contact.ID)
            };
            var db = GetDBInstance();
            db.Execute(query, values);
        }
        catch (Exception ex)
        {
            LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateDisplayNameV2(): " + ex.Message);
        }
        finally
        {
            isBusy = false;
        }
    }
}
