/*
 * Builds the JSON replies a door device receives over the websocket for the register,
 * subscribe_group, scan_qrcode and ping commands. Each handler takes the deserialized request
 * Root, checks the device serial number against DAL.cache and the signature with Uti.checkSecret,
 * and fills a CallBack reply object; every branch copies headers.req_id into the reply. register
 * hands out a token derived from the serial number, and subscribe_group recomputes that token and
 * compares it, so a device must have its register token before its group confirmation passes. ping
 * is where queued open-door or restart commands from the MachineOperComm table reach the device.
 */
using Model.Alvotix.RegisterResult;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

using Model.Alvotix.CallBack;
using DAL;
using Root = Model.Alvotix.RegisterResult.Root;

namespace BLL.Alvotix
{
    /// <summary>
    /// Stateless static handlers; the websocket services pick one by the request's cmd string and
    /// send the returned JSON back on the same connection.
    /// </summary>
    public class DeviceRequest
    {
         /// <summary>
         /// Three outcomes: an unknown serial gives InvalidExternalDeviceSn plus two log entries, a
         /// bad signature gives InvalidSign, and a valid one gives OK plus body.token. The token is
         /// DBUtility.Util.YFEncode of the serial number, so it is the same on every register call
         /// from one device and needs no storage; subscribe_group relies on this.
         /// </summary>
         public static string handleRegister(Root ret)
        {
            Model.Alvotix.CallBack.Root retObj = new Model.Alvotix.CallBack.Root();
            try
            {
                // The cache lookup comes before the signature check, so an unknown device is
                // reported as unknown even when its sign is also wrong.
                Model.LTPCache ltpCache = cache.GetCache(ret.openSecret.sn);
                if (ltpCache != null)
                {
                    bool flag = Uti.checkSecret(ret.openSecret, ret.cmd);
                    if (flag)
                    {
                          //服务端生成该方法是为了让设备端回复后，服务端能够获取到设备端回复的token 
                        /* 
                         1: register方法请求后，返回一个token值，这个token值是为了让设备端回复后，服务端能够获取到设备端回复的token值（设备端回复命令可以使用subscribe_group来回复）；
                         */
                        retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.OK;
                        retObj.errmsg = Model.Alvotix.CallBack.EnuCode.OK.ToString();
                        retObj.headers.req_id = ret.headers.req_id;
                        retObj.body.token = DBUtility.Util.YFEncode(ret.openSecret.sn); //加密 
                    }
                    else
                    {
                        retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.InvalidSign;
                        retObj.errmsg = Model.Alvotix.CallBack.EnuCode.InvalidSign.ToString();
                        retObj.headers.req_id = ret.headers.req_id;
                    }
                }
                else
                {
                    retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.InvalidExternalDeviceSn;
                    retObj.errmsg = Model.Alvotix.CallBack.EnuCode.InvalidExternalDeviceSn.ToString();
                    retObj.headers.req_id = ret.headers.req_id;

                    // The missing serial is written both to the file log and to the access log
                    // under code E1001.
                    LogManage.WriteLog11(Model.AccessLog.AllLogType.实时监控.ToString(), string.Format("人脸获取指令时设备序列号为{0}的设备在系统中不存在！", ret.openSecret.sn));
                    AccessLog.Instance.AddModuleDoBySysServer(Model.AccessLog.AllLogType.服务.ToString(), string.Format("人脸获取指令时设备序列号为{0}的设备在系统中不存在！", ret.openSecret.sn), "E1001");
                }
            }
            catch (Exception e)
            {
                // Any exception, such as a missing openSecret, ends here and is reported as a
                // signature failure rather than as an unknown device.
                retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.InvalidSign;
                retObj.errmsg = "sign验证失败";
                retObj.headers.req_id = ret.headers.req_id;
            }
            finally
            {
            }
            return JsonConvert.SerializeObject(retObj);
        }


