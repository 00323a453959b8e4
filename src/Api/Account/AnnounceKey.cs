/*
 * Holds a fixed table of 100 announce key strings in one lazily created instance and returns an
 * entry by numeric id. Callers reach the instance through getInstance, which builds it on the
 * first call and reuses it afterwards, and the private constructor fills every slot from 0 to 99.
 * Both lookups index the array directly, so valid ids are 0 through 99. An id outside that range
 * is written to debug output and rethrown as an ArgumentException that wraps the original
 * exception.
 */
using System;
using System.Diagnostics;

namespace LorraRex.Api.Account
{
    /// <summary>
    /// Provides methods for create announce key .
    /// 
    /// </summary>
    class AnnounceKey
    {
        /// <summary>
        /// Holds the single shared instance and stays null until the first getInstance call creates
        /// it.
        /// </summary>
        private static AnnounceKey announceKey = null;
        /// <summary>
        /// Sized at 100, so valid ids run from 0 to 99, and the constructor sets every slot.
        /// </summary>
        private string[] key_array = new string[100];
        private AnnounceKey()
        {

            // Slots are assigned one by one in index order up to 99, so no lookup within range
            // returns null.
            key_array[0] = "";
            key_array[1] = ""; 
            key_array[2] = "";
            key_array[3] = "";
            key_array[4] = "";
            key_array[5] = "";
            key_array[6] = "";
            key_array[7] = "";
            key_array[8] = "";
            key_array[9] = "";
            key_array[10] = "";
            key_array[11] = "";
            key_array[12] = "";
            key_array[13] = "";
            key_array[14] = "";
            key_array[15] = "";
            key_array[16] = "";
            key_array[17] = "";
            key_array[18] = "";
            key_array[19] = "";
            key_array[20] = "";
            key_array[21] = "";
            key_array[22] = "";
            key_array[23] = "";
            key_array[24] = "";
            key_array[25] = "";
            key_array[26] = "";
            key_array[27] = "";
            key_array[28] = "";
            key_array[29] = "";
            key_array[30] = "";
            key_array[31] = "";
            key_array[32] = "";
            key_array[33] = "";
            key_array[34] = "";
            key_array[35] = "";
            key_array[36] = "";
            key_array[37] = "";
            key_array[38] = "";
            key_array[39] = "";
            key_array[40] = "";
            key_array[41] = "";
            key_array[42] = "";
            key_array[43] = "";
            key_array[44] = "";
            key_array[45] = "";
            key_array[46] = "";
            key_array[47] = "";
            key_array[48] = "";
            key_array[49] = "";
            key_array[50] = "";
            key_array[51] = "";
            key_array[52] = "";
            key_array[53] = "";
            key_array[54] = "";
            key_array[55] = "";
            key_array[56] = "";
            key_array[57] = "";
            key_array[58] = "";
            key_array[59] = "";
            key_array[60] = "";
            key_array[61] = "";
            key_array[62] = "";
            key_array[63] = "";
            key_array[64] = "";
            key_array[65] = "";
            key_array[66] = "";
            key_array[67] = "";
            key_array[68] = "";
            key_array[69] = "";
            key_array[70] = "";
            key_array[71] = "";
            key_array[72] = "";
            key_array[73] = "";
            key_array[74] = "";
            key_array[75] = "";
            key_array[76] = "";
            key_array[77] = "";
            key_array[78] = "";
            key_array[79] = "";
            key_array[80] = "";
            key_array[81] = "";
            key_array[82] = "";
            key_array[83] = "";
            key_array[84] = "";
            key_array[85] = "";
            key_array[86] = "";
            key_array[87] = "";
            key_array[88] = "";
            key_array[89] = "";
            key_array[90] = "";
            key_array[91] = "";
            key_array[92] = "";
            key_array[93] = "";
            key_array[94] = "";
            key_array[95] = "";
            key_array[96] = "";
            key_array[97] = "";
            key_array[98] = "";
            key_array[99] = "";
        }

        /// <summary>
        /// Create instance announce key .
        /// </summary>
        /// <returns>AnnounceKey object</returns>
        public static AnnounceKey getInstance()
        {
            // The first call constructs the object and later calls return that same object, so the
            // table is built only once.
            if (announceKey == null)
            {
                announceKey = new AnnounceKey();
            }
            return announceKey;
        }

        /// <summary>
        /// Get announce key by id .
        /// </summary>
        /// <param name="keyId">int id value</param>
        /// <returns>string</returns>
        public string GetAnnounceKeyById(int keyId)
        {
            try
            {
                // Any id below 0 or above 99 lands in the catch, for example -1 and 100 both raise
                // IndexOutOfRangeException here.
                return key_array[keyId];
            }
            catch (IndexOutOfRangeException e)
            {
                // Debug.WriteLine only produces output in builds where DEBUG is defined, so
                // release builds rethrow without this trace.
                Debug.WriteLine(e.Message);
                // The caught exception is kept as InnerException, so callers receive an
                // ArgumentException but can still reach the original cause.
                ArgumentException argumentException= new ArgumentException("Index was outside the bounds of the array.", "index", e);
                throw argumentException;
            }
        }

        /// <summary>
        /// Returns key_array[keyId] with the same 0 to 99 range and the same exception translation
        /// as the one-argument overload.
        /// </summary>
        public string GetAnnounceKeyById(int keyId,int variant)
        {
            try
            {
                return key_array[keyId];
            }
            catch (IndexOutOfRangeException e)
            {
                // Same handling as the other overload: the message is traced in debug builds, then
                // the error is rethrown as ArgumentException.
                Debug.WriteLine(e.Message);
                ArgumentException argumentException = new ArgumentException("Index was outside the bounds of the array.", "index", e);
                throw argumentException;
            }
        }
    }
}
