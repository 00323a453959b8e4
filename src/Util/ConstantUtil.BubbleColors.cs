/*
 * Maps a bubble color index to icon resources and text colors, reads a few feature flags from the
 * account, settings and language, and turns strings into Base64 DES ciphertext and back. The icon
 * getters all use the same grouping of indexes, while the text color getters index into one of two
 * parallel ten-entry palettes. EnCryp and DesCryp derive the same key and IV the same way, so
 * DesCryp(EnCryp(s)) returns s.
 */
using LorraRex.Data;
using LorraRex.DB;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using static LorraRex.Data.DataConstant;

namespace LorraRex.Util
{
    public partial class ConstantUtil
    {
        /// <summary>
        /// GetTestApiCount reports true only when this public flag is set and the current account
        /// matches one fixed account name.
        /// </summary>
        public static bool TEST_API_COUNT = false;
        /// <summary>
        /// Ten ARGB codes indexed by bubble color 0 to 9; GetReadTextColor reads from this list and
        /// ColorCodeList2 is its parallel palette for GetReadTextColor2.
        /// </summary>
        public static List<string> ColorCodeList1 = new()
        {
            "#FFE16373", "#FFEA9F0A", "#FF7ED03D", "#FF1BB50F", "#FF3ab0ed",
            "#FF448bf4", "#FF9570e8", "#FFb96de6", "#FF555555", "#FFFFFFFF"
        };

        public static List<string> ColorCodeList2 = new()
        {
            "#FFc23141", "#FFd78F25", "#FF6EAC50", "#FF5E875A", "#FF247BA0",
            "#FF0072BC", "#FF755BB6", "#FFB04693", "#FF4B4B4B", "#FFFFFFFF"
        };

        public static string GetCommentImage(int colorIndex)
        {
            // Indexes 4, 7 and any value of 8 or more pick the _BLACK image; every other value,
            // negatives included, gets the plain image.
            return colorIndex switch
            {
                4 or 7 => IMAGES.COMMENT_BLACK,
                _ when colorIndex >= 8 => IMAGES.COMMENT_BLACK,
                _ => IMAGES.COMMENT,
            };
        }

        public static string GetVoiceImage(int colorIndex)
        {
            // Same index grouping as the other icon getters, but the alternate image here is
            // VOICE_BLUE.
            return colorIndex switch
            {
                4 or 7 => IMAGES.VOICE_BLUE,
                _ when colorIndex >= 8 => IMAGES.VOICE_BLUE,
                _ => IMAGES.VOICE,
            };
        }

        public static string GetVoicePauseImage(int colorIndex)
        {
            return colorIndex switch
            {
                4 or 7 => IMAGES.VOICE_PAUSE_BLACK,
                _ when colorIndex >= 8 => IMAGES.VOICE_PAUSE_BLACK,
                _ => IMAGES.VOICE_PAUSE,
            };
        }

        public static string GetCallIcon(int colorIndex)
        {
            return colorIndex switch
            {
                4 or 7 => IMAGES.CALL_BLACK,
                _ when colorIndex >= 8 => IMAGES.CALL_BLACK,
                _ => IMAGES.CALL,
            };
        }

        public static string GetCallCancelIcon(int colorIndex)
        {
            return colorIndex switch
            {
                4 or 7 => IMAGES.RECALL_BLACK,
                _ when colorIndex >= 8 => IMAGES.RECALL_BLACK,
                _ => IMAGES.RECALL,
            };
        }

        public static string GetReadTextColor(int colorIndex)
        {
            // For example, 2 returns ColorCodeList1[2] "#FF7ED03D", 8 returns TBACK and 12 returns
            // WHITE. A negative index reaches the list and throws ArgumentOutOfRangeException.
            if (colorIndex == 4 || colorIndex > 9)
            {
                return COLOR_CODE.WHITE;
            }
            else if(colorIndex == 8)
            {
                return COLOR_CODE.TBACK;
            }
            return ColorCodeList1[colorIndex];
        }

