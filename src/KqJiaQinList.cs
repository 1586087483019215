/*
 * Asks the database whether an employee's check at CheckTime falls under a leave roll-call rule.
 * It runs P_CallBackQJ and returns its spoken text, displayed text and open flag through the ref
 * arguments. In SiteAndAttendance modes "3" and "4" the procedure is called in the device's own
 * database. Errors are logged and not rethrown.
 */
using DBUtility;
using LTP.Common;
using System;
using System.Data.SqlClient;


namespace BLL
{
    public class KqJiaQinList
    {
        /// <summary>
        /// Read once per process when the class is first used.
        /// </summary>
        private static string SiteAndAttendance = DAL.cache.GetSiteAndAttendance();

        /// <summary>
        /// 点名请假判断
        /// </summary>
        /// <param name="_mac"></param>
        /// <param name="empID"></param>
        /// <param name="CheckTime"></param>
        /// <param name="ttsModContent"></param>
        /// <param name="displayModContent"></param>
        /// <param name="open"></param>
        public static void DealKqJiaQinList(Model.LTPCache _mac, int empID, DateTime CheckTime, ref string ttsModContent, ref string displayModContent, ref bool open)
        {
            try
            {
                // The output values are read back by index 1, 2 and 3 below, so the parameter
                // order must stay as it is.
                SqlParameter[] pars = new SqlParameter[5] { 
                    new SqlParameter("@EmpId", System.Data.SqlDbType.Int, 4){Value=empID},
                    new SqlParameter("@ttsModContent", System.Data.SqlDbType.VarChar, 500) { Direction = System.Data.ParameterDirection.Output },
                    new SqlParameter("@displayModContent",System.Data.SqlDbType.VarChar, 500) { Direction = System.Data.ParameterDirection.Output },
                    new SqlParameter("@open",System.Data.SqlDbType.Bit, 1) { Direction = System.Data.ParameterDirection.Output } ,
                    new SqlParameter("@Now",System.Data.SqlDbType.DateTime) { Value = CheckTime }};
                int ret = 0;
                string ProCallBackQJ = "P_CallBackQJ";
                //非检测到公司的库，要用【】

                if (SiteAndAttendance == "3" || SiteAndAttendance == "4")
                {
                    // Qualifies the procedure with the device's DBName only in modes "3" and "4";
                    // other modes use the default database.
                    ProCallBackQJ = string.Format("[{0}].dbo.P_CallBackQJ", _mac.DBName);
                }
                DbHelperSQL.RunProcedure(ProCallBackQJ, pars, out ret);
                // A NULL output comes back as DBNull, whose ToString is "", so these can end up
                // empty.
                ttsModContent = pars[1].Value.ToString();
                displayModContent = pars[2].Value.ToString();
                // The bit output converts to "True" or "False". A NULL gives "", and bool.Parse
                // then throws into the catch, leaving open unchanged but the two texts already
                // assigned.
                open = bool.Parse(pars[3].Value.ToString());
                // Successful results are logged only in SiteAndAttendance mode "1".
                if (SiteAndAttendance == "1")
                {
                    LogManage.WriteLog(Model.AccessLog.AllLogType.All.ToString(), string.Format("【DealKqJiaQinList】判断请假ttsModContent:{0},displayModContent:{1}", ttsModContent, displayModContent));
                }
            }
            catch (Exception e)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.All.ToString(), string.Format("【DealKqJiaQinList】判断请假异常，异常信息如下：{1}", _mac.DBName, e.Message + e.StackTrace));
            }
            finally
            {

            }
        }

    }
}
