/*
 * Redirects Console.Out and Console.Error into two log files that background threads write.
 * StartLog swaps in DalverenStringWriter instances, which forward every console write to Log. Log
 * sends lines that start with the browser-console marker to the web queue, and sends all other
 * lines, after level and JSON-field filtering, to the out queue. Two BackgroundWorker loops drain
 * these queues and append each line to the current path plus extension, optionally encrypted,
 * while a one-minute timer prunes old files and rebuilds the paths on a new day or past 20 MB.
 * WriteInformation and WriteMainModuleInformation call Log directly, so they need StartLog to have
 * created the queues first.
 */
using Dalveren.Log;
using Dalveren.Secure;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Timers;

namespace Dalveren.Log
{
    /// <summary>
    /// All state is static, so there is one logging session per process; bStarted makes repeated
    /// StartLog or StopLog calls return at once.
    /// </summary>
    public static class DalverenConsole
    {
        /// <summary>
        /// Suffix appended to both base paths at write time: ".log" after a start or a day change,
        /// then ".0001", ".0002" and so on as size rollovers raise ExtensionCount.
        /// </summary>
        private static string LogExtensionName = string.Empty;
        private static int ExtensionCount = 0;

        /// <summary>
        /// Captured in StartLog before redirection so StopLog can put the original console writers
        /// back.
        /// </summary>
        private static TextWriter OldOutTextWriter = null;
        private static TextWriter OldErrTextWriter = null;

        //out log
        private static ManualResetEvent OutResetEvent = null;
        /// <summary>
        /// Out channel: Log enqueues formatted lines on OutLogQueue and sets OutResetEvent, and
        /// OutLogDoWork appends them to OutLogFileName, which holds the path without its extension.
        /// </summary>
        private static BackgroundWorker OutLogBGWorker = null;
        private static ConcurrentQueue<string> OutLogQueue = null;
        private static string OutLogFileName = string.Empty;

        //web log
        private static ManualResetEvent WebResetEvent = null;
        /// <summary>
        /// Web channel with the same structure, fed only by lines that start with
        /// Constants.BrowserConsoleLog.
        /// </summary>
        private static BackgroundWorker WebLogBGWorker = null;
        private static ConcurrentQueue<string> WebLogQueue = null;
        private static string WebLogFileName = string.Empty;

        //파일명 체크 타이머
        private static System.Timers.Timer mLogCheckTimer = null;

        //로그파일 암호화키
        private static string AESKey = null;
        
        //외부 출력 로그 파일 암호화 여부
        private static bool mOutEncrypt = false;

        //출력 Web 로그 파일 암호화 여부
        private static bool mWebEncrypt = false;

        //로그폴더 경로
        public static string LogDir { get; set; }

        //로그파일명
        public static string LogFileName { get; set; }

        //StartLog 시 로그파일명이 주어졌는지 여부 (날짜 변경 시에도 유지)
        private static bool mCustomLogFileName = false;

        //로그전역 레벨
        public static LogLevel Level = LogLevel.Debug;

        /// <summary>
        /// Read by StartLog and ChangeLogFileName; an empty DateFolder puts files straight into
        /// LogDir with no dated subfolder.
        /// </summary>
        public static string DateFolder = "yyyyMMdd";						//폴더생성시 하위디렉토리명
        public static string DateFormat = "yyyy-MM-dd-HH-mm-ss";			//파일명 일자 포맷
        public static string TimeFormat = "[yyyy/MM/dd HH:mm:ss.fff] ";		//로그줄 일자 포맷

        /// <summary>
        /// Checked at StartLog and on every timer tick; with 7, a file whose last write is more
        /// than 7×24 hours before now is deleted.
        /// </summary>
        public static int DaysOfDeletion = 0;           //로그파일을 유지할 기간(일자), 0이면 삭제하지 않음
        /// <summary>
        /// Set whenever the file set is named; the timer compares its day of month with the clock
        /// to detect a new day.
        /// </summary>
        internal static DateTime LogStartTime;

        /// <summary>
        /// When true, default names also carry Environment.UserName and the session id, so each
        /// user or session on one machine gets its own files.
        /// </summary>
        public static bool MultiUser = false;