        public static string GetReadTextColor2(int colorIndex)
        {
            // This differs from GetReadTextColor only in returning WHITE for 8 and in using the
            // second palette, so 2 gives "#FF6EAC50".
            if (colorIndex == 4 || colorIndex > 9)
            {
                return COLOR_CODE.WHITE;
            }
            else if (colorIndex == 8)
            {
                return COLOR_CODE.WHITE;
            }
            return ColorCodeList2[colorIndex];
        }

        public static bool LoadDefaultRemoteSetting()
        {
            // An empty BACK_LANGUAGE short-circuits to false before the current language is
            // compared.
            if (DataConstant.BACK_LANGUAGE.Equals("")) return false;
            return LanguageUtil.GetLanguage().Equals(DataConstant.BACK_LANGUAGE);
        }

        public static bool GetTestApiCount()
        {
            return (TEST_API_COUNT && DataManager.GetInstance().GetAccount().Equals("sampleuser"));
        }
        
        public static bool GetShowDraft()
        {
            return (DataManager.GetInstance().GetSetting(SettingKeys.ShowDraft).Equals("1"));
        }
        
        public static bool GetEnableNoteAlbumVideo(string myAccount)
        {
            var isNoteAlbumEnabled = false;
            // The local flag is false, so the result always equals IsInWhiteList(myAccount).
            return isNoteAlbumEnabled ? true : IsInWhiteList(myAccount);//공지작성 사진, 비디오 업로드 활성화 여부
        }

        /// <summary>
        /// 암호화
        /// </summary>
        public static string EnCryp(string mainStr)
        {
            try
            {
                DESCryptoServiceProvider desCryptoProvider = new();
                MD5CryptoServiceProvider md5CryptoProvider = new();
                Rfc2898DeriveBytes pdb = new("areyousure?", md5CryptoProvider.ComputeHash(Encoding.UTF8.GetBytes("areyousure?")));
                // Key and IV come from one derived byte stream in this order: the first 8 bytes
                // (DES KeySize 64 / 8) form the key and the next 8 form the IV. DesCryp must draw
                // them in the same order or decryption fails.
                desCryptoProvider.Key = pdb.GetBytes(desCryptoProvider.KeySize / 8);
                desCryptoProvider.IV = pdb.GetBytes(desCryptoProvider.BlockSize / 8);
                byte[] mainBytes;
                byte[] encBytes;
                mainBytes = Encoding.UTF8.GetBytes(mainStr);
                encBytes = desCryptoProvider.CreateEncryptor().TransformFinalBlock(mainBytes, 0, mainBytes.Length);
                return Convert.ToBase64String(encBytes);
            }
            catch(Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(ConstantUtil), "Encryption failed");
                // On failure the input comes back unchanged, so a caller cannot tell plaintext
                // from ciphertext by the result.
                return mainStr;
            }            
        }

        /// <summary>
        /// 복호화
        /// </summary>
        public static string DesCryp(string mainStr)
        {
            DESCryptoServiceProvider desCryptoProvider = new();
            MD5CryptoServiceProvider md5CryptoProvider = new();
            Rfc2898DeriveBytes pdb = new("areyousure?", md5CryptoProvider.ComputeHash(Encoding.UTF8.GetBytes("areyousure?")));
            desCryptoProvider.Key = pdb.GetBytes(desCryptoProvider.KeySize / 8);
            desCryptoProvider.IV = pdb.GetBytes(desCryptoProvider.BlockSize / 8);
            // Nothing is caught here: bad Base64 throws FormatException and a bad key or padding
            // throws CryptographicException to the caller.
            byte[] mainBytes = Convert.FromBase64String(mainStr);
            byte[] decBytes = desCryptoProvider.CreateDecryptor().TransformFinalBlock(mainBytes, 0, mainBytes.Length);
            return Encoding.UTF8.GetString(decBytes);
        }
    }
}
