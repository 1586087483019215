using System;
using System.Collections.Generic;

namespace Model.YSAI
{
    /// <summary>
    /// AI盒子预警 (AIAlarm row): one alarm of a box channel with its two snapshot paths.
    /// </summary>
    public class AIAlarm
    {
        public int DeptID { get; set; }
        public int MachineID { get; set; }
        public DateTime CheckTime { get; set; }
        public string AlarmType { get; set; }
        public string DataID { get; set; }
        public string AlarmPicture1 { get; set; }
        public string AlarmPicture2 { get; set; }
    }

    /// <summary>事件上报 of the AI.YS box.</summary>
    public class ClassItemEventRptInfo
    {
        /// <summary>预警事件 as the AI.YS box pushes it (JSON).</summary>
        public class AramEvertInfo
        {
            public class Root
            {
                public int SourceID { get; set; }
                public string SourceName { get; set; }
                /// <summary>Unix seconds</summary>
                public long TimeStamp { get; set; }
                public long Seq { get; set; }
                public string AlarmType { get; set; }
                public AlarmPictureInfo AlarmPicture { get; set; }
            }

            public class AlarmPictureInfo
            {
                public List<ImageInfoListItem> ImageInfoList { get; set; }
            }

            public class ImageInfoListItem
            {
                /// <summary>base64 JPEG</summary>
                public string Data { get; set; }
            }
        }
    }
}