         /// <summary>
         /// 设备向服务端回复确认消息(token,sign有随机性所以要比对token值，以确保命令确认是同一设否返回的)
         /// </summary>
         /// <param name="ret"></param>
         /// <returns></returns>
        public static string subscribe_group(Root ret)
        {
            // Replies with the header type only; errcode, errmsg and req_id are set and no body is
            // filled in.
            Model.Alvotix.CallBack.Root_Header retObj = new Model.Alvotix.CallBack.Root_Header();
            try
            {
                // The expected token is recomputed from the serial number in the request. This
                // handler makes no DAL.cache lookup.
                string tokenId = DBUtility.Util.YFEncode(ret.openSecret.sn);
                // The token is compared before the signature, so a wrong token gives InvalidToken
                // even when the sign is also wrong; the comparison is exact and case-sensitive.
                if (ret.body.token == tokenId)
                {
                    bool flag = Uti.checkSecret(ret.openSecret, ret.cmd);
                    if (flag)
                    {
                        retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.OK;
                        retObj.errmsg = Model.Alvotix.CallBack.EnuCode.OK.ToString();
                        retObj.headers.req_id = ret.headers.req_id;
                    }
                    else
                    {
                        retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.InvalidSign;
                        retObj.errmsg = Model.Alvotix.CallBack.EnuCode.InvalidSign.ToString();
                        retObj.headers.req_id = ret.headers.req_id;
                    }
                }
                else
                {
                    retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.InvalidToken;
                    retObj.errmsg = Model.Alvotix.CallBack.EnuCode.InvalidToken.ToString();
                    retObj.headers.req_id = ret.headers.req_id;
                }
            }
            catch (Exception e)
            {
                // Any exception is reported as InvalidSign with its own message text.
                retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.InvalidSign;
                retObj.errmsg = "sign或token无效";
                retObj.headers.req_id = ret.headers.req_id;
            }
            finally
            {
            }
            return JsonConvert.SerializeObject(retObj);
        }

