/*
 * Builds AlbumMediaData, Announce, TempMessage and BroadcastMessage objects from one database row
 * each, read either from a positioned SQLiteDataReader or from a string-keyed map of
 * WelsaLin.Value entries. Every column key comes from a call to dbzi.ro9grkz0. Reader-based
 * methods turn each cell into text and parse it. The Announce and TempMessage map-based methods
 * pass the same keys, in the same order, through GetLongValue, GetStringValue and GetIntValue to
 * the same constructors. None of these methods advance or close the reader, so the caller must
 * call Read first and dispose of the reader afterwards.
 */
using CommunityToolkit.Mvvm.Messaging.__Internals;
using LorraRex.DB.Data;
using Org.BouncyCastle.Asn1.X509.Qualified;
using Org.BouncyCastle.Ocsp;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows.Markup;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// hashType is not read from the row; it defaults to 1 unless the caller passes another
        /// value, and it is applied after construction.
        /// </summary>
        private AlbumMediaData GetAlbumMediaFromReader(SQLiteDataReader reader, int hashType = 1)
        {
            // Each numeric cell goes through ToString and then int.Parse or long.Parse, so a cell
            // stored as text "42" or as the integer 42 both yield 42. A NULL cell becomes an empty
            // string and throws FormatException, and a value outside the int range throws
            // OverflowException. The flag argument is true only when its cell parses to exactly 1,
            // so 0 or 2 both give false.
            AlbumMediaData albumMedia = new AlbumMediaData(
                long.Parse(reader[dbzi.ro9grkz0("", "", 1, 2)].ToString()),
                reader[dbzi.ro9grkz0("", "", 1, 8)].ToString(),
                int.Parse(reader[dbzi.ro9grkz0("", "", 2, 11)].ToString()),
                reader[dbzi.ro9grkz0("", "", 2, 9)].ToString(),
                long.Parse(reader[dbzi.ro9grkz0("", "", 1, 7)].ToString()),
                long.Parse(reader[dbzi.ro9grkz0("", "", 2, 11)].ToString()),
                int.Parse(reader[dbzi.ro9grkz0("", "", 1, 6)].ToString()),
                long.Parse(reader[dbzi.ro9grkz0("", "", 2, 9)].ToString()),
                reader[dbzi.ro9grkz0("", "", 2, 15)].ToString(),
                int.Parse(reader[dbzi.ro9grkz0("", "", 1, 8)].ToString()),
                reader[dbzi.ro9grkz0("", "", 1, 5)].ToString(),
                int.Parse(reader[dbzi.ro9grkz0("", "", 2, 10)].ToString()),
                long.Parse(reader[dbzi.ro9grkz0("", "", 2, 11)].ToString()),
                int.Parse(reader[dbzi.ro9grkz0("", "", 1, 8)].ToString()) == 1,
                reader[dbzi.ro9grkz0("", "", 2, 9)].ToString(),
                long.Parse(reader[dbzi.ro9grkz0("", "", 3, 17)].ToString()));
            // Set after the constructor, so this value replaces whatever HashType the constructor
            // assigned.
            albumMedia.HashType = hashType;
            return albumMedia;
        }
        /// <summary>
        /// Reads the current row of dataReader without calling Read, so the reader must already be
        /// on a row or the indexer throws.
        /// </summary>
        public Announce GetAnnounceFromReader(SQLiteDataReader dataReader)
        {
            // Arguments are positional, so their order must match the Announce constructor. Four
            // of them are text copied as is, and eight are parsed as long or int. A NULL or
            // non-numeric cell in a parsed position throws instead of falling back to a default.
            Announce announce = new Announce(
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 1, 2)].ToString()),
                dataReader[dbzi.ro9grkz0("", "", 1, 5)].ToString(),
                dataReader[dbzi.ro9grkz0("", "", 1, 7)].ToString(),
                dataReader[dbzi.ro9grkz0("", "総ᶛ\uAAD1ⅽ⤍⣼鷌辚", 1, 7)].ToString(),
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 2, 12)].ToString()),
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 2, 10)].ToString()),
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 1, 8)].ToString()),
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 2, 11)].ToString()),
                int.Parse(dataReader[dbzi.ro9grkz0("", "", 2, 13)].ToString()),
                int.Parse(dataReader[dbzi.ro9grkz0("", "", 1, 6)].ToString()),
                int.Parse(dataReader[dbzi.ro9grkz0("", "", 2, 10)].ToString()),
                int.Parse(dataReader[dbzi.ro9grkz0("", "", 1, 8)].ToString()));
            return announce;
        }
        /// <summary>
        /// Dictionary counterpart of GetAnnounceFromReader, used when the row arrives as a
        /// key-value map rather than a reader. A missing key throws KeyNotFoundException before any
        /// value is converted.
        /// </summary>
        public Announce GetAnnounceFromDictionary(Dictionary<string, WelsaLin.Value> rowMap)
        {
            // Keys and argument order mirror GetAnnounceFromReader exactly, so a change to one
            // method must be copied to the other to keep both sources producing equal objects.
            Announce announce = new Announce(
                GetLongValue(rowMap[dbzi.ro9grkz0("", "", 1, 2)]),
                GetStringValue(rowMap[dbzi.ro9grkz0("", "", 1, 5)]),
                GetStringValue(rowMap[dbzi.ro9grkz0("", "", 1, 7)]),
                GetStringValue(rowMap[dbzi.ro9grkz0("", "総ᶛ\uAAD1ⅽ⤍⣼鷌辚", 1, 7)]),
                GetLongValue(rowMap[dbzi.ro9grkz0("", "", 2, 12)]),
                GetLongValue(rowMap[dbzi.ro9grkz0("", "", 2, 10)]),
                GetLongValue(rowMap[dbzi.ro9grkz0("", "", 1, 8)]),
                GetLongValue(rowMap[dbzi.ro9grkz0("", "", 2, 11)]),
                GetIntValue(rowMap[dbzi.ro9grkz0("", "", 2, 13)]),
                GetIntValue(rowMap[dbzi.ro9grkz0("", "", 1, 6)]),
                GetIntValue(rowMap[dbzi.ro9grkz0("", "", 2, 10)]),
                GetIntValue(rowMap[dbzi.ro9grkz0("", "", 1, 8)]));
            return announce;
        }
        /// <summary>
        /// Builds a TempMessage from five cells of the current row: one long, then three strings
        /// copied as text, then another long.
        /// </summary>
        public TempMessage GetTempMessageFromReader(SQLiteDataReader dataReader)
        {
            TempMessage tempMessage = new TempMessage(
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 1, 2)].ToString()),
                dataReader[dbzi.ro9grkz0("", "", 3, 18)].ToString(),
                dataReader[dbzi.ro9grkz0("", "", 3, 20)].ToString(),
                dataReader[dbzi.ro9grkz0("", "", 4, 27)].ToString(),
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 3, 24)].ToString()));
            return tempMessage;
        }
        /// <summary>
        /// Map-based twin of GetTempMessageFromReader with the same keys and order. Conversion of
        /// each value is left to the Get*Value helpers.
        /// </summary>
        public TempMessage GetTempMessageFromDictionary(Dictionary<string, WelsaLin.Value> rowMap)
        {
            TempMessage tempMessage = new TempMessage(
                GetLongValue(rowMap[dbzi.ro9grkz0("", "", 1, 2)]),
                GetStringValue(rowMap[dbzi.ro9grkz0("", "", 3, 18)]),
                GetStringValue(rowMap[dbzi.ro9grkz0("", "", 3, 20)]),
                GetStringValue(rowMap[dbzi.ro9grkz0("", "", 4, 27)]),
                GetLongValue(rowMap[dbzi.ro9grkz0("", "", 3, 24)]));
            return tempMessage;
        }
        /// <summary>
        /// No dictionary-based counterpart is shown for BroadcastMessage, so rows for it are read
        /// only through a SQLiteDataReader.
        /// </summary>
        public BroadcastMessage GetBroadcastMessageFromReader(SQLiteDataReader dataReader)
        {
            // Twenty-five positional arguments, so inserting or reordering one shifts every later
            // argument. The boolean argument is true only when its cell parses to 1.
            BroadcastMessage broadcastMessage = new BroadcastMessage(
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 1, 2)].ToString()),
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 1, 8)].ToString()),
                dataReader[dbzi.ro9grkz0("", "", 1, 3)].ToString(),
                dataReader[dbzi.ro9grkz0("", "", 1, 5)].ToString(),
                dataReader[dbzi.ro9grkz0("", "", 1, 8)].ToString(),
                dataReader[dbzi.ro9grkz0("", "", 2, 15)].ToString(),
                dataReader[dbzi.ro9grkz0("", "", 2, 11)].ToString(),
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 1, 4)].ToString()),
                int.Parse(dataReader[dbzi.ro9grkz0("", "", 1, 6)].ToString()),
                int.Parse(dataReader[dbzi.ro9grkz0("", "", 2, 10)].ToString()),
                int.Parse(dataReader[dbzi.ro9grkz0("", "", 1, 8)].ToString()),
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 1, 7)].ToString()),
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 1, 5)].ToString()),
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 1, 7)].ToString()),
                int.Parse(dataReader[dbzi.ro9grkz0("", "", 2, 9)].ToString()),
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 1, 7)].ToString()),
                dataReader[dbzi.ro9grkz0("", "", 2, 16)].ToString(),
                int.Parse(dataReader[dbzi.ro9grkz0("", "", 2, 11)].ToString()),
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 2, 9)].ToString()),
                int.Parse(dataReader[dbzi.ro9grkz0("", "", 1, 4)].ToString()) == 1,
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 2, 9)].ToString()),
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 2, 11)].ToString()),
                dataReader[dbzi.ro9grkz0("", "", 2, 9)].ToString(),
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 4, 26)].ToString()),
                long.Parse(dataReader[dbzi.ro9grkz0("", "", 2, 9)].ToString()));
            // The object is returned without further setup, unlike GetAlbumMediaFromReader, which
            // sets HashType afterwards.
            return broadcastMessage;
        }

    }
}
