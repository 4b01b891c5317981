/*
 * Process-wide logger that appends timestamped lines to an hourly file in a DebugLog folder under
 * the working directory, and echoes each line to the console. The single instance is built eagerly
 * and creates the folder once. Each level method tests its bit in the mask and passes a tagged
 * line to Log, which opens, appends to and closes the file on every call.
 */
using System;
using System.IO;

namespace BkLogger
{
    public sealed class Logger
    {
        private static readonly Logger _instance = new Logger();

        public static Logger Instance
        {
            get { return _instance; }
        }

        private string logDir;
        private string moduleName;
        /// <summary>
        /// Bits are 0x1 Debug, 0x2 Info, 0x4 Warn and 0x8 Error; SetLogLevel replaces the whole
        /// mask, so passing 0x0C keeps only Warn and Error.
        /// </summary>
        private int LogLevel = 0x0f;    // Debug + Info + Warn + Error

        private Logger()
        {
            logDir = System.Environment.CurrentDirectory + @"\DebugLog";
            CreateDirectory(logDir);
        }

        private void CreateDirectory(string dir)
        {
            DirectoryInfo dirPath = new DirectoryInfo(dir);
            if (!dirPath.Exists)
            {
                dirPath.Create();
            }
        }

        public void SetModuleName(string name)
        {
            moduleName = name;
        }

        public void SetLogLevel(int level)
        {
            LogLevel = level;
        }

        public void Debug(string log)
        {
            if ((LogLevel & 0x1) == 0x1)
            {
                Log("[Debug] " + log);
            }
        }

        public void Info(string log)
        {
            if ((LogLevel & 0x2) == 0x2)
            {
                Log("[Info] " + log);
            }
        }

        public void Warn(string log)
        {
            if ((LogLevel & 0x4) == 0x4)
            {
                Log("[Warn] " + log);
            }
        }

        public void Error(string log)
        {
            if ((LogLevel & 0x8) == 0x8)
            {
                Log("[Error] " + log);
            }
        }

        private void Log(string log)
        {
            // The file name changes each hour, so entries written at 14:xx go to a file whose name
            // ends in -14.log.
            string fn = logDir + @"\" + DateTime.Now.ToString("yyyyMMdd-HH") + ".log";

            // Write failures, such as a locked file, are swallowed so that logging never throws to
            // callers.
            try
            {
                using (StreamWriter w = new StreamWriter(fn, true))
                {
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + log;
                    w.WriteLine(line);
                    Console.WriteLine(line);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
