using System;
using System.Collections.Generic;

namespace Model.MegVii
{
    /// <summary>旷视 AI box alarm push (JSON): one snapshot with its alert events.</summary>
    public class AIData
    {
        public class Root
        {
            public string stream_id { get; set; }
            public string stream_name { get; set; }
            /// <summary>Unix seconds or milliseconds</summary>
            public string recv_ts { get; set; }
            /// <summary>base64 JPEG</summary>
            public string photo_crop { get; set; }
            public string photo { get; set; }
            public List<Alert_eventsItem> alert_events { get; set; }
        }

        public class Alert_eventsItem
        {
            public string alertor_type { get; set; }
        }
    }

    /// <summary>旷视 AI box face recognition push (JSON); Description is "[工号]姓名".</summary>
    public class FaceData
    {
        public class Root
        {
            /// <summary>Unix seconds or milliseconds</summary>
            public string timestamp { get; set; }
            public string video_number { get; set; }
            public string Description { get; set; }
            public string screen_token { get; set; }
            public string fullImage { get; set; }
            public string photo_md5 { get; set; }
            public List<AlertGroupItem> alertGroup { get; set; }
        }

        public class AlertGroupItem
        {
            public string groupName { get; set; }
        }
    }

    /// <summary>人脸识别记录 (AISnapRec row)</summary>
    public class AISnapRec
    {
        public int DeptID { get; set; }
        public int MachineID { get; set; }
        public int AreaID { get; set; }
        public int EmpId { get; set; }
        public decimal temperature { get; set; }
        public DateTime CheckTime { get; set; }
        public string Name { get; set; }
        public string photoname { get; set; }
        public string photopath { get; set; }
        /// <summary>EmpInfo (员工) or FKInfo (访客)</summary>
        public string SourceTable { get; set; }
    }
}
