/*
 * One verification record as a plain row object: who was checked (ID number, name, EmpID), where
 * and when (device, department, CheckTime), and the health, temperature, photo and open-door
 * results stored with it.
 */
using System;

namespace Model
{
    /// <summary>
    /// 核验记录 (MachineYzList row)
    /// </summary>
    public class MachineYzList
    {
        public int YzType { get; set; }
        public DateTime CheckTime { get; set; }
        public string Shenfenzheng { get; set; }
        public string Name { get; set; }
        public int JKM { get; set; }
        public decimal temperature { get; set; }
        public int EmpID { get; set; }
        public int DeptID { get; set; }
        public string machine_sn { get; set; }
        public int MachineID { get; set; }
        public int InSchool { get; set; }
        public bool AllowOpen { get; set; }
        public bool IsBlack { get; set; }
        public int CompareResult { get; set; }
        public string EmpPhoto { get; set; }
        public string EmpPhotoNow { get; set; }
        public string guoKangCodeAddr { get; set; }
        public string guoKangCodeDate { get; set; }
        public string region { get; set; }
        public string szAreaCode { get; set; }
        public string szVersion { get; set; }
        public string nucleicAcidOrgan { get; set; }
        /// <summary>
        /// nucleicAcidTime is the only nullable DateTime here, so a record can lack a test time
        /// while CheckTime always holds a value.
        /// </summary>
        public DateTime? nucleicAcidTime { get; set; }
        public string nucleicAcidTest { get; set; }
        public string vaccineStatus { get; set; }
    }
}
