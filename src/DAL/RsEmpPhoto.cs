/*
 * Adds an employee photo row and writes a card number onto the employee, in the database named by
 * dbName, each returning the affected row count.
 */
using System.Data.SqlClient;
using DBUtility;

namespace DAL
{
    /// <summary>
    /// 数据访问类: RsEmpPhoto (人员照片) and the employee's card number
    /// </summary>
    public class RsEmpPhoto
    {
        public int AddPhoto(Model.RsEmpPhoto model, string dbName)
        {
            return DbHelperSQL.ExecuteSql("INSERT INTO " + cache.DBPrefix(dbName) + "RsEmpPhoto(EmpID,PhotoPath) VALUES(@EmpID,@PhotoPath)",
                new SqlParameter("@EmpID", model.EmpID), new SqlParameter("@PhotoPath", (object)model.PhotoPath ?? ""));
        }

        public int AddCard(int EmpID, string card, string dbName)
        {
            // Returns 0 when no employee has this EmpId; a null card is stored as "".
            return DbHelperSQL.ExecuteSql("UPDATE " + cache.DBPrefix(dbName) + "EmpInfo SET cardnumber=@card,UpdateTime=GETDATE() WHERE EmpId=@EmpID",
                new SqlParameter("@card", card ?? ""), new SqlParameter("@EmpID", EmpID));
        }
    }
}
