/*
 * AccessLog is a plain record of one log entry with two nested enums; it stores LogType as a
 * string, not as the AllLogType enum.
 */
using System;

namespace Model
{
    /// <summary>
    /// 操作日志 (one row of a database's AccessLog table)
    /// </summary>
    public class AccessLog
    {
        public enum LogCategory
        {
            ModuleDo
        }

        public enum AllLogType
        {
            All, Jh, Module, Information, ConnectionStringInformation, BLL, HangUpService, KqJLOper, WO,
            系统日志, 停车车辆对接异常, 健康码日志, 实时监控, 工作组, 服务, 给设备, 设备接口
        }

        /// <summary>
        /// LogCategory's only member, ModuleDo, is value 0, so it is also what CategoryEnum holds
        /// when unset.
        /// </summary>
        public LogCategory CategoryEnum { get; set; }
        public int UserID { get; set; }
        public string UserName { get; set; }
        public string ClientIP { get; set; }
        public string ClientName { get; set; }
        public string Level { get; set; }
        public string LogType { get; set; }
        public string Message { get; set; }
        public DateTime LogDate { get; set; }
    }
}
