using System;
using System.Net;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;

namespace BLL.velvaRo
{
    /// <summary>
    /// 国密SM4 (ECB, PKCS7) for the health-code services: the JSON request goes out as base64
    /// cipher text and the reply comes back the same way. Keys are 32 hex digits.
    /// </summary>
    public static class SM4
    {
        public static string Encrypt(string hexKey, string text)
        {
            return Convert.ToBase64String(Cipher(true, hexKey, Encoding.UTF8.GetBytes(text)));
        }

        public static string Decrypt(string hexKey, string base64)
        {
            return Encoding.UTF8.GetString(Cipher(false, hexKey, Convert.FromBase64String(base64.Trim())));
        }

        private static byte[] Cipher(bool encrypt, string hexKey, byte[] data)
        {
            IBufferedCipher cipher = CipherUtilities.GetCipher("SM4/ECB/PKCS7Padding");
            cipher.Init(encrypt, new KeyParameter(Hex.Decode(hexKey)));
            return cipher.DoFinal(data);
        }

        /// <summary>Posts the encrypted JSON and returns the decrypted reply (throws on failure).</summary>
        public static string Post(string url, string hexKey, string json)
        {
            using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 })
            {
                wc.Headers[HttpRequestHeader.ContentType] = "text/plain";
                return Decrypt(hexKey, wc.UploadString(url, Encrypt(hexKey, json)));
            }
        }
    }
}
