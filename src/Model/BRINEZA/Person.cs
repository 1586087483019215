/*
 * Request, reply and path types for the persons in a face library. UpdPerson adds id to Persons
 * and is also the element type of GetData.list, so a query returns the same shape that an update
 * sends. Url builds the paths from a lib_id: add and upt give the same path, and get appends
 * /query.
 */
using System.Collections.Generic;

// 人员 of a BRINEZA box's face library (HTTP API, JSON)
namespace Model.BRINEZA.Person
{
    public class Persons
    {
        public string name { get; set; }
        /// <summary>工号</summary>
        public string number { get; set; }
        /// <summary>base64 JPEG of the face</summary>
        public string image { get; set; }
    }

    public class UpdPerson : Persons
    {
        public int id { get; set; }
    }

    /// <summary>
    /// DelPer carries the library and the person ids together, because the del path below holds
    /// neither.
    /// </summary>
    public class DelPer
    {
        public int lib_id { get; set; }
        public List<int> ids { get; set; }
    }

    public class GetPer
    {
        /// <summary>"" lists all</summary>
        public string name { get; set; }
    }

    public class data
    {
        public int id { get; set; }
    }

    public class GetData
    {
        public int total { get; set; }
        public List<UpdPerson> list { get; set; }
    }

    public class Root
    {
        public int code { get; set; }
        /// <summary>
        /// Root.data holds only the id in the lower-case data class.
        /// </summary>
        public data data { get; set; }
        public string msg { get; set; }
    }

    public class DelRoot
    {
        public int code { get; set; }
        public string msg { get; set; }
    }

    public class GetRoot
    {
        public int code { get; set; }
        public GetData data { get; set; }
        public string msg { get; set; }
    }

    public static class Url
    {
        public static string add(int lib_id) { return "/api/v1/facelib/" + lib_id + "/person"; }
        public static string upt(int lib_id) { return "/api/v1/facelib/" + lib_id + "/person"; }
        public static string get(int lib_id) { return "/api/v1/facelib/" + lib_id + "/person/query"; }
        /// <summary>
        /// del is a static field rather than a method, so it takes no lib_id and is the same for
        /// every library.
        /// </summary>
        public static string del = "/api/v1/person";
    }
}
