namespace Model.BRINEZA
{
    /// <summary>爱博 (BRINEZA) and MegVii box alarms, stored like the AI.YS ones (AIAlarm row).</summary>
    public class AIAlarm : Model.YSAI.AIAlarm
    {
    }

    /// <summary>行为预警 as the BRINEZA box pushes it (JSON).</summary>
    public class BehaviorResults
    {
        public int ChannelId { get; set; }
        /// <summary>escaped text (\uXXXX)</summary>
        public string ChannelName { get; set; }
        public string IPCAddr { get; set; }
        /// <summary>Unix seconds</summary>
        public long Timestamp { get; set; }
        public int AlarmType { get; set; }
        public string DeviceName { get; set; }
        public ImageInfo BigImage { get; set; }
    }

    /// <summary>人脸抓拍/比对预警 (AlarmType 11 to 13): the panorama and the face.</summary>
    public class FaceResults : BehaviorResults
    {
        public ImageInfo SmallImage { get; set; }
    }

    public class ImageInfo
    {
        public string ImageType { get; set; }
        /// <summary>base64 JPEG</summary>
        public string Image { get; set; }
    }
}
