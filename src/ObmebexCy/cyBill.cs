/*
 * Handles card-terminal traffic for the canteen module, mainly the heartbeat that carries
 * transaction records. The heartbeat handler builds a signed reply and passes each record to the
 * per-record onlineCard overloads. The first overload finds the card holder. The second passes the
 * raw record to AddCyBill_Mac, rejects duplicates, recomputes the fee where needed and posts the
 * charge through P_CyBillSm. The reply lists the ids of acknowledged records. The remaining static
 * methods pass straight through to DAL.ObmebexCy.cyBill, opened on mac.DBName.
 */
using Model.ObmebexCy;
using Model;
using System;
using System.Collections.Generic;
using DBUtility;
using DAL.ObmebexCy;
using LTP.Common;
using Newtonsoft.Json;
using static DBUtility.Util;

namespace BLL.ObmebexCy
{
    public class cyBill
    {
        /// <summary>
        /// This pass-through and the next three build a fresh DAL object per call and return its
        /// result unchanged, with no caching or error handling here.
        /// </summary>
        public static decimal GenYK(Model.LTPCache mac, int empid, string cc, string bcjcRq)
        {
            DAL.ObmebexCy.cyBill dal = new DAL.ObmebexCy.cyBill(mac.DBName);
            return dal.GenYK(empid, cc, bcjcRq);
        }

        public static bool HasBC(Model.LTPCache mac, int empid, string cc, string bcjcRq)
        {
            DAL.ObmebexCy.cyBill dal = new DAL.ObmebexCy.cyBill(mac.DBName);
            return dal.HasBC(empid, cc, bcjcRq);
        }

        //查询是不是在餐次内某个时间段消费了
        public static int HasFeeRecordInt(Model.LTPCache mac, int empid, string cc, string bcjcRq)
        {
            DAL.ObmebexCy.cyBill dal = new DAL.ObmebexCy.cyBill(mac.DBName);
            return dal.HasFeeRecordInt(empid, cc, bcjcRq);
        }

        public static bool HasFeeRecord(Model.LTPCache mac, int empid, string cc, string bcjcRq)
        {
            DAL.ObmebexCy.cyBill dal = new DAL.ObmebexCy.cyBill(mac.DBName);
            return dal.HasFeeRecord(empid, cc, bcjcRq);
        }

        /// <summary>
        /// Runs the P_CyBillSm_Valid pre-check and turns its status into a message. The device is
        /// identified by mac.machine_sn rather than MacID, and 0 is sent in place of macStream.
        /// Returns true whenever the DAL call completes, whatever st it reports, so callers must
        /// read st for the verdict. On an exception st becomes -1 and the result is false.
        /// </summary>
        public static bool CyBillSm_Valid(string cardName, decimal Fee, string MacID, int type, int payType, int macStream, DateTime jyrq, int czyID, Model.LTPCache mac, ref int st, ref string error)
        {
            st = 0;
            bool valid = false;
            try
            {
                DAL.ObmebexCy.cyBill dal = new DAL.ObmebexCy.cyBill(mac.DBName);
                st = dal.P_CyBillSm_Valid(cardName, Fee, mac.machine_sn.ToString(), type, payType, 0, jyrq, czyID);
                // Codes 1 to 12 each get their own message, while 0 and any other code fall
                // through to the same text as code 9. As a result, error is never empty after the
                // call returns.
                error = st == 1 ? "余额不足" : st == 2 ? "挂失" : st == 3 ? "注销" : st == 4 ? "单次消费金额已上限"
                            : st == 5 ? "日消费金额上限" : st == 6 ? "消费次数已上限" : st == 7 ? "卡已到达最低余额" : st == 8 ? "规定时间内重复消费"
                            : st == 9 ? "未在餐次时间" : st == 10 ? "未报餐不允许就餐" : st == 11 ? "五分钟内重复充值" : st == 12 ? "五分钟内重复补助" : "未在餐次时间";
                valid = true;
            }
            catch (Exception ex)
            {
                st = -1;
            }
            return valid;
        }


