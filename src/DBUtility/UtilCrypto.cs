using System;
using System.Security.Cryptography;
using System.Text;

namespace DBUtility
{
    public static partial class Util
    {
        /// <summary>AES-128/ECB/PKCS7 of the UTF-8 text, as base64 (the same text gives the same sign).</summary>
        public static string AesEncrypt(string str, byte[] key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                byte[] data = Encoding.UTF8.GetBytes(str);
                using (ICryptoTransform enc = aes.CreateEncryptor())
                {
                    return Convert.ToBase64String(enc.TransformFinalBlock(data, 0, data.Length));
                }
            }
        }

        /// <summary>MD5 of the UTF-8 text, upper-case hex.</summary>
        public static string YFEncode(string str)
        {
            return GetMD5LowerCode(str).ToUpper();
        }
    }
}
