/*
 * Writes three kinds of text files: a per-script log, a per-run report and a temporary log that is
 * used while no script log is open. The constructor creates the root folder and opens the
 * temporary log. SetLogRootDir creates a timestamped run folder under the root and opens a report
 * file in it. StartLogFile asks TransferToLogPath for a log path inside that run folder and opens
 * it, after which WriteToLog appends there instead of to the temporary log. StopLogFile closes the
 * streams in three escalating levels, and the static helpers split backslash-separated paths and
 * build the timestamps that every file name carries.
 */
using System;
using System.Text;
using System.IO;

namespace FileAnalysis
{
    class ApduLog
    {
        /// <summary>
        /// Levels passed to StopLogFile, each including everything the lower ones close: 1 closes
        /// the script log, 2 also closes the report, and 3 also closes the temporary log.
        /// </summary>
        public const int STOP_LEVEL_1 = 1;
        public const int STOP_LEVEL_2 = 2;
        public const int STOP_LEVEL_3 = 3;
        public const string STR_SPLIT_DIR = @"\";
        public const string STR_SPLIT_NAME= @"_";
        public const string STR_SPLIT_PROGRESS = @"/";
        public const string STR_CHAR_STAR = @"*";
        /// <summary>
        /// Every log, temporary log and report is encoded and decoded with this code page, so
        /// GetReportFileText reads back exactly the bytes WriteToReport wrote.
        /// </summary>
        public const string Encoding_GB2312 = @"GB2312";
        /// <summary>
        /// Run folder, assigned only by SetLogRootDir, and the base of every path built by
        /// TransferToLogPath.
        /// </summary>
        private string m_curDir;
        private string m_logRootDir = ".";                  /// 日志根目录
        private FileStream m_fileStream;                    /// 当前日志文件
        private FileStream m_tmpStream;                     /// 临时日志文件
        private const string LOG_SUFFIEX = ".log";
        private const string REPORT_SUFFIEX = ".report";

        private FileStream m_reportStream;                   /// 报告日志文件
        /// <summary>
        /// Prefix compared against script paths in TransferToLogPath; while it is empty, no
        /// sub-folder of the script is kept.
        /// </summary>
        private string m_relateRootDir = "";

        private string m_scriptName;                        /// 脚本文件名
        private string m_scriptPath;                        /// 脚本文件路径

        /// <summary>
        /// If the open fails, only the message is printed and m_tmpStream stays null, so WriteToLog
        /// tries to open a temporary log again on its first fallback write.
        /// </summary>
        public ApduLog(string logRootDir)
        {
            m_logRootDir = logRootDir;
            /// 创建日志文件目录
            if (!Directory.Exists(logRootDir))
            {
                Directory.CreateDirectory(logRootDir);
            }
            // 初始化临时日志
            try
            {
                // The name ends in the current second, and Append keeps the existing text if a
                // file of that name was already opened within the same second.
                m_tmpStream = File.Open(logRootDir + @"\" + "tmp_" + ApduLog.getLogDateTime(DateTime.Now) + LOG_SUFFIEX,
                                FileMode.Append, FileAccess.Write, FileShare.Read);
            }
            catch (Exception e)
            {
                Console.WriteLine("ApduLog: " + e.Message);
            }
        }

        /// <summary>
        /// 获取日志根目录
        /// </summary>
        public string LogRootDir
        {
            get { return m_logRootDir; }
        }

        /// <summary>
        /// 设置产生报告的根目录
        /// </summary>
        /// <param name="relRootDir">根目录</param>
        public void SetRelateRootDir(string relRootDir)
        {
            m_relateRootDir = relRootDir;
        }

