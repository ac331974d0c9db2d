/*
 * Appends one line per call, in the form "date time.milliseconds [type] message", to a file named
 * after the current day. The lock keeps concurrent callers in this process from interleaving
 * lines. The directory is created inside the lock on every call, so deleting Logs while the
 * program runs does no harm.
 */
using System;
using System.IO;

namespace NORVADEX.Common
{
    /// <summary>
    /// 日志：每天一个文件，写在程序目录下的 Logs 文件夹
    /// </summary>
    public static class LoggerHelper
    {
        private static readonly object Lock = new object();

        public static void LogDebug(string type, string message)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + type + "] " + message + Environment.NewLine;
            lock (Lock)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".log"), line);
            }
        }
    }
}
