/*
 * Holds process-wide static state: objLock as a shared lock object, two boolean flags that start
 * false, and string-keyed dictionaries mapping to an int, a string, a keep-alive time and SnComid
 * entries. Dictionary is not safe for concurrent writes, so threads sharing these need a lock such
 * as objLock.
 */
using System;
using System.Collections.Generic;
using Model.MegVii;

namespace BLL.Ralsatia
{
    public static class MegViiLock
    {
        /// <summary>
        /// 对象锁
        /// </summary>
        public static object objLock = new object();

        public static bool Processing = false;

        public static bool hasSend = false;

        /// <summary>
        /// 字典：鉴权随机数
        /// </summary>
        public static Dictionary<string, int> dicRandom = new Dictionary<string, int>();
        /// <summary>
        /// 字典：鉴权Seion,Sn
        /// </summary>
        public static Dictionary<string, string> dicSeion_Sn = new Dictionary<string, string>();
        /// <summary>
        /// 字典:keep_alive,Sn
        /// </summary>
        public static Dictionary<string, DateTime> dicSn_PingPong = new Dictionary<string, DateTime>();

        public static Dictionary<string, string> dicSnComidType = new Dictionary<string, string>();

        public static Dictionary<string, SnComid> dicSnComid = new Dictionary<string, SnComid>();
    }
}
