/*
 * Wraps log4net behind a lazily created singleton whose constructor configures the root logger
 * once. That configuration installs a rolling file appender under the AppData logs directory at
 * Debug level, replacing any earlier root appenders. The Debug, Info, Warn and Error methods pass
 * the text through ConstantUtil.EnCryp and write the result through a logger named by a type or a
 * string. HandleLog instead collects raw messages from thread-pool callbacks into two parallel
 * lists, and a background thread drains them.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using System;
using System.IO;
using System.Reflection;
using log4net.Repository.Hierarchy;
using log4net.Repository;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

namespace LorraRex.Util
{
    class LogUtil
    {
        private static LogUtil instance;
        public static LogUtil GetInstance()
        {
            if (instance == null)
            {
                instance = new LogUtil();
            }
            return instance;
        }

        /// <summary>
        /// logList and logTypeList are parallel: entry i of each describes the same pending
        /// message, and both are guarded by locking logList.
        /// </summary>
        private List<string> logList;
        private List<Type> logTypeList;
        /// <summary>
        /// Drain thread started by HandleLog; replacing it is guarded by lockObj.
        /// </summary>
        private Thread logThread;
        private object lockObj = new object();

        private string LogDir = "";

        /// <summary>
        /// Logging is configured here, so the first GetInstance call is what installs the file
        /// appender.
        /// </summary>
        private LogUtil()
        {
            ConfigureLogging();
            logList = new List<string>();
            logTypeList = new List<Type>();
        }

        public string GetLogDir()
        {
            // Computed once while LogDir still holds its initial value, then reused; the logs path
            // constant is appended directly to the roaming AppData folder path.
            if (LogDir == string.Empty)
            {
                string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                baseDir = baseDir + ConstantUtil.P_LOGS_DIR;
                LogDir = baseDir;
            }
            return LogDir;
        }

        private void ConfigureLogging()
        {
            string baseDir = GetLogDir();
            string path = "";

            // StaticLogFileName false makes log4net add the date pattern to File to form each file
            // name, and MinimalLock opens the file only for each write, so other processes can use
            // it in between.
            RollingFileAppender appender = new RollingFileAppender
            {
                File = baseDir,
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Date,
                DatePattern = string.Format(ConstantUtil.TEMP_STR2, path),
                MaxFileSize = 1024 * 1024 * 10,
                MaxSizeRollBackups = 5,
                StaticLogFileName = false,
                Layout = new log4net.Layout.PatternLayout(ConstantUtil.P_LOGS_LAYOUT_PATTERN),
                LockingModel = new FileAppender.MinimalLock()
            };
            appender.ActivateOptions();

            ILoggerRepository repository = LogManager.GetRepository();
            Hierarchy hierarchy = (Hierarchy)repository;
            // Removing existing root appenders makes this appender replace, not join, any earlier
            // root setup; the Debug level lets Debug and every higher level through.
            hierarchy.Root.RemoveAllAppenders();
            hierarchy.Root.AddAppender(appender);
            hierarchy.Root.Level = log4net.Core.Level.Debug;
            hierarchy.Configured = true;
        }
        public ILog GetLogger(Type type)
        {
            return LogManager.GetLogger(type);
        }
        public ILog GetLogger(string name)
        {
            return LogManager.GetLogger(name);
        }
        /// <summary>
        /// Each direct write method passes the text through ConstantUtil.EnCryp first and logs the
        /// returned text.
        /// </summary>
        public void Debug(Type type, string log)
        {
            string encryptedLog = ConstantUtil.EnCryp(log);
            GetLogger(type).Debug(encryptedLog);
        }

        public void DebugWithStackTrace(Type type, string message)
        {
            // The frames start with this method itself, and the reverse below puts the outermost
            // caller first: for example Program.Main, Worker.Run, LogUtil.DebugWithStackTrace,
            // each on its own line after the message.
            StackTrace stack = new StackTrace();
            StackFrame[] frames = stack.GetFrames();
            if (frames == null) return;

            List<string> log = frames
                .Select(f => f.GetMethod())
                .Where(m => m != null && m.DeclaringType != null) // 确保方法和声明类型都不为null  
                .Select(m => $"{m.DeclaringType.Name}.{m.Name}") // 格式化方法名  
                .ToList();

            log.Reverse(); // 反转列表，使调用栈从顶层开始  

            // 将方法名连接成字符串，并添加传入的消息  
            string logMessage = message + "\n" + string.Join("\n", log);
            string encryptedLog = ConstantUtil.EnCryp(logMessage);
            GetLogger(type).Debug(encryptedLog);
        }
        public void Error(Type type, string log)
        {
            string encryptedLog = ConstantUtil.EnCryp(log);
            GetLogger(type).Error(encryptedLog);
        }
        public void Error(string name, string log)
        {
            string encryptedLog = ConstantUtil.EnCryp(log);
            GetLogger(name).Error(encryptedLog);
        }
        public void Error(Exception e)
        {
            // Uses the type of the method that threw, falling back to LogUtil when TargetSite or
            // its declaring type is null.
            Error(e.TargetSite?.DeclaringType ?? typeof(LogUtil), e.Message + "\n" + e.StackTrace);
        }
        public void Info(Type type, string log)
        {
            string encryptedLog = ConstantUtil.EnCryp(log);
            GetLogger(type).Info(encryptedLog);
        }
        public void Info(string name, string log)
        {
            string encryptedLog = ConstantUtil.EnCryp(log);
            GetLogger(name).Info(encryptedLog);
        }
        public void Warn(Type type, string log)
        {
            string encryptedLog = ConstantUtil.EnCryp(log);
            GetLogger(type).Warn(encryptedLog);
        }
        public void Warn(string name, string log)
        {
            string encryptedLog = ConstantUtil.EnCryp(log);
            GetLogger(name).Warn(encryptedLog);
        }

        /// <summary>
        /// Returns at once; a thread-pool callback appends the message and then starts a drain
        /// thread if none is alive.
        /// </summary>
        public void HandleLog(Type type, string log)
        {
            WaitCallback waitCallback = new WaitCallback((Object o) =>
            {
                lock (logList)
                {
                    logList.Add(log);
                    logTypeList.Add(type);
                }
                lock (lockObj)
                {
                    if (logThread == null || !logThread.IsAlive)
                    {
                        logThread = new Thread(new ThreadStart(HandleLogQueue));
                        logThread.IsBackground = true;
                        logThread.Start();
                    }
                }
            });
            ThreadPool.QueueUserWorkItem(waitCallback);
        }

        /// <summary>
        /// Copies and clears both lists under the lock, then writes each message outside it at
        /// Debug level without EnCryp, so HandleLog callers never wait on file writes; the thread
        /// exits after this one snapshot.
        /// </summary>
        private void HandleLogQueue()
        {
            List<string> logListTmp = new List<string>();
            List<Type> logTypeListTmp = new List<Type>();
            lock (logList)
            {
                logListTmp = logList.GetRange(0, logList.Count);
                logTypeListTmp = logTypeList.GetRange(0, logTypeList.Count);
                logList.Clear();
                logTypeList.Clear();
            }
            for (int i = 0; i < logListTmp.Count; i++)
            {
                if (logListTmp.Count > i)
                {
                    Type type = logTypeListTmp[i];
                    string log = logListTmp[i];
                    GetLogger(type).Debug(log);
                }
            }
        }

        public void Debug(Type type, string log, int level)
        {
            string encryptedLog = ConstantUtil.EnCryp(log);
            GetLogger(type).Debug(encryptedLog);
        }
    }
}
