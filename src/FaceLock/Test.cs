/*
 * Decrypts a Base64 AES-CBC payload whose key is also Base64 and whose IV is the key's first 16
 * bytes, then unpacks the plaintext. After PKCS7Encoder strips the padding, 16 leading bytes are
 * skipped, recoverNetworkBytesOrder reads a 4-byte big-endian length, and that many UTF-8 bytes
 * are returned as the message. A failure in either stage returns null.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Utilities;

namespace BLL.FaceLock
{
    public class Test
    {

        public string decrypt(string text, string key)
        {
            byte[] original = null;
            try
            {                
                byte[] keyBytes = Base64.Decode(Encoding.UTF8.GetBytes(key));

                using (var aesCsp = new AesCryptoServiceProvider())
                {
                    aesCsp.BlockSize = 128;
                    aesCsp.Key = keyBytes;
                    aesCsp.Mode = CipherMode.CBC;
                    // With padding off, the decryptor returns every byte; PKCS7Encoder.decode
                    // strips the padding afterwards and accepts pad values up to 32.
                    aesCsp.Padding = PaddingMode.None;
                    
                    // The IV is the first 16 bytes of the decoded key.
                    aesCsp.IV = Arrays.CopyOfRange(keyBytes, 0, 16);

                    using (ICryptoTransform cryptoTransform = aesCsp.CreateDecryptor())
                    {
                        byte[] encryptedData = Base64.Decode(Encoding.UTF8.GetBytes(text));
                        byte[] plainBytes = cryptoTransform.TransformFinalBlock(encryptedData, 0, encryptedData.Length);

                        //Dispose resources
                        aesCsp.Clear();

                        original = plainBytes;
                    }
                }

            }
            catch (Exception e)
            {
                // Invalid Base64, a key that is not 16, 24 or 32 bytes, or ciphertext that is not
                // whole 16-byte blocks all end here with null.
                return null;
            }


            string message=null;
            string from_corpid=null;
            try
            {
                byte[] bytes = new PKCS7Encoder().decode(original);

                // Bytes 0 to 15 are skipped; bytes 16 to 19 hold the message length.
                byte[] lengthBytes = Arrays.CopyOfRange(bytes, 16, 20);

                int messageLength = recoverNetworkBytesOrder(lengthBytes);


                // The message starts at byte 20, e.g. a length of 5 takes bytes 20 to 24.
                message = Encoding.UTF8.GetString(Arrays.CopyOfRange(bytes, 20, 20 + messageLength));

                from_corpid = Encoding.UTF8.GetString(Arrays.CopyOfRange(bytes, 20 + messageLength,
                        bytes.Length));
            }
            catch (Exception e)
            {
                return null;
            }
            return message;
        }

        public int recoverNetworkBytesOrder(byte[] orderBytes)
        {
            int sourceNumber = 0;
            // Reads four bytes as a big-endian int, e.g. 00 00 01 02 gives 258.
            for (int i = 0; i < 4; i++)
            {
                sourceNumber <<= 8;
                sourceNumber |= orderBytes[i] & 0xff;
            }
            return sourceNumber;
        }


    }

    public class PKCS7Encoder
    {
        public int BLOCK_SIZE=32;
        public byte[] encode( int count) {

            // Pads up to the next multiple of 32, e.g. count 10 gives 22 bytes and count 32 gives
            // a full 32.
            int amountToPad = BLOCK_SIZE - (count % BLOCK_SIZE);

            if (amountToPad == 0)
            {
                amountToPad = BLOCK_SIZE;
            }
            // Every pad byte holds the pad length; values 1 to 32 each encode as one UTF-8 byte,
            // so the result has exactly amountToPad bytes.
            char padChr = chr(amountToPad);
            string tmp = null;
            for (int index = 0; index < amountToPad; index++)
            {
                tmp += padChr;
            }
            return System.Text.Encoding.UTF8.GetBytes(tmp);
        }

        public byte[] decode(byte[] decrypted)
        {
            // The last byte gives the pad length; a value outside 1 to 32 means no padding, e.g. 4
            // trims four bytes while 0 or 200 trims none. An empty array throws here, which
            // decrypt turns into null.
            int pad = decrypted[decrypted.Length - 1];
            if (pad<1|| pad>32)
            {
                pad = 0;
            }
            return Arrays.CopyOfRange(decrypted, 0, decrypted.Length - pad);
        }
        public char chr(int a)
        {
            byte target = (byte)(a & 0xFF);
            return (char)target;
        }
    }
}
