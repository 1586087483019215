/*
 * Collects log messages in a shared in-memory list and later writes them out, or writes them
 * straight to daily text files. The WriteLog overloads that take a title only append LogMsg
 * entries to listLog. A later call to WriteLog(R_startPath) drains that list newest-first, sending
 * each entry to AccessLog.Instance.AddModuleDoBySysServer or, under one setting when the entry has
 * no database name, to a dated file under the given folder. The other writers skip the list and
 * append a header line and the message to a dated file in the application base folder's Logs
 * directory, each with its own file-name suffix. Every method swallows its own exceptions.
 */
using Model;
using System;
using System.Collections.Generic;
using System.IO;

namespace BLL
{
    public static class LogManage
    {
        public static object LockObject = new object();
        /// <summary>
        /// Shared busy flag. Within this class it is only written by the drain, which sets it to
        /// false whenever handling one queued entry throws.
        /// </summary>
        public static bool Processing = false;

        /// <summary>
        /// Pending messages in arrival order. The title-taking WriteLog overloads append to the
        /// end, and the drain reads from the end backwards, removing each entry after it is
        /// handled.
        /// </summary>
        public static List<LogMsg> listLog = new List<LogMsg>();
        /// <summary>
        /// Read from the application settings once, during type initialization. The drain compares
        /// it with "4" to decide whether entries without a database name go to a file instead of
        /// AccessLog.
        /// </summary>
        private static string SiteAndAttendance = System.Configuration.ConfigurationManager.AppSettings["SiteAndAttendance"].ToString();