        /// <summary>
        /// Every reply carries the current timestamp, a 32-character random nonce, the device's
        /// transaction_id and a sign. The sign is the lowercase MD5 of time, nonce and the rule's
        /// admin_pwd, concatenated in that order. Returns the serialized reply, or an empty string
        /// if building it throws.
        /// </summary>
        public static string onlineCard(Model.ObmebexCy.heartbeat obj, Model.LTPCache mac)
        {
            string backstr = "";
            heartbeat_records_ret res = new heartbeat_records_ret();
            res.time = DBUtility.Util.GetTimeStamp(DateTime.Now, false);
            res.api = "heartbeat";//5.0要返回心跳api
            res.interval = 10000;//10秒

            res.noncestr = DBUtility.Util.GenerateRandomNumber(32);
            res.setmname = "";
            res.sign = DBUtility.Util.GetMD5LowerCode(string.Format("{0}{1}{2}", res.time, res.noncestr, mac.smCyFaceFeeRule.admin_pwd));
            res.transaction_id = obj.transaction_id;
            res.records = new List<heartbeat_records>();
            try
            {
                // With no records, or no smCyDEVICE on the cache, the reply goes out with an empty
                // records list and nothing is logged.
                if (obj.records != null && obj.records.Count > 0 && mac.smCyDEVICE != null)
                {
                    bool handled = false;
                    int czyID = 0;
                    var bada = new heartbeat_records();
                    Model.ObmebexCy.cyCard cardInfo = null;
                    Model.ObmebexCy.cyCard cardNewInfo = null;
                    string error = "";


                    // Records that started before this fixed cutoff are acknowledged and logged
                    // without any card lookup or charge.
                    DateTime cutDate = new DateTime(2023, 4, 15);
                    // Gathers the records checked in this heartbeat so that one log entry shows
                    // the batch.
                    List<Records> loggedRecords = new List<Records>();
                    Records pushDataModel = new Records();
                    for (int i = 0; i < obj.records.Count; i++)
                    {
                        // A per-record try keeps one bad record from stopping the batch, for
                        // example when int.Parse rejects a non-numeric wallet_consume_mode. Such a
                        // record is logged as an error but is neither acknowledged nor included in
                        // the batch log.
                        try
                        {
                            //2023-4-15之前的记录直接返回
                            var start_time = DBUtility.Util.GetTime(obj.records[i].start_time);
                            if (start_time < cutDate)
                            {
                                var item = new heartbeat_records();
                                item.id = obj.records[i].id;
                                res.records.Add(item); //5.0返回record id
                                pushDataModel = obj.records[i];
                                pushDataModel.attime = start_time.ToString("yyyy-MM-dd HH:mm:ss");
                                loggedRecords.Add(pushDataModel);
                                continue;
                            }

                            // czyID, error, cardInfo and cardNewInfo are shared across iterations,
                            // but the per-record overload resets them first, so no value carries
                            // over from one record to the next.
                            handled = onlineCard(obj.records[i], int.Parse(obj.wallet_consume_mode), mac, ref czyID, ref error, ref cardInfo, ref cardNewInfo);
                            if (handled)
                            {
                                var item = new heartbeat_records();
                                item.id = obj.records[i].id; //5.0返回record id
                                res.records.Add(item);

                                pushDataModel = obj.records[i];
                                pushDataModel.attime = start_time.ToString("yyyy-MM-dd HH:mm:ss");
                                loggedRecords.Add(pushDataModel);
                            }
                            else
                            {
                                pushDataModel = obj.records[i];
                                pushDataModel.attime = start_time.ToString("yyyy-MM-dd HH:mm:ss");
                                loggedRecords.Add(pushDataModel);
                            }
                        }
                        catch (Exception ex)
                        {
                            handled = false;
                            LogManage.WriteLog(Model.AccessLog.AllLogType.给设备.ToString(), string.Format("记录处理异常，设备-{0}，记录-{1}：{2}", mac.machine_sn, obj.records[i].id, ex.Message), mac.DBName);
                        }
                    }

                    string recordsJson = JsonConvert.SerializeObject(loggedRecords);
                    LogManage.WriteLogAddTitleName(obj.serialno, Model.AccessLog.AllLogType.给设备.ToString(), "heartbeat-records:" + recordsJson);

                }
                backstr = JsonConvert.SerializeObject(res);
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.给设备.ToString(), string.Format("心跳处理异常，设备-{0}：{1}", obj.serialno, ex.Message), mac.DBName);
            }
            return backstr;
        }

