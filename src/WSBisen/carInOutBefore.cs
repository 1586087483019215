/*
 * Turns parking car entry and exit events into rows of a table in the database named at
 * construction, pairing each exit with the record GetLastModel returns for the same parking id and
 * plate. Both Add overloads ignore events whose id is already stored. DealObj then fills the
 * record with three request URLs and JSON bodies, for payment success, fee query and gate control,
 * built from the record's values and the event's lane. Exceptions are rethrown to the caller
 * unchanged.
 */
using System;
using DAL.WSBisen;
using DBUtility;

namespace BLL.WSBisen
{
    public  class carInOutBefore
    {
        /// <summary>
        /// Passed to a new DAL instance that is created on every call.
        /// </summary>
        string ThisDBName = "";
        public carInOutBefore(string _ThisDBName)
        {
            ThisDBName = _ThisDBName;
        }

        public void Add(Model.WSBisen.get_carInBefore.Data info)
        {
            try
            {
                DAL.WSBisen.carInOutBefore dal = new DAL.WSBisen.carInOutBefore(ThisDBName);

                Model.WSBisen.t_carInOutBefore model = new Model.WSBisen.t_carInOutBefore();

                // Deduplicates on the entry id, so a repeated entry event is ignored without
                // error.
                if (!dal.ExistsInID(info.id))
                {
                    model.inID = info.id;
                    model.inLaneId = info.inLaneId.ToString();
                    // DateTime.Parse throws on an unparseable inTime, so nothing is stored for
                    // that event and the exception reaches the caller through the rethrow.
                    model.inTime = DateTime.Parse(info.inTime);
                    model.parkingId = info.parkingId.ToString();
                    model.plateNumber = info.plateNumber.ToString();
                    model.token = info.token.ToString(); 
                    model.addtime1 = DateTime.Now;

                    // Called after parkingId, token and plateNumber are set, because DealObj
                    // builds its JSON from them.
                    DealObj(ref model, info.inLaneId);

                    dal.Add(model);
                }
            }
            catch (Exception)
            {

                throw;
            }
        }

        public void Add(Model.WSBisen.get_carOutBefore.Data info)
        {
            try
            {
                DAL.WSBisen.carInOutBefore dal = new DAL.WSBisen.carInOutBefore(ThisDBName);

                Model.WSBisen.t_carInOutBefore model = new Model.WSBisen.t_carInOutBefore();

                if (!dal.ExistsOutID(info.id))
                {
                    // A null result means there is no stored record to attach this exit to.
                    Model.WSBisen.t_carInOutBefore inModel = dal.GetLastModel(info.parkingId.ToString(), info.plateNumber);
                    if (inModel == null)
                    {
                        // With no matching record, an exit-only row is inserted: addtime2 is set
                        // and the entry fields are left unset.
                        model.plateNumber = info.plateNumber.ToString();
                        model.outID = info.id;
                        model.outLaneId = info.outLaneId.ToString();
                        model.outTime = DateTime.Parse(info.outTime);
                        model.parkingId = info.parkingId.ToString();
                        model.token = info.token.ToString();
                        model.addtime2 = DateTime.Now;

                        DealObj(ref model, info.outLaneId);

                        dal.Add(model);
                    }
                    else
                    {
                        // The matched record keeps its entry id and entry time; parkingId and
                        // token are replaced with the exit event's values.
                        inModel.outID = info.id;
                        inModel.outLaneId = info.outLaneId.ToString();
                        inModel.outTime = DateTime.Parse(info.outTime);
                        inModel.parkingId = info.parkingId.ToString();
                        inModel.token = info.token.ToString();
                        inModel.addtime2 = DateTime.Now;

                        // Rebuilds all three JSON bodies with the exit lane, replacing the ones
                        // stored at entry.
                        DealObj(ref inModel, info.outLaneId);

                        dal.Update(inModel);
                    }
                }
            }
            catch (Exception)
            {

                throw;
            }
        }


        /// <summary>
        /// Each URL is Util.BisenUrl plus a fixed path. Each body is serialized from the record's
        /// current parkingId and token, plus the plate and lane where the request uses them.
        /// </summary>
        private void DealObj(ref Model.WSBisen.t_carInOutBefore inObj, long laneId)
        {
            inObj.paySuccessUrl = Util.BisenUrl+ "/insideOpen/api/order/paySuccess";
            Model.WSBisen.paySuccess paySuccess = new Model.WSBisen.paySuccess();
            paySuccess.parkingId = inObj.parkingId;
            //1平台 2微信 3支付宝 4银联 5现金 6其他 
            paySuccess.orderId = "{0}";
            paySuccess.amount = "{1}";
            paySuccess.paymentMethod = 3;
            paySuccess.token = inObj.token; 
            string JsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(paySuccess);
            inObj.paySuccessJson = JsonStr;

            inObj.queryFeeUrl = Util.BisenUrl + "/insideOpen/api/order/queryFee";
            Model.WSBisen.queryFee queryFee = new Model.WSBisen.queryFee();
            queryFee.parkingId = inObj.parkingId;
            queryFee.laneId = laneId.ToString();
            queryFee.token = inObj.token;
            queryFee.plateNumber = inObj.plateNumber;

            JsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(queryFee);
            inObj.queryFeeJson = JsonStr;


            inObj.gateControlUrl = Util.BisenUrl + "/insideOpen/api/device/gateControl";
            Model.WSBisen.gateControl gateControl = new Model.WSBisen.gateControl();
            gateControl.parkingId = inObj.parkingId;
            gateControl.laneId = laneId.ToString();
            gateControl.operateType = "1";//车道通行操作类型，目前传1 
            gateControl.token = inObj.token;

            JsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(gateControl);
            inObj.gateControlJson = JsonStr;
        }

        /// <summary>
        /// A pass-through to the DAL; its bool result is returned unchanged.
        /// </summary>
        public bool UpdateImage(Model.WSBisen.get_carInOutBeforePic model)
        {
            DAL.WSBisen.carInOutBefore dal = new DAL.WSBisen.carInOutBefore(ThisDBName);
            return dal.UpdateImage(model);
        }
    }
}