        /// <summary>
        /// Queues a message with an empty database name, the LogMsg default, so under setting "4"
        /// the drain writes it to the file rather than to AccessLog. Nothing is written out until
        /// the drain runs.
        /// </summary>
        public static void WriteLog(string title, string strMsg)
        {
            try
            {
                try
                {
                    listLog.Add(new LogMsg(title, strMsg));
                }
                catch (Exception)
                {
                    // If appending fails, the list is replaced by a new empty one, so every
                    // message queued so far and the current one are dropped.
                    listLog = new List<LogMsg>();
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Queues a message tagged with a database name. A non-empty name makes the drain hand it
        /// to AccessLog whatever the setting is.
        /// </summary>
        public static void WriteLog(string title, string strMsg, string _dbName)
        {
            try
            {
                try
                {
                    listLog.Add(new LogMsg(title, strMsg, _dbName));
                }
                catch (Exception)
                {
                    listLog = new List<LogMsg>();
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Drains listLog. R_startPath is the folder whose Logs subfolder receives entries routed
        /// to a file. Each entry is removed after its attempt whether or not the write succeeded,
        /// so a failing entry is not tried again.
        /// </summary>
        public static void WriteLog(string R_startPath)
        {
            string title = "";
            string strMsg = "";
            string _dbName = "";
            // Starts from the count taken now and walks down to index 0. With three entries it
            // handles indices 2, 1 and 0, newest first. Entries appended during the loop sit above
            // the index being removed, so they are left for the next drain.
            int i = listLog.Count;
            while (!((i - 1) < 0))
            {
                try
                {
                    try
                    {
                        // Taken once per entry so the file name and the header time come from the
                        // same instant.
                        DateTime dtNow = DateTime.Now;
                        title = listLog[i - 1].Title;
                        strMsg = listLog[i - 1].Content;
                        _dbName = listLog[i - 1].dbName;
                        // Goes to AccessLog unless the setting is "4" and the entry has no
                        // database name. For example, setting "4" with dbName "" writes to the
                        // file, while setting "4" with a name, or any other setting, goes to
                        // AccessLog.
                        if (SiteAndAttendance != "4" || _dbName != "")
                        {
                            // Only the Information and ConnectionStringInformation titles keep
                            // their own type. Any other title is sent as the Module type, and the
                            // original title is not passed on.
                            if (title == Model.AccessLog.AllLogType.Information.ToString())
                            {
                                AccessLog.Instance.AddModuleDoBySysServer(Model.AccessLog.AllLogType.Information.ToString(), string.Format("{0}", strMsg), _dbName);
                            }
                            else if (title == Model.AccessLog.AllLogType.ConnectionStringInformation.ToString())
                            {
                                AccessLog.Instance.AddModuleDoBySysServer(Model.AccessLog.AllLogType.ConnectionStringInformation.ToString(), string.Format("{0}", strMsg), _dbName);
                            }
                            else
                            {
                                AccessLog.Instance.AddModuleDoBySysServer(Model.AccessLog.AllLogType.Module.ToString(), string.Format("{0}", strMsg), _dbName);
                            }
                        }
                        else
                        {
                            // Gives one file per day: R_startPath, then \Logs\, then the yyyyMMdd
                            // date and "_log.txt". The Logs folder is created on first use.
                            string fileName = dtNow.ToString("yyyyMMdd") + "_log.txt";
                            string filePath = R_startPath + "\\Logs\\" + fileName;
                            if (!Directory.Exists(R_startPath + "\\Logs"))
                            {
                                Directory.CreateDirectory(R_startPath + "\\Logs");
                            }
                            if (!File.Exists(filePath))
                            {
                                // Creates the file and disposes the returned stream at once, so
                                // the handle is closed before AppendText opens the file.
                                File.Create(filePath).Dispose();
                            }
                            using (StreamWriter sw = File.AppendText(filePath))
                            {
                                sw.WriteLine("/*-----" + title + "  " + dtNow.ToString("yyyy-MM-dd HH:mm") + "-------*/");
                                sw.WriteLine(strMsg);
                                sw.Close();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A failed send or write only clears Processing; the finally block below
                        // still removes the entry.
                        Processing = false;
                    }
                }
                finally
                {
                    try
                    {
                        // Runs whether or not the write succeeded. The Count check and the
                        // swallowed exception cover the list having been emptied or replaced
                        // meanwhile by the append overloads. Remove deletes the first element
                        // equal to the object at i-1, and LogMsg keeps reference equality, so that
                        // exact entry is the one removed.
                        if (listLog.Count > 0)
                        {
                            listLog.Remove(listLog[i - 1]);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                i--;
            }
        }

        /// <summary>
        /// Writes at once, without queuing, to Logs\yyyyMMdd_log.txt under the application base
        /// folder, the same file the drain uses when given that folder, with a minute-precision
        /// header. Any error is swallowed and the message is lost.
        /// </summary>
        public static void WriteLog11(string title, string strMsg)
        {
            try
            {
                try
                {
                    DateTime dtNow = DateTime.Now;
                    string R_startPath = AppDomain.CurrentDomain.BaseDirectory;
                    string fileName = dtNow.ToString("yyyyMMdd") + "_log.txt";
                    string filePath = R_startPath + "\\Logs\\" + fileName;
                    if (!Directory.Exists(R_startPath + "\\Logs"))
                    {
                        Directory.CreateDirectory(R_startPath + "\\Logs");
                    }
                    if (!File.Exists(filePath))
                    {
                        File.Create(filePath).Dispose();
                    }
                    using (StreamWriter sw = File.AppendText(filePath))
                    {
                        sw.WriteLine("/*-----" + title + "  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "-------*/");
                        sw.WriteLine(strMsg);
                        sw.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Works like WriteLog11, but the file name has "JL_log.txt" directly after the date and
        /// the header time includes seconds.
        /// </summary>
        public static void WriteLog22(string title, string strMsg)
        {
            try
            {
                try
                {
                    DateTime dtNow = DateTime.Now;
                    string R_startPath = AppDomain.CurrentDomain.BaseDirectory;
                    string fileName = dtNow.ToString("yyyyMMdd") + "JL_log.txt";
                    string filePath = R_startPath + "\\Logs\\" + fileName;
                    if (!Directory.Exists(R_startPath + "\\Logs"))
                    {
                        Directory.CreateDirectory(R_startPath + "\\Logs");
                    }
                    if (!File.Exists(filePath))
                    {
                        File.Create(filePath).Dispose();
                    }
                    using (StreamWriter sw = File.AppendText(filePath))
                    {
                        sw.WriteLine("/*-----" + title + "  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "-------*/");
                        sw.WriteLine(strMsg);
                        sw.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Direct writer with a seconds-precision header into its own daily file; errors are
        /// swallowed.
        /// </summary>
        public static void WriteLogWS(string title, string strMsg)
        {
            try
            {
                try
                {
                    DateTime dtNow = DateTime.Now;
                    string R_startPath = AppDomain.CurrentDomain.BaseDirectory;
                    // W and S are not date format specifiers, so ToString copies them as literal
                    // letters, and the file name becomes the date followed by "WSJL_log.txt".
                    string fileName = dtNow.ToString("yyyyMMddWS") + "JL_log.txt";
                    string filePath = R_startPath + "\\Logs\\" + fileName;
                    if (!Directory.Exists(R_startPath + "\\Logs"))
                    {
                        Directory.CreateDirectory(R_startPath + "\\Logs");
                    }
                    if (!File.Exists(filePath))
                    {
                        File.Create(filePath).Dispose();
                    }
                    using (StreamWriter sw = File.AppendText(filePath))
                    {
                        sw.WriteLine("/*-----" + title + "  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "-------*/");
                        sw.WriteLine(strMsg);
                        sw.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Direct file writer like WriteLog22, into a daily file ending in "_KS_log.txt".
        /// </summary>
        public static void WriteLogKS(string title, string strMsg)
        {
            try
            {
                try
                {
                    DateTime dtNow = DateTime.Now;
                    string R_startPath = AppDomain.CurrentDomain.BaseDirectory;
                    string fileName = dtNow.ToString("yyyyMMdd") + "_KS_log.txt";
                    string filePath = R_startPath + "\\Logs\\" + fileName;
                    if (!Directory.Exists(R_startPath + "\\Logs"))
                    {
                        Directory.CreateDirectory(R_startPath + "\\Logs");
                    }
                    if (!File.Exists(filePath))
                    {
                        File.Create(filePath).Dispose();
                    }
                    using (StreamWriter sw = File.AppendText(filePath))
                    {
                        sw.WriteLine("/*-----" + title + "  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "-------*/");
                        sw.WriteLine(strMsg);
                        sw.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Direct file writer like WriteLog22, into a daily file ending in "_Bis_log.txt".
        /// </summary>
        public static void WriteLogBis(string title, string strMsg)
        {
            try
            {
                try
                {
                    DateTime dtNow = DateTime.Now;
                    string R_startPath = AppDomain.CurrentDomain.BaseDirectory;
                    string fileName = dtNow.ToString("yyyyMMdd") + "_Bis_log.txt";
                    string filePath = R_startPath + "\\Logs\\" + fileName;
                    if (!Directory.Exists(R_startPath + "\\Logs"))
                    {
                        Directory.CreateDirectory(R_startPath + "\\Logs");
                    }
                    if (!File.Exists(filePath))
                    {
                        File.Create(filePath).Dispose();
                    }
                    using (StreamWriter sw = File.AppendText(filePath))
                    {
                        sw.WriteLine("/*-----" + title + "  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "-------*/");
                        sw.WriteLine(strMsg);
                        sw.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Lets the caller choose the file. titleName goes between the date and "_log.txt" with an
        /// underscore, so "Pay" gives yyyyMMdd_Pay_log.txt, and an empty or null titleName gives
        /// yyyyMMdd__log.txt. The title argument appears only in the header line.
        /// </summary>
        public static void WriteLogAddTitleName(string titleName, string title, string strMsg)
        {
            try
            {
                try
                {
                    DateTime dtNow = DateTime.Now;
                    string R_startPath = AppDomain.CurrentDomain.BaseDirectory;
                    string fileName = dtNow.ToString("yyyyMMdd") + "_" + titleName + "_log.txt";
                    string filePath = R_startPath + "\\Logs\\" + fileName;
                    if (!Directory.Exists(R_startPath + "\\Logs"))
                    {
                        Directory.CreateDirectory(R_startPath + "\\Logs");
                    }
                    if (!File.Exists(filePath))
                    {
                        File.Create(filePath).Dispose();
                    }
                    using (StreamWriter sw = File.AppendText(filePath))
                    {
                        sw.WriteLine("/*-----" + title + "  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "-------*/");
                        sw.WriteLine(strMsg);
                        sw.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
            }
        }
    }

    /// <summary>
    /// One queued log entry: the title the drain maps to a log type, the message text, and an
    /// optional database name.
    /// </summary>
    [Serializable]
    public class LogMsg
    {
        public LogMsg(string _Title, string _Content)
        {
            this._Content = _Content;
            this._Title = _Title;
        }

        public LogMsg(string _Title, string _Content, string _dbName)
        {
            this._Content = _Content;
            this._Title = _Title;
            this._dbName = _dbName;
        }

        private string _Title;

        private string _Content;

        /// <summary>
        /// Defaults to empty, so entries built with the two-argument constructor count as having no
        /// database name in the drain's routing check.
        /// </summary>
        private string _dbName = "";

        public string dbName
        {
            get { return _dbName; }
            set { _dbName = value; }
        }

        public string Title
        {
            get
            {
                return _Title;
            }
            set { _Title = value; }
        }

        public string Content
        {
            get { return _Content; }
            set { _Content = value; }
        }
    }
}
