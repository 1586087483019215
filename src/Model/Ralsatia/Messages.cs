/*
 * Message classes for a terminal protocol in which every message has a method name and a req_id
 * head (BisenCmd), and each reply adds result and errMsg (BackCmd). Each nested namespace holds
 * one exchange, with a Root for the message and a Params type for its payload, so the names Root
 * and Params recur and have to be qualified by namespace. Every payload type except TimeParams and
 * getPersonsById_back.Params derives from DeviceParams, so the DeviceId travels inside params
 * rather than in the head.
 */
using System.Collections.Generic;

namespace Model.Ralsatia
{
    /// <summary>
    /// Ralsatia 终端消息 {method, req_id, params}: the head a terminal's request carries. A request
    /// of the server (a command) is answered with the same method and req_id.
    /// </summary>
    public class BisenCmd
    {
        public int req_id { get; set; }
        public string method { get; set; }
    }

    /// <summary>应答: the head with the result (0 成功).</summary>
    public class BackCmd : BisenCmd
    {
        public int result { get; set; }
        public string errMsg { get; set; }
    }

    public class DeviceParams
    {
        public string DeviceId { get; set; }
    }

    /// <summary>服务器时间 (ms since 1970), by which the terminal sets its clock.</summary>
    public class TimeParams
    {
        /// <summary>
        /// Timestamp is carried as text, not as a number, so the sender formats the millisecond
        /// count into it.
        /// </summary>
        public string Timestamp { get; set; }
    }

    /// <summary>
    /// uploadRecords_back adds nothing to BackCmd, so its reply is just the head and the result.
    /// </summary>
    public class uploadRecords_back : BackCmd
    {
    }

    /// <summary>人员信息 as the terminal enrols it.</summary>
    public class BasePersons
    {
        public string PersonID { get; set; }
        public string PersonName { get; set; }
        public string CardNo { get; set; }
        public string IdCard { get; set; }
        /// <summary>照片地址 on the HR web ("" when none)</summary>
        public string PersonPhoto { get; set; }
    }
}

namespace Model.Ralsatia.uploadRecords
{
    public class Root : BisenCmd
    {
        public Params @params { get; set; }
    }

    public class Params : DeviceParams
    {
        public List<Records> Records { get; set; }
    }

    public class Records
    {
        /// <summary>识别时间: unix seconds or ms, or a date text</summary>
        public string RecordTime { get; set; }
        public string PersonName { get; set; }
        public string PersonID { get; set; }
        /// <summary>照片 base64</summary>
        public string RecordPicture { get; set; }
    }
}

namespace Model.Ralsatia.registerDevice
{
    public class Root : BisenCmd
    {
        public Params @params { get; set; }
    }

    public class Params : DeviceParams
    {
        public string ProdType { get; set; }
        public string ProdName { get; set; }
        public string DeviceVersion { get; set; }
        public string DeviceVerDate { get; set; }
    }
}

namespace Model.Ralsatia.registerDevice_Back
{
    public class Root : BackCmd
    {
        /// <summary>
        /// params starts as an empty TimeParams, so a reply built without setting it still
        /// serializes an object, with only Timestamp left null.
        /// </summary>
        public TimeParams @params { get; set; } = new TimeParams();
    }
}

namespace Model.Ralsatia.Heartbeat
{
    public class Root : BisenCmd
    {
        public DeviceParams @params { get; set; }
    }

    /// <summary>命令结果 (pushPerson, pushRebootDevice)</summary>
    public class Root_Back : BackCmd
    {
        public DeviceParams @params { get; set; }
    }

    public class Root_pushChangePersons : BackCmd
    {
        public ProgressParams @params { get; set; }
    }

    public class ProgressParams : DeviceParams
    {
        /// <summary>完成百分比 (100 = done)</summary>
        public int Progress { get; set; }
    }
}

namespace Model.Ralsatia.Heartbeat_back
{
    public class Root : BackCmd
    {
        public TimeParams @params { get; set; } = new TimeParams();
    }
}

namespace Model.Ralsatia.pushGetAllPersonID_Back
{
    public class Root : BackCmd
    {
        public Params @params { get; set; }
    }

    public class Params : DeviceParams
    {
        public int PersonIDCount { get; set; }
        /// <summary>
        /// PersonIDCount is sent alongside the list, so a reader can check it against
        /// PersonIDs.Count; nothing in these types keeps the two equal.
        /// </summary>
        public List<string> PersonIDs { get; set; }
    }
}

namespace Model.Ralsatia.getPersonsById
{
    public class Root : BisenCmd
    {
        public Params @params { get; set; }
    }

    public class Params : DeviceParams
    {
        public List<Persons> Persons { get; set; }
    }

    public class Persons
    {
        public string PersonID { get; set; }
    }
}

namespace Model.Ralsatia.getPersonsById_back
{
    public class Root : BackCmd
    {
        public Params @params { get; set; }
    }

    /// <summary>
    /// Unlike the other Params types, this one does not derive from DeviceParams, so this reply
    /// carries no DeviceId.
    /// </summary>
    public class Params
    {
        public int PersonCount { get; set; }
        public List<BasePersons> Persons { get; set; }
    }
}

namespace Model.Ralsatia.loadPersonInfo_Back
{
    public class Root : BackCmd
    {
        public Params @params { get; set; }
    }

    public class Params : DeviceParams
    {
        /// <summary>
        /// Person reuses getPersonsById.Persons, so it carries only the PersonID.
        /// </summary>
        public getPersonsById.Persons Person { get; set; }
    }
}
