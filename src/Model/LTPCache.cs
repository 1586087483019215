namespace Model
{
    /// <summary>
    /// 设备缓存: one device (Machines row) with its tenant database.
    /// </summary>
    public class LTPCache
    {
        public int ID { get; set; }
        public string machine_sn { get; set; }
        public string MachineAlias { get; set; }
        public int DeptID { get; set; }
        public string Area { get; set; }
        public string AreaName { get; set; }
        public int devType { get; set; }
        public string devTypeUse { get; set; }
        public int inout { get; set; }
        public string wz { get; set; }
        public string PZNO { get; set; }
        public int InSchool { get; set; }
        public string FromTable { get; set; }
        public string MachinesProduct { get; set; }
        public string EnableFk { get; set; }
        public string CustomCode { get; set; }
        public string SiteAndAttendance { get; set; }
        /// <summary>连接时间 "yyyy-MM-dd HH:mm" (AI box channels)</summary>
        public string ConnTime { get; set; }
        /// <summary>访客驻留地址 (meltetor build)</summary>
        public int FKZYAddress { get; set; }
        /// <summary>租户数据库名</summary>
        public string DBName { get; set; }
        /// <summary>"[DBName].dbo.", or null when DBName is empty</summary>
        public string DBNameStr { get; set; }
        /// <summary>消费机 (cyDEVICE), null for other devices</summary>
        public Model.ObmebexCy.cyDEVICE smCyDEVICE { get; set; }
        /// <summary>消费机的收费规则</summary>
        public Model.ObmebexCy.smCyFaceFeeRule smCyFaceFeeRule { get; set; }
    }
}
