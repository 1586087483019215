/*
 * Business layer for employee photos and cards. AddPhoto with a model and AddCard pass straight
 * through to DAL.RsEmpPhoto along with the target database name. AddPhoto with a base64 image
 * posts it to the EmpImageAdd endpoint of the HR service.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Configuration;

using Newtonsoft.Json;

namespace BLL
{
    /// <summary>
    /// 表:RsEmpPhoto
    /// </summary>
    public class RsEmpPhoto
    {
        /// <summary>
        /// One DAL instance per BLL object; each call names its database explicitly.
        /// </summary>
        private DAL.RsEmpPhoto dal = new DAL.RsEmpPhoto();
        public RsEmpPhoto()
        { }
        
        #region  BasicMethod

        #region 添加,修改,删除员工图片信息,卡号信息
        public int AddPhoto(Model.RsEmpPhoto model,string dbName)
        {
            return dal.AddPhoto(model, dbName);
        }

        private static string E7HRJKMUrl = ConfigurationManager.AppSettings["E7HRJKMUrl"] == null ? "http://hr.example/Api/E7HRJKM.ashx" : ConfigurationManager.AppSettings["E7HRJKMUrl"];


        /// <summary>
        /// 上传拍照人员照片
        /// </summary>
        /// <param name="EmpID">人员ID</param>
        /// <param name="base64">照片base64码</param>
        /// <param name="eCode">公司唯一标识码</param>
        public void AddPhoto(int EmpID, string base64, string eCode)
        {
            //将照片上传到人事
            string result = string.Empty;
            try
            { 
                // Doubled braces are literal braces in string.Format. Base64 text needs no JSON
                // escaping, so for EmpID 12 the body is {"empid":"12","facebase64":"..."}.
                string body = string.Format("{{\"empid\":\"{0}\",\"facebase64\":\"{1}\"}}"
                , EmpID
                , base64);
                byte[] data = System.Text.Encoding.UTF8.GetBytes(body);
                // The host is DBUtility.Util.BSUrl. apikey is GetMD5LowerCode of a fixed string,
                // and ecode is the company code passed in.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(string.Format("{0}/Api/EmpImageAdd.ashx?apikey={1}&ecode={2}", DBUtility.Util.BSUrl,DBUtility.Util.GetMD5LowerCode("API_SECRET_PLACEHOLDER"), eCode)));
                req.Method = "POST";
                req.ContentType = "application/json";
                // ContentLength is the UTF-8 byte count rather than the string length, and it must
                // be set before the request stream is opened.
                req.ContentLength = data.Length;
                Stream st = req.GetRequestStream();
                st.Write(data, 0, data.Length);
                st.Close();
                //开始接收返回的内容 
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8);
                // The response text is read in full, but the method returns without using it.
                result = sr.ReadToEnd();
                sr.Close();
                resp.Close();
            }
            catch (Exception)
            {
                // throw; keeps the original stack, so network errors, and the WebException raised
                // for error status codes, reach the caller.
                throw;
            }
        }

        /// <summary>
        /// Passes straight through to the DAL with the target database name.
        /// </summary>
        public int AddCard(int EmpID, string card, string dbName)
        {
            return dal.AddCard(EmpID, card, dbName);
        }

       

        #endregion

        #endregion  BasicMethod


    }
}
