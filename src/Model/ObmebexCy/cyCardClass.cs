/*
 * One card class row that holds four parallel sets of values, numbered 1 to 4, one set per meal
 * slot: a price (dje), an amount (wbdkje), a count limit (CCCSLimit) and a text (djeGs). It also
 * carries a flag and an optional discount.
 */
namespace Model.ObmebexCy
{
    /// <summary>
    /// 卡类 (cyCardClass row): per-meal prices, discount and limits
    /// </summary>
    public class cyCardClass
    {
        public decimal dje1 { get; set; }
        public decimal dje2 { get; set; }
        public decimal dje3 { get; set; }
        public decimal dje4 { get; set; }
        public decimal wbdkje1 { get; set; }
        public decimal wbdkje2 { get; set; }
        public decimal wbdkje3 { get; set; }
        public decimal wbdkje4 { get; set; }
        public int CCCSLimit1 { get; set; }
        public int CCCSLimit2 { get; set; }
        public int CCCSLimit3 { get; set; }
        public int CCCSLimit4 { get; set; }
        public string dje1Gs { get; set; }
        public string dje2Gs { get; set; }
        public string dje3Gs { get; set; }
        public string dje4Gs { get; set; }
        public bool wbyxjc { get; set; }
        /// <summary>
        /// zk is nullable, so a card class can have no discount at all.
        /// </summary>
        public decimal? zk { get; set; }
    }
}
