/*
 * Shapes for listing and creating libraries. GRoot.data is a list of Gdata, while ARoot.data is a
 * single Gdata. Both Url members are the same path string, so only the request itself tells them
 * apart.
 */
using System.Collections.Generic;

// 人脸库 of a BRINEZA box (HTTP API, JSON)
namespace Model.BRINEZA.Personlib
{
    public class Gdata
    {
        public int lib_id { get; set; }
        public string name { get; set; }
    }

    public class GRoot
    {
        public int code { get; set; }
        public List<Gdata> data { get; set; }
        public string msg { get; set; }
    }

    /// <summary>
    /// ACdate carries only a name; no lib_id is sent on create.
    /// </summary>
    public class ACdate
    {
        public string name { get; set; }
    }

    public class ARoot
    {
        public int code { get; set; }
        public Gdata data { get; set; }
        public string msg { get; set; }
    }

    public static class Url
    {
        public static string get = "/api/v1/facelib";
        public static string add = "/api/v1/facelib";
    }
}
