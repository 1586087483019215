/*
 * Builds access-log records and passes each one to a single data-layer writer held by one shared
 * instance. Every entry point fills a Model.AccessLog with category ModuleDo, an empty Level and
 * the current local time, then returns whatever the data layer's Add returns. The variants for
 * logged-in users fill in a missing display name before logging. The server variants use user ID
 * -1 and a fixed user name instead of a user object.
 */
using System;
using Model;

namespace BLL
{
	public class AccessLog
	{
		/// <summary>
		/// The private constructor means callers can only reach this class through Instance.
		/// </summary>
		private AccessLog() { }

		public static readonly AccessLog Instance = new AccessLog();
		/// <summary>
		/// Created once with the singleton, so every caller shares this one data-layer object.
		/// </summary>
		DAL.AccessLog dal = new DAL.AccessLog();
        public int Add(Model.AccessLog m, string dbName)
        {
            return dal.Add(m, dbName);
        }
        public int AddModuleDo(string strLogType, string msg, SysLoginUser loginUser, string ClientIP, string ClientName, string dbName)
        {
            // A null Name with a null LoginName becomes "", a null Name with a LoginName takes the
            // LoginName, and a non-null Name is kept. The change is written into the caller's
            // loginUser object.
            if (loginUser.Name == null && loginUser.LoginName == null)
            {
                loginUser.Name = "";
            }
            else if (loginUser.Name == null && loginUser.LoginName != null)
            {
                loginUser.Name = loginUser.LoginName;
            }
            Model.AccessLog m = new Model.AccessLog() { CategoryEnum = Model.AccessLog.LogCategory.ModuleDo, UserID = loginUser.EmpID, UserName = loginUser.Name, ClientIP = ClientIP, ClientName = ClientName, Level = string.Empty, LogType = strLogType, Message = msg, LogDate = DateTime.Now };
            return dal.Add(m, dbName);
        }

        public int Add(SysLoginUser loginUser, string strLogType, string msg, string dbName)
        {
            if (loginUser.Name == null && loginUser.LoginName == null)
            {
                loginUser.Name = "";
            }
            else if (loginUser.Name == null && loginUser.LoginName != null)
            {
                loginUser.Name = loginUser.LoginName;
            }
            // Unlike AddModuleDo, this takes the client IP from loginUser, leaves ClientName empty
            // and goes through Add(Model.AccessLog) rather than calling dal directly.
            return this.Add(new Model.AccessLog() { CategoryEnum = Model.AccessLog.LogCategory.ModuleDo, UserID = loginUser.EmpID, UserName = loginUser.Name, ClientIP = loginUser.ClientIP, ClientName = "", Level = string.Empty, LogType = strLogType, Message = msg, LogDate = DateTime.Now }, dbName);
        }
        /// <summary>
        /// 服务端日志
        /// </summary>
        public int AddModuleDoBySysServer(string strLogType, string msg, string ClientIP, string ClientName, string dbName)
        {
            Model.AccessLog m = new Model.AccessLog() { CategoryEnum = Model.AccessLog.LogCategory.ModuleDo, UserID = -1, UserName = "系统服务", ClientIP = ClientIP, ClientName = ClientName, Level = string.Empty, LogType = strLogType, Message = msg, LogDate = DateTime.Now };
            return dal.Add(m, dbName);
        }
        /// <summary>
        /// 服务端日志
        /// </summary>
        public int AddModuleDoBySysServer(string strLogType, string msg, string dbName)
        {
            // Used when no client details are supplied, so it records the loopback address and a
            // fixed client name.
            Model.AccessLog m = new Model.AccessLog() { CategoryEnum = Model.AccessLog.LogCategory.ModuleDo, UserID = -1, UserName = "系统服务", ClientIP = "127.0.0.1", ClientName = "服务器", Level = string.Empty, LogType = strLogType, Message = msg, LogDate = DateTime.Now };
            return dal.Add(m, dbName);
        }
    }
}
