/*
 * Business-layer access to tb_iocar_history records, mostly forwarding to a DAL instance, with a
 * shared static Instance. AddPic finds the newest history row whose WebSerId starts with recordid,
 * optionally narrowed by nodeflag. It downloads imgUrl into a per-park, per-day folder under the
 * parking photo root. On success it writes the image name and relative path back through
 * UpdateImage, keyed by that row's WebSerId. Failures come back through the ref error string, and
 * any exception inside is caught and replaced by a fixed message.
 */
using DBUtility;
using Model;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace BLL
{
    /// <summary>
    /// tb_iocar_history
    /// </summary>
    public class tb_iocar_history
    {
        /// <summary>
        /// Each instance, the static Instance included, owns its own DAL object.
        /// </summary>
        private DAL.tb_iocar_history dal = new DAL.tb_iocar_history();
        public tb_iocar_history()
        { }
        /// <summary>
        /// Created once at type initialization so callers can reuse it instead of constructing new
        /// objects.
        /// </summary>
        public static tb_iocar_history Instance=new BLL.tb_iocar_history();

        /// <summary>
        /// 增加一条数据
        /// </summary>
        public void Add(Model.tb_iocar_history model)
        {
            dal.Add(model);
        }

        public void Update(Model.tb_iocar_history model)
        {
            dal.Update(model);
        }

        /// <summary>
        /// 更新图片
        /// </summary>
        public void UpdateImage(Model.tb_iocar_history model)
        {
            dal.UpdateImage(model);
        }
        /// <summary>
        /// 增加一条数据
        /// </summary>
        public void Add(Model.tb_iocar_history model,string dbNameStr)
        {
            dal.Add(model, dbNameStr);
        }
        /// <summary>
        /// 更新图片
        /// </summary>
        public void UpdateImage(Model.tb_iocar_history model,string dbNameStr)
        {
            dal.UpdateImage(model,dbNameStr);
        }


        #region 停车场接口

        /// <summary>
        /// 图片下载保存
        /// </summary>
        /// <param name="recordid"></param>
        /// <param name="imgUrl"></param>
        public void AddPic(string recordid,string parkid, int InOut,string imgUrl,string dbNameStr, ref string error)
        {
            try
            {
                
                string whereStr = "";
                // Both exit cases switch InOut to the entry-operation value, so the saved file
                // name carries that value. They differ only in the nodeflag filter: 0 for an exit
                // operation, 1 for an exit record. Any other InOut adds no filter and keeps its
                // value.
                if (InOut ==(int)ParkingRecodeFlag.出口操作)
	            {
                    whereStr = "and nodeflag = 0";
                    InOut = (int)ParkingRecodeFlag.入口操作;
        	    }else if (InOut ==(int)ParkingRecodeFlag.出口记录)
                {
                    whereStr = "and nodeflag = 1";
                    InOut = (int)ParkingRecodeFlag.入口操作;
        	    }

                // dbNameStr is placed directly before the table name, so it must be empty or a
                // complete prefix. recordid is bound as a parameter and matched as a prefix via
                // LIKE. A null recordid becomes "", which then matches every row.
                string strsql = string.Format(@"select ioTime,WebSerId from {0}tb_iocar_history where WebSerId like @recordid + '%' {1} Order by ioTime desc", dbNameStr, whereStr);
                SqlParameter[] parameters = {
                    new SqlParameter("@recordid", SqlDbType.NVarChar) { Value = recordid ?? "" }
                };
                DataTable dt = DbHelperSQL.Query(strsql, parameters).Tables[0];
                if (dt.Rows.Count > 0)
                {
                    //保存到本地   
                    string imgName = parkid + "_" + recordid + "_" + InOut + ".jpg";
                    // This relative path, without Util.BSPath, is what gets stored in the record.
                    string filePath = "\\Resources\\RsEmpPhoto\\ParkingPhoto\\" + parkid + "\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                    string strPath = Util.BSPath + filePath;
                    string photoRoot = Path.GetFullPath(Util.BSPath + "\\Resources\\RsEmpPhoto\\ParkingPhoto\\");
                    string fullImgPath = Path.GetFullPath(strPath + imgName);
                    // GetFullPath resolves any ".." in parkid or recordid. If the result falls
                    // outside the photo root, the method stops before creating folders or
                    // downloading.
                    if (!fullImgPath.StartsWith(photoRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        error = "图片保存路径无效";
                        return;
                    }
                    // CreateDirectory also creates the intermediate folders, so the park and date
                    // levels appear on first use.
                    if (!Directory.Exists(strPath))
                    {
                        Directory.CreateDirectory(strPath);
                    }

                    // On failure the helper fills error, which is then prefixed below.
                    bool resBool = Util.UrlToSaveImage(imgUrl, strPath + imgName, ref error);
                    if (resBool)
                    {
                        // Only the matched WebSerId and the new image fields are set; ID stays 0.
                        Model.tb_iocar_history his = new Model.tb_iocar_history();
                        his.ID = 0;
                        his.WebSerId = dt.Rows[0]["WebSerId"].ToString();
                        his.ImgName = imgName;
                        his.ImgUrl = filePath + imgName;
                        this.UpdateImage(his, dbNameStr);
                    }
                    else
                    {
                        error = "图片下载到本地失败:" + error;
                    }
                }
                else
                {
                    // No row has that WebSerId prefix, so nothing is downloaded.
                    error = "图片上传失败，未找到该记录";
                }
            }
            catch (Exception)
            {
                // The exception detail is discarded, so callers see only this fixed message.
                error = "图片保存异常";
            }
            finally
            {
            }
        }

        #endregion
    }
}