        /// <summary>
        /// True when dtJL lies in the inclusive range held in Util.FaceCyDownDay as two dates
        /// joined by '~'. A setting with any other number of parts gives false, and a part
        /// DateTime.Parse cannot read throws.
        /// </summary>
        private static bool IsNeedDownJL(DateTime dtJL)
        {
            bool isDown = false;
            string[] aDays = DBUtility.Util.FaceCyDownDay.Split('~');
            if (aDays.Length == 2)
            {
                DateTime dt1 = DateTime.Parse(aDays[0]);
                DateTime dt2 = DateTime.Parse(aDays[1]);
                if (dtJL >= dt1 && dtJL <= dt2)
                {
                    isDown = true;
                }
            }

            return isDown;
        }

        /// <summary>
        /// Resolves the card, then delegates. When emp_id is empty and account_id is present,
        /// account_id is parsed as an employee id; otherwise emp_id is looked up as a kaoqinhao.
        /// </summary>
        public static bool onlineCard(Model.ObmebexCy.Records cardataModel, int wallet_consume_mode, Model.LTPCache mac, ref int st, ref string error, ref Model.ObmebexCy.cyCard cardInfo, ref Model.ObmebexCy.cyCard cardNewInfo)
        {
            DAL.ObmebexCy.cyCard dalcyCard = new DAL.ObmebexCy.cyCard(mac.DBName);
            DAL.ObmebexCy.cyCardClass dalcardClass = new DAL.ObmebexCy.cyCardClass(mac.DBName);
            DAL.ObmebexCy.cyCanCi dalCanCi = new DAL.ObmebexCy.cyCanCi(mac.DBName);
            DAL.ObmebexCy.cyBill dalcyBill = new DAL.ObmebexCy.cyBill(mac.DBName);
            int czyID = 0;
            st = 0;
            DateTime jyrq = DBUtility.Util.GetTime(cardataModel.start_time);
            error = "";
            cardInfo = null;
            cardNewInfo = null;
            if (string.IsNullOrEmpty(cardataModel.emp_id) && !string.IsNullOrEmpty(cardataModel.account_id))
            {
                cardInfo = dalcyCard.GetModelByEmpID(int.Parse(cardataModel.account_id), 0);
            }
            else
            {
                cardInfo = dalcyCard.GetModelByKaoqinhao(cardataModel.emp_id, 0);
            }
            return onlineCard(cardataModel, wallet_consume_mode, mac, ref st, ref error, cardInfo, ref cardNewInfo);
        }

