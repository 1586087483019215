/*
 * Builds the signed JSON replies a payment device gets for its online requests: balance query,
 * consumption, recharge, withdrawal, record query and daily summary. Each request handler takes
 * the parsed request and the per-device context mac. It resolves the person by parsing pay_code as
 * an integer employee ID and looking the card up through DAL.ObmebexCy.cyCard in mac.DBName. It
 * then applies the card-level whitelist in mac.smCyFaceFeeRule.groups and fills a reply whose sign
 * is the lowercase MD5 of the request's time, noncestr and admin_pwd. PosonlineCal chains
 * GetNewFee, which reprices by meal period and card class, then cyBill.CyBillSm_Valid, then
 * GetLastFee's 90-second running total that guards repeated scans, and finally cyBill.onlineCard
 * to record the bill. Failures become reply codes and log entries rather than thrown exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BLL.ObmebexCy
{
    /// <summary>
    /// All members are static. The only shared state is lastFeeLock and the DataCache entries
    /// written by GetLastFee, and every database access is scoped by the mac context passed in.
    /// </summary>
    public class Infoquery
    {
        public static string InfoqueryCal(Model.ObmebexCy.DevBack.DevCallBack_Infoquery obj, Model.LTPCache mac)
        {
            string rtn = "{}";
            Model.ObmebexCy.DevBack.DevCallBack_Infoquery_xf rtn_infoquerycal = new Model.ObmebexCy.DevBack.DevCallBack_Infoquery_xf();
            try
            {
                rtn_infoquerycal.api = "infoquery";
                // The reply's own time and noncestr are freshly generated, but the signature below
                // is built from the request's time and noncestr, so the device checks it against
                // the values it sent.
                rtn_infoquerycal.time = DBUtility.Util.GetTimeStamp(DateTime.Now);
                // Set as an int here, while the other handlers assign the string "10000", because
                // this reply uses the _xf class rather than the _xfkk class.
                rtn_infoquerycal.interval = 10000;
                rtn_infoquerycal.noncestr = DBUtility.Util.GenerateRandomNumber(32);
                // The signature is MD5 over the three values concatenated with no separator,
                // lowercased. Example: request time 1700000000, noncestr "abc" and admin_pwd "p"
                // hash the string "1700000000abcp".
                rtn_infoquerycal.sign = DBUtility.Util.GetMD5LowerCode(string.Format("{0}{1}{2}", obj.time,
                    obj.noncestr, mac.smCyFaceFeeRule.admin_pwd));
                rtn_infoquerycal.transaction_id = obj.transaction_id;
                // These lists are created before any branch, so the Add calls below never meet a
                // null list. detail is never filled in this method and therefore serializes as an
                // empty array.
                rtn_infoquerycal.result = new List<Model.ObmebexCy.DevBack.Result_xf>();
                rtn_infoquerycal.msg = new List<Model.ObmebexCy.DevBack.Msg_xf>();
                rtn_infoquerycal.detail = new List<Model.ObmebexCy.DevBack.Result_xf_dc>();
                var param_cal = obj.@params;
                // The card DAL is bound to this device's database, so the same employee ID can
                // resolve to different cards on devices that point at different databases.
                DAL.ObmebexCy.cyCard cardBll = new DAL.ObmebexCy.cyCard(mac.DBName);
                int empid = 0;
                // pay_code must parse as an int. A value such as "A12", an empty string, or a
                // number beyond int range falls to the else branch and gets the person-not-found
                // reply.
                if (int.TryParse(param_cal.pay_code, out empid))
                {
                    // The second argument 0 is passed through as shown. A null result is treated
                    // as "no card issued" for this employee.
                    var cardInfo = cardBll.GetModelByEmpID(empid, 0);
                    int remainFee = 0;
                    if (cardInfo == null)//判断是否发卡
                    {
                        // The reply body is only filled for devTypeUse 9, 10, 11 and 12. Any other
                        // device type receives just the header fields with empty lists, while the
                        // log entry below is written regardless.
                        if (mac.devTypeUse == "9" || mac.devTypeUse == "10" ||
                            mac.devTypeUse == "11" ||
                            mac.devTypeUse == "12")
                        {
                            rtn_infoquerycal.query_code = 0;
                            // The no-card case uses result_code "1", whereas the permission-denied
                            // and person-not-found cases below use "0", so the device tells them
                            // apart by message rather than by code.
                            rtn_infoquerycal.result_code = "1";
                            rtn_infoquerycal.result_msg = "未发卡";
                            rtn_infoquerycal.tts = "未发卡";
                            rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xf()
                            {
                                account_id = param_cal.pay_code,
                                balance = 0
                            });
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xf() { line = "未发卡" });
                        }
                        // This log runs for every device type, even when the reply body above was
                        // not filled.
                        LogManage.WriteLog(Model.AccessLog.AllLogType.设备接口.ToString(), string.Format("设备-{0}，卡号-{1} 未发卡或考勤号不存在", mac.machine_sn, param_cal.amount),
                            mac.DBName);
                    }
                    else
                    {
                        var cfg = mac.smCyFaceFeeRule;
                        // groups is split on commas with no trimming and compared by exact string.
                        // With groups "1,3", CardLevel 3 is allowed and 2 is denied, while groups
                        // "1, 3" would not match level 3 because of the leading space.
                        string[] gps = cfg.groups.Split(',');//获取可以消费的分组
                        if (gps.Contains(cardInfo.CardLevel.ToString()))
                        {
                            // The combined amount is converted to hundredths by Convert.ToInt32,
                            // which rounds to the nearest integer with ties to even. Example: YE
                            // 12.34 plus BZYE 5 gives 1734, and a sum of 12.345 gives 1234.
                            remainFee = Convert.ToInt32((cardInfo.YE + (decimal)cardInfo.BZYE) * 100);

                            // Inside the permitted branch the body is again limited to devTypeUse
                            // 9 to 12, so other device types get an empty reply even for a valid
                            // card.
                            if (mac.devTypeUse == "9" || mac.devTypeUse == "10" || mac.devTypeUse == "11" ||
                            mac.devTypeUse == "12")
                            {
                                rtn_infoquerycal.query_code = 0;
                                rtn_infoquerycal.result_code = "0";
                                rtn_infoquerycal.result_msg = "成功";
                                // The spoken text gives the amount in its decimal default format,
                                // e.g. "卡余额:17.34", while result.balance carries the hundredths
                                // value 1734.
                                rtn_infoquerycal.tts = "卡余额:" + (cardInfo.YE + (decimal)cardInfo.BZYE).ToString();
                                rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xf()
                                {
                                    account_id = param_cal.pay_code,
                                    balance = remainFee
                                });
                            }
                        }
                        else
                        {
                            // The permission-denied reply still reports result_code "0". Its
                            // balance is 0 because remainFee is only assigned in the permitted
                            // branch, and unlike the other branches this one is not limited by
                            // device type.
                            rtn_infoquerycal.query_code = 0;
                            rtn_infoquerycal.result_code = "0";
                            rtn_infoquerycal.result_msg = "卡类无消费权限";
                            rtn_infoquerycal.tts = "卡类无消费权限";
                            rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xf()
                            {
                                account_id = param_cal.pay_code,
                                balance = remainFee
                            });
                        }
                    }
                }
                else
                {
                    // A non-numeric pay_code reaches here. Device types 9 to 12 get a zero-balance
                    // reply, and every device type gets the log entry.
                    if (mac.devTypeUse == "9" || mac.devTypeUse == "10" ||
                        mac.devTypeUse == "11" ||
                        mac.devTypeUse == "12")
                    {
                        rtn_infoquerycal.query_code = 0;
                        rtn_infoquerycal.result_code = "0";
                        rtn_infoquerycal.result_msg = "人员在系统中不存在";
                        // Even though the person was not found, the spoken text announces a zero
                        // balance rather than an error.
                        rtn_infoquerycal.tts = "卡余额:0";
                        rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xf()
                        {
                            account_id = param_cal.pay_code,
                            balance = 0
                        });
                    }
                    LogManage.WriteLog(Model.AccessLog.AllLogType.设备接口.ToString(), string.Format("[InfoqueryCal]设备-{0} 实时请求回复失败:人员ID为-{1}在系统中不存在", mac.machine_sn, param_cal.pay_code),
                        mac.DBName);
                }
            }
            catch (Exception ex)
            {
                // The exception reply uses result_code "1" with an empty account_id, and it is
                // limited to the same four device types as the normal replies.
                if (mac.devTypeUse == "9" || mac.devTypeUse == "10" ||
                    mac.devTypeUse == "11" ||
                    mac.devTypeUse == "12")
                {
                    rtn_infoquerycal.query_code = 0;
                    rtn_infoquerycal.result_code = "1";
                    rtn_infoquerycal.result_msg = "异常";
                    rtn_infoquerycal.tts = "异常";
                    rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xf() { line = "异常" });
                    rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xf()
                    {
                        account_id = "",
                        balance = 0
                    });
                }
                LogManage.WriteLog(Model.AccessLog.AllLogType.设备接口.ToString(), string.Format("[InfoqueryCal]设备-{0} 实时请求回复异常:{1}", mac.machine_sn, ex.Message),
                    mac.DBName);
            }
            // Newtonsoft writes null members as "name":null with no space, which is the exact text
            // the Replace calls look for. That is how any null list becomes [] and a null result
            // becomes {} in the output.
            rtn = Newtonsoft.Json.JsonConvert.SerializeObject(rtn_infoquerycal);
            rtn = rtn.Replace("\"msg\":null", "\"msg\": []").
                Replace("\"result\":null", "\"result\": {}").
                Replace("\"detail\":null", "\"detail\": []");
            return rtn;
        }

        #region 实时消费
        #region 实时消费
        /// <summary>
        /// 实时消费
        /// </summary>
        public static string PosonlineCal(Model.ObmebexCy.DevBack.DevCallBack_Infoquery obj, Model.LTPCache mac)
        {
            // Handles a consumption request through a fixed sequence of checks: numeric pay_code,
            // issued card, positive combined balance unless consume_mode is 3, card-level group,
            // fee recalculation, bill validation, repeat-scan overdraft guard, then bill
            // recording. The first failing check sets result_code "1", adds one result entry and
            // one or more msg lines, and skips every later step.
            string rtn = "{}";
            Model.ObmebexCy.DevBack.DevCallBack_Infoquery_xfkk rtn_infoquerycal = new Model.ObmebexCy.DevBack.DevCallBack_Infoquery_xfkk();
            string minKey = "";
            try
            {
                rtn_infoquerycal.api = "posonline";
                rtn_infoquerycal.time = DBUtility.Util.GetTimeStamp(DateTime.Now);
                // The _xfkk reply class takes interval as a string.
                rtn_infoquerycal.interval = "10000";
                rtn_infoquerycal.noncestr = DBUtility.Util.GenerateRandomNumber(32);
                // The signature formula is the same as the balance query's: MD5 of request time,
                // request noncestr and admin_pwd, lowercased.
                rtn_infoquerycal.sign = DBUtility.Util.GetMD5LowerCode(string.Format("{0}{1}{2}", obj.time,
                    obj.noncestr, mac.smCyFaceFeeRule.admin_pwd));
                rtn_infoquerycal.transaction_id = obj.transaction_id;
                rtn_infoquerycal.result = new List<Model.ObmebexCy.DevBack.Result_xfkk>();
                rtn_infoquerycal.msg = new List<Model.ObmebexCy.DevBack.Msg_xfkk>();
                var param_cal = obj.@params;
                DAL.ObmebexCy.cyCard cardBll = new DAL.ObmebexCy.cyCard(mac.DBName);

                int i_empId = 0;
                // A pay_code that does not parse as an int gets the person-not-found reply at the
                // end of this method, without any database lookup.
                if (int.TryParse(param_cal.pay_code, out i_empId))
                {
                    // Both this method and the balance query look the card up by employee ID with
                    // the same second argument 0.
                    var cardInfo = cardBll.GetModelByEmpID(i_empId, 0);
                    if (cardInfo == null)//判断是否发卡
                    {
                        rtn_infoquerycal.result_code = "1";
                        rtn_infoquerycal.result_msg = "未发卡";
                        rtn_infoquerycal.tts = "未发卡";
                        rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                        {
                            account_id = "",
                            emp_id = "",
                            emp_fname = "未发卡",
                            consume_money = 0,
                            trade_id = obj.@params.trade_id
                        });
                        rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "未发卡" });
                        LogManage.WriteLog(Model.AccessLog.AllLogType.设备接口.ToString(), string.Format("消费时:设备-{0}，卡号-{1} 未发卡或考勤号不存在", mac.machine_sn, param_cal.amount),
                            mac.DBName);
                    }
                    else
                    {
                        int YEFen = 0;

                        // A combined balance of zero or less rejects the request unless
                        // consume_mode is 3, which goes on to pricing even with an empty or
                        // negative balance. Example: YE 0 and BZYE 0 with consume_mode 1 stop
                        // here.
                        if (((cardInfo.YE + (decimal)cardInfo.BZYE) <= 0) && obj.@params.consume_mode != 3)
                        {
                            rtn_infoquerycal.result_code = "1";
                            rtn_infoquerycal.result_msg = "卡余额不足";
                            rtn_infoquerycal.tts = "卡余额不足";
                            rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                            {
                                account_id = "",
                                emp_id = "",
                                emp_fname = "卡余额不足",
                                consume_money = 0,
                                trade_id = obj.@params.trade_id
                            });
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "卡余额不足" });
                            // The second msg line shows the device the current combined balance in
                            // yuan alongside the rejection reason.
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "卡余额:" + (cardInfo.YE + (decimal)cardInfo.BZYE).ToString() + "元" });
                        }
                        else
                        {
                            YEFen = Convert.ToInt32((cardInfo.YE + (decimal)cardInfo.BZYE) * 100);

                            // amount is taken as whole hundredths. A non-numeric or fractional
                            // string makes int.Parse throw, which lands in the catch with
                            // result_code "2".
                            int fen = int.Parse(param_cal.amount);

                            // The device amount becomes the starting price in yuan, e.g. "1250"
                            // gives 12.50. GetNewFee may replace or add to this value.
                            decimal payFee = decimal.Parse(param_cal.amount) / 100.00m;

                            var cfg = mac.smCyFaceFeeRule;
                            string[] gps = cfg.groups.Split(',');//获取可以消费的分组
                            // Consumption uses the same groups whitelist as the balance query,
                            // with exact string matching on CardLevel.
                            if (!gps.Contains(cardInfo.CardLevel.ToString()))
                            {
                                rtn_infoquerycal.result_code = "1";
                                rtn_infoquerycal.result_msg = "卡类无消费权限";
                                rtn_infoquerycal.tts = "卡类无消费权限";
                                rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                                {
                                    account_id = "",
                                    emp_id = "",
                                    emp_fname = "卡类无消费权限",
                                    consume_money = 0,
                                    trade_id = obj.@params.trade_id
                                });
                                rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "卡类无消费权限" });
                                rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "卡余额:" + (cardInfo.YE + (decimal)cardInfo.BZYE).ToString() + "元" });
                            }
                            else
                            {
                                int bill_status = 0;
                                bool blnSuccess = false;
                                string responeRtn = "";
                                string ccBlongs = "";
                                // The request's own time, not the server clock, drives meal-period
                                // lookup and per-day counts in GetNewFee and the validation call.
                                DateTime webTime = DBUtility.Util.GetTime(obj.time);
                                #region 费用重新计算
                                // GetNewFee can overwrite payFee. It stores the matched meal
                                // period's XH in ccBlongs and sets responeRtn to a rejection
                                // reason when a rule fails.
                                GetNewFee(cardInfo, mac, webTime, ref payFee, ref ccBlongs, ref responeRtn);
                                #endregion

                                // A non-empty reason rejects the request before any bill
                                // validation. The result entry reports the device's original
                                // amount fen, not the recalculated price.
                                if (!string.IsNullOrEmpty(responeRtn))
                                {
                                    rtn_infoquerycal.result_code = "1";
                                    rtn_infoquerycal.result_msg = responeRtn;
                                    rtn_infoquerycal.tts = responeRtn;
                                    rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                                    {
                                        account_id = param_cal.pay_code,
                                        emp_id = cardInfo.Kaoqinhao,
                                        emp_fname = cardInfo.Name,
                                        consume_money = fen,
                                        trade_id = obj.@params.trade_id
                                    });
                                    rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = responeRtn });
                                }
                                else
                                {
                                    // The validation outcome chooses the branch: true with
                                    // bill_status 0 proceeds to the repeat-scan guard and
                                    // recording. True with any other status replies with
                                    // responeRtn as the failure reason, and false replies with
                                    // code "4".
                                    blnSuccess = BLL.ObmebexCy.cyBill.CyBillSm_Valid(
                                    cardInfo.CardName, payFee, mac.machine_sn.ToString(),
                                    1, obj.wallet_consume_mode, 0, webTime, 0, mac, ref bill_status, ref responeRtn);

                                    if (blnSuccess)
                                    {
                                        if (bill_status == 0)
                                        {
                                            #region 重复多次消费的收费计算
                                            decimal cflastPayfee = 0;
                                            // A repeat_face_time of zero is replaced by 5 seconds
                                            // so the division below never divides by zero.
                                            decimal repeatFaceSeconds = mac.smCyFaceFeeRule.repeat_face_time;
                                            if (repeatFaceSeconds == 0)
                                                repeatFaceSeconds = 5;
                                            // repeatCount is how many scans fit in 90 seconds,
                                            // plus one. A 5-second setting gives 90/5 + 1 = 19,
                                            // and a 7-second setting gives 12.857… + 1 = 13.857…,
                                            // because the decimal division keeps the fraction.
                                            decimal repeatCount = 90 / repeatFaceSeconds;
                                            repeatCount += 1;//以90秒为时间范围的餐次数

                                            decimal cishu = 0;
                                            if (payFee > 0)
                                                cishu = (cardInfo.YE + (decimal)cardInfo.BZYE) / payFee;//次数
                                            // Only cards whose balance covers fewer payments than
                                            // repeatCount add to the 90-second running total.
                                            // Cards with larger balances, or a zero price, leave
                                            // cflastPayfee at 0 and skip the overdraft check
                                            // below.
                                            if (payFee > 0 & cishu < repeatCount)
                                            {
                                                // The cache key combines card name and database
                                                // name, so the same card on two databases keeps
                                                // separate totals.
                                                string cacheName = string.Format("{0}_{1}", cardInfo.CardName, mac.DBName);
                                                cflastPayfee = GetLastFee(cacheName, payFee);
                                            }
                                            // The final price in hundredths, e.g. 9.60 becomes
                                            // 960. It is reported as consume_money on success and
                                            // in the overdraft reply.
                                            int intLastPay = Convert.ToInt32(payFee * 100);
                                            // The reply is rejected when the running 90-second
                                            // total exceeds the current combined balance. Example:
                                            // balance 20, price 12: the first scan totals 12 and
                                            // passes, and a second scan within 90 seconds totals
                                            // 24 and is rejected. The rejected amount still stays
                                            // in the cache total.
                                            if (cflastPayfee > 0 && cflastPayfee > (cardInfo.YE + (decimal)cardInfo.BZYE))
                                            {
                                                //消费金额防透支的判断
                                                rtn_infoquerycal.result_code = "1";
                                                rtn_infoquerycal.result_msg = "消费金额存在透支的情况";
                                                rtn_infoquerycal.tts = "消费金额存在透支的情况";
                                                rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                                                {
                                                    account_id = param_cal.pay_code,
                                                    emp_id = cardInfo.Kaoqinhao,
                                                    emp_fname = cardInfo.Name,
                                                    consume_money = intLastPay,
                                                    trade_id = obj.@params.trade_id
                                                });
                                                rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "重复多次消费，消费金额存在透支的情况" });
                                                rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "卡余额:" + (cardInfo.YE + (decimal)cardInfo.BZYE).ToString() + "元" });
                                            }
                                            #endregion
                                            else
                                            {
                                                rtn_infoquerycal.result_code = "0";
                                                rtn_infoquerycal.result_msg = "成功";
                                                rtn_infoquerycal.tts = string.Format("{0}消费成功", cardInfo.Name);
                                                #region 记录消费账单
                                                //记录消费账单
                                                cyBill bll = new cyBill();

                                                // The bill record is built from the request fields.
                                                // start_time and end_time both take sign_time, and
                                                // result_code is preset to "0".
                                                Model.ObmebexCy.Records model = new Model.ObmebexCy.Records();
                                                model.account_id = obj.@params.pay_code.ToString();
                                                model.consume_mode = obj.@params.consume_mode;
                                                // For consume_mode 3 the record stores the
                                                // recalculated price in hundredths; for other modes
                                                // it stores the device's original amount. Example:
                                                // device 1250 with a recalculated 9.60 stores 960 in
                                                // mode 3 and 1250 otherwise.
                                                model.consume_money = obj.@params.consume_mode == 3 ? (decimal)intLastPay : fen;//onlineCard 按原金额重新计算
                                                model.discount_money = "0";
                                                model.emp_id = cardInfo.Kaoqinhao;
                                                model.end_time = obj.@params.sign_time;
                                                model.id = 0;
                                                model.like_id = obj.@params.like_id.ToString();
                                                model.order_type = 0;
                                                model.out_trade_id = obj.@params.trade_id.ToString();
                                                model.pay_mode = obj.@params.pay_mode.ToString();
                                                model.result_code = "0";
                                                model.sign = obj.sign;
                                                model.start_time = obj.@params.sign_time;
                                                model.ver = obj.version;
                                                model.wallet_consume_mode = obj.wallet_consume_mode;

                                                Model.ObmebexCy.cyCard cardNewInfo = null;
                                                int saveStatus = 0;
                                                string sMsg = "";
                                                // onlineCard receives the card as read before this
                                                // consumption. The reply below is chosen only by
                                                // whether sMsg comes back non-empty.
                                                bool handled = BLL.ObmebexCy.cyBill.onlineCard(model,
                                                    obj.wallet_consume_mode, mac, ref saveStatus, ref sMsg, cardInfo, ref cardNewInfo);
                                                #endregion
                                                if (!string.IsNullOrEmpty(sMsg))//账单未记录（sMsg为失败原因），按消费失败回复
                                                {
                                                    rtn_infoquerycal.result_code = "1";
                                                    rtn_infoquerycal.result_msg = sMsg;
                                                    rtn_infoquerycal.tts = string.Format("{0}消费失败", cardInfo.Name);
                                                    rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk() { account_id = param_cal.pay_code, emp_id = cardInfo.Kaoqinhao, emp_fname = cardInfo.Name, consume_money = fen, trade_id = obj.@params.trade_id });
                                                    rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = sMsg });
                                                    rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "卡余额:" + (cardInfo.YE + cardInfo.BZYE).ToString() + "元" });
                                                }
                                                else
                                                {
                                                    // On success the result reports intLastPay, the
                                                    // recalculated price, whereas the failure replies
                                                    // above report the device's fen.
                                                    rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                                                    {
                                                        account_id = param_cal.pay_code,
                                                        emp_id = cardInfo.Kaoqinhao,
                                                        emp_fname = cardInfo.Name,
                                                        consume_money = intLastPay,
                                                        trade_id = obj.@params.trade_id
                                                    });
                                                    rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = string.Format("工号：{0}", cardInfo.Kaoqinhao) });
                                                    rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = string.Format("姓名：{0}", cardInfo.Name) });
                                                    // payFee is shown in its decimal default format,
                                                    // e.g. "消费:9.60元".
                                                    rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "消费:" + payFee.ToString() + "元" });
                                                    // The remaining balance shown is computed from the
                                                    // card as read before recording, minus payFee, and
                                                    // depends on wallet_consume_mode. Mode 0 subtracts
                                                    // from YE plus BZYE, mode 1 from YE only, and mode 2
                                                    // from BZYE only; any other mode shows no balance
                                                    // line. Example: YE 20, BZYE 5, payFee 9.60 in mode
                                                    // 0 shows 15.40.
                                                    if (obj.wallet_consume_mode == 0)
                                                    {
                                                        rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "余额:" + (cardInfo.YE + cardInfo.BZYE - payFee).ToString() + "元" });
                                                    }
                                                    else if (obj.wallet_consume_mode == 1)
                                                    {
                                                        rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "余额:" + (cardInfo.YE - payFee).ToString() + "元" });
                                                    }
                                                    else if (obj.wallet_consume_mode == 2)
                                                    {
                                                        rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "余额:" + (cardInfo.BZYE - payFee).ToString() + "元" });
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Validation passed but bill_status was non-zero. The
                                            // failure reason is the text that CyBillSm_Valid wrote
                                            // into responeRtn.
                                            rtn_infoquerycal.result_code = "1";
                                            rtn_infoquerycal.result_msg = responeRtn;
                                            rtn_infoquerycal.tts = string.Format("{0}消费失败", cardInfo.Name);
                                            rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                                            {
                                                account_id = param_cal.pay_code,
                                                emp_id = cardInfo.Kaoqinhao,
                                                emp_fname = cardInfo.Name,
                                                consume_money = fen,
                                                trade_id = obj.@params.trade_id
                                            });
                                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = cardInfo.Name });
                                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = responeRtn });
                                            // The balance line follows the same
                                            // wallet_consume_mode choice as the success path, but
                                            // without subtracting anything.
                                            if (obj.wallet_consume_mode == 0)
                                            {
                                                rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "卡余额:" + (cardInfo.YE + cardInfo.BZYE).ToString() + "元" });
                                            }
                                            else if (obj.wallet_consume_mode == 1)
                                            {
                                                rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "卡余额:" + (cardInfo.YE).ToString() + "元" });
                                            }
                                            else if (obj.wallet_consume_mode == 2)
                                            {
                                                rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "补助卡余额:" + (cardInfo.BZYE).ToString() + "元" });
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (cardInfo == null)
                                        {
                                            rtn_infoquerycal.result_code = "3";
                                            rtn_infoquerycal.result_msg = "人员不存在或未发卡";
                                            rtn_infoquerycal.tts = "人员不存在或未发卡";
                                            rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                                            {
                                                account_id = "",
                                                emp_id = "",
                                                emp_fname = "人员不存在或未发卡",
                                                consume_money = 0,
                                                trade_id = obj.@params.trade_id
                                            });
                                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "人员不存在或未发卡" });
                                        }
                                        else
                                        {
                                            // Validation returned false. Code "4" carries the
                                            // employee ID as account_id and responeRtn as the
                                            // reason, and the last line shows only YE.
                                            rtn_infoquerycal.result_code = "4";
                                            rtn_infoquerycal.result_msg = "消费失败";
                                            rtn_infoquerycal.tts = string.Format("{0}消费失败", cardInfo.Name);
                                            rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                                            {
                                                account_id = cardInfo.Empid.ToString(),
                                                emp_id = cardInfo.Kaoqinhao,
                                                emp_fname = cardInfo.Name,
                                                consume_money = 0,
                                                trade_id = obj.@params.trade_id
                                            });
                                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = cardInfo.Name });
                                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = responeRtn });
                                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "卡余额:" + cardInfo.YE });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // This reply is reached only when pay_code is not an int. It carries empty IDs
                    // and the request's trade_id.
                    rtn_infoquerycal.result_code = "1";
                    rtn_infoquerycal.result_msg = "人员不存在";
                    rtn_infoquerycal.tts = "人员不存在";
                    rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                    {
                        account_id = "",
                        emp_id = "",
                        emp_fname = "人员不存在",
                        consume_money = 0,
                        trade_id = obj.@params.trade_id
                    });
                    rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "人员不存在" });
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the ladder, such as a bad amount string or a failure in a
                // called method, gives code "2" and is logged with the device serial.
                rtn_infoquerycal.result_code = "2";
                rtn_infoquerycal.result_msg = "处理异常";
                rtn_infoquerycal.tts = "处理异常";
                rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                {
                    account_id = "",
                    emp_id = "",
                    emp_fname = "处理异常",
                    consume_money = 0,
                    trade_id = obj.@params.trade_id
                });
                rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "处理异常" });
                LogManage.WriteLog(Model.AccessLog.AllLogType.设备接口.ToString(), string.Format("[InfoqueryCal]设备-{0} 实时请求回复异常:{1}", mac.machine_sn, ex.Message),
                    mac.DBName);
            }
            // Every branch above, including the catch, adds a result entry before this point, so
            // result[0] exists to receive its own signature, which uses the same formula as the
            // reply signature.
            rtn_infoquerycal.result[0].sign = DBUtility.Util.GetMD5LowerCode(
                string.Format("{0}{1}{2}", obj.time, obj.noncestr, mac.smCyFaceFeeRule.admin_pwd));
            rtn = Newtonsoft.Json.JsonConvert.SerializeObject(rtn_infoquerycal);
            // The same null rewrite as the balance query. Here detail is not set by this method,
            // so if the reply class serializes it as null it becomes an empty array.
            rtn = rtn.Replace("\"msg\":null", "\"msg\": []").
                Replace("\"result\":null", "\"result\": {}").
                Replace("\"detail\":null", "\"detail\": []");
            return rtn;
        }

        #endregion
        #region 计算消费金额最终上限
        /// <summary>
        /// A single lock shared by all cache keys, so the read-add-write in GetLastFee is
        /// serialized across every card and database in this process.
        /// </summary>
        private static readonly object lastFeeLock = new object();
        /// <summary>
        /// 计算消费金额最终上限
        /// </summary>
        public static decimal GetLastFee(string cacheName, decimal fee)
        {
            // Returns the running total of prices for one key within a 90-second window that
            // restarts on every call. The first call stores and returns fee, and each later call
            // adds fee to the stored total. Example: prices 12, 12 and 9.6, each under 90 seconds
            // apart, return 12, 24 and 33.6; after a 90-second gap the total restarts at the new
            // price.
            decimal lastFee = 0;
            // The lock wraps the whole try/catch, so the cache read, the addition and the write
            // happen as one step for concurrent scans.
            lock (lastFeeLock)
            try
            {
                //缓存时间是90秒
                object cachedFee = LTP.Common.DataCache.GetCache(cacheName);
                if (cachedFee == null)
                {
                    lastFee = fee;
                    // Absolute expiry 90 seconds from now with no sliding expiration. Because
                    // every call rewrites the entry, the window is measured from the latest scan.
                    LTP.Common.DataCache.SetCache(cacheName, fee, DateTime.Now.AddSeconds(90), TimeSpan.Zero);//缓存窗口重置
                }
                else
                {
                    // The stored object is unboxed as decimal, matching what both SetCache calls
                    // in this method write.
                    lastFee = (decimal)cachedFee;
                    lastFee = fee + lastFee;
                    LTP.Common.DataCache.SetCache(cacheName, lastFee, DateTime.Now.AddSeconds(90), TimeSpan.Zero);//缓存窗口重置
                }
            }
            catch (Exception ex)
            {
                lastFee = 0;
            }
            return lastFee;
        }
        #endregion

        #region 费用重新计算
        /// <summary>
        /// Reprices a consumption for devTypeUse 11 and 12; for other device types payFee is left
        /// unchanged and error ends empty. The steps run in order: the fixed price of the card
        /// class for the matched meal period, then booking and repeat-count surcharges (type 12
        /// only), then the second-and-later formula, and finally the class discount unless that
        /// formula applied. ccXH receives the matched period's XH, and a non-empty error tells
        /// PosonlineCal to reject.
        /// </summary>
        public static void GetNewFee(Model.ObmebexCy.cyCard cardInfo, Model.LTPCache mac, DateTime jyrq, ref decimal payFee, ref string ccXH, ref string error)
        {
            try
            {
                DAL.ObmebexCy.cyCardClass bllcyCardClass = new DAL.ObmebexCy.cyCardClass(mac.DBName);
                DAL.ObmebexCy.cyCanCi bllcyCanCi = new DAL.ObmebexCy.cyCanCi(mac.DBName);

                // error is cleared before any rule runs, so a value left in the caller's variable
                // cannot cause a rejection on its own.
                error = "";
                if (mac.devTypeUse == "11" || mac.devTypeUse == "12")
                {
                    //获取卡类固定金额
                    var cmClass = bllcyCardClass.GetModelByCache(cardInfo.CardLevel.ToString());
                    bool zngsBlong = false;
                    // This repeats the device-type test of the enclosing if, so the block always
                    // runs when reached.
                    if (mac.devTypeUse == "11" || mac.devTypeUse == "12")
                    {
                        //餐次范围、时段范围
                        //检测是否按餐次收费的
                        var ccModel = bllcyCanCi.GetModel(jyrq.ToString("yyyy-MM-dd HH:mm:ss"));
                        string gsBlongs = "";
                        if (ccModel != null)
                        {
                            ccXH = ccModel.XH;
                            decimal iCCFee = 0.00m;
                            decimal iCCFeeWb = 0.00m;
                            int CCCSLimitPD = 0;
                            // Each of C001 to C004 selects that period's fixed price, surcharge,
                            // repeat limit and formula from the card class. Any other XH leaves
                            // them at zero or empty, so the device price is kept.
                            switch (ccModel.XH)
                            {
                                case "C001":
                                    iCCFee = cmClass.dje1;
                                    iCCFeeWb = cmClass.wbdkje1;
                                    CCCSLimitPD = cmClass.CCCSLimit1;
                                    gsBlongs = cmClass.dje1Gs;
                                    break;
                                case "C002":
                                    iCCFee = cmClass.dje2;
                                    iCCFeeWb = cmClass.wbdkje2;
                                    CCCSLimitPD = cmClass.CCCSLimit2;
                                    gsBlongs = cmClass.dje2Gs;
                                    break;
                                case "C003":
                                    iCCFee = cmClass.dje3;
                                    iCCFeeWb = cmClass.wbdkje3;
                                    CCCSLimitPD = cmClass.CCCSLimit3;
                                    gsBlongs = cmClass.dje3Gs;
                                    break;
                                case "C004":
                                    iCCFee = cmClass.dje4;
                                    iCCFeeWb = cmClass.wbdkje4;
                                    CCCSLimitPD = cmClass.CCCSLimit4;
                                    gsBlongs = cmClass.dje4Gs;
                                    break;
                            }
                            // A zero fixed price keeps the device amount. Example: dje2 8.00 in
                            // period C002 replaces a device price of 12.50 with 8.00.
                            if (iCCFee > 0)
                                payFee = (iCCFee);
                            if (mac.devTypeUse == "12")
                            {
                                //判断是否可以就餐 
                                bool blnHasBc = BLL.ObmebexCy.cyBill.HasBC(mac, cardInfo.Empid,
                                    ccModel.XH, jyrq.ToString("yyyy-MM-dd"));
                                // n counts the fee records this employee already has for this
                                // period on this date.
                                int n = BLL.ObmebexCy.cyBill.HasFeeRecordInt(mac, cardInfo.Empid,
                                    ccModel.XH, jyrq.ToString("yyyy-MM-dd"));
                                // Type 12 rejects unless the card class allows dining without a
                                // booking (wbyxjc) or a booking exists. The early return skips the
                                // formula and discount steps.
                                if (!(cmClass.wbyxjc || blnHasBc))
                                {
                                    error = "未报餐不允许就餐";
                                    return;//消费时，对未报餐的情况进行检查
                                }

                                // For a repeat meal, iCCFeeWb is added while n is below the
                                // period's limit. With limit 2, n = 1 adds the surcharge and n = 2
                                // is rejected, and a limit of 0 rejects every repeat.
                                if (n > 0)
                                {
                                    if (n < CCCSLimitPD)
                                    {
                                        if (blnHasBc)
                                        {
                                            payFee += (iCCFeeWb);
                                        }
                                        else
                                        {
                                            payFee += iCCFeeWb;
                                        }
                                    }
                                    else
                                    {
                                        error = "超过该餐次的可消费次数上限";
                                        return;
                                    }
                                }
                                else
                                {
                                    // For the first meal, a booked employee has the GenYK amount
                                    // added, and an unbooked one has the surcharge added. Example:
                                    // price 8 with surcharge 2 and no booking gives 10.
                                    if (blnHasBc)
                                    {
                                        decimal dbcyk = BLL.ObmebexCy.cyBill.GenYK(mac, cardInfo.Empid,
                                            ccModel.XH, jyrq.ToString("yyyy-MM-dd"));
                                        payFee += (dbcyk);
                                    }
                                    else
                                    {
                                        payFee += iCCFeeWb;
                                    }
                                }
                            }
                        }
                        // gsBlongs is only set inside the ccModel != null branch, so ccModel.XH
                        // below is always reachable when a formula exists.
                        if (!string.IsNullOrEmpty(gsBlongs))//二次以上消费的金额计算公式
                        {
                            // The count of earlier consumptions uses mac.DBNameStr, while the
                            // other lookups here use mac.DBName.
                            int xfCount = cyJYGS.GetXFCount(cardInfo.CardName, ccModel.XH, jyrq, mac.DBNameStr);
                            if (xfCount >= 1)
                            {
                                zngsBlong = true;
                                // The formula is evaluated for the upcoming consumption index.
                                // Example: one earlier consumption evaluates it at 2, and the
                                // result replaces payFee outright, including any surcharge added
                                // above.
                                decimal secondPay = cyJYGS.GetResult(gsBlongs, xfCount + 1, cardInfo.CardName,
                                    ccModel.XH, jyrq);
                                // -99 is the failure value from GetResult. error is set and
                                // logged, payFee keeps its earlier value, and the discount is
                                // still skipped because zngsBlong is already true.
                                if (secondPay == -99)
                                {
                                    error = "二次以上消费公式有误";
                                    LogManage.WriteLog(Model.AccessLog.AllLogType.设备接口.ToString(), string.Format("消费失败，设备-{0}，卡号-{1}，消费金额-{2}，日期-{3}，二次以上消费公式有误 ",
                                   mac.machine_sn, cardInfo.CardName, payFee, jyrq.ToString("yyyy-MM-dd HH:mm:ss")), mac.DBName);
                                }
                                else
                                    payFee = secondPay;
                            }
                        }
                    }
                    if (!zngsBlong)
                    {
                        //折扣
                        decimal zkFee = 0;
                        // The discount is zk tenths of the price. Example: zk 8 turns 12.00 into
                        // 9.60, and zk 10 leaves it unchanged. zk 0 yields 0, which the guard
                        // below ignores, and a null zk throws into the catch.
                        zkFee = payFee * (cmClass.zk.Value / 10);
                        if (zkFee > 0)
                            payFee = (zkFee);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception reports this fixed reason and logs the device, card name, the
                // payFee reached so far and the transaction time.
                error = "重新计算金额异常";
                LogManage.WriteLog(Model.AccessLog.AllLogType.设备接口.ToString(), string.Format("重新计算金额异常，设备-{0}，卡号-{1}，消费金额-{2}，日期-{3} ",
                mac.machine_sn, cardInfo.CardName, payFee, jyrq.ToString("yyyy-MM-dd HH:mm:ss")), mac.DBName);
            }
        }
        #endregion
        #endregion

        #region 实时充值
        /// <summary>
        /// 实时充值
        /// </summary>
        public static string RechargeonlineCal(Model.ObmebexCy.DevBack.DevCallBack_Infoquery obj, Model.LTPCache mac)
        {
            // Replies to an online recharge. It applies the same pay_code, card and groups checks
            // as consumption, then reports success with the amount and a balance computed as the
            // card's current value plus the amount. The reply structure and signing match
            // PosonlineCal.
            string rtn = "{}";
            Model.ObmebexCy.DevBack.DevCallBack_Infoquery_xfkk rtn_infoquerycal = new Model.ObmebexCy.DevBack.DevCallBack_Infoquery_xfkk();
            try
            {
                rtn_infoquerycal.api = "rechargeonline";
                rtn_infoquerycal.time = DBUtility.Util.GetTimeStamp(DateTime.Now);
                rtn_infoquerycal.interval = "10000";
                rtn_infoquerycal.noncestr = DBUtility.Util.GenerateRandomNumber(32);
                rtn_infoquerycal.sign = DBUtility.Util.GetMD5LowerCode(string.Format("{0}{1}{2}", obj.time,
                    obj.noncestr, mac.smCyFaceFeeRule.admin_pwd));
                rtn_infoquerycal.transaction_id = obj.transaction_id;
                rtn_infoquerycal.result = new List<Model.ObmebexCy.DevBack.Result_xfkk>();
                rtn_infoquerycal.msg = new List<Model.ObmebexCy.DevBack.Msg_xfkk>();

                var param_cal = obj.@params;
                DAL.ObmebexCy.cyCard cardBll = new DAL.ObmebexCy.cyCard(mac.DBName);

                int i_empId = 0;
                if (int.TryParse(param_cal.pay_code, out i_empId))
                {
                    var cardInfo = cardBll.GetModelByEmpID(i_empId, 0);//获取卡信息
                    if (cardInfo == null)//判断是否发卡
                    {
                        rtn_infoquerycal.result_code = "1";
                        rtn_infoquerycal.result_msg = "未发卡";
                        rtn_infoquerycal.tts = "未发卡";
                        rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                        {
                            account_id = "",
                            emp_id = "",
                            emp_fname = "未发卡",
                            consume_money = 0,
                            trade_id = obj.@params.trade_id
                        });
                        rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "未发卡" });
                        LogManage.WriteLog(Model.AccessLog.AllLogType.设备接口.ToString(), string.Format("充值:设备-{0}，卡号-{1} 未发卡或考勤号不存在", mac.machine_sn, param_cal.amount),
                            mac.DBName);
                    }
                    else
                    {
                        // The combined balance in hundredths, computed with the same rounding as
                        // the consumption path.
                        int YEFen = 0;
                        YEFen = Convert.ToInt32((cardInfo.YE + (decimal)cardInfo.BZYE) * 100);
                        // The amount is parsed as whole hundredths, e.g. "5000" gives 50.00 yuan.
                        // A non-numeric string throws into the catch with code "2".
                        int fen = int.Parse(param_cal.amount);
                        decimal yuan = decimal.Parse(param_cal.amount) / 100.00m;

                        var cfg = mac.smCyFaceFeeRule;
                        string[] gps = cfg.groups.Split(',');//获取可以消费的分组
                        // Recharge is gated by the same groups whitelist used for consumption.
                        if (!gps.Contains(cardInfo.CardLevel.ToString()))
                        {
                            rtn_infoquerycal.result_code = "1";
                            rtn_infoquerycal.result_msg = "卡类无充值权限";
                            rtn_infoquerycal.tts = "卡类无消费权限";
                            rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                            {
                                account_id = "",
                                emp_id = "",
                                emp_fname = "卡类无充值权限",
                                consume_money = 0,
                                trade_id = obj.@params.trade_id
                            });
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "卡类无充值权限" });
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "卡余额:" + (cardInfo.YE + (decimal)cardInfo.BZYE).ToString() + "元" });
                        }
                        else
                        {
                            DateTime webTime = DBUtility.Util.GetTime(obj.time);
                            rtn_infoquerycal.result_code = "0";
                            rtn_infoquerycal.result_msg = "成功";
                            rtn_infoquerycal.tts = string.Format("充值金额{0}元", yuan.ToString());
                            // The result entry reports the recharge amount in hundredths in
                            // consume_money.
                            rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                            {
                                account_id = param_cal.pay_code,
                                emp_id = cardInfo.Kaoqinhao,
                                emp_fname = cardInfo.Name,
                                consume_money = fen,
                                trade_id = obj.@params.trade_id
                            });
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = cardInfo.Name });
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "充值:" + yuan.ToString() + "元" });
                            // The displayed balance adds the amount to the wallet chosen by
                            // wallet_consume_mode. Example: YE 20, BZYE 5 and amount 50 show 75 in
                            // mode 0, 70 in mode 1, and a 55 subsidy balance in mode 2.
                            if (obj.wallet_consume_mode == 0)
                            {
                                rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                                {
                                    line = "卡余额:" + (cardInfo.YE + cardInfo.BZYE + yuan).ToString() + "元"
                                });
                            }
                            else if (obj.wallet_consume_mode == 1)
                            {
                                rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                                {
                                    line = "卡余额:" + (cardInfo.YE + yuan).ToString() + "元"
                                });
                            }
                            else if (obj.wallet_consume_mode == 2)
                            {
                                rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                                {
                                    line = "补助卡余额:" + (cardInfo.BZYE + yuan).ToString() + "元"
                                });
                            }
                        }
                    }
                }
                else
                {
                    // This reply is reached only when pay_code is not an int.
                    rtn_infoquerycal.result_code = "1";
                    rtn_infoquerycal.result_msg = "人员不存在";
                    rtn_infoquerycal.tts = "人员不存在";
                    rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                    {
                        account_id = "",
                        emp_id = "",
                        emp_fname = "人员不存在",
                        consume_money = 0,
                        trade_id = obj.@params.trade_id
                    });
                    rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "人员不存在" });
                }
            }
            catch (Exception ex)
            {
                rtn_infoquerycal.result_code = "2";
                rtn_infoquerycal.result_msg = "处理异常";
                rtn_infoquerycal.tts = "处理异常";
                rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                {
                    account_id = "",
                    emp_id = "",
                    emp_fname = "处理异常",
                    consume_money = 0,
                    trade_id = obj.@params.trade_id
                });
                rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "处理异常" });
                LogManage.WriteLog(Model.AccessLog.AllLogType.设备接口.ToString(), string.Format("[RechargeonlineCal]充值设备-{0} 实时请求回复异常:{1}",
                    mac.machine_sn, ex.Message), mac.DBName);
            }
            // Every branch above, including the catch, adds one result entry, so index 0 exists
            // for the signature.
            rtn_infoquerycal.result[0].sign = DBUtility.Util.GetMD5LowerCode(
                string.Format("{0}{1}{2}", obj.time, obj.noncestr, mac.smCyFaceFeeRule.admin_pwd));
            rtn = Newtonsoft.Json.JsonConvert.SerializeObject(rtn_infoquerycal);
            rtn = rtn.Replace("\"msg\":null", "\"msg\": []").
                Replace("\"result\":null", "\"result\": {}").
                Replace("\"detail\":null", "\"detail\": []");
            return rtn;
        }
        #endregion

        #region 实时取款

        /// <summary>
        /// 实时取款处理
        /// </summary>
        public static string GetmoneyonlineCal(Model.ObmebexCy.DevBack.DevCallBack_Infoquery obj, Model.LTPCache mac)
        {
            // Always answers that withdrawal is unsupported, with code "1" and one result entry
            // carrying only the trade_id. The catch path is reached only if building the header
            // fails.
            string rtn = "{}";
            Model.ObmebexCy.DevBack.DevCallBack_Infoquery_xfkk rtn_infoquerycal = new Model.ObmebexCy.DevBack.DevCallBack_Infoquery_xfkk();
            try
            {
                rtn_infoquerycal.api = "getmoneyonline";
                rtn_infoquerycal.time = DBUtility.Util.GetTimeStamp(DateTime.Now);
                rtn_infoquerycal.interval = "10000";
                rtn_infoquerycal.noncestr = DBUtility.Util.GenerateRandomNumber(32);
                rtn_infoquerycal.sign = DBUtility.Util.GetMD5LowerCode(string.Format("{0}{1}{2}", obj.time,
                    obj.noncestr, mac.smCyFaceFeeRule.admin_pwd));
                rtn_infoquerycal.transaction_id = obj.transaction_id;
                rtn_infoquerycal.result = new List<Model.ObmebexCy.DevBack.Result_xfkk>();
                rtn_infoquerycal.msg = new List<Model.ObmebexCy.DevBack.Msg_xfkk>();
                var param_cal = obj.@params;

                // No card or amount is looked at, and param_cal is read but not used.
                rtn_infoquerycal.result_code = "1";
                rtn_infoquerycal.result_msg = "不支持取款功能";
                rtn_infoquerycal.tts = "不支持取款功能";
                rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                {
                    account_id = "",
                    emp_id = "",
                    emp_fname = "",
                    consume_money = 0,
                    trade_id = obj.@params.trade_id
                });
                rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "不支持取款功能" });
            }
            catch (Exception ex)
            {
                rtn_infoquerycal.result_code = "2";
                rtn_infoquerycal.result_msg = "处理异常";
                rtn_infoquerycal.tts = "处理异常";
                rtn_infoquerycal.result.Add(new Model.ObmebexCy.DevBack.Result_xfkk()
                {
                    account_id = "",
                    emp_id = "",
                    emp_fname = "处理异常",
                    consume_money = 0,
                    trade_id = obj.@params.trade_id
                });
                rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "处理异常" });
                LogManage.WriteLog(Model.AccessLog.AllLogType.设备接口.ToString(), string.Format("[GetmoneyonlineCal]充值设备-{0} 实时请求回复异常:{1}",
                    mac.machine_sn, ex.Message), mac.DBName);
            }
            // The single result entry added above is signed with the same formula as the reply.
            rtn_infoquerycal.result[0].sign = DBUtility.Util.GetMD5LowerCode(
                string.Format("{0}{1}{2}", obj.time, obj.noncestr, mac.smCyFaceFeeRule.admin_pwd));
            rtn = Newtonsoft.Json.JsonConvert.SerializeObject(rtn_infoquerycal);
            rtn = rtn.Replace("\"msg\":null", "\"msg\": []").
                Replace("\"result\":null", "\"result\": {}").
                Replace("\"detail\":null", "\"detail\": []");
            return rtn;
        }
        #endregion

        #region 实时记录查询

        /// <summary>
        /// 实时记录查询处理
        /// </summary>
        public static string RecordqueryCal(Model.ObmebexCy.DevBack.DevCallBack_Infoquery obj, Model.LTPCache mac)
        {
            // Always answers that record query is unsupported, with code "1". The result list is
            // left empty, which is why the signature step below is guarded.
            string rtn = "{}";
            Model.ObmebexCy.DevBack.DevCallBack_Infoquery_xfkk rtn_infoquerycal = new Model.ObmebexCy.DevBack.DevCallBack_Infoquery_xfkk();
            try
            {
                rtn_infoquerycal.api = "recordquery";
                rtn_infoquerycal.time = DBUtility.Util.GetTimeStamp(DateTime.Now);
                rtn_infoquerycal.interval = "10000";
                rtn_infoquerycal.noncestr = DBUtility.Util.GenerateRandomNumber(32);
                rtn_infoquerycal.sign = DBUtility.Util.GetMD5LowerCode(string.Format("{0}{1}{2}", obj.time,
                    obj.noncestr, mac.smCyFaceFeeRule.admin_pwd));
                rtn_infoquerycal.transaction_id = obj.transaction_id;
                rtn_infoquerycal.result = new List<Model.ObmebexCy.DevBack.Result_xfkk>();
                rtn_infoquerycal.msg = new List<Model.ObmebexCy.DevBack.Msg_xfkk>();
                var param_cal = obj.@params;

                rtn_infoquerycal.result_code = "1";
                rtn_infoquerycal.result_msg = "不支持查询功能";
                rtn_infoquerycal.tts = "不支持查询功能";
            }
            catch (Exception ex)
            {
                // The catch gives the same unsupported reply and only adds a log entry.
                rtn_infoquerycal.result_code = "1";
                rtn_infoquerycal.result_msg = "不支持查询功能";
                rtn_infoquerycal.tts = "不支持查询功能";
                LogManage.WriteLog(Model.AccessLog.AllLogType.设备接口.ToString(), string.Format("[GetmoneyonlineCal]设备-{0} 查询记录实时请求回复异常:{1}", mac.machine_sn, ex.Message),
                    mac.DBName);
            }
            // With an empty result list there is no entry to sign, and the guard avoids indexing
            // result[0].
            if (rtn_infoquerycal.result != null && rtn_infoquerycal.result.Count > 0)
            {
                rtn_infoquerycal.result[0].sign = DBUtility.Util.GetMD5LowerCode(
                    string.Format("{0}{1}{2}", obj.time, obj.noncestr, mac.smCyFaceFeeRule.admin_pwd));
            }
            rtn = Newtonsoft.Json.JsonConvert.SerializeObject(rtn_infoquerycal);
            rtn = rtn.Replace("\"msg\":null", "\"msg\": []").
                Replace("\"result\":null", "\"result\": {}").
                Replace("\"detail\":null", "\"detail\": []");
            return rtn;
        }
        #endregion

        #region 实时汇总查询

        /// <summary>
        /// 实时汇总查询处理
        /// </summary>
        public static string SumonlineCal(Model.ObmebexCy.DevBack.DevCallBack_Infoquery obj, Model.LTPCache mac)
        {
            // Builds a text summary for the device from one summary table. Each recognised
            // DataType row becomes a count line and an amount line, and unknown rows are skipped.
            // result_code is "0" on both success and failure, and the reply is serialized without
            // the null rewrite or a per-result signature.
            string rtn = "{}";
            Model.ObmebexCy.DevBack.DevCallBack_Infoquery_xfkk rtn_infoquerycal = new Model.ObmebexCy.DevBack.DevCallBack_Infoquery_xfkk();
            try
            {
                rtn_infoquerycal.api = "sumonline";
                rtn_infoquerycal.time = DBUtility.Util.GetTimeStamp(DateTime.Now);
                rtn_infoquerycal.interval = "10000";
                rtn_infoquerycal.noncestr = DBUtility.Util.GenerateRandomNumber(32);
                rtn_infoquerycal.sign = DBUtility.Util.GetMD5LowerCode(string.Format("{0}{1}{2}", obj.time,
                    obj.noncestr, mac.smCyFaceFeeRule.admin_pwd));
                rtn_infoquerycal.transaction_id = obj.transaction_id;
                rtn_infoquerycal.result = new List<Model.ObmebexCy.DevBack.Result_xfkk>();
                rtn_infoquerycal.msg = new List<Model.ObmebexCy.DevBack.Msg_xfkk>();
                var param_cal = obj.@params;
                var billBll = new DAL.ObmebexCy.cyBill(mac.DBName);
                // The table is keyed by machine serial. Each row is read through the columns
                // DataType, n (a count) and je (an amount).
                var dtSum = billBll.GetSum(mac.machine_sn);
                if (dtSum.Rows.Count > 0)
                {
                    for (int i = 0; i < dtSum.Rows.Count; i++)
                    {
                        // Rows are matched by exact DataType text, and lines are added in table
                        // row order, not in the order of these checks.
                        if (dtSum.Rows[i]["DataType"].ToString() == "设备汇总")
                        {
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "本设备今日汇总" });
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                            {
                                line = string.Format("本设备消费次数汇总:{0}次", dtSum.Rows[i]["n"].ToString())
                            });
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                            {
                                line = string.Format("本设备消费金额汇总:{0}元", dtSum.Rows[i]["je"].ToString())
                            });
                            // An empty line is added only after the device block, separating it
                            // from the site-wide lines that follow.
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "" });
                        }
                        else if (dtSum.Rows[i]["DataType"].ToString() == "今日汇总")
                        {
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk() { line = "今日全司消费汇总" });
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                            {
                                line = string.Format("今日消费次数汇总:{0}次", dtSum.Rows[i]["n"].ToString())
                            });
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                            {
                                line = string.Format("今日消费金额汇总:{0}元", dtSum.Rows[i]["je"].ToString())
                            });
                        }
                        else if (dtSum.Rows[i]["DataType"].ToString() == "今日充值")
                        {
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                            {
                                line = string.Format("今日充值次数汇总:{0}次", dtSum.Rows[i]["n"].ToString())
                            });
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                            {
                                line = string.Format("今日充值金额汇总:{0}元", dtSum.Rows[i]["je"].ToString())
                            });
                        }
                        else if (dtSum.Rows[i]["DataType"].ToString() == "今日账户退款")
                        {
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                            {
                                line = string.Format("今日账户退款次数汇总:{0}次", dtSum.Rows[i]["n"].ToString())
                            });
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                            {
                                line = string.Format("今日账户退款金额汇总:{0}元", dtSum.Rows[i]["je"].ToString())
                            });
                        }
                        else if (dtSum.Rows[i]["DataType"].ToString() == "消餐退款")
                        {
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                            {
                                line = string.Format("今日消餐退款次数汇总:{0}次", dtSum.Rows[i]["n"].ToString())
                            });
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                            {
                                line = string.Format("今日消餐退款金额汇总:{0}元", dtSum.Rows[i]["je"].ToString())
                            });
                        }
                        else if (dtSum.Rows[i]["DataType"].ToString() == "扣错退款")
                        {
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                            {
                                line = string.Format("今日扣错退款次数汇总:{0}次", dtSum.Rows[i]["n"].ToString())
                            });
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                            {
                                line = string.Format("今日扣错退款金额汇总:{0}元", dtSum.Rows[i]["je"].ToString())
                            });
                        }
                        else if (dtSum.Rows[i]["DataType"].ToString() == "今日发卡")
                        {
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                            {
                                line = string.Format("今日发卡人数汇总:{0}次", dtSum.Rows[i]["n"].ToString())
                            });
                            rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                            {
                                line = string.Format("今日发卡金额汇总:{0}元", dtSum.Rows[i]["je"].ToString())
                            });
                        }
                    }
                }
                else
                {
                    // An empty table yields a single "no data" line.
                    rtn_infoquerycal.msg.Add(new Model.ObmebexCy.DevBack.Msg_xfkk()
                    {
                        line = "无数据"
                    });
                }
                rtn_infoquerycal.result_code = "0";
                rtn_infoquerycal.result_msg = "";
                rtn_infoquerycal.tts = "";
            }
            catch (Exception ex)
            {
                // Failures still report "0", with the error text in result_msg and tts.
                rtn_infoquerycal.result_code = "0";
                rtn_infoquerycal.result_msg = "汇总异常";
                rtn_infoquerycal.tts = "汇总异常";
                LogManage.WriteLog(Model.AccessLog.AllLogType.设备接口.ToString(), string.Format("[SumonlineCal]设备-{0} 汇总查询实时请求回复异常:{1}", mac.machine_sn, ex.Message),
                    mac.DBName);
            }
            // The result list is empty here and serializes as [], since no Replace step is
            // applied.
            rtn = Newtonsoft.Json.JsonConvert.SerializeObject(rtn_infoquerycal);
            return rtn;
        }
        #endregion

        #region 验证是否部门报餐
        /// <summary>
        /// 验证是否部门报餐
        /// </summary>
        public static void ValidDeptBc(Model.LTPCache mac, Model.ObmebexCy.cyCard cardInfo, string ccXH, ref int st, ref string error)
        {
            // Checks a department booking quota. It applies only when the WebCustom setting equals
            // one fixed value, CyBC_XiaoFeiType in parameter group 22 is "2", and ccXH is
            // non-empty. On rejection it sets st to 10 and error, and it leaves both untouched on
            // a pass or when the rule does not apply. Exceptions are only logged, so the caller
            // sees a pass.
            bool result = true;
            try
            {
                DAL.ObmebexCy.SysParam bllSysParam = new DAL.ObmebexCy.SysParam(mac.DBName);
                // Settings are read from a cache through GetModelCache60 and indexed by key name.
                var mapdata = bllSysParam.GetModelCache60(0);
                string sWebCustom = mapdata["WebCustom"];

                if (sWebCustom == "三龙食堂")
                {
                    //扣款的时候，部门报餐校验
                    var mapdata22 = bllSysParam.GetModelCache60(22);
                    string sCyBC_XiaoFeiType = mapdata22["CyBC_XiaoFeiType"];
                    if (sCyBC_XiaoFeiType == "2")
                    {
                        if (ccXH != "")
                        {
                            //查询部门报餐情况
                            string sql = @"SELECT DeptID,SUM(C001) AS C001,SUM(C002) AS C002,SUM(C003) AS C003,SUM(C004) AS C004  FROM CyBcForDept WHERE  bcrq=@bcrq AND DeptID=@DeptID GROUP BY DeptID";
                            // Booking totals are taken for today's server date, not the
                            // transaction time. A null DeptID is sent as DBNull, which matches no
                            // rows and therefore reads as "department not booked".
                            System.Data.DataTable BcTable = DBUtility.DbHelperSQL.Query(sql,
                                new System.Data.SqlClient.SqlParameter("@bcrq", DateTime.Today.ToString("yyyy-MM-dd")),
                                new System.Data.SqlClient.SqlParameter("@DeptID", (object)cardInfo.DeptID ?? DBNull.Value)).Tables[0];
                            // The query groups by DeptID, so a booked department gives exactly one
                            // row and no row means no booking.
                            if (BcTable.Rows.Count == 1)
                            {
                                int intBc = 0;
                                // ccXH is used as a column name, so only C001 to C004 work. Any
                                // other value makes the indexer throw, which is logged, and the
                                // check then passes.
                                string strBC = BcTable.Rows[0][ccXH].ToString();
                                if (strBC != "")
                                {
                                    // A SUM over NULL values comes back as DBNull, whose text is
                                    // empty, so it counts as 0 bookings.
                                    intBc = int.Parse(strBC);
                                }


                                //查询已经消费的情况
                                sql = @" SELECT b.DeptID,COUNT(b.EmpId) AS n FROM dbo.cyBill1Days a
                            INNER JOIN dbo.EmpInfo b ON a.empid=b.EmpId
                            WHERE a.type=6 AND b.DeptID=@DeptID AND  A.cc=@cc and a.bcjcRq=@bcjcRq
                            GROUP BY b.DeptID";

                                // This counts type-6 entries in cyBill1Days for the department,
                                // this meal period and today's date.
                                System.Data.DataTable ConsumeTable = DBUtility.DbHelperSQL.Query(sql,
                                    new System.Data.SqlClient.SqlParameter("@DeptID", (object)cardInfo.DeptID ?? DBNull.Value),
                                    new System.Data.SqlClient.SqlParameter("@cc", (object)ccXH ?? DBNull.Value),
                                    new System.Data.SqlClient.SqlParameter("@bcjcRq", DateTime.Today.ToString("yyyy-MM-dd"))).Tables[0];
                                if (ConsumeTable.Rows.Count == 1)
                                {
                                    int intYBC = 0;
                                    string strYBC = ConsumeTable.Rows[0]["n"].ToString();
                                    if (strYBC != "")
                                    {
                                        intYBC = int.Parse(strYBC);
                                    }

                                    // The check rejects when the booked count is zero or less, or
                                    // is below the consumed count. Example: booked 5 with 5
                                    // consumed passes, 6 consumed is rejected, and booked 0 is
                                    // always rejected.
                                    if (intBc <= 0 || intBc < intYBC)
                                    {
                                        //已超部门报餐人次上限
                                        st = 10;
                                        error = "已超部门报餐人次上限";
                                        result = false;
                                    }
                                }
                                else
                                {
                                    // With no consumption row yet, only a zero booking total is
                                    // rejected.
                                    if (intBc == 0)
                                    {
                                        //部门未报餐
                                        st = 10;
                                        error = "部门未报餐";
                                        result = false;
                                    }
                                }
                            }
                            else
                            {
                                //部门未报餐
                                st = 10;
                                error = "部门未报餐";
                                result = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The log entry includes the device serial, card name, DeptID, the exception
                // message and the stack trace.
                LogManage.WriteLog(Model.AccessLog.AllLogType.设备接口.ToString(), string.Format("示例食堂部门报餐校验异常，设备-{0}，卡号-{1}，部门ID-{2},异常信息-{3} ",
                    mac.machine_sn, cardInfo.CardName, cardInfo.DeptID, ex.Message + ex.StackTrace), mac.DBName);
            }
        }
        #endregion
    }
}
