/*
 * Holds process-wide static state: a flag, a lock object and a string-keyed dictionary.
 */
using System;
using System.Collections.Generic;

namespace BLL
{
    public static class CpTcpServerLock
    {
        public static bool Processing;
        public static object objLock = new Object();
        public static Dictionary<string, string> dicComid = new Dictionary<string, string>();
    }
}
