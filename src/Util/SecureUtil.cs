/*
 * Gathers static helpers for hashing, hex and Base64 conversion, AES encryption, RSA key handling
 * and a combined post-quantum and elliptic-curve key agreement. KEM keys come from the native oqs
 * library through the P/Invoke declarations, and X25519 keys come from BouncyCastle. The Base64
 * secrets from GenerateECDHSecret and KemEncap or KemDecap feed DeriveAesKeyHKDF, which produces a
 * 64-character lowercase hex AES key. For safe-box content, KeyShuffle turns a 64-character key
 * and a 40-character hash into a hex key and IV, which ConvertHexStringToByte hands as bytes to
 * EncryptAESMessage or DecryptAESMessage. ShuffleRSAPrivateKey and RollbackRSAPrivateKey permute
 * fixed 64-character blocks of a private key string, and the rollback undoes the shuffle; the only
 * state is static string and constant fields.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using JWT;
using JWT.Algorithms;
using JWT.Serializers;
using System.Runtime.InteropServices;
using System.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Digests;

namespace LorraRex.Util
{
    /// <summary>
    /// All members are static; each method works only from its arguments and the constant and
    /// static fields below.
    /// </summary>
    class SecureUtil
    {
        public static string SECRET_KEY = "LETSTALKSECRET";
        public const string PQ_HASH_CONTENT_KEY = "LetstalkPQHashKey";
        public const string DEFAULT_SALT = "letstalk";
        // パスワードなどの文字列をバイト列にする時の文字コード
        public const string DEFUALT_STRING_ENCODING = "UTF-8";
        /// <summary>
        /// Passed as the HKDF info bytes in DeriveAesKeyHKDF, so changing it changes every derived
        /// AES key and breaks agreement with any peer still using the old value.
        /// </summary>
        public const string DEFAULT_INFO = "key_version1";
        /// <summary>
        /// EncryptQrStr hashes this with SHA-256 to get the 32-byte AES key and hashes
        /// DESKTOP_AUTH_ROOT_IV below with MD5 to get the 16-byte IV.
        /// </summary>
        private static string DESKTOP_AUTH_ROOT_KEY = "LetstalkDesktopAuthRootKey"; 
        private static string DESKTOP_AUTH_ROOT_IV = "LetstalkDesktopAuthRootIV"; 
        private const int KeyBlockRSA = 64;
        private const string ML_KEM_1024 = "ML-KEM-1024";
        /// <summary>
        /// Byte count used for the random seed in CreateAesKey, for the X25519 shared-secret buffer
        /// and for the HKDF output length.
        /// </summary>
        private const int AES_KEY_LENGTH = 32;

        /// <summary>
        /// Native bindings into oqs.dll, loaded from the x64 subfolder. The managed byte arrays are
        /// buffers that the native code fills, and the KEM methods below treat IntPtr.Zero from
        /// OQS_KEM_new and any nonzero return code as failure.
        /// </summary>
        [DllImport("x64\\oqs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr OQS_KEM_new(string method_name);

        [DllImport("x64\\oqs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OQS_KEM_keypair(IntPtr kem, byte[] public_key, byte[] secret_key);

        [DllImport("x64\\oqs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OQS_KEM_encaps(IntPtr kem, byte[] ciphertext, byte[] shared_secret, byte[] public_key);

        [DllImport("x64\\oqs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OQS_KEM_decaps(IntPtr kem, byte[] shared_secret, byte[] ciphertext, byte[] secret_key);

        /// <summary>
        /// 64-character alphabet from which RandomString draws each character.
        /// </summary>
        private static string alphabet = "3sHkZxtObD9VmjPdB8KacNAIp6TEMFJgsdfRcvXi4y7YuUr0WwqSeQzhGnflL2o5";
        /// <summary>
        /// Builds a string of the given length by picking each character independently from
        /// alphabet, and a length of 0 gives an empty string; ShuffleRSAPrivateKey uses it to pad
        /// keys up to 2048 characters.
        /// </summary>
        public static string RandomString(int length)
        {
            Random random = new Random();
            StringBuilder strBuilder = new StringBuilder();
            for (int i = 0; i < length; i++)
            {
                // Append one from alph each time through
                strBuilder.Append(alphabet[random.Next(alphabet.Length)]);
            }
            return strBuilder.ToString(); // return the random string
        }

        /// <summary>
        /// Encodes the UTF-8 bytes of the text as a single-line Base64 string, which DecodeBase64
        /// reverses.
        /// </summary>
        public static string EncodeBase64(string input)
        {
            var bytes = Encoding.GetEncoding(CommonConstant.CHARSET_UTF8).GetBytes(input);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Same as EncodeBase64, but InsertLineBreaks splits the output into lines of 76
        /// characters.
        /// </summary>
        public static string EncodeBase64WithLineBreaks(string input)
        {
            var bytes = Encoding.GetEncoding(CommonConstant.CHARSET_UTF8).GetBytes(input);
            return Convert.ToBase64String(bytes, Base64FormattingOptions.InsertLineBreaks);
        }

        public static RSA CreateRSAKeyPair()
        {
            // create rsa key pair
            return RSA.Create(2048);
        }

        /// <summary>
        /// Returns the UTF-8 text of a Base64 string, or an empty string when the input is not
        /// valid Base64, so an empty result can mean either case.
        /// </summary>
        public static string DecodeBase64(string input)
        {
            var decoded = "";
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(input));
            }
            catch (Exception)
            {
            }

            return decoded;
        }

        /// <summary>
        /// Hashes the bytes with SHA-1 and returns the 20-byte digest as 40 uppercase hex
        /// characters.
        /// </summary>
        public static string ByteToSHA1(byte[] data)
        {
            SHA1 md = new SHA1CryptoServiceProvider();
            byte[] b = md.ComputeHash(data);
            return ConvertHexByteToString(b);
        }

        /// <summary>
        /// Concatenates topic, the value of TimeUtil.GetCurrentMilliseconds() and userName in that
        /// order, then SHA-1 hashes the UTF-8 bytes into 40 uppercase hex characters.
        /// </summary>
        public static string CreateHashContentKey(string topic, string userName)
        {
            string key = topic + TimeUtil.GetCurrentMilliseconds() + userName;
            return ByteToSHA1(Encoding.GetEncoding(CommonConstant.CHARSET_UTF8).GetBytes(key));
        }

        /// <summary>
        /// Feeds the whole array to BouncyCastle's Sha224Digest; DoFinal then writes the 28-byte
        /// digest, which is returned as 56 uppercase hex characters.
        /// </summary>
        public static string ByteToSHA224(byte[] data)
        {
            Sha224Digest digest = new Sha224Digest();
            digest.BlockUpdate(data, 0, data.Length);
            byte[] result = new byte[digest.GetDigestSize()];
            digest.DoFinal(result, 0);
            return ConvertHexByteToString(result);
        }

        /// <summary>
        /// Returns the 32-byte SHA-256 digest as 64 uppercase hex characters; several key builders
        /// below lowercase this output.
        /// </summary>
        public static string ByteToSHA256(byte[] data)
        {
            SHA256 md = new SHA256CryptoServiceProvider();
            byte[] b = md.ComputeHash(data);
            return ConvertHexByteToString(b);
        }

        /// <summary>
        /// Returns the 48-byte SHA-384 digest as 96 uppercase hex characters.
        /// </summary>
        public static string ByteToSHA384(byte[] data)
        {
            SHA384 md = new SHA384CryptoServiceProvider();
            byte[] b = md.ComputeHash(data);
            return ConvertHexByteToString(b);
        }

        /// <summary>
        /// BitConverter.ToString gives pairs such as "0A-FF", and removing the dashes leaves
        /// uppercase hex, so {0x0A, 0xFF} becomes "0AFF".
        /// </summary>
        public static string ConvertHexByteToString(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// Parses two hex characters per byte in either case, so "0aff" gives {0x0A, 0xFF}. An
        /// odd-length string throws when the last Substring runs past the end, and a non-hex pair
        /// throws FormatException.
        /// </summary>
        public static byte[] ConvertHexStringToByte(string hex)
        {
            int lenHex = hex.Length;
            byte[] bytes = new byte[lenHex / 2];
            for (int i = 0; i < lenHex; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Hashes 32 cryptographically random bytes with SHA-256, so each call yields a fresh
        /// 64-character uppercase hex key.
        /// </summary>
        public static string CreateAesKey()
        {
            byte[] seedKey = RandomNumberGenerator.GetBytes(AES_KEY_LENGTH);
            return ByteToSHA256(seedKey);
        }

        /// <summary>
        /// Appends the decimal text of the group id to the seed and returns the lowercase hex
        /// SHA-256, so the same seed and id always give the same 64-character key.
        /// </summary>
        public static string CreateGroupAesKey(long goupId, string seedKey)
        {
            string text = seedKey + goupId;
            return ByteToSHA256(Encoding.GetEncoding(CommonConstant.CHARSET_UTF8).GetBytes(text)).ToLower();
        }

        /// <summary>
        /// Same derivation as CreateGroupAesKey, except that the room id string is appended instead
        /// of a numeric group id.
        /// </summary>
        public static string CreatePostAesKey(string roomId, string seedKey)
        {
            string text = seedKey + roomId;
            return ByteToSHA256(Encoding.GetEncoding(CommonConstant.CHARSET_UTF8).GetBytes(text)).ToLower();
        }

        /// <summary>
        /// Undoes ShuffleRSAPrivateKey. The five operations touch disjoint 64-character ranges, and
        /// each swap or reversal is its own inverse, so repeating them in the same order restores
        /// the padded string. The input must be at least 1984 characters long, or Substring throws.
        /// </summary>
        internal static string RollbackRSAPrivateKey(string privateKey)
        {
            // 448 bit data swap from index 832
            string data448 = privateKey.Substring(448, 64);
            string data832 = privateKey.Substring(832, 64);
            // Removing and then inserting blocks of equal length leaves every other index in
            // place, so the second block's offset is still valid after the first replacement.
            privateKey = privateKey.Remove(448, 64);
            privateKey = privateKey.Insert(448, data832);
            privateKey = privateKey.Remove(832, 64);
            privateKey = privateKey.Insert(832, data448);

            //1024 bit data swap from index 1600
            string data1024 = privateKey.Substring(1024, 64);
            string data1600 = privateKey.Substring(1600, 64);
            privateKey = privateKey.Remove(1024, 64);
            privateKey = privateKey.Insert(1024, data1600);
            privateKey = privateKey.Remove(1600, 64);
            privateKey = privateKey.Insert(1600, data1024);

            //1856 bit data swap from index 896
            string data896 = privateKey.Substring(896, 64);
            string data1856 = privateKey.Substring(1856, 64);
            privateKey = privateKey.Remove(896, 64);
            privateKey = privateKey.Insert(896, data1856);
            privateKey = privateKey.Remove(1856, 64);
            privateKey = privateKey.Insert(1856, data896);

            //64 bit data swap from index 1920
            string data64 = privateKey.Substring(64, 64);
            string data1920 = privateKey.Substring(1920, 64);
            privateKey = privateKey.Remove(64, 64);
            privateKey = privateKey.Insert(64, data1920);
            privateKey = privateKey.Remove(1920, 64);
            privateKey = privateKey.Insert(1920, data64);

            //1152 bit data reverse
            string data1152 = privateKey.Substring(1152, 64);
            // After this reversal, the random padding added by ShuffleRSAPrivateKey is still at
            // the front. The return drops everything before the first
            // CommonConstant.RSA_PRIVATE_KEY_HEADER, and if the header is absent, IndexOf gives -1
            // and Substring throws.
            data1152 = Reverse(data1152);
            privateKey = privateKey.Remove(1152, 64);
            privateKey = privateKey.Insert(1152, data1152);

            // remove random string to make rollback key
            return privateKey.Substring(privateKey.IndexOf(CommonConstant.RSA_PRIVATE_KEY_HEADER));
        }

        /// <summary>
        /// Encrypts content with the key and IV that KeyShuffle derives from encodeKey and the
        /// fixed safe-box hash. KeyShuffle runs outside the try, so an encodeKey shorter than 64
        /// characters throws to the caller. Encryption errors, including empty content, are written
        /// to the console and give null.
        /// </summary>
        public static string EncodeSafeBoxContent(string content, string encodeKey)
        {
            string encryptedContent = null;
            string[] keys = KeyShuffle(encodeKey, GetSafeBoxHashContentKey());
            try
            {
                // Encrypt the string to an array of bytes.
                encryptedContent = EncryptAESMessage(ConvertHexStringToByte(keys[0]), ConvertHexStringToByte(keys[1]), content);
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
            }
            return encryptedContent;
        }

        /// <summary>
        /// Mirror of EncodeSafeBoxContent: the same encodeKey reproduces the same key and IV, so
        /// content decrypts only with the key it was encrypted under. Failures print the message
        /// and return null.
        /// </summary>
        public static string DecodeSafeBoxContent(string encryptedContent, string encodeKey)
        {
            string content = null;
            string[] keys = KeyShuffle(encodeKey, GetSafeBoxHashContentKey());
            try
            {
                content = DecryptAESMessage(ConvertHexStringToByte(keys[0]), ConvertHexStringToByte(keys[1]), encryptedContent);
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
            }
            return content;
        }

        private static string SAFEBOX_CONTENT_KEY = "LetstalkSafeBoxKey";

        /// <summary>
        /// Returns the 40-character lowercase SHA-1 hex of SAFEBOX_CONTENT_KEY, which exactly fills
        /// the 40 characters that KeyShuffle reads from its second argument.
        /// </summary>
        private static string GetSafeBoxHashContentKey()
        {
            return ByteToSHA1(Encoding.GetEncoding(CommonConstant.CHARSET_UTF8).GetBytes(SAFEBOX_CONTENT_KEY)).ToLower();
        }

        /// <summary>
        /// Pads a key shorter than 2048 characters with random characters at the front, then swaps
        /// four pairs of 64-character blocks and reverses one more block. A key of 2048 characters
        /// or more is shuffled without padding, and RollbackRSAPrivateKey later finds the key again
        /// by its header.
        /// </summary>
        public static string ShuffleRSAPrivateKey(string privateKey)
        {
            string shufflePrivateKey = privateKey;
            // For example, a 1700-character key gets 348 random characters prepended, so every
            // block below lies inside the 2048-character string, the highest being 1920 to 1983.
            if (privateKey.Length < 2048)
            {
                // Create More
                int len = 2048 - privateKey.Length;
                shufflePrivateKey = shufflePrivateKey.Insert(0, RandomString(len));
            }

            //64 * 7 : 448 bit data swap with index 832
            string data448 = shufflePrivateKey.Substring(448, 64);
            string data832 = shufflePrivateKey.Substring(832, 64);
            shufflePrivateKey = shufflePrivateKey.Remove(448, 64);
            shufflePrivateKey = shufflePrivateKey.Insert(448, data832);
            shufflePrivateKey = shufflePrivateKey.Remove(832, 64);
            shufflePrivateKey = shufflePrivateKey.Insert(832, data448);

            //64 * 16 : 1024 bit data swap with index 1600
            string data1024 = shufflePrivateKey.Substring(1024, 64);
            string data1600 = shufflePrivateKey.Substring(1600, 64);
            shufflePrivateKey = shufflePrivateKey.Remove(1024, 64);
            shufflePrivateKey = shufflePrivateKey.Insert(1024, data1600);
            shufflePrivateKey = shufflePrivateKey.Remove(1600, 64);
            shufflePrivateKey = shufflePrivateKey.Insert(1600, data1024);

            //64 * 14 : 1856 bit data swap with index 896
            string data896 = shufflePrivateKey.Substring(896, 64);
            string data1856 = shufflePrivateKey.Substring(1856, 64);
            shufflePrivateKey = shufflePrivateKey.Remove(896, 64);
            shufflePrivateKey = shufflePrivateKey.Insert(896, data1856);
            shufflePrivateKey = shufflePrivateKey.Remove(1856, 64);
            shufflePrivateKey = shufflePrivateKey.Insert(1856, data896);

            //64 * 1 : 64 bit data swap with index 1920
            string data64 = shufflePrivateKey.Substring(64, 64);
            string data1920 = shufflePrivateKey.Substring(1920, 64);
            shufflePrivateKey = shufflePrivateKey.Remove(64, 64);
            shufflePrivateKey = shufflePrivateKey.Insert(64, data1920);
            shufflePrivateKey = shufflePrivateKey.Remove(1920, 64);
            shufflePrivateKey = shufflePrivateKey.Insert(1920, data64);

            //  64 * 18 : 1152 bit data reverse
            string data1152 = shufflePrivateKey.Substring(1152, 64);
            data1152 = Reverse(data1152);
            shufflePrivateKey = shufflePrivateKey.Remove(1152, 64);
            shufflePrivateKey = shufflePrivateKey.Insert(1152, data1152);
            return shufflePrivateKey;
        }

        /// <summary>
        /// Returns the characters in reverse order; applying it twice gives back the input, which
        /// the shuffle and rollback rely on.
        /// </summary>
        public static string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

         // oriAesKey 64, hashContentKey 40
        public static string[] KeyShuffle(string oriAesKey, string hashContentKey)
        {
            // keys[0] becomes the 64-hex-character (32-byte) AES key and keys[1] the
            // 32-hex-character (16-byte) IV.
            string[] keys = new string[2];
            string[] arr = new string[4];

            // Each of the four rounds hashes a 16-character slice of oriAesKey joined with a
            // 10-character slice of hashContentKey, so both inputs are read in full. At i = 3 the
            // slices are characters 48 to 63 and 30 to 39, and shorter inputs throw. Each arr
            // entry is 40 uppercase hex characters, and the case of oriAesKey changes the hashes.
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = ByteToSHA1(Encoding.UTF8.GetBytes(string.Concat(oriAesKey.Substring(16 * i, 16), hashContentKey.Substring(10 * i, 10))));
            }

            // Picks fixed slices of the four 40-character hashes: twelve 2-character pieces from
            // arr[0] and arr[1], two 4-character, four 3-character, four more 4-character and four
            // 1-character pieces, 64 characters in all. Every start index plus length stays within
            // 40.
            keys[0] = arr[0].Substring(0, 2)
                + arr[0].Substring(10, 2)
                + arr[0].Substring(20, 2)
                + arr[0].Substring(30, 2)
                + arr[1].Substring(0, 2)
                + arr[1].Substring(10, 2)
                + arr[1].Substring(22, 2)
                + arr[1].Substring(32, 2)
                + arr[1].Substring(4, 2)
                + arr[1].Substring(14, 2)
                + arr[1].Substring(26, 2)
                + arr[1].Substring(36, 2)
                + arr[3].Substring(13, 4)
                + arr[3].Substring(23, 4)
                + arr[1].Substring(37, 3)
                + arr[0].Substring(37, 3)
                + arr[2].Substring(37, 3)
                + arr[3].Substring(37, 3)
                + arr[2].Substring(26, 4)
                + arr[3].Substring(26, 4)
                + arr[1].Substring(26, 4)
                + arr[0].Substring(26, 4)
                + arr[3].Substring(1, 1)
                + arr[2].Substring(5, 1)
                + arr[1].Substring(9, 1)
                + arr[2].Substring(13, 1);

            // Builds the IV the same way from single characters and short runs: 8 characters from
            // arr[0], 8 from arr[1], 8 from arr[2] and the first 8 of arr[3], 32 hex characters in
            // all.
            keys[1] = arr[0].Substring(0, 1)
                + arr[0].Substring(9, 2)
                + arr[0].Substring(19, 2)
                + arr[0].Substring(29, 2)
                + arr[0].Substring(39, 1)
                + arr[1].Substring(1, 1)
                + arr[1].Substring(8, 1)
                + arr[1].Substring(11, 1)
                + arr[1].Substring(18, 1)
                + arr[1].Substring(21, 1)
                + arr[1].Substring(28, 1)
                + arr[1].Substring(31, 1)
                + arr[1].Substring(38, 1)
                + arr[2].Substring(0, 1)
                + arr[2].Substring(9, 1)
                + arr[2].Substring(11, 1)
                + arr[2].Substring(18, 1)
                + arr[2].Substring(22, 1)
                + arr[2].Substring(27, 1)
                + arr[2].Substring(33, 1)
                + arr[2].Substring(36, 1)
                + arr[3].Substring(0, 8);
            return keys;
        }

        /// <summary>
        /// Reverses EncryptAESMessage by Base64-decoding the text, running it through a Rijndael
        /// decryptor with the given key and IV and reading the result back as text. Under the
        /// RijndaelManaged defaults of 128-bit blocks, CBC and PKCS7 padding, the IV must be 16
        /// bytes and the key 16, 24 or 32 bytes.
        /// </summary>
        public static string DecryptAESMessage(byte[] Key, byte[] IV, string cipherText)
        {
            // Check arguments.
            if (cipherText == null || cipherText.Length <= 0)
                throw new ArgumentNullException(CommonConstant.WRONG_ARGUMENT);
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException(CommonConstant.WRONG_ARGUMENT + ": Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException(CommonConstant.WRONG_ARGUMENT + ": IV");

            // Declare the RijndaelManaged object
            // used to decrypt the data.
            string plaintext = null;

            // Create an RijndaelManaged object
            // with the specified key and IV.
            using (var rijAlg = new RijndaelManaged())
            {
                // The Key and IV setters check sizes, so a wrongly sized array throws here rather
                // than during decryption.
                rijAlg.Key = Key;
                rijAlg.IV = IV;

                // Create a decrytor to perform the stream transform.
                var decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

                // Create the streams used for decryption.
                using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(cipherText)))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        // StreamReader decodes the plaintext as UTF-8 by default, matching the
                        // StreamWriter in EncryptAESMessage.
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // Read the decrypted bytes from the decrypting stream
                            // and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            return plaintext;
        }

        /// <summary>
        /// Expects Base64 of a DER SubjectPublicKeyInfo and returns null when DecodeX509PublicKey
        /// rejects its layout; invalid Base64 throws FormatException.
        /// </summary>
        public static RSACryptoServiceProvider DecodeRSAPublicKey(string keyString)
        {
            return DecodeX509PublicKey(Convert.FromBase64String(keyString));
        }

        /// <summary>
        /// Imports a Base64 PKCS#1 RSAPrivateKey and discards the count of bytes read; malformed
        /// input throws.
        /// </summary>
        public static RSA DecodeRSAPrivateKey(string keyString)
        {
            RSA rsaKey = RSA.Create();
            rsaKey.ImportRSAPrivateKey(Convert.FromBase64String(keyString), out _);
            return rsaKey;
        }

        /// <summary>
        /// Encrypts the UTF-8 bytes of the AES key with RSA. Passing false to Encrypt selects
        /// PKCS#1 v1.5 padding, which DecodeAESKey matches with RSAEncryptionPadding.Pkcs1, so with
        /// a 2048-bit key the plaintext can be at most 245 bytes.
        /// </summary>
        internal static string EncodeAESKey(string newAesKey, RSACryptoServiceProvider publicKey)
        {
            // 중국어 포함.  UTF8Encoding
            UTF8Encoding ByteConverter = new UTF8Encoding();
            var encryData = ByteConverter.GetBytes(newAesKey);
            var encryptedData = publicKey.Encrypt(encryData, false);
            return Convert.ToBase64String(encryptedData);
        }

        /// <summary>
        /// Base64-decodes and RSA-decrypts an AES key produced by EncodeAESKey; any failure is
        /// logged at debug level and yields an empty string.
        /// </summary>
        internal static string DecodeAESKey(string encry, RSA privateKey)
        {
            try
            {
                encry = encry.Replace(" ", " ");

                // 줄바꿈있으면 디코딩 실패.. 바이너리 값으로 받아서 공백이 있으면 제거해줘야함
                byte[] encryptedData = Convert.FromBase64String(encry);

                var decryptedData = privateKey.Decrypt(encryptedData, RSAEncryptionPadding.Pkcs1);
                return new UTF8Encoding().GetString(decryptedData);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(SecureUtil), e.Message);
            }
            return "";
        }

        /// <summary>
        /// Encrypts the text as UTF-8 with the given key and IV and returns Base64, and an empty
        /// text throws. The same key, IV and text always give the same output, and PKCS7 padding
        /// rounds up to whole 16-byte blocks, so 20 bytes of text become 32.
        /// </summary>
        public static string EncryptAESMessage(byte[] Key, byte[] IV, string plainText)
        {
            // Check arguments.
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException(CommonConstant.WRONG_ARGUMENT);
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException(CommonConstant.WRONG_ARGUMENT + ": Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException(CommonConstant.WRONG_ARGUMENT + ": IV");

            // Declare the RijndaelManaged object
            // used to encrypt the data.
            byte[] encrypted;

            // Create a RijndaelManaged object
            // with the specified key and IV.
            using (var rijAlg = new RijndaelManaged())
            {
                rijAlg.Key = Key;
                rijAlg.IV = IV;

                // Create an encryptor to perform the stream transform.
                var encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);

                // Create the streams used for encryption.
                using (var msEncrypt = new MemoryStream())
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (var swEncrypt = new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                        // Read only after the StreamWriter is disposed: disposing it closes the
                        // CryptoStream, which writes the final padded block, and
                        // MemoryStream.ToArray still works on the closed stream.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Walks the DER bytes by hand through the outer SEQUENCE, the AlgorithmIdentifier
        /// SEQUENCE, the BIT STRING and the inner SEQUENCE of modulus and exponent INTEGERs. Any
        /// unexpected tag returns null, and truncated input can throw from BinaryReader.
        /// </summary>
        public static RSACryptoServiceProvider DecodeX509PublicKey(byte[] x509key)
        {
            // rsaEncryption OID 1.2.840.113549.1.1.1
            byte[] rsaOid = new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 };
            // --------- Set up stream to parse x509 key ----------
            MemoryStream mem = new MemoryStream(x509key);
            BinaryReader binr = new BinaryReader(mem);

            if (binr.ReadByte() != 0x30) return null; // expect SEQUENCE
            ReadASNLength(binr);    //skip the size

            if (binr.ReadByte() != 0x30) return null; // expect algorithm SEQUENCE
            int algLength = ReadASNLength(binr);

            // If this tag is not an OBJECT IDENTIFIER, the byte is still consumed and the OID
            // check is skipped, so the next read looks for the BIT STRING.
            if (binr.ReadByte() == 0x06) // expect OBJECT IDENTIFIER
            {
                int oidLength = ReadASNLength(binr);
                byte[] oid = new byte[oidLength];
                binr.Read(oid, 0, oid.Length);
                // A different OID returns null. Otherwise the skip below assumes that the OID tag
                // and length took two bytes, so with algLength 13 and a 9-byte OID, the 2
                // remaining parameter bytes are skipped.
                if (!oid.SequenceEqual(rsaOid)) return null;
                // skip the remaining algorithm parameters
                binr.ReadBytes(algLength - 2 - oid.Length);
            }

            if (binr.ReadByte() != 0x03) return null; // expect BIT STRING
            ReadASNLength(binr); //skip the size
            binr.ReadByte(); //skip unused bits of the BIT STRING

            // The BIT STRING wraps the SEQUENCE holding the modulus and the public exponent.
            if (binr.ReadByte() != 0x30) return null;
            ReadASNLength(binr); //skip the size

            //------ all public key components are Integer sequences ----
            if (binr.ReadByte() != 0x02) return null;
            var length = ReadASNLength(binr);
            byte[] modulus = new byte[length];
            binr.Read(modulus, 0, modulus.Length);

            // DER adds a 0x00 byte in front when the top bit of a positive INTEGER is set, but
            // RSAParameters wants the unsigned big-endian value, so a 2048-bit modulus read as 257
            // bytes is trimmed to 256.
            if (modulus[0] == 0x00) { // strip off possible leading zero
                var trimmedModulus = new byte[modulus.Length - 1];
                Array.Copy(modulus, 1, trimmedModulus, 0, modulus.Length - 1);
                modulus = trimmedModulus;
            }

            // The exponent follows as a second INTEGER and is imported as read.
            if (binr.ReadByte() != 0x02) return null;
            var exponentLength = ReadASNLength(binr);
            byte[] exponent = new byte[exponentLength];
            binr.Read(exponent, 0, exponent.Length);

            //------- create RSACryptoServiceProvider instance and initialize it----
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            RSAParameters RSAKeyInfo = new RSAParameters { Modulus = modulus, Exponent = exponent };
            rsa.ImportParameters(RSAKeyInfo);
            return rsa;
        }

        /// <summary>
        /// Decodes a DER length. A first byte below 0x80 is the length itself; otherwise its low
        /// bits count the big-endian length bytes that follow. For example, 82 01 0F gives
        /// bytesCount 2 and buffer 00 00 01 0F, which is reversed to 0F 01 00 00 and read as 271.
        /// </summary>
        public static int ReadASNLength(BinaryReader reader)
        {
            //Note: this method reads only 4 byte integers, 
            //since that's all we should use in this code

            int length = reader.ReadByte();
            if ((length & 0x80) == 0x80) //is the length greater than 1 byte
            {
                //count the length of the length
                var bytesCount = length & 0xf;

                //create a buffer to store the length and load it with the count
                //leading zeroes
                var buffer = new byte[4];

                //read into the end of the buffer (assume little-endian arch.)
                reader.Read(buffer, 4 - bytesCount, bytesCount);
                Array.Reverse(buffer);

                //get the value as an int
                length = BitConverter.ToInt32(buffer, 0);
            }
            return length;
        }

        /// <summary>
        /// Hashes the Encoding.Default bytes of the text with MD5 to a 16-byte value, the AES block
        /// size, so the result can serve directly as an IV.
        /// </summary>
        public static byte[] GetIV(string hashContentKey)
        {
            using (MD5 md5 = MD5.Create())
            {
                var input = System.Text.Encoding.Default.GetBytes(hashContentKey);
                return md5.ComputeHash(input);
            }
        }

        /// <summary>
        /// Encrypts the QR text under a fixed key and IV. SHA-256 of DESKTOP_AUTH_ROOT_KEY gives 64
        /// hex characters, a 32-byte AES key whose bytes do not depend on the lowercasing, and MD5
        /// of DESKTOP_AUTH_ROOT_IV gives the 16-byte IV, so equal inputs always produce equal
        /// Base64 output.
        /// </summary>
        public static string EncryptQrStr(string qrStr)
        {
            string hexRootKey = ByteToSHA256(Encoding.GetEncoding(CommonConstant.CHARSET_UTF8).GetBytes(DESKTOP_AUTH_ROOT_KEY)).ToLower();
            byte[] byteRootKey = ConvertHexStringToByte(hexRootKey);
            byte[] byteIV = GetIV(DESKTOP_AUTH_ROOT_IV);
            string encryptedQrStr = EncryptAESMessage(byteRootKey, byteIV, qrStr);
            return encryptedQrStr;
        }

        /// <summary>
        /// Decodes a JWT with a JSON.NET serializer, a UTC clock for validation and HMAC-SHA256,
        /// and returns the string JwtDecoder.Decode produces. Whatever the variable name suggests,
        /// it holds that decoded text, and any exception yields an empty string.
        /// </summary>
        public static string DecodeJwt(string encodeText)
        {
            var dateTime = "";

            // base64
            IJsonSerializer serializer = new JsonNetSerializer();
            IDateTimeProvider provider = new UtcDateTimeProvider();
            IJwtValidator validator = new JwtValidator(serializer, provider);
            IBase64UrlEncoder urlEncoder = new JwtBase64UrlEncoder();
            IJwtAlgorithm algorithm = new HMACSHA256Algorithm();
            IJwtDecoder decoder = new JwtDecoder(serializer, validator, urlEncoder, algorithm);
            try
            {
                dateTime = decoder.Decode(encodeText);
            }
            catch (Exception)
            {
            }

            return dateTime;
        }

        /// <summary>
        /// Sums the UTF-8 byte values of the seed and keeps the remainder modulo 100, giving 0 to
        /// 99; "ab" sums to 97 + 98 = 195, so its key id is 95, and an empty seed gives 0.
        /// </summary>
        public static int GetKeyIdFromSeed(string seed)
        {
            int keyId = 0;
            UTF8Encoding ByteConverter = new UTF8Encoding();
            byte[] asciiByte = ByteConverter.GetBytes(seed);
            for (int i = 0; i < asciiByte.Length; i++)
            {
                byte b = asciiByte[i];
                keyId += b;
            }
            keyId = keyId % 100;
            return keyId;
        }

        /// <summary>
        /// Computes HMAC-SHA256 over the UTF-8 message with the UTF-8 key and returns the 32-byte
        /// MAC as 64 lowercase hex characters.
        /// </summary>
        public static string HMACSHA256(string message, string key)
        {
            UTF8Encoding ByteConverter = new UTF8Encoding();
            byte[] keyByte = ByteConverter.GetBytes(key);
            byte[] messageBytes = ByteConverter.GetBytes(message);
            using (var hmacsha256 = new HMACSHA256(keyByte))
            {
                var hash = hmacsha256.ComputeHash(messageBytes);
                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// PQ-KEM 키 생성
        /// ML-KEM-1024 키생성방식을 사용하여 AES 생성을 위한 키쌍(개인키, 공개키) 생성
        /// </summary>
        /// <returns>KEM PQ private key, public key</returns>
        public static Tuple<string, string> GenerateKemKeyPair()
        {
            // Native KEM handle for the algorithm named by CommonConstant.METHOD_KEM. A zero
            // handle returns two empty strings, just as a failed key generation does.
            var kem = OQS_KEM_new(CommonConstant.METHOD_KEM);
            if (IntPtr.Zero== kem)
            {
                LogUtil.GetInstance().Debug(typeof(SecureUtil), "Error creating ML-KEM-1024 wrapper.");
                return Tuple.Create("", "");
            }

            // The buffers are sized before the call because the native function writes into them:
            // 1568 bytes for the public key and 3168 for the private key.
            int public_key_length = 1568;
            int private_key_length = 3168;
            byte[] public_key = new byte[public_key_length];
            byte[] private_key = new byte[private_key_length];

            int rc = OQS_KEM_keypair(kem, public_key, private_key);
            if (0 != rc)
            {
                LogUtil.GetInstance().Debug(typeof(SecureUtil), "Invocation of OQS_KEM_keypair failed. Return code: " + rc);
                return Tuple.Create("", "");
            }

            // The tuple holds the private key first and the public key second, both Base64.
            return Tuple.Create(Convert.ToBase64String(private_key), Convert.ToBase64String(public_key));
        }

        /// <summary>
        /// PQ-KEM 캡슐화
        /// PQ-KEM 공개키를 사용하여 KEM 암호화한 방식을 사용하여 AES 생성을 위한 KEM secret, KEM cipher text 생성
        /// </summary>
        /// <param name="kemPublicKey">PQ KEM의 공개키</param>
        /// <returns>KempSecret, KemCipherText</returns>
        public static Tuple<string, string> KemEncap(string kemPublicKey)
        {
            try
            {
                // Creates the handle as GenerateKemKeyPair does; any failure, including invalid
                // Base64 in kemPublicKey, returns two empty strings.
                var kem = OQS_KEM_new(CommonConstant.METHOD_KEM);
                if (IntPtr.Zero == kem)
                {
                    LogUtil.GetInstance().Debug(typeof(SecureUtil), "Error creating ML-KEM-1024 wrapper.");
                    return Tuple.Create("", "");
                }

                int public_key_length = 1568;
                int kemSecretLength = 32;
                byte[] kemSecretPublicKey = Convert.FromBase64String(kemPublicKey);
                // The ciphertext buffer reuses the 1568-byte public key length, the shared secret
                // takes 32 bytes, and the native call fills both from the given public key.
                byte[] kemCipher = new byte[public_key_length];
                byte[] kemSecret = new byte[kemSecretLength];

                int rc = OQS_KEM_encaps(kem, kemCipher, kemSecret, kemSecretPublicKey);
                if (0 != rc)
                {
                    LogUtil.GetInstance().Debug(typeof(SecureUtil), "Invocation of OQS_KEM_encaps failed. Return code: " + rc);
                    return Tuple.Create("", "");
                }

                // Returns the shared secret first and the ciphertext second, both Base64; whoever
                // holds the private key recovers the same secret from that ciphertext with
                // KemDecap.
                return Tuple.Create(Convert.ToBase64String(kemSecret), Convert.ToBase64String(kemCipher));
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(SecureUtil), "Error Occured while KemEncap: " + e.Message);
                return Tuple.Create("", "");
            }
        }

        /// <summary>
        /// PQ-KEM 캡슐화
        /// PQ-KEM 공개키를 사용하여 KEM 암호화한 방식을 사용하여 AES 생성을 위한 KEM secret, KEM cipher text 생성
        /// </summary>
        /// <param name="kemPublicKey">PQ-KEM의 공개키</param>
        /// <returns>KempSecret, KemCipherText</returns>
        public static Tuple<string, string> KemEncapAsHexString(string kemPublicKey)
        {
            try
            {
                // Works like KemEncap, except that the shared secret comes back as 64 lowercase
                // hex characters; the ciphertext stays Base64, so it still pairs with either
                // decapsulation method.
                var kem = OQS_KEM_new(CommonConstant.METHOD_KEM);
                if (IntPtr.Zero == kem)
                {
                    LogUtil.GetInstance().Debug(typeof(SecureUtil), "Error creating ML-KEM-1024 wrapper.");
                    return Tuple.Create("", "");
                }

                int public_key_length = 1568;
                int kemSecretLength = 32;
                byte[] kemSecretPublicKey = Convert.FromBase64String(kemPublicKey);
                byte[] kemCipher = new byte[public_key_length];
                byte[] kemSecret = new byte[kemSecretLength];

                int rc = OQS_KEM_encaps(kem, kemCipher, kemSecret, kemSecretPublicKey);
                if (0 != rc)
                {
                    LogUtil.GetInstance().Debug(typeof(SecureUtil), "Invocation of OQS_KEM_encaps failed. Return code: " + rc);
                    return Tuple.Create("", "");
                }

                return Tuple.Create(ConvertHexByteToString(kemSecret).ToLower(), Convert.ToBase64String(kemCipher));
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(SecureUtil), "Error Occured while KemEncap: " + e.Message);
                return Tuple.Create("", "");
            }
        }

        /// <summary>
        /// PQ-KEM 복호화
        /// PQ-KEM 개인키를 사용하여 KEM 복호화한 방식을 사용하여 AES 생성을 위한 KEM secret 생성
        /// </summary>
        /// <param name="kemPrivateKey">PQ-KEM의 개인키</param>
        /// <param name="ciphertext">PQ-KEM에서 KemEncap 하여 생성된 ciphertext</param>
        /// <returns>KemSecret</returns>
        public static string KemDecap(string kemPrivateKey, string ciphertext)
        {
            try
            {
                // Recovers the 32-byte shared secret from a Base64 ciphertext and a Base64 private
                // key and returns it as Base64, so for a matching key pair it equals the first
                // item of KemEncap. Every failure returns an empty string.
                var kem = OQS_KEM_new(CommonConstant.METHOD_KEM);
                if (IntPtr.Zero == kem)
                {
                    LogUtil.GetInstance().Debug(typeof(SecureUtil), "Error creating ML-KEM-1024 wrapper.");
                    return "";
                }

                int kemSecretLength = 32;
                byte[] kemSecret = new byte[kemSecretLength];

                int rc = OQS_KEM_decaps(kem, kemSecret, Convert.FromBase64String(ciphertext), Convert.FromBase64String(kemPrivateKey));
                if (0 != rc)
                {
                    LogUtil.GetInstance().Debug(typeof(SecureUtil), "Invocation of OQS_KEM_decaps failed. Return code: " + rc);
                    return "";
                }

                return Convert.ToBase64String(kemSecret);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(SecureUtil), "Error Occured while KemDecap: " + e.Message);
                return "";
            }
        }

        /// <summary>
        /// PQ-KEM 복호화
        /// PQ-KEM 개인키를 사용하여 KEM 복호화한 방식을 사용하여 AES 생성을 위한 KEM secret 생성
        /// </summary>
        /// <param name="kemPrivateKey">PQ-KEM의 개인키</param>
        /// <param name="ciphertext">PQ-KEM에서 KemEncap 하여 생성된 ciphertext</param>
        /// <returns>KemSecret</returns>
        public static string KemDecapAsHexString(string kemPrivateKey, string ciphertext)
        {
            try
            {
                // Hex counterpart of KemDecap, matching the secret format of KemEncapAsHexString.
                // A native failure returns an empty string but an exception returns null, so
                // callers need to check for both.
                var kem = OQS_KEM_new(CommonConstant.METHOD_KEM);
                if (IntPtr.Zero == kem)
                {
                    LogUtil.GetInstance().Debug(typeof(SecureUtil), "Error creating ML-KEM-1024 wrapper.");
                    return "";
                }

                int kemSecretLength = 32;
                byte[] kemSecret = new byte[kemSecretLength];

                int rc = OQS_KEM_decaps(kem, kemSecret, Convert.FromBase64String(ciphertext), Convert.FromBase64String(kemPrivateKey));
                if (0 != rc)
                {
                    LogUtil.GetInstance().Debug(typeof(SecureUtil), "Invocation of OQS_KEM_decaps failed. Return code: " + rc);
                    return "";
                }

                return ConvertHexByteToString(kemSecret).ToLower();
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(SecureUtil), "Error Occured while KemDecap: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Generate ECDH key pair
        /// for AES key generation
        /// </summary>
        public static Tuple<string, string> GenerateECDHKeyPair()
        {
            // Creates an X25519 key pair with a SecureRandom source; both keys encode to 32 bytes
            // and are returned as Base64, private key first, in the format GenerateECDHSecret
            // decodes.
            var keyPairGenerator = new X25519KeyPairGenerator();
            keyPairGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 256));
            var keyPair = keyPairGenerator.GenerateKeyPair();
            var privateKey = (X25519PrivateKeyParameters)keyPair.Private;
            var publicKey = (X25519PublicKeyParameters)keyPair.Public;
            return Tuple.Create(Convert.ToBase64String(privateKey.GetEncoded()), Convert.ToBase64String(publicKey.GetEncoded()));
        }

        /// <summary>
        /// Computes the X25519 agreement of one side's private key with the other side's public
        /// key, so both sides get the same 32 bytes, returned as Base64. Bad Base64 or short keys
        /// are logged and give an empty string.
        /// </summary>
        public static string GenerateECDHSecret(string ecdhPrivateKey, string ecdhPublicKey)
        {
            try
            {
                var publicKey = DecodeEcdhPublicKey(ecdhPublicKey);
                var privateKey = DecodeEcdhPrivateKey(ecdhPrivateKey);
                // An X25519 agreement is 32 bytes, equal to AES_KEY_LENGTH, so this buffer is
                // filled exactly.
                var sharedSecret = new byte[AES_KEY_LENGTH];
                privateKey.GenerateSecret(publicKey, sharedSecret, 0);
                return Convert.ToBase64String(sharedSecret);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(SecureUtil), "Error Occurred while generating ECDH secret: " + ex.Message);
                return "";
            }
        }

        private static X25519PrivateKeyParameters DecodeEcdhPrivateKey(string ecdhPrivateKey)
        {
            byte[] privateKeyBytes = Convert.FromBase64String(ecdhPrivateKey);
            // Reads the key bytes from offset 0; an array shorter than the key size throws, which
            // GenerateECDHSecret catches.
            return new X25519PrivateKeyParameters(privateKeyBytes, 0);
        }

        private static X25519PublicKeyParameters DecodeEcdhPublicKey(string ecdhPublicKey)
        {
            byte[] publicKeyBytes = Convert.FromBase64String(ecdhPublicKey);
            return new X25519PublicKeyParameters(publicKeyBytes, 0);
        }

        /// <summary>
        /// Derive Aes Key using HKDF
        /// </summary>
        public static string DeriveAesKeyHKDF(string ecdhSecret, string kemSecret, string salt)
        {
            // HKDF with SHA-256: the extract step uses the UTF-8 salt as HMAC key over the ECDH
            // secret followed by the KEM secret, and Expand stretches the result with DEFAULT_INFO
            // to 32 bytes, returned as 64 lowercase hex characters. Both secrets must be Base64,
            // so the hex secrets from the AsHexString methods do not fit, and both peers must use
            // the same salt and order. Any failure returns an empty string.
            string res = "";
            try
            {
                var ByteConverter = new UTF8Encoding();
                byte[] combinedSecret = Concatenate(Convert.FromBase64String(ecdhSecret), Convert.FromBase64String(kemSecret));
                using (var hmac = new HMACSHA256(ByteConverter.GetBytes(salt)))
                {
                    byte[] prk = hmac.ComputeHash(combinedSecret);
                    res = ConvertHexByteToString(Expand(prk, ByteConverter.GetBytes(DEFAULT_INFO), AES_KEY_LENGTH)).ToLower();
                }
            }
            catch (Exception) {}
            return res;
        }

        /// <summary>
        /// HKDF expand: each round computes T(n) = HMAC(prk, T(n-1) + info + n), starting from an
        /// empty T and n = 1, and copies as much as still fits. For 32 bytes one SHA-256 round is
        /// enough; for 40 bytes the first round copies 32 and the second 8, after which generated
        /// is 64 and the loop ends.
        /// </summary>
        private static byte[] Expand(byte[] prk, byte[] info, int keyLength)
        {
            using (var hmac = new HMACSHA256(prk))
            {
                byte[] okm = new byte[keyLength];
                byte[] t = new byte[0];
                int generated = 0;
                byte counter = 1;

                while (generated < keyLength)
                {
                    // Starts each round from a fresh HMAC state keyed with prk.
                    hmac.Initialize();
                    byte[] round = hmac.ComputeHash(Concatenate(t, info, new byte[] { counter }));
                    Array.Copy(round, 0, okm, generated, Math.Min(round.Length, keyLength - generated));
                    generated += round.Length;
                    t = round;
                    counter++;
                }

                return okm;
            }
        }

        /// <summary>
        /// Joins the arrays in argument order into one new array; the first pass sums the lengths
        /// so the result is allocated only once.
        /// </summary>
        private static byte[] Concatenate(params byte[][] arrays)
        {
            int length = 0;
            foreach (byte[] array in arrays)
            {
                length += array.Length;
            }

            byte[] result = new byte[length];
            int pos = 0;
            foreach (byte[] array in arrays)
            {
                Array.Copy(array, 0, result, pos,
                    array.Length);
                pos += array.Length;
            }
            return result;
        }

        /// <summary>
        /// Tests whether the private and public keys belong together: a throwaway key pair plays
        /// the other party, and the agreement of our private key with its public key must equal the
        /// agreement of its private key with our public key.
        /// </summary>
        public static bool CheckECDHKey(string ecdhPrivateKey, string ecdhPublicKey)
        {
            // public key of 'me' = ecdhPublicKey -> generate my secret with my private key 
            var pairKey = GenerateECDHKeyPair(); // another user's key pair. 
            var mySecret = GenerateECDHSecret(ecdhPrivateKey, pairKey.Item2);
            var anotherSecret = GenerateECDHSecret(pairKey.Item1, ecdhPublicKey);
            return mySecret.Equals(anotherSecret);
        }

        /// <summary>
        /// Tests a KEM key pair by encapsulating with the public key and decapsulating the
        /// ciphertext with the private key. The pair matches when both Base64 secrets are equal,
        /// and an empty encapsulation result gives false.
        /// </summary>
        public static bool CheckKemKey(string kemPrivateKey, string kemPublicKey)
        {
            var kemResult = KemEncap(kemPublicKey);
            if (kemResult.Item1.Length == 0 || kemResult.Item2.Length == 0)
            {
                return false;
            }
            var kemSecret = KemDecap(kemPrivateKey, kemResult.Item2);
            return kemResult.Item1 == kemSecret;
        }
    }

}