        /// <summary>
        /// 设置日志根目录
        /// </summary>
        /// <param name="rootName"></param>
        public void SetLogRootDir(string rootName)
        {
            if (rootName != null)
            {
                // For example, root "logs" and name "run" give "logs\run_YYYYMMDD_hhmmss", so each
                // call lands in its own folder unless two calls fall within the same second.
                m_curDir = m_logRootDir + @"\" + rootName + ApduLog.STR_SPLIT_NAME + getLogDateTime(DateTime.Now);

                /// 创建日志文件目录
                if (!Directory.Exists(m_curDir))
                {
                    Directory.CreateDirectory(m_curDir);
                }
                // 初始化报告日志
                if (null != m_reportStream)
                {
                    // A second call starts a new run, so the previous run's report is closed
                    // before the field is replaced.
                    m_reportStream.Close();
                }
                string startTime = getLogDateTime(DateTime.Now);
                // OpenOrCreate does not truncate, so a report with the same second in its name is
                // written over from the start rather than emptied.
                m_reportStream = File.Open(m_curDir + @"\" + "Report_" + startTime + REPORT_SUFFIEX,
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                WriteToReport("========================Report File=================================\r\n", false);
                WriteToReport("startTime: " + startTime+"\r\n",false);
            }
            else
            {
                // With a null name the run folder is the root itself and no report is opened, so
                // WriteToReport writes nothing until a later call passes a name.
                m_curDir = m_logRootDir;
            }
        }
        
        /// <summary>
        /// 启动日志文件
        /// </summary>
        /// <param name="scriptFilePath">脚本文件路径</param>
        public void StartLogFile(string scriptFilePath)
        {
            // TransferToLogPath also closes any open script log and records the script name and
            // path, so calling StartLogFile again switches to a new file.
            string logFile = TransferToLogPath(scriptFilePath);
            string logDir = ApduLog.getParentDir(logFile);
            /// 创建日志文件目录
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }


            // Create truncates a file of the same name, and FileShare.Read lets other readers open
            // the log while it is being written.
            m_fileStream = File.Open(logFile, FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        /// <summary>
        /// 结束日志文件
        /// </summary>
        /// <param name="level">结束级别</param>
        public void StopLogFile(int level)
        {
            // A level of zero or below does nothing, and any level above 3 behaves like 3.
            if (level > 0)
            {
                if (m_fileStream != null)
                {
                    m_fileStream.Close();
                    m_fileStream = null;
                }
                if (level > STOP_LEVEL_1)
                {
                    if (null != m_reportStream)
                    {
                        m_reportStream.Close();
                        m_reportStream = null;
                    }
                    if (level > STOP_LEVEL_2)
                    {
                        if (m_tmpStream != null)
                        {
                            m_tmpStream.Close();
                            m_tmpStream = null;
                        }
                    }
                }
            }
        }

        #region static public common method

        public string TransferToLogPath(string scriptFilePath)
        {
            // Closing the script log here means that, until StartLogFile opens the returned path,
            // WriteToLog sends its text to the temporary log.
            if (null != m_fileStream)
            {
                m_fileStream.Close();
                m_fileStream = null;
            }
            m_scriptPath = scriptFilePath;
            m_scriptName = getPathNameAndSuffix(scriptFilePath);
            string pathName = getPathName(scriptFilePath);
            string subDir;
            if(File.Exists(scriptFilePath))     
            {
                // A script under the report root keeps its relative sub-folder inside m_curDir; a
                // script elsewhere, or any script while no root is set, logs directly into
                // m_curDir.
                if((m_relateRootDir.Length > 0) && scriptFilePath.StartsWith(m_relateRootDir))
                {
                    // For example, root "D:\scripts" and script "D:\scripts\a\b.txt" give
                    // "\a\b.txt" after the prefix is removed, and then "\a". A script directly
                    // under the root gives "\b.txt", whose parent is the empty string.
                    subDir = getParentDir(scriptFilePath.Replace(m_relateRootDir, ""));
                }
                else
                {
                    subDir = "";
                }
            }               
            else
            {
                // A path that is not an existing file has its parent placed under m_curDir. For
                // example, "x\y.txt" gives "\x", and a bare "y.txt" gives "\." because
                // getParentDir returns ".".
                subDir = @"\" + getParentDir(scriptFilePath);
            }               

            // The result is m_curDir, then the sub-folder, then the script name without its
            // extension and the current second, for example "<run>\a\b_YYYYMMDD_hhmmss.log".
            return m_curDir + subDir + @"\" + pathName + STR_SPLIT_NAME
                 + getLogDateTime(DateTime.Now) + LOG_SUFFIEX;

        }

        /// <summary>
        /// 输出到日志文件
        /// </summary>
        /// <param name="logText">日志数据</param>
        public void WriteToLog(string logText)
        {
            // The text is encoded once, before the target is chosen, so both branches write the
            // same GB2312 bytes.
            byte[] logBuf = Encoding.GetEncoding(Encoding_GB2312).GetBytes(logText);
            if (m_fileStream == null)   // 无日志文件才记录
            {
                if (m_tmpStream == null)
                {
                    /// 创建日志文件目录
                    if (!Directory.Exists(m_logRootDir))
                    {
                        Directory.CreateDirectory(m_logRootDir);
                    }
                    // 初始化临时日志
                    try
                    {
                        m_tmpStream = File.Open(m_logRootDir + @"\" + "tmp_" + ApduLog.getLogDateTime(DateTime.Now) + LOG_SUFFIEX,
                                        FileMode.Append, FileAccess.Write, FileShare.Read);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("ApduLog: " + e.Message);
                        m_tmpStream = null;
                        return;
                    }
                }
                // Each fallback write is flushed at once, so the temporary log is readable on disk
                // while it grows.
                m_tmpStream.Write(logBuf, 0, logBuf.Length);
                m_tmpStream.Flush();
                // Above 10240000 bytes the temporary log is closed and a new one opened in
                // m_logRootDir, named by the current second, so a reopen within the same second
                // appends to the same file.
                if (m_tmpStream.Length > 10240000)
                {
                    m_tmpStream.Close();
                    m_tmpStream = File.Open(m_logRootDir + @"\" + "tmp_" + ApduLog.getLogDateTime(DateTime.Now) + LOG_SUFFIEX,
                                 FileMode.Append, FileAccess.Write, FileShare.Write);
                }
                return;
            }
            // The lock covers only the bytes that existed before this write, and the position is
            // moved to the end so the text is always appended whatever the stream position was.
            long len = m_fileStream.Length;
            m_fileStream.Lock(0, len);
            m_fileStream.Position = len;
            m_fileStream.Write(logBuf, 0, logBuf.Length);
            m_fileStream.Unlock(0, len);
            // Once the file passes 102400 bytes, every write is flushed. Below that size, data may
            // stay in the stream buffer until a later flush or until the stream is closed.
            if (m_fileStream.Length > 102400)
            {
                m_fileStream.Flush();
            }
        }

        /// <summary>
        /// 输出报告日志
        /// </summary>
        /// <param name="reportText">日志文本</param>
        /// <param name="isFilePath">报告文本是路径名时需要转换成link特定格式的路径，否则无法在链接时正确反应文件的真实路径。</param>
        public void WriteToReport(string reportText,bool isFilePath)
        {
            if (null != m_reportStream)
            {
                if (isFilePath)
                {
                    reportText = @"file://" + Uri.EscapeDataString(reportText.Replace(@"\", @"/"))
                        + "\r\n(" + reportText + ")"
                         + "\r\nfile://" + Uri.EscapeDataString(m_fileStream.Name.Replace(@"\", @"/"))
                         + "\r\n(" + m_fileStream.Name + ")"
                         + "\r\n";
                }
                else
                {
                    reportText += "\r\n";
                }
                byte[] reportBuf = Encoding.GetEncoding(Encoding_GB2312).GetBytes(reportText);
                // The report uses the same append-at-end, lock and flush-above-102400-bytes steps
                // as the script log in WriteToLog.
                long len = m_reportStream.Length;
                m_reportStream.Lock(0, len);
                m_reportStream.Position = len;
                m_reportStream.Write(reportBuf, 0, reportBuf.Length);
                m_reportStream.Unlock(0, len);
                if (m_reportStream.Length > 102400)
                {
                    m_reportStream.Flush();
                }
            }
        }



        /// <summary>
        /// 获取报告日志文件
        /// </summary>
        /// <param name="logDir">报告目录</param>
        /// <returns></returns>
        public string GetReportFileText(string logDir)
        {
            // A null logDir reads this instance's open report. Any other value searches the log
            // root for the newest run folder whose name starts with logDir and reads its newest
            // report.
            FileStream reportFile = null;
            string text = "";
            if (null == logDir)
            {
                if (m_reportStream != null)
                {
                    /// 读取文件
                    reportFile = m_reportStream;
                    byte[] readBuf = new byte[reportFile.Length];
                    reportFile.Lock(0, reportFile.Length);
                    // The read moves the shared stream to the start, so its previous position is
                    // saved here and restored once the bytes are read.
                    long pos = reportFile.Position;
                    reportFile.Position = 0;
                    reportFile.Read(readBuf, 0, (int)reportFile.Length);
                    reportFile.Position = pos;
                    reportFile.Unlock(0, reportFile.Length);
                    text = Encoding.GetEncoding(Encoding_GB2312).GetString(readBuf);
                }
                return text;
            }
            else
            {
                // Run folders end in a YYYYMMDD_hhmmss stamp, so for the same prefix the string
                // that compares greatest is the latest run; starting from "" makes any match win
                // the first comparison.
                string[] findDirs = System.IO.Directory.GetDirectories(m_logRootDir, logDir + "*", System.IO.SearchOption.TopDirectoryOnly);
                string findDir = "";
                foreach (string str in findDirs)
                {
                    if (findDir.CompareTo(str) < 0)
                    {
                        findDir = str;
                    }
                }
                if (findDir != "")
                {
                    // Report names also end in a timestamp, so the same greatest-string search
                    // picks the latest report in the chosen folder.
                    string[] reports = Directory.GetFiles(findDir, "Report_*.report", SearchOption.TopDirectoryOnly);
                    findDir = "";
                    foreach (string str in reports)
                    {
                        if (findDir.CompareTo(str) < 0)
                        {
                            findDir = str;
                        }
                    }
                    if (findDir != "")
                    {
                        /// 读取文件

                        try
                        {
                            // This open fails while this instance still holds the report for
                            // writing, because that stream allows only readers to share it; the
                            // catch then reads the contents through m_reportStream instead.
                            reportFile = File.Open(findDir, FileMode.Open, FileAccess.Read, FileShare.Read);
                            byte[] readBuf = new byte[reportFile.Length];
                            reportFile.Read(readBuf, 0, (int)reportFile.Length);
                            text = Encoding.GetEncoding(Encoding_GB2312).GetString(readBuf);
                            reportFile.Close();
                        }
                        catch (Exception)
                        {
                            if (reportFile != null)
                            {
                                reportFile.Close();
                            }
                            if (m_reportStream != null)
                            {
                                /// 已经打开 读取文件
                                reportFile = m_reportStream;
                                byte[] readBuf = new byte[reportFile.Length];
                                reportFile.Lock(0, reportFile.Length);
                                long pos = reportFile.Position;
                                reportFile.Position = 0;
                                reportFile.Read(readBuf, 0, (int)reportFile.Length);
                                pos = reportFile.Position;
                                reportFile.Unlock(0, reportFile.Length);
                                text = Encoding.GetEncoding(Encoding_GB2312).GetString(readBuf);
                            }
                        }

                    }
                    // An empty string is returned when the folder holds no report, or when the
                    // open failed and no report stream is open.
                    return text;
                }
            }
            return text;
        }
        /// <summary>
        /// 获取日志文件名
        /// </summary>
        /// <returns></returns>
        public string GetLogPath()
        {
            if (m_fileStream != null)
            {
                return m_fileStream.Name;
            }
            return null;
        }
        public string GetLogDirectory()
        {
            return m_curDir;
        }
        /// <summary>
        /// 获取脚本文件名
        /// </summary>
        /// <returns></returns>
        public string getScriptName()
        {
            return m_scriptName;
        }
        /// <summary>
        /// 获取脚本文件路径
        /// </summary>
        /// <returns></returns>
        public string getScriptPath()
        {
            return m_scriptPath;
        }

        /// <summary>
        /// 获取节点名加后缀
        /// </summary>
        public static string getPathNameAndSuffix(string path)
        {
            // A trailing backslash is dropped first, so "a\b\" gives "b". A path with no backslash
            // is returned whole, and "a\b.txt" gives "b.txt".
            int i= path.LastIndexOf('\\');
            if (i == path.Length - 1)
            {
                path = path.Substring(0, path.Length - 1);
                 i= path.LastIndexOf('\\');
            }
            if (i == -1)
            {
                return path;
            }

            return path.Substring(i + 1);
        }

        /// <summary>
        /// 获取节点名
        /// </summary>
        public static string getPathName(string path)
        {
            string node = getPathNameAndSuffix(path);
            // Only the last dot counts, so "a\b.tar.gz" gives "b.tar" and "a\b" gives "b".
            int i = node.LastIndexOf('.');
            if (i == -1)
            {
                return node;
            }
            return node.Substring(0, i);
        }    

        /// <summary>
        /// 获取节点父名
        /// </summary>
        public static string getParentName(string path)
        {
            // For example, in "a\b\c", i is 3 and j becomes 1 and then 2, so the result is
            // Substring(2, 1) = "b". "a\b\c\" gives the same result, because the trailing
            // backslash is skipped first.
            int i = path.LastIndexOf('\\');
            int j = 0;
            if (i == path.Length - 1)
            {
                i = path.LastIndexOf('\\',i-1);
            }
            if (i != -1)
            {
                j = path.LastIndexOf('\\', i - 1);
                // With only one backslash j stays -1 and the name starts at index 0, so "ab\c"
                // gives "ab".
            }
            if (i == -1)
            {
                return path;
            }
            j += 1;
            return path.Substring(j, i - j);
        }

        /// <summary>
        /// 获取目录父名
        /// </summary>
        public static string getParentDir(string path)
        {
            // "a\b\c.txt" gives "a\b", "a\b\" gives "a", "\a" gives the empty string, and a path
            // with no backslash gives ".".
            int i = path.LastIndexOf('\\');
            if (i == path.Length - 1)
            {
                i = path.LastIndexOf('\\', i - 1);
            }
            if (i == -1)
            {
                return ".";
            }

            return path.Substring(0, i);
        }

        public static string getPathSuffix(string path)
        {
            // Only the text after the last dot is returned, so "b.tar.gz" gives "gz" and a name
            // with no dot gives "".
            string node = getPathNameAndSuffix(path);
            int i = node.LastIndexOf('.');
            if (i == -1)
            {
                return "";
            }
            return node.Substring(i + 1);
        }

        /// <summary>
        /// 获取用于打印日志的时间
        /// </summary>
        public static string getLogDateTime(DateTime dateTime)
        {
            // The result has the form YYYYMMDD_hhmmss with 24-hour hours; the fixed widths make
            // file names sort in time order, which GetReportFileText relies on.
            return dateTime.Year.ToString("D2") + dateTime.Month.ToString("D2") 
                + dateTime.Day.ToString("D2") + "_"
                + dateTime.Hour.ToString("D2") + dateTime.Minute.ToString("D2") 
                + dateTime.Second.ToString("D2");
        }
        /// <summary>
        /// 获取用于打印日志的日期
        /// </summary>
        public static string getLogDate(DateTime dateTime)
        {
            // Same date part as getLogDateTime, without the time.
            return dateTime.Year.ToString("D2") + dateTime.Month.ToString("D2") + dateTime.Day.ToString("D2");
        }
        #endregion
    }
}
