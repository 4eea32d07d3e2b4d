/*
 * Small shared helpers: text cleanup for GameObject names, TimeSpan rounding, and the AES
 * encryption that wraps billing commands as Base64 text lines. The AES object is built lazily by
 * the first encrypt or decrypt call and reused in both directions afterwards.
 */
using System.Text;
using System;
using UnityEngine;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace GALMEZA
{
	public static class Utils
	{
        #region Strings

        static RijndaelManaged _aes;
        static byte[] _cryptKey;
        static string _initializationVector;
        const string CRYPT_KEY = "CRYPT_KEY_HERE16";
        const string INITIALIZATION_VECTOR = "INIT_VECTOR_HERE";

        public static string RemoveBracketsInText(string txt)
        {
            // The non-greedy match removes each parenthesised run separately, and trailing spaces
            // are then trimmed. Example: "Enemy (Clone)" becomes "Enemy".
            txt = System.Text.RegularExpressions.Regex.Replace(txt, "\\(.*?\\)", string.Empty);
            txt = txt.TrimEnd(' ');

            return txt;
        }

        public static void RemoveBracketsFromName(GameObject go)
        {
            go.name = RemoveBracketsInText(go.name);
        }


        /// <summary>
        /// Rounds toward zero to a whole multiple of ticks, because % keeps the sign. Example: 90
        /// seconds truncated by TimeSpan.TicksPerMinute give 60 seconds. A ticks value of 0 throws
        /// DivideByZeroException.
        /// </summary>
        public static TimeSpan Truncate(this TimeSpan span, long ticks)
        {
            return new TimeSpan(span.Ticks - span.Ticks % ticks);
        }

        private static void CreateAes()
        {
            _cryptKey = Encoding.UTF8.GetBytes(CRYPT_KEY);
            _initializationVector = INITIALIZATION_VECTOR;

            if (_cryptKey.Length > 0)
            {
                _aes = new RijndaelManaged();
                _aes.BlockSize = 128;
                _aes.KeySize = 256;
                _aes.Mode = CipherMode.CBC;
                _aes.Padding = PaddingMode.PKCS7;
                // Assigning Key resets the key size to the key's own byte length, replacing the
                // KeySize set above. The IV must be 16 bytes to match the 128-bit block size, or
                // the assignment throws.
                _aes.Key = _cryptKey;
                _aes.IV = Encoding.UTF8.GetBytes(_initializationVector);
            }
        }

        public static byte[] EncryptCommand(byte[] command)
        {
            if (_aes == null)
            {
                CreateAes();
                return ValidatedEncryptCommand(command);
            }
            else
            {
                return ValidatedEncryptCommand(command);
            }
        }

        private static byte[] ValidatedEncryptCommand(byte[] command)
        {
            // Wire format: the AES-CBC ciphertext as Base64 text, followed by one newline,
            // returned as UTF-8 bytes. Each new encryptor starts from the same fixed IV.
            string result = Convert.ToBase64String(_aes.CreateEncryptor().TransformFinalBlock(command, 0, command.Length));
            result += "\n";

            return Encoding.UTF8.GetBytes(result);
        }

        public static byte[] DecryptCommandBytes(byte[] encryptedBytes)
        {
            if (_aes == null)
            {
                CreateAes();
                return ValidatedDecryptCommandBytes(encryptedBytes);
            }
            else
            {
                return ValidatedDecryptCommandBytes(encryptedBytes);
            }
        }

        private static byte[] ValidatedDecryptCommandBytes(byte[] encryptedBytes)
        {
            // Expects Base64 text of one whole ciphertext; a wrong key or damaged data normally
            // fails PKCS7 padding removal and throws.
            byte[] cipherBytes = Convert.FromBase64String(Encoding.UTF8.GetString(encryptedBytes));
            return _aes.CreateDecryptor().TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
        }

        #endregion
	}
}
