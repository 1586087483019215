/*
 * Declares the data shapes for ID-card details, recognition records and verification replies,
 * together with the process-wide coordination state used by the work items. IdCardInfo, JLInfo and
 * WODevBack are plain property bags whose lowercase property names are what Newtonsoft uses by
 * default when serializing them; JLInfo nests an IdCardInfo. YunLock, YunOpenDoorLock and
 * YunModelLock are static classes whose fields are shared by every thread in the process and are
 * read and written by YunModel, YunModelAction and YunModelOpenDoorAction.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Net.WebSockets;

namespace BLL.WO
{
    /// <summary>
    /// 身份证信息类
    /// </summary>
    public class IdCardInfo
    {
        private string _name;  //姓名
        private string _sex; //性别
        private string _nation; //名族
        private string _birthday;   //生日
        private string _idNum;  //证件号码

        private string _address;      //地址
        private string _issuingOrgan;  //发证机构
        private string _photoPath; //头像照片路径
        private string _usefulLife;  //有效期
        private string _compareResult;  //比对结果

        private int _id;
        /// <summary>
        /// Kept as a raw long; this class does no conversion to a date.
        /// </summary>
        private long _createTime;
        private string _deviceKey;

        /// <summary>
        /// 姓名
        /// </summary>
        public string name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// 性别
        /// </summary>
        public string sex
        {
            get { return _sex; }
            set { _sex = value; }
        }

        /// <summary>
        /// 名族
        /// </summary>
        public string nation
        {
            get { return _nation; }
            set { _nation = value; }
        }

        /// <summary>
        /// 生日
        /// </summary>
        public string birthday
        {
            get { return _birthday; }
            set { _birthday = value; }
        }

        /// <summary>
        /// 公民身份证号码
        /// </summary>
        public string idNum
        {
            get { return _idNum; }
            set { _idNum = value; }
        }

        /// <summary>
        /// 住址
        /// </summary>
        public string address
        {
            get { return _address; }
            set { _address = value; }
        }

        /// <summary>
        /// 签发机关
        /// </summary>
        public string issuingOrgan
        {
            get { return _issuingOrgan; }
            set { _issuingOrgan = value; }
        }

        /// <summary>
        /// 头像照片路径
        /// </summary>
        public string photoPath
        {
            get { return _photoPath; }
            set { _photoPath = value; }
        }

        /// <summary>
        /// 有效日期
        /// </summary>
        public string usefulLife
        {
            get { return _usefulLife; }
            set { _usefulLife = value; }
        }

        /// <summary>
        /// 比对结果//0、否；1、疑似；2、是
        /// </summary>
        public string compareResult
        {
            // Held as text, so result codes compare as strings such as "2", not as ints.
            get { return _compareResult; }
            set { _compareResult = value; }
        }

        /// <summary>
        /// Id
        /// </summary>
        public int id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// createTime
        /// </summary>
        public long createTime
        {
            get { return _createTime; }
            set { _createTime = value; }
        }

        /// <summary>
        /// 设备编码
        /// </summary>
        public string deviceKey
        {
            get { return _deviceKey; }
            set { _deviceKey = value; }
        }

    }

    /// <summary>
    /// One recognition record from a device: who passed, on which device and when, how they were
    /// recognised and, when present, the ID-card reading in idCardInfo.
    /// </summary>
    public class JLInfo
    {
        private string _guid;
        private string _deviceKey;
        private string _personGuid;
        private string _photoUrl;
        /// <summary>
        /// The time stays as the string received; any parsing is left to whoever reads it.
        /// </summary>
        private string _showTime; 
        /// <summary>
        /// Int fields default to 0, which lies outside the documented codes for type (1-3), recType
        /// (1-4) and the two pass-list types (1-3), so a 0 shows the value was never set.
        /// </summary>
        private int _type; 
        private int _recMode;
        private string _cardNo;
        private int _aliveType;
        private int _recType;
        private string _personName; 
        private int _passTimeType;
        private string _deviceType;
        private int _permissionTimeType;
        /// <summary>
        /// Kept as a string even though its documented codes are numeric, whereas recMode is an
        /// int.
        /// </summary>
        private string _recModeType;
        /// <summary>
        /// Stays null unless assigned, so readers must check it before using the nested card
        /// fields.
        /// </summary>
        private IdCardInfo _idCardInfo;
        /// <summary>
        /// guid
        /// </summary>
        public string guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        /// <summary>
        /// 设备编号
        /// </summary>
        public string deviceKey
        {
            get { return _deviceKey; }
            set { _deviceKey = value; }
        }

        /// <summary>
        /// 考勤人员guid
        /// </summary>
        public string personGuid
        {
            get { return _personGuid; }
            set { _personGuid = value; }
        }

        /// <summary>
        /// 人员照片
        /// </summary>
        public string photoUrl
        {
            get { return _photoUrl; }
            set { _photoUrl = value; }
        }

        /// <summary>
        /// 考勤时间
        /// </summary>
        public string showTime
        {
            get { return _showTime; }
            set { _showTime = value; }
        }

        /// <summary>
        /// 考勤结果状态 1成功2失败3未知
        /// </summary>
        public int type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// 认证方式 
        /// </summary>
        public int recMode
        {
            get { return _recMode; }
            set { _recMode = value; }
        }

        /// <summary>
        /// 卡号
        /// </summary>
        public string cardNo
        {
            get { return _cardNo; }
            set { _cardNo = value; }
        }

        /// <summary>
        /// 活体检测结果 
        /// </summary>
        public int aliveType
        {
            get { return _aliveType; }
            set { _aliveType = value; }
        }

        /// <summary>
        /// 识别类型.1-一人一证 2-一人多证 3-离线比对 4-人脸开门
        /// </summary>
        public int recType
        {
            get { return _recType; }
            set { _recType = value; }
        }

        /// <summary>
        /// 人员姓名
        /// </summary>
        public string personName
        {
            get { return _personName; }
            set { _personName = value; }
        }

        /// <summary>
        /// 1-白名单 2-通行策略 3-拒绝名单
        /// </summary>
        public int passTimeType
        {
            get { return _passTimeType; }
            set { _passTimeType = value; }
        }

        /// <summary>
        /// 设备类型.W1-wo-one一体机 W2-wo-one二代一体机 W3-faceOne一体机
        /// </summary>
        public string deviceType
        {
            get { return _deviceType; }
            set { _deviceType = value; }
        }

        /// <summary>
        /// 1-白名单 2-通行策略 3-拒绝名单
        /// </summary>
        public int permissionTimeType
        {
            get { return _permissionTimeType; }
            set { _permissionTimeType = value; }
        }

        /// <summary>
        /// 认证方式 0-未知 1-人脸  2-卡
        /// </summary>
        public string recModeType
        {
            get { return _recModeType; }
            set { _recModeType = value; }
        }

        /// <summary>
        /// 身份证对象
        /// </summary>
        public IdCardInfo idCardInfo
        {
            get { return _idCardInfo; }
            set { _idCardInfo = value; }
        }


    }

    //验证值返回
    public class WODevBack
    {
        private string _guid; 
        private string _deviceKey; //设备编号
        private string _personGuid; // 人员guid
        private string _faceGuid; // 脸部局部guid
        private int _type; //验证结果
        private string _msg;//返回的消息
        /// <summary>
        /// An int here, while JLInfo.deviceType is a string documented with the same W1-W3 codes,
        /// so the value cannot be copied between the two without conversion.
        /// </summary>
        private int _deviceType;
        /// <summary>
        /// Kept as the string received, like JLInfo.showTime.
        /// </summary>
        private string _confirmTime;//确认时间

        /// <summary>
        /// guid
        /// </summary>
        public string guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        /// <summary>
        /// 设备编号
        /// </summary>
        public string deviceKey
        {
            get { return _deviceKey; }
            set { _deviceKey = value; }
        }

        /// <summary>
        /// 人员guid
        /// </summary>
        public string personGuid
        {
            get { return _personGuid; }
            set { _personGuid = value; }
        }

        /// <summary>
        /// 脸部局部guid
        /// </summary>
        public string faceGuid
        {
            get { return _faceGuid; }
            set { _faceGuid = value; }
        }

        /// <summary>
        /// 识别结果.1-白名单 2-通行策略 3-拒绝名单
        /// </summary>
        public int type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// 警告信息
        /// </summary>
        public string msg
        {
            get { return _msg; }
            set { _msg = value; }
        }

        /// <summary>
        /// 设备类型.W1-wo-one一体机 W2-wo-one二代一体机 W3-faceOne一体机
        /// </summary>
        public int deviceType
        {
            get { return _deviceType; }
            set { _deviceType = value; }
        }
        /// <summary>
        /// 确认时间
        /// </summary>
        public string confirmTime
        {
            get { return _confirmTime; }
            set { _confirmTime = value; }
        }

    }

    

    /// <summary>
    /// Holds the Processing flag that YunModelAction.Beta clears when its last counted item
    /// finishes.
    /// </summary>
    public static class YunLock
    {
        public static object objLock = new object();
        public static bool Processing = false;
    }

    /// <summary>
    /// Holds the Processing flag that SetOpenTask clears on each path out and that the last counted
    /// YunModelOpenDoorAction item also clears.
    /// </summary>
    public static class YunOpenDoorLock
    {
        public static object objLock = new object();
        public static bool Processing = false;
    }


    /// <summary>
    /// Static state shared by every YunModelAction item in the process; it persists from one pass
    /// to the next.
    /// </summary>
    public static class YunModelLock
    {
        public static object objLock = new object();
        /// <summary>
        /// SetTask clears this on each path out.
        /// </summary>
        public static bool Processing = false;
        /// <summary>
        /// Read once per SetTask or SetOpenTask call and copied into every item's state.
        /// </summary>
        public static int  GroupOrder = 0;
        /// <summary>
        /// Once set to true, later passes in the same process no longer push yf_Url1.
        /// </summary>
        public static bool hasSetYFUrl = false;
        /// <summary>
        /// The key is the trimmed DBName. True means the database is free; false means an item is
        /// currently working on it.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, bool> dbLock = new System.Collections.Generic.Dictionary<string, bool>();
        /// <summary>
        /// A key is present once CreateHSUpload has succeeded for that database; YunModelAction
        /// checks only for presence, not for the value.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, bool> dbHSUploadParaLock = new System.Collections.Generic.Dictionary<string, bool>();
    }

}
