/*
 * A plain record of one visitor pass with no logic. temperature is a decimal and JKM an int. Every
 * value-type field reads as zero, or DateTime.MinValue, until it is set.
 */
using System;

namespace Model
{
    /// <summary>
    /// 访客进出记录 (FKEmpInOut row)
    /// </summary>
    public class FKEmpInOut
    {
        public int EmpID { get; set; }
        public string Kaoqinhao { get; set; }
        public DateTime Checktime { get; set; }
        public int inout { get; set; }
        public int MachineID { get; set; }
        public int EveryDay { get; set; }
        public DateTime addtime { get; set; }
        public decimal temperature { get; set; }
        public int JKM { get; set; }
        public string Photopath { get; set; }
        public string Photoname { get; set; }
    }
}
