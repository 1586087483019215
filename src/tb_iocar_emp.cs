/*
 * Business-layer wrapper around one DAL.tb_iocar_emp instance, created per object. Most methods
 * pass their arguments to the DAL unchanged and return its result. GetModelList runs the DAL query
 * and turns the first result table into models through DataTableToList. DataTableToList maps each
 * row with the DAL's RowToModel. The extension methods forward status flags and park-type filters
 * in the same way.
 */
using Model;
using System;
using System.Collections.Generic;
using System.Data;

namespace BLL
{
    /// <summary>
    /// tb_iocar_emp
    /// </summary>
    public class tb_iocar_emp
    {
        /// <summary>
        /// Each business object owns its own DAL object; instances share none.
        /// </summary>
        private readonly DAL.tb_iocar_emp dal = new DAL.tb_iocar_emp();
        public tb_iocar_emp()
        { }
        #region  BasicMethod

        /// <summary>
        /// 是否存在该记录
        /// </summary>
        public bool Exists(int EmpID)
        {
            return dal.Exists(EmpID);
        }

        /// <summary>
        /// 增加一条数据
        /// </summary>
        public void Add(Model.tb_iocar_emp model)
        {
            dal.Add(model);
        }

        public void Add(Model.tb_iocar_emp model,string dbNameStr)
        {
            dal.Add(model, dbNameStr);
        }
        /// <summary>
        /// 更新一条数据
        /// </summary>
        public bool Update(Model.tb_iocar_emp model)
        {
            return dal.Update(model);
        }

        /// <summary>
        /// 删除一条数据
        /// </summary>
        public bool Delete(int EmpID, string ParkTypeIDS, string ParkTypeNames, DateTime EndDate, string Remark, DateTime UpdateTime, int Flag, DateTime XFTime)
        {

            return dal.Delete(EmpID, ParkTypeIDS, ParkTypeNames, EndDate, Remark, UpdateTime, Flag, XFTime);
        }

        /// <summary>
        /// 得到一个对象实体
        /// </summary>
        public Model.tb_iocar_emp GetModel(int EmpID)
        {

            return dal.GetModel(EmpID);
        }

        /// <summary>
        /// 获得数据列表
        /// </summary>
        public DataSet GetList(string strWhere)
        {
            return dal.GetList(strWhere);
        }
        /// <summary>
        /// 获得数据列表
        /// </summary>
        public List<Model.tb_iocar_emp> GetModelList(string strWhere)
        {
            DataSet ds = dal.GetList(strWhere);
            // Only Tables[0] is converted, so the DataSet must be non-null and hold at least one
            // table, or this line throws.
            return DataTableToList(ds.Tables[0]);
        }
        /// <summary>
        /// 将Datatable中的数据放入list中
        /// </summary>
        /// <param name="dt">Datatable</param>
        /// <returns>List</returns>
        public List<Model.tb_iocar_emp> DataTableToList(DataTable dt)
        {
            List<Model.tb_iocar_emp> modelList = new List<Model.tb_iocar_emp>();
            int rowsCount = dt.Rows.Count;
            // An empty table yields an empty list, never null.
            if (rowsCount > 0)
            {
                Model.tb_iocar_emp model;
                for (int n = 0; n < rowsCount; n++)
                {
                    // Each row is mapped by the DAL's RowToModel, so the list keeps the table's
                    // row order.
                    model = dal.RowToModel(dt.Rows[n]);

                    modelList.Add(model);
                }
            }
            return modelList;
        }

        /// <summary>
        /// 获得数据列表
        /// </summary>
        public DataSet GetAllList()
        {
            // Reuses GetList with an empty filter string rather than building a separate query.
            return GetList("");
        }
        #endregion  BasicMethod
        #region  ExtensionMethod

        public DataTable GetXFData(string strParkType, string djsj)
        {
            return dal.GetXFData(strParkType, djsj);
        }

        /// <summary>
        /// Targets a single employee by EmpID and returns the DAL's bool unchanged.
        /// </summary>
        public bool UpdateStatus(int flag,int EmpID)
        {
            return dal.UpdateStatus(flag,EmpID);
        }


        /// <summary>
        /// Overload keyed by a park-type string instead of EmpID; the result is passed back as
        /// given.
        /// </summary>
        public bool UpdateStatus(int flag, string strParkType)
        {
            return dal.UpdateStatus(flag, strParkType);
        }
        #endregion  ExtensionMethod



    }
}