         /// <summary>
        /// 通过二维码开门
        /// </summary>
         /// <param name="ret"></param>
         /// <returns></returns>
        public static string scan_qrcode(Root ret)
        {
            // Every branch sets isOpenRelay and the two text fields along with the error code.
            // Only the OK path sets isOpenRelay to "1". The two text fields always carry the same
            // message.
            Model.Alvotix.CallBack.Root_Qrcode retObj = new Model.Alvotix.CallBack.Root_Qrcode();
            string result = "";
            try
            {
                
                Model.LTPCache ltpCache = cache.GetCache(ret.openSecret.sn);
                if (ltpCache != null)
                {
                    bool flag = Uti.checkSecret(ret.openSecret, ret.cmd);
                    if (flag)
                    {
                        // A null or empty qrcode is rejected before any employee lookup.
                        if(!string.IsNullOrEmpty(ret.body.qrcode))
                        {
                            string empId = "";
                            string gonghao = "";
                            string kaoqinhao = "";
                            string shenfenzheng = "";
                            string empName = "";
                            bool isVisitor = false; //是否是访客

                            // The QR code value is looked up as a card number. GetEmpByCardNum
                            // fills the ref strings and isVisitor, and an empId that comes back
                            // empty is treated as not found.
                            BLL.EmpInfo.GetEmpByCardNum(ltpCache, ret.body.qrcode, ref empId,ref kaoqinhao, ref gonghao, ref shenfenzheng, ref empName,ref isVisitor);
                            if(empId!="")//等于空字符串表示未找到
                            {
                                // Visitors are refused unless the device's cache entry has
                                // EnableFk equal to "1"; any other value, null included, blocks
                                // them. Non-visitors skip this check.
                                if(isVisitor && ltpCache.EnableFk != "1") //访客禁止开门
                                {
                                    retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.OperateFail;
                                    retObj.errmsg = Model.Alvotix.CallBack.EnuCode.OperateFail.ToString();
                                    retObj.headers.req_id = ret.headers.req_id;
                                    retObj.body.isOpenRelay = "0";
                                    retObj.body.ttsModContent = "访客禁止进出";
                                    retObj.body.displayModContent = "访客禁止进出";
                                }
                                else
                                {

                                    // Site/attendance settings and the server photo path are
                                    // fetched only for the open path, because only
                                    // KqJLUpload.AddJL needs them.
                                    string siteConfig = DAL.cache.GetSiteAndAttendance();
                                    string serverPicPath= DAL.cache.GetHRServerPhotoPath();

                                    List<Model.AcceptLogsItem> acceptLogsItems = new List<Model.AcceptLogsItem>();
                                    // One attendance item per scan: recog_type 1, no photo or
                                    // temperature, and the current local time to the second.
                                    // user_id is the attendance number kaoqinhao, not empId.
                                    Model.AcceptLogsItem logsItem = new Model.AcceptLogsItem()
                                    {
                                        photo = "",
                                        photoes = "",
                                        recog_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                        recog_type = 1,
                                        sn = ltpCache.machine_sn,
                                        temperature = "",
                                        user_id = kaoqinhao//note：：用考勤号作为用户id
                                    };
                                    acceptLogsItems.Add(logsItem);
                                    string uploadMsg = "";
                                    // empId must parse as an int here; a non-numeric value throws,
                                    // and the scan ends in the catch block with the door closed.
                                    // The outcome reported through uploadMsg does not change the
                                    // reply: once AddJL returns, the door opens.
                                    KqJLUpload.AddJL(ltpCache, acceptLogsItems, int.Parse(empId), gonghao, empName, siteConfig, serverPicPath, ref uploadMsg); 
                                    retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.OK;
                                    retObj.errmsg = Model.Alvotix.CallBack.EnuCode.OK.ToString();
                                    retObj.headers.req_id = ret.headers.req_id;

                                    retObj.body.isOpenRelay = "1"; //开门
                                    retObj.body.ttsModContent = "验证成功";
                                    retObj.body.displayModContent = "验证成功";
                                }
                            }
                            else
                            {
                                retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.OperateFail;
                                retObj.errmsg = Model.Alvotix.CallBack.EnuCode.OperateFail.ToString();
                                retObj.headers.req_id = ret.headers.req_id;
                                retObj.body.isOpenRelay = "0";
                                retObj.body.ttsModContent = "二维码不存在";
                                retObj.body.displayModContent = "二维码不存在";

                                // The unknown code is logged under the device's database name
                                // instead of an error code.
                                AccessLog.Instance.AddModuleDoBySysServer(Model.AccessLog.AllLogType.服务.ToString(), string.Format("二维码-{0} 不存在", ret.body.qrcode), ltpCache.DBName);
                            }

                        }
                        else
                        {
                            retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.OperateFail;
                            retObj.errmsg = Model.Alvotix.CallBack.EnuCode.OperateFail.ToString();
                            retObj.headers.req_id = ret.headers.req_id;
                            retObj.body.isOpenRelay = "0";
                            retObj.body.ttsModContent = "二维码无效";
                            retObj.body.displayModContent = "二维码无效";
                        }
                    }
                    else
                    {
                        retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.InvalidSign;
                        retObj.errmsg = Model.Alvotix.CallBack.EnuCode.InvalidSign.ToString();
                        retObj.headers.req_id = ret.headers.req_id;
                        retObj.body.isOpenRelay = "0";
                        retObj.body.ttsModContent = "sign无效";
                        retObj.body.displayModContent = "sign无效";
                    }
                }
                else
                {
                    retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.InvalidExternalDeviceSn;
                    retObj.errmsg = Model.Alvotix.CallBack.EnuCode.InvalidExternalDeviceSn.ToString();
                    retObj.headers.req_id = ret.headers.req_id;
                    retObj.body.isOpenRelay = "0";
                    retObj.body.ttsModContent = "设备未注册";
                    retObj.body.displayModContent = "设备未注册";
                }
            }
            catch (Exception e)
            {
                // Any exception from the lookup, the record upload or the signature check lands
                // here. It reports InvalidSign and keeps isOpenRelay at "0".
                retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.InvalidSign;
                retObj.errmsg = "sign验证异常";
                retObj.headers.req_id = ret.headers.req_id;
                retObj.body.isOpenRelay = "0";
                retObj.body.ttsModContent = "sign验证异常";
                retObj.body.displayModContent = "sign验证异常";
            }
            finally
            {
            }
            result = JsonConvert.SerializeObject(retObj);
            // Every scan reply, whatever its outcome, is logged before it is returned.
            LogManage.WriteLog11("澎思二维码开门", result);
            return result;

        }

        /// <summary>
        /// The member names double as the cmd strings that handlePing sends to the device, via
        /// ToString.
        /// </summary>
        public enum CmdEnum
        {
            open_door,//开门
            restart_device//设备重启
        }

