/*
 * Message shapes for a parking cloud. Car-in and car-out events arrive wrapped in a data object,
 * pictures link back to them by event id, and t_carInOutBefore stores one visit that pairs an
 * entry with an exit. That row also keeps ready-made URL and JSON pairs for the three outgoing
 * requests, whose bodies are paySuccess, queryFee and gateControl.
 */
using System;

namespace Model.WSBisen
{
    /// <summary>比森停车云: 车辆入场事件 {data:{...}}</summary>
    public class get_carInBefore
    {
        public Data data { get; set; }

        public class Data
        {
            public string id { get; set; }
            /// <summary>
            /// inLaneId is a long in the event but a string in t_carInOutBefore, so it has to
            /// become text before it is stored there; inTime likewise has to be parsed into the
            /// row's nullable DateTime.
            /// </summary>
            public long inLaneId { get; set; }
            public string inTime { get; set; }
            public string parkingId { get; set; }
            public string plateNumber { get; set; }
            public string token { get; set; }
        }
    }

    /// <summary>比森停车云: 车辆出场事件 {data:{...}}</summary>
    public class get_carOutBefore
    {
        public Data data { get; set; }

        public class Data
        {
            public string id { get; set; }
            public long outLaneId { get; set; }
            public string outTime { get; set; }
            public string parkingId { get; set; }
            public string plateNumber { get; set; }
            public string token { get; set; }
        }
    }

    /// <summary>比森停车云: 进出场图片 (id = 入场或出场事件的 id)</summary>
    public class get_carInOutBeforePic
    {
        public string id { get; set; }
        public string picUrl { get; set; }
    }

    /// <summary>一次进出场 (t_carInOutBefore), with the prebuilt requests to the cloud</summary>
    public class t_carInOutBefore
    {
        public int ID { get; set; }
        public string inID { get; set; }
        public string outID { get; set; }
        public string inLaneId { get; set; }
        public string outLaneId { get; set; }
        public string parkingId { get; set; }
        public string plateNumber { get; set; }
        public string token { get; set; }
        /// <summary>
        /// inTime and outTime are nullable, so a row can exist with only one side of the visit
        /// known, such as an entry whose exit has not yet come.
        /// </summary>
        public DateTime? inTime { get; set; }
        public DateTime? outTime { get; set; }
        public DateTime? addtime1 { get; set; }
        public DateTime? addtime2 { get; set; }
        public string paySuccessUrl { get; set; }
        public string paySuccessJson { get; set; }
        public string queryFeeUrl { get; set; }
        public string queryFeeJson { get; set; }
        public string gateControlUrl { get; set; }
        public string gateControlJson { get; set; }
    }

    public class paySuccess
    {
        public string parkingId { get; set; }
        public string orderId { get; set; }
        /// <summary>
        /// amount is text, so any numeric formatting is up to the sender.
        /// </summary>
        public string amount { get; set; }
        public int paymentMethod { get; set; }
        public string token { get; set; }
    }

    public class queryFee
    {
        public string parkingId { get; set; }
        public string laneId { get; set; }
        public string token { get; set; }
        public string plateNumber { get; set; }
    }

    public class gateControl
    {
        public string parkingId { get; set; }
        public string laneId { get; set; }
        public string operateType { get; set; }
        public string token { get; set; }
    }
}
