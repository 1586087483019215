/*
 * Signs and verifies device messages. A sign is the AES encryption, keyed by the AlvotixAesKey app
 * setting, of the serial number, command, timestamp and nonce, sorted ordinally and joined as a
 * bracketed list. checkSecret rebuilds this from a received openSecret and compares, while
 * getOpenSecret creates a new one for commands the server sends.
 */
using System;
using System.Text;

using System.Security.Cryptography;
using Model.Alvotix.RegisterResult;

namespace BLL.Alvotix
{
    public class Uti
    {
        public enum Cmd
        {
            register,
            subscribe_group,

            ping,
            get_timestamp,
            open_door,
            restart_device,
            upgrade_software,
            update_configuration,
            report_device_status,
            excute_service_task
        }

        /// <summary>
        /// Read once, when the class is first used; a missing setting makes that first use throw.
        /// </summary>
        public static char[] WEBSOCKET_ENCRYPT_PASSWORD = System.Configuration.ConfigurationManager.AppSettings["AlvotixAesKey"].ToCharArray();
        public static string aesCrypto(string sn, string cmd,string timestamp,string nonce)
        {
            string[] arrStr =new string[]{ sn.ToString(), cmd.ToString(),timestamp.ToString(),nonce.ToString()};
            // The ordinal sort makes the result independent of which field holds which value.
            // Example: sn A1, cmd ping, timestamp 1000 and nonce 123456 sort to 1000, 123456, A1,
            // ping, because digits come before letters, giving the plaintext [1000, 123456, A1,
            // ping].
            Array.Sort(arrStr, StringComparer.Ordinal);
            byte[] password = Encoding.UTF8.GetBytes(WEBSOCKET_ENCRYPT_PASSWORD); 
            string str = string.Format("[{0}, {1}, {2}, {3}]", arrStr[0], arrStr[1], arrStr[2], arrStr[3]);
            return DBUtility.Util.AesEncrypt(str, password);
        }

        /// <summary>
        /// 开门的OpenSecret封装对象
        /// </summary>
        /// <returns></returns>
        public static OpenSecret getOpenSecret(string sn,string cmd)
        {
            string timestamp= DBUtility.DateTimeUtil.DateTimeToLongTimeStamp(DateTime.Now).ToString();
            // Six-digit nonce; the upper bound of Next is exclusive, so values run from 100000 to
            // 999998.
            string nonce_str=new Random().Next(100000, 999999).ToString();

            string sign = aesCrypto(sn, cmd, timestamp, nonce_str);

            return new OpenSecret() { nonce = nonce_str, timestamp = timestamp, sign = sign,sn=sn };
        }

        


        /// <summary>
        /// The cmd comes from the message rather than from openSecret, so a sign made for one
        /// command does not verify for another. The comparison is exact and case-sensitive.
        /// </summary>
        public static bool checkSecret(OpenSecret openSecret,string cmd)//设置安全检测及处理
        {
            string timestamp = openSecret.timestamp;
            string sn = openSecret.sn;
            string nonce_str = openSecret.nonce;
            string sign = openSecret.sign;

            string encryStr= aesCrypto(sn, cmd, timestamp, nonce_str);

            return string.Equals(sign, encryStr);
        }

    }
}
