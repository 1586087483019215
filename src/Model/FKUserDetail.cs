using System;

namespace Model
{
    /// <summary>
    /// 访客证件照 (FKUserDetail row), queued with the device it came from
    /// </summary>
    public class FKUserDetail
    {
        public string Shenfenzheng { get; set; }
        public string Name { get; set; }
        public string photoPath { get; set; }
        public string img { get; set; }
        public string ip { get; set; }
        /// <summary>"[db].dbo." prefix of the tenant database</summary>
        public string dbName { get; set; }
        public LTPCache mac { get; set; }
        public DateTime AddTime { get; set; }
        public string Remark { get; set; }
        public bool IsBlack { get; set; }
        public string ImageUrl { get; set; }
        public string ImageZJUrl { get; set; }
    }
}
