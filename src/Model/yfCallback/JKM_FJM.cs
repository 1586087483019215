/*
 * Defines the JSON shapes exchanged with the Fujian health-code service. E7SM4FJM serializes
 * either request class as the body and deserializes the reply into JKM_FJM_Ret.Response, then
 * wraps that in a Root.
 */
namespace Model.yfCallback
{
    /// <summary>福建健康码: 按身份证查询 (serialized as the request body)</summary>
    public class JKM_FJM_SFZ
    {
        public string userName { get; set; }
        public string userIdCard { get; set; }
        public string userMobile { get; set; }
        public string checkTemperature { get; set; }
        public string authNo { get; set; }
    }

    /// <summary>福建健康码: 按二维码查询</summary>
    public class JKM_FJM_QrCode
    {
        public string qrCodeContent { get; set; }
        public string checkTemperature { get; set; }
        public string userMobile { get; set; }
        public string authNo { get; set; }
    }

    /// <summary>福建健康码应答: Data.CheckFlag "TX" 绿码; Error on failure</summary>
    public class JKM_FJM_Ret
    {
        public class Root
        {
            /// <summary>
            /// Starting with an empty Response lets the catch in E7SM4FJM.Post set Response.Error
            /// directly. Without it, that assignment would throw a NullReferenceException.
            /// </summary>
            public Response Response { get; set; } = new Response();
        }

        public class Response
        {
            public Data Data { get; set; }
            public Error Error { get; set; }
        }

        public class Data
        {
            public string CheckFlag { get; set; }
        }

        public class Error
        {
            public int Code { get; set; }
            public string Msg { get; set; }
        }
    }
}