        private static bool bStarted = false;
        private const string StrLog = "log";

        //로그출력레벨 필터
        private static Dictionary<string, LogFilter> mModuleFilterList = new Dictionary<string, LogFilter>();
        /// <summary>
        /// Applied only to JSON messages whose module filter did not rewrite them; stays null
        /// unless StartLog got a convertible mainLogSetting.
        /// </summary>
        private static LogFilter mMainFilter = null;

        /// <summary>
        /// LOG 시작
        /// </summary>
        public static void StartLog(string logDir = null, string logFileName = null, string aesKey = null, bool outEncrypt = false, bool webEncrypt = false, Dictionary<string, object> moduleFilters = null, object mainLogSetting = null)
        {
            // A second call changes nothing, so the filters, paths and keys from the first call
            // stay in force.
            if (bStarted)
            {
                return;
            }
            bStarted = true;
            AESKey = aesKey;
            mOutEncrypt = outEncrypt;
            mWebEncrypt = webEncrypt;

            if (moduleFilters != null)
            {
                foreach (KeyValuePair<string, object> filter in moduleFilters)
                {
                    if(filter.Value != null)
                    {
                        try
                        {
                            // Each value is round-tripped through JObject so that any object with
                            // matching field names maps onto LogFilter; a value that won't
                            // convert, or a key left from an earlier session, throws and only that
                            // entry is skipped.
                            mModuleFilterList.Add(filter.Key, JObject.FromObject(filter.Value).ToObject<LogFilter>());
                        }
                        catch
                        {

                        }
                    }
                }
            }

            try
            {
                //메인로그 필터
                if (mainLogSetting != null)
                {
                    // Only the Log part comes from mainLogSetting; a conversion failure leaves
                    // mMainFilter null, which turns main filtering off.
                    mMainFilter = new LogFilter() { Log = JObject.FromObject(mainLogSetting).ToObject<LogSetting>() };
                }
            }
            catch
            {

            }


            // Null or empty arguments keep any LogDir or LogFileName that was set through the
            // properties before this call.
            if (!string.IsNullOrEmpty(logDir))
            {
                DalverenConsole.LogDir = logDir;
            }
            if (!string.IsNullOrEmpty(logFileName))
            {
                DalverenConsole.LogFileName = logFileName;
            }

            Process process = Process.GetCurrentProcess();
            // The main module file name without its extension becomes the prefix of the generated
            // file names.
            string processName = Path.GetFileNameWithoutExtension(process.MainModule.ModuleName);

            // Taken before Console.SetOut further down, otherwise StopLog would restore the
            // redirecting writers.
            DalverenConsole.OldOutTextWriter = Console.Out;
            DalverenConsole.OldErrTextWriter = Console.Error;            

            //log 폴더 설정 및 폴더 생성
            if (string.IsNullOrEmpty(DalverenConsole.LogDir))
            {
                // The default folder is a "log" subfolder of the current working directory.
                DalverenConsole.LogDir = Path.Combine(Directory.GetCurrentDirectory(), StrLog);
            }
            if (!Directory.Exists(DalverenConsole.LogDir))
            {
                Directory.CreateDirectory(DalverenConsole.LogDir);
            }

            //지난 로그 삭제
            if (DaysOfDeletion > 0)
            {
                DalverenConsole.DeleteLogFiles(DalverenConsole.LogDir, DaysOfDeletion);
            }

            //date 폴더 수정, 만들기
            string dirName = DalverenConsole.LogDir;
            DalverenConsole.LogStartTime = DateTime.Now;
            if (!string.IsNullOrEmpty(DalverenConsole.DateFolder))
            {
                // Files of one run go into a subfolder named by DateFolder for the start time,
                // under LogDir.
                dirName = Path.Combine(dirName, LogStartTime.ToString(DalverenConsole.DateFolder));
            }
            string logDateString = LogStartTime.ToString(DalverenConsole.DateFormat);

            // This must be read before the defaults below fill LogFileName, because afterwards
            // LogFileName would always be non-empty.
            DalverenConsole.mCustomLogFileName = !string.IsNullOrEmpty(DalverenConsole.LogFileName);
            if (string.IsNullOrEmpty(DalverenConsole.LogFileName))
            {
                if (DalverenConsole.MultiUser)
                {
                    // Example: process app, user user1 and session 1 give "app_user1_1_" followed
                    // by the DateFormat stamp.
                    DalverenConsole.LogFileName = string.Format("{0}_{1}_{2}_{3}", processName, Environment.UserName, process.SessionId, logDateString);
                }
                else
                {
                    DalverenConsole.LogFileName = string.Format("{0}_{1}", processName, logDateString);
                }
            }

            // Paths are stored without an extension, and the writers append LogExtensionName on
            // every write, so a change to either one takes effect on the next line.
            DalverenConsole.OutLogFileName = string.Format("{0}\\{1}", dirName, LogFileName);

            if (DalverenConsole.MultiUser)
            {
                // The web file name is always generated, so a custom LogFileName only renames the
                // out file.
                DalverenConsole.WebLogFileName = string.Format("{0}\\{1}_{2}_{3}_{4}", dirName, processName, Environment.UserName, process.SessionId, logDateString);
            }
            else
            {
                DalverenConsole.WebLogFileName = string.Format("{0}\\{1}_{2}", dirName, processName, logDateString);
            }

            if (!Directory.Exists(dirName))
            {
                Directory.CreateDirectory(dirName);
            }

            DalverenConsole.LogExtensionName = ".log";
            DalverenConsole.ExtensionCount = 0;

            // The events start unsignalled, and each worker blocks on its event until Log sets it
            // after enqueuing.
            DalverenConsole.OutResetEvent = new ManualResetEvent(false);
            DalverenConsole.OutLogQueue = new ConcurrentQueue<string>();
            DalverenConsole.OutLogBGWorker = new BackgroundWorker();
            DalverenConsole.OutLogBGWorker.WorkerSupportsCancellation = true;
            DalverenConsole.OutLogBGWorker.DoWork += OutLogDoWork;
            // Queues and events exist before Console.SetOut below, since every redirected write
            // reaches Log and touches them.
            DalverenConsole.OutLogBGWorker.RunWorkerAsync();

            DalverenConsole.WebResetEvent = new ManualResetEvent(false);
            DalverenConsole.WebLogQueue = new ConcurrentQueue<string>();
            DalverenConsole.WebLogBGWorker = new BackgroundWorker();
            DalverenConsole.WebLogBGWorker.WorkerSupportsCancellation = true;
            DalverenConsole.WebLogBGWorker.DoWork += WebLogDoWork;
            DalverenConsole.WebLogBGWorker.RunWorkerAsync();

            // From here on, every Console write in the process goes through Log, including
            // ChangeLogFileName's own messages; the error writer forces the Error level.
            Console.SetOut(new DalverenStringWriter(ConsoleMode.Out));
            Console.SetError(new DalverenStringWriter(ConsoleMode.Error));

            //로그파일명 체크 타이머
            DalverenConsole.mLogCheckTimer = new System.Timers.Timer();
            DalverenConsole.mLogCheckTimer.Elapsed += new ElapsedEventHandler(OnCheckLogFile);
            // Checks run once a minute, so a day change or size overflow is acted on up to about
            // 60 seconds late, and a file can pass 20 MB by whatever arrives in that window.
            DalverenConsole.mLogCheckTimer.Interval = 60000;
            DalverenConsole.mLogCheckTimer.Start();
        }

