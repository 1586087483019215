/*
 * Plain data classes and one enum for car-park records, all without logic.
 */
using System;

namespace Model
{
    /// <summary>人员车场权限 (tb_iocar_emp)</summary>
    public class tb_iocar_emp
    {
        public int EmpID { get; set; }
        /// <summary>可进的车场, comma separated</summary>
        public string ParkTypeIDS { get; set; }
        public string ParkTypeNames { get; set; }
        /// <summary>
        /// EndDate, UpdateTime and XFTime are non-nullable DateTime fields, so they read as
        /// DateTime.MinValue until set.
        /// </summary>
        public DateTime EndDate { get; set; }
        public string Remark { get; set; }
        public DateTime UpdateTime { get; set; }
        public int Flag { get; set; }
        public DateTime XFTime { get; set; }
    }

    /// <summary>车辆进出记录 (tb_iocar_history)</summary>
    public class tb_iocar_history
    {
        public int ID { get; set; }
        /// <summary>车场的记录ID</summary>
        public string WebSerId { get; set; }
        public DateTime ioTime { get; set; }
        /// <summary>0 在场, 1 已出场</summary>
        public int nodeflag { get; set; }
        public string ImgName { get; set; }
        public string ImgUrl { get; set; }
    }

    /// <summary>车场进出图片类型 (tb_iocar_history.AddPic)</summary>
    public enum ParkingRecodeFlag
    {
        /// <summary>
        /// The values are pinned from 0 to 2; renumbering one would change how stored numbers read
        /// back.
        /// </summary>
        入口操作 = 0,
        出口操作 = 1,
        出口记录 = 2
    }

    /// <summary>数据字典 (AllCategory); GroupName 'ParkType' = 车场</summary>
    public class AllCategory
    {
        /// <summary>
        /// CategoryCode is the only column mapped here.
        /// </summary>
        public string CategoryCode { get; set; }
    }
}
