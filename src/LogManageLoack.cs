/*
 * Holds a shared lock object and a Processing flag, both static and public, for callers to
 * coordinate on.
 */
using System;
using DBUtility;
using Model;
using DAL;
using LTP.Common;

namespace BLL
{
    public static class LogManageLoack
    {
        public static Object objLock = new Object();
        public static Boolean Processing = false;
    }
  
}