        /// <summary>
        /// Processes one record against a given card and returns true on every path, so the real
        /// outcome is in st and error. st is 0 on success, 8 for a duplicate, 13 when the fee rule
        /// fails and -1 when there is no card; any other value comes from P_CyBillSm. cardNewInfo
        /// is filled only after a successful charge.
        /// </summary>
        public static bool onlineCard(Model.ObmebexCy.Records cardataModel, int wallet_consume_mode, Model.LTPCache mac, ref int st, ref string error, Model.ObmebexCy.cyCard cardInfo, ref Model.ObmebexCy.cyCard cardNewInfo)
        {
            DAL.ObmebexCy.cyCard dalcyCard = new DAL.ObmebexCy.cyCard(mac.DBName);
            DAL.ObmebexCy.cyCardClass dalcardClass = new DAL.ObmebexCy.cyCardClass(mac.DBName);
            DAL.ObmebexCy.cyCanCi dalCanCi = new DAL.ObmebexCy.cyCanCi(mac.DBName);
            DAL.ObmebexCy.cyBill dalcyBill = new DAL.ObmebexCy.cyBill(mac.DBName);
            int czyID = 0;
            st = 0;
            DateTime jyrq = DBUtility.Util.GetTime(cardataModel.start_time);
            DateTime jyrqForFee = DBUtility.Util.GetTime(cardataModel.start_time);
            // Age of the record in days, which decides whether the wider duplicate search runs; a
            // record stamped 30 hours ago gives 1.25.
            double ageDays = new System.TimeSpan(DateTime.Now.Ticks - jyrq.Ticks).TotalDays;
            error = "";
            cardNewInfo = null;
            decimal jyFee = cardataModel.consume_money / (decimal)100.00;//分转元，消费金额
            bool cardIsOnline = false;
            if (cardataModel.result_code == "0")
            {
                //在线记录
                cardIsOnline = true;
            }
            // The raw record goes to AddCyBill_Mac before any check, so unknown-card and refused
            // records are passed too. cardIsOnline is true only for result_code "0".
            dalcyBill.AddCyBill_Mac(cardataModel.emp_id, jyFee, Convert.ToInt32(cardataModel.consume_money), mac.machine_sn, cardataModel.order_type,
                    cardataModel.id, jyrq, cardIsOnline, cardataModel.out_trade_id);

            int type;
            // With no card, st becomes -1 and only a log line is written.
            if (cardInfo == null)
            {
                //卡不存在或未发卡
                st = -1;
                LogManage.WriteLog(Model.AccessLog.AllLogType.给设备.ToString(), string.Format("设备-{0}，卡号-{1} 未发卡或考勤号不存在", mac.machine_sn, cardataModel.emp_id), mac.DBName);
            }
            else
            {
                // order_type 0 becomes type 1, and 1 and 3 both become type 3. Any other value
                // becomes 0, which later ends in the "异常" error.
                switch (cardataModel.order_type)
                {
                    case 0:
                        type = 1;
                        break;
                    case 1:
                        type = 3;
                        break;
                    case 3:
                        type = 3;
                        break;
                    default:
                        type = 0;
                        break;
                }
                if (type == 3)
                {
                    GetManageID(mac, cardataModel.admin_recharge, ref czyID);
                }
                if (string.IsNullOrWhiteSpace(cardataModel.out_trade_id))
                {
                    cardataModel.out_trade_id = "";
                }
                // Type 1 records are deduplicated by out_trade_id. A match sets st to 8 and
                // returns true, so the record is acknowledged without a second charge.
                if (type == 1)
                {
                    if (dalcyBill.HasSameRec(cardInfo.Empid, cardataModel.out_trade_id))
                    {
                        st = 8;
                        LogManage.WriteLog(Model.AccessLog.AllLogType.给设备.ToString(), string.Format("1重复消费5，设备-{0}，卡号-{1}，消费金额-{2}，类型-{3}，日期-{4}，out_trade_id-{5} ",
                        mac.machine_sn, cardInfo.CardName, jyFee, type, jyrq.ToString("yyyy-MM-dd HH:mm:ss"), cardataModel.out_trade_id), mac.DBName);
                        return true;//已经消费过了，直接返回true
                    }
                    else
                    {
                        // Records older than one day also get a lookup through HasSameRecOut2Days.
                        if (ageDays > 1) //时间超过1天的查看2天
                        {
                            if (dalcyBill.HasSameRecOut2Days(cardInfo.Empid, cardataModel.out_trade_id))
                            {
                                st = 8;
                                LogManage.WriteLog(Model.AccessLog.AllLogType.给设备.ToString(), string.Format("2重复消费5，设备-{0}，卡号-{1}，消费金额-{2}，类型-{3}，日期-{4}，out_trade_id-{5} ",
                                mac.machine_sn, cardInfo.CardName, jyFee, type, jyrq.ToString("yyyy-MM-dd HH:mm:ss"), cardataModel.out_trade_id), mac.DBName);
                                return true;//已经消费过了，直接返回true
                            }
                        }
                    }
                }
                // A charge is attempted only for a positive fee, or for a zero fee when
                // consume_mode is 3. Any other fee leaves st at 0 after the raw record was passed
                // on.
                if (jyFee>0 || (cardataModel.consume_mode == 3 && jyFee == 0))
                {
                    string ccXH = "";
                    if (type > 0 && type < 4)
                    {
                        if (st == 0)
                        {
                            // Second duplicate check, for types 1 and 3, on employee, timestamp to
                            // the second, device ID and record id.
                            if (dalcyBill.HasSameRec(cardInfo.Empid, jyrq.ToString("yyyy-MM-dd HH:mm:ss"), mac.ID, cardataModel.id))
                            {
                                st = 8;
                                LogManage.WriteLog(Model.AccessLog.AllLogType.给设备.ToString(), string.Format("重复消费3，设备-{0}，卡号-{1}，消费金额-{2}，类型-{3}，日期-{4}，czyID-{5}，st-{6} ",
                                mac.machine_sn, cardInfo.CardName, jyFee, type, jyrq.ToString("yyyy-MM-dd HH:mm:ss"), czyID, st), mac.DBName);
                                return true;
                            }
                        }

                        if (st == 0)//验证如果，不是固定金额
                        {
                            // For type 1 outside consume_mode 3, GetNewFee may replace jyFee with
                            // the rule-based fee for this card and time. A non-empty error from it
                            // blocks the charge with st 13.
                            if (type == 1 && cardataModel.consume_mode != 3)
                            {
                                Infoquery.GetNewFee(cardInfo, mac, jyrqForFee, ref jyFee, ref ccXH, ref error);
                            }
                            if (string.IsNullOrEmpty(error))
                            {
                                //保存消费记录
                                string isonline = cardataModel.result_code == "0" ? "在线消费" : cardataModel.result_code == "1" ? "离线消费" : cardataModel.result_code == "2" ? "记录超时" : cardataModel.result_code == "3" ? "消费异常" : "其他" + cardataModel.result_code;




                                // P_CyBillSm's return value becomes st: 0 means success, and any
                                // other value is a refusal mapped to a message below.
                                st = dalcyBill.P_CyBillSm(cardInfo.CardName, jyFee, mac.machine_sn.ToString(), type,
                                    wallet_consume_mode, cardataModel.id, jyrq, isonline,
                                    cardataModel.out_trade_id, czyID
                                    );
                            }
                            else
                            {
                                st = 13;
                            }

                        }
                        if (st == 0)
                        {
                            // The card is reloaded after success, but the balance log uses YE plus
                            // BZYE from the card that was passed in.
                            cardNewInfo = dalcyCard.GetModel(cardInfo.CardName, 0);
                            if (type == 1)
                            {
                                LogManage.WriteLog(Model.AccessLog.AllLogType.给设备.ToString(), string.Format("消费后余额，设备-{0}，卡号-{1}，金额-{2} ",
                                    mac.machine_sn, cardInfo.CardName, cardInfo.YE + cardInfo.BZYE), mac.DBName);
                            }
                            return true;
                        }
                        else if (type == 1)
                        {
                            // Only type 1 failures are logged and given a message. Code 13 keeps
                            // the text from GetNewFee, and unlisted codes share the text of code
                            // 9.
                            LogManage.WriteLog(Model.AccessLog.AllLogType.给设备.ToString(), string.Format("消费失败，设备-{0}，卡号-{1}，消费金额-{2}，类型-{3}，日期-{4}，czyID-{5}，st-{6} ",
                            mac.machine_sn, cardInfo.CardName, jyFee, type, jyrq.ToString("yyyy-MM-dd HH:mm:ss"), czyID, st), mac.DBName);
                            error = st == 1 ? "余额不足" : st == 2 ? "挂失" : st == 3 ? "注销" : st == 4 ? "单次消费金额已上限"
                           : st == 5 ? "日消费金额上限" : st == 6 ? "消费次数已上限" : st == 7 ? "卡已到达最低余额" : st == 8 ? "规定时间内重复消费"
                           : st == 9 ? "未在餐次时间" : st == 10 ? "未报餐不允许就餐" : st == 11 ? "五分钟内重复充值" : st == 12 ? "五分钟内重复补助" : st == 13 ? error : "未在餐次时间";
                        }
                    }
                    else
                    {
                        error = "异常";
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 只有带特殊符号的时候需要传czyID,其余情况都传0
        /// </summary>
        /// <param name="adminRecharge"></param>
        /// <param name="czyID"></param>
        private static void GetManageID(Model.LTPCache mac, string adminRecharge, ref int czyID)
        {
            // Trims '#' at both ends, then splits: "10001#A" gives ["10001","A"], and "#10001#B#"
            // trims to "10001#B". Input without exactly two parts and a first part longer than one
            // character leaves czyID unchanged.
            string text = (adminRecharge ?? "").Trim('#');
            string[] aStr = text.Split('#');
            //卡号或考勤号+特殊字符，指定充值编辑者。示例：10001#A，充值编辑者为考勤号是10001的人员。
            //备注：特殊字符类型
            //A：按照考勤号；
            //B：按照卡号
            if (aStr.Length == 2 && aStr[0].Length > 1)
            {
                if (aStr[1] == "A")
                {
                    //按照考勤号
                    string kaoqinhao = aStr[0];
                    string empID = "";
                    EmpInfo.GetEmpByKaoqinhaoCache(mac, kaoqinhao, ref empID);
                    if (empID != "")
                    {
                        // int.Parse throws if the found id is not numeric. When nothing is found,
                        // czyID keeps its value.
                        czyID = int.Parse(empID);
                    }
                }
                else if (aStr[1] == "B")
                {
                    string cardnum = aStr[0];
                    string empID = "";
                    EmpInfo.GetEmpByCardNumCache(mac, cardnum, ref empID);
                    if (empID != "")
                    {
                        czyID = int.Parse(empID);
                    }
                }
            }
        }

    }
}
