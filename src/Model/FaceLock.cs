/*
 * Paths and payloads for a lock cloud's HTTP API. Url builds every lock path through the private
 * Lock helper, so each one shares the ip + /api/locks/{sn} prefix; GetToken alone skips it. The
 * other classes are request bodies and replies, and each reply type repeats result, code and msg.
 */
namespace Model.FaceLock
{
    /// <summary>人脸锁云平台的接口地址: ip is the cloud's address (http://host:port).</summary>
    public static class Url
    {
        public static string GetToken(string ip) { return ip + "/oauth/token"; }
        public static string BindLock(string ip, string sn) { return Lock(ip, sn) + "/bind"; }
        public static string Keys(string ip, string sn) { return Lock(ip, sn) + "/keys"; }
        /// <summary>
        /// UpdZq and StartStop both extend the Keys path, giving /keys/lease and /keys/state.
        /// </summary>
        public static string UpdZq(string ip, string sn) { return Lock(ip, sn) + "/keys/lease"; }
        public static string StartStop(string ip, string sn) { return Lock(ip, sn) + "/keys/state"; }
        public static string RemUnLock(string ip, string sn) { return Lock(ip, sn) + "/unlock"; }
        public static string Attribute(string ip, string sn) { return Lock(ip, sn) + "/attributes"; }
        public static string GetdyPassWord(string ip, string sn) { return Lock(ip, sn) + "/password"; }

        private static string Lock(string ip, string sn) { return ip + "/api/locks/" + System.Uri.EscapeDataString(sn ?? ""); }
    }

    /// <summary>设备推送信息: {msgType, msgid, deviceCode, createTime, content}</summary>
    public class MachineBack
    {
        public int msgType { get; set; }
        public string msgid { get; set; }
        public string deviceCode { get; set; }
        public long createTime { get; set; }
        public Centent content { get; set; }
    }

    /// <summary>
    /// Centent declares no members, so any fields sent in content have nowhere to land in this
    /// type.
    /// </summary>
    public class Centent { }

    public class GetToken
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
    }

    public class BindLock
    {
        public bool result { get; set; }
        public int code { get; set; }
        public string msg { get; set; }
    }

    public class RegRoot
    {
        public bool result { get; set; }
        public int code { get; set; }
        public string msg { get; set; }
        public RegData data { get; set; }
    }

    public class RegData
    {
        public int keyCode { get; set; }
    }

    public class QdsRoot
    {
        public bool result { get; set; }
        public int code { get; set; }
        public string msg { get; set; }
        public QdsData data { get; set; }
    }

    /// <summary>动态密码</summary>
    public class QdsData
    {
        public string password { get; set; }
        public string startTime { get; set; }
        public string endTime { get; set; }
    }

    /// <summary>钥匙注册: userFlag = EmpID, ID/comtype = the MachineOperComm command, keyInfo = face template</summary>
    public class RegBody
    {
        /// <summary>
        /// userFlag takes the EmpID, which is how RemUnLockBody and Delquery can address the same
        /// person.
        /// </summary>
        public int userFlag { get; set; }
        public string keyInfo { get; set; }
        public int ID { get; set; }
        public int comtype { get; set; }
    }

    /// <summary>钥匙删除 (query): deleteType 1 by userFlag, 2 by keyCode</summary>
    public class Delquery
    {
        /// <summary>
        /// Delquery carries both keyCode and userFlag; deleteType 1 or 2 picks which of the two
        /// identifies the keys.
        /// </summary>
        public int deleteType { get; set; }
        public int keyCode { get; set; }
        public int userFlag { get; set; }
        public int ID { get; set; }
        public int comtype { get; set; }
    }

    public class UpdBody
    {
        public int keyCode { get; set; }
        public string keyInfo { get; set; }
    }

    /// <summary>钥匙租期</summary>
    public class UpdZqBody
    {
        public int keyCode { get; set; }
        public string startTime { get; set; }
        public string endTime { get; set; }
    }

    /// <summary>钥匙启停: enable false disables the key</summary>
    public class StartStopBody
    {
        public int keyCode { get; set; }
        /// <summary>
        /// enable is a non-nullable bool, so a body built without setting it sends false.
        /// </summary>
        public bool enable { get; set; }
    }

    /// <summary>远程开锁</summary>
    public class RemUnLockBody
    {
        public int userFlag { get; set; }
    }

    /// <summary>锁属性设置</summary>
    public class Attribute
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    /// <summary>动态密码申请</summary>
    public class QdsPassword
    {
        public string startTime { get; set; }
        public string endTime { get; set; }
    }
}
