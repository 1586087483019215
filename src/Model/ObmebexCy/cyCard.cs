namespace Model.ObmebexCy
{
    /// <summary>消费卡 (cyCard row with the holder's EmpInfo)</summary>
    public class cyCard
    {
        public string CardName { get; set; }
        public int Empid { get; set; }
        /// <summary>现金余额</summary>
        public decimal YE { get; set; }
        /// <summary>补助余额</summary>
        public decimal? BZYE { get; set; }
        /// <summary>卡类 (cyCardClass.ID)</summary>
        public int CardLevel { get; set; }
        public string Kaoqinhao { get; set; }
        public string Name { get; set; }
        public int? DeptID { get; set; }
    }

    /// <summary>餐次 (cyCanCi row): XH C001..C004</summary>
    public class cyCanCi
    {
        public string XH { get; set; }
    }

    /// <summary>消费机 (cyDEVICE row)</summary>
    public class cyDEVICE
    {
        public int JH { get; set; }
    }

    /// <summary>消费机的收费规则 (cyDEVICE columns)</summary>
    public class smCyFaceFeeRule
    {
        /// <summary>签名密钥</summary>
        public string admin_pwd { get; set; }
        /// <summary>可消费的卡类, comma-separated</summary>
        public string groups { get; set; }
        /// <summary>重复刷脸间隔 (秒)</summary>
        public int repeat_face_time { get; set; }
    }
}
