/*
 * Appends timestamped lines to one log file per day, named yyyy-MM-dd.log, in a Logs folder beside
 * the executable. The three level methods all pass through Write, which takes a shared lock,
 * creates the folder if needed and appends one line. DeleteHistoryLogFile takes the same lock, so
 * within this process a deletion never overlaps a write.
 */
using System;
using System.IO;

namespace Solsatra.Printer.Common
{
    /// <summary>
    /// 日志，每天一个文件，放在程序目录的Logs下
    /// </summary>
    public static class LogHelper
    {
        public static readonly string LogDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
        private static readonly object _locker = new object();

        public static void WriteInfo(string message, params object[] args)
        {
            Write("INFO", message, args);
        }

        public static void WriteError(Exception ex)
        {
            // No args are passed here, so the line ends with a space before the newline.
            Write("ERROR", ex.ToString());
        }

        public static void WriteFatal(Exception ex, params object[] args)
        {
            Write("FATAL", ex.ToString(), args);
        }

        /// <summary>
        /// 删除超过指定天数的日志文件
        /// </summary>
        public static void DeleteHistoryLogFile(int days)
        {
            // Directory.GetFiles throws if Logs does not exist yet; only Write creates the folder.
            lock (_locker)
            {
                foreach (var file in Directory.GetFiles(LogDirectory, "*.log"))
                {
                    // Files are judged by last write time, not by name. With days = 7, a file last
                    // written 8 days ago is deleted and one from 6 days ago is kept.
                    if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-days))
                    {
                        File.Delete(file);
                    }
                }
            }
        }

        private static void Write(string level, string message, params object[] args)
        {
            lock (_locker)
            {
                Directory.CreateDirectory(LogDirectory);
                // The message is not used as a format string: args are joined with spaces after
                // it. WriteInfo("日志测试", 42) writes a line such as "14:03:05.123 [INFO] 日志测试 42".
                File.AppendAllText(Path.Combine(LogDirectory, DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                    string.Format("{0:HH:mm:ss.fff} [{1}] {2} {3}{4}", DateTime.Now, level, message, string.Join(" ", args), Environment.NewLine));
            }
        }
    }
}