        //로그파일명 체크 타이머 이벤트
        private static void OnCheckLogFile(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread; any exception is swallowed and the next tick tries again.
            try
            {
                if(DaysOfDeletion > 0)
                {
                    DalverenConsole.DeleteLogFiles(DalverenConsole.LogDir, DaysOfDeletion);
                }

                // When the day of month differs from LogStartTime's, all paths are rebuilt under a
                // new dated folder with ".log"; otherwise only the size check runs.
                if (DateTime.Now.Day != DalverenConsole.LogStartTime.Day)
                {
                    DalverenConsole.ChangeLogFileName(false);
                }
                else
                {
                    // The limit is 20 × 1024 × 1024 = 20,971,520 bytes; if either current file
                    // passes it, both channels move to the next numbered extension together
                    // because they share LogExtensionName.
                    int maxFileSize = 1024 * 1024 * 20;
                    FileInfo outFileInfo = new FileInfo(DalverenConsole.OutLogFileName + LogExtensionName);
                    FileInfo webFileInfo = new FileInfo(DalverenConsole.WebLogFileName + LogExtensionName);

                    if ((outFileInfo.Exists && outFileInfo.Length > maxFileSize) || (webFileInfo.Exists && (webFileInfo.Length > maxFileSize)))
                    {
                        DalverenConsole.ChangeLogFileName(true);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Works depth-first: each subfolder is cleaned first and removed if it has no files left,
        /// and then the files directly in dirPath that are older than beforeDays by last write time
        /// are deleted.
        /// </summary>
        private static void DeleteLogFiles(string dirPath, int beforeDays)
        {
            try
            {
                string[] dirNames = Directory.GetDirectories(dirPath);

                foreach (string dirName in dirNames)
                {
                    DeleteLogFiles(dirName, beforeDays);

                    try
                    {
                        string[] filePaths = Directory.GetFiles(dirName);
                        // This runs after the recursive call, so a dated folder whose files were
                        // all just deleted is removed in the same pass; Directory.Delete throws
                        // while subfolders remain, and the catch absorbs that.
                        if (filePaths == null || filePaths.Length == 0)
                        {
                            Directory.Delete(dirName);
                        }
                    }
                    catch
                    {

                    }
                }

                string[] subFileNames = Directory.GetFiles(dirPath);
                
                // Example: beforeDays 7 at noon sets the cutoff at noon seven days earlier, and a
                // file last written one minute before that cutoff is deleted.
                DateTime compareTime = DateTime.Now.AddDays(-beforeDays);

                foreach (string subFileName in subFileNames)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(subFileName);

                        if (fileInfo.Exists && fileInfo.LastWriteTime < compareTime)
                        {
                            fileInfo.Delete();
                        }
                    }
                    catch
                    {

                    }
                }
            }
            catch (Exception)
            {

            }
        }

        //파일 사이즈 초기화후 경로등 변경
        private static void ChangeLogFileName(bool extension)
        {
            // Console.WriteLine with a LogMessage reaches DalverenStringWriter, which logs it at
            // Info on the out channel; the worker reads the path at write time, so these messages
            // and any lines still queued land in the newly named file.
            LogMessage logMessage = new LogMessage();
            logMessage.level = LogLevel.Info;

            if (extension)
            {
                DalverenConsole.ExtensionCount++;
                // d4 pads the count to four digits: the first rollover gives ".0001", and counts
                // above 9999 simply get longer.
                DalverenConsole.LogExtensionName = "." + DalverenConsole.ExtensionCount.ToString("d4");

                logMessage.value = "Change Log File Name Extension : mLogFileName";
                Console.WriteLine(logMessage);
                logMessage.value = "LogFileName :" + DalverenConsole.OutLogFileName + DalverenConsole.LogExtensionName;
                Console.WriteLine(logMessage);
                logMessage.value = "WebLogFileName :" + DalverenConsole.WebLogFileName + DalverenConsole.LogExtensionName;
                Console.WriteLine(logMessage);
            }
            else
            {
                // Day change: the date folder and stamp are recomputed from the new LogStartTime,
                // LogFileName is regenerated unless the caller supplied one, and the extension
                // goes back to ".log".
                Process process = Process.GetCurrentProcess();

                string dirName = DalverenConsole.LogDir;

                //date 폴더 수정, 만들기
                DalverenConsole.LogStartTime = DateTime.Now;
                if (!string.IsNullOrEmpty(DalverenConsole.DateFolder))
                {
                    dirName = Path.Combine(dirName, DalverenConsole.LogStartTime.ToString(DalverenConsole.DateFolder));
                }
                if (!Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }

                string logDateString = DalverenConsole.LogStartTime.ToString(DalverenConsole.DateFormat);

                if (DalverenConsole.MultiUser)
                {
                    if (!DalverenConsole.mCustomLogFileName)
                    {
                        DalverenConsole.LogFileName = string.Format("{0}_{1}_{2}_{3}", process.ProcessName, Environment.UserName, process.SessionId, 
                            logDateString);
                    }
                    DalverenConsole.WebLogFileName = string.Format("{0}\\{1}_{2}_{3}_{4}", dirName, process.ProcessName, Environment.UserName, 
                        process.SessionId, logDateString);
                }
                else
                {
                    if (!DalverenConsole.mCustomLogFileName)
                    {
                        DalverenConsole.LogFileName = string.Format("{0}_{1}", process.ProcessName, logDateString);
                    }
                    DalverenConsole.WebLogFileName = string.Format("{0}\\{1}_{2}", dirName, process.ProcessName, 
                        logDateString);
                }

                // A custom LogFileName keeps its name but moves into the new dated folder.
                DalverenConsole.OutLogFileName = string.Format("{0}\\{1}", dirName, DalverenConsole.LogFileName);

                DalverenConsole.LogExtensionName = ".log";
                DalverenConsole.ExtensionCount = 0;

                logMessage.value = "Change Log File Name mLogFileName :";
                Console.WriteLine(logMessage);
                logMessage.value = "LogFileName :" + DalverenConsole.OutLogFileName + DalverenConsole.LogExtensionName;
                Console.WriteLine(logMessage);
                logMessage.value = "WebLogFileName :" + DalverenConsole.WebLogFileName + DalverenConsole.LogExtensionName;
                Console.WriteLine(logMessage);
            }

        }


        /// <summary>
        /// Goes through Console.WriteLine so it follows the current redirection: after StartLog it
        /// reaches Log with this level, and on the error writer the level becomes Error.
        /// </summary>
        public static void WriteLog (LogLevel level, string msg)
        {
            Console.WriteLine(new LogMessage()
            {
                level = level,
                value = msg
            });
        }

        /// <summary>
        /// Log 종료
        /// </summary>
        public static void StopLog()
        {
            // Puts back the writers captured by StartLog and requests cancellation of both
            // workers; clearing bStarted lets StartLog run again.
            if (!bStarted)
            {
                return;
            }

            DalverenConsole.mLogCheckTimer.Stop();
            DalverenConsole.mLogCheckTimer.Dispose();

            Console.SetOut(DalverenConsole.OldOutTextWriter);
            Console.SetError(DalverenConsole.OldErrTextWriter);

            DalverenConsole.OutLogBGWorker?.CancelAsync();
            DalverenConsole.OutLogBGWorker?.Dispose();

            DalverenConsole.WebLogBGWorker?.CancelAsync();
            DalverenConsole.WebLogBGWorker?.Dispose();

            bStarted = false;
        }

        /// <summary>
        /// Writes a banner block at Info straight to Log; version and execType lines appear only
        /// when they are non-empty, and the module list only when it has entries.
        /// </summary>
        public static void WriteInformation(string main, string project, string opmode, string version = null, string execType = null, string[] modules = null)
        {
            string str = null;

            str = "━━━━━━━━━━━━━━━━━━━━━━━━━";
            Log(LogLevel.Info, str);

            str = string.Format("Main Module : {0}", main);
            Log(LogLevel.Info, str);

            str = string.Format("Project      : {0}", project);
            Log(LogLevel.Info, str);

            str = string.Format("OperationMode: {0}", opmode);
            Log(LogLevel.Info, str);

            if(!string.IsNullOrEmpty(version))
            {
                str = string.Format("Version      : {0}", version);
                Log(LogLevel.Info, str);
            }

            if (!string.IsNullOrEmpty(execType))
            {
                str = string.Format("Execute Type : {0}", execType);
                Log(LogLevel.Info, str);
            }


            if (modules != null)
            {
                if (modules.Length != 0)
                {
                    str = "  Loaded Module  ";
                    Log(LogLevel.Info, str);

                    foreach (string module in modules)
                    {
                        Log(LogLevel.Info, module);
                    }
                }
            }

            str = "━━━━━━━━━━━━━━━━━━━━━━━━━";
            Log(LogLevel.Info, str);
        }

        /// <summary>
        /// Writes nothing when modules is null or empty; otherwise writes the module list, closed
        /// by the rule line.
        /// </summary>
        public static void WriteMainModuleInformation(string[] modules)
        {
            string str = null;
            if (modules != null)
            {
                if (modules.Length != 0)
                {
                    str = "  Loaded Module  ";
                    Log(LogLevel.Info, str);

                    foreach (string module in modules)
                    {
                        Log(LogLevel.Info, module);
                    }

                    str = "━━━━━━━━━━━━━━━━━━━━━━━━━";
                    Log(LogLevel.Info, str);
                }
            }
        }

        /// <summary>
        /// Plain console writes arrive here as Debug, so they are kept only while Level is Debug or
        /// All.
        /// </summary>
        internal static void Log(string value)
        {
            Log(LogLevel.Debug , value);
        }

        internal static void Log(LogLevel level , string value)
        {
            // A null value is dropped on both channels.
            if (value == null)
            {
                return;
            }
            // Browser console lines skip the level check and filtering: the marker at position 0
            // is cut off, a TimeFormat stamp is put in front, and the line goes to the web file.
            if (value.IndexOf(Constants.BrowserConsoleLog) == 0)
            {
                value = DateTime.Now.ToString(TimeFormat) + value.Substring(Constants.BrowserConsoleLog.Length);
                WebLogQueue?.Enqueue(value);
                DalverenConsole.WebResetEvent.Set();
                return;
            }
            // Level is a threshold: with Level Info, Info and Error lines pass and Debug lines are
            // dropped, while All (-1) passes everything.
            if (DalverenConsole.Level <= level)
            {
                //로그필터 적용
                TryApplyFilter(ref value);

                // An out line is the stamp, then "[Info]-" or another level name, then the text,
                // for example "[...] [Info]-started".
                value = DateTime.Now.ToString(DalverenConsole.TimeFormat) + "[" + level.ToString() + "]-" + value;
                DalverenConsole.OutLogQueue.Enqueue(value);
                DalverenConsole.OutResetEvent.Set();
            }
        }

        /// <summary>
        /// 로그필터 적용
        /// </summary>
        private static bool TryApplyFilter(ref string value)
        {
            // Takes the span from the first '{' to the last '}' as a WGearMessage, nulls the
            // listed fields in a JObject built from it, and splices that JObject back in as one
            // line; text before and after the span is kept.
            try
            {
                //JSON 검사
                int jsonStart = value.IndexOf("{");
                int jsonEnd = value.LastIndexOf("}");
                // If the last '}' comes before the first '{', Substring gets a negative length and
                // throws, the catch returns false, and the line stays as it was.
                if(jsonStart >= 0 && jsonEnd > 0)
                {
                    //Convert()은 json 문자열이 아닌 문자열을 넣을 경우 무조건 빈 WGearMessage 객체를 반환함
                    bool applied = false;
                    
                    WGearMessage msg = WGearMessage.Convert(value.Substring(jsonStart, jsonEnd - jsonStart + 1));
                    // An empty module, which is what a parse failure produces, skips both filters
                    // below.
                    if (!string.IsNullOrEmpty(msg.module) && mModuleFilterList.ContainsKey(msg.module))
                    {
                        //개별 모듈 필터 적용
                        if (mModuleFilterList[msg.module].Log != null && mModuleFilterList[msg.module].Log.Enabled)
                        {
                            if (mModuleFilterList[msg.module].Log.Filter != null)
                            {
                                JObject filtered = JObject.FromObject(msg);
                                foreach (string filter in mModuleFilterList[msg.module].Log.Filter)
                                {
                                    // Setting a key to null keeps the key with a JSON null value,
                                    // so Filter ["args"] turns args:[1,2] into args:null; a name
                                    // that is not a WGearMessage field is added as a new null key.
                                    filtered[filter] = null;
                                }
                                // ToString indents with newlines and four-space runs, and removing
                                // both flattens the JSON to one line, including any four-space
                                // runs inside string values; fields of the original JSON that
                                // WGearMessage lacks are dropped.
                                value = value.Substring(0, jsonStart) + filtered.ToString().Replace(Environment.NewLine, "").Replace("    ", "") + value.Substring(jsonEnd + 1);
                                applied = true;
                            }
                        }
                    }
                    //메인 필터
                    if (!applied && !string.IsNullOrEmpty(msg.module) && mMainFilter != null && mMainFilter.Log.Filter.Length > 0)
                    {
                        JObject filtered = JObject.FromObject(msg);
                        foreach (string filter in mMainFilter.Log.Filter)
                        {
                            filtered[filter] = null;
                        }

                        value = value.Substring(0, jsonStart) + filtered.ToString().Replace(Environment.NewLine, "").Replace("    ", "") + value.Substring(jsonEnd + 1);
                    }

                }
                return true;
            }
            catch
            {
                return false;
            }

        }


        /// <summary>
        /// Loops forever on a worker thread and opens the file in append mode for each line, so a
        /// path or extension change made by the timer takes effect on the next line.
        /// </summary>
        private static void OutLogDoWork(object sender, DoWorkEventArgs e)
        {
            string data = string.Empty;
            string dirName = null;

            while (true)
            {
                if (DalverenConsole.OutLogQueue != null && DalverenConsole.OutLogQueue.Count > 0)
                {
                    if (!DalverenConsole.OutLogQueue.TryDequeue(out data))
                    {
                        continue;
                    }

                    // A failed write loses that line, since it was already dequeued.
                    try
                    {
                        // The folder is recreated if it vanished in the meantime, for example
                        // after DeleteLogFiles removed an empty dated folder.
                        dirName = Path.GetDirectoryName(DalverenConsole.OutLogFileName);
                        if (!Directory.Exists(dirName))
                        {
                            Directory.CreateDirectory(dirName);
                        }

                        using (StreamWriter sw = new StreamWriter(DalverenConsole.OutLogFileName + LogExtensionName, true, Encoding.UTF8))
                        {
                            // Encryption is applied line by line, and only when StartLog got a
                            // non-empty AES key and mOutEncrypt is set.
                            if (!string.IsNullOrEmpty(DalverenConsole.AESKey) && DalverenConsole.mOutEncrypt)
                            {
                                data = Dalveren.Secure.SecureAgent.EncryptString(data);
                            }

                            sw.WriteLine(data);
                        }
                    }
                    catch
                    {

                    }
                }
                else
                {
                    // Count is checked again after every wake-up, so a Set between the empty check
                    // and WaitOne releases the wait at once, and lines enqueued after Reset are
                    // picked up on the next pass.
                    DalverenConsole.OutResetEvent.WaitOne();
                    DalverenConsole.OutResetEvent.Reset();
                }
            }
        }

        /// <summary>
        /// Mirrors OutLogDoWork for the web channel, using WebLogFileName, WebResetEvent and
        /// mWebEncrypt.
        /// </summary>
        private static void WebLogDoWork(object sender, DoWorkEventArgs e)
        {
            string data = string.Empty;
            string dirName = null;

            while (true)
            {
                if (DalverenConsole.WebLogQueue != null && DalverenConsole.WebLogQueue.Count > 0)
                {
                    if (!DalverenConsole.WebLogQueue.TryDequeue(out data))
                    {
                        continue;
                    }

                    try
                    {
                        dirName = Path.GetDirectoryName(DalverenConsole.WebLogFileName);
                        if (!Directory.Exists(dirName))
                        {
                            Directory.CreateDirectory(dirName);
                        }

                        using (StreamWriter sw = new StreamWriter(DalverenConsole.WebLogFileName + LogExtensionName, true, Encoding.UTF8))
                        {
                            if (!string.IsNullOrEmpty(DalverenConsole.AESKey) && DalverenConsole.mWebEncrypt)
                            {
                                data = Dalveren.Secure.SecureAgent.EncryptString(data);
                            }

                            sw.WriteLine(data);
                        }
                    }
                    catch
                    {

                    }
                }
                else
                {
                    DalverenConsole.WebResetEvent.WaitOne();
                    DalverenConsole.WebResetEvent.Reset();
                }
            }
        }

    }
}
