/*
 * Keeps the latest 30 log records in memory, can append each one to a text file under the profile
 * folder, and can pass each one to a handler. WriteLine and WriteException both filter by level
 * first. They then hold an AutoResetEvent while they build a ViewModelLogRecord, add it to
 * ViewModelLog's list, trim the list, write the file and call the handler, in that order.
 * SetLogLevel and EnableLogToFile change the threshold and the file output at run time.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace QuariRia {
    public class QuariRiager {
        /// <summary>
        /// Optional receiver of each record that passes the level filter; it is called last, after
        /// the file write, and the constructor leaves it null.
        /// </summary>
        public onCustomLog handlerCustomLog;
        public ViewModelLog vmLog;
        /// <summary>
        /// Created signaled, so the first WaitOne passes at once; each WaitOne then blocks other
        /// threads until the matching Set, so only one thread at a time adds, trims, writes and
        /// forwards a record.
        /// </summary>
        public System.Threading.AutoResetEvent mWriteLogEventWait;
        /// <summary>
        /// WriteToFile appends this to the profile folder path with no separator, so it sets the
        /// name of the log folder.
        /// </summary>
        public string sLogPrefix;
        public bool bLogToFile;
        public int nLogLevel;
        public QuariRiager(string sPrefix) {
            handlerCustomLog = null;
            vmLog = new ViewModelLog();
            mWriteLogEventWait = new System.Threading.AutoResetEvent(true);
            bLogToFile = false;
            // With the default of CRITICAL (100), calls at the default level 1 are dropped until
            // SetLogLevel lowers the threshold.
            nLogLevel = (int)ObterexGlobal.LogLevel.CRITICAL;
            sLogPrefix = sPrefix;
        }
        public delegate void onCustomLog(string sMessage, string sTime, string sType, int nLevel, string sStack);
        private void CallbackCustomLog(string sMessage, string sTime, string sType, int nLevel, string sStack) {
            if (handlerCustomLog != null) {
                handlerCustomLog(sMessage, sTime, sType, nLevel, sStack);
            }
        }
        /// <summary>
        /// A record is kept only when level is at least nLogLevel: with a threshold of 5, level 5
        /// passes and level 4 returns before WaitOne, so that early return needs no Set. A failure
        /// after WaitOne is swallowed, and the event is still released below.
        /// </summary>
        public void WriteLine(string message, int level = 1) {
            try {
                if (level < nLogLevel)
                    return;
                mWriteLogEventWait.WaitOne();
                
                ViewModelLogRecord logRecord = new ViewModelLogRecord();
                // These regular string literals match the four characters backslash, r, backslash,
                // n rather than real line breaks; any backslash left after that is removed, so the
                // stored text can differ from the input.
                logRecord.logMessage = message.Replace("\\r\\n", "").Replace("\\", "");
                logRecord.logTime = GetLocalTime().ToString("HH:mm:ss.fff");
                logRecord.logType = "notice";
                logRecord.logLevel = level;
                this.vmLog.itemsLogs.Add(logRecord);

                // Keeps the newest 30 records: adding the 31st makes Count 31, so the oldest
                // record at index 0 is dropped and Count is back to 30.
                if (this.vmLog.itemsLogs.Count > 30)
                    this.vmLog.itemsLogs.RemoveAt(0);
                this.WriteToFile(logRecord.logMessage, logRecord.logTime, logRecord.logType, logRecord.logLevel, logRecord.logStack);
                this.CallbackCustomLog(logRecord.logMessage, logRecord.logTime, logRecord.logType, logRecord.logLevel, logRecord.logStack);
            } catch (Exception e) {

            }
            mWriteLogEventWait.Set();
        }
        /// <summary>
        /// Takes the same path as WriteLine, but it stores the message unchanged, sets the type to
        /// exception and puts the stack trace in logStack for the file and the handler.
        /// </summary>
        public void WriteException(string message, string stacktrace = "", int level = 1) {
            try {
                if (level < nLogLevel)
                    return;
                mWriteLogEventWait.WaitOne();
                ViewModelLogRecord logRecord = new ViewModelLogRecord();
                logRecord.logMessage = message;
                logRecord.logTime = GetLocalTime().ToString("HH:mm:ss.fff");
                logRecord.logType = "exception";
                logRecord.logLevel = level;
                logRecord.logStack = stacktrace;
                this.vmLog.itemsLogs.Add(logRecord);

                if (this.vmLog.itemsLogs.Count > 30)
                    this.vmLog.itemsLogs.RemoveAt(0);
                this.WriteToFile(logRecord.logMessage, logRecord.logTime, logRecord.logType, logRecord.logLevel, logRecord.logStack);
                this.CallbackCustomLog(logRecord.logMessage, logRecord.logTime, logRecord.logType, logRecord.logLevel, logRecord.logStack);
            } catch (Exception e) {

            }
            mWriteLogEventWait.Set();
        }
        /// <summary>
        /// Returns at once unless EnableLogToFile(true) was called. Creates the folder and an empty
        /// file when they are missing, then appends one entry per call; any I/O error is swallowed,
        /// so logging never throws to the caller.
        /// </summary>
        public void WriteToFile(string sMessage, string sTime, string sType, int nLevel, string sStack) {
            
            if (bLogToFile == false)
                return;
            try {
                string sLogTopFolder = ObterexGlobal.Global.GetMTProfileFolder() + this.sLogPrefix;
                if (System.IO.Directory.Exists(sLogTopFolder) == false) {
                    System.IO.Directory.CreateDirectory(sLogTopFolder);
                }
                string sLogFileName = sLogTopFolder + "\\log.txt";
                if (System.IO.File.Exists(sLogFileName) == false) {
                    // Create a file to write to.
                    using (StreamWriter sw = File.CreateText(sLogFileName)) {
                        sw.Write("");
                    }
                }
                using (StreamWriter sw = File.AppendText(sLogFileName)) {
                    // WriteLine already ends the line, so the extra newline leaves a blank line
                    // after every entry; a stack trace goes on the lines after the message.
                    sw.WriteLine(sTime + " [" + sType + "] " + sMessage + (string.IsNullOrEmpty(sStack) ? "" : "\n" + sStack) + "\n");
                    sw.Close();
                }
            } catch(Exception e) {
            }
        }
        public void EnableLogToFile(bool bEnable) {
            this.bLogToFile = bEnable;
        }
        public void SetLogLevel(int nLevel) {
            this.nLogLevel = nLevel;
        }
        /// <summary>
        /// Converts the current UTC time using the system time zone id Eastern Standard Time;
        /// FindSystemTimeZoneById throws when the system has no zone with that id.
        /// </summary>
        public DateTime GetEstTime() {
            DateTime utcTime = DateTime.UtcNow;
            TimeZoneInfo estTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            DateTime estTime = TimeZoneInfo.ConvertTimeFromUtc(utcTime, estTimeZone);
            return estTime;
        }
        public DateTime GetLocalTime() {
            return DateTime.Now;
        }
    }
    /// <summary>
    /// One log entry; each setter skips the assignment when the value is unchanged, and logStack
    /// stays null for records from WriteLine.
    /// </summary>
    public class ViewModelLogRecord {
        private string _log_time;
        public string logTime {
            get {
                return _log_time;
            }
            set {
                if (_log_time == value)
                    return;
                _log_time = value;
            }
        }
        private string _log_message;
        public string logMessage {
            get {
                return _log_message;
            }
            set {
                if (_log_message == value)
                    return;
                _log_message = value;
            }
        }
        private string _log_type;
        public string logType {
            get {
                return _log_type;
            }
            set {
                if (_log_type == value)
                    return;
                _log_type = value;
            }
        }
        private int _log_level;
        public int logLevel {
            get {
                return _log_level;
            }
            set {
                if (_log_level == value)
                    return;
                _log_level = value;
            }
        }
        private string _log_stack;
        public string logStack {
            get {
                return _log_stack;
            }
            set {
                if (_log_stack == value)
                    return;
                _log_stack = value;
            }
        }
    }
    /// <summary>
    /// Owns the record list; itemsLogs returns the same List instance every time, so QuariRiager
    /// adds and removes through it directly.
    /// </summary>
    public class ViewModelLog {
        public ViewModelLog() {
            this._items_logs = new List<ViewModelLogRecord>();
        }
        ~ViewModelLog() {
        }
        private List<ViewModelLogRecord> _items_logs;
        public List<ViewModelLogRecord> itemsLogs { get { return _items_logs; } }
    }

}
