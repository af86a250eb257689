/*
 * Encrypts and decrypts strings with AES (Rijndael) in ECB mode with PKCS7 padding, turning UTF-8
 * text into Base64 ciphertext and back. Both methods build the key from the key string passed in,
 * so text must be decrypted with the same key string that encrypted it.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace PCSetup
{
    /// <summary>
    /// 加密解密类
    /// </summary>
    class AES
    {
        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="str"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string AesEncrypt(string str, string key)
        {
            // Null or empty input yields null, not an encrypted empty string.
            if (string.IsNullOrEmpty(str)) return null;
            Byte[] toEncryptArray = Encoding.UTF8.GetBytes(str);

            // The key string's UTF-8 bytes become the AES key, so there must be 16, 24 or 32 of
            // them, or setting Key throws.
            RijndaelManaged rm = new RijndaelManaged
            {
                Key = Encoding.UTF8.GetBytes(key),
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };

            ICryptoTransform cTransform = rm.CreateEncryptor();
            // Padding rounds up to whole 16-byte blocks, so 5 bytes of text become 16 bytes, which
            // is 24 Base64 characters.
            Byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="str"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string AesDecrypt(string str, string key)
        {
            if (string.IsNullOrEmpty(str)) return null;
            // Input that is not Base64 throws FormatException here, and a wrong key can make the
            // padding check in TransformFinalBlock throw.
            Byte[] toEncryptArray = Convert.FromBase64String(str);

            RijndaelManaged rm = new RijndaelManaged
            {
                Key = Encoding.UTF8.GetBytes(key),
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };

            ICryptoTransform cTransform = rm.CreateDecryptor();
            Byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

            return Encoding.UTF8.GetString(resultArray);
        }

        /// <summary>
        /// 加密解密KEY
        /// </summary>
        public static string key = "REPLACE_WITH_32_CHARACTER_KEY_00";
       
    }
}
