/*
 * Holds process-wide shared state for the MegVii code: one lock object, two flags and five
 * string-keyed dictionaries. All are public static fields and the class has no methods, so any
 * locking around them is left to the code that uses them.
 */
using System;
using System.Collections.Generic;

namespace BLL.MegVii
{
    public static class MegViiLock
    {
        public static object objLock = new object();

        public static bool Processing = false;

        public static bool hasSend = false;

        public static Dictionary<string, int> dicRandom = new Dictionary<string, int>();

        public static Dictionary<string, string> dicSeion_Sn = new Dictionary<string, string>();

        public static Dictionary<string, DateTime> dicSn_PingPong = new Dictionary<string, DateTime>();

        public static Dictionary<string, string> dicSnComidType = new Dictionary<string, string>();

        public static Dictionary<string, Model.MegVii.SnComid> dicSnComid = new Dictionary<string, Model.MegVii.SnComid>();

    }
}
