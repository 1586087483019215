/*
 * Two namespaces of message classes: RegisterResult shapes what a terminal sends, and CallBack
 * shapes the replies and commands sent back. The Root-style classes create their nested objects in
 * initialisers, so a new instance has empty headers and body rather than nulls.
 * Root_Cmd.openSecret is the exception and starts null. Root_Cmd reuses RegisterResult.OpenSecret,
 * so both directions share one signature shape.
 */
namespace Model.Alvotix.RegisterResult
{
    /// <summary>
    /// 澎思设备消息: {cmd, headers, openSecret, body} as the terminal sends it
    /// </summary>
    public class Root
    {
        public string cmd { get; set; }
        public Headers headers { get; set; } = new Headers();
        public OpenSecret openSecret { get; set; } = new OpenSecret();
        public Body body { get; set; } = new Body();
    }

    /// <summary>
    /// Each namespace declares its own Headers with the same single req_id field, so a value has to
    /// be copied across; one object cannot be assigned to the other.
    /// </summary>
    public class Headers
    {
        public string req_id { get; set; }
    }

    /// <summary>签名: sign = AES([sn, cmd, timestamp, nonce] sorted)</summary>
    public class OpenSecret
    {
        public string sn { get; set; }
        public string timestamp { get; set; }
        public string nonce { get; set; }
        public string sign { get; set; }
    }

    public class Body
    {
        public string token { get; set; }
        public string qrcode { get; set; }
    }
}

namespace Model.Alvotix.CallBack
{
    /// <summary>返回码</summary>
    public enum EnuCode
    {
        /// <summary>
        /// OK is pinned to 0 and the rest follow implicitly, from InvalidSign = 1 to OperateFail =
        /// 4. Inserting a member would shift every later code.
        /// </summary>
        OK = 0,
        InvalidSign,
        InvalidExternalDeviceSn,
        InvalidToken,
        OperateFail
    }

    public class Headers
    {
        public string req_id { get; set; }
    }

    /// <summary>register 的回复 (body.token)</summary>
    public class Root
    {
        public int errcode { get; set; }
        public string errmsg { get; set; }
        public Headers headers { get; set; } = new Headers();
        public TokenBody body { get; set; } = new TokenBody();
    }

    public class TokenBody
    {
        public string token { get; set; }
    }

    /// <summary>
    /// Root_Header is the reply shape without a body, for replies that carry only the code, message
    /// and headers.
    /// </summary>
    public class Root_Header
    {
        public int errcode { get; set; }
        public string errmsg { get; set; }
        public Headers headers { get; set; } = new Headers();
    }

    /// <summary>scan_qrcode 的回复: 是否开门与提示</summary>
    public class Root_Qrcode
    {
        public int errcode { get; set; }
        public string errmsg { get; set; }
        public Headers headers { get; set; } = new Headers();
        public QrcodeBody body { get; set; } = new QrcodeBody();
    }

    public class QrcodeBody
    {
        /// <summary>
        /// isOpenRelay is a string, not a bool, so its text is passed on exactly as set.
        /// </summary>
        public string isOpenRelay { get; set; }
        public string ttsModContent { get; set; }
        public string displayModContent { get; set; }
    }

    /// <summary>服务端下发的命令 (open_door, restart_device)</summary>
    public class Root_Cmd
    {
        public string cmd { get; set; }
        public Headers headers { get; set; } = new Headers();
        public RegisterResult.OpenSecret openSecret { get; set; }
    }
}