        /// <summary>
        /// Here the signature is checked first and the device lookup second. An unknown serial with
        /// a valid sign still gets an OK reply, just without any command.
        /// </summary>
        public static string handlePing(Root ret)
        {
            Model.Alvotix.CallBack.Root_Header retObj = new Model.Alvotix.CallBack.Root_Header();
            Root_Cmd retObj_cmd = new Root_Cmd();
            string result = "";
            int comid = 0;
            try
            {
                bool flag = Uti.checkSecret(ret.openSecret, ret.cmd);
                if (flag)
                {
                    #region//ping
                    Model.LTPCache ltpCache = cache.GetCache(ret.openSecret.sn);
                    if (ltpCache != null)
                    {
                        DAL.GetRequest request = new DAL.GetRequest(ltpCache, false);
                        
                        #region//通知开门
                        // Looks for one pending row (OperSing 0) with CommandNum 201 for this
                        // device. The database name from the cache entry is placed in the SQL
                        // text, while the serial number is passed as a parameter.
                        string sqlStr = string.Format("SELECT top 1 ID FROM [{0}].dbo.MachineOperComm WHERE machine_sn=@machine_sn AND CommandNum=201 AND OperSing=0", ltpCache.DBName);
                        object obj = DBUtility.DbHelperSQL.GetSingle(sqlStr, new System.Data.SqlClient.SqlParameter("@machine_sn", ltpCache.machine_sn));
                        if (obj != null)
                        {
                            comid = Convert.ToInt32(obj);
                            retObj_cmd.cmd = DeviceRequest.CmdEnum.open_door.ToString();
                            retObj_cmd.headers.req_id = ret.headers.req_id;
                            // The outgoing command carries a fresh openSecret signed for this
                            // serial and cmd, built with the same scheme checkSecret verifies.
                            retObj_cmd.openSecret = Uti.getOpenSecret(ltpCache.machine_sn, retObj_cmd.cmd);

                            // Updata receives the row ID as soon as the command object is built,
                            // before the reply has been sent to the device.
                            request.Updata(1, comid, "WebSocket执行成功");//websocket改变单据状态
                        }
                        else//通知设备重启
                        {
                            // Checked only when no open-door row is pending, so one ping delivers
                            // at most one command and CommandNum 201 takes priority over 114.
                            sqlStr = string.Format("SELECT  top 1 ID FROM [{0}].dbo.MachineOperComm WHERE machine_sn=@machine_sn AND CommandNum=114  AND OperSing=0", ltpCache.DBName);
                            obj=DBUtility.DbHelperSQL.GetSingle(sqlStr, new System.Data.SqlClient.SqlParameter("@machine_sn", ltpCache.machine_sn));
                            if (obj != null)
                            {
                                comid = Convert.ToInt32(obj);
                                retObj_cmd.cmd = DeviceRequest.CmdEnum.restart_device.ToString();
                                retObj_cmd.headers.req_id = ret.headers.req_id;
                                retObj_cmd.openSecret = Uti.getOpenSecret(ltpCache.machine_sn, retObj_cmd.cmd);

                                request.Updata(1, comid, "WebSocket执行成功");//websocket改变单据状态
                            }
                        }
                        #endregion
                    }
                    retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.OK;
                    retObj.errmsg = Model.Alvotix.CallBack.EnuCode.OK.ToString();
                    retObj.headers.req_id = ret.headers.req_id;
                    #endregion
                }
                else
                {
                    retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.InvalidSign;
                    retObj.errmsg = Model.Alvotix.CallBack.EnuCode.InvalidSign.ToString();
                    retObj.headers.req_id = ret.headers.req_id;
                }
            }
            catch (Exception e)
            {
                retObj.errcode = (int)Model.Alvotix.CallBack.EnuCode.InvalidSign;
                retObj.errmsg = "sign验证失败";
                retObj.headers.req_id = ret.headers.req_id;
            }
            finally
            {
            }

            // comid stays 0 unless a row was found, so the reply is either the command object
            // (cmd, headers, openSecret) or the plain header. Example: a pending 201 row with ID
            // 57 sets comid to 57, and the device receives cmd open_door instead of the OK header.
            if(comid>0)//如果有要执行的命令
            {
                result = JsonConvert.SerializeObject(retObj_cmd);
            }
            else
            {
                result = JsonConvert.SerializeObject(retObj);
            }
            
            return result;
        }
    }
}
